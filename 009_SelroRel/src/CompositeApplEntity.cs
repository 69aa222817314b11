/*
 * Models a composite application that groups one or more outline-realm applications under one
 * business unit and shows them in grids, spreadsheets and database rows. Attach and Dettach
 * maintain the Applications list. Attach redirects non-outline applications to their origin,
 * rejects a business unit mismatch and keeps the list sorted. Delete detaches every member before
 * removing the composite, and MoveTo moves every member before changing the owner. When
 * ApplEntity.DisplayAddOnProperties is set, grid and spreadsheet output adds read-only text add-on
 * columns after the three base columns.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Xml;

namespace SelroRel
{
  public class CompositeApplEntity : ComponentEntity, System.IComparable
  {
    public static int ImageIdx { get; set; }
    public static int SelectedImageIdx { get; set; }
    public static int ImageIdxExt { get; set; }
    public static int SelectedImageIdxExt { get; set; }
    /// <summary>
    /// Icons follow IsExternal, which itself comes from the business unit, so moving the composite
    /// can change its icon.
    /// </summary>
    public override int ImageIndex => IsExternal ? ImageIdxExt : ImageIdx;
    public override int SelectedImageIndex => IsExternal ? SelectedImageIdxExt : SelectedImageIdx;
    public override int SortSequence => 1001;

    public override OrgEntity Organization => BusinessUnit.Organization;
    public override AgentEntity BusinessOwner => BusinessUnit;

    /// <summary>
    /// With add-ons shown, the base columns come first, then one column per purged add-on name. For
    /// example, 3 base columns and 2 add-ons give 5 columns, and the last two are non-writable Text
    /// cells in the parallel lists below.
    /// </summary>
    public static List<string> GridColumnNames =>
      ApplEntity.DisplayAddOnProperties
      ? [.. AgentEntity.c_gridColNames, .. ApplEntity.AddOnPropNamesPurged]
      : AgentEntity.c_gridColNames;
    public static List<bool> GridColumnWritable =>
      ApplEntity.DisplayAddOnProperties
      ? [.. ComponentEntity.c_gridColWritable, .. Enumerable.Repeat(false, ApplEntity.AddOnPropNamesPurged.Count)]
      : ComponentEntity.c_gridColWritable;
    public static List<GridCellCode> GridColumnTypes =>
      ApplEntity.DisplayAddOnProperties
      ? [.. ComponentEntity.c_gridColTypes, .. Enumerable.Repeat(GridCellCode.Text, ApplEntity.AddOnPropNamesPurged.Count)]
      : ComponentEntity.c_gridColTypes;
    public static List<string> GridHeaders =>
      ApplEntity.DisplayAddOnProperties
      ? [.. AgentEntity.c_gridColHeaders, .. ApplEntity.AddOnPropHeadersPurged]
      : AgentEntity.c_gridColHeaders;
    public override int IdBase => SoaBrowser.LastDbId(typeof(CompositeApplEntity), Realm.Outline);
    /// <summary>
    /// Prefixes the owner's name, so business unit "Sales" and name "CRM" give "Sales::CRM";
    /// without an owner only the bare name is returned.
    /// </summary>
    public override string VerboseName => BusinessUnit != null ? $"{BusinessUnit.Name}::{e_name}" : e_name;
    public override string VerboseName2 => BusinessUnit != null ? $"{BusinessUnit.Name}::{e_name}" : e_name;
    /// <summary>
    /// Internal composites are keyed by business unit, external ones by organization with an "EXT."
    /// prefix; both paths need BusinessUnit set, since Organization is read through it.
    /// </summary>
    public override string UniqueFileName =>
      !IsExternal
      ? "COMP." + UtilString.AsFileName(BusinessUnit.Name) + "~" + UtilString.AsFileName(Name)
      : "EXT.COMP." + UtilString.AsFileName(Organization.Name) + "~" + UtilString.AsFileName(Name);

    public string AddOnSourceXML => e_xml;

    public override bool IsExternal => BusinessUnit.IsExternal;
    public override List<ApplEntity> Applications { get; } = [];
    public bool MatchedInExcel { get; set; } = true;
    /// <summary>
    /// Both are false unless there is exactly one member; the case-insensitive name comparison then
    /// picks one or the other.
    /// </summary>
    public bool IsRedundant => Applications.Count == 1 && Name.Equals(Applications[0].Name, System.StringComparison.OrdinalIgnoreCase);
    public bool ShouldPropagateName => Applications.Count == 1 && !Name.Equals(Applications[0].Name, System.StringComparison.OrdinalIgnoreCase);

    #region CONSTRuctors
    public CompositeApplEntity() => m_realm = Realm.Outline;
    /// <summary>
    /// Copies the application's business unit first so the owner check in Attach passes when the
    /// application attaches itself.
    /// </summary>
    public CompositeApplEntity(ApplEntity applEntity)
    {
      BusinessUnit = applEntity.BusinessUnit;
      applEntity.AttachToComposite(this);
      m_realm = Realm.Outline;
    }
    #endregion

    public override void Delete()
    {
      // dettach from component applications
      foreach (ApplEntity ea in Applications.ToList())
        ea.DettachFromComposite();
      SoaBrowser.DeleteCompositeApplication(this);
    }
    public void MoveTo(BusinessUnitEntity newOwner)
    {
      // Members are moved before the owner changes, so they already match the new unit by the time
      // it is set.
      if (newOwner == BusinessUnit) return;
      foreach (ApplEntity app in Applications)
        app.MoveToDirect(newOwner);
      BusinessUnit = newOwner;
    }
    internal bool Dettach(ApplEntity applEntity)
    {
      // Returns false for a non-member, leaving the list unchanged.
      if (!Applications.Contains(applEntity))
        return false;
      Applications.Remove(applEntity);
      return true;
    }
    internal bool Attach(ApplEntity applEntity)
    {
      // Recurses on OriginAppl, so only outline entities are ever stored.
      if (applEntity.EntityRealm != Realm.Outline) // always connect to outline
        return Attach(applEntity.OriginAppl);
      // A composite without a business unit accepts an application from any unit.
      if (BusinessUnit != null && BusinessUnit != applEntity.BusinessUnit)
        throw new System.Exception("Business units do not match!");
      // Duplicates are rejected with false; after each addition the list is re-sorted using the
      // applications' own ordering.
      if (Applications.Contains(applEntity))
        return false;
      Applications.Add(applEntity);
      Applications.Sort();
      return true;
    }
    internal void SetBaseProperties(string name, BusinessUnitEntity bu, string description)
    {
      e_name = name;
      e_description = description;
      BusinessUnit = bu;
    }
    public bool SetAddOnPropertiesXml(XmlDocument doc) => RewriteXmlString(doc);
    internal void SetBusinessUnit(BusinessUnitEntity bu) => BusinessUnit = bu;
    public override bool IsDeployedInDomain(ServiceDomainEntity dom)
    {
      foreach (ApplEntity ae in Applications)
        if (ae.IsDeployedInDomain(dom)) return true;
      return false;
    }

    #region PERSISTANCE
    public override List<string> PropertyNames() => PropertyNamesDef;
    /// <summary>
    /// Values are in the same order as PropertyNamesDef: name, business unit, description.
    /// </summary>
    public override List<string> PropertyList() => [e_name, BusinessUnit.Name, e_description];
    public bool LoadFromDB(DataRow row)
    {
      if (!base.LoadFromDB(row)) return false;
      return true;
    }
    public long SaveNewToDbRow(DataRow row)
    {
      // A fresh id is taken from SoaBrowser and written to the row before the other fields.
      e_id = SoaBrowser.NextCompositeId();
      row["id"] = e_id;
      if (SaveToDbRow(row)) return e_id;
      return -1;
    }
    internal bool SaveToDbRow(DataRow row)
    {
      base.SaveToDbRow(row);
      row["BusinessUnit"] = BusinessUnit.IdDB;
      row["uuidExt"] = e_uuid;
      return true;
    }
    #endregion
    #region SPREADSHEET
    public override List<string> PropertyNamesExt(Realm realm = Realm.Outline)
    {
      var names = PropertyNamesDef;
      if (ApplEntity.DisplayAddOnProperties)
      {
        // Copies the list before appending, so the shared PropertyNamesDef is not extended on each
        // call.
        names = [.. names];
        names.AddRange(ApplEntity.AddOnPropHeadersPurged);
      }
      return names;
    }
    public override List<string> PropertyListExt(Realm realm = Realm.Outline, string delimiter = ", ", string ownership = ":")
    {
      List<string> values = [Name, BusinessUnit.Name, Description];
      if (!ApplEntity.DisplayAddOnProperties) return values;
      var addOns = addOnPropertiesArray();
      if (addOns != null)
        values.AddRange(addOns);
      else
        values.AddRange([.. Enumerable.Repeat("", ApplEntity.AddOnPropHeadersPurged.Count)]);
      return values;
    }
    #endregion
    #region OWNGRID
    public override bool PopulateDataGridRow(DataGridViewRow row, int startColumn = 0)
    {
      try
      {
        row.Tag = this;
        int colNo = startColumn;
        row.Cells[colNo++].Value = Name;
        row.Cells[colNo++].Value = BusinessUnit;
        row.Cells[colNo++].Value = Description;
        if (ApplEntity.DisplayAddOnProperties)
        {
          string[] addOns = addOnPropertiesArray();
          // Missing add-ons leave those cells as they were and still count as success.
          if (addOns == null) return true;
          int aoStart = colNo;
          for (int j = 0; j < addOns.Length; ++j)
            row.Cells[aoStart + j].Value = addOns[j];
        }
        return true;
      }
      catch (System.Exception ex)
      {
        OutputLog.PROCESS_EXCEPTION("--Internal Error in AddressEntity.PopulateDataGridRow, row: " + row.DataGridView.Name, ex, false);
        return false;
      }
    }
    public override bool PopulateOwnDataGrid(DataGridView grid, int startRow = 0, bool allowEdit = true)
    {
      try
      {
        grid.Tag = this;
        // Rows are cleared and rebuilt from the property names before values go into column 1, one
        // property per row.
        grid.Rows.Clear();
        PopulateGridPropertyNames(grid, startRow);
        cleanupOwnDataGrid(grid, startRow);
        int prop = startRow;
        grid.Rows[prop].Cells[1].ReadOnly = !allowEdit;
        grid.Rows[prop++].Cells[1].Value = Name;
        // The business unit row is always read-only; name and description follow allowEdit.
        grid.Rows[prop].Cells[1].ReadOnly = true;
        grid.Rows[prop++].Cells[1].Value = BusinessUnit;
        grid.Rows[prop].Cells[1].ReadOnly = !allowEdit;
        grid.Rows[prop++].Cells[1].Value = Description;
        grid.ClearSelection();
        return true;
      }
      catch (System.Exception ex)
      {
        PROCESS_EXCEPTION("Internal Error in AddressEntity.PopulateOwnDataGrid, Composite: " + Name, ex);
        return false;
      }
    }
    internal override System.Collections.Generic.List<System.Tuple<string, string>> ownGridSetup()
    {
      // The order must match the rows filled in PopulateOwnDataGrid: name, business unit,
      // description.
      return [
        System.Tuple.Create(NameProp, "Name"),
        System.Tuple.Create(BuProp, "Business Unit"),
        System.Tuple.Create("description", "Description")
        ];
    }
    #endregion

    public override string ToString() => VerboseName2;
    public override string DisplayImageKey() => "cmp";
  }
}

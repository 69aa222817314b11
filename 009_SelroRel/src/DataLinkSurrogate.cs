/*
 * Flattens a data link into six display strings captured at construction: an agent, its role, the
 * connector and its type, and the application and role on the other side. These strings become
 * text columns of a grid row. GetGridFields takes a column list cached per realm and writes the
 * six values into consecutive columns in a fixed order. GetGridFieldsVerbose returns that same
 * list and reports its length. The column definitions are static and shared by every instance.
 */
using BRIVANIX;
using System.Collections.Generic;


namespace SelroRel {
  public class DataLinkSurrogate : SoaEntity, System.IComparable {

    public string AgentName { get; private set; }
    public string Role { get; private set; }
    public string ConnectorName { get; private set; }
    public string ConnectorType { get; private set; }
    public string OtherApplication { get; private set; }
    public string OtherRole { get; private set; }

    /// <summary>
    /// agent, connector and otherAppl are dereferenced at once. Only strings are stored, and the
    /// private setters are assigned here alone, so each surrogate keeps the values it was built
    /// with.
    /// </summary>
    public DataLinkSurrogate(AgentEntity agent, ApplRole role, ConnectorEntity connector, ApplEntity otherAppl, ApplRole otherRole) {
      this.AgentName = agent.DisplayName2;
      this.Role = role.ToString();
      this.ConnectorName = connector.Name;
      this.ConnectorType = connector.Type.ToString();
      this.OtherApplication = otherAppl.DisplayName2;
      this.OtherRole = otherRole.ToString();
    }

    public override List<GridEntry> GetGridFields(bool allowEdit = false, bool newLineInFields = true) {
      List<GridEntry> retVal = null;
      bool fromCache;

      // Column definitions are cached per realm in c_gridFields; fromCache tells each setter
      // whether the entry already exists and only needs its value updated, else it is added.
      retVal = getGridFieldsForRealm(this.EntityRealm, c_gridFields, out fromCache);

      // col starts at 0 and each setter returns the column index the next call uses, so the six
      // calls fill the columns in the order written. When the list comes from the cache, this
      // order has to match the one used when the list was first built.
      int col = 0;
      col = Entity.SetTextGridField(!fromCache, retVal, col, c_gridAgentDef, this.AgentName, false);
      col = Entity.SetTextGridField(!fromCache, retVal, col, c_gridRoleDef, this.Role, false);
      col = Entity.SetTextGridField(!fromCache, retVal, col, c_gridConnDef, this.ConnectorName, false);
      col = Entity.SetTextGridField(!fromCache, retVal, col, c_gridConnTypeDef, this.ConnectorType, false);
      col = Entity.SetTextGridField(!fromCache, retVal, col, c_gridOtherDef, this.OtherApplication, false);
      col = Entity.SetTextGridField(!fromCache, retVal, col, c_gridOtherRoleDef, this.OtherRole, false);

      return retVal;
    }

    /// <summary>
    /// No verbose-only entries are appended, so baseCount is the full length of the list returned.
    /// </summary>
    public override List<GridEntry> GetGridFieldsVerbose(bool allowEdit, out int baseCount, bool newLineInFields = true) {
      List<GridEntry> retVal = this.GetGridFields(allowEdit, newLineInFields);
      baseCount = retVal.Count;
      return retVal;
    }

    #region Grid column definitions (Entity Data Pull output fields)

    /// <summary>
    /// Each tuple holds a field code, a default column title and the cell kind. The role and
    /// other-role columns share the title "Role" and are told apart only by their codes "role" and
    /// "oRole".
    /// </summary>
    static private readonly (string fieldCode, string defaultTitle, GridCellCode gridCell) c_gridAgentDef = ("agent", "Agent (Application)", GridCellCode.Text);
    static private readonly (string fieldCode, string defaultTitle, GridCellCode gridCell) c_gridRoleDef = ("role", "Role", GridCellCode.Text);
    static private readonly (string fieldCode, string defaultTitle, GridCellCode gridCell) c_gridConnDef = ("conn", "Connector", GridCellCode.Text);
    static private readonly (string fieldCode, string defaultTitle, GridCellCode gridCell) c_gridConnTypeDef = ("ct", "Type", GridCellCode.Text);
    static private readonly (string fieldCode, string defaultTitle, GridCellCode gridCell) c_gridOtherDef = ("oth", "Other Application", GridCellCode.Text);
    static private readonly (string fieldCode, string defaultTitle, GridCellCode gridCell) c_gridOtherRoleDef = ("oRole", "Role", GridCellCode.Text);

    /// <summary>
    /// Static storing the "simple" GridEntry columns for this entity.
    /// </summary>
    static private Dictionary<Realm, List<GridEntry>> c_gridFields = new Dictionary<Realm, List<GridEntry>>();
    static private Dictionary<Realm, List<GridEntry>> c_gridFieldsVerbose = new Dictionary<Realm, List<GridEntry>>(); // Currently unused

    #endregion

  }
}

/*
 * Models a contact who belongs to one business unit and may manage more applications, business
 * units and organizations through three scope lists. The scope lists and contact details are
 * stored as XML in e_xml. ProcessXML parses them once SetBusinessUnit first assigns a business
 * unit, because names are resolved relative to it, and rebuidXml writes them back when a row is
 * saved. Every change to a scope list or to SpecificAppsOnly calls updateListsOfAdministrators,
 * which takes this contact off all applications and re-adds it, so the application side mirrors
 * these lists. The Add methods stop overlaps: a listed organization blocks its units and
 * applications, and a listed unit blocks its applications. The class also fills a multi-column
 * grid row and a two-column property grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SQLite;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using System.Text.Json;
using BRIVANIX;

namespace SelroRel
{ 
   /// <summary>
   /// Ordering comes from IComparable; the Sort calls on the scope lists rely on each entity type
   /// being comparable.
   /// </summary>
   public class AdministratorEntity: SoaEntity, IComparable
   {
      /// <summary>
      /// Kept apart from the XML: it is read from and written to the userid column directly.
      /// </summary>
      private string          e_userid      = "";
      private string          m_email       = "";
      private string          m_phone       = "";

      /// <summary>
      /// When false, every application of the home business unit is managed implicitly; when true,
      /// only applications named in m_applications are.
      /// </summary>
      private bool            m_specificAppsOnly = false;
      private bool            m_mainContact = false;

      /// <summary>
      /// Home business unit, null until SetBusinessUnit runs; AsPropertyString, AddOrganization,
      /// addToManagedApplications, SaveToDbRow and the XML parsers dereference it without a null
      /// check.
      /// </summary>
      private BusinessUnitEntity m_businessUnit;

      /// <summary>
      /// Scope lists, sorted after every successful Add; they are replaced by new instances in
      /// enforceSpecificScopeChange, so holders of ManagedApplications and the other getters may
      /// keep a stale list.
      /// </summary>
      private List<ApplEntity> m_applications = new List<ApplEntity>();
      private List<OrgEntity>  m_organizations = new List<OrgEntity>();
      private List<BusinessUnitEntity> m_businessUnits = new List<BusinessUnitEntity>();

      /// <summary>
      /// Parallel to c_gridColumnTypes and GridHeaders, 11 entries each, in the same order that
      /// PopulateDataGridRow writes cells.
      /// </summary>
      private static  List<string> c_gridColNames = new List<string>() { "name",          "uid",        "bu",      "main",    "email",       "phone",        "description", "spec",       "apps",      "bus",   "orgs" };

      private static  List<GridCellCode> c_gridColumnTypes = new List<GridCellCode>() { GridCellCode.Text,   GridCellCode.Text, GridCellCode.Text, GridCellCode.Text, GridCellCode.Text, GridCellCode.Text, GridCellCode.LargeText, GridCellCode.Text, GridCellCode.LargeText, GridCellCode.LargeText, GridCellCode.LargeText };
 
      /// <summary>
      /// Key/label pairs for the property grid; the eight entries match the order of the eight rows
      /// PopulateOwnDataGrid fills.
      /// </summary>
      private static List<Tuple<string, string>> c_ownGridDef = new List<Tuple<string, string>>() { Tuple.Create("name", "Name"), Tuple.Create("userid", "User Id"), Tuple.Create("org", "Organization"), Tuple.Create("bu", "Business Unit"), Tuple.Create("email", "Email"), Tuple.Create("phone", "Phone"), Tuple.Create("url", "Link to Additional Info"), Tuple.Create("description", "Description") };

      #region constructor
      public AdministratorEntity()
      {
         m_realm = Realm.Outline;
      }//end AdministratorEntity

      /// <summary>
      /// Only e_name is set here; ProcessXML later overwrites e_name from m_alias when XML is
      /// parsed.
      /// </summary>
      public AdministratorEntity(string name)
      {
         m_realm = Realm.Outline;
         e_name = name;
      }//end AdministratorEntity
      #endregion
      #region properties
      public static List<string> GridColumnNames { get { return c_gridColNames; } }
      /// <summary>
      /// One false per grid column, so 11 entries, built fresh on each read.
      /// </summary>
      public static List<bool> GridColumnWritable { get { return Enumerable.Repeat(false, c_gridColNames.Count).ToList(); } }
      public static List<GridCellCode> GridColumnTypes { get { return c_gridColumnTypes; } }
      public static List<string> GridHeaders { get { return new List<string>() { "Name", "Userid", "Business Unit", "Main Contact", "Email", "Phone", "Description", "Specific Only", "Managed Apps", "Managed BU's ", "Managed Organizations" }; } }

      private List<string> ownGridHeaders { get { return new List<string>() { "Name", "Userid", "Organization", "Business Unit", "Email", "Phone", "Link to Additional Info", "Description" }; } }

      public static int CountOfSuccessorPaths { get { return 1; } }

      public static int CountOfPredeccessorPaths { get { return 1; } }

      /// <summary>
      /// Setting the flag rebuilds the application-side admin lists at once, because it decides
      /// whether the home unit's applications are included.
      /// </summary>
      public bool SpecificAppsOnly { 
         get {
            return m_specificAppsOnly;
         } 
         set {
            m_specificAppsOnly = value;
            updateListsOfAdministrators();
         }
      }

      /// <summary>
      /// Unlike SpecificAppsOnly, changing this flag touches no application; it only reaches
      /// storage through the mainContact attribute written by rebuidXml.
      /// </summary>
      public bool MainContact { 
         get {
            return m_mainContact;
         } 
         set {
            m_mainContact = value;
         }
      }


      public BusinessUnitEntity BusinessUnit { get { return m_businessUnit; } }
      public List<ApplEntity> ManagedApplications { get { return m_applications; } }

      public List<OrgEntity> ManagedOrganizations { get { return m_organizations; } }

      public List<BusinessUnitEntity> ManagedBusinessUnits { get { return m_businessUnits; } }

      public string UserId { get { return e_userid; } set { e_userid = value; } }

      public string Email { get { return m_email; } set { m_email = value; } }
      public string Phone { get { return m_phone; } set { m_phone = value; } }

      /// <summary>
      /// Example: name "A", unit verbose name "X", userid "u1", phone "p", email "e" give "A(X/u1)
      /// [p / e]". Throws if no business unit is set yet.
      /// </summary>
      public string AsPropertyString {
         get { return e_name + "(" + m_businessUnit.VerboseName + "/" + e_userid + ") [" + m_phone + " / " + m_email +  "]"; }
      }

      public string AsShortString    {
         // Example: name "A" and email "e" give "A <e>".
         get { return e_name + " <" + m_email + ">"; }
      }

      public override string EntityClassName { get { return "CONTACT"; } }

      /// <summary>
      /// Returns an empty string for contacts of the home organization and a marker text otherwise;
      /// requires BusinessUnit to be set.
      /// </summary>
      public override string OwnGridIndicator {
        get {
            if (!BusinessUnit.Organization.IsHomeOrganization)
               return "(partner organization)";
            return "";
         }
      }
      #endregion

      #region static methods
      /// <summary>
      /// Two passes: first every application loses all its admins, then each admin with a business
      /// unit registers itself again. Admins without a business unit have their XML parsed, are
      /// collected, and are deleted only after the loop over SoaBrowser.AllAdministrators ends.
      /// Example: orphans "a" and "b" log "2 orphaned administrator(s): a, b are deleted!".
      /// </summary>
      public static void RebuildListsOfAdministrators()
      {
         List<AdministratorEntity> orphans = new List<AdministratorEntity>();
         foreach (ApplEntity appl in SoaBrowser.AllApplications)
            appl.RemoveAllAdmins();

         foreach (AdministratorEntity admin in SoaBrowser.AllAdministrators)
         {
            if (admin.BusinessUnit == null)
            {
               admin.ProcessXML();
               orphans.Add(admin);
               continue;
            }
            admin.addToManagedApplications();
         }//end foreach

         if (orphans.Count > 0)
         {
            string msg = orphans.Count.ToString() + " orphaned administrator(s): " + orphans[0].VerboseName;
            for (int i = 1; i < orphans.Count; i++)
               msg += ", " + orphans[i].VerboseName;
            foreach (var admin in orphans)
               admin.Delete();
            OutputLog.LOG_NOTIFY(msg + " are deleted!", OutputLog.LOG_TYPE.ERROR, null);
         }
      }

      #endregion

      #region private methods

      /// <summary>
      /// Full removal before re-adding means an application dropped from any scope list loses this
      /// contact; the cost grows with the total number of applications and is paid on every scope
      /// change.
      /// </summary>
      private void updateListsOfAdministrators()
      {
         foreach (ApplEntity appl in SoaBrowser.AllApplications)
            appl.RemoveAdminstrator(this);
         
         addToManagedApplications();
      }//end updateListOfAdministrators
 
      /// <summary>
      /// Example: apps App1 in unit BU1 and App2 in BU2 give "BU1/App1, BU2/App2"; an empty list
      /// gives "".
      /// </summary>
      private string getAllAppNames()
      {
         if (m_applications.Count == 0)
            return "";
         string retVal = m_applications[0].BusinessUnit.VerboseName + "/" + m_applications[0].Name;
         for (int i = 1; i < m_applications.Count; i++)
            retVal += ", " + m_applications[i].BusinessUnit.VerboseName  + "/" + m_applications[i].Name;
         return retVal;
      }

      /// <summary>
      /// Comma-separated verbose names, or "" for an empty list.
      /// </summary>
      private string getAllBuNames()
      {
         if (m_businessUnits.Count == 0)
            return "";
         string retVal = m_businessUnits[0].VerboseName;
         for (int i = 1; i < m_businessUnits.Count; i++)
            retVal += ", " + m_businessUnits[i].VerboseName;
         return retVal;
      }

      /// <summary>
      /// Comma-separated organization names, or "" for an empty list.
      /// </summary>
      private string getAllOrgNames()
      {
         if (m_organizations.Count == 0)
            return "";
         string retVal = m_organizations[0].Name;
         for (int i = 1; i < m_organizations.Count; i++)
            retVal += ", " + m_organizations[i].Name;
         return retVal;
      }

      /// <summary>
      /// Registers this contact on the union of four sources: the home unit (unless specific),
      /// every unit of each managed organization, each managed unit, and each listed application.
      /// Whether registering the same application twice creates a duplicate depends on
      /// ApplEntity.AddAdminstrator.
      /// </summary>
      private void addToManagedApplications()
      {
         // add all my applications, if not specifically limited to specific applications
         if (!m_specificAppsOnly)
            foreach (ApplEntity appl in m_businessUnit.Applications)
               appl.AddAdminstrator(this);

         // add all applications of my managed organizations
         foreach (OrgEntity org in m_organizations)
            foreach (BusinessUnitEntity bu in org.BusinessUnits)
               foreach (ApplEntity appl in bu.Applications)
                  appl.AddAdminstrator(this);

         // add all applications of my managed BU's
         foreach (BusinessUnitEntity bu in m_businessUnits)
            foreach (ApplEntity appl in bu.Applications)
               appl.AddAdminstrator(this);

         // add all my specific applications
         foreach (ApplEntity appl in m_applications)
            appl.AddAdminstrator(this);
      }

      #endregion

      #region public methods
      /// <summary>
      /// e_name and m_alias are kept equal, since ProcessXML copies m_alias into e_name.
      /// </summary>
      public void ChangeName(string newName)
      {
         e_name = newName;
         m_alias = newName;
      } //end ChangeName

      /// <summary>
      /// The m_deleting flag makes a second call return at once. The order is business unit, then
      /// every application, then the browser's own list.
      /// </summary>
      public override void Delete()
      {
         if (m_deleting) // gets here if called from BusinessUnitEntity::delete -- there it will take care of the remove operation, for performance reasons
            return;

         m_deleting = true;
         if (m_businessUnit != null)
            m_businessUnit.RemoveAdministrator(this);

         foreach (ApplEntity appl in SoaBrowser.AllApplications)
            appl.RemoveAdminstrator(this);

         SoaBrowser.DeleteAdministrator(this);
      } //end Delete

      /// <summary>
      /// Returns early when the unit is unchanged; otherwise the current unit must be non-null.
      /// This method does not assign m_businessUnit itself.
      /// </summary>
      public void Move(BusinessUnitEntity newBusinessUnit)
      {
         if (newBusinessUnit == m_businessUnit)
            return;
         m_businessUnit.RemoveAdministrator(this);
         newBusinessUnit.AddAdministrator(this);
      }//end Move

      /// <summary>
      /// loads properties from the database
      /// </summary>
      /// <param name="row">data from database</param>
      /// <returns>true if success</returns> 
      public bool LoadFromDB(DataRow row)
      {
         // userid is read even when the base load fails; the method returns the base result either
         // way.
         bool ok = base.LoadFromDB(row);
         e_userid = row.Field<string>("userid");
         if (!ok)
            return false;
         return true;
      }//end LoadFromDB

      /// <summary>
      /// sets database values to thos of the entity and the current time
      /// </summary>
      /// <param name="row">data from database</param>
      /// <returns>the new id, or -1 on failure</returns> 
      public long SaveNewToDbRow(DataRow row)
      {
         // The new id is stored on the entity and in the row before SaveToDbRow runs, so it is
         // kept whatever the save reports.
         e_id = SoaBrowser.NextAdministratorId();
         row["id"] = e_id;
         if ( SaveToDbRow(row) ) 
            return e_id;
         return -1;
      }//end SaveNewToDbRow

      /// <summary>
      /// Checks run in order: null, implicit coverage by the home unit, coverage by a listed
      /// organization, then coverage by a listed unit. A duplicate still returns true but sets
      /// errMsg, so callers must read errMsg as well as the result.
      /// </summary>
      public bool AddApplication(ApplEntity appl, out string errMsg)
      {
         if (appl == null)
         {
            errMsg = "INTERNAL ERROR!";
            return false;
         }
         // Example: flag off and appl belongs to the home unit; it is already managed implicitly,
         // so it is rejected.
         if (!m_specificAppsOnly && m_businessUnit == appl.BusinessUnit)
         {
            errMsg = "The contact '" + e_name + "' covers the entire Business Unit '" + m_businessUnit.VerboseName + "', therefore its individual application '" + appl.Name + "' cannot be on the specific scope list. Otherwise, set the 'Specific' flag on.";
            return false;
         }

         if (m_organizations.Contains(appl.BusinessUnit.Organization))
         {
            errMsg = "The contact '" + e_name + "' has already the organization '" + appl.BusinessUnit.Organization.Name + "' on the specific scope list. Therefore, the application '" + appl.Name + "' which belongs to that organization cannot be on that list.";
            return false;
         }

         if (m_businessUnits.Contains(appl.BusinessUnit))
         {
            errMsg = "The contact '" + e_name + "' has already the business unit '" + appl.BusinessUnit.VerboseName + "' on the specific scope list. Therefore, the application '" + appl.Name + "' which belongs to that business Unit cannot be on that list.";
            return false;
         }

         // Adding rebuilds the application side; a duplicate leaves every list as it was.
         if (!m_applications.Contains(appl))
         {
            m_applications.Add(appl);
            m_applications.Sort();
            updateListsOfAdministrators();
            errMsg = "";
         }
         else 
            errMsg = "Application: " + appl.VerboseName + " is already on the specific scope list of the contact " + e_name;
         return true;
      }//AddApplication

      /// <summary>
      /// Dispatch uses an exact GetType match, so a subclass of ApplEntity, OrgEntity or
      /// BusinessUnitEntity ends up in the final branch and returns false. A null argument throws
      /// at GetType.
      /// </summary>
      public bool RemoveFromScopeList(SoaEntity entityToRemove, out string errMsg)
      {
         string outputMessage;
         bool success = false;
         Type entityType = entityToRemove.GetType();

         if (entityType == typeof(ApplEntity))
            success = RemoveApplication(entityToRemove as ApplEntity, out outputMessage);
         else if (entityType == typeof(OrgEntity))
            success = RemoveOrganization(entityToRemove as OrgEntity, out outputMessage);
         else if (entityType == typeof(BusinessUnitEntity))
            success = RemoveBusinessUnit(entityToRemove as BusinessUnitEntity, out outputMessage);
         else
            outputMessage = "Request for removing an unrecognizable entity";
         errMsg = outputMessage;
         return success;
      }//end RemoveFromScopeList

      /// <summary>
      /// Drops the application without rebuilding any application-side list.
      /// </summary>
      public void RemoveDeletedApplication(ApplEntity appl)
      {
         m_applications.Remove(appl);
      } //RemoveDeletedApplicaton

      /// <summary>
      /// Always returns true with an empty message, even when appl was not on the list; the
      /// application side is rebuilt either way.
      /// </summary>
      public bool RemoveApplication(ApplEntity appl, out string errMsg)
      {
         m_applications.Remove(appl);
         updateListsOfAdministrators();
         errMsg = "";
         return true;
      }//end RemoveApplication

      /// <summary>
      /// The home unit is rejected whether or not the specific flag is set. Applications of bu
      /// already on m_applications stay there; enforceSpecificScopeChange handles such overlaps
      /// through its add order.
      /// </summary>
      public bool AddBusinessUnit(BusinessUnitEntity bu, out string errMsg)
      {
         if ( bu == null)
         {
            errMsg = "INTERNAL ERROR!";
            return false;
         }
         if ( bu == m_businessUnit)
         {
            errMsg = "The contact '" + e_name + "' belongs to " + bu.VerboseName + ". It needs no additional association with it.";
            return false;
         }
         if ( m_organizations.Contains(bu.Organization))
         {
            errMsg = "The contact '" + e_name + "' has already the organization '" + bu.Organization.Name + "' on the specific scope list. Therefore, the business unit '" + bu.Name + "' which belongs to that organization cannot be on that list.";
            return false;
         }
         if (!m_businessUnits.Contains(bu))
         {
            errMsg = "";
            m_businessUnits.Add(bu);
            m_businessUnits.Sort();
            updateListsOfAdministrators();
         }
         else
            errMsg = bu.VerboseName + " is already associated with the contact '" + e_name + "'";
         return true;
      }//end AddBusinessUnit

      /// <summary>
      /// Returns true even when bu is absent; only errMsg tells the caller nothing changed.
      /// </summary>
      public bool RemoveBusinessUnit(BusinessUnitEntity bu, out string errMsg)
      {
         if (m_businessUnits.Contains(bu))
         {
            m_businessUnits.Remove(bu);
            updateListsOfAdministrators();
            errMsg = "";
         }
         else
            errMsg = bu.VerboseName + " is not associated with the contact '" + e_name + "'";
         return true;
      }//end RemoveBusinessUnit

      /// <summary>
      /// Requires a home business unit. Units or applications of org already on the other lists are
      /// not removed here.
      /// </summary>
      public bool AddOrganization(OrgEntity org, out string errMsg)
      {
         if (org == null)
         {
            errMsg = "INTERNAL ERROR!";
            return false;
         }
         if (org == m_businessUnit.Organization)
         {
            errMsg = "The organization '" + org.Name + "' cannot be on the specific scope list as the contact '" + e_name + "' belongs to its business unit " + m_businessUnit.Name + ". You can declare this Contact to be 'The Main Contact'";
            return false;
         }
         if (!m_organizations.Contains(org))
         {
            errMsg = "";
            m_organizations.Add(org);
            m_organizations.Sort();
            updateListsOfAdministrators();
         }
         else
            errMsg = org.Name + " is already associated with this contact.";
         return true;
      }

      /// <summary>
      /// Returns true even when org is absent; only errMsg reports it.
      /// </summary>
      public bool RemoveOrganization(OrgEntity org, out string errMsg)
      {
         if (m_organizations.Contains(org))
         {
            m_organizations.Remove(org);
            updateListsOfAdministrators();
            errMsg = "";
         }
         else
            errMsg = org.VerboseName + " is not associated with this contact.";
         return true;
      }//end RemoveOrganization
      #endregion

      #region check changes

      /// <summary>
      /// Dry run: applies the proposed unit and flag, replays the current scope lists through the
      /// Add rules, collects the rejection messages in errs, and restores all fields. Returns true
      /// whenever no exception occurs, so a non-empty errs is the only sign that items would be
      /// dropped. Example: new unit owns a listed application and newSpecificScope is false; errs
      /// gets a "covers the entire Business Unit" line.
      /// </summary>
      public bool VerifyMajorChanges(BusinessUnitEntity newBu, bool newSpecificScope, out string errs)
      {
         errs = "";
         if (newBu == m_businessUnit && newSpecificScope == m_specificAppsOnly)
            return true;
            
         // temporarily store original values
         bool tempSpecificAppsOnly = m_specificAppsOnly;
         bool tempMainContact = m_mainContact;
         BusinessUnitEntity tempBusinessUnit = m_businessUnit;
         // Copies are taken because enforceSpecificScopeChange swaps in new empty lists; the
         // copies become the restored lists.
         List<ApplEntity> tempApplications = m_applications.ToList();
         List<OrgEntity> tempOrganizations = m_organizations.ToList();
         List<BusinessUnitEntity> tempBusinessUnits = m_businessUnits.ToList();

         try
         {
            m_specificAppsOnly = newSpecificScope;
            m_businessUnit = newBu;
            errs = enforceSpecificScopeChange(tempApplications, tempBusinessUnits, tempOrganizations);

            // restore original values
            m_specificAppsOnly = tempSpecificAppsOnly;
            m_mainContact = tempMainContact;
            m_businessUnit = tempBusinessUnit;
            m_applications = tempApplications;
            m_businessUnits = tempBusinessUnits;
            m_organizations = tempOrganizations;
         }
         catch (Exception e)
         {
            PROCESS_EXCEPTION("Internal Error in AdministratorEntity.VerifyMajorChanges, Administrator: " + Name + ". RESTART the program WITHOUT saving the database!", e);
            return false;
         }
         return true;
      }

      /// <summary>
      /// Re-applies the Add rules to the current lists with the current unit and flag, keeping only
      /// allowed items, and returns the messages for the rest.
      /// </summary>
      public string RebuildSpecificScopeLists()
      {
        return enforceSpecificScopeChange(
           m_applications.ToList(),
           m_businessUnits.ToList(),
           m_organizations.ToList());
      }

      /// <summary>
      /// Empties the three lists, then re-adds organizations, units and applications in that order,
      /// so broader scopes win and conflicting narrower items are the ones reported. Each message
      /// is appended as "\r\n   -- " plus the text. Example: organization O and unit B of O both
      /// listed; O is kept and B is rejected. Every accepted item also triggers a full
      /// application-side rebuild.
      /// </summary>
      private string enforceSpecificScopeChange(List<ApplEntity> specificApps, List<BusinessUnitEntity> specificBus, List<OrgEntity> specificOrgs)
      {
         m_applications = new List<ApplEntity>();
         m_businessUnits = new List<BusinessUnitEntity>();
         m_organizations = new List<OrgEntity>();     
     
         string errs = "";
         foreach (OrgEntity org in specificOrgs)
         {
            string err;
            AddOrganization(org, out err);
            if (!string.IsNullOrWhiteSpace(err))
               errs += "\r\n   -- " + err;
         }

         foreach (BusinessUnitEntity bu in specificBus)
         {
            string err;
            AddBusinessUnit(bu, out err);
            if (!string.IsNullOrWhiteSpace(err))
               errs += "\r\n   -- " + err;
         }

         foreach (ApplEntity appl in specificApps)
         {
            string err;
            AddApplication(appl, out err);
            if (!string.IsNullOrWhiteSpace(err))
               errs += "\r\n   -- " + err;
          }
          return errs;
      }//end enforceSpecificScopeChange

      #endregion

      #region database methods
      /// <summary>
      /// sets database values to thos of the entity
      /// </summary>
      /// <param name="row">data from database</param>
      /// <returns>true if success</returns>
      internal bool SaveToDbRow(DataRow row)
      {
         // Requires a home business unit. rebuidXml runs before the xml column is written, so
         // storage gets the current state with entries flagged as deleting pruned. The method
         // returns true in every case that does not throw.
         row["BusinessUnit"] = m_businessUnit.IdDB;
         row["userid"] = e_userid;
         rebuidXml();
         row["xml"] = e_xml;
         row["sourceURL"] = e_sourceURL;
         row["description"] = e_description;
         return true;
      }//end SaveToDbRow
      #endregion

      #region DataGrid methods
      /// <summary>
      /// changes the properties of a datagridviewrow to the values of the entity and tie the entity to the row
      /// </summary>
      /// <param name="row">row of a datagridview</param>
      /// <param name="startColumn">column to start from</param>
      /// <returns>true if success</returns>
      public override bool PopulateDataGridRow(DataGridViewRow row, int startColumn=0)
      {
         // Writes 11 cells from startColumn in GridColumnNames order and tags the row with this
         // entity for reverse lookup. A missing cell or business unit throws, which is logged and
         // returns false.
         int idx = startColumn;
         try  {
            row.Tag = this;
            row.Cells[idx++].Value = e_name;
            row.Cells[idx++].Value = e_userid;
            row.Cells[idx++].Value = BusinessUnit.VerboseName;
            row.Cells[idx++].Value = m_mainContact ? "Yes" : "No";
            row.Cells[idx++].Value = m_email;
            row.Cells[idx++].Value = m_phone;
            row.Cells[idx++].Value = e_description;
            row.Cells[idx++].Value = m_specificAppsOnly ? "Yes" : "No";
            row.Cells[idx++].Value = getAllAppNames();
            row.Cells[idx++].Value = getAllBuNames();
            row.Cells[idx++].Value = getAllOrgNames();
        } catch(Exception ex) {
            OutputLog.PROCESS_EXCEPTION("--Internal Error in AddressEntity.PopulateDataGridRow, row: " + row.DataGridView.Name, ex, false);
            return false;
         }
         return true;
      }//end PopulateDataGriddRow

      /// <summary>
      /// sets the properties of the widget of an 'own grid' to the values of the entity and ties the entity to the grid
      /// </summary>
      /// <param name="grid">ownGrid</param>
      /// <returns>true if success</returns>
      public override bool PopulateOwnDataGrid(DataGridView grid, int startRow=0, bool allowEdit=true)
      {
         // Rows are cleared, recreated by PopulateGridPropertyNames, then cleaned, before values
         // go into column 1; the value writes assume those rows exist from startRow on.
         try {
            grid.Tag = this;
            grid.Rows.Clear();
            PopulateGridPropertyNames(grid, startRow); // define owngrid rows
            cleanupOwnDataGrid(grid, startRow);
            
            int idx = startRow;
            
            // Row order must match c_ownGridDef. Organization and unit rows are always read-only,
            // since they change only through Move.
            grid.Rows[idx].Cells[1].ReadOnly = !allowEdit;
            grid.Rows[idx++].Cells[1].Value = Name;            

            grid.Rows[idx].Cells[1].ReadOnly = !allowEdit;
            grid.Rows[idx++].Cells[1].Value = e_userid;

            grid.Rows[idx].Cells[1].ReadOnly = true;
            grid.Rows[idx++].Cells[1].Value = m_businessUnit.Organization.Name;

            grid.Rows[idx].Cells[1].ReadOnly = true;
            grid.Rows[idx++].Cells[1].Value = m_businessUnit.Name;

            grid.Rows[idx].Cells[1].ReadOnly = !allowEdit;
            grid.Rows[idx++].Cells[1].Value = m_email;

            grid.Rows[idx].Cells[1].ReadOnly = !allowEdit;
            grid.Rows[idx++].Cells[1].Value = m_phone;

            grid.Rows[idx].Cells[1].ReadOnly = !allowEdit;
            grid.Rows[idx++].Cells[1].Value = e_sourceURL;

            grid.Rows[idx].Cells[1].ReadOnly = !allowEdit;
            grid.Rows[idx++].Cells[1].Value = e_description;

            grid.ClearSelection();
            return true;

         } catch (Exception ex) {
            PROCESS_EXCEPTION("Internal Error in AdministratorEntity.PopulateOwnDataGrid, Administrator: " + Name, ex);
            return false;
         }
      }//end PopulateOwnDataGrid

      /// <summary>
      /// Returns the shared static list, so any change a caller makes to it affects every
      /// administrator.
      /// </summary>
      internal override List<Tuple<string, string>> ownGridSetup()
      {
         return c_ownGridDef;
      }
      #endregion

      #region process XML
      /// <summary>
      /// Each child's inner text is an organization name, resolved through SoaBrowser. Rejections
      /// and unknown names are logged one by one; an exception stops the remaining children and
      /// logs at most the first 200 characters of e_xml.
      /// </summary>
      private void processOrganizationListXML(XmlNode aNode)
      {
         string err = "";
         try
         {
            foreach (XmlNode entityNode in aNode.ChildNodes)
            {
               string orgName = entityNode.InnerText;
               OrgEntity org = SoaBrowser.GetOrganization(orgName);
               if (org != null)
                  AddOrganization(org, out err);
               else
                  err = "Organization: '" + orgName + "' assigned to " + Name + ", does not exist!";               

               if (!string.IsNullOrWhiteSpace(err))
                  OutputLog.LOG_NOTIFY(err, OutputLog.LOG_TYPE.ERROR, null);
            }
         }
         catch (Exception e)
         {
            string x = "";
            if (!string.IsNullOrEmpty(e_xml))
               x = (e_xml.Length > 200 ? e_xml.Substring(0, 200) + "..." : e_xml);
            OutputLog.PROCESS_EXCEPTION("--Internal Error in AdministratorEntity.processOrganizationListXML: " + x, e, false);
         }
      }

      /// <summary>
      /// The default organization is the home unit's; an "org" attribute on a child overrides it.
      /// Example: a child with org="O2" and text "B" looks B up in O2, while without the attribute
      /// B is looked up in the home organization.
      /// </summary>
      private void processBusinessUnitListXML(XmlNode aNode)
      {
         string err = "";
         try
         {
            foreach (XmlNode entityNode in aNode.ChildNodes)
            {
               OrgEntity org =  m_businessUnit.Organization;
               string orgName = org.Name;
               string buName = entityNode.InnerText;

               BusinessUnitEntity bu = null;
               XmlAttribute aAtt = entityNode.Attributes["org"];
               if (aAtt != null)
               {
                  orgName = aAtt.Value;
                  org = SoaBrowser.GetOrganization(orgName);
               }
               if (org != null)
               {
                  bu = org.GetBusinessUnit(buName);
               }
               if (bu != null)
                  AddBusinessUnit(bu, out err);
               else
                  err = "BusinessUnit: " + buName + "/" + orgName + ", assigned to " + Name + " does not exist!";

               if (!string.IsNullOrWhiteSpace(err))
                  OutputLog.LOG_NOTIFY(err, OutputLog.LOG_TYPE.ERROR, null);
            }
         }
         catch (Exception e)
         {
            string x = "";
            if (!string.IsNullOrEmpty(e_xml))
               x = (e_xml.Length > 200 ? e_xml.Substring(0, 200) + "..." : e_xml);
            OutputLog.PROCESS_EXCEPTION("--Internal Error in AdministratorEntity.processBusinessUnitListXML: " + x, e, false);
         }
      }

      /// <summary>
      /// The "specific" attribute can only switch the flag on; a missing or other value leaves it
      /// as it was.
      /// </summary>
      private void processApplListXML(XmlNode aNode)
      {
         try
         {
            XmlAttribute aAtt = aNode.Attributes["specific"];
            if (aAtt != null && aAtt.Value.Equals("true", StringComparison.InvariantCultureIgnoreCase))
               m_specificAppsOnly = true;

            // Each name resolves to the home unit by default; an "org" attribute replaces only the
            // organization, so without a unit attribute the lookup still uses the home unit.
            // Unknown organizations, units or applications are logged and skipped.
            foreach (XmlNode entityNode in aNode.ChildNodes)
            {
               BusinessUnitEntity bu = m_businessUnit;
               OrgEntity org = bu.Organization;
               string orgName = org.Name;
               string buName = bu.Name;

               ApplEntity appl = null;

               string applName = entityNode.InnerText;

               XmlAttribute buAtt = entityNode.Attributes[BuProp];
               XmlAttribute orgAtt = entityNode.Attributes["org"];

               if (orgAtt != null)
               {
                  orgName = orgAtt.Value;
                  org = SoaBrowser.GetOrganization(orgName);
                  if (org == null)
                  {
                     OutputLog.LOG_NOTIFY("Organization: " + orgName + " (application name: " + applName + ") assigned to " + Name + " does not exist!", OutputLog.LOG_TYPE.ERROR, null);
                     continue;
                  }
               }
               if (buAtt != null)
               {
                  buName = buAtt.Value;
                  bu = org.GetBusinessUnit(buName);
                  if (bu == null)
                  {
                     OutputLog.LOG_NOTIFY("Business Unit: " + buName + "/" + org.Name + " (owning" + applName + "), assigned to " + Name + " does not exist!", OutputLog.LOG_TYPE.ERROR, null);
                     continue;
                  }
               }
               appl = bu.ApplicationWithName(applName);
               if (appl == null)
               {
                  OutputLog.LOG_NOTIFY("Application: " + applName + " of '" + bu.VerboseName + "' assigned to " + Name + ", does not exist!", OutputLog.LOG_TYPE.ERROR, null);
                  continue;
               }
               string err;
               // Unlike the organization and unit parsers, a rejection here is not logged.
               AddApplication(appl, out err);
            }
         }
         catch (Exception e)
         {
            string x = "";
            if (!string.IsNullOrEmpty(e_xml))
               x = (e_xml.Length > 200 ? e_xml.Substring(0, 200) + "..." : e_xml);
            OutputLog.PROCESS_EXCEPTION("--Internal Error in AdministratorEntity.processApplListXML: " + x, e, false);
         }
      }

      /// <summary>
      /// Fills fields from e_xml; the lists are parsed organizations first, then units, then
      /// applications, the same order enforceSpecificScopeChange uses. Existing list entries are
      /// not cleared first. Returns silently when e_xml is empty or unparsable, since readXml
      /// already logged that.
      /// </summary>
      public void ProcessXML()
      {
         string longVersionOfx = "";
         XmlDocument doc = readXml();
         if (doc == null)
            return;
         try
         {
            longVersionOfx = doc.InnerXml; // for debugging purpose 
            XmlNode aNode = null;
            XmlElement root = doc.DocumentElement;
 
            // mainContact attribute may be missing in old datafiles where it had not yet been added to the XML
            XmlAttribute aAtt = root.Attributes["mainContact"];
            if (aAtt != null && aAtt.Value.Equals("true", StringComparison.InvariantCultureIgnoreCase))
               m_mainContact = true;

            aNode = root.SelectSingleNode("email");
            if (aNode != null)
               m_email = aNode.InnerText;
            aNode = root.SelectSingleNode("phone");
            if (aNode != null)
               m_phone = aNode.InnerText;
            aNode = root.SelectSingleNode(NameProp);
            if (aNode != null)
               m_alias = aNode.InnerText;
            // Runs even when the name element is missing, in which case e_name takes the existing
            // m_alias.
            e_name = m_alias;

            aNode = root.SelectSingleNode("organizations");
            if (aNode != null)
               processOrganizationListXML(aNode);

            aNode = root.SelectSingleNode("businessUnits");
            if (aNode != null)
               processBusinessUnitListXML(aNode);

            aNode = root.SelectSingleNode("applications");
            if (aNode != null)
               processApplListXML(aNode);
         }
         catch (Exception e)
         {
            if (!string.IsNullOrEmpty(longVersionOfx))
               longVersionOfx = (longVersionOfx.Length > 200 ? longVersionOfx.Substring(0, 200) + "..." : longVersionOfx);
            OutputLog.PROCESS_EXCEPTION("--Internal Error in AdministratorEntity.processXML: " + longVersionOfx, e, false);
         }
      }//end processXML

      /// <summary>
      /// Returns null for an empty e_xml or on a parse failure; the failure log holds at most the
      /// first 200 characters.
      /// </summary>
      private XmlDocument readXml()
      {
         if (string.IsNullOrEmpty(e_xml))
         {
            return null;
         }
        
        try
        {
            XmlDocument retVal = new XmlDocument();
            retVal.LoadXml(e_xml);
            return retVal;
        }
        catch (Exception r)
        {
            string x = "";
            if (!string.IsNullOrEmpty(e_xml))
            {
               x = (e_xml.Length > 200 ? e_xml.Substring(0, 200) + "..." : e_xml);
            }
            OutputLog.PROCESS_EXCEPTION("--Internal Error in getAddOnXml, xml: " + x, r, false);
            return null;
        }
      }//end readXml

      /// <summary>
      /// e_xml is cleared first, so an exception part way leaves it empty rather than stale. The
      /// root element "Administrator" carries a write timestamp in dd-MM-yyyy HH:mm:ss and the
      /// mainContact flag; its children are email, phone, name, applications, businessUnits and
      /// organizations.
      /// </summary>
      private void rebuidXml()      {
         e_xml = "";
         XmlDocument retDoc = new XmlDocument();
         XmlDeclaration xmldecl = retDoc.CreateXmlDeclaration("1.0", "UTF-8", null);
         XmlElement root = retDoc.DocumentElement;
         // A new document has no DocumentElement, so root is null and InsertBefore places the
         // declaration as the only child, ahead of the element appended next.
         retDoc.InsertBefore(xmldecl, root);

         XmlElement mainElem = retDoc.CreateElement(string.Empty, "Administrator", string.Empty);
         string now = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
         mainElem.SetAttribute("written", now);

         // bool.ToString gives "True" or "False"; lowering it yields "true" or "false", which the
         // readers compare case-insensitively.
         mainElem.SetAttribute("mainContact", m_mainContact.ToString().ToLower());
         retDoc.AppendChild(mainElem);

         addXmlProperty(retDoc, mainElem, "email", m_email);
         addXmlProperty(retDoc, mainElem, "phone", m_phone);
         addXmlProperty(retDoc, mainElem, NameProp, e_name);

         XmlElement ele = addXmlProperty(retDoc, mainElem, "applications");
         ele.SetAttribute("specific", m_specificAppsOnly.ToString().ToLower());

         // due to the possibility of deleting SpecificScope entities by accepting e.g. an Organization from another BU's list true by value iteration is difficult. instead deleting list with entities with the deleted flag on
         List<ApplEntity> deletedList = new List<ApplEntity>();
         // Flagged entries are gathered and removed after the loop, because removing from a List
         // inside its own foreach throws.
         foreach (ApplEntity appl in m_applications)
         {
               if (appl.Deleting)
               {
                  deletedList.Add(appl);
                  continue;
               }
               // Both attributes are written for every application, so reading back never falls to
               // the home-unit defaults.
               XmlElement item = addXmlProperty(retDoc, ele, "application", appl.Name);
               item.SetAttribute("org", appl.BusinessUnit.Organization.Name);
               item.SetAttribute(BuProp, appl.BusinessUnit.Name);
         }
         foreach (ApplEntity appl in deletedList)
            m_applications.Remove(appl);

         ele = addXmlProperty(retDoc, mainElem, "businessUnits");
         List<BusinessUnitEntity> deletedBus = new List<BusinessUnitEntity>();
         foreach (BusinessUnitEntity bu in m_businessUnits)
         {
            if (bu.Deleting)
            {
               deletedBus.Add(bu);
               continue;
            }
            XmlElement item = addXmlProperty(retDoc, ele, "businessUnit", bu.Name);
            item.SetAttribute("org", bu.Organization.Name);
         }
         foreach (BusinessUnitEntity bu in deletedBus)
            m_businessUnits.Remove(bu);

         ele = addXmlProperty(retDoc, mainElem, "organizations");
         List<OrgEntity> deletedOrgs = new List<OrgEntity>();
         foreach (OrgEntity org in m_organizations)
         {
            if (org.Deleting)
            {
               deletedOrgs.Add(org);
               continue;
            }
            addXmlProperty(retDoc, ele, "organization", org.Name);
         }
         foreach (OrgEntity org in deletedOrgs)
            m_organizations.Remove(org);

         // e_xml is assigned only after the whole document is built.
         e_xml = retDoc.InnerXml;
      }//end rebuildXml

      /// <summary>
      /// A null value leaves the element empty, as the list containers need; the element is
      /// returned so callers can add attributes or children.
      /// </summary>
      private XmlElement addXmlProperty(XmlDocument doc, XmlElement parent, string name, string value = null)
      {
         XmlElement retVal = doc.CreateElement(string.Empty, name, string.Empty);
         if (value != null)
            retVal.InnerText = value;
         parent.AppendChild(retVal);
         return retVal;
      }

      #endregion

      /// <summary>
      /// Only the first assignment, from null, with non-blank XML triggers ProcessXML; later
      /// reassignments do not re-parse. The unit must be set before parsing, because the XML lists
      /// resolve names relative to it.
      /// </summary>
      internal void SetBusinessUnit(BusinessUnitEntity aBusinessUnit)
      {
         bool wasNull = (m_businessUnit == null);
         m_businessUnit = aBusinessUnit;
         if (wasNull && !string.IsNullOrWhiteSpace(e_xml))
            ProcessXML();
      }

      /// <summary>
      /// Depends on AsPropertyString, so it throws while no business unit is set.
      /// </summary>
      public override string ToString()
      {
         return AsPropertyString;
      }

      /// <summary>
      /// Replaces identifying fields with index-based values. Example: idx 3 gives name
      /// "Administrator 3" and userid "ADM3". In-memory scope lists stay, and clearing e_xml means
      /// the next save writes XML rebuilt from the anonymized fields.
      /// </summary>
      internal void Anonymize(int idx)
      {
         e_name = "Administrator " + idx.ToString();
         e_userid = "ADM" + idx.ToString();
         m_email = "admin" + idx.ToString() + "@home.com";
         m_phone = "0612345678";
         e_xml = "";
         e_sourceURL = "";
      }
   } //end AdministratorEntity
}

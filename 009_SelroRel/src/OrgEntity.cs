/*
 * Represents an organization in the Outline realm. The organization with id 0 is the home
 * organization and every other one counts as external. Its children are business units, and
 * applications and contacts are gathered by walking them. The home organization alone owns an
 * infrastructure business unit, which is created on first access unless one was adopted earlier.
 * Saving assigns ids from SoaBrowser's organization sequence, and the home organization must be
 * the first saved so it receives id 0. Deletion removes children first and is refused for the home
 * organization.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace SelroRel {
    public class OrgEntity: AgentEntity, IComparable {
        public static int CountOfSuccessorPaths { get { return 1; } }
        public static int CountOfPredeccessorPaths { get { return 0; } }
        // ------------ UI properties --------------
        public static int ImageIdx { get; set; }
        public static int SelectedImageIdx { get; set; }
        public static int ImageIdxExt { get; set; }
        public static int SelectedImageIdxExt { get; set; }
        public override int ImageIndex { get { return IsExternal ? ImageIdxExt : ImageIdx; } }
        public override int SelectedImageIndex { get { return IsExternal ? SelectedImageIdxExt : SelectedImageIdx; } }

        /// <summary>
        /// Home status rests only on the id being 0; IsExternal is its exact negation.
        /// </summary>
        public bool IsHomeOrganization { get { return e_id == 0; } }
        public override bool IsExternal { get { return e_id != 0; } }
        public override ServiceDomainEntity ServiceDomain { get { return null; } }
        public override AgentEntity  BusinessOwner{ get { return  this; } }
        public override OrgEntity Organization { get { return this; } }

        /// <summary>
        /// The id base is the last database id SoaBrowser reports for organizations in the Outline
        /// realm.
        /// </summary>
        public override int IdBase { get { return SoaBrowser.LastDbId(typeof(OrgEntity), Realm.Outline); } }
        public override string UniqueFileName { get { return "ORG." + UtilString.AsFileName(this.Name); } }
        /// <summary>
        /// Casts every child, so each child must be a BusinessUnitEntity.
        /// </summary>
        public List<BusinessUnitEntity> BusinessUnits { get { return m_children.Cast<BusinessUnitEntity>().ToList(); } }
        public override List<ApplEntity> Applications {
            get { 
                var l = new List<ApplEntity>();
                // Concatenates the applications of all business units in child order.
                foreach (var bu in BusinessUnits) l.AddRange(bu.Applications);
                return l;
            }
        }
        public override string DisplayName { get { return e_name; } }
        public override int SortSequence { get { return 1003; } }
        public override string EntityClassName { get { return "Organization"; } }
        public override string OwnGridIndicator { get { return IsHomeOrganization ? "(managed)" : "(partner)"; } }

        private List<string> ownGridHeaders { get { return new List<string> { "Name", "Link to Additional Info", "Description", "External" }; } }

        // infrastructure Business Unit is for Home Organization only
        private BusinessUnitEntity m_infraBusinessUnit;
        /// <summary>
        /// Only the home organization may have an infrastructure unit; any other organization
        /// throws on get or set.
        /// </summary>
        public BusinessUnitEntity InfrastructureBusinessUnit { // infra management
            get {
                if (!IsHomeOrganization) throw new Exception(Name + " cannot have the InfrastructureBusinessUnit");
                // Created lazily on first read through SoaBrowser, under a fixed name with both
                // flags true.
                if (m_infraBusinessUnit == null) m_infraBusinessUnit = SoaBrowser.AddBusinessUnit(this, "~ <Infrastructure Management>", true, true);
                return m_infraBusinessUnit; }
            set {
                if (!IsHomeOrganization) throw new Exception(Name + " cannot have the InfrastructureBusinessUnit");
                // The unit can be assigned once; the setter also marks the given unit as
                // infrastructure.
                if (m_infraBusinessUnit != null) throw new Exception("InfrastructureBusinessUnit already present");
                value.Infrastructure = true;
                m_infraBusinessUnit = value;
            }
        }

        //--------------------- constructor ------------------
        public OrgEntity() { m_realm = Realm.Outline; }
        /// <summary>
        /// Id 99999 makes a newly named organization count as external until SaveNewToDbRow assigns
        /// its real id.
        /// </summary>
        public OrgEntity(string name) {
            m_realm = Realm.Outline;
            e_name = name;
            e_id = 99999;
        }

        //-------------------------- methods ------------------
        public override int CompareTo(object obj) {
            // Null sorts before this and the same instance compares equal. The home organization
            // sorts ahead of everything else, other organizations sort after it and then by Name,
            // and a non-organization compares as greater.
            if (obj == null)
                return 1;
            if (ReferenceEquals(obj, this)) return 0;
            if (IsHomeOrganization) return -1;
            OrgEntity other = obj as OrgEntity;
            if (other != null) {
                if (other.IsHomeOrganization) return 1;
                return Name.CompareTo(other.Name);
            } else
                return -1;
        }
        public void Anonymize(int idx) {
            // The home organization becomes "Home Organization"; others become "Organization "
            // plus a four-digit index, for example idx 7 gives "Organization 0007". The old and
            // new names are traced before the overwrite.
            string t = IsHomeOrganization ? "Home Organization" : "Organization " + idx.ToString("0000");
            OutputLog.TRACE(e_name + "\t" + t);
            e_name = t;
            e_xml = "";
            e_sourceURL = "";
            e_description = "...";
        }

        public override bool Rename(string newName) {
            // Names are compared case-insensitively against all organizations; on a clash the
            // reason is kept in m_lastError and the name is left unchanged.
            if (SoaBrowser.AllOrganizations.Find((o) => o.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)) != null) {
                m_lastError = "There is already an Organization with the name " + newName;
                return false;
            } else {
                e_name = newName;
                m_lastError = "";
                return true;
            }
        }
        public  void AddBusinessUnit(BusinessUnitEntity bu) {
            base.AddChild(bu);
            // A home-organization infrastructure unit is adopted only when none is set yet, so the
            // setter's "already present" exception cannot occur here; the children are then
            // re-sorted.
            if (IsHomeOrganization && bu.Infrastructure && m_infraBusinessUnit == null) InfrastructureBusinessUnit = bu;
            m_children.Sort();
        }
        public override void Delete() {
            // The home organization is refused with a message box before the m_deleting guard, so
            // it is never marked as deleting.
            if (IsHomeOrganization) { MessageBox.Show("Cannot delete the 'home' organization (" + Name + ")!"); return; }
            if (m_deleting) return;
            m_deleting = true;
            // Iterates a copy, so the loop is unaffected if deleting a child alters m_children.
            foreach (var ent in m_children.ToList()) ent.Delete();
            m_children = null;
            SoaBrowser.DeleteOrganization(this);
        }
        /// <summary>
        /// Exact, case-sensitive name match over the children; returns null when none matches.
        /// </summary>
        public BusinessUnitEntity GetBusinessUnit(string buName) {
            foreach (var bu in m_children)
                if (bu.Name.Equals(buName)) return (BusinessUnitEntity)bu;
            return null;
        }
        public override string DisplayImageKey() { return IsHomeOrganization ? "office" : "office_external"; }
        public override string DisplaySelectedImageKey() { return DisplayImageKey(); }
        public override List<AdministratorEntity> GetOwnContacts() {
            var a = new List<AdministratorEntity>();
            // Collects contacts from every business unit; Distinct removes an administrator listed
            // under several units.
            foreach (BusinessUnitEntity bu in this.BusinessUnits) a.AddRange(bu.GetOwnContacts());
            return a.Distinct().ToList();
        }
        public override string GetOwnContactsInfo() { return "applications owned by the organization: " + Name; }
        public override List<AdministratorEntity> GetConsumersContacts() {
            var a = new List<AdministratorEntity>();
            foreach (BusinessUnitEntity bu in this.BusinessUnits) a.AddRange(bu.GetConsumersContacts());
            return a.Distinct().ToList();
        }
        public override string GetConsumersContactsInfo() { return "applications that consume services provided by the organization: " + Name; }

        //--------------------------- DB I/O ------------
        public long SaveNewToDbRow(DataRow row) {
            // Takes the next organization id. If this is the home organization (id 0) and the
            // sequence did not yield 0, it throws, which forces the home organization to be saved
            // first.
            int sv = SoaBrowser.NextOrganizationId();
            if (e_id == 0 && sv != 0) throw new Exception("Organization.SaveNewToDbRow should be invoked first for the 'home' organiztion! (generated id=" + sv.ToString() + ")");
            e_id = sv;
            row["id"] = e_id;
            return SaveToDbRow(row) ? e_id : -1;
        }
        /// <summary>
        /// Adds the external uuid column, then lets the base class write the shared columns.
        /// </summary>
        internal bool SaveToDbRow(DataRow row) {
            row["uuidExt"] = e_uuid;
            return base.SaveToDbRow(row);
        }
        /// <summary>
        /// Four rows in the order ownGridSetup gives: Name, URL and Description are editable unless
        /// allowEdit is false, and External is always read-only, showing "True" for any
        /// organization other than the home one.
        /// </summary>
        public override bool PopulateOwnDataGrid(DataGridView grid, int startRow = 0, bool allowEdit = true) {
            try {
                grid.Rows.Clear();
                grid.Tag = this;
                
                PopulateGridPropertyNames(grid, startRow);
                cleanupOwnDataGrid(grid, startRow);
                int i = startRow;
                grid.Rows[i].Cells[1].ReadOnly = !allowEdit;
                ((DataGridViewTextBoxCell)(grid.Rows[i++].Cells[1])).Value = Name;
                grid.Rows[i].Cells[1].ReadOnly = !allowEdit;
                ((DataGridViewTextBoxCell)(grid.Rows[i++].Cells[1])).Value = e_sourceURL;
                grid.Rows[startRow + 2].Cells[1].ReadOnly = !allowEdit;
                ((DataGridViewTextBoxCell)(grid.Rows[i++].Cells[1])).Value = e_description;
                grid.Rows[startRow + 3].Cells[1].ReadOnly = true;
                ((DataGridViewTextBoxCell)(grid.Rows[i++].Cells[1])).Value = (!IsHomeOrganization).ToString();
                grid.ClearSelection();
                return true;
            } catch (Exception x) {
                PROCESS_EXCEPTION("Internal Error in OrgEntity.PopulateOwnDataGrid, Service: " + Name, x);
                return false;
            }
        }
        public override string ToString() { return e_name; }
        /// <summary>
        /// Each tuple pairs a property key (Item1) with its row label (Item2); the order must match
        /// the rows filled in PopulateOwnDataGrid.
        /// </summary>
        internal override List<Tuple<string, string>> ownGridSetup() { return new List<Tuple<string, string>> { new Tuple<string,string>(NameProp, "Name"), new Tuple<string,string>(UrlProp, "Link to Additional Info"), new Tuple<string, string>("description", "Description"), new Tuple<string, string>(ExtProp, "External") }; }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace SelroRel {
    /// <summary>
    /// Business unit of an organization; it owns the outline applications (its children) and the
    /// contacts (administrators) that belong to it. The "generic" column holds the Tags flags, so
    /// the infrastructure unit keeps its flag across saves.
    /// </summary>
    public class BusinessUnitEntity: AgentEntity, IComparable {
        private List<AdministratorEntity> m_administrators = new List<AdministratorEntity>();

        public override OrgEntity Organization { get { return m_parent as OrgEntity; } }
        public override AgentEntity BusinessOwner { get { return this; } }
        public override ServiceDomainEntity ServiceDomain { get { return null; } }
        public override bool IsExternal { get { return Organization.IsExternal; } }
        /// <summary>
        /// Assumes every child is an ApplEntity; Cast throws otherwise.
        /// </summary>
        public override List<ApplEntity> Applications { get { return m_children.Cast<ApplEntity>().ToList(); } }
        public List<AdministratorEntity> Administrators { get { return m_administrators; } }

        public override int IdBase { get { return SoaBrowser.LastDbId(typeof(BusinessUnitEntity), Realm.Outline); } }
        /// <summary>
        /// Unit names are unique within their organization only, so external units carry the
        /// organization in the name.
        /// </summary>
        public override string UniqueFileName {
            get {
                return !IsExternal
                    ? "BU." + UtilString.AsFileName(Name)
                    : "EXT.BU." + UtilString.AsFileName(Organization.Name) + "~" + UtilString.AsFileName(Name);
            }
        }
        public override string VerboseName { get { return Organization != null ? Organization.Name + "::" + e_name : e_name; } }
        public override string DisplayName { get { return e_name; } }
        public override int SortSequence { get { return 1002; } }
        public override string EntityClassName { get { return "Business Unit"; } }
        public override string OwnGridIndicator { get { return IsExternal ? "(partner)" : (Infrastructure ? "(infrastructure)" : ""); } }

        //--------------------- constructor ------------------
        public BusinessUnitEntity() { m_realm = Realm.Outline; }
        public BusinessUnitEntity(string name) {
            m_realm = Realm.Outline;
            e_name = name;
            m_alias = name;
        }

        //-------------------------- methods ------------------
        public void AddAdministrator(AdministratorEntity admin) {
            if (!m_administrators.Contains(admin)) m_administrators.Add(admin);
            admin.SetBusinessUnit(this);
        }
        public void RemoveAdministrator(AdministratorEntity admin) {
            m_administrators.Remove(admin);
        }
        /// <summary>
        /// An application that sits in another unit is taken out of it first, so this also moves
        /// an application between units.
        /// </summary>
        public void AddApplication(ApplEntity appl) {
            if (appl.Parent != null) appl.Parent.RemoveChild(appl);
            AddChild(appl);
            appl.BusinessUnit = this;
            m_children.Sort();
        }
        public ApplEntity ApplicationWithName(string name) {
            return Applications.Find(a => a.Name.Equals(name));
        }
        /// <summary>
        /// The unit's applications deployed in dom, at the level the realm names: the deployments
        /// themselves, their application versions, or the outline applications.
        /// </summary>
        public List<ApplEntity> DeployedAppsInDomain(ServiceDomainEntity dom, Realm realm) {
            List<ApplEntity> deployed = ApplicationsInDomain(dom);
            switch (realm) {
                case Realm.Realization: return deployed.ConvertAll(a => a.OriginAppl).Distinct().ToList();
                case Realm.Outline: return deployed.ConvertAll(a => a.OriginAppl.OriginAppl).Distinct().ToList();
                default: return deployed;
            }
        }
        public List<ServiceEntity> ServicesWithName(string name) {
            return AllServices.FindAll(s => s.Name.Equals(name));
        }
        public void Anonymize(int idx) {
            // The infrastructure unit keeps its '~' name, which marks it when the model is loaded.
            string anon = Infrastructure ? e_name : "Business Unit " + idx.ToString("0000");
            OutputLog.TRACE(e_name + "\t" + anon);
            e_name = anon;
            m_alias = anon;
            e_xml = "";
            e_sourceURL = "";
            e_description = "...";
        }
        public override bool Rename(string newName) {
            if (Organization != null && Organization.BusinessUnits.Find(b => b != this && b.Name.Equals(newName, StringComparison.OrdinalIgnoreCase)) != null) {
                m_lastError = "There is already a Business Unit with the name " + newName + " in " + Organization.Name;
                return false;
            }
            e_name = newName;
            m_alias = newName;
            m_lastError = "";
            return true;
        }
        public override void Delete() {
            if (m_deleting) return;
            m_deleting = true;
            // Copies are iterated because each delete removes itself from these lists.
            foreach (var admin in m_administrators.ToList()) admin.Delete();
            foreach (var comp in SoaBrowser.AllComposites.FindAll(c => c.BusinessUnit == this)) comp.Delete();
            foreach (var appl in Applications) appl.Delete();
            if (m_parent != null) m_parent.RemoveChild(this);
            SoaBrowser.DeleteBusinessUnit(this);
        }
        public override List<AdministratorEntity> GetOwnContacts() {
            var a = new List<AdministratorEntity>(m_administrators);
            foreach (ApplEntity appl in Applications) a.AddRange(appl.Administrators);
            return a.Distinct().ToList();
        }
        public override string GetOwnContactsInfo() { return "applications owned by the business unit: " + VerboseName; }
        public override List<AdministratorEntity> GetConsumersContacts() {
            var a = new List<AdministratorEntity>();
            // Services only, whose consumers lie outside this unit.
            foreach (ServiceEntity svc in Services) a.AddRange(svc.GetConsumersContacts());
            return a.Distinct().ToList();
        }
        public override string GetConsumersContactsInfo() { return "applications that consume services provided by the business unit: " + VerboseName; }

        //--------------------------- DB I/O ------------
        public new bool LoadFromDB(DataRow row) {
            if (!base.LoadFromDB(row)) return false;
            if (row.Table.Columns.Contains("generic") && !(row["generic"] is DBNull)) {
                Tags tags = (Tags)Convert.ToInt32(row["generic"]);
                Generic = (tags & Tags.Generic) != 0;
                Infrastructure = (tags & Tags.Infra) != 0;
            }
            return true;
        }
        public long SaveNewToDbRow(DataRow row) {
            e_id = SoaBrowser.NextBusinessUnitId();
            row["id"] = e_id;
            return SaveToDbRow(row) ? e_id : -1;
        }
        internal new bool SaveToDbRow(DataRow row) {
            base.SaveToDbRow(row);
            row["Organization"] = Organization.IdDB;
            row["generic"] = (int)((Generic ? Tags.Generic : 0) | (Infrastructure ? Tags.Infra : 0));
            row["uuidExt"] = e_uuid;
            return true;
        }

        //--------------------------- grid ------------
        public override bool PopulateOwnDataGrid(DataGridView grid, int startRow = 0, bool allowEdit = true) {
            try {
                grid.Rows.Clear();
                grid.Tag = this;

                PopulateGridPropertyNames(grid, startRow);
                cleanupOwnDataGrid(grid, startRow);
                // Rows follow the order of ownGridSetup: Name, URL, Description, Organization, Generic.
                int i = startRow;
                SetTextOwnGrid(grid, i++, Name, allowEdit);
                SetTextOwnGrid(grid, i++, e_sourceURL, allowEdit);
                SetTextOwnGrid(grid, i++, e_description, allowEdit);
                SetTextOwnGrid(grid, i++, Organization?.Name ?? "", false);
                SetTextOwnGrid(grid, i++, Generic.ToString(), false);
                grid.ClearSelection();
                return true;
            } catch (Exception x) {
                PROCESS_EXCEPTION("Internal Error in BusinessUnitEntity.PopulateOwnDataGrid, Business Unit: " + Name, x);
                return false;
            }
        }
        public override bool PopulateDataGridRow(DataGridViewRow row, int startColumn = 0) {
            try {
                row.Tag = this;
                int colNo = startColumn;
                row.Cells[colNo++].Value = Name;
                row.Cells[colNo++].Value = Organization?.Name ?? "";
                row.Cells[colNo++].Value = Description;
                return true;
            } catch (Exception ex) {
                OutputLog.PROCESS_EXCEPTION("--Internal Error in BusinessUnitEntity.PopulateDataGridRow, row: " + row.DataGridView.Name, ex, false);
                return false;
            }
        }
        public override string ToString() { return e_name; }
        internal override List<Tuple<string, string>> ownGridSetup() {
            return new List<Tuple<string, string>> {
                Tuple.Create(NameProp, "Name"),
                Tuple.Create(UrlProp, "Link to Additional Info"),
                Tuple.Create("description", "Description"),
                Tuple.Create("org", "Organization"),
                Tuple.Create(GenericProp, "Generic") };
        }
    }
}

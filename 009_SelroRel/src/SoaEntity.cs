/*
 * Holds the state and behaviour shared by the concrete entity classes. That covers identity fields
 * read from and written back to a DataRow, a parent/child tree, an origin/originated link, and
 * property edits that come from grids or keyed calls. AddChild/gotParent and
 * AddOriginated/gotOrigin update both ends of a link together and refuse a second parent or
 * origin. Grid and keyed edits are dispatched by property name to the virtual Rename,
 * ChangeVersion and ChangeAliasName, so subclasses can add their own checks. Failures are recorded
 * in m_lastError through the PROCESS_ helpers. Many virtual members throw here and must be
 * overridden before they are used.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Xml;
using System.IO;
using System.Windows.Forms;

namespace SelroRel {
    /// <summary>
    /// Abstract class	Entity					handles objects of one or two realms.
    ///                 |- SoaEntity            handles objects of all realms.
    ///                    |- ApplEntity        Application
    ///                    |- ServiceEntity     Service
    ///                    |- infra.            servers, serviceNode, agent, domains, VMs ...
    /// </summary>

    public abstract class SoaEntity : Entity, IComparable {

        public override bool IsSoaEntity { get; set; } = true;
        
        internal string m_lastError = "";
        internal char[] portSplitter = new Char[] { ':', '$' };  
        /// <summary>
        /// Integer values of the non-string columns whose names start with an uppercase letter,
        /// keyed by column name; filled only by LoadFromDB.
        /// </summary>
        internal Dictionary<string, int> m_DBlinks = new Dictionary<string, int>();
        /// <summary>
        /// Entities whose origin is this one; AddOriginated and RemoveOriginated keep this list in
        /// step with each entity's m_origin.
        /// </summary>
        internal List<SoaEntity> m_originated = new List<SoaEntity>();

        /// <summary>
        /// Alternative display name returned by Alias and VerboseName; LoadFromDB copies e_name
        /// into it when it is still empty.
        /// </summary>
        internal string m_alias = "";
            
        /// <summary>
        /// Stays -1 until LoadFromDB reads the id column; UniqueId adds IdBase to it.
        /// </summary>
        internal int e_id = -1;                // corresponds to the realm id in the database
        internal string e_name = "";
        internal string e_description = "";
        internal string e_xml = "";
        internal string e_sourceURL = "";      // where the xml was taken from
        internal string e_uuid = "";           // generated when creating a new entity
        internal string m_version = "";        // version property
                                               
        /// <summary>
        /// Child entities; AddChild and RemoveChild also set or clear each child's m_parent.
        /// </summary>
        internal List<SoaEntity> m_children = new List<SoaEntity>();

        internal SoaEntity m_origin;
        protected object m_tag;
        internal string[] m_addOnPropertiesArray;
        /// <summary>
        /// Set only by gotParent, when the parent is a ServiceDomainEntity.
        /// </summary>
        internal ServiceDomainEntity m_serviceDomain;
        internal SoaEntity m_parent;

        [Flags]
        public enum Tags {
            Generic = 0x01,
            Infra   = 0x02
        }

        /// <summary>
        /// Used in messages of the form "'ConsumedBy' not implemented for X", where X is this
        /// entity's ToString, that is its name.
        /// </summary>
        private const string NOT_IMPLEMENTED = "' not implemented for ";
        internal const string ConstructorException = "Constructor without the Realm parameter is not allowed.";

        protected SoaEntity()
        {
        }

        public virtual bool Generic { get; set; }
        public virtual bool Infrastructure { get; set; }

        public virtual ApplEntity Application {
            get { return null; }
        }

        public virtual string Uuid {
            get { return e_uuid; }
        }

        public virtual bool IsOutlineRealmOnly {
            get { return true; }
        }
        public virtual int IdBase {  // may differ between the realms
            get { throw new Exception("Missing implementation in the subclass " + GetType()?.ToString()); }    // each inheritee should decide what to return
        }
        public virtual string UniqueFileName { // may differ between the realms
            get { throw new Exception("Missing implementation in the subclass " + GetType()?.ToString()); }    // each inheritee should decide what to return
        }

        public string LastError { 
            get { return m_lastError; } 
            set { m_lastError = value; } 
        }

        public object Tag {
            get { return m_tag; }
            set { m_tag = value; }
        }

        public Dictionary<string, int> LinksDB {
            get { return m_DBlinks; }
        }

        public  override SoaEntity Parent {
            get { return m_parent; }
        }

        public List<SoaEntity> Children {
            get { return m_children; }
        }

        public string Alias {
            get { return m_alias; }
        }
        public virtual string DisplayNameReport {
            get { return Name; }
        }

        public override string VerboseName { // default in case not redefined by a subclass
            get { return m_alias; }
        }
        public override string VerboseName2 {
            get { return e_name; }
        }
        public virtual List<LinkEntity> ConsumedBy {
            get { throw new Exception("'ConsumedBy" + NOT_IMPLEMENTED + this); }
        }
        public virtual List<ServiceEntity> ServiceVersions {
            get { throw new Exception("'ServiceVersions" + NOT_IMPLEMENTED + this); }
        }
        public virtual List<ServiceEntity> DeployedServices {
            get { throw new Exception("'DeployedServices" + NOT_IMPLEMENTED + this); }
        }
        public virtual List<ApplEntity> ConsumedByApplications {
            get { throw new Exception("'ConsumedByApplications" + NOT_IMPLEMENTED + this); }
        }
        public virtual bool IsExternal {
            get { throw new Exception("'IsExternal" + NOT_IMPLEMENTED + this); }
        }
        
        public override SoaEntity Origin { // may be application, 
            get { return m_origin; }
        }
        public virtual List<SoaEntity> Originated {
            get { return m_originated; }
        }
        public virtual bool IsApplication {
            get { return false; }
        }
        public virtual bool IsService {
            get { return false; }
        }
        public virtual string[] ArchiProperties {
            get { return new string[] { }; }
        }
        public int IdDB {
            get { return e_id; }
        }
        public override string Name {
            get { return e_name; }
        }
        public virtual string ArchiName {
            get { return Name; }
        }
        public override string Description {
            get { return e_description; }
            set { e_description = value; }
        }
        public virtual string Version {
            get { return m_version; }
            set { m_version = value; }
        }
        public string InfoURL {
            get { return e_sourceURL; }
            set { e_sourceURL = value; }
        }
        public int UniqueId {
            // Example: with e_id 7 and a subclass IdBase of 10000 the result is 10007; the base
            // IdBase throws, so this only works on subclasses that override it.
            get { return e_id + IdBase; }
        }
        internal bool LoadFromDB(DataRow row) {

            Type stringType = System.Type.GetType("System.String");

            // A column's value becomes a link when its type is not string, its name starts with an
            // uppercase letter and the cell is not DBNull. A column ServiceId holding 42 gives
            // m_DBlinks["ServiceId"] = 42, while the lowercase id column is skipped. The cell must
            // hold a boxed int for the cast to succeed. Dictionary.Add throws if the same column
            // name is added twice, for example when this runs again on the same entity.
            foreach (DataColumn col in row.Table.Columns) {
                Char firstChar = col.ColumnName[0];
                if (col.DataType != stringType && Char.IsUpper(firstChar) && row[col].GetType() != typeof(System.DBNull))
                    m_DBlinks.Add(col.ColumnName, (int)row[col]);
            }
            // The id column is required; the other fields are read only when their columns exist,
            // so a missing column leaves the current value in place.
            e_id = row.Field<int>("id");
            if(row.Table.Columns.Contains(NameProp)) { e_name = row.Field<string>(NameProp); }
            if (row.Table.Columns.Contains("description")) { e_description = row.Field<string>("description"); }
            if (row.Table.Columns.Contains("xml")) { e_xml = row.Field<string>("xml"); }
            if (row.Table.Columns.Contains("sourceURL")) { e_sourceURL = row.Field<string>("sourceURL"); }
            getUuidFromDB(row);
            // The alias falls back to the name only when no alias was set beforehand.
            if (m_alias.Length == 0) m_alias = e_name;
            return true;
        }
        /// <summary>
        /// Leaves e_uuid unchanged when the table has no uuidExt column; the result is always true.
        /// </summary>
        protected bool getUuidFromDB(DataRow row) {
            if (row.Table.Columns.Contains("uuidExt"))
                e_uuid = row.Field<string>("uuidExt");
            return true;
        }

        public void SetUuid() {  
            // Format N gives 32 hex digits without hyphens, so the id is "id-" followed by 32
            // characters.
            e_uuid = "id-" + Guid.NewGuid().ToString("N");
        }
        public List<string> VerifyXml() {
            return new List<string>();
        }
        /// <summary>
        /// Appends the child, then lets it record the back-link; gotParent throws if the child
        /// already has a parent or if a ServiceDomainEntity parent is not allowed for it.
        /// </summary>
        protected void AddChild(SoaEntity aChild) {
            m_children.Add(aChild);
            aChild.gotParent(this);
        }

        internal void gotParent(SoaEntity theParent) {
            if (m_parent != null)
                throw new Exception("Adding parent while it already exists");

            m_parent = theParent;
            // These are exact type comparisons: a ServiceDomainEntity parent is accepted only for
            // an object whose type is exactly ApplEntity in the Deployment realm, and only then is
            // m_serviceDomain set. m_parent has already been assigned before this check runs.
            if (theParent.GetType() == typeof(ServiceDomainEntity)) {
                if (m_realm != Realm.Deployment || GetType() != typeof(ApplEntity))
                    throw new Exception("Erroneuosly declaring ServiceDomain as a parent! Realm " + 
                        m_realm.ToString() + ", child object type: " + GetType().ToString());
                m_serviceDomain = (ServiceDomainEntity)theParent;
            }
        }
        /// <summary>
        /// The child's parent link is cleared even when the child was not in m_children, since the
        /// result of List.Remove is not checked.
        /// </summary>
        internal void RemoveChild(SoaEntity aChild) {
            m_children.Remove(aChild);
            aChild.removeParent();
        }
        private void removeParent() {
            m_parent = null;
        }
        private void removeOrigin() {
            m_origin = null;
        }

        /// <summary>
        /// Throws when an origin is already set; by then AddOriginated has already appended the
        /// entity to its list.
        /// </summary>
        private void gotOrigin(SoaEntity theOrigin) {
            if(m_origin != null)
                throw new Exception("Adding origin while it already exists");
            m_origin = theOrigin;
        }
        /// <summary>
        /// Two-way link: adds the entity to this list and sets that entity's m_origin through
        /// gotOrigin.
        /// </summary>
        public void AddOriginated(SoaEntity anOriginatedEntity) {
            m_originated.Add(anOriginatedEntity);
            anOriginatedEntity.gotOrigin(this);
        }
        public virtual void RemoveConsume(LinkEntity link) {
            throw new Exception("Virtual method of SoaEntity: 'RemoveConsume' invoked for an instance of " + GetType().ToString());
        }
        public virtual List<AdministratorEntity> GetOwnContacts() {
            MessageBox.Show("Not implemented");
            return null;
        }
        public virtual string GetOwnContactsInfo() {
            return "";
        }
        public virtual List<AdministratorEntity> GetConsumersContacts() {
            MessageBox.Show("Not implemented");
            return null;
        }
        public virtual string GetConsumersContactsInfo() {
            return "";
        }

        /// <summary>
        /// The base names line up index by index with the values from PropertyListExt; both methods
        /// ignore their parameters here.
        /// </summary>
        public virtual List<string> PropertyNamesAgentExt(Realm realm = Realm.Outline) {
            return new List<string>(2) { "Name", "Description" };
        }

        public virtual List<string> PropertyListExt(Realm realm = Realm.Outline, string delimiter = ", ", string ownership = ":") {
            return new List<string>(2) 
                    {
                    e_name,
                    e_description
                    };
        }
        public void RemoveOriginated(SoaEntity anOriginatedEntity) 
        {
            m_originated.Remove(anOriginatedEntity);
            anOriginatedEntity.removeOrigin();
        }
        /// <summary>
        /// Serializes the document with two-space indentation into e_xml and appends CRLF. e_xml is
        /// assigned only after writing succeeds, so on failure it keeps its previous content. In
        /// that case at most 200 characters of it, plus "...", are logged and false is returned.
        /// </summary>
        protected virtual bool RewriteXmlString(XmlDocument doc) {
            try {
                using (StringWriter strWriter = new StringWriter()) {
                    using (XmlTextWriter xmlWriter = new XmlTextWriter(strWriter)) {
                        xmlWriter.Formatting = System.Xml.Formatting.Indented;
                        xmlWriter.Indentation = 2;
                        doc.WriteTo(xmlWriter);
                    }
                    e_xml = strWriter.ToString() + "\r\n";
                }
                return true;
            }
            catch (Exception ex) {
                string xml = "";
                if (!string.IsNullOrEmpty(e_xml)) {
                    xml = e_xml.Length > 200 ? e_xml.Substring(0, 200) + "..." : e_xml;
                }
                OutputLog.PROCESS_EXCEPTION("--Internal Error in ApplEntity.SetAddOnPropertiesXml: " + xml, ex, false);
                return false;
            }
        }

        /// <summary>
        /// Clearing m_lastError means that when an override fails, UpdateFromGrid2 and
        /// ChangeProperty report its message and no stale text from an earlier error.
        /// </summary>
        public virtual bool Rename(string newName) { 
            e_name = newName;  
            m_lastError = "";
            return true; 
        }

        public virtual bool ChangeAliasName(string newAlias) {  
            m_alias = newAlias;  
            return true; 
        }  
        public virtual bool ChangeVersion(string newVersion) { 
            return true; 
        }
        /// <summary>
        /// Compares only Name, using string Equals, which is ordinal and case-sensitive;
        /// 'different' gets a message only when the names differ.
        /// </summary>
        public override bool isEqual(Entity other, out string different) {

            different = string.Empty;
            if (other == null) return true;
            if (Name.Equals(other.Name)) return true;
            different = ">> Names different: " + DisplayName + " != " + other.DisplayName;
            return false;
        }
        /// <summary>
        /// Only the upper bound is checked. m_addOnPropertiesArray must already be set, and a
        /// negative index fails at the array access with IndexOutOfRangeException.
        /// </summary>
        public virtual void ReplaceAddonPropertyValue(int index, string newValue) {
            if (index < m_addOnPropertiesArray.Length)
                m_addOnPropertiesArray[index] = newValue;
            else {
                throw new Exception("Invalid index in ReplaceAddonPropertyValue.");
            }
        }
        /// <summary>
        /// With ownGrid, the grid lists one property per row, with the property name in the Tag of
        /// column 0 and the value in column 1. Otherwise each column is a property named by the
        /// column. Both paths end in UpdateFromGrid2.
        /// </summary>
        public virtual bool UpdateFromGrid(DataGridView grid, int rowIndex, int columnIndex, bool ownGrid = false) {
            string propName;
            DataGridViewCell cell;
            if (ownGrid) {
                propName = grid.Rows[rowIndex].Cells[0].Tag.ToString();
                cell = grid.Rows[rowIndex].Cells[1];
            } else {
                propName = grid.Columns[columnIndex].Name;
                cell = grid.Rows[rowIndex].Cells[propName];
            }
            return UpdateFromGrid2(grid, cell, propName, ownGrid);
        }
        public virtual bool UpdateFromGrid2(DataGridView grid, DataGridViewCell cell, string propName, bool ownGrid = false) {

            // A null cell becomes an empty string, so clearing a cell empties the field. Name
            // edits go through the virtual Rename and log m_lastError on failure. Description and
            // URL are stored directly, version and alias return the result of their virtual
            // methods, and unknown names return false without logging.
            string newValue = cell.Value != null ? cell.Value.ToString() : "";
            switch (propName) {

                case NameProp:
                    //if the name of the service was updated invoke the virtual Rewrite method so that specifics get changed also
                    if (!Rename(newValue)) {
                        OutputLog.LOG_NOTIFY($"Cannot rename: {m_lastError}", OutputLog.LOG_TYPE.ERROR, null);
                        return false;
                    }
                    break;
                case "description":
                    e_description = newValue;
                    return true;    // don't call Rewrite
                case UrlProp:
                    e_sourceURL = newValue;
                    return true;
                case "version":
                    return ChangeVersion(newValue);
                case AliasProp:
                    return ChangeAliasName(newValue);
                default:
                    return false;
            }
            return true;
        }
        /// <summary>
        /// Keyed counterpart of UpdateFromGrid2 that returns the reason in err instead of logging
        /// it, and that also accepts the DescProp and VerProp keys. newObjValue must not be null,
        /// because ToString is called on it. requiresRedisplay is always false in this base
        /// version.
        /// </summary>
        public virtual bool ChangeProperty(string propKey, object newObjValue, out bool requiresRedisplay, out string err) {
            err = "";
            requiresRedisplay = false;
            string newValue = newObjValue.ToString();

            switch (propKey) {

                case NameProp:
                    if (!Rename(newValue)) {
                        err = "Cannot rename: " + (m_lastError);
                        return false;
                    }
                    break;
                case DescProp:
                case "description":
                    e_description = newValue;
                    return true;
                case UrlProp:
                    e_sourceURL = newValue;
                    return true;
                case VerProp:
                    return ChangeVersion(newValue);
                case AliasProp:
                    return ChangeAliasName(newValue);
                default:
                    err = "Cannot modify UNKNOWN field: " + propKey;
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The row must contain all four columns written here, or the indexer throws. The name is
        /// trimmed only in the row, not in e_name, and the id and uuid are not written.
        /// </summary>
        public bool SaveToDbRow(DataRow row) {

            row[NameProp] = e_name.Trim();
            row["xml"] = e_xml;
            row["sourceURL"] = e_sourceURL;
            row["description"] = e_description;
            return true;
        }

        public override string ToString() {
            return e_name;
        }
        /// <summary>
        /// Replaces m_lastError with the new text, while PROCESS_ERROR2 appends to it.
        /// </summary>
        protected void PROCESS_ERROR(string errorText, bool logIt = true) {
            m_lastError = errorText;
            if (logIt)
                OutputLog.LOG_TIME($"-- {errorText}", OutputLog.LOG_TYPE.ERROR);
        }
        protected void PROCESS_ERROR2(string errorText, string preamble, bool logIt = true) {
            // Starting from an empty m_lastError, PROCESS_ERROR2("b", ...) gives "; b"; after
            // PROCESS_ERROR("a") it gives "a; b".
            m_lastError = m_lastError + "; " + errorText;
            if (logIt)
                OutputLog.LOG_TIME($"-- {preamble} {errorText}", OutputLog.LOG_TYPE.ERROR);
        }
        /// <summary>
        /// Only one level of inner exception is included. For example, context "Load" with message
        /// X and inner message Y yields m_lastError "Load ERROR: X -&gt; Y". The context and the
        /// messages are logged on two separate lines.
        /// </summary>
        protected void PROCESS_EXCEPTION(string context, Exception ex) {
            string logText = $" ERROR: {ex.Message}";
            if (ex.InnerException != null)
                logText += $" -> {ex.InnerException.Message}";
            m_lastError = context + logText;
            OutputLog.LOG_TIME($"-- {context}", OutputLog.LOG_TYPE.ERROR);
            OutputLog.LOG($@"  >>   {logText}", OutputLog.LOG_TYPE.ERROR);
        }
    }  // class
}      // Ns

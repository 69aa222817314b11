/*
 * Models one use relationship between a consuming application and what it consumes: a service
 * version in the Realization (design-time) realm, or an endpoint in the Deployment (run-time)
 * realm. The Outline realm is rejected throughout. The linking constructors register the new link
 * with both sides, and Delete undoes that registration and tells SoaBrowser to drop the use.
 * Deployment links also carry source-policy flags, a preset algorithm index and a source log.
 * These are edited through the flag helpers, rendered as text, and read from or written to a
 * DataRow alongside the realm-specific foreign keys. Display, naming and grid filling mostly
 * delegate to the consumer.
 */
using System;
using System.Collections.Generic;
using ApiUseInfo;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace SelroRel {
    public class LinkEntity: SoaEntity, IComparable {
        /// <summary>
        /// Number of names declared in SourcePolicy; getRelSourceString tests bit positions 0 up to
        /// this count minus one.
        /// </summary>
        private static readonly int LinkSourceCount = Enum.GetNames(typeof(SourcePolicy)).Length;
        /// <summary>
        /// Display labels per source flag, used by SourcesString; UpdateSourceNames can replace or
        /// add entries at run time, and the change affects every link because the table is static.
        /// </summary>
        public static Dictionary<SourcePolicy,string> SourceNames = new Dictionary<SourcePolicy, string>() {
            { SourcePolicy.User, "User" },
            { SourcePolicy.Ip, "IP (Policy)" },
            { SourcePolicy.IpRange, "IP-range (Policy)" },
            { SourcePolicy.Certificate, "Certificate (Policy)" },
            { SourcePolicy.MessagePush, "Gateway Queue consume" }
        };
        /// <summary>
        /// Enum.GetValues returns the members sorted by numeric value, so this list fixes the order
        /// in which SourcesString names the set flags.
        /// </summary>
        private static List<SourcePolicy> c_allConsumeRelSources = Enum.GetValues(typeof(SourcePolicy)).Cast<SourcePolicy>().ToList();
        /// <summary>
        /// Same list without PolicyAlgorithm.
        /// </summary>
        private static List<SourcePolicy> c_allRelSourcesButAlg = c_allConsumeRelSources.FindAll((ls) => ls != SourcePolicy.PolicyAlgorithm);

        //----------------- convert delegates ---------------
        public static Converter<LinkEntity, EndpointEntity> ConvertToConsumedEndpoint = new Converter<LinkEntity,EndpointEntity>(convertToConsumedEndpoint);
        public static Converter<LinkEntity, ServiceEntity> ConvertToConsumedService = new Converter<LinkEntity, ServiceEntity>(convertToConsumedService);

        private static ServiceEntity convertToConsumedService(LinkEntity l) { return l.ConsumedService; }
        private static EndpointEntity convertToConsumedEndpoint(LinkEntity l) { return l.ConsumedEndpoint; }

        //-- converter to what the 'consumer' refers to whereas l : LinkEntity
        private static ApplEntity convertToConsumingApplication(LinkEntity l) { return l.Consumer; }

        // ------------ UI properties --------------
        public static int ImageIdx { get; set; }
        public static int SelectedImageIdx { get; set; }
        public static int ImageIdxExt { get; set; }
        public static int SelectedImageIdxExt { get; set; }
        public static int ImageIdxInfra { get; set; }
        public static int SelectedImageIdxInfra { get; set; }
        /// <summary>
        /// An external consumer takes precedence over an infrastructure one; only a consumer that
        /// is neither gets the plain link icon.
        /// </summary>
        public override int ImageIndex { get { return m_consumer.IsExternal ? ImageIdxExt : m_consumer.Infrastructure ? ImageIdxInfra : ImageIdx;  } }
        public override int SelectedImageIndex { get { return m_consumer.IsExternal ? SelectedImageIdxExt : m_consumer.Infrastructure ? SelectedImageIdxInfra : SelectedImageIdx; } }
        public override string Name { get { return m_consumer.Name; } }
        //---------------------------------

        //---------- Use (Actual) Source Origin handling---------
        private SourcePolicy e_relSourcePolicy;
        public SourcePolicy RelationSourcePolicy { get { return e_relSourcePolicy; } set { e_relSourcePolicy = value; } }
        private SourceLog e_relSourceLog;
        public SourceLog RelationSourceLog { get { return e_relSourceLog; } set { e_relSourceLog = value; } }
        private int e_relSourceAlgIdx;
        public int RelationSourceAlgorithmIdx { get { return e_relSourceAlgIdx; } set { e_relSourceAlgIdx = value; } }

        public override int IdBase { get { return m_consumer.IdBase; } }

        /// <summary>
        /// Identity is the consumed side's Uuid followed by the consumer's Uuid. In Deployment, an
        /// endpoint with an empty Uuid falls back to its parent service's Uuid, so such a link
        /// shares the service-level prefix.
        /// </summary>
        public override string Uuid { get { return (m_realm == Realm.Deployment ? (string.IsNullOrEmpty(m_consumed.Uuid) ? m_consumed.Parent.Uuid : m_consumed.Uuid) : m_consumed.Uuid) + m_consumer.Uuid; } }

        private SoaEntity m_consumed;
        private ApplEntity m_consumer;
        private LinkStatus m_changing;

        public bool IsAccessWithdrawn { get { return (m_changing & LinkStatus.AccessPolicyWithdrawn) != 0; } }

        /// <summary>
        /// Builds a " | "-separated label for every flag set in the relationship source; an empty
        /// policy yields an empty string.
        /// </summary>
        public string SourcesString {
            get {
                string s = "";
                SourcePolicy rem = e_relSourcePolicy;
                // rem starts as the full flag set and each matched flag is XORed out, so the loop
                // stops as soon as every set flag has been named.
                foreach (SourcePolicy sp in c_allConsumeRelSources) {
                    if (rem == 0) break;
                    if ((sp & e_relSourcePolicy) > 0) {
                        rem ^= sp;
                        // The algorithm flag is shown as the name of the preset algorithm chosen
                        // by e_relSourceAlgIdx rather than through SourceNames; a flag missing
                        // from SourceNames shows as "?". With User and Ip set and the default
                        // table this gives "User | IP (Policy)".
                        if (sp == SourcePolicy.PolicyAlgorithm)
                            s += s.Count() == 0 ? AccessRestriction.DefPresetAlgorithm(e_relSourceAlgIdx):" | " + AccessRestriction.DefPresetAlgorithm(e_relSourceAlgIdx);
                        else
                            s += s.Count() == 0 ? 
                                    (SourceNames.TryGetValue(sp, out string v) ? v : "?") : 
                                                                 " | " + (SourceNames.TryGetValue(sp, out v) ? v : "?");
                    }
                }
                return s;
            }
        }
        public SoaEntity Consumed { get { return m_consumed; } }
        /// <summary>
        /// In Realization the consumed entity is the service itself; in Deployment it is an
        /// endpoint, so the service is that endpoint's Parent. Any other realm throws.
        /// </summary>
        public ServiceEntity ConsumedService {
            get {
                switch (m_realm) {
                    case Realm.Realization: return (ServiceEntity)m_consumed;
                    case Realm.Deployment: return ((EndpointEntity)m_consumed).Parent;
                    default: throw new Exception("LinkEntity does not exist in the Outline realm");
                }
            }
            // Only a Realization link may have its service replaced; a Deployment link throws
            // here.
            set { if (m_realm == Realm.Realization) m_consumed = value;
                else throw new Exception("LinkEntity cannot set service if not in the Realization realm");
            }
        }
        /// <summary>
        /// Deployment links use the consumer's in-domain name, Realization links its plain verbose
        /// name.
        /// </summary>
        public override string VerboseName { get {
                switch (m_realm) {
                    case Realm.Realization: return m_consumer.VerboseName;
                    case Realm.Deployment: return m_consumer.VerboseNameInDomain;
                    default: throw new Exception("LinkEntity does not exist in the Outline realm");
                }
            }
        }
        public string VerboseNameInDomainExtended {
            get { return m_consumer.VerboseNameInDomainExtended; }
        }

        /// <summary>
        /// Both getter and setter throw unless the link is in the Deployment realm.
        /// </summary>
        public EndpointEntity ConsumedEndpoint {
            get { return m_realm == Realm.Deployment ? (EndpointEntity)m_consumed : throw new Exception("LinkEntity cannot return endpoint if not in a Deployment realm"); }
            set { if (m_realm == Realm.Deployment) m_consumed = value;
                else throw new Exception("LinkEntity cannot set endpoint if not in a Deployment realm");
            }
        }
        public ApplEntity Consumer { get { return m_consumer; } set { m_consumer = value; } }
        public override  string EntityClassName { get { return "Used by " + (m_consumer.IsExternal ? "(external) " : "Application"); } }
        public override string OwnGridIndicator { get { return m_realm == Realm.Deployment ? "(run-time)" : "(design-time)"; } }

        /// <summary>
        /// Copies display names into SourceNames for every key whose integer value is a defined
        /// SourcePolicy, adding a warning line whenever an existing name is replaced. An undefined
        /// key adds a warning and makes the result false, but the remaining keys are still
        /// processed.
        /// </summary>
        public static bool UpdateSourceNames(Dictionary<RestrictionType,string> dict, out string warnings) {
            bool ok = true; warnings = "";
            foreach (var kv in dict) {
                if (Enum.IsDefined(typeof(SourcePolicy), (int)kv.Key)) {
                    SourcePolicy key = (SourcePolicy)kv.Key;
                    if (SourceNames.TryGetValue(key, out string v))
                        warnings += Environment.NewLine + "Replaced " + v + " with " + kv.Value;
                    SourceNames[key] = kv.Value;
                }
                else { warnings += Environment.NewLine + kv.Key.ToString() + " not defined as a Link Source"; ok = false; }
            }
            return ok;
        }

        /// <summary>
        /// Always throws; a link must be built with a realm or with both of its ends.
        /// </summary>
        public LinkEntity() { throw new Exception(ConstructorException); }

        /// <summary>
        /// Leaves consumer and consumed null, so Consumer and ConsumedService or ConsumedEndpoint
        /// must be set before any member that dereferences them is used.
        /// </summary>
        public LinkEntity(Realm realm) {
            m_realm = realm;
        }

        /// <summary>
        /// Both ends must be in Realization; the link then adds itself to the application's
        /// consumed services and to the service's design-time consumers.
        /// </summary>
        public LinkEntity(ApplEntity appl, ServiceEntity srv) {
            if (appl.EntityRealm != Realm.Realization || srv.EntityRealm != Realm.Realization) throw new Exception("If the LinkEntity constructor is invoked with a service parameter, both entities must be in the Realization realm");
            m_realm = Realm.Realization;
            m_consumer = appl;
            m_consumed = srv;
            appl.AddConsumedServiceVersion(this);
            srv.AddDesignTimeConsumer(this);
        }

        /// <summary>
        /// Only the application's realm is checked here. The algorithm index is copied from the
        /// endpoint only when the PolicyAlgorithm flag is part of sourcePolicy; otherwise it keeps
        /// its default.
        /// </summary>
        public LinkEntity(ApplEntity appl, EndpointDB ep, SourcePolicy sourcePolicy, SourceLog sourceLog) {
            if (appl.EntityRealm != Realm.Deployment) throw new Exception("LinkEntity constructor: Application is not in the Deployment realm");
            m_realm = Realm.Deployment;
            e_relSourcePolicy = sourcePolicy;
            if ((sourcePolicy & SourcePolicy.PolicyAlgorithm) != 0) e_relSourceAlgIdx = ep.PolicyAlghorithmIndex;
            e_relSourceLog = sourceLog;
            m_consumer = appl;
            m_consumed = ep;
            appl.AddConsumedEndpoint(this);
            ep.AddRuntimeConsumer(this);
        }

        /// <summary>
        /// Orders by last error with the operands swapped (other before this), so the error order
        /// is reversed. Ties fall through to the consumed entity and then to the consumer. A
        /// non-null object that is not a LinkEntity throws ArgumentException.
        /// </summary>
        public override int CompareTo(object obj) {
            if (obj == null)
                return 1;
            LinkEntity other = obj as LinkEntity;
            if (other != null) {
                int res = other.LastError.CompareTo(m_lastError);
                if (res != 0) return res;
                res = m_consumed.CompareTo(other.Consumed);
                if (res != 0) return res;
                return m_consumer.CompareTo(other.Consumer);
            } else
                throw new ArgumentException("Sorting: another object to comapare is not a LinkEntity");
        }

        /// <summary>
        /// Clears the stored XML and source URL; the names of both ends are left as they are.
        /// </summary>
        public void Anonymize(int idx) {
            e_xml = "";
            e_sourceURL = "";
        }
        /// <summary>
        /// Setting m_deleting first makes any later or nested call return at once. The consumer
        /// drops the link first. A Deployment link then notifies SoaBrowser (only when a registry
        /// is loaded), is removed from the endpoint and is deleted as a run-time use; a Realization
        /// link is removed from the service and deleted as a design-time use.
        /// </summary>
        public override void Delete() {
            if (m_deleting) return;
            m_deleting = true;
            m_consumer.RemoveConsume(this);
            if (m_realm == Realm.Deployment) {
                if (SoaBrowser.IsRegistryLoaded)
                    SoaBrowser.ProcessRuntimeUseDelete(this);
                ((EndpointDB)m_consumed).RemoveConsume(this);
                SoaBrowser.DeleteRuntimeUse(this);
            } else {
                ((ServiceEntity)m_consumed).RemoveConsume(this);
                SoaBrowser.DeleteDesignTimeUse(this);
            }
        }
        public override List<AdministratorEntity> GetConsumersContacts() {
            return Consumer.Administrators;
        }
        public override string GetConsumersContactsInfo() {
            return "the application: " + Consumer.VerboseName;
        }
        /// <summary>
        /// Returns true only if none of the given bits were set before; the bits are added either
        /// way. With User already set, adding User|Ip returns false yet still adds Ip.
        /// </summary>
        public bool AddSource(SourcePolicy source) {
            bool res = (e_relSourcePolicy & source) == 0;
            e_relSourcePolicy |= source;
            return res;
        }
        /// <summary>
        /// HasFlag requires every bit of source to be present; only then are they XORed away. A
        /// partly present combination leaves the policy unchanged and returns false.
        /// </summary>
        public bool RemoveSource(SourcePolicy source) {
            if (!e_relSourcePolicy.HasFlag(source)) return false;
            e_relSourcePolicy ^= source;
            return true;
        }
        /// <summary>
        /// OR then XOR clears exactly the bits of source whether or not they were set: User|Ip with
        /// source Ip|Certificate leaves User.
        /// </summary>
        public void RemoveSources(SourcePolicy source) {
            e_relSourcePolicy = (e_relSourcePolicy | source) ^ source;
        }
        /// <summary>
        /// Same rule as AddSource, applied to the change-status flags.
        /// </summary>
        public bool AddChange(LinkStatus status) {
            bool res = (m_changing & status) == 0;
            m_changing |= status;
            return res;
        }
        /// <summary>
        /// Same rule as RemoveSource, applied to the change-status flags.
        /// </summary>
        public bool RemoveChange(LinkStatus status) {
            if (!m_changing.HasFlag(status)) return false;
            m_changing ^= status;
            return true;
        }

        /// <summary>
        /// Loads the shared fields through the base class. Deployment then reads the three
        /// relationship columns only when the table has them; a missing column leaves the field
        /// unchanged. A link that ends with no source flags is logged as an error but still loads.
        /// </summary>
        internal bool LoadFromDB(DataRow row) {
            bool ok = false;
            switch (m_realm) {
                case Realm.Outline: throw new Exception("Cannot have Outline viewpoint use!");
                case Realm.Realization:
                    ok = base.LoadFromDB(row);
                    break;
                case Realm.Deployment:
                    ok = base.LoadFromDB(row);
                    if (row.Table.Columns.Contains("relationshipSource"))
                        e_relSourcePolicy = (SourcePolicy)row.Field<int>("relationshipSource");
                    if (row.Table.Columns.Contains("relSourceAlgIdx"))
                        e_relSourceAlgIdx = row.Field<int>("relSourceAlgIdx");
                    if (row.Table.Columns.Contains("relSourceLog"))
                        e_relSourceLog = (SourceLog)row.Field<int>("relSourceLog");
                    if (e_relSourcePolicy == 0)
                        OutputLog.LOG("No link source >> LinkEntity database Id: " + e_id.ToString(), OutputLog.LOG_TYPE.ERROR);
                    break;
            }
            return ok;
        }

        /// <summary>
        /// Takes the next id from the design-time or run-time use sequence depending on realm,
        /// writes it to the row and returns it; -1 is returned if SaveToDbRow reports failure.
        /// </summary>
        public long SaveNewToDbRow(DataRow row) {
            switch (m_realm) {
                case Realm.Outline: throw new Exception("Cannot have Outline viewpoint use!");
                case Realm.Realization: e_id = SoaBrowser.NextDesignTimeUseId(); break;
                case Realm.Deployment: e_id = SoaBrowser.NextRuntimeUseId(); break;
            }
            row["id"] = e_id;
            return SaveToDbRow(row) ? e_id : -1;
        }

        /// <summary>
        /// Writes the realm's two foreign-key columns (plus the three relationship columns for
        /// Deployment), then the columns common to both realms.
        /// </summary>
        internal bool SaveToDbRow(DataRow row) {
            switch (m_realm) {
                case Realm.Outline: throw new Exception("Cannot have Outline viewpoint use!");
                case Realm.Realization:
                    row["ApplicationVersion"] = Consumer.IdDB;
                    row["ServiceVersion"] = ConsumedService.IdDB;
                    break;
                case Realm.Deployment:
                    row["DeployedApplication"] = Consumer.IdDB;
                    row["Endpoint"] = ConsumedEndpoint.IdDB;
                    row["relationshipSource"] = (int)e_relSourcePolicy;
                    row["relSourceAlgIdx"] = e_relSourceAlgIdx;
                    row["relSourceLog"] = (int)e_relSourceLog;
                    break;
            }
            row["xml"] = e_xml;
            row["sourceURL"] = e_sourceURL;
            row["description"] = e_description;
            return true;
        }

        /// <summary>
        /// Fills three blank leading cells, then lets the consumer fill the row from startColumn +
        /// 3. Any exception is logged and reported as false.
        /// </summary>
        public override bool PopulateDataGridRow(DataGridViewRow row, int startColumn = 0) {
            int i = startColumn;
            try {
                row.Tag = this;
                ((DataGridViewTextBoxCell)(row.Cells[i++])).Value = " ";
                ((DataGridViewTextBoxCell)(row.Cells[i++])).Value = " ";
                ((DataGridViewTextBoxCell)(row.Cells[i++])).Value = " ";
                return Consumer.PopulateDataGridRow(row, startColumn + 3);
            }
            catch (Exception x) {
                OutputLog.PROCESS_EXCEPTION("--Internal Error in AddressEntity.PopulateDataGridRow, row: " + row.DataGridView.Name, x, false);
                return false;
            }
        }

        /// <summary>
        /// Row layout: startRow holds the editable source URL; Deployment adds a read-only sources
        /// row below it; the consumer's own properties start after these one or two rows. Labels
        /// and row count must be set before values are written into those rows.
        /// </summary>
        public override bool PopulateOwnDataGrid(DataGridView grid, int startRow = 0, bool allowEdit = true) {
            try {
                grid.Rows.Clear();
                populateGridPropertyNames(grid, startRow);
                cleanupOwnDataGrid(grid, startRow);
                int offset = m_realm == Realm.Deployment ? 2 : 1;
                ((DataGridViewTextBoxCell)grid.Rows[startRow].Cells[1]).Value = e_sourceURL;
                grid.Rows[startRow].Cells[1].ReadOnly = false;
                if (m_realm == Realm.Deployment) {
                    ((DataGridViewTextBoxCell)grid.Rows[startRow + 1].Cells[1]).Value = SourcesString;
                    grid.Rows[startRow + 1].Cells[1].ReadOnly = true;
                }
                m_consumer.PopulateOwnDataGrid2(grid, startRow + offset, false);
                grid.Tag = this;
                setOwnGridHeading(grid);
                return true;
            } catch (Exception x) {
                PROCESS_EXCEPTION("Internal Error in OrgEntity.PopulateOwnDataGrid, Service: " + Name, x);
                return false;
            }
        }
        void setOwnGridHeading(DataGridView grid) {
            grid.Columns[1].HeaderText = EntityClassName;
            grid.Columns[0].HeaderText = OwnGridIndicator;
        }
        /// <summary>
        /// Sets the row count to the consumer's property count plus startRow plus the link's own
        /// rows, then writes labels. With four consumer properties, startRow 0 and Deployment, that
        /// is six rows, and the consumer labels land in rows 2 to 5.
        /// </summary>
        void populateGridPropertyNames(DataGridView grid, int startRow = 0) {
            List<Tuple<string, string>> l = m_consumer.OwnGridSetup;
            int offset = m_realm == Realm.Deployment ? 2 : 1;
            grid.RowCount = l.Count + startRow + offset;
            ((DataGridViewTextBoxCell)grid.Rows[startRow].Cells[0]).Value = "Link to USE additional info";
            // The cell Tag marks the row's property, and the consumer rows that follow are
            // labelled from Item2 of OwnGridSetup.
            grid.Rows[startRow].Cells[0].Tag = UrlProp;
            if (m_realm == Realm.Deployment) {
                ((DataGridViewTextBoxCell)grid.Rows[startRow + 1].Cells[0]).Value = "Relationship source";
                grid.Rows[startRow + 1].Cells[0].Tag = "source";
            }
            for (int r = 0; r < l.Count; r++) ((DataGridViewTextBoxCell)grid.Rows[startRow + r + offset].Cells[0]).Value = l[r].Item2;
        }

        /// <summary>
        /// A null context counts as a LinkEntity context and gives "consumed-name consumed by:
        /// consumer-name". Any other context type is passed on to the consumer's NameInContext.
        /// </summary>
        public override string NameInContext(SoaEntity contextEntity, bool showDomainIfDeployment, bool addOwner = false) {
            Type contextEntityType = contextEntity != null ? contextEntity.GetType() : typeof(LinkEntity);
            switch (m_realm) {
                case Realm.Outline: throw new Exception("LinkEntity does not exist in the Outline realm");
                case Realm.Realization: return contextEntityType == typeof(LinkEntity) ? (((ServiceEntity)m_consumed).VerboseName + " consumed by: " + m_consumer.VerboseName) : m_consumer.NameInContext(contextEntity, showDomainIfDeployment, addOwner);
                case Realm.Deployment: return contextEntityType == typeof(LinkEntity) ? (((EndpointEntity)m_consumed).VerboseName + " consumed by: " + m_consumer.VerboseName) : m_consumer.NameInContext(contextEntity,showDomainIfDeployment, addOwner);
                default: throw new Exception("LinkEntity does not exist in the Outline realm");
            }
        }

        public override string ToString() {
            switch (m_realm) {
                case Realm.Realization:
                // Shows consumed --> consumer, with the last error appended in angle brackets when
                // it is not blank.
                case Realm.Deployment: return m_consumed.VerboseName + " --> " + m_consumer.VerboseName + (string.IsNullOrWhiteSpace(m_lastError) ? "" : " <" + m_lastError + ">");
                default: throw new Exception("LinkEntity does not exist in the Outline realm");
            }
        }

        public override string DisplayName { get { return m_consumer.DisplayName + "-->" + m_consumed.DisplayName; } }
        public override string DisplayImageKey() { return m_consumer.IsExternal ? "link" : "link_rt"; }
        public override string DisplaySelectedImageKey() { return m_consumer.IsExternal ? "link" : "link_rt"; }

        /// <summary>
        /// Appends, with a leading space, the enum name of each single-bit value present in the
        /// policy for bits 0 to LinkSourceCount - 1. If bits 0 and 2 are set, two names are
        /// appended.
        /// </summary>
        string getRelSourceString() {
            string s = "";
            for (int i = 0; i < LinkSourceCount; i++) {
                if (((int)e_relSourcePolicy & (1 << i)) != 0)
                    s += " " + ((SourcePolicy)(1 << i)).ToString();
            }
            return s;
        }
    }
}

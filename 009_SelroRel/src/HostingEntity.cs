/*
 * Models a hosting environment that groups host entities, records its hosting kind and whether it
 * is the default environment, and stores both in a single integer flags column. LoadFromDB splits
 * the stored flags into Kind and MarkedAs, and SaveToDbRow packs them back; SaveNewToDbRow assigns
 * a fresh id before saving. Hosts live in the inherited m_children list, which AddHost keeps
 * sorted, and BuildAppReferences derives the Applications list from them. Static tables map Env
 * values to display text for the property grid combo box and for ChangeProperty, and Delete moves
 * hosts to the default environment before removing this one.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;

namespace SelroRel
{
    public class HostingEntity : SoaEntity, IComparable
    {
        /// <summary>
        /// These numbers are persisted inside the flags column, so they must stay below
        /// c_defaultFlag (8192) and must not be renumbered; implicit members continue from the
        /// previous one, so HostingProvider is 2, Internet 3, AWS 101 and Google 102.
        /// </summary>
        public enum Env
        {
            OnPremises = 1,
            HostingProvider,
            Internet,
            AnyCloud = 10,
            Azure = 100, AWS, Google
        }

        /// <summary>
        /// Bit 13 (8192) marks the default environment and the low 13 bits (mask 8191) hold the Env
        /// value. Example: a default Azure environment is stored as 100 + 8192 = 8292, and loading
        /// gives 8292 &amp; 8191 = 100 and 8292 &amp; 8192 = 8192.
        /// </summary>
        const int c_defaultFlag = (1 << 13);
        const int c_mask4kind = c_defaultFlag - 1;

        /// <summary>
        /// Maps display text to Env; its keys, in insertion order, are the combo box choices, and
        /// ChangeProperty uses it to turn chosen text back into a kind. A new Env member needs an
        /// entry here, since the reverse map is derived from this one.
        /// </summary>
        private static readonly Dictionary<string,Env> c_envTypesLookup1 = new Dictionary<string,Env>() { { "On Premises", Env.OnPremises }, { "External Hosting", Env.HostingProvider }, { "Unknown (Internet Access to Services)", Env.Internet }, { "Cloud Provider", Env.AnyCloud }, { "Azure", Env.Azure }, { "Amazon Cloud",Env.AWS },{"Google Cloud",Env.Google} };

        /// <summary>
        /// Each Env appears only once above, so keying by it does not throw; a Kind missing from
        /// this map, such as 0, makes the indexer throw KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<Env, string> c_envTypesLookup2 = c_envTypesLookup1.ToDictionary(x => x.Value, x => x.Key);

        private static readonly List<string> c_envTypes = c_envTypesLookup1.Keys.ToList();

        protected int e_flags;

        public override string EntityClassName { get { return "Hosting Environment"; } }

        public override string OwnGridIndicator
        {
            get { return IsDefault ? "(default)" : ""; }
        }

        public Env Kind { get; private set; }

        public Markings MarkedAs { get; private set; }

        /// <summary>
        /// Builds a new list on each call, so changing the returned list does not change
        /// m_children.
        /// </summary>
        public List<HostEntity> Hosts { get { return m_children.Cast<HostEntity>().ToList(); } }

        public int HostCount { get { return m_children.Count; } }

        /// <summary>
        /// All equals Default because the default bit is the only marking; markings share the
        /// integer with Kind, so they must lie outside the c_mask4kind bits.
        /// </summary>
        [Flags]
        public enum Markings { None = 0, Default = c_defaultFlag, All = c_defaultFlag };

        public bool IsDefault { get { return (MarkedAs & Markings.Default) == Markings.Default; } }

        public Dictionary<ServiceDomainEntity, HostEntity> DefaultHosts { get; private set; }

        public List<ApplEntity> Applications { get; private set; }

        public override int IdBase { get { return SoaBrowser.LastDbId(typeof(HostingEntity), m_realm); } }

        public HostingEntity()
        {
            m_realm = Realm.Outline;
        }

        public HostingEntity(string name, Env kind,bool isDefault)
        {
            m_realm = Realm.Outline;
            e_name = name;
            Kind = kind;
            if(isDefault) MarkedAs = Markings.Default;
        }

        public bool SetDefault()
        {
            MarkedAs = MarkedAs | Markings.Default;
            return true;
        }

        /// <summary>
        /// The default environment cannot be deleted because it is where the hosts of any other
        /// deleted environment are moved.
        /// </summary>
        public override void Delete()
        {
            if (IsDefault)
            {
                OutputLog.LOG_NOTIFY("Cannot delete the default Hosting Environment!", OutputLog.LOG_TYPE.CRITICAL);
                return;
            }
            if (m_children != null && m_children.Count > 0)
            {
                // move hosts that belong here to default
                List<HostEntity> hosts = m_children.Cast<HostEntity>().ToList();
                HostingEntity defaultEnv = SoaBrowser.DefaultHostingEnv;
                foreach(HostEntity host in hosts)
                    host.MoveTo(defaultEnv);
            }
            // Once m_deleting is set, any later call returns here, so the clean-up and
            // SoaBrowser.DeleteHostingEnv run only once per instance.
            if (m_deleting) return; // avoid loops
            m_deleting = true;
            m_children = null;
            // clean up the backpointers
            if(DefaultHosts!=null)
            {
                DefaultHosts.Clear();
                DefaultHosts = null;
            }
            if(Applications!=null)
            {
                Applications.Clear();
                Applications = null;
            }
            SoaBrowser.DeleteHostingEnv(this);
        }

        /// <summary>
        /// Re-sorts all children after every insert, so Hosts returns them in sorted order.
        /// </summary>
        public void AddHost(HostEntity host)
        {
            AddChild(host);
            m_children.Sort();
        }

        /// <summary>
        /// Without a flags column e_flags keeps its current value, 0 for a new instance, which
        /// gives Kind 0 and no markings. Kind and MarkedAs are decoded even when the base load
        /// fails; the method then returns false.
        /// </summary>
        public bool LoadFromDB(DataRow row)
        {
            bool res = base.LoadFromDB(row);
            if (row.Table.Columns.Contains("flags"))
                e_flags = row.Field<int>("flags");
            Kind = (Env)(e_flags & c_mask4kind);
            MarkedAs = (Markings)(e_flags & c_defaultFlag);
            if (!res) return false;
            return true;
        }

        /// <summary>
        /// Rebuilds Applications from scratch: gathers every application instance on every host,
        /// maps each instance to its application, skips infrastructure applications and sorts the
        /// result. Example: if hosts H1 and H2 each run an instance of app A and H1 also runs
        /// infrastructure app I, the result is [A].
        /// </summary>
        public void BuildAppReferences()
        {
            if (Applications == null)
                Applications = new List<ApplEntity>();
            else
                Applications.Clear();
            // just collect all hosts and their appls
            List<ApplEntity> hostAppls = new List<ApplEntity>();
            foreach (HostEntity host in m_children)
            {
                // each app can have only a single instance on a host
                hostAppls.AddRange(host.Applications);
            }
            hostAppls = hostAppls.Distinct().ToList();

            foreach (ApplEntity ha in hostAppls)
            {
                ApplEntity appl = ha.Application;
                if (appl.Infrastructure) continue;
                Applications.Add(appl);
            }
            // Instances on different hosts map to the same application, so duplicates are removed
            // again after the mapping.
            Applications = Applications.Distinct().ToList();
            Applications.Sort(ApplEntity.CompareAppsOnly);
        }

        /// <summary>
        /// Takes a new id from SoaBrowser.NextHostingEnvId on each call and returns it on success
        /// or -1 on failure; after a failure e_id still holds the new id.
        /// </summary>
        public long SaveNewToDbRow(DataRow row)
        {
            e_id = SoaBrowser.NextHostingEnvId();
            row["id"] = e_id;
            if (SaveToDbRow(row))
                return e_id;
            return -1;
        }

        internal bool SaveToDbRow(DataRow row)
        {
            // Addition equals a bitwise OR here because Kind stays within the low 13 bits and
            // MarkedAs uses only bit 13.
            e_flags = (int)Kind + (int)(MarkedAs);
            row["flags"] = e_flags;
            row["uuidExt"] = e_uuid;
            return base.SaveToDbRow(row);
        }

        /// <summary>
        /// Example: a default environment named Main of kind Azure gives "(default) Main - Azure";
        /// Kind is shown by its enum name, not its display text.
        /// </summary>
        public override string ToString()
        {
            if (IsDefault)
                return "(default) " + Name + " - " + Kind.ToString();
            return Name + " - " + Kind.ToString();
        }

        // end Entity overrides

        private static readonly List<string> c_gridColNames;

        private static readonly List<string> c_gridHeaders;

        private static readonly List<bool> c_gridColWritable;

        private static readonly List<GridCellCode> c_gridColTypes;

        static HostingEntity()
        {
            c_gridColNames = new List<string>(){ NameProp, KindProp, "description", UrlProp };
            c_gridHeaders = new List<string>() { "Name", "Hosting Type", "Description", "Link" };
            c_gridColWritable = new List<bool> { true, true, true};
            c_gridColTypes = new List<GridCellCode> { GridCellCode.Text, GridCellCode.Text, GridCellCode.Text, GridCellCode.Text };
            TypeGridDef = new GridDefinition(c_gridColNames, c_gridHeaders, c_gridColWritable, c_gridColTypes);
        }

        public static readonly GridDefinition TypeGridDef;

        /// <summary>
        /// Writes one row per property in the order Name, kind, Description, InfoURL, matching
        /// c_propGridSetup; the kind row is a combo box with the current display text selected. Any
        /// exception, such as a Kind absent from c_envTypesLookup2, is reported and returns false.
        /// </summary>
        public override bool PopulateOwnDataGrid(DataGridView grid, int startRow = 0, bool allowEdit = true)
        {
            try
            {
                grid.Tag = this;
                grid.Rows.Clear();
                PopulateGridPropertyNames(grid, startRow);
                //                                                       "Name", "Hosting Type", "Description", "Link" 
                int row = startRow;
                SetTextOwnGrid(grid, row++, Name, allowEdit, false);
                SetComboOwnGrid(grid, row++, c_envTypes, c_envTypesLookup2[Kind], allowEdit);
                SetTextOwnGrid(grid, row++, Description, allowEdit, false);
                SetTextOwnGrid(grid, row++, InfoURL, allowEdit, false);
                return true;
            }
            catch (Exception ex)
            {
                PROCESS_EXCEPTION("Internal Error in HostingEntity.PopulateOwnDataGrid " + Name, ex);
                return false;
            }
        }

        /// <summary>
        /// Fills four consecutive cells starting at startColumn, in the column order of
        /// TypeGridDef; a cell that is not a text box cell makes the cast throw, which is logged
        /// and returns false.
        /// </summary>
        public override bool PopulateDataGridRow(DataGridViewRow row, int startColumn = 0)
        {
            try
            {
                row.Tag = this;
                ((DataGridViewTextBoxCell)row.Cells[startColumn]).Value = Name;
                ((DataGridViewTextBoxCell)row.Cells[startColumn + 1]).Value = Kind.ToString();
                ((DataGridViewTextBoxCell)row.Cells[startColumn + 2]).Value = Description;
                ((DataGridViewTextBoxCell)row.Cells[startColumn + 3]).Value = InfoURL;
                return true;
            }
            catch (Exception ex)
            {
                OutputLog.PROCESS_EXCEPTION("--Internal Error in HostingEntity.PopulateDataGridRow, row: " + row.DataGridView.Name, ex, false);
                return false;
            }
        }

        /// <summary>
        /// The kind property is handled here and every other property goes to the base class. A
        /// string is looked up as display text, and an unknown string sets err and keeps the
        /// current kind. Picking the current kind returns false with a message unless err is
        /// already set, e.g. "Main is already categorized as 'On Premises'".
        /// </summary>
        public override bool ChangeProperty(string propKey, object newObjValue, out bool requiresRedisplay, out string err)
        {
            err = "";
            Env newKind;
            if (propKey == KindProp)
            {
                requiresRedisplay = false;
                if (newObjValue.GetType()==typeof(string))
                {
                    if (!c_envTypesLookup1.TryGetValue((string)newObjValue, out newKind))
                    {
                        err = "Internal error in ChangeProperty, unrecognized kind: " + newObjValue;
                        newKind = Kind;
                    }
                }
                else if (newObjValue.GetType()==typeof(Env))
                {
                    err = "Internal error in ChangeProperty,kind is of wrong Type: " + newObjValue.GetType().ToString();
                    newKind = (Env)newObjValue;
                }
                else
                    newKind = Kind;
                if (Kind == newKind)
                {
                    if (string.IsNullOrEmpty(err))
                        err = Name + " is already categorized as '" + c_envTypesLookup2[Kind] + "'";
                    return false;
                }
                Kind = newKind;
                return true;
            }
            else
            {
                // Only a name change requests redisplay; the base method's own redisplay flag is
                // discarded.
                requiresRedisplay = propKey.Equals(HostingEntity.NameProp);
                return base.ChangeProperty(propKey, newObjValue, out _, out err);
            }
        }

        /// <summary>
        /// Row order must stay in step with the rows written by PopulateOwnDataGrid; the kind row
        /// uses a combo box cell.
        /// </summary>
        private static readonly List<Tuple<string, string, Type>> c_propGridSetup = new List<Tuple<string, string, Type>>()
        {
            Entity.GridNameTuple,
            Tuple.Create(HostingEntity.KindProp,"Hosting Type",typeof(DataGridViewComboBoxCell)),
            Entity.GridDescTuple,
            Entity.GridUrlTuple
        };

        internal override List<Tuple<string, string, Type>> PropertyGridSetup()
        {
            return c_propGridSetup;
        }

    }
}

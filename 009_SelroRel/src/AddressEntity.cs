/*
 * Represents one network address, either a DNS name or an IPv4 address, that belongs to a service
 * domain. It loads from and saves to database rows, encrypting the address text when the schema or
 * major version is above 2, and keeps the host part of the address as a reference. It orders
 * itself by numeric IPv4 value or by text, and tracks which endpoint registries referenced it
 * until ClearTouched resets that. It also fills the shared list grid and its own property grid.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;

namespace SelroRel
{
    public class AddressEntity : SoaEntity, IComparable
    {
        /// <summary>
        /// These three lists run in parallel: the same index describes one list-grid column, in the
        /// order PopulateDataGridRow writes the cells.
        /// </summary>
        public static List<string> GridColumnNames { get { return new List<string> { "address", "comment", "description" }; } }
        public static List<bool> GridColumnWritable { get { return new List<bool> { false, false, true }; } }
        public static List<GridCellCode> GridColumnTypes { get { return new List<GridCellCode> { GridCellCode.Text, GridCellCode.Text, GridCellCode.Text }; } }
        /// <summary>
        /// Both ':' and '$' end the host part in GetHostReference, so a port or suffix after either
        /// one is cut off.
        /// </summary>
        internal static readonly char[] PortSplitter = { ':', '$' };
        /// <summary>
        /// These are the weights for the first three octets, by octet index; intValue adds the last
        /// octet unweighted.
        /// </summary>
        private static uint[] c_multiply = { 0x1000000, 0x10000, 0x100 };
        internal HostEntity m_host = null;
        /// <summary>
        /// A value of -1 means intValue has not yet cached a result.
        /// </summary>
        private int m_value = -1;
        /// <summary>
        /// This is set by AddPolicySource and AddApiSource and cleared only by ClearTouched.
        /// </summary>
        private bool m_touched = false;
        private HashSet<EndpointRegistry> m_policySources = new HashSet<EndpointRegistry>();
        private HashSet<EndpointRegistry> m_apiSources = new HashSet<EndpointRegistry>();
        public bool Touched { get { return m_touched; } }
        public HashSet<EndpointRegistry> PolicySources { get { return m_policySources; } }
        public HashSet<EndpointRegistry> ApiSources { get { return m_apiSources; } }
        public static List<string> GridHeaders { get { return new List<string> { "Address", "Comment", "Description" }; } }
        public override int SortSequence { get { return 514; } }
        public ServiceDomainEntity ServiceDomain { get { return m_serviceDomain; } set { m_serviceDomain = value; } }
        public bool IsDnsName { get { return m_isDnsName; } }
        public string Address { get { return e_address; } }
        public HostEntity Host { get { return m_host; } }
        public List<string> Comments { get { return m_comments; } }
        public string CommentString { get { return commentString(); } }
        public string HostReference { get { return m_hostReference; } }

        internal string e_address = "";
        private bool m_isDnsName = true;
        internal string m_hostReference = "";
        internal List<string> m_comments = new List<string> ();

        public AddressEntity() { m_realm = Realm.Deployment; }

        public AddressEntity(ServiceDomainEntity dom, string addr, string addressComment = null)
        {
            m_realm = Realm.Deployment;
            m_serviceDomain = dom;
            e_address = addr;
            // Any text that fails IPv4 validation is treated as a DNS name.
            m_isDnsName = !NetUtil.ValidateIPv4(addr);
            if (addressComment != null) { m_comments.Add(addressComment); }
        }

        // Quick multiply and add for integer value of IP4Address. Not supporting IP6 at this time. Returns uint so can be used as unique identifier.
        private uint intValue()
        {
            if (m_value < 0)
            {
                string[] parts = Address.Split('.');
                // Text that does not have exactly four dot-separated parts caches and returns 1.
                if (parts.Length != 4) { m_value = 1; return (uint)m_value; }
                uint retVal = uint.Parse(parts[parts.Length - 1]);
                for (int idx = 2; idx >= 0; idx--)
                {
                    // If a middle octet does not parse, the partial sum is returned without being
                    // cached.
                    if (!uint.TryParse(parts[idx], out uint nxt)) { return retVal; }
                    retVal += nxt * c_multiply[idx];
                }
                m_value = (int)retVal;
            }
            return (uint)m_value;
        }

        public override int CompareTo(object obj)
        {
            // A null argument compares as equal.
            if (obj == null) { return 0; }
            AddressEntity addr = obj as AddressEntity;
            if (addr != null)
            {
                // When either side is a DNS name, the addresses compare as text; only two IP
                // entries compare numerically.
                if (IsDnsName || addr.IsDnsName) { return Address.CompareTo(addr.Address); }
                else
                {
                    uint val = intValue();
                    uint other = addr.intValue();
                    if (val > other) { return 1; }
                    if (val < other) { return -1; }
                    return 0;
                }
            }
            else
            {
                Entity ent = obj as Entity;
                if (ent == null) { return 0; }
                // For other entity types, the result is the other SortSequence minus 514. For
                // example, an entity with 600 gives 86, so this address sorts after it.
                return ent.SortSequence - SortSequence;
            }
        }

        public bool ConvertToDNS() { m_isDnsName = true; return true; }
        public bool ConvertToIP() { m_isDnsName = false; return true; }

        /// <summary>
        /// Returns true only for an entry marked as an IP whose address passes IPv4 validation; a
        /// DNS-name entry always gives false.
        /// </summary>
        public bool VerifyCorrectIp()
        {
            if (IsDnsName)
            {
                if (!char.IsLetter(e_address[0])) { NetUtil.ValidateIPv4(e_address); return false; }
                else { return false; }
            }
            else { return NetUtil.ValidateIPv4(e_address); }
        }

        public bool LoadFromDB(DataRow row)
        {
            if (!base.LoadFromDB(row)) { return false; }
            string encrypAddr = row.Field<string>("address").Trim();
            bool success = true;
            // The stored text is decrypted only when the database version's first component is
            // above 2.
            e_address = Housekeeping.VersionDB[0] > 2 ? SoaBrowser.Secure.DecryptString(encrypAddr, out success) : encrypAddr;
            if (!success)
            {
                OutputLog.LOG("Error loading Address: " + Name + " >> " + SoaBrowser.Secure.LastError, OutputLog.LOG_TYPE.ERROR);
                // If decryption fails, the raw column text is kept as the address after the error
                // is logged.
                e_address = encrypAddr;
            }
            int ipDNS = row.Field<int>("ip");
            // An "ip" value of 0 marks a DNS name, matching the 0/1 that SaveToDbRow writes.
            m_isDnsName = ipDNS == 0;
            // The host reference must be derived after e_address holds the final, decrypted text.
            m_hostReference = GetHostReference(e_address);
            return true;
        }

        public static string GetHostReference(string url)
        {
            if (url.Length == 0) { return url; }
            string[] tcpParts = url.Split(new char[] { '/' });
            string urlLess;
            if (!(tcpParts[0].Equals("https:", StringComparison.OrdinalIgnoreCase) || tcpParts[0].Equals("http:", StringComparison.OrdinalIgnoreCase) || tcpParts[0].Equals("ftps:", StringComparison.OrdinalIgnoreCase))) { urlLess = tcpParts[0]; }
            else { urlLess = tcpParts[2]; }
            return urlLess.Split(PortSplitter)[0].Trim();
        }

        public long SaveNewToDbRow(DataRow row)
        {
            // A fresh id is taken before the row is filled, and that id is returned only if
            // SaveToDbRow reports success.
            e_id = SoaBrowser.NextAddressId();
            row["id"] = e_id;
            return SaveToDbRow(row) ? e_id : -1;
        }

        public bool SaveToDbRow(DataRow row)
        {
            row["ServiceDomain"] = m_serviceDomain.IdDB;
            bool success = true;
            row["address"] = SoaBrowser.MajorVersion > 2 ? SoaBrowser.Secure.EncryptToString(e_address, out success) : e_address;
            // An encryption failure is only logged; the method still returns true.
            if (!success) { OutputLog.LOG("Error saving Address: " + Name + " >> " + SoaBrowser.Secure.LastError, OutputLog.LOG_TYPE.ERROR); }
            row["ip"] = m_isDnsName ? 0 : 1;
            return true;
        }

        public void Anonymize(int idx)
        {
            // The index is written in base 250 into the octets from right to left, starting from
            // 100.100.100.0. For example, 251 gives 251 % 250 = 1 in the last octet and 1 in the
            // third, so 100.100.1.1. An index of 0 leaves 100.100.100.0.
            int[] parts = { 100, 100, 100, 0 };  // start at 100
            int value = idx;
            int ptr = 3;
            while (value > 0)
            {
                int val = value % 250;
                value /= 250;
                parts[ptr--] = val;
                // The loop stops after four base-250 digits, so any higher part of the index is
                // dropped.
                if (ptr < 0) { break; }
            }
            string newAddress = parts[0].ToString() + "." + parts[1].ToString() + "." + parts[2].ToString() + "." + parts[3].ToString();
            OutputLog.TRACE(e_address + "\t" + newAddress);
            e_address = newAddress;
            // for readability convert all to IP addresses
            m_isDnsName = false;
            e_sourceURL = "";
            e_description = "...";
        }

        private string commentString()
        {
            int num = m_comments.Count;
            if (num == 0) { return ""; }
            // A null first comment becomes empty text, and later comments are joined with " ~ ".
            string text = m_comments[0] != null ? m_comments[0] : "";
            for (int idx = 1; idx < num; idx++) { text += " ~ " + m_comments[idx]; }
            return text;
        }

        public void AppendComment(string comment)
        {
            // Null or empty comments and exact duplicates are ignored.
            if (comment == null || comment.Length == 0) { return; }
            if (m_comments.Find((string comm) => { return comm.Equals(comment); }) == null) { m_comments.Add(comment); }
        }

        public void SetHost(HostEntity host) { m_host = host; }
        public void AddPolicySource(EndpointRegistry ep) { m_policySources.Add(ep); m_touched = true; }
        public void AddApiSource(EndpointRegistry ep) { m_apiSources.Add(ep); m_touched = true; }

        /// <summary>
        /// The sets are replaced with new ones rather than cleared, so sets already returned by
        /// PolicySources or ApiSources keep their contents.
        /// </summary>
        public void ClearTouched()
        {
            m_apiSources = new HashSet<EndpointRegistry>();
            m_policySources = new HashSet<EndpointRegistry>();
            m_touched = false;
        }

        /// <summary>
        /// This drops the host, domain and comment references before SoaBrowser.DeleteAddress is
        /// called.
        /// </summary>
        public override void Delete()
        {
            m_host = null;
            m_serviceDomain = null;
            m_comments = null;
            SoaBrowser.DeleteAddress(this);
        }

        public override bool PopulateDataGridRow(DataGridViewRow row, int startColumn = 0)
        {
            try
            {
                // The row's Tag points back to this entity, and three cells from startColumn
                // receive address, comments and description.
                row.Tag = this;
                row.Cells[startColumn].Value = Address;
                row.Cells[startColumn + 1].Value = CommentString;
                row.Cells[startColumn + 2].Value = Description;
                return true;
            }
            catch (Exception e)
            {
                // Any failure is logged with the grid's name, and false is returned.
                OutputLog.PROCESS_EXCEPTION("--Internal Error in AddressEntity.PopulateDataGridRow, row: " + row.DataGridView.Name, e, false);
                return false;
            }

        }

        public override bool PopulateOwnDataGrid(DataGridView grid, int startRow = 0, bool allowEdit = true)
        {
            try
            {
                grid.Tag = this;
                grid.Rows.Clear();
                PopulateGridPropertyNames(grid, startRow);
                // Values go into column 1 in the row order given by ownGridSetup: address and
                // comments are always read-only, while description is editable only when allowEdit
                // is true.
                cleanupOwnDataGrid(grid, startRow);   // top rows unused
                int row = startRow;
                grid.Rows[row].Cells[1].ReadOnly = true;
                grid.Rows[row++].Cells[1].Value = Address;
                grid.Rows[row].Cells[1].ReadOnly = true;
                grid.Rows[row++].Cells[1].Value = CommentString;
                grid.Rows[row].Cells[1].ReadOnly = !allowEdit;
                grid.Rows[row++].Cells[1].Value = Description;
                grid.ClearSelection();
                return true;
            }
            catch (Exception e)
            {
                PROCESS_EXCEPTION("Internal Error in AddressEntity.PopulateOwnDataGrid, Address: " + Address, e);
                return false;
            }
        }

        /// <summary>
        /// These key/label pairs define the three property rows in the order PopulateOwnDataGrid
        /// fills them.
        /// </summary>
        internal override List<Tuple<string, string>> ownGridSetup()
        {
            return new List<Tuple<string, string>> {
                            new Tuple<string, string>("addr", "Address"), new Tuple<string, string>("comment", "Comments"), new Tuple<string, string>("description", "Description") };
        }

        public override string DisplayImageKey() { return "ip"; }

        public override string ToString() { return e_address; }
        public string DisplayNameShort { get { return e_address; } }
        public override string Name { get { return e_address; } }
        /// <summary>
        /// The owning domain's name is appended in brackets.
        /// </summary>
        public override string DisplayName { get { return e_address + "[" + m_serviceDomain.Name + "]"; } }
        public override string VerboseName2 { get { return m_serviceDomain.Name + ">>" + e_address; } }
        public override string EntityClassName { get { return "Network Address"; } }
        public override string OwnGridIndicator { get { return ""; } }
    }
}

/*
 * Holds database-wide bookkeeping in static state: the current and previous save times, the saving
 * user and machine, the current and previous backup paths, the product version that saved the
 * database, and a description. LoadFromDB reads the stored XML and description from a row and
 * parses the XML into these fields; SaveHousekeepingRecordToDbRow regenerates the XML and writes
 * it, together with the add-on property schema, into the row with id 0. A separate lock record
 * with id 1 carries XML built by GetLockXml and read back by IsDatabaseLocked. User and machine
 * names are stored encrypted through SoaBrowser.Secure, and VerifyReconcilerVersion compares the
 * running version with the one parsed from the database.
 */
using System;
using System.Xml;
using System.Data;
using System.IO;
using System.Text;
using System.Reflection;
using System.Windows.Forms;
using System.Security.Principal;

namespace SelroRel
{
    public static class Housekeeping
    {
        /// <summary>
        /// Cached XML of the housekeeping record; LoadFromDB sets it from the row, rebuidXml
        /// regenerates it and readXml parses it.
        /// </summary>
        private static string c_xml = ""; // entire XML file as a string
        private static string c_description = ""; // Text field in main table
        private static string c_lastSaveTimeDate = "";  // save date-time, from the saved XML; used for backup description
        private static string c_previousSaveTimeDate = "";
        private static string c_dbProductVersion = "";
        private static string c_backupPath = "";
        private static string c_previousBackupPath = "";
        private static string c_lastError = "";

        public static string ProductVersionDB { get { return c_dbProductVersion;  } }
        public static int[] VersionDB { get; private set; } = new int[4];
        public static string User { get; private set; } = "";
        public static string Machine { get; private set; } = "";

        public static string GetHousekeepingXML() { return c_xml; }

        public static string LastSaveTimeDate { get { return c_lastSaveTimeDate; } }

        public static string LastError {  get { return c_lastError; }  }

        /// <summary>
        /// An empty or whitespace-only xml column skips parsing and leaves the previously held
        /// static values in place. The portfolioSchema column is optional and, when present, is
        /// handed to ApplEntity. Returns true in every case; parse errors are only logged.
        /// </summary>
        public static bool LoadFromDB(DataRow row)
        {
            c_xml = row.Field<string>("xml");
            if (!string.IsNullOrWhiteSpace(c_xml))
                processXML(); // parse and fill in the "public" properties extracted from xml
            c_description = row.Field<string>("description");
            if (row.Table.Columns.Contains("portfolioSchema"))
                ApplEntity.ProcessPropertySchema(row.Field<string>("portfolioSchema"));
            return true;
        }

        /// <summary>
        /// Serializes the add-on property schema, if there is one, as tab-indented UTF-8 XML with a
        /// trailing newline, then rebuilds the housekeeping XML and fills the row with id 0.
        /// schemaOut receives the same text written to the row's portfolioSchema, and both stay
        /// empty when there is no schema.
        /// </summary>
        public static bool SaveHousekeepingRecordToDbRow(DataRow row, out string schemaOut)
        {
            // portfolioSchema
            string newSchema = "";
            schemaOut = "";
            if(ApplEntity.AddOnPropertiesSchema!=null)
            {
                using (MemoryStream serialStream = new MemoryStream())
                {
                    System.Xml.XmlWriterSettings settings = new System.Xml.XmlWriterSettings();
                    settings.Encoding = Encoding.UTF8;
                    settings.OmitXmlDeclaration = false;
                    settings.NewLineChars = "\n";
                    settings.Indent = true;
                    settings.NewLineHandling = System.Xml.NewLineHandling.Entitize;
                    settings.IndentChars = "\t";
                    System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(serialStream, settings);
                    ApplEntity.AddOnPropertiesSchema.Write(writer);
                    string schema = Encoding.UTF8.GetString(serialStream.ToArray(), 0, (int)serialStream.Length);
                    newSchema = schema + "\n";
                    schemaOut = schema + "\n";
                }
            }
            string time = rebuidXml();
            row["portfolioSchema"] = newSchema; // the schema may have changed
            // Id 0 identifies the housekeeping record; the lock record uses id 1.
            row["id"] = 0;
            row["name"] = "Housekeeping";
            row["xml"] = c_xml;
            row["description"] = c_description;
            c_previousSaveTimeDate = c_lastSaveTimeDate;
            c_lastSaveTimeDate = time;
            return true;
        }

        /// <summary>
        /// Writes the lock record with id 1, whose XML marks the database as locked by the current
        /// user and machine; the schema string is copied as given.
        /// </summary>
        public static bool SaveLockRecordToDbRow(DataRow row, string schemaString)
        {
            string lockXml = GetLockXml(true);
            row["id"] = 1;
            row["name"] = "Lock";
            row["xml"] = lockXml;
            row["description"] = "";
            row["portfolioSchema"] = schemaString;
            return true;
        }

        private static void processXML()
        {
            string displayXml = "";
            XmlDocument doc = readXml();
            if (doc == null) return;
            try
            {
                displayXml = doc.InnerXml;
                XmlNode node = null;
                XmlElement rootNode = doc.DocumentElement;
                node = rootNode.SelectSingleNode("saveDateTime");
                if (node != null)
                    c_lastSaveTimeDate = node.InnerText;
                node = rootNode.SelectSingleNode("previousSaveDateTime");
                if (node != null)
                    c_previousSaveTimeDate = node.InnerText;
                node = rootNode.SelectSingleNode("user");
                if (node != null)
                {
                    bool decrOk;
                    User = SoaBrowser.Secure.DecryptString(node.InnerText, out decrOk);
                    if (!decrOk) OutputLog.LOG("Error Decrypting user from DB >> " +SoaBrowser.Secure.LastError, OutputLog.LOG_TYPE.ERROR);
                }
                node = rootNode.SelectSingleNode("machine");
                if (node != null)
                {
                    bool decrOk;
                    Machine = SoaBrowser.Secure.DecryptString(node.InnerText, out decrOk);
                    if (!decrOk) OutputLog.LOG("Error Decrypting machine from DB >> " + SoaBrowser.Secure.LastError, OutputLog.LOG_TYPE.ERROR);
                }
                node = rootNode.SelectSingleNode("backupPath");
                if (node != null)
                {
                    c_backupPath = node.InnerText;
                }
                node = rootNode.SelectSingleNode("previousBackupPath");
                if (node != null)
                {
                    c_previousBackupPath = node.InnerText;
                }
                node = rootNode.SelectSingleNode("savedByProductVersion");
                if (node != null)
                {
                    c_dbProductVersion = node.InnerText;
                    if(!verStringToNum(c_dbProductVersion, out int[] vnum))
                        OutputLog.LOG_NOTIFY("Suspicious db version: " + c_dbProductVersion, OutputLog.LOG_TYPE.ERROR);
                    for (int i = 0; i < 4; ++i) VersionDB[i] = vnum[i];
                }
            }
            catch (Exception ex)
            {
                if(!string.IsNullOrEmpty(displayXml)) displayXml = displayXml.Length > 200 ? displayXml.Substring(0, 200) + "..." : displayXml;
                OutputLog.PROCESS_EXCEPTION("--Internal Error in Housekeeping.processXML: " + displayXml, ex, false);
            }
        }

        public static bool VerifyReconcilerVersion(string productVersion, out string dbVersion, out string err)
        {
            dbVersion = c_dbProductVersion;
            if(!verStringToNum(productVersion, out int[] vnum))
            {
                OutputLog.LOG_NOTIFY("Suspicious Reconciler version: " + productVersion, OutputLog.LOG_TYPE.ERROR);
                err = "Cannot recognize Reconciler version: " + productVersion;
                return false;
            }
            for (int i = 0; i < 4; ++i)
            {
                if(VersionDB[i]>vnum[i])
                {
                    string ourVer = string.Join(".", vnum);
                    string dbVer = string.Join(".", VersionDB);
                    err = "The version of Reconciler you are using (" + ourVer + ") is lower than the version found in the database (" + dbVer + ").";
                    return false;
                }
                if(VersionDB[i]<vnum[i]) 
                    break;
            }
            err = "";
            return true;
        }

        /// <summary>
        /// Falls back to a fixed four-part string when the variable is empty or reading it throws,
        /// so callers always get a version that verStringToNum accepts.
        /// </summary>
        public static string CurrentProductVersion()
        {
            try
            {
                string v = Environment.GetEnvironmentVariable("ClickOnce_CurrentVersion"); // set in SoaBrowser constructor
                return string.IsNullOrWhiteSpace(v) ? "12.0.0.0" : v; // to enable debugging within VS
            }
            catch (Exception)
            {
                return "12.0.0.0";
            }
        }

        private static bool verStringToNum(string verString, out int[] versionInts)
        {
            versionInts = new int[4];
            for (int i = 0; i < 4; ++i) versionInts[i] = 0;
            try
            {
                string[] verParts = verString.Split('.');
                for (int i = 0; i < verParts.Length; ++i)
                    versionInts[i] = Convert.ToInt32(verParts[i]);
                return verParts.Length == 4; // need all 4 to verify
            }
            catch (Exception ex)
            {
                OutputLog.PROCESS_EXCEPTION("Incorrect version string: " + verString, ex, false);
                return false;
            }
        }


        /// <summary>
        /// The return value says whether the lock XML could be read, and the lock state comes back
        /// in locked. locked starts as true, so a parse failure or a missing locked element leaves
        /// it true. On success reason is "Locked by user: " or "Unlocked by user: " followed by
        /// machine|user at the stored time. On failure it holds the logged error, which is also
        /// kept in LastError.
        /// </summary>
        public static bool IsDatabaseLocked(string xmlString, out bool locked, out string reason)
        {
            locked = true;
            try
            {
                string user = "";
                string ws = "";
                string time = "";
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(xmlString);
                XmlNode node = null;
                XmlElement rootNode = doc.DocumentElement;
                node = rootNode.SelectSingleNode("dateTime");
                if (node != null)
                    time = node.InnerText;
                node = rootNode.SelectSingleNode("locked");
                if (node == null)
                    throw new Exception("Missing 'locked' element in the xml of the lock Housekeeping record");
                // The comparison ignores case, so "true" as written by GetLockXml and "True" both
                // count as locked; any other text means unlocked.
                locked = node.InnerText.Equals("true", StringComparison.OrdinalIgnoreCase);
                node = rootNode.SelectSingleNode("user");
                if (node != null)
                {
                    bool decrOk;
                    user = SoaBrowser.Secure.DecryptString(node.InnerText, out decrOk);
                    if (!decrOk) OutputLog.LOG("Error Decrypting user from DB lock>> " + SoaBrowser.Secure.LastError, OutputLog.LOG_TYPE.ERROR);
                }
                node = rootNode.SelectSingleNode("machine");
                if (node != null)
                {
                    bool decrOk;
                    ws = SoaBrowser.Secure.DecryptString(node.InnerText, out decrOk);
                    if (!decrOk) OutputLog.LOG("Error Decrypting machine from DB lock>> " + SoaBrowser.Secure.LastError, OutputLog.LOG_TYPE.ERROR);
                }
                reason = locked ? "Locked by user: " : "Unlocked by user: ";
                reason += ws + "|" + user + " at: " + time;
                return true;
            }
            catch (Exception ex)
            {
                if(!string.IsNullOrEmpty(xmlString)) xmlString = xmlString.Length > 200 ? xmlString.Substring(0, 200) + "..." : xmlString;
                c_lastError = OutputLog.PROCESS_EXCEPTION("--Internal Error in Housekeeping.processXML: " + xmlString, ex, false);
                reason = c_lastError;
                return false;
            }
        }

        /// <summary>
        /// Returns null for an empty cached XML or when parsing fails; a failure also stores the
        /// logged message in LastError.
        /// </summary>
        private static XmlDocument readXml()
        {
            if (string.IsNullOrEmpty(c_xml))
            {
                return null;
            }
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(c_xml);
                return doc;
            }
            catch (Exception ex)
            {
                string displayXml = "";
                if (!string.IsNullOrEmpty(c_xml)) displayXml = c_xml.Length > 200 ? c_xml.Substring(0, 200) + "..." : c_xml;
                c_lastError = OutputLog.PROCESS_EXCEPTION("--Internal Error in Housekeeping.readXml, xml: " + displayXml, ex, false);
                return null;
            }
        }

        /// <summary>
        /// Builds the lock XML: a declaration, then a lock root whose written attribute and
        /// dateTime element hold the current local time, a lowercase locked flag, and the encrypted
        /// user and machine. An encryption failure is logged, and the element still gets whatever
        /// EncryptToString returned.
        /// </summary>
        public static string GetLockXml(bool locking)
        {
            c_xml = "";
            XmlDocument doc = new XmlDocument();
            XmlDeclaration dec = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            XmlElement root = doc.DocumentElement;
            // DocumentElement is still null on an empty document, so the declaration is appended
            // as the first node.
            doc.InsertBefore(dec, root);
            // this element (suttle difference) is named "lock" instead of "Housekeeping"
            XmlElement root2 = doc.CreateElement(string.Empty, "lock", string.Empty);
            // Day-first local time stored as plain text; nothing here parses it back.
            string time = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
            root2.SetAttribute("written", time);
            doc.AppendChild(root2);
            addXmlProperty(doc, root2, "dateTime", time);
            addXmlProperty(doc, root2, "locked", locking.ToString().ToLower());
            addXmlProperty(doc, root2, "user", SoaBrowser.Secure.EncryptToString(WindowsIdentity.GetCurrent().Name, out bool ok));
            if (!ok) OutputLog.LOG("Error Encrypting user for DB lock>> " + SoaBrowser.Secure.LastError ,OutputLog.LOG_TYPE.ERROR);
            addXmlProperty(doc, root2, "machine", SoaBrowser.Secure.EncryptToString(getMachineName(),out ok));
            if (!ok) OutputLog.LOG("Error Encrypting machine for DB lock>> " + SoaBrowser.Secure.LastError, OutputLog.LOG_TYPE.ERROR);
            return doc.InnerXml;
        }

        /// <summary>
        /// Regenerates c_xml from the static fields and returns the new save time. The old save
        /// time moves into the previous slot before the new time is stored. Backup paths are
        /// written as last set by SetBackupPathToDb, and the version comes from
        /// CurrentProductVersion.
        /// </summary>
        private static string rebuidXml()
        {
            c_xml = "";
            XmlDocument doc = new XmlDocument();
            XmlDeclaration dec = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
            XmlElement root = doc.DocumentElement;
            doc.InsertBefore(dec, root);
            XmlElement root2 = doc.CreateElement(string.Empty, "Housekeeping", string.Empty);
            string time = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss");
            c_previousSaveTimeDate = c_lastSaveTimeDate;
            c_lastSaveTimeDate = time;
            root2.SetAttribute("written", time);
            doc.AppendChild(root2);
            addXmlProperty(doc, root2, "saveDateTime", c_lastSaveTimeDate);
            addXmlProperty(doc, root2, "previousSaveDateTime", c_previousSaveTimeDate);
            addXmlProperty(doc, root2, "backupPath", c_backupPath);
            addXmlProperty(doc, root2, "previousBackupPath", c_previousBackupPath);
            addXmlProperty(doc, root2, "savedByProductVersion", CurrentProductVersion());
            addXmlProperty(doc, root2, "user", SoaBrowser.Secure.EncryptToString(WindowsIdentity.GetCurrent().Name, out bool ok));
            if (!ok) OutputLog.LOG("Error Encrypting user >> " + SoaBrowser.Secure.LastError, OutputLog.LOG_TYPE.ERROR);
            addXmlProperty(doc, root2, "machine", SoaBrowser.Secure.EncryptToString(getMachineName(), out ok));
            if (!ok) OutputLog.LOG("Error Encrypting machine >> " + SoaBrowser.Secure.LastError, OutputLog.LOG_TYPE.ERROR);
            c_xml = doc.InnerXml;
            return time;
        }

        /// <summary>
        /// The change reaches the database only when the next housekeeping save calls rebuidXml.
        /// </summary>
        public static void SetBackupPathToDb(string backupPath)
        {
            c_previousBackupPath = c_backupPath;
            c_backupPath = backupPath;
        }

        /// <summary>
        /// A null value leaves the element empty rather than omitting it, so readers still find the
        /// node and get an empty InnerText.
        /// </summary>
        private static XmlElement addXmlProperty(XmlDocument doc, XmlElement parent, string name, string value = null)
        {
            XmlElement prop = doc.CreateElement(string.Empty, name, string.Empty);
            if (value != null) prop.InnerText = value;
            parent.AppendChild(prop);
            return prop;
        }

        /// <summary>
        /// Returns an empty string when reading the name throws, because the exception is
        /// swallowed.
        /// </summary>
        private static string getMachineName()
        {
            // see https://stackoverflow.com/questions/11073093/environment-machinename-vs-system-net-dns-gethostname
            // and https://en.wikipedia.org/wiki/NetBIOS
            string str = "";
            try
            {
                str = SystemInformation.ComputerName; // gets it from netbios; the most reliable (!), but needs reference to System.Windows.Forms.dll ... and requires user to be logged in
            }
            catch
            { }
            return str;
        }

        // grid support

        public static bool PopulateOwnDataGrid(DataGridView grid)
        {
            // Shows label/value pairs, with the label in column 0 and the value in column 1. Only
            // the first two value cells, version and description, stay editable. Both columns must
            // hold text box cells, or the cast throws, which is logged and returns false.
            try
            {
                grid.Rows.Clear();
                // The count must match the eight rows filled below; adding a row needs a matching
                // change here.
                grid.RowCount = 8;
                int i = 0;
                grid.Rows[i].Cells[1].ReadOnly = false;
                ((DataGridViewTextBoxCell)grid.Rows[i].Cells[0]).Value = "SAVED BY RECONCILER VERSION";
                ((DataGridViewTextBoxCell)grid.Rows[i++].Cells[1]).Value = c_dbProductVersion;
                grid.Rows[i].Cells[1].ReadOnly = false;
                ((DataGridViewTextBoxCell)grid.Rows[i].Cells[0]).Value = "DESCRIPTION";
                ((DataGridViewTextBoxCell)grid.Rows[i++].Cells[1]).Value = c_description;
                grid.Rows[i].Cells[1].ReadOnly = true;
                ((DataGridViewTextBoxCell)grid.Rows[i].Cells[0]).Value = "SAVED BY USER";
                ((DataGridViewTextBoxCell)grid.Rows[i++].Cells[1]).Value = User;
                grid.Rows[i].Cells[1].ReadOnly = true;
                ((DataGridViewTextBoxCell)grid.Rows[i].Cells[0]).Value = "SAVED ON MACHINE";
                ((DataGridViewTextBoxCell)grid.Rows[i++].Cells[1]).Value = Machine;
                grid.Rows[i].Cells[1].ReadOnly = true;
                ((DataGridViewTextBoxCell)grid.Rows[i].Cells[0]).Value = "SAVE DATE";
                ((DataGridViewTextBoxCell)grid.Rows[i++].Cells[1]).Value = c_lastSaveTimeDate;
                grid.Rows[i].Cells[1].ReadOnly = true;
                ((DataGridViewTextBoxCell)grid.Rows[i].Cells[0]).Value = "DB BACKUP";
                ((DataGridViewTextBoxCell)grid.Rows[i++].Cells[1]).Value = c_backupPath;
                grid.Rows[i].Cells[1].ReadOnly = true;
                ((DataGridViewTextBoxCell)grid.Rows[i].Cells[0]).Value = "PREVIOUS BACKUP DATE";
                ((DataGridViewTextBoxCell)grid.Rows[i++].Cells[1]).Value = c_previousSaveTimeDate;
                grid.Rows[i].Cells[1].ReadOnly = true;
                ((DataGridViewTextBoxCell)grid.Rows[i].Cells[0]).Value = "PREVIOUS BACKUP";
                ((DataGridViewTextBoxCell)grid.Rows[i++].Cells[1]).Value = c_previousBackupPath;
                return true;
            }
            catch (Exception ex)
            {
                OutputLog.PROCESS_EXCEPTION("--Internal Error in Housekeeping.PopulateOwnDataGrid", ex, false);
                return false;
            }
        }
    }
}

/*
 * Runs the main window that picks two database files, shows their housekeeping data and writes a
 * report of how their contents differ. A file reaches slot 1 or 2 through the toolbar file
 * buttons, the backup tree's context menu or a double-click, and the trySet methods clear that
 * slot before loading the file's housekeeping into its grid. The compare button acts only when
 * both paths exist and both housekeeping copies are set. compareDBs then loads the first DB,
 * caches its lists, loads the second and diffs each kind of entity, logging the results into the
 * REPORT tab. On first show the form sets up the WebView2 environment, checks the stored settings
 * and fills the backup tree and the list of unknown files, while the settings dialog stores
 * directory paths with a trailing backslash so subfolder names can be appended.
 */
using ApiUseInfo;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SelroRel;
using System.IO;


namespace BackupComparator
{
    public partial class Form1 : Form
    {
        // ++++++++++++++++++++++++++++++++++++++  VARIABLES ++++++++++++++++++++++++++++++++++++++
        private string m_path1 = "";
        /// <summary>
        /// Empty string means no second file is chosen. File.Exists returns false for it, so the
        /// compare button does nothing until a file is set.
        /// </summary>
        private string m_path2 = "";
        /// <summary>
        /// Replaced as a whole by Util.GetBackupContents. Each key becomes a top-level tree node in
        /// sorted key order, with its files as children.
        /// </summary>
        private SortedDictionary<string, List<BackupFile>> m_Backups = new SortedDictionary<string, List<BackupFile>>();
        /// <summary>
        /// Files in the backup directory that were not grouped as backups; they are shown in the
        /// unknown-files list.
        /// </summary>
        private List<BackupFile> m_foreignFiles = new List<BackupFile>();
        /// <summary>
        /// Created only after the first DB's housekeeping has loaded, so null means slot 1 is not
        /// ready for comparison.
        /// </summary>
        private HousekeepingCopy? m_housekeeping1 = null;
        private HousekeepingCopy? m_housekeeping2 = null;
        /// <summary>
        /// Start page that is waiting for the WebView2 environment to be ready.
        /// </summary>
        private Uri? m_pendingStartPage = null;


        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs a comparison only when both paths name existing files and both housekeeping copies
        /// exist. Otherwise the click has no visible effect.
        /// </summary>
        private void buttonCompare_Click(object sender, EventArgs e)
        {
            if (File.Exists(m_path1) && m_housekeeping1 != null && File.Exists(m_path2) && m_housekeeping2 != null)
            {
              if (! compareDBs())
                {
                    MessageBox.Show(this, "bla");
                    return;
                }
            }
        }

        /// <summary>
        /// Short-circuits: if the first DB's housekeeping fails to load, the second one is not
        /// tried.
        /// </summary>
        private bool checkDatabases()
        {
            return checkDatabase1() && checkDatabase2();
        }
        private bool checkDatabase1()
        {
            // SoaBrowser keeps the loaded data itself, so the grid below is filled from that
            // shared state rather than from a returned value. A failed load leaves the grid, label
            // and m_housekeeping1 as they were.
            bool success = SoaBrowser.LoadHousekeepingFromDB(m_path1);
            if (!success)
            {
                return false;
            }

            // Fill the grid and record the datetime
            SelroRel.Housekeeping.PopulateOwnDataGrid(gridHousekeeping1);
            // Built after the load, so it describes the DB at m_path1. The label reads "DB 1: " +
            // path + "(" + save time + ")", with no space before the bracket.
            m_housekeeping1 = new HousekeepingCopy();
            labelFile1.Text = "DB 1: " + m_path1 + "(" + m_housekeeping1.LastSaveTimeDate + ")";

            // Switches to the DATABASES tab so the freshly filled grid is visible.
            if (tabControl1.SelectedTab != tabDatabases)
            {
                tabControl1.SelectedTab = tabDatabases;
            }
            return true;
        }
        private bool checkDatabase2()
        {
            // Same steps as checkDatabase1 for slot 2. SoaBrowser holds one loaded set at a time,
            // so grid 2 must be filled right after this load and before any other load.
            bool success = SoaBrowser.LoadHousekeepingFromDB(m_path2);
            if (!success)
            {
                return false;
            }

            // Fill the grid and record the datetime
            SelroRel.Housekeeping.PopulateOwnDataGrid(gridHousekeeping2);
            m_housekeeping2 = new HousekeepingCopy();
            labelFile2.Text = "DB 2: " + m_path2 + "(" + m_housekeeping2.LastSaveTimeDate + ")";
            if (tabControl1.SelectedTab != tabDatabases)
            {
                tabControl1.SelectedTab = tabDatabases;
            }
            return true;
        }

        private bool compareDBs()
        {
            // SoaBrowser holds one database at a time, so the first DB is loaded and its lists are
            // captured before the second load replaces it.
            bool success = SoaBrowser.LoadDB(m_path1);
            if (!success)
            {
                return false;
            }

            try
            {

            #region cache lists from first DB
            // back up the contents of the first DB (just a selective copy)
            // We cache the lists of objects from the first DB

            
                List<EndpointDB>        epDB1 = SoaBrowser.AllMediatedEndpointsDB;
            
                // These variables are the first DB's snapshot. The matching lists for the second
                // DB are read from SoaBrowser again after LoadDB(m_path2).
                IEnumerable<ApplEntity> BA1 = SoaBrowser.AllDeployedApplications;
                IEnumerable<ApplEntity> AA1 = SoaBrowser.AllApplications;
                IEnumerable<ServiceEntity> SE = SoaBrowser.AllServices;
                List<HostEntity> Hosts1 = SoaBrowser.AllHosts;

                HashSet<ConnectorEntity> BC1 = new HashSet<ConnectorEntity>(SoaBrowser.AllDeployedConnectors);

                // Policy keys are split by Kind: certificate keys are compared as one list, and IP
                // ranges are compared per domain further down.
                List<PolicyKey> ClientCerts1 = SoaBrowser.AllPolicyKeys.FindAll(c => c.Kind == ApiUseInfo.RestrictionType.Certificate);

                List<PolicyKey> ClientIP1 = SoaBrowser.AllPolicyKeys.FindAll(c => c.Kind == ApiUseInfo.RestrictionType.IpRange);

                IEnumerable<OrgEntity> Orgs = SoaBrowser.AllOrganizations;
                IEnumerable<AdministratorEntity> Admins = SoaBrowser.AllAdministrators;
                IEnumerable<BusinessUnitEntity> IBU = SoaBrowser.AllInternalBusinessUnits;
            

                IEnumerable<LinkEntity> Links1 = SoaBrowser.AllRuntimeLinks;

                #endregion

                // Now open the new database and compare its lists to the cache

                #region Compare
                bool success2 = SoaBrowser.LoadDB(m_path2);
                // If the second DB cannot load, the method returns false before any log is opened.
                // The finally block still runs.
                if (!success2)
                {
                    return false;
                }
            // empty the log box before logging begins 
                textOut.Clear();
                // The report box is hidden and form layout is suspended while lines are logged;
                // both are restored in the finally block.
                textOut.Visible = false;
                SuspendLayout();
                bool allTheSame = true;
                // Order matters: the log output is initialised, the log is opened under the name
                // DbComparison, and only then is it bound to textOut so entries appear in the
                // REPORT tab.
                OutputLog.Initialize(new LogTextBoxOutput());
                OutputLog.OPEN_LOG(@"DbComparison", null, null);
                OutputLog.SET_TEXTBOX(textOut);


                Cursor.Current = Cursors.WaitCursor;
                OutputLog.LOG("Comparing Databases, DB1= " + m_path1 + " <<<>>> DB2= " + m_path2, OutputLog.LOG_TYPE.RESULT_FILE_ONLY);

                // The &= operator evaluates both sides, so every section is compared and logged
                // even after an earlier call returns false.
                allTheSame &= compareAdmins(Admins, SoaBrowser.AllAdministrators, "Administrators");
                allTheSame &=  compareEntities(Orgs, SoaBrowser.AllOrganizations,"Oranizations");
                allTheSame &= compareEntities(IBU, SoaBrowser.AllInternalBusinessUnits, "Internal Business Units");
                allTheSame &= compareEntities(AA1, SoaBrowser.AllApplications, "Applications");
                allTheSame &= compareEntities(SE, SoaBrowser.AllServices, "API's (Services)");
                allTheSame &= compareEntities(BA1, SoaBrowser.AllDeployedApplications, "Deployed Applications");
                // Hosts of both DBs are sorted the same way, by service domain name, before being
                // diffed. The second list is read only now, after DB2 is loaded.
                Hosts1.Sort((a, b) => a.ServiceDomain.Name.CompareTo(b.ServiceDomain.Name));
                List<HostEntity> Hosts2 = SoaBrowser.AllHosts;
                Hosts2.Sort((a, b) => a.ServiceDomain.Name.CompareTo(b.ServiceDomain.Name));
                allTheSame &= compareEntities(Hosts1, Hosts2, "Hosts");
                // Endpoints are likewise sorted by intermediary name on both sides.
                epDB1.Sort((a, b) => a.Intermediary.Name.CompareTo(b.Intermediary.Name));
                List<EndpointDB> epDB2 = SoaBrowser.AllMediatedEndpointsDB;
                epDB2.Sort((a, b) => a.Intermediary.Name.CompareTo(b.Intermediary.Name));
                allTheSame &= compareEntities(epDB1, epDB2, "Endpoints");
                List<PolicyKey> ClientCerts2 = SoaBrowser.AllPolicyKeys.FindAll(new Predicate<PolicyKey>(c => c.Kind == ApiUseInfo.RestrictionType.Certificate));
                allTheSame &= compareKeys(ClientCerts1, ClientCerts2, "Client Certificates");
                List<PolicyKey> ClientIP2 = SoaBrowser.AllPolicyKeys.FindAll(new Predicate<PolicyKey>(c => c.Kind == ApiUseInfo.RestrictionType.IpRange));

                // Domains are read from the second DB, which is the one loaded now, plus any domain
                // named only by the first DB's ranges. Network ranges are compared one domain at a
                // time, matched by domain name.
                List<ServiceDomainEntity> Doms = SoaBrowser.AllServiceDomains;
                // Union removes duplicates. With DB2 domains {A, B} and DB1 ranges in {B, C}, the
                // loop runs for A, B and C. For C the second list is empty, so all its DB1 ranges
                // show as first-only.
                IEnumerable<string> domNames = Doms.Select(d => d.Name).Union(ClientIP1.Select(r => r.ServiceDomain.Name));
                foreach (string domName in domNames)
                {
                    List<PolicyKey> ip1InDomain = ClientIP1.FindAll(r => r.ServiceDomain.Name.Equals(domName));
                    List<PolicyKey> ip2InDomain = ClientIP2.FindAll(r => r.ServiceDomain.Name.Equals(domName));
                     allTheSame &= compareKeys(ip1InDomain, ip2InDomain, "Ip Address Ranges in \"" + domName + "\"");
                }
                // Runtime links are compared last, using the first DB's cached list against the
                // second DB's current one.
                allTheSame &= compareLinks(Links1, SoaBrowser.AllRuntimeLinks, "Runtime API use");
                #endregion
                }
            catch (Exception ex)
            {
                // Any exception during loading or comparing is reported through OutputLog and
                // turns into a false result.
                OutputLog.PROCESS_EXCEPTION("Comparing databases", ex, false);
                return false;
            }
            finally
            {
                // Runs on every exit from the try, including early returns and exceptions, so the
                // report box is shown again, the cursor restored and the log closed.
                textOut.Visible = true;
                ResumeLayout();
                Cursor.Current = Cursors.Default;
                OutputLog.CLOSE_LOG();
            }
            return true;
        }


        /// <summary>
        /// This is the pattern shared by all four compare methods. ListComparer fills the
        /// first-only, second-only and changed lists plus the count found in both. If all three
        /// lists are empty, a single "not different" line is logged; otherwise showComparisonResult
        /// writes the full breakdown.
        /// </summary>
        private bool compareEntities(IEnumerable<SoaEntity> list1, IEnumerable<SoaEntity> list2, string name)
        {
            int bothInLists = 0;
            // This list is replaced by the out argument of DoDiffEntities.
            List<String> diffs = new List<String>();
            IEnumerable<Entity> firstOnly, secondOnly;
            ListComparer.DoDiffEntities(list1, list2, out firstOnly, out secondOnly, out diffs, out bothInLists);

            if (firstOnly.Count() == 0 && secondOnly.Count() == 0 && diffs.Count() == 0)
            {
                OutputLog.LOG(String.Format("\r\n {0} not different!\r\n", name), OutputLog.LOG_TYPE.RESULT_FILE_ONLY);
                return true; //---------- no errors -------->>>
            }
            else
            {
                showComparisonResult(name, firstOnly, secondOnly, diffs, bothInLists);
                return true;
            }
        }

        /// <summary>
        /// Same as compareEntities, but uses the administrator-specific diff.
        /// </summary>
        private bool compareAdmins(IEnumerable<AdministratorEntity> list1, IEnumerable<AdministratorEntity> list2, string name)
        {
            int bothInLists = 0;
            List<String> diffs = new List<String>();
            IEnumerable<Entity> firstOnly, secondOnly;
            ListComparer.DoDiffAdmins(list1, list2, out firstOnly, out secondOnly, out diffs, out bothInLists);

            if (firstOnly.Count() == 0 && secondOnly.Count() == 0 && diffs.Count() == 0)
            {
                OutputLog.LOG(String.Format("\r\n {0} not different!\r\n", name), OutputLog.LOG_TYPE.RESULT_FILE_ONLY);
                return true; //---------- no errors -------->>>
            }
            else
            {
                showComparisonResult(name, firstOnly, secondOnly, diffs, bothInLists);
                return true;
            }
        }

        /// <summary>
        /// Policy-key variant. It is called once for client certificates and once per domain for IP
        /// ranges.
        /// </summary>
        private bool compareKeys(IEnumerable<PolicyKey> list1, IEnumerable<PolicyKey> list2, string name)
        {
            int bothInLists = 0;
            List<String> diffs = new List<String>();
            IEnumerable<Entity> firstOnly, secondOnly;
            ListComparer.DoDiffKeys(list1, list2, out firstOnly, out secondOnly, out diffs, out bothInLists);

            if (firstOnly.Count() == 0 && secondOnly.Count() == 0 && diffs.Count() == 0)
            {
                OutputLog.LOG(String.Format("\r\n {0} not different!\r\n", name), OutputLog.LOG_TYPE.RESULT_FILE_ONLY);
                return true; //---------- no errors -------->>>
            }
            else
            {
                showComparisonResult(name, firstOnly, secondOnly, diffs, bothInLists);
                return true;
            }
        }

        /// <summary>
        /// Runtime-link variant of the same pattern.
        /// </summary>
        private bool compareLinks(IEnumerable<LinkEntity> list1, IEnumerable<LinkEntity> list2, string name)
        {
            int bothInLists = 0;
            List<String> diffs = new List<String>();
            IEnumerable<Entity> firstOnly, secondOnly;
            ListComparer.DoDiffLinks(list1, list2, out firstOnly, out secondOnly, out diffs, out bothInLists);

            if (firstOnly.Count() == 0 && secondOnly.Count() == 0 && diffs.Count() == 0)
            {
                OutputLog.LOG(String.Format("\r\n {0} not different!\r\n", name), OutputLog.LOG_TYPE.RESULT_FILE_ONLY);
                return true; //---------- no errors -------->>>
            }
            else
            {
                showComparisonResult(name, firstOnly, secondOnly, diffs, bothInLists);
                return true;
            }
        }

        /// <summary>
        /// Writes the first-only entries, then the second-only entries, the count found in both and
        /// finally the changed entries. Each item goes on its own tab-indented line.
        /// </summary>
        private void showComparisonResult(string name, IEnumerable<Entity> firstOnly, IEnumerable<Entity> secondOnly, List<String> diffs, int bothCount)
        {
            // SHOW RESULTS
            OutputLog.LOG(String.Format("\r\n{0} -- found only in the first DB ({1})", name, firstOnly.Count()), OutputLog.LOG_TYPE.RESULT_FILE_ONLY);
            foreach (Entity a in firstOnly)
            {
                // Only SoaEntity items carry a Uuid. Other entities are written as a tab and the
                // display name; SoaEntity items add three spaces and "uuid=" with the value.
                SoaEntity sa = a as SoaEntity;
                OutputLog.LOG("\t" + a.DisplayName + ((sa == null) ? String.Empty : "   uuid=" + sa.Uuid), OutputLog.LOG_TYPE.RESULT_FILE_ONLY);
            }

            OutputLog.LOG(String.Format("\r\n{0} -- found only in the second DB ({1})", name, secondOnly.Count()), OutputLog.LOG_TYPE.RESULT_FILE_ONLY);
            foreach (Entity a in secondOnly)
            {
                SoaEntity sa = a as SoaEntity;
                OutputLog.LOG("\t" + a.DisplayName + ((sa == null) ? String.Empty : "   uuid=" + sa.Uuid), OutputLog.LOG_TYPE.RESULT_FILE_ONLY);
            }

            OutputLog.LOG(String.Format("Total number of {0} found in both databases: {1}", name, bothCount), OutputLog.LOG_TYPE.RESULT_FILE_ONLY);

            // The "different" header and its lines are written only if ListComparer reported at
            // least one changed item.
            if (diffs.Count() > 0)
            {
                OutputLog.LOG(String.Format("{0} that are different ({1})", name, diffs.Count()), OutputLog.LOG_TYPE.RESULT_FILE_ONLY);
                foreach (String a in diffs)
                {
                    OutputLog.LOG("\t" + a, OutputLog.LOG_TYPE.RESULT_FILE_ONLY);
                }
            }
        }

        private void menuOpenSettings_Click(object sender, EventArgs e)
        {
            openSettings();

        }

        /// <summary>
        /// Applies the dialog's values only on OK, and each value only if it is non-blank and names
        /// an existing path. A bad entry keeps the earlier setting.
        /// </summary>
        private void openSettings()
        {
            using (FormSettings frm = new FormSettings())
            {
                DialogResult res = frm.ShowDialog(this);
                if (res == DialogResult.OK)
                {
                    // store work  directory in global variable. Add a '\' in the end if needed                   
                    if (!string.IsNullOrWhiteSpace(frm.WorkDirectory))
                    {
                        // Adds a trailing backslash when it is missing, so C:\work becomes
                        // C:\work\. setLogDir and setDocDir rely on this when they append log and
                        // DOC\.
                        string dir = frm.WorkDirectory.Last() == '\\' ? frm.WorkDirectory : frm.WorkDirectory + "\\";
                        if (Directory.Exists(dir))
                        {
                            Properties.Settings.Default.WorkDirectory = dir;
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(frm.DefaultDatabase))
                    {
                        if (File.Exists(frm.DefaultDatabase))
                        {
                            // The default database is a file, so it is stored as entered, without
                            // a trailing backslash.
                            Properties.Settings.Default.DefaultDatabase = frm.DefaultDatabase;
                        }
                    }
                    if (!string.IsNullOrWhiteSpace(frm.BackupDirectory))
                    {
                        string dir = frm.BackupDirectory.Last() == '\\' ? frm.BackupDirectory : frm.BackupDirectory + "\\";
                        if (Directory.Exists(dir))
                        {
                            Properties.Settings.Default.BackupDirectory = dir;
                        }
                    }
                    // Save changes
                    Properties.Settings.Default.Save();

                    // reset paths to global objects
                    setLogDir();
                    // Log and documentation locations are recomputed from the possibly changed
                    // work directory.
                    setDocDir();
                }

            }
        }


        private void Form1_Shown(object sender, EventArgs e)
        {
            // This is async void and returns at its first await. setDocDir below may therefore run
            // before the WebView2 core is ready, in which case it parks the start page in
            // m_pendingStartPage.
            setBrowserEnvironment();
            if (!checkSettings())
            {
                // Settings are offered when any path is missing, but startup then continues with
                // whatever values are stored.
                openSettings();
            }

            OutputLog.SET_TEXTBOX(textOut);
            setLogDir();
            setDocDir();
            populateBackupLists();
            // Preselects the default database as DB 1. If that file does not exist, slot 1 is left
            // empty.
            trySetFirstFile(Properties.Settings.Default.DefaultDatabase);
        }

        // -------------------------   Web Browser ------------------------ //
        private async void setBrowserEnvironment()
        {
            // The option string is passed as an extra browser argument so local HTML pages can
            // load other local files. The null arguments let WebView2 use its default runtime and
            // user-data folders.
            CoreWebView2EnvironmentOptions options = new CoreWebView2EnvironmentOptions("--allow-file-access-from-files");
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, null, options);
            await browser.EnsureCoreWebView2Async(env);
            // A start page requested by setDocDir before the environment existed is applied once
            // and then cleared.
            if (m_pendingStartPage != null)
            {
                browser.Source = m_pendingStartPage;
                m_pendingStartPage = null;
            }
        }



        /// <summary>
        /// Backups and unknown files are gathered and shown only when the backup directory exists.
        /// Otherwise a warning is shown and the tree and list keep their current contents.
        /// </summary>
        private void populateBackupLists()
        {
            if (Directory.Exists(Properties.Settings.Default.BackupDirectory))
            {
                labelDirName.Text = Properties.Settings.Default.BackupDirectory;
                // gather backups and foreign items from the backup directory
                Util.GetBackupContents(out m_Backups, out m_foreignFiles);
                populateBackupTree();
                populateForeign();
            }
            else
            {
                warnAboutDir("Backup directory does not exist: " + Properties.Settings.Default.BackupDirectory, "Backup", "Cannot show backups");
            }
        }

        /// <summary>
        /// Rebuilds the tree from scratch. Group nodes carry no Tag and file nodes carry their
        /// BackupFile in Tag, which the context-menu and double-click handlers use to tell them
        /// apart.
        /// </summary>
        private void populateBackupTree()
        {
            treeBackups.Nodes.Clear();
            foreach (KeyValuePair<string, List<BackupFile>> a in m_Backups)
            {
                TreeNode node = new TreeNode(a.Key);
                treeBackups.Nodes.Add(node);
                foreach (BackupFile b in a.Value)
                {
                    TreeNode node2 = new TreeNode(b.ToString());
                    node.Nodes.Add(node2);
                    node2.Tag = b;
                }
            }
        }

        /// <summary>
        /// The list box shows each BackupFile through its ToString.
        /// </summary>
        private void populateForeign()
        {
            listBoxForeign.Items.Clear();
            foreach (BackupFile b in m_foreignFiles)
            {
                listBoxForeign.Items.Add(b);
            }
        }

        /// <summary>
        /// The log folder is the work directory plus log, so C:\work\ gives C:\work\log. If either
        /// folder is missing, a warning is shown and no log directory is set.
        /// </summary>
        private void setLogDir()
        {
            if (Directory.Exists(Properties.Settings.Default.WorkDirectory))
            {
                string dirpath = Properties.Settings.Default.WorkDirectory + @"log";
                if (Directory.Exists(dirpath))
                {
                    OutputLog.SetLogDirectoryPath(dirpath);
                }
                else
                {
                    warnAboutDir("Log subfolder does not exist: " + dirpath, "Log", "No logging to a file possible");
                }
            }
            else
            {
                warnAboutDir("Work directory does not exist: " + Properties.Settings.Default.WorkDirectory, "Log", "No logging to a file possible");
            }
        }

        /// <summary>
        /// The start page is DOC\SoaScapeDiff.html under the work directory. It is set directly
        /// when WebView2 is ready and otherwise stored for setBrowserEnvironment. A missing start
        /// file produces neither a page nor a warning.
        /// </summary>
        private void setDocDir()
        {
            if (Directory.Exists(Properties.Settings.Default.WorkDirectory))
            {
                string pathDoc = Properties.Settings.Default.WorkDirectory + @"DOC\";
                if (Directory.Exists(pathDoc))
                {
                    string startfile = pathDoc + @"SoaScapeDiff.html";
                    if (File.Exists(startfile))
                    {
                        if (browser.CoreWebView2 != null)
                        {
                            browser.Source = new Uri(startfile);
                        }
                        else
                        {
                            m_pendingStartPage = new Uri(startfile);
                        }
                    }
                }
                else
                {
                    warnAboutDir("DOC subfolder does not exist: " + pathDoc, "Log", "Documentation cannot be shown");
                    return;
                }
            }
            else
            {
                warnAboutDir("Work directory does not exist: " + Properties.Settings.Default.WorkDirectory, "Log", "No logging to a file possible");

            }
        }

        private void warnAboutDir(string warning, string dir, string title)
        {
            // For example, passing "Log" as dir makes the message end with "Use Settings dialog to
            // specify the Reconciler's Log Directory", and title becomes the box caption.
            MessageBox.Show(warning + "\r\nUse Settings dialog to specify the Reconciler's " + dir + " Directory", title);
        }

        /// <summary>
        /// Collects every missing path rather than stopping at the first, and shows them in one
        /// message joined by a comma and line break. Returns false if there was at least one
        /// problem.
        /// </summary>
        private bool checkSettings()
        {
            List<string> problems = new List<string>();
            if (!File.Exists(Properties.Settings.Default.DefaultDatabase))
            {
                problems.Add("Default Reconciler's database not found (" + Properties.Settings.Default.DefaultDatabase + ")");
            }

            if (!Directory.Exists(Properties.Settings.Default.WorkDirectory))
            {
                problems.Add("Reconciler's work directory not found (" + Properties.Settings.Default.WorkDirectory + ")");
            }

            if (!Directory.Exists(Properties.Settings.Default.BackupDirectory))
            {
                problems.Add("Reconciler's database backup directory not found (" + Properties.Settings.Default.BackupDirectory + ")");
            }
            if (problems.Count() == 0)
            {
                return true;
            }
            MessageBox.Show(String.Join(",\r\n", problems), "Please, update settings");
            return false;
        }

        private void buttonFile2_Click(object sender, EventArgs e)
        {
            // An empty result leaves the current second selection untouched.
            string dbPath2 = Util.GetFilePath("Locate second database", "SQlite File(*.db)|*.db|SQlite File(*.sdf)|*.sdf|All files(*.*)|*.*");
            if (string.IsNullOrEmpty(dbPath2))
            {
                return;
            }
            trySetSecondFile(dbPath2);
        }

        /// <summary>
        /// Clears slot 2 first, so a nonexistent path leaves it empty. An existing file whose
        /// housekeeping fails to load keeps m_path2 set but m_housekeeping2 null, which still stops
        /// the compare button from acting.
        /// </summary>
        private void trySetSecondFile(string dbPath2)
        {

            // Emptying the confitions for enabling "COMPARE" button
            m_path2 = "";
            m_housekeeping2 = null;
            gridHousekeeping2.Rows.Clear();
            if (File.Exists(dbPath2))
            {
                m_path2 = dbPath2;
                checkDatabase2();
            }
        }

        /// <summary>
        /// Mirror of trySetSecondFile for slot 1. It is also used at startup with the default
        /// database.
        /// </summary>
        private void trySetFirstFile(string dbPath1)
        {
            // Emptying the confitions for enabling "COMPARE" button
            m_path1 = "";
            m_housekeeping1 = null;
            gridHousekeeping1.Rows.Clear();
            if (File.Exists(dbPath1))
            {
                m_path1 = dbPath1;
                checkDatabase1();
            }
        }

        private void menuBackupTree_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // The menu acts on the node under the mouse, not on the one last left-clicked.
            TreeNode node = treeBackups.GetNodeAt(treeBackups.PointToClient(Cursor.Position));
            // When the click is on empty space, the previous selection stays and the menu items
            // act on that node.
            if (node != null)
            {
                treeBackups.SelectedNode = node;
            }
        }

        private void menuBackupFile2_Click(object sender, EventArgs e)
        {
            // Get file from the selected node in backup tree
            TreeNode node = treeBackups.SelectedNode;
            // Group nodes have no Tag, so choosing a menu item on them does nothing.
            if (node == null || node.Tag == null)
            {
                return;
            }
            BackupFile bu = node.Tag as BackupFile;
            if (bu == null)
            {
                return;
            }
            trySetSecondFile(bu.Path);
        }

        private void menuBackupFile1_Click(object sender, EventArgs e)
        {
            // Get file from the selected node in backup tree
            TreeNode node = treeBackups.SelectedNode;
            if (node == null || node.Tag == null)
            {
                return;
            }
            BackupFile bu = node.Tag as BackupFile;
            if (bu == null)
            {
                return;
            }
            trySetFirstFile(bu.Path);
        }

        /// <summary>
        /// A double-click on a backup file selects it as DB 2, the same as the menu's "Select as
        /// Database 2" item.
        /// </summary>
        private void treeBackups_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // Get file from the clicked node in backup tree
            TreeNode node = e.Node;
            if (node == null || node.Tag == null)
            {
                return;
            }
            BackupFile bu = node.Tag as BackupFile;
            if (bu == null)
            {
                return;
            }
            trySetSecondFile(bu.Path);
        }

        private void buttonFile1_Click(object sender, EventArgs e)
        {
            string dbPath1 = Util.GetFilePath("Locate first database", "SQlite File(*.db)|*.db|SQlite File(*.sdf)|*.sdf|All files(*.*)|*.*");
            if (string.IsNullOrEmpty(dbPath1))
            {
                return;
            }
            trySetFirstFile(dbPath1);
        }


        private void browser_NavigationCompleted(object sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {

        }

        private void menuInfo_Click(object sender, EventArgs e)
        {
            // The dialog is modal and is disposed by the using block once it closes.
            using (FormInfo frm = new FormInfo())
            {
                frm.ShowDialog();
               
            }

        }
    }
}

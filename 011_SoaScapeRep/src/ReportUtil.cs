using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using SelroRel;

namespace SoaScapeRep
{
    /// <summary>
    /// Writes the tabular reports of the loaded model as CSV files under the reports folder and
    /// its subfolder (ReportsFolder): once for the whole organisation (the "_outline" folder:
    /// applications and services) and once per service domain folder (deployed applications,
    /// services with their endpoints and addresses, consumers). The column headers are the
    /// English texts below, replaced by their entries in the translations file (a JSON object
    /// "header": "text") when one is given.
    /// </summary>
    public class ReportUtil : ReportUtilCommon
    {
        #region Declarations

        private const string OUTLINE_DIR = "_outline";
        private const string APPLICATIONS_FILE = "Applications.csv";
        private const string SERVICES_FILE = "Services.csv";
        private const string CONSUMERS_FILE = "Consumers.csv";
        private const char c_separator = ',';

        private bool m_stopOnError = false;
        private int m_filesWritten = 0;
        #endregion Declarations

        /// <summary>
        /// Folder of the API registry files; with no RegistryURL it is only named in
        /// RegistryAccessText, the addresses then come from the database.
        /// </summary>
        public string RegistryRoot { get; set; } = "";

        /// <summary>
        /// Root URL of the API registry; when set, the registry address of every mediated endpoint
        /// is built from it instead of from the gateway's URL in the database.
        /// </summary>
        public string RegistryURL
        {
            get { return m_rootURL; }
            set { m_rootURL = value; }
        }

        /// <summary>
        /// Subfolder of the reports folder that receives the reports; empty writes into the
        /// reports folder itself.
        /// </summary>
        public string ReportsFolder
        {
            get { return m_reportsFolder; }
            set { m_reportsFolder = value; }
        }

        public string RegistryAccessText
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(m_rootURL))
                    return "API registry accessed via the URL '" + m_rootURL + "'";
                return "API registry accessed via the gateway URLs of the database"
                    + (string.IsNullOrWhiteSpace(RegistryRoot) ? "" : ", registry folder '" + RegistryRoot + "'");
            }
        }

        public ReportUtil(string reportsFolder, string translationsPath) : base()
        {
            m_dataRoot = reportsFolder;
            m_translationsFile = translationsPath ?? "";
            m_translations = new Dictionary<string, string>();
        }

        public void ClearLastError()
        {
            LastError = "";
        }

        /// <summary>
        /// Loads the database when none is loaded, then writes the organisation-wide tables
        /// (writeOutline) and the tables of every service domain (writeDomainDirs). External
        /// business units and their applications are included only with includeExternal. With
        /// stopOnError the first file that cannot be written ends the run; otherwise the failure is
        /// added to the server errors and the run goes on.
        /// </summary>
        public bool WriteReports(ServerSideInfo serverInfo, string user, string dbPath, bool writeOutline,
                bool stopOnError, bool writeDomainDirs, bool includeExternal)
        {
            if (!SoaBrowser.IsLoaded() && (dbPath == null || !SoaBrowser.LoadDB(dbPath)))
            {
                LastError = SoaBrowser.LastError;
                return false;
            }
            m_stopOnError = stopOnError;
            m_filesWritten = 0;
            bool ok = true;
            try
            {
                OutputLog.OPEN_LOG("reportTablesLog", getLoggingDirectory());
                OutputLog.LOG("Tabular reports requested by " + user + ", " + RegistryAccessText, OutputLog.LOG_TYPE.INFO);

                if (m_translationsFile.Length > 0)
                    m_translations = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(m_translationsFile));

                var allUnits = SoaBrowser.AllOrganizations.SelectMany(o => o.BusinessUnits).ToList();
                m_allInternalBusinessUnits = allUnits.FindAll(bu => !bu.IsExternal).ToArray();
                m_allExternalBusinessUnits = allUnits.FindAll(bu => bu.IsExternal).ToArray();
                m_BusinessUnits = new List<BusinessUnitEntity[]>() { m_allInternalBusinessUnits };
                if (includeExternal)
                    m_BusinessUnits.Add(m_allExternalBusinessUnits);

                if (writeOutline)
                    ok = writeOutlineReports(serverInfo);

                if (writeDomainDirs && (ok || !stopOnError))
                {
                    foreach (var sd in SoaBrowser.AllServiceDomains)
                    {
                        ok = writeDomainReports(serverInfo, sd, includeExternal) && ok;
                        if (!ok && stopOnError)
                            break;
                    }
                }
                serverInfo.Response.Add("Tabular report files written: " + m_filesWritten);
            }
            catch (Exception ex)
            {
                LastError = OutputLog.PROCESS_EXCEPTION("Writing tabular reports failed", ex);
                ok = false;
            }
            finally
            {
                OutputLog.CLOSE_LOG();
            }
            return ok;
        }

        private bool writeOutlineReports(ServerSideInfo serverInfo)
        {
            DirectoryInfo dirInfo = getReportsDirectory(OUTLINE_DIR);
            if (dirInfo == null)
            {
                serverInfo.ServerErrors.Add(LastError);
                return false;
            }
            OutputLog.LOG("Writing tabular reports (OUTLINE level)", OutputLog.LOG_TYPE.INFO);

            var applications = new List<string[]>();
            var services = new List<string[]>();
            foreach (BusinessUnitEntity[] units in m_BusinessUnits)
            {
                foreach (BusinessUnitEntity bu in units)
                {
                    foreach (ApplEntity appl in bu.Applications)
                    {
                        applications.Add(new string[] { bu.VerboseName, appl.Name, appl.Description });
                        foreach (ServiceEntity service in appl.Services)
                        {
                            services.Add(new string[] { appl.Name, service.Name, service.Description,
                                string.Join(" | ", service.ConsumedByApplications.ConvertAll(a => a.Name)) });
                        }
                    }
                }
            }
            bool ok = writeTable(serverInfo, dirInfo, APPLICATIONS_FILE,
                    new string[] { "Business Unit", "Application", "Description" }, applications);
            if (!ok && m_stopOnError)
                return false;
            return writeTable(serverInfo, dirInfo, SERVICES_FILE,
                    new string[] { "Application", "Service", "Description", "Consumers" }, services) && ok;
        }

        private bool writeDomainReports(ServerSideInfo serverInfo, ServiceDomainEntity dom, bool includeExternal)
        {
            DirectoryInfo dirInfo = getReportsDirectory(dom.Name);
            if (dirInfo == null)
            {
                serverInfo.ServerErrors.Add(LastError);
                return false;
            }
            OutputLog.LOG("Writing tabular reports for the Service Domain '" + dom.Name + "'", OutputLog.LOG_TYPE.INFO);

            var applications = new List<string[]>();
            var services = new List<string[]>();
            var consumers = new List<string[]>();
            foreach (ApplEntity appl in dom.DeployedApplications)
            {
                if (appl.IsExternal && !includeExternal)
                    continue;
                applications.Add(new string[] { appl.BusinessUnit?.VerboseName, appl.Name, appl.Version });
                foreach (ServiceEntity service in appl.Services)
                {
                    foreach (EndpointEntity ep in service.Endpoints)
                    {
                        services.Add(new string[] { appl.Name, service.Name, service.Version, ep.Name,
                            ep.ProtectedEndpoint, registryAddress(ep) });
                        foreach (ApplEntity consumer in ep.ConsumedByApplications)
                        {
                            consumers.Add(new string[] { service.Name, service.Version, ep.Name,
                                consumer.Name, consumer.BusinessUnit?.VerboseName });
                        }
                    }
                }
            }
            bool ok = writeTable(serverInfo, dirInfo, APPLICATIONS_FILE,
                    new string[] { "Business Unit", "Application", "Version" }, applications);
            if (!ok && m_stopOnError)
                return false;
            ok = writeTable(serverInfo, dirInfo, SERVICES_FILE,
                    new string[] { "Application", "Service", "Version", "Endpoint", "Protected Endpoint", "Registry URL" }, services) && ok;
            if (!ok && m_stopOnError)
                return false;
            return writeTable(serverInfo, dirInfo, CONSUMERS_FILE,
                    new string[] { "Service", "Version", "Endpoint", "Consumer", "Business Unit" }, consumers) && ok;
        }

        /// <summary>
        /// The registry address of a mediated endpoint: its registry folder below RegistryURL when
        /// set, else below the gateway's registry URL in the database; direct endpoints have none.
        /// </summary>
        private string registryAddress(EndpointEntity ep)
        {
            if (ep.IsDirectEndpoint || ep.Intermediary == null)
                return "";
            if (!string.IsNullOrWhiteSpace(m_rootURL) && !ep.UrlRegistryFolder.StartsWith("http"))
                return (m_rootURL.EndsWith("/") ? m_rootURL : m_rootURL + "/") + ep.UrlRegistryFolder;
            if (string.IsNullOrWhiteSpace(ep.Intermediary.RegistryTreeUrl) && !ep.UrlRegistryFolder.StartsWith("http"))
                return "";
            return ep.GetUrl();
        }

        private DirectoryInfo getReportsDirectory(string dirName)
        {
            return getOrCreateDirectory(Path.Combine(m_dataRoot, m_reportsFolder ?? "", dirName),
                    "Could not get output directory for tabular reports: ");
        }

        /// <summary>
        /// One header line of translated texts, then one line per row; a value holding the
        /// separator, a quote or a line break is quoted, with its quotes doubled.
        /// </summary>
        private bool writeTable(ServerSideInfo serverInfo, DirectoryInfo dirInfo, string fileName, string[] headers, List<string[]> rows)
        {
            string fpath = Path.Combine(dirInfo.FullName, fileName);
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine(string.Join(c_separator.ToString(), headers.Select(h => csvValue(translate(h)))));
                foreach (string[] row in rows)
                    sb.AppendLine(string.Join(c_separator.ToString(), row.Select(csvValue)));
                File.WriteAllText(fpath, sb.ToString(), Encoding.UTF8);
                m_filesWritten++;
                if (DEBUG)
                    OutputLog.LOG("CSV file written: " + fpath, OutputLog.LOG_TYPE.INFO);
                return true;
            }
            catch (Exception ex)
            {
                LastError = "Could not write " + fpath + " " + ex.Message;
                OutputLog.PROCESS_EXCEPTION(LastError, ex);
                serverInfo.ServerErrors.Add(LastError);
                return false;
            }
        }

        private string translate(string text)
        {
            return m_translations != null && m_translations.TryGetValue(text, out string translated) ? translated : text;
        }

        private static string csvValue(string value)
        {
            if (value == null)
                return "";
            if (value.IndexOfAny(new char[] { c_separator, '"', '\r', '\n' }) < 0)
                return value;
            return '"' + value.Replace("\"", "\"\"") + '"';
        }
    }
}

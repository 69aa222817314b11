/*
 * Holds the data that passes between client and server for management commands. A NetCommandManage
 * carries an ApiCommandManage code plus named values and lists. ApiRegistryInfo compares
 * timestamps for each directory to decide which zip files must be rebuilt. ServerSideInfo and
 * HousekeepingInfo report server status, configuration and database details back to the client.
 * The SoaScapeUtil part works out a user's effective role from that user's role strings.
 */
namespace SelroRel
{
    public class NetCommandManage
    {
        public ApiCommandManage Command { get; set; }
        /// <summary>
        /// Values and Lists start as empty dictionaries, so code that builds a command can add
        /// entries without creating them first.
        /// </summary>
        public Dictionary<string,string> Values { get; set; } = new();
        public Dictionary<string,List<string>> Lists { get; set; } = new();
    }
    public class ApiRegistryInfo
    {
        public string RegistryRoot { get; set; }
        public List<string> PresentDataDirectories { get; set; }
        public List<string> RequestedDataDirectories { get; set; }
        public Dictionary<string, DateTime> LatestServiceUpdate { get; set; } = new();
        public Dictionary<string, DateTime> ZipFilesUpdate { get; set; } = new();

        /// <summary>
        /// Returns true when something must be done: no directories are configured, a requested
        /// directory has no service timestamp, or its zip is missing or older than the service.
        /// Example: service 10:00 and zip 09:00 puts the directory in zipUpdNeeded, while a zip at
        /// 10:00 does not, because the comparison is strictly less-than.
        /// </summary>
        public bool AttentionNeeded(out List<string> zipUpdNeeded, out List<string> errs)
        {
            List<string> _ = new();
            errs = new List<string>();
            zipUpdNeeded = new List<string>();

            // An empty or absent configuration returns at once with a single error and an empty
            // zipUpdNeeded.
            if (RequestedDataDirectories == null || RequestedDataDirectories.Count==0) { errs.Add("No Gateway Directories Configured!"); return true; }
            foreach (string dir in RequestedDataDirectories)
            {
                bool serviceStampFound = LatestServiceUpdate.TryGetValue(dir, out DateTime latestServiceTime);
                bool zipStampFound = ZipFilesUpdate.TryGetValue(dir, out DateTime latestZipUpdate);
                // A directory with no service stamp is reported as an error and skipped, so it
                // never appears in zipUpdNeeded as well.
                if (!serviceStampFound) { errs.Add("Subdirectory missing: " + RegistryRoot + @"data\" + dir); continue; }            // justified error! Refers to registry contents
                if (!zipStampFound || ZipFilesUpdate[dir] < LatestServiceUpdate[dir]) { zipUpdNeeded.Add(dir); continue; } // normal need
            }
            return zipUpdNeeded.Count > 0 || errs.Count > 0;   
        }
    }
    /// <summary>
    /// Values are grouped in blocks starting at 0, 10 and 20: registry and zip handling, monitor
    /// start and stop, and report and model creation.
    /// </summary>
    public enum ApiCommandManage
    {
        None,
        GetRegistryState,
        CompressRegistry,
        GetZipPassword,
        GetGatewayZip,
        StartMonitorService = 10,
        StartAllMonitors,
        StopMonitorService,
        StopAllMonitors,
        CreateReports = 20,
        CreateModels1,
        CreateModels2
    }

    public class ServerSideInfo
    {
        public Dictionary<string, string> WindowsUser { get; set; }
        public bool Status { get; set; } = true;
        public List<string> Response { get; set; } = new List<string>();
        public List<string> ServerErrors { get; set; } = new List<string>();
        public string NetUser { get; set; } = "";
        public string NetAuthentication { get; set; } = "Not Authenticated";
        public Dictionary<string, string> Config { get; set; } = new();
        public string DatabasePath { get; set; } = string.Empty;
        public HousekeepingInfo DbHousekeeping { get; set; } = new();
        /// <summary>
        /// Starts as a user with no roles, so ActiveRole reads None until the user is filled in.
        /// </summary>
        public SoaScapeUtil.SoaScapeUser User { get; set; } = new();
    }
    public class HousekeepingInfo
    {
        public int MajorVersionDB { get; set; } = 11;
        public int MinorVersionDB { get; set; } = 7;
        public string LastError { get; set; } = "xx";
        public string LastSaveTimeDate { get; set; } = "";
        public string User { get; set; } = "";
        public string Machine { get; set; } = "";
    }
}

namespace SoaScapeUtil
{
    /// <summary>
    /// Ordered from most to least privileged, so "ActiveRole &lt;= RoleType.Reader" means any known role.
    /// </summary>
    public enum RoleType
    {
        Admin,
        Editor,
        Contributor,
        Approver,
        Reader,
        None
    }

    /// <summary>
    /// A user of the web API as listed in users.json (Aliases for Basic/Windows sign-in,
    /// PreferredNames for OIDC) and as reported back in ServerSideInfo.
    /// </summary>
    public class SoaScapeUser
    {
        public string Name { get; set; } = "";
        public List<string> Aliases { get; set; } = new();
        public List<string> PreferredNames { get; set; } = new();
        public List<string> Roles { get; set; } = new();

        /// <summary>
        /// The most privileged of Roles; None when no role is known.
        /// </summary>
        public RoleType ActiveRole
        {
            // Role strings are parsed ignoring case, and any string that does not parse becomes
            // None. Min then picks the lowest enum value. Example: ["reader","Editor","x"] maps to
            // Reader, Editor and None, which gives Editor. An empty list gives None through
            // DefaultIfEmpty.
            get { return Roles.Select(r => Enum.TryParse(r, true, out RoleType t) ? t : RoleType.None).DefaultIfEmpty(RoleType.None).Min(); }
        }
    }
}

/*
 * Static helpers behind a web front end for an API registry build a per-request ServerSideInfo
 * from the caller's claims and the "SoaScape" configuration section, check registry and database
 * locations, and run the report, JSON and DCAT exports. BuildServerInfo comes first: it fills
 * roles and name, copies the configuration through InsertConfig, then calls InsertHousekeeping,
 * which needs that Config and sets DatabasePath. The Create* methods later read Config and
 * DatabasePath, so they depend on that order. Failures are not thrown to callers; they go into
 * ServerErrors and Status, and BuildTextResponse or BuildJsonResponse turn the outcome into a
 * reply string.
 */
using System.Collections.Generic;
using System.Data.Common;
using System.DirectoryServices;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security;
using System.Security.AccessControl;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using SelroRel;
using SoaScapeUtil;
using SoaScapeRep;
using Microsoft.Extensions.Configuration;
using Serilog;
using SyraRa;
using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Options;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;


namespace PritaTia;

public static class WebMain
{
  /// <summary>
  /// Used both as the fallback user name and as the error text when the token has no usable name
  /// claim.
  /// </summary>
  private const string c_nameClaimMissing = "{Claim 'Name' missing}";
  private static string c_regPW = generatedPW("<password-seed>");
  public static string RegistryPassword { get { return c_regPW; } }



  private static string generatedPW(string v)
  {
    return "bla";
  }

  /// <summary>
  /// Gateway web folder inside the registry layout, with a trailing separator, e.g. root "/r" and
  /// gateway "gw1" give "/r/data/gw1/web/"; GetRegistryState reads the same
  /// "data/&lt;gateway&gt;/web" layout.
  /// </summary>
  public static string GetGwPath(string registryRoot, string gatewayDir)
  {
    return Path.Combine(registryRoot, "data", gatewayDir, "web") + Path.DirectorySeparatorChar;
  }

  /// <summary>
  /// The zip sits next to the gateway folder, not inside it: "/r" and "gw1" give "/r/data/gw1.zip".
  /// </summary>
  public static string GetGwZipName(string registryRoot, string gatewayDir)
  {
    return Path.Combine(registryRoot, "data", gatewayDir + ".zip");
  }

  /// <summary>
  /// Gives the full form of a client's path; false when it does not lie inside the configured RegistryRoot.
  /// </summary>
  public static bool TryGetPathInRegistryRoot(IConfiguration configuration, string path, out string fullPath)
  {
    // Reads the key straight from IConfiguration, the same value that InsertConfig later exposes
    // as Config["RegistryRoot"].
    string registryRoot = configuration["SoaScape:RegistryRoot"] ?? "";
    // Set before the root check so callers get the resolved path even on a false result;
    // GetFullPath also collapses ".." segments, so "root/../x" is judged by where it really
    // points.
    fullPath = Path.GetFullPath(path);
    // An unset or empty root rejects every path.
    if (registryRoot.Length == 0) { return false; }
    string root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(registryRoot)) + Path.DirectorySeparatorChar;
    // Both sides end in a separator so a sibling folder with the same prefix fails: root
    // "/srv/reg" becomes "/srv/reg/", and "/srv/registry2/a/" does not start with it, while the
    // root itself ("/srv/reg/") does; the comparison is ordinal and therefore case-sensitive.
    return (fullPath + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.Ordinal);
  }

  /// <summary>
  /// Reads RegistryRoot from the Config dictionary that InsertConfig filled, so it must run after
  /// BuildServerInfo; the returned path always ends with a separator.
  /// </summary>
  public static bool TryGetRegistryRoot(ServerSideInfo sInfo, out string registryRoot)
  {


    try
    {
      bool ok = sInfo.Config.TryGetValue("RegistryRoot", out registryRoot);
      // A missing key and a missing directory are reported with different texts, and either case
      // sets Status to false.
      if (!ok || registryRoot == null || !Directory.Exists(registryRoot))
      {
        string err = (ok) ? "Registry Root directory does not exist " + registryRoot : "Missing parameter 'RegistryRoot' in appsettings";
        sInfo.ServerErrors.Add(err);
        sInfo.Status = false;
        registryRoot = "";
      }

      // With registryRoot reset to "", Last() throws on the empty string, so a missing or absent
      // root ends in the catch branch below, which adds a second error and returns false.
      if (registryRoot.Last() != Path.DirectorySeparatorChar) { registryRoot = registryRoot + Path.DirectorySeparatorChar; }
      return true;
    }
    catch (Exception ex)
    {
      registryRoot = null;
      sInfo.ServerErrors.Add("Cannot get parameter 'RegistryRoot', Exception: " + ex.Message);
      sInfo.Status = false;
      return false;
    }
  }

  /// <summary>
  /// Reports, for only the gateway names the caller asks for, the newest subfolder write time under
  /// each "data/&lt;gw&gt;/web" and the write time of each matching "data/&lt;gw&gt;.zip". Names in
  /// the data folder that are not in gwDirNamesIn are listed in PresentDataDirectories but get no
  /// timestamps.
  /// </summary>
  public static ApiRegistryInfo? GetRegistryState(ServerSideInfo sInfo, List<string> gwDirNamesIn)
  {
    string registryRoot;
    ApiRegistryInfo retInfo = new ApiRegistryInfo();
    retInfo.RequestedDataDirectories = gwDirNamesIn;

    bool ok = TryGetRegistryRoot(sInfo, out registryRoot);
    // Null means the root could not be resolved; the reasons are already in sInfo.ServerErrors.
    if (!ok) { return null; }

    retInfo.RegistryRoot = registryRoot;

    string curDir = "";
    try
    {
      // 1. Get all folders in <datafiles>\data
      string dataDir = Path.Combine(registryRoot, "data");
      // A root without a "data" folder also gives null, but without adding an error or changing
      // Status.
      if (!Directory.Exists(dataDir)) { return null; }

      DirectoryInfo datainfo = new DirectoryInfo(dataDir);
      List<DirectoryInfo> regDirs = datainfo.EnumerateDirectories().ToList();
      retInfo.PresentDataDirectories = regDirs.ConvertAll(i => i.Name);

      // 2. Enumerate the subfolders  of <datafiles>\data\<reggateway>\web{?*}
      //
      // 2.a) only coded gateways
      foreach (var regDir in regDirs)
      {
        // Kept outside the loop so the catch block can say which gateway folder was being read
        // when it failed.
        curDir = regDir.Name;
        // List.Contains is an exact, case-sensitive match against the requested names.
        if (gwDirNamesIn.Contains(curDir))
        {
          DirectoryInfo? webDir = regDir.EnumerateDirectories("web").FirstOrDefault();
          if (webDir != null)
          {
            var subDirs = webDir.EnumerateDirectories();
            // Only the newest subfolder counts, e.g. subfolders written at 09:00 and 11:30 give
            // 11:30; a web folder with no subfolders leaves no entry for that gateway.
            var newestFirst = subDirs.OrderByDescending(d => d.LastWriteTime);
            var newest = newestFirst.FirstOrDefault();
            if (newest != null) { retInfo.LatestServiceUpdate[regDir.Name] = newest.LastWriteTime; }
          }  // directory exists
        }  // directory is from list

      } // all registry directories

      // 3) Get ZIPS, only for coded gateways
      //    obs: files only, not folders

      curDir = "";
      // Reset above so a failure from here on is reported as a ZIP error; only files directly in
      // "data" are matched, not subfolders.
      var freeZips = datainfo.EnumerateFiles("*.zip").ToList();
      // "gw1.zip" matches when "gw1" was requested; the extension is dropped before comparing.
      var codedZips = freeZips.FindAll(finfo => gwDirNamesIn.Contains(Path.GetFileNameWithoutExtension(finfo.Name)));
      foreach (FileInfo zipFile in codedZips)
      {
        retInfo.ZipFilesUpdate[Path.GetFileNameWithoutExtension(zipFile.Name)] = zipFile.LastWriteTime;
      }

      sInfo.Status = true;
      return retInfo;
    }
    catch (Exception ex)
    {
      // An empty curDir means the failure happened during the ZIP phase.
      string fromWhere = (string.IsNullOrWhiteSpace(curDir)) ?
        "Error enumerating ZIP files" :
        "Error enumerating Registry files, last 'web' directory: " + curDir;
      string exStr = OutputLog.PROCESS_EXCEPTION(fromWhere, ex, false);
      sInfo.ServerErrors.Add(fromWhere + " " + exStr);
      sInfo.Status = false;
      // Returns whatever was collected before the exception, not null, so callers must check
      // Status as well.
      return retInfo;
    }
  } // method


  /// <summary>
  /// Always gives a ServerSideInfo through the out parameter, even on failure, so its ServerErrors
  /// can be sent back.
  /// </summary>
  public static bool BuildServerInfo(ClaimsPrincipal principal, IConfiguration configuration, IWebHostEnvironment hostEnvironment, out ServerSideInfo serverInfo)
  {
    serverInfo = new ServerSideInfo();
    try
    {
      // Extract all roles from the claims
      List<string> roles = principal.getCleanRoles();
      serverInfo.User.Roles = roles;

      // An OIDC-style "name" claim wins over the standard Name claim, and "preferred_username" is
      // the last fallback.
      var name = principal.FindFirst("name") ?? principal.FindFirst(ClaimTypes.Name);
      var prefName = principal.FindFirst("preferred_username");
      if (prefName != null) { serverInfo.User.PreferredNames = new List<string> { prefName.Value }; }
      if (name == null) { name = prefName; }
      if (name != null) { serverInfo.User.Name = name.Value; }
      else
      {
        serverInfo.User.Name = c_nameClaimMissing;
        serverInfo.ServerErrors.Add(c_nameClaimMissing);
      }


      // Configuration is copied only for roles whose enum value is at or below Reader; otherwise
      // Config stays as ServerSideInfo leaves it, and InsertHousekeeping's null check then reports
      // the missing settings.
      if (serverInfo.User.ActiveRole <= RoleType.Reader)
      { InsertConfig(configuration, serverInfo); }
      // always
      InsertHousekeeping(serverInfo);

      return true;
    }
    catch (Exception ex)
    {
      serverInfo.ServerErrors.Add("Cannot get Build Server Info, Exception: " + ex.Message);
      serverInfo.Status = false;
      return false;
    }
  }

  /// <summary>
  /// Accepts both "Editor" and prefixed values: "app:Editor" splits on ':' and keeps the last
  /// piece, "Editor"; Distinct then folds both forms into one entry.
  /// </summary>
  static List<string> getCleanRoles(this ClaimsPrincipal user)
{
  // Extract all roles from the claims, allow both format ("...claims/role") and simple format ("role")
  return user.FindAll(ClaimTypes.Role).Select(c => c.Value)
            .Select(v => v.Contains(':') ? v.Split(':').Last() : v)
            .Distinct().ToList();
  }

  /// <summary>
  /// Copies every key of the "SoaScape" section into a flat dictionary that later methods query by
  /// key; a missing section returns false without adding an error.
  /// </summary>
  public static bool InsertConfig(IConfiguration configuration, ServerSideInfo returnObject)
  {
    try
    {
      if (!configuration.GetSection("SoaScape").Exists()) { return false; }

      var compConfig = configuration.GetSection("SoaScape")
        .Get<IDictionary<string, string>>()!
        .ToDictionary(x => x.Key, x => x.Value);

      returnObject.Config = compConfig;

      return true;

    }
    catch (Exception ex)
    {
      returnObject.ServerErrors.Add(ex.Message);
      return false;
    }
  }

  /// <summary>
  /// Reads DbDir and DbFileName from the "SoaScape" section and creates the directory when it does
  /// not exist yet; any exception, such as a missing key, gives false.
  /// </summary>
  public static bool GetDatabasePath(IConfiguration configuration, out DirectoryInfo? dbDir, out string? dbName)
  {
    dbDir = null;
    dbName = "";
    try
    {
      if (!configuration.GetSection("SoaScape").Exists()) { return false; }

      var compConfig = configuration.GetSection("SoaScape")
                                                 .Get<IDictionary<string, string>>()!
                                                 .ToDictionary(x => x.Key, x => x.Value);

      dbName = compConfig["DbFileName"];
      dbDir = new DirectoryInfo(compConfig["DbDir"]);
      if (dbDir == null) { return false; }
      if (!dbDir.Exists) { dbDir.Create(); }

      return true;
    }
    catch (Exception)
    {
      return false;
    }

  }

  public static bool InsertHostEnvironment(IWebHostEnvironment env, ServerSideInfo returnObject)
  {
    try
    {
      return true;
    }
    catch (Exception ex)
    {
      returnObject.ServerErrors.Add(ex.Message);
      return false;
    }
  }

  /// <summary>
  /// Resolves the database file from DbDir and DbFileName in Config, stores it in DatabasePath, and
  /// loads the housekeeping record into the shared static SoaBrowser/Housekeeping state.
  /// </summary>
  public static bool InsertHousekeeping(ServerSideInfo sInfo)
  {
    try
    {
      if (sInfo.Config == null)
      {
        sInfo.Status = false;
        sInfo.ServerErrors.Add("Attempt to read database without appsettings");
        return false;
      }

      bool ok = sInfo.Config.TryGetValue("DbDir", out string dbFolder);
      if (!ok || !Directory.Exists(dbFolder))
      {
        sInfo.Status = false;
        sInfo.ServerErrors.Add("The database directory not configured of does not exist: " + dbFolder);
        return false;
      }
      // DbFolder is joined to the file name by plain concatenation, so a trailing separator must
      // be present.
      if (dbFolder.Last() != Path.DirectorySeparatorChar) { dbFolder = dbFolder + Path.DirectorySeparatorChar; }

      ok = sInfo.Config.TryGetValue("DbFileName", out string dbName);
      if (!ok || !File.Exists(dbFolder + dbName))
      {
        sInfo.Status = false;
        sInfo.ServerErrors.Add("The database file not configured of does not exist: " + dbFolder + dbName);
        return false;
      }
      sInfo.DatabasePath = dbFolder + dbName;

      // Computed before loading because it decides below whether user and machine details are
      // exposed.
      var isAdmOrEd = isAdminOrEditor(sInfo);

      string errors = "";
      bool readsuccess = SelroRel.SoaBrowser.LoadHousekeepingFromDB(sInfo.DatabasePath);
      if (!readsuccess)
      {
        // Error text preference: SoaBrowser's last error, then Housekeeping's, then a generic
        // message.
        if (string.IsNullOrWhiteSpace(SelroRel.SoaBrowser.LastError))
        {
          errors = string.IsNullOrWhiteSpace(SelroRel.Housekeeping.LastError) ? "Cannot read Database info" : SelroRel.Housekeeping.LastError;
        }
        else
        {
          errors = SelroRel.SoaBrowser.LastError;
        }
        sInfo.ServerErrors.Add(errors);
        sInfo.Status = false;
        return false;

      }

      // Only the first VersionDB element is passed on, as the major version.
      sInfo.DbHousekeeping.MajorVersionDB = SelroRel.Housekeeping.VersionDB[0];
      sInfo.DbHousekeeping.LastSaveTimeDate = SelroRel.Housekeeping.LastSaveTimeDate;
      // Who saved the database and on which machine are shown to admins and editors only.
      if (isAdmOrEd)
      {
        sInfo.DbHousekeeping.User = SelroRel.Housekeeping.User;
        sInfo.DbHousekeeping.Machine = SelroRel.Housekeeping.Machine;
      }

      return true;
    }
    catch (Exception ex)
    {
      string frommsg = "Error occured: " + ex.Message;
      if (ex.InnerException != null) { frommsg = frommsg + " --> " + ex.InnerException.Message; }
      sInfo.ServerErrors.Add(frommsg);
      sInfo.Status = false;
      return false;
    }
  }

  /// <summary>
  /// Writes tabular reports after checking rights and settings. All checks run before the first
  /// return, so one response lists every configuration problem at once.
  /// </summary>
  public static bool CreateReports(ServerSideInfo sInfo)
  {
    string reportsFolder = "";
    string dbFilePath = "";
    string translationsPath = "";
    string registryRoot = "";
    string? registryURL = "";
    string subfolders = "reports";

    bool debugBool = false;
    bool ok = true;

    try
    {
      sInfo.Response.Add("Reporting Type: Tabular reports");
      // A user without rights is not rejected here; ok is cleared and the remaining checks still
      // run.
      if (!isAdminOrEditor(sInfo))
      {
        sInfo.Status = false;
        sInfo.ServerErrors.Add("The user '" + sInfo.User.Name + "' is not allowed to write reports, check the appsettings parameter 'Administrators'");
        ok = false;
      }

      bool found = sInfo.Config.TryGetValue("ReportsDir", out reportsFolder);
      if (!found || !Directory.Exists(reportsFolder))
      {
        var err = (found) ? "Reports directory does not exist " + reportsFolder : "Missing parameter 'ReportsDir' in appsettings";
        sInfo.ServerErrors.Add(err);
        ok = false;
      }

      // ReportsSubfolders overrides the default "reports" subfolder; an empty value makes the
      // message below point at ReportsDir itself.
      found = sInfo.Config.TryGetValue("ReportsSubfolders", out string? tryReportsSubdirs);
      if (found) { subfolders = tryReportsSubdirs!; }

      // When ReportsDir is missing, reportsFolder is null here and Last() throws, so that case
      // ends in the catch block.
      if (reportsFolder.Last() != Path.DirectorySeparatorChar) { reportsFolder = reportsFolder + Path.DirectorySeparatorChar; }

      dbFilePath = sInfo.DatabasePath!;

      // TRANSLATION FILE
      found = sInfo.Config.TryGetValue("Translations", out translationsPath);
      // A missing translations file is not fatal: the error is recorded and ReportUtil receives
      // null.
      if (!found || !File.Exists(translationsPath))
      {
        var err = (found) ? "Translations file does not exist " + translationsPath : "Missing parameter 'Translations' in appsettings";
        sInfo.ServerErrors.Add(err);
        translationsPath = null;
      }

      // REGISTRY ROOT folder
      found = sInfo.Config.TryGetValue("RegistryRoot", out registryRoot);
      if (!found || !Directory.Exists(registryRoot))
      {
        var err = (found) ? "Registry Root directory does not exist " + registryRoot : "Missing parameter 'RegistryRoot' in appsettings";
        sInfo.ServerErrors.Add(err);
        ok = false;
        registryRoot = "";
      }

      // ALTERNATIVE URL
      found = sInfo.Config.TryGetValue("RegistryUrl", out registryURL);
      // RegistryUrl is optional; without it the error only warns that service URLs come from the
      // database.
      if (found && !string.IsNullOrWhiteSpace(registryURL))
      {
        sInfo.Response.Add("Accessing API registry (protected endpoints only!) via " + registryURL);
      }
      else
      {
        sInfo.ServerErrors.Add("The value\"RegistryUrl\" not set in \"appsettings.json\". Service url's in special and private reports may be incorrect (will be using the first url from the the database");
        registryURL = "";
      }




      // Stops when any mandatory check failed or when the root and the URL are both empty.
      if (ok == false || (string.IsNullOrEmpty(registryRoot) && string.IsNullOrEmpty(registryURL)))
      { sInfo.Status = false; return false; }

      string debug = "";
      found = sInfo.Config.TryGetValue("InternalDebug", out debug);
      if (found)
      {
        // Only the text "true", in any letter case, turns debug on; other values leave it off.
        debugBool = debug.Equals("true", StringComparison.OrdinalIgnoreCase);
      }



      ReportUtil repUtil = new ReportUtil(reportsFolder, translationsPath);
      repUtil.ClearLastError();
      // Empty values are not assigned, so ReportUtil keeps its own defaults for them.
      if (registryRoot.Length > 0) { repUtil.RegistryRoot = registryRoot; }
      if (registryURL.Length > 0) { repUtil.RegistryURL = registryURL; }
      repUtil.ReportsFolder = subfolders;
      repUtil.DEBUG = debugBool;

      sInfo.Response.Add("Reports creation initieted by: " + sInfo.User.Name);
      bool retBool = repUtil.WriteReports(sInfo, sInfo.User.Name!, dbFilePath, true, false, true, true);
      if (retBool)
      {
        // Builds the location line from ReportsSubfolders, e.g. "subdirectory 'reports' of
        // '/out/'".
        string loc = (string.IsNullOrWhiteSpace(subfolders)) ? "'" + reportsFolder + "'" : "subdirectory '" + subfolders + "' of '" + reportsFolder + "'";
        sInfo.Response.Add("Reports location: " + loc);
        sInfo.Response.Add("Info: " + repUtil.RegistryAccessText);
        sInfo.Response.Add("Alternative URL: " + (string.IsNullOrWhiteSpace(registryURL) ? "<not used>." : "'" + registryURL + "'."));
      }
      else
      {
        sInfo.ServerErrors.Add("Report creation failed" + repUtil.LastError);
      }
      return retBool;

    }
    catch (Exception ex)
    {
      string frommsg = "Error occured: " + ex.Message;
      if (ex.InnerException != null) { frommsg = frommsg + " --> " + ex.InnerException.Message; }
      sInfo.ServerErrors.Add(frommsg);
      sInfo.Status = false;
      return false;
    }
  }

  /// <summary>
  /// Writes dependency, property and description files for graphics from the database at
  /// DatabasePath.
  /// </summary>
  public static bool CreateDataJSON(ServerSideInfo sInfo)
  {
    string reportsFolder;
    string dbFilePath;
    bool debugBool = false;
    bool ok = true;

    try
    {
      sInfo.Response.Add("Reporting Type: Graphics");
      dbFilePath = sInfo.DatabasePath!;
      if (!isAdminOrEditor(sInfo))
      {
        sInfo.Status = false;
        sInfo.ServerErrors.Add("The user '" + sInfo.User.Name + "' is not allowed to write reports, check the appsettings parameter 'Administrators'");
        ok = false;
      }

      bool found = sInfo.Config.TryGetValue("ReportsDir", out reportsFolder);
      if (!found || !Directory.Exists(reportsFolder))
      {
        string err = (found) ? "Reports directory does not exist " + reportsFolder : "Missing parameter 'ReportsDir' in appsettings";
        sInfo.ServerErrors.Add(err);
        ok = false;
      }

      string debug = "";
      found = sInfo.Config.TryGetValue("InternalDebug", out debug);
      if (found)
      {
        debugBool = debug.Equals("true", StringComparison.OrdinalIgnoreCase);
      }

      // Stops only after both the rights check and the ReportsDir check have added their errors.
      if (!ok) { sInfo.Status = false; return false; }

      ReportDataStruct dataReports = new ReportDataStruct(reportsFolder);
      dataReports.DEBUG = debugBool;
      sInfo.Response.Add("Reports creation initiated by: " + sInfo.User.Name);
      // The three writers run one after another even when an earlier one fails; each failure is
      // logged from LastError.
      bool succ = dataReports.WriteDependencies(dbFilePath, false);
      if (succ)
      {
        sInfo.Response.Add("Dependency files (JSON) created in subdirectory 'dependencies' of " + reportsFolder);
      }
      else
      {
        sInfo.ServerErrors.Add("ERROR creating dependency files:" + dataReports.LastError);
      }

      succ = dataReports.WriteProperties(dbFilePath, false, false);
      if (succ)
      {
        sInfo.Response.Add("Property files (JSON) created in subdirectory 'properties' of " + reportsFolder);
      }
      else
      {
        sInfo.ServerErrors.Add("ERROR creating property files:" + dataReports.LastError);
      }

      succ = dataReports.WriteDescriptions(dbFilePath, false, false);
      if (succ)
      {
        sInfo.Response.Add("Description files (txt) created in subdirectory 'descriptions' of " + reportsFolder);
      }
      else
      {
        sInfo.ServerErrors.Add("ERROR creating description files:" + dataReports.LastError);
      }

      // Only the description step's result is returned; earlier step failures appear solely in
      // ServerErrors.
      return succ;
    }
    catch (Exception ex)
    {
      string frommsg = "Error occured: " + ex.Message;
      if (ex.InnerException != null) { frommsg = frommsg + " --> " + ex.InnerException.Message; }
      sInfo.ServerErrors.Add(frommsg);
      sInfo.Status = false;
      return false;
    }
  }

  /// <summary>
  /// Exports the registry for DCAT, one call per service domain, loading the full database into the
  /// shared SoaBrowser state first if it is not loaded yet.
  /// </summary>
  public static bool CreateRegistryDCAT(ServerSideInfo sInfo)
  {
    string reportsFolder;
    string dbFilePath;
    bool debugBool = false;
    bool ok = true;

    try
    {
      sInfo.Response.Add("Reporting Type: DCAT");
      dbFilePath = sInfo.DatabasePath!;
      if (!isAdminOrEditor(sInfo))
      {
        sInfo.Status = false;
        sInfo.ServerErrors.Add("The user '" + sInfo.User.Name + "' is not allowed to write reports, check the appsettings parameter 'Administrators'");
        ok = false;
      }

      bool found = sInfo.Config.TryGetValue("ReportsDir", out reportsFolder);
      if (!found || !Directory.Exists(reportsFolder))
      {
        string err = (found) ? "Reports directory does not exist " + reportsFolder : "Missing parameter 'ReportsDir' in appsettings";
        sInfo.ServerErrors.Add(err);
        ok = false;
      }

      string debug = "";
      found = sInfo.Config.TryGetValue("InternalDebug", out debug);
      if (found)
      {
        debugBool = debug.Equals("true", StringComparison.OrdinalIgnoreCase);
      }

      // The housekeeping load from InsertHousekeeping is a different call, so the full database
      // may still need loading here.
      if (!SelroRel.SoaBrowser.IsLoaded())
      {
        if (dbFilePath == null)
        {
          sInfo.Status = false; sInfo.ServerErrors.Add("Database path in the server application config is missing"); return false;
        }

        bool retdb = SelroRel.SoaBrowser.LoadDB(dbFilePath);
        if (!retdb)
        {
          sInfo.Status = false; sInfo.ServerErrors.Add(SelroRel.SoaBrowser.LastError); return false;
        }
      }


      if (!ok) { sInfo.Status = false; return false; }

      RegistryExporter RE = new RegistryExporter(reportsFolder);
      // Iterates over every service domain held by the shared SoaBrowser state; the per-domain
      // results are not inspected, and the method returns true once the loop ends.
      foreach (ServiceDomainEntity sd in SelroRel.SoaBrowser.AllServiceDomains)
      {
        RE.GetSeralizedApiRegistry(sd, dbFilePath);
      }

      return true;

    }
    catch (Exception ex)
    {
      string frommsg = "Error occured: " + ex.Message;
      if (ex.InnerException != null) { frommsg = frommsg + " --> " + ex.InnerException.Message; }
      sInfo.ServerErrors.Add(frommsg);
      sInfo.Status = false;
      return false;
    }
  }

  /// <summary>
  /// Only Admin and Editor pass; this gates every report writer and the housekeeping user and
  /// machine details.
  /// </summary>
  private static bool isAdminOrEditor(ServerSideInfo sInfo)
  {
    return sInfo.User.ActiveRole == RoleType.Admin || sInfo.User.ActiveRole == RoleType.Editor;
  }


  /// <summary>
  /// Semicolon-separated reply, e.g. true, "u1", ["a","b"] gives "True;u1;a;b;" with bool's
  /// capitalised text and a trailing separator; a null user leaves that field empty.
  /// </summary>
  public static string BuildTextResponse(bool status, string? user, List<string> retText)
  {
    StringBuilder sb = new StringBuilder(status.ToString());
    sb.Append(";");
    sb.Append(user);
    sb.Append(";");

    foreach (string onerow in retText)
    {
      sb.Append(onerow);
      sb.Append(";");
    }

    return sb.ToString();
  }

  /// <summary>
  /// Example: true, "u1", ["a","b"] gives { "status": true, "user": "u1", "info": ["a", "b"] };
  /// each string goes through jsonEscape.
  /// </summary>
  public static string BuildJsonResponse(bool status, string? user, List<string> retText)
  {
    StringBuilder sb = new StringBuilder("{ \"status\": ");
    sb.Append(status ? "true" : "false");
    sb.Append(", \"user\": \"");
    sb.Append(jsonEscape(user));
    sb.Append("\", \"info\": [");

    // Index of the last element, so the ", " separator goes between items and not after the last;
    // an empty list gives "info": [].
    int top = retText.Count - 1;
    for (int i = 0; i < retText.Count; i++)
    {
      sb.Append("\"");
      sb.Append(jsonEscape(retText[i]));
      sb.Append("\"");
      if (i < top)
      {
        sb.Append(", ");
      }

    }

    sb.Append("] }");

    string ret = sb.ToString();
    Console.WriteLine(ret);
    return ret;
  }
  private static string jsonEscape(string? s)
  {
    return s == null ? "" : System.Text.Json.JsonEncodedText.Encode(s).ToString();
  }

  public static List<string>[] ListVirtualDirectories(string serverName, int siteId)
  {
    List<string> nameList = new List<string>();
    List<string> physicalPathList = new List<string>();
    try
    {
      var siteRoot = new System.DirectoryServices.DirectoryEntry("IIS://" + serverName + "/W3SVC/" + siteId.ToString() + "/ROOT");
      foreach (System.DirectoryServices.DirectoryEntry entry in siteRoot.Children)
      {
        if (entry.SchemaClassName.Equals("IIsWebVirtualDir"))
        {
          nameList.Add(entry.Name);

        }
      }

      foreach (string virtDir in nameList)
      {
        string phys = " ";
        physicalPathList.Add(phys);
      }

    }
    catch (Exception ex)
    {
      // Errors are only logged; the lists collected so far are still returned, possibly empty.
      SyraRa.OutputLog.PROCESS_EXCEPTION(string.Format("Could not get virtual directories for {0}, {1}", serverName, siteId), ex, false);
    }

    return [nameList, physicalPathList];
  }


}

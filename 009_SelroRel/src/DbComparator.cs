/*
 * Exchanges a database file with a web API. CheckWebAccessibility probes the API's Info endpoint
 * and caches the API base URL and the server database name in static properties.
 * GetPublishedDbInfo then fetches that database's name, virtual directory and last save time, and
 * UploadDatabase and DownloadDatabase move the file itself. The static properties are shared by
 * all instances, so DownloadDatabase depends on ServerDbName having been set by one of the info
 * calls first. Downloads go to a DB subfolder of a work directory: a file already there is first
 * renamed to a COPY backup, and older COPY backups are purged.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Xml.Serialization;

using System.Net;
using System.Net.Http;
using BRIVANIX;
using System.Net.Http.Headers;
using System.Text.Json;

namespace SelroRel
{
  public class DbComparator
  {
    /// <summary>
    /// Required suffix of the server's database file name; GetPublishedDbInfo rejects any other
    /// ending.
    /// </summary>
    public const string DB_FILENAME_EXT = ".db";
    /// <summary>
    /// Lower-case extensions that mark a file in the DB folder as a backup candidate for
    /// deleteOldBackupFiles.
    /// </summary>
    public static readonly string[] DB_FILENAME_EXTENSIONS = new string[] { ".sqlite3", ".sqlite", ".db" };
    /// <summary>
    /// The four static properties are shared by all instances: CheckWebAccessibility and
    /// GetPublishedDbInfo fill them, and GetDefaultDbDirectoryUrl and DownloadDatabase read them.
    /// WebAppUrl stays empty until an Info probe succeeds and then ends with '/'.
    /// </summary>
    public static string WebAppUrl { get; private set; } = "";
    public static string ServerDbVirtualDir { get; private set; } = "";
    public static string ServerDbName { get; private set; } = "";
    public static string ServerDbDate { get; private set; } = "";

    /// <summary>
    /// Tag written into backup names by getReplacementName and searched for by
    /// deleteOldBackupFiles, so both steps must see the same value.
    /// </summary>
    private const string COPY_PREFIX = "COPY";

    private SoaScapeAuth m_auth;
    private CredentialCache m_credentialCache;

    public static void SetPublishedDbUrl(string publishedDbUrl)
    {
    }

    public DbComparator()
    {
    }

    public static string GetDefaultDbDirectoryUrl(string applAddress)
    {
      Uri uri = new Uri(applAddress);
      string left = uri.GetLeftPart(UriPartial.Authority);
      if (left.Last() != '/')
        left += "/";
      return left + (ServerDbVirtualDir.Last() == '/' ? ServerDbVirtualDir : ServerDbVirtualDir + "/");
    }

    /// <summary>
    /// Requests 'Info' with a 20-second timeout. On HTTP 200 with a JSON body whose Status is true,
    /// it records the base URL, the server database name and the virtual directory. Any other
    /// outcome is logged and returns false.
    /// </summary>
    public bool CheckWebAccessibility(string urlWebApi, SoaScapeAuth auth)
    {
      HttpClient client = null;

      string baseApiUrl = urlWebApi.Last() == '/' ? urlWebApi : urlWebApi + '/';
      string urlRequest = baseApiUrl + "Info";

      try
      {
        client = NetUtil.GetHttpClient(urlRequest, auth, true, "*/*");
        client.Timeout = TimeSpan.FromSeconds(20);
        AsyncStatus status = new AsyncStatus();
        if (NetUtil.SendRequest(urlRequest, client, HttpMethod.Get,
                                status, "") && status.StatusCode == HttpStatusCode.OK)
        {
          // Case-insensitive matching lets the JSON property names differ in case from the
          // ServerSideInfo members.
          JsonSerializerOptions options = new JsonSerializerOptions 
          { 
            PropertyNameCaseInsensitive = true 
          };

          ServerSideInfo? info = JsonSerializer.Deserialize<ServerSideInfo>(status.Response, options);
          if (info != null && info.Status)
          {
            WebAppUrl = baseApiUrl;
            // Throws KeyNotFoundException if the portal config lacks DbFileName; the catch below
            // turns that into a false result.
            ServerDbName = info.Config["DbFileName"];
            // The virtual directory is optional and falls back to an empty string.
            ServerDbVirtualDir = info.Config.TryGetValue("dbVirtualDir", out string virtualDir) ? virtualDir : "";
            return true;
          }
        }
        OutputLog.LOG_NET_STATUS_NOTIFY("Address: " + urlRequest + " not accessibile >> ", status);
        return false;
      }
      catch (Exception ex)
      {
        var wex = ex as WebException;
        // A timeout surfacing as WebException gets a short notice; every other exception is logged
        // with its details.
        if( wex != null && wex.Status == WebExceptionStatus.Timeout )
        {
          OutputLog.LOG_NOTIFY("Accessing SoaScapeWeb timed-out");
        }
        else
        {
          OutputLog.PROCESS_EXCEPTION_NOTIFY("Checking accessibility of: " + urlRequest, ex);
        }
        return false;
      }
    }

    /// <summary>
    /// Fills ServerDbName, ServerDbVirtualDir and ServerDbDate from the DB-info response and
    /// succeeds only if the name ends with '.db'. The Info probe runs only while WebAppUrl is still
    /// empty, so once a probe has succeeded, later calls go straight to getDbInfo.
    /// </summary>
    public bool GetPublishedDbInfo(string urlWebApi, SoaScapeAuth auth, bool priviledged = false, bool mute = false)
    {
      if (string.IsNullOrWhiteSpace(urlWebApi))
      {
        OutputLog.LOG_NOTIFY("Address is empty");
        return false;
      }

      if (string.IsNullOrWhiteSpace(WebAppUrl) && !CheckWebAccessibility(urlWebApi, auth))
      {
        return false;
      }

      string text;
      if (!getDbInfo(urlWebApi, auth, priviledged, out text))
      {
        return false;
      }

      JsonSerializerOptions options = new JsonSerializerOptions
      {
        PropertyNameCaseInsensitive = true
      };

      // Values from this response replace those stored by the Info probe and add the last save
      // time.
      ServerSideInfo info = JsonSerializer.Deserialize<ServerSideInfo>(text, options);

      ServerDbName = info.Config["DbFileName"];
      ServerDbVirtualDir = info.Config.TryGetValue("dbVirtualDir", out string virtualDir) ? virtualDir : "";
      ServerDbDate = info.DbHousekeeping.LastSaveTimeDate;
      // EndsWith is case-sensitive, so a name such as 'soa.DB' is rejected.
      if (!ServerDbName.EndsWith(DB_FILENAME_EXT))
      {
        OutputLog.LOG_NOTIFY("Database filename in the web.config of SoaScapeWeb not ending with \".db\": " + ServerDbName);
        return false;
      }

      return true;
    }

    /// <summary>
    /// GETs 'info?idx=1' under the slash-terminated address with Accept text/plain and returns the
    /// raw body in text. An empty body counts as failure but is logged only when the request itself
    /// failed. On an exception, text receives the logged message and the result is false. The
    /// client is disposed whenever one was created.
    /// </summary>
    private bool getDbInfo(string address, SoaScapeAuth auth, bool priviledged, out string text)
    {
      text = "";

      string baseApiUrl = address.Last() == '/' ? address : address + '/';
      string serviceAddress = "info?idx=1";

      HttpClient client = null;
      try
      {
        client = NetUtil.GetHttpClient(baseApiUrl, auth, true, "text/plain");
        AsyncStatus status = new AsyncStatus();
        bool ok = NetUtil.Get(baseApiUrl + serviceAddress, client, status);
        string response = status.Response;
        if (!ok || string.IsNullOrWhiteSpace(response))
        {
          if (!ok)
            OutputLog.LOG_NET_STATUS("FAILED getting DB info from " + baseApiUrl + serviceAddress, status);
          return false;
        }

        text = response;

        return true; ;
      }
      catch (Exception ex)
      {
        text = OutputLog.PROCESS_EXCEPTION_NOTIFY("Accessing " + baseApiUrl + serviceAddress, ex);
        return false;
      }
      finally
      {
        if (client != null)
          client.Dispose();
      }
    }

    /// <summary>
    /// Sends the file to 'control/Manage' under soaScapeWebUrl through NetUtil.UploadFileAPI,
    /// together with the Base64 marker; a failure or exception is logged and returns false.
    /// </summary>
    public bool UploadDatabase(string sourceFilePath, string soaScapeWebUrl, bool checkExisting, SoaScapeAuth auth)
    {
      try
      {
        // The upload marker is "#dbPublish" in Base64: the web API then replaces its database.
        string uploadMarker = Convert.ToBase64String(Encoding.UTF8.GetBytes("#dbPublish"));
        AsyncStatus status = new AsyncStatus();
        // Path.Combine adds no separator when soaScapeWebUrl already ends with '/', as WebAppUrl
        // does; the same holds for the download URL below.
        if (!NetUtil.UploadFileAPI(Path.Combine(soaScapeWebUrl, "control/Manage"), sourceFilePath, auth,  status, uploadMarker))
        {
          OutputLog.LOG_NET_STATUS("Database publishing failed. ", status);
          return false;
        }
        OutputLog.LOG_TIME("Database is published.", OutputLog.LOG_TYPE.ERROR);

      }
      catch (Exception ex)
      {
        OutputLog.PROCESS_EXCEPTION("Database publishing exception error.", ex);
        return false;
      }
      return true;
    }

    /// <summary>
    /// Downloads the server database into the work directory's DB folder as ServerDbName and
    /// returns that target path in newDbPath even when the download fails. An existing file of that
    /// name is first renamed to a free COPY name so it survives as a backup; surplus old backups
    /// are then purged, and the purge result is ignored.
    /// </summary>
    public bool DownloadDatabase(string soaScapeWebUrl, string workDirPath, out string newDbPath, SoaScapeAuth auth)
    {
      var dbPath = GetWorkdirDbPath(workDirPath);
      newDbPath = dbPath + ServerDbName;
      if (File.Exists(newDbPath))
      {
        var newName = getReplacementName(dbPath, ServerDbName, COPY_PREFIX);
        File.Move(dbPath + ServerDbName, dbPath + newName);
      }

      deleteOldBackupFiles(workDirPath);

      var status = new AsyncStatus();
      var found = NetUtil.DownloadFile(Path.Combine(soaScapeWebUrl, "info?idx=10"), newDbPath, auth, status, false);
      if( ! found)
      {
        OutputLog.LOG_NET_STATUS("FAILED downloading database from" + newDbPath, status);
      }

      if (found && SoaBrowser.IsLoaded())
      {
        makeMiniSoaBrowser();
      }
      return found;
    }

    private void makeMiniSoaBrowser()
    {
    }

    /// <summary>
    /// Finds a COPY name not yet taken in dirPath by counting up a suffix. For 'soa.db' with prefix
    /// 'COPY' it tries 'soa_COPY.db', then 'soa_COPY_1.db', 'soa_COPY_2.db', and so on. dirPath
    /// must end with a separator, since it is joined to the candidate by plain concatenation.
    /// </summary>
    private string getReplacementName(string dirPath, string fileName, string addonPrefix)
    {
      var dirInfo = new DirectoryInfo(dirPath);
      var name = Path.GetFileNameWithoutExtension(fileName);
      var ext = Path.GetExtension(fileName);
      var idx = 0;
      var newFileName = replacementName(name, ext, addonPrefix, idx);
      while (File.Exists(dirPath + newFileName))
        newFileName = replacementName(name, ext, addonPrefix, idx += 1);
      return newFileName;
    }

    private string replacementName(string name, string ext, string addonPrefix, int idx)
    {
      var fileDate = addonPrefix + '_' + DateTime.Now.ToString("yyyy-MM-dd");
      return idx == 0 ?
        name + '_' + addonPrefix + ext :
        name + '_' + addonPrefix + '_' + idx.ToString() + ext;
    }

    /// <summary>
    /// Tells whether the file's folder is the work directory's DB folder by comparing full paths
    /// case-insensitively after trimming trailing backslashes. An empty workdirPath yields an empty
    /// string from GetWorkdirDbPath, which Path.GetFullPath rejects with an exception.
    /// </summary>
    public static bool IsUsingDbDirectory(string currentDbPath, string workdirPath)
    {
      var currentDbDir = Path.GetDirectoryName(currentDbPath);
      var workDbDir = GetWorkdirDbPath(workdirPath);
      return String.Compare(Path.GetFullPath(currentDbDir).TrimEnd('\\'),
                  Path.GetFullPath(workDbDir).TrimEnd('\\'),
                  StringComparison.InvariantCultureIgnoreCase) == 0;
    }

    /// <summary>
    /// Returns the DB subfolder with a trailing backslash: C:\work and C:\work\ both give
    /// C:\work\DB\. Null or empty input gives an empty string.
    /// </summary>
    public static string GetWorkdirDbPath(string workDirPath)
    {
      if (string.IsNullOrEmpty(workDirPath))
        return "";
      if (workDirPath.Last() != '\\')
        return workDirPath + @"\DB\";
      return workDirPath + @"DB\";
    }

    /// <summary>
    /// Deletes COPY backups in the DB folder, oldest creation time first, while more than three
    /// remain, and only those created more than 15 days ago. With five backups whose oldest three
    /// are 20 days old, the first two are deleted and the loop stops at three. Any exception, such
    /// as a missing folder, is logged and returns false.
    /// </summary>
    private bool deleteOldBackupFiles(string workDirPath)
    {
      var dirpath = GetWorkdirDbPath(workDirPath);
      try
      {
        DirectoryInfo dirInfo = new DirectoryInfo(dirpath);
        // Extensions are compared in lower case, but the COPY match on the name is case-sensitive.
        var fileInfos = (from fi in dirInfo.GetFiles("*.*", SearchOption.TopDirectoryOnly)
                         where DB_FILENAME_EXTENSIONS.Contains(fi.Extension.ToLowerInvariant()) &&
                                fi.Name.Contains(COPY_PREFIX)
                         orderby fi.CreationTime
                         select fi).ToArray();

        var fileCounter = fileInfos.Count();
        var count = fileCounter;
        int fileIdx = 0;

        DateTime oldDate = DateTime.Now - TimeSpan.FromDays(15);
        // fileCounter tracks the remaining backups and halts deletion at three, while fileIdx
        // walks the sorted array; a recent file is skipped without ending the loop.
        while (fileCounter > 3 && fileIdx < count)
        {
          if (fileInfos[fileIdx].CreationTime < oldDate)
          {
            fileInfos[fileIdx].Delete();
            OutputLog.LOG("Database backup file " + fileInfos[fileIdx].FullName + " created " +
                          fileInfos[fileIdx].CreationTime.ToString() + " has been deleted.", OutputLog.LOG_TYPE.ERROR);
            fileCounter -= 1;
          }
          fileIdx += 1;
        }
      }
      catch (Exception ex)
      {
        OutputLog.PROCESS_EXCEPTION_NOTIFY("Error purging directory " + dirpath, ex);
        return false;
      }
      return true;
    }
  }
}

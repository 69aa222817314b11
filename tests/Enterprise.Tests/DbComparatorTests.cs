using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SelroRel;
using SyraRa;
using Xunit;

/// <summary>
/// The web API (008) started as a child process on 127.0.0.1 with Basic authentication, serving
/// a database saved by SelroRel (the sample model) from a temp folder.
/// </summary>
public class WebApiServer : IDisposable
{
    public string Root { get; }
    public string DbDir { get; }
    public string DbFile { get; }
    /// <summary>The API base address, as DbComparator takes it.</summary>
    public string ApiUrl { get; }
    /// <summary>The save date of the database the server started with.</summary>
    public string DbDate { get; }
    private readonly Process m_server;
    private readonly StringBuilder m_output = new StringBuilder();

    public WebApiServer()
    {
        Root = Path.Combine(Path.GetTempPath(), "dbcomp-" + Path.GetRandomFileName());
        DbDir = Directory.CreateDirectory(Path.Combine(Root, "db")).FullName;
        DbFile = Path.Combine(DbDir, "soascape.db");
        string saved = SavedSampleDb.Load();
        DbDate = Housekeeping.LastSaveTimeDate;
        File.Copy(SavedSampleDb.DbFile(saved), DbFile);

        int port = FreePort();
        ApiUrl = "http://127.0.0.1:" + port + "/api/";
        // 008's build output, in the configuration of this test assembly (bin/<Configuration>/net48)
        string configuration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\')).Parent.Name;
        string project = Path.Combine(RepoRoot, "008_PritaTia");
        string dll = Path.Combine(project, "bin", configuration, "net10.0", "PritaTia.dll");
        Assert.True(File.Exists(dll), "008 not built: " + dll);
        var start = new ProcessStartInfo("dotnet",
            "\"" + dll + "\" --urls http://127.0.0.1:" + port + " \"--SoaScape:DbDir=" + DbDir + "\" --SoaScape:DbFileName=soascape.db")
        {
            // appsettings.json and users.json are read from the content root, the working directory
            WorkingDirectory = project,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        m_server = Process.Start(start);
        m_server.OutputDataReceived += (s, e) => { lock (m_output) m_output.AppendLine(e.Data); };
        m_server.ErrorDataReceived += (s, e) => { lock (m_output) m_output.AppendLine(e.Data); };
        m_server.BeginOutputReadLine();
        m_server.BeginErrorReadLine();
        waitListening(port);
    }

    public SoaScapeAuth Basic(string user)
    {
        var auth = new SoaScapeAuth(user) { AuthenticationType = SoaScapeAuth.AuthCode.Basic, UserId = user };
        Assert.True(auth.SetPassword("any"));
        return auth;
    }

    public string Output { get { lock (m_output) return m_output.ToString(); } }

    private void waitListening(int port)
    {
        DateTime until = DateTime.Now.AddSeconds(60);
        while (DateTime.Now < until)
        {
            if (m_server.HasExited)
                throw new InvalidOperationException("008 exited: " + Output);
            try
            {
                using (var client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, port);
                    return;
                }
            }
            catch (SocketException)
            {
                Thread.Sleep(200);
            }
        }
        throw new TimeoutException("008 not listening on " + port + ": " + Output);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static string RepoRoot
    {
        get
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Enterprise.sln"))) dir = dir.Parent;
            return dir.FullName;
        }
    }

    public void Dispose()
    {
        if (!m_server.HasExited)
        {
            m_server.Kill();
            m_server.WaitForExit(10000);
        }
        m_server.Dispose();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>
/// DbComparator against 008: reachability, the published database's info and its download.
/// </summary>
public class DbComparatorTests : IClassFixture<WebApiServer>
{
    private readonly WebApiServer m_server;

    public DbComparatorTests(WebApiServer server)
    {
        m_server = server;
    }

    [Fact]
    public void CheckWebAccessibility_KnownUserReachesTheApi_UnknownUserIsRefused()
    {
        var comparator = new DbComparator();
        Assert.True(comparator.CheckWebAccessibility(m_server.ApiUrl.TrimEnd('/'), m_server.Basic("reader")), m_server.Output);
        Assert.Equal(m_server.ApiUrl, DbComparator.WebAppUrl);
        Assert.Equal("soascape.db", DbComparator.ServerDbName);

        Assert.False(comparator.CheckWebAccessibility(m_server.ApiUrl, m_server.Basic("nobody")));
        // refused by the server, not unreachable
        var request = (HttpWebRequest)WebRequest.Create(m_server.ApiUrl + "Info");
        request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("nobody:any"));
        var refused = Assert.Throws<WebException>(() => request.GetResponse());
        Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)refused.Response).StatusCode);
    }

    [Fact]
    public void GetPublishedDbInfo_ReadsTheServedDatabasesNameAndSaveDate()
    {
        Assert.True(new DbComparator().GetPublishedDbInfo(m_server.ApiUrl, m_server.Basic("reader")), m_server.Output);
        Assert.Equal("soascape.db", DbComparator.ServerDbName);
        Assert.False(string.IsNullOrEmpty(m_server.DbDate));
        Assert.Equal(m_server.DbDate, DbComparator.ServerDbDate);
    }

    [Fact]
    public void DownloadDatabase_SavesThePublishedDatabaseInTheWorkFolder()
    {
        string work = Path.Combine(m_server.Root, "work");
        string dbDir = Directory.CreateDirectory(Path.Combine(work, "DB")).FullName;
        // a database already there is kept as a copy
        File.WriteAllText(Path.Combine(dbDir, "soascape.db"), "previous");
        var comparator = new DbComparator();
        var reader = m_server.Basic("reader");
        Assert.True(comparator.GetPublishedDbInfo(m_server.ApiUrl, reader), m_server.Output);

        Assert.True(comparator.DownloadDatabase(m_server.ApiUrl, work, out string newDbPath, reader));
        Assert.Equal(File.ReadAllBytes(m_server.DbFile), File.ReadAllBytes(Path.Combine(dbDir, "soascape.db")));
        Assert.Equal(File.ReadAllBytes(m_server.DbFile), File.ReadAllBytes(newDbPath));
        Assert.Equal("previous", File.ReadAllText(Path.Combine(dbDir, "soascape_COPY.db")));
    }
}

/// <summary>
/// DbComparator publishing a database on 008 (its own server: the upload replaces the database).
/// </summary>
public class DbComparatorUploadTests : IClassFixture<WebApiServer>
{
    private readonly WebApiServer m_server;

    public DbComparatorUploadTests(WebApiServer server)
    {
        m_server = server;
    }

    [Fact]
    public void UploadDatabase_PublishesTheDatabase_NextInfoShowsIt()
    {
        // the save date has one-second steps: the next database must show another one
        while (DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss") == m_server.DbDate) Thread.Sleep(100);
        string next = SavedSampleDb.DbFile(SavedSampleDb.Load(m => SoaBrowser.AddApplication(m.Bu, "Ledger")));
        string nextDate = Housekeeping.LastSaveTimeDate;
        Assert.NotEqual(m_server.DbDate, nextDate);
        byte[] nextDb = File.ReadAllBytes(next);

        var comparator = new DbComparator();
        var editor = m_server.Basic("editor");
        Assert.True(comparator.UploadDatabase(next, m_server.ApiUrl, false, editor), m_server.Output);
        Assert.Equal(nextDb, File.ReadAllBytes(m_server.DbFile));
        Assert.False(Directory.Exists(Path.Combine(m_server.DbDir, "uploads")));

        Assert.True(comparator.GetPublishedDbInfo(m_server.ApiUrl, editor), m_server.Output);
        Assert.Equal(nextDate, DbComparator.ServerDbDate);
    }
}

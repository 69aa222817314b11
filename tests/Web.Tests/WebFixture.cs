using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using SelroRel;
using Xunit;

// SelroRel's model, AppSettings.Current and SoaScapeUsers.Current are static: one server at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Web.Tests;

/// <summary>
/// One temp folder per test class: db/ with a database saved by SelroRel's example, registry/data/
/// with gateway folders, reports/, and a server (008, users from its users.json) pointed at them.
/// </summary>
public class WebFixture : IDisposable
{
	public static readonly string[] Gateways = ["gw1", "gw2"];
	public string Root { get; }
	public string DbDir { get; }
	public string DbFile { get; }
	public string RegistryRoot { get; }
	public string ReportsDir { get; }
	public string Translations { get; }
	/// <summary>The keys that point Factory's server at the folders above.</summary>
	public Dictionary<string, string> Settings { get; }
	public WebApplicationFactory<Program> Factory { get; }
	private readonly List<IDisposable> m_factories = [];

	public WebFixture()
	{
		Root = Directory.CreateTempSubdirectory("webtests-").FullName;
		DbDir = Directory.CreateDirectory(Path.Combine(Root, "db")).FullName;
		DbFile = Path.Combine(DbDir, "soascape.db");
		RegistryRoot = Directory.CreateDirectory(Path.Combine(Root, "registry")).FullName;
		ReportsDir = Directory.CreateDirectory(Path.Combine(Root, "reports")).FullName;
		Translations = Path.Combine(Root, "translations.json");
		File.WriteAllText(Translations, "{ \"Application\": \"Anwendung\" }");
		MakeDatabase(DbFile);
		foreach (string gw in Gateways)
		{
			string api = Directory.CreateDirectory(Path.Combine(RegistryRoot, "data", gw, "web", gw + "-api")).FullName;
			File.WriteAllText(Path.Combine(api, "openapi.json"), "{ \"gateway\": \"" + gw + "\" }");
		}
		Directory.CreateDirectory(Path.Combine(RegistryRoot, "data", "unlisted"));
		Settings = new()
		{
			["SoaScape:DbDir"] = DbDir,
			["SoaScape:DbFileName"] = "soascape.db",
			["SoaScape:RegistryRoot"] = RegistryRoot,
			["SoaScape:ReportsDir"] = ReportsDir,
			["SoaScape:ReportsSubfolders"] = "reports",
			["SoaScape:Translations"] = Translations,
		};
		Factory = Server(Settings);
	}

	/// <summary>008 with its appsettings.json and users.json, the given keys overridden.</summary>
	public WebApplicationFactory<Program> Server(Dictionary<string, string> settings)
	{
		var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
		{
			foreach (var kv in settings) b.UseSetting(kv.Key, kv.Value);
		});
		m_factories.Add(factory);
		return factory;
	}

	/// <summary>008 started from a content root holding only the given appsettings.json and 008's users.json.</summary>
	public WebApplicationFactory<Program> ServerFromContentRoot(string appsettingsJson)
	{
		string contentRoot = Directory.CreateDirectory(Path.Combine(Root, "content-" + m_factories.Count)).FullName;
		File.WriteAllText(Path.Combine(contentRoot, "appsettings.json"), appsettingsJson);
		File.Copy(Path.Combine(RepoRoot, "008_PritaTia", "users.json"), Path.Combine(contentRoot, "users.json"));
		var factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseContentRoot(contentRoot));
		m_factories.Add(factory);
		return factory;
	}

	public HttpClient Client(string? user) => Client(Factory, user);

	public static HttpClient Client(WebApplicationFactory<Program> factory, string? user)
	{
		var client = factory.CreateClient();
		if (user != null)
			client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", B64(user + ":any"));
		return client;
	}

	public static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

	/// <summary>The commBase64 of GET api/control/Manage; the command travels as its number.</summary>
	public static string Command(ApiCommandManage command, params string[]? gateways)
	{
		var comm = new NetCommandManage { Command = command };
		if (gateways != null) comm.Lists["gateways"] = gateways.ToList();
		return B64(JsonSerializer.Serialize(comm));
	}

	public static async Task<JsonNode> Json(HttpResponseMessage response) =>
		JsonNode.Parse(await response.Content.ReadAsStringAsync())!;

	public static List<string> Strings(JsonNode? array) => array!.AsArray().Select(n => n!.GetValue<string>()).ToList();

	public static string RepoRoot
	{
		get
		{
			var dir = new DirectoryInfo(AppContext.BaseDirectory);
			while (!File.Exists(Path.Combine(dir.FullName, "Enterprise.sln"))) dir = dir.Parent!;
			return dir.FullName;
		}
	}

	/// <summary>
	/// Runs SelroRel's example under Mono (saving needs it: Housekeeping asks WindowsIdentity), built
	/// in the configuration of this test assembly (bin/&lt;Configuration&gt;/net10.0).
	/// </summary>
	public static void MakeDatabase(string dbFile)
	{
		string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
		string exe = Path.Combine(RepoRoot, "examples", "SelroRelExample", "bin", configuration, "net48", "SelroRelExample.exe");
		var start = new ProcessStartInfo("mono") { RedirectStandardOutput = true, RedirectStandardError = true };
		start.ArgumentList.Add(exe);
		start.ArgumentList.Add(dbFile);
		start.Environment["MONO_IOMAP"] = "all";
		using var process = Process.Start(start)!;
		var error = process.StandardError.ReadToEndAsync();
		string output = process.StandardOutput.ReadToEnd();
		process.WaitForExit();
		if (process.ExitCode != 0 || !File.Exists(dbFile))
			throw new InvalidOperationException("SelroRelExample failed: " + output + error.Result);
	}

	public void Dispose()
	{
		foreach (var factory in m_factories) factory.Dispose();
		try { Directory.Delete(Root, true); } catch (IOException) { }
	}
}

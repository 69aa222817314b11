using System.IO.Compression;
using System.Net;
using System.Text.Json.Nodes;
using PritaTia;
using SelroRel;
using Xunit;
using static Web.Tests.WebFixture;

namespace Web.Tests;

/// <summary>The registry, the DCAT catalogue, reports, Manage commands.</summary>
public class RegistryTests(WebFixture fx) : IClassFixture<WebFixture>
{
	private string Zip(string gw) => Path.Combine(fx.RegistryRoot, "data", gw + ".zip");

	[Fact]
	public async Task Registry_GivesTheGatewayZip()
	{
		File.Delete(Zip("gw2"));
		ZipFile.CreateFromDirectory(Path.Combine(fx.RegistryRoot, "data", "gw2", "web"), Zip("gw2"));
		var response = await fx.Client("editor").GetAsync("api/control/Registry?gatewayDirName=gw2");
		Assert.Equal(HttpStatusCode.OK, response.StatusCode);
		Assert.Equal("gw2.zip", response.Content.Headers.ContentDisposition!.FileName);
		byte[] zip = await response.Content.ReadAsByteArrayAsync();
		Assert.Equal(File.ReadAllBytes(Zip("gw2")), zip);
		using var archive = new ZipArchive(new MemoryStream(zip));
		using var entry = new StreamReader(archive.GetEntry("gw2-api/openapi.json")!.Open());
		Assert.Contains("\"gw2\"", entry.ReadToEnd());

		var missing = await fx.Client("editor").GetAsync("api/control/Registry?gatewayDirName=nogw");
		Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
		Assert.Equal("File does not exist", await missing.Content.ReadAsStringAsync());
	}

	[Fact]
	public async Task RegistryCatalog_GivesTheDcatJson()
	{
		var admin = fx.Client("admin");
		Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("api/control/CreateReports", null)).StatusCode);
		var response = await admin.GetAsync("api/control/RegistryCatalog?domainName=PROD");
		Assert.Equal(HttpStatusCode.OK, response.StatusCode);
		string body = await response.Content.ReadAsStringAsync();
		Assert.Equal(File.ReadAllText(Path.Combine(fx.ReportsDir, "DCAT_API", "PROD", "api_registry.json")), body);
		var apis = JsonNode.Parse(body)!.AsArray();
		Assert.Equal(["Customer", "Invoice", "Posting"], apis.Select(a => (string)a!["Name"]!).Order());
		Assert.All(apis, a => Assert.Equal("1", (string?)a!["Version"]));

		Assert.Equal(HttpStatusCode.BadRequest, (await admin.GetAsync("api/control/RegistryCatalog?domainName=TEST")).StatusCode);
	}

	[Fact]
	public async Task CreateReports_Tabular_Graphics_Dcat()
	{
		var editor = fx.Client("editor");
		var tabular = await Json(await editor.GetAsync("api/control/CreateReports?idx=1"));
		Assert.True((bool)tabular["status"]!, tabular.ToJsonString());
		Assert.Contains("Reporting Type: Tabular reports", Strings(tabular["response"]));
		Assert.Contains(Strings(tabular["response"]), r => r.StartsWith("Tabular report files written: ") && !r.EndsWith(": 0"));
		string[] outline = File.ReadAllLines(Path.Combine(fx.ReportsDir, "reports", "_outline", "Applications.csv"));
		Assert.Equal("Business Unit,Anwendung,Description", outline[0]);
		Assert.Contains(outline, l => l.Contains(",Billing,"));
		Assert.Contains("Invoice", File.ReadAllText(Path.Combine(fx.ReportsDir, "reports", "PROD", "Services.csv")));

		var graphics = await Json(await editor.PostAsync("api/control/CreateReports?idx=2", null));
		Assert.True((bool)graphics["status"]!, graphics.ToJsonString());
		Assert.Contains("Reporting Type: Graphics", Strings(graphics["response"]));
		string tree = File.ReadAllText(Path.Combine(fx.ReportsDir, "dependencies", "_outline", "SoaEntitiesHierarchy.JSON"));
		Assert.Contains("Billing", tree);
		Assert.Contains("Shop", File.ReadAllText(Path.Combine(fx.ReportsDir, "dependencies", "PROD", "SoaEntitiesHierarchy.JSON")));

		string dcatFile = Path.Combine(fx.ReportsDir, "DCAT_API", "PROD", "api_registry.json");
		if (File.Exists(dcatFile)) File.Delete(dcatFile);
		var dcat = await Json(await editor.GetAsync("api/control/CreateReports?idx=7"));
		Assert.True((bool)dcat["status"]!, dcat.ToJsonString());
		Assert.Contains("Reporting Type: DCAT", Strings(dcat["response"]));
		Assert.Contains("\"Invoice\"", File.ReadAllText(dcatFile));
	}

	[Fact]
	public async Task Manage_Password_GatewayZips_RegistryState()
	{
		var admin = fx.Client("admin");
		var password = await admin.GetAsync("api/control/Manage?commBase64=" + Command(ApiCommandManage.GetZipPassword));
		Assert.Equal(HttpStatusCode.OK, password.StatusCode);
		string encrypted = await password.Content.ReadAsStringAsync();
		Assert.NotEqual(WebMain.RegistryPassword, encrypted);
		Assert.Equal(WebMain.RegistryPassword, new SoaScapeSec.Security().DecryptString(encrypted, out bool ok));
		Assert.True(ok);

		var pack = await Json(await admin.GetAsync("api/control/Manage?commBase64=" + Command(ApiCommandManage.CompressRegistry, Gateways)));
		Assert.True((bool)pack["status"]!, pack.ToJsonString());
		foreach (string gw in Gateways)
		{
			using var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(Zip(gw)) { Password = WebMain.RegistryPassword };
			var entry = zip.GetEntry(gw + "-api/openapi.json");
			Assert.True(entry.IsCrypted);
			using var reader = new StreamReader(zip.GetInputStream(entry));
			Assert.Equal("{ \"gateway\": \"" + gw + "\" }", reader.ReadToEnd());
		}

		var state = await Json(await admin.GetAsync("api/control/Manage?commBase64=" + Command(ApiCommandManage.GetRegistryState, "gw1")));
		Assert.Equal(fx.RegistryRoot + Path.DirectorySeparatorChar, (string?)state["registryRoot"]);
		Assert.Equal(["gw1", "gw2", "unlisted"], Strings(state["presentDataDirectories"]).Order());
		Assert.Equal(["gw1"], Strings(state["requestedDataDirectories"]));
		Assert.Equal(["gw1"], state["latestServiceUpdate"]!.AsObject().Select(kv => kv.Key));
		var zipTime = (DateTime)state["zipFilesUpdate"]!["gw1"]!;
		Assert.Equal(File.GetLastWriteTime(Zip("gw1")), zipTime);
		Assert.True(zipTime >= (DateTime)state["latestServiceUpdate"]!["gw1"]!);
	}
}

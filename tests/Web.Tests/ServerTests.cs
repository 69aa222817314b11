using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Xunit;
using static Web.Tests.WebFixture;

namespace Web.Tests;

/// <summary>Server info, files, roles, the weather forecast.</summary>
public class ServerTests(WebFixture fx) : IClassFixture<WebFixture>
{
	[Fact]
	public async Task Info_GivesServerAndDatabaseInfo_Idx10TheDatabase()
	{
		var admin = fx.Client("admin");
		var info = await Json(await admin.GetAsync("api/Info"));
		Assert.True((bool)info["status"]!, info.ToJsonString());
		Assert.Empty(info["serverErrors"]!.AsArray());
		Assert.Equal("admin", (string?)info["user"]!["name"]);
		Assert.Equal(["Admin"], Strings(info["user"]!["roles"]));
		Assert.Equal(fx.DbDir, (string?)info["config"]!["DbDir"]);
		Assert.Equal(fx.RegistryRoot, (string?)info["config"]!["RegistryRoot"]);
		Assert.Equal(fx.DbFile, (string?)info["databasePath"]);
		var hk = info["dbHousekeeping"]!;
		Assert.Matches(@"^\d\d-\d\d-\d{4} \d\d:\d\d:\d\d$", (string?)hk["lastSaveTimeDate"]);
		Assert.Equal(Environment.UserName, (string?)hk["user"]);
		Assert.Equal(Environment.MachineName, (string?)hk["machine"], ignoreCase: true);

		// user and machine of the last save only for Admin and Editor
		var reader = await Json(await fx.Client("reader").GetAsync("api/Info"));
		Assert.Equal("reader", (string?)reader["user"]!["name"]);
		Assert.Equal((string?)hk["lastSaveTimeDate"], (string?)reader["dbHousekeeping"]!["lastSaveTimeDate"]);
		Assert.Equal("", (string?)reader["dbHousekeeping"]!["user"]);

		var download = await admin.GetAsync("api/Info?idx=10");
		Assert.Equal(HttpStatusCode.OK, download.StatusCode);
		Assert.Equal("application/octet-stream", download.Content.Headers.ContentType!.MediaType);
		Assert.Equal("soascape.db", download.Content.Headers.ContentDisposition!.FileName);
		byte[] db = await download.Content.ReadAsByteArrayAsync();
		Assert.Equal(File.ReadAllBytes(fx.DbFile), db);
		Assert.StartsWith("SQLite format 3", Encoding.ASCII.GetString(db, 0, 15));
	}

	[Fact]
	public async Task File_UploadDownload_DirectoryLists()
	{
		var editor = fx.Client("editor");
		string dir = Directory.CreateDirectory(Path.Combine(fx.RegistryRoot, "files")).FullName;
		string path = Path.Combine(dir, "note.txt");
		byte[] content = Encoding.UTF8.GetBytes("registry note\n");

		using var form = new MultipartFormDataContent();
		var part = new ByteArrayContent(content);
		part.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
		form.Add(part, "formFile", "note.txt");
		var up = await editor.PostAsync("api/control/File?pathBase64=" + Uri.EscapeDataString(B64(path)), form);
		Assert.Equal(HttpStatusCode.OK, up.StatusCode);
		Assert.Equal(path, (string?)(await Json(up))["path"]);
		Assert.Equal(content, File.ReadAllBytes(path));

		var down = await editor.GetAsync("api/control/File?pathBase64=" + Uri.EscapeDataString(B64(path)));
		Assert.Equal(HttpStatusCode.OK, down.StatusCode);
		Assert.Equal(content, await down.Content.ReadAsByteArrayAsync());

		File.SetLastWriteTime(path, new DateTime(2025, 6, 30, 15, 4, 5));
		var listing = await Json(await editor.GetAsync("api/control/Directory?pathBase64=" + Uri.EscapeDataString(B64(dir))));
		var entry = listing["note.txt"]!;
		Assert.Equal(content.Length.ToString(), (string?)entry["Length"]);
		Assert.Equal("2025-06-30 15:04:05", (string?)entry["LastWriteTime"]);

		// paths outside the registry root are refused
		string outside = Path.Combine(dir, "..", "..", "note.txt");
		Assert.Equal(HttpStatusCode.BadRequest, (await editor.PostAsync("api/control/File?pathBase64=" + Uri.EscapeDataString(B64(outside)), form)).StatusCode);
		Assert.False(File.Exists(Path.Combine(fx.Root, "note.txt")));
		Assert.Equal(HttpStatusCode.BadRequest, (await editor.GetAsync("api/control/File?pathBase64=" + Uri.EscapeDataString(B64(fx.DbFile)))).StatusCode);
		Assert.Equal(HttpStatusCode.BadRequest, (await editor.GetAsync("api/control/Directory?pathBase64=" + Uri.EscapeDataString(B64(fx.DbDir)))).StatusCode);
	}

	[Fact]
	public async Task Roles_ReaderRefusedForAdminOrEditor_UnknownUserRefused()
	{
		var reader = fx.Client("reader");
		Assert.Equal(HttpStatusCode.OK, (await reader.GetAsync("api/Info")).StatusCode);
		string file = "pathBase64=" + Uri.EscapeDataString(B64(Path.Combine(fx.RegistryRoot, "data", "gw1", "web", "gw1-api", "openapi.json")));
		foreach (string url in new[] { "api/control/File?" + file, "api/control/Registry?gatewayDirName=gw1",
			"api/control/RegistryCatalog?domainName=PROD", "api/control/CreateReports?idx=2",
			"api/control/Manage?commBase64=" + Command(SelroRel.ApiCommandManage.GetZipPassword) })
			Assert.Equal(HttpStatusCode.Forbidden, (await reader.GetAsync(url)).StatusCode);
		Assert.Equal(HttpStatusCode.Forbidden, (await reader.PostAsync("api/control/CreateReports?idx=2", null)).StatusCode);
		Assert.Equal(HttpStatusCode.Forbidden, (await reader.PostAsync("api/control/Manage", new MultipartFormDataContent())).StatusCode);
		Assert.Equal(HttpStatusCode.Forbidden, (await reader.PostAsync("api/control/File?" + file, new MultipartFormDataContent())).StatusCode);

		Assert.Equal(HttpStatusCode.OK, (await fx.Client("editor").GetAsync("api/control/File?" + file)).StatusCode);
		Assert.Equal(HttpStatusCode.Unauthorized, (await fx.Client("mallory").GetAsync("api/Info")).StatusCode);
		Assert.Equal(HttpStatusCode.Unauthorized, (await fx.Client(null).GetAsync("api/Info")).StatusCode);
	}

	[Fact]
	public async Task Anonymous_NoCredentialsReachEndpointsThatNeedARole()
	{
		var anonymous = Client(fx.Server(new(fx.Settings) { ["Authentication:Basic:Enabled"] = "false" }), null);
		Assert.Equal(HttpStatusCode.OK, (await anonymous.GetAsync("api/Info")).StatusCode);
		var reports = await anonymous.GetAsync("api/control/CreateReports?idx=1");
		Assert.Equal(HttpStatusCode.OK, reports.StatusCode);
		Assert.True((bool)(await Json(reports))["status"]!);
	}

	[Fact]
	public async Task WeatherForecast_GivesFiveDays()
	{
		var days = (await Json(await fx.Client(null).GetAsync("WeatherForecast"))).AsArray();
		Assert.Equal(5, days.Count);
		string[] summaries = ["Freezing", "Bracing", "Chilly", "Cool", "Mild", "Warm", "Balmy", "Hot", "Sweltering", "Scorching"];
		for (int i = 0; i < days.Count; i++)
		{
			Assert.Equal(DateOnly.FromDateTime(DateTime.Now.AddDays(i + 1)).ToString("yyyy-MM-dd"), (string?)days[i]!["date"]);
			Assert.InRange((int)days[i]!["temperatureC"]!, -20, 54);
			Assert.Contains((string?)days[i]!["summary"], summaries);
		}
	}
}

using System.Net;
using System.Text.Json;
using SelroRel;
using Xunit;
using static Web.Tests.WebFixture;

namespace Web.Tests;

/// <summary>The checks the code makes: a missing configuration key, a missing folder, no gateways list.</summary>
public class ErrorPathTests(WebFixture fx) : IClassFixture<WebFixture>
{
	[Fact]
	public async Task MissingConfigurationKey()
	{
		// no RegistryRoot, no ReportsDir
		var admin = Client(fx.ServerFromContentRoot($$"""
			{ "SoaScape": { "DbDir": {{JsonSerializer.Serialize(fx.DbDir)}}, "DbFileName": "soascape.db" },
			  "Authentication": { "Basic": { "Enabled": true } } }
			"""), "admin");
		Assert.True((bool)(await Json(await admin.GetAsync("api/Info")))["status"]!);

		var registry = await admin.GetAsync("api/control/Registry?gatewayDirName=gw1");
		Assert.Equal(HttpStatusCode.BadRequest, registry.StatusCode);
		Assert.Contains("Missing parameter 'RegistryRoot' in appsettings", Strings((await Json(registry))["serverErrors"]));

		var graphics = await Json(await admin.GetAsync("api/control/CreateReports?idx=2"));
		Assert.False((bool)graphics["status"]!);
		Assert.Contains("Missing parameter 'ReportsDir' in appsettings", Strings(graphics["serverErrors"]));
	}

	[Fact]
	public async Task MissingFolder()
	{
		string gone = Path.Combine(fx.Root, "gone");
		var admin = Client(fx.Server(new()
		{
			["SoaScape:DbDir"] = Path.Combine(gone, "db"),
			["SoaScape:RegistryRoot"] = Path.Combine(gone, "registry"),
			["SoaScape:ReportsDir"] = Path.Combine(gone, "reports"),
		}), "admin");

		var info = await Json(await admin.GetAsync("api/Info"));
		Assert.False((bool)info["status"]!);
		Assert.Equal(["The database directory not configured of does not exist: " + Path.Combine(gone, "db")], Strings(info["serverErrors"]));

		var registry = await admin.GetAsync("api/control/Registry?gatewayDirName=gw1");
		Assert.Equal(HttpStatusCode.BadRequest, registry.StatusCode);
		Assert.Contains("Registry Root directory does not exist " + Path.Combine(gone, "registry"), Strings((await Json(registry))["serverErrors"]));

		var catalog = await admin.GetAsync("api/control/RegistryCatalog?domainName=PROD");
		Assert.Equal(HttpStatusCode.BadRequest, catalog.StatusCode);
		Assert.Equal("Reports directory does not exist " + Path.Combine(gone, "reports"), await catalog.Content.ReadAsStringAsync());
	}

	[Fact]
	public async Task NoGatewaysList()
	{
		var admin = fx.Client("admin");
		foreach (var command in new[] { ApiCommandManage.CompressRegistry, ApiCommandManage.GetRegistryState })
		{
			var response = await admin.GetAsync("api/control/Manage?commBase64=" + Command(command, null));
			Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
			Assert.Contains("The given key 'gateways' was not present", await response.Content.ReadAsStringAsync());
		}
		Assert.False(File.Exists(Path.Combine(fx.RegistryRoot, "data", "gw1.zip")));

		var none = await admin.GetAsync("api/control/Manage?commBase64=" + Command(ApiCommandManage.None, Gateways));
		Assert.Equal(HttpStatusCode.BadRequest, none.StatusCode);
		Assert.Contains("Command is \"None\"", Strings((await Json(none))["serverErrors"]));
	}
}

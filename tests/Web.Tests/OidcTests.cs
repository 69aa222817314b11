using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;
using OidcProvider;
using Xunit;
using static Web.Tests.WebFixture;

namespace Web.Tests;

/// <summary>
/// The identity provider stand-in (stubs/OidcProvider) on https://127.0.0.1, its self-signed
/// certificate trusted through the user's Root store (~/.dotnet/corefx/cryptography/x509stores/root)
/// while the tests run.
/// </summary>
public class OidcFixture : IAsyncLifetime
{
	public OidcStandIn Provider { get; private set; } = null!;
	public string Keycloak => Provider.BaseUrl + "/realms/soascape";
	public string Entra => Provider.BaseUrl + "/entra/v2.0";
	private X509Certificate2 m_trusted = null!;

	public async Task InitializeAsync()
	{
		Provider = await OidcStandIn.StartAsync();
		m_trusted = X509CertificateLoader.LoadCertificate(Provider.Certificate.Export(X509ContentType.Cert));
		using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
		store.Open(OpenFlags.ReadWrite);
		store.Add(m_trusted);
	}

	public async Task DisposeAsync()
	{
		using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
		{
			store.Open(OpenFlags.ReadWrite);
			store.Remove(m_trusted);
		}
		await Provider.DisposeAsync();
	}
}

/// <summary>The OIDC mode against the stand-in: 008 with Basic off and OIDC on.</summary>
public class OidcTests(WebFixture fx, OidcFixture idp) : IClassFixture<WebFixture>, IClassFixture<OidcFixture>
{
	private const string c_keycloakAud = "soascape-web";
	private const string c_entraAud = "api://soascape";
	private string m_log = "";
	private long m_logRead;

	/// <summary>
	/// 008 in OIDC mode (an appsettings.json of its own, since UseSetting's keys reach the program as
	/// "--key=value" arguments, section keys with an empty value, which Serilog's WriteTo misreads),
	/// with the given schemes in TokenSchemasUsed; Serilog also writes to a file.
	/// </summary>
	private WebApplicationFactory<Program> Server(string[] schemes, JsonObject? rolesMapping = null)
	{
		m_log = Path.Combine(fx.Root, "oidc-" + Guid.NewGuid().ToString("N") + ".log");
		var oidc = new JsonObject
		{
			["Enabled"] = true,
			["TokenSchemasUsed"] = new JsonArray(schemes.Select(s => (JsonNode?)s).ToArray()),
			["TokenSchemes"] = new JsonObject
			{
				["Keycloak"] = new JsonObject { ["Authority"] = idp.Keycloak, ["Audience"] = new JsonArray(c_keycloakAud) },
				["EntraID"] = new JsonObject { ["Authority"] = idp.Entra, ["Audience"] = new JsonArray(c_entraAud) },
			},
			["UseRolesMapping"] = rolesMapping != null,
			["RolesMapping"] = rolesMapping ?? [],
		};
		var settings = new JsonObject
		{
			["Serilog"] = new JsonObject
			{
				["MinimumLevel"] = new JsonObject { ["Default"] = "Information", ["Override"] = new JsonObject { ["Microsoft.AspNetCore"] = "Warning" } },
				["WriteTo"] = new JsonArray(new JsonObject { ["Name"] = "Console" }, new JsonObject { ["Name"] = "File", ["Args"] = new JsonObject { ["path"] = m_log } }),
			},
			["SoaScape"] = new JsonObject
			{
				["DbDir"] = fx.DbDir, ["DbFileName"] = "soascape.db", ["RegistryRoot"] = fx.RegistryRoot,
				["ReportsDir"] = fx.ReportsDir, ["ReportsSubfolders"] = "reports", ["Translations"] = fx.Translations,
			},
			["Authentication"] = new JsonObject { ["Basic"] = new JsonObject { ["Enabled"] = false }, ["Oidc"] = oidc },
		};
		var server = fx.ServerFromContentRoot(settings.ToJsonString());
		_ = server.Server;
		return server;
	}

	/// <summary>What the server logged since the last call.</summary>
	private string NewLog()
	{
		using var stream = new FileStream(m_log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
		stream.Position = m_logRead;
		string text = new StreamReader(stream).ReadToEnd();
		m_logRead = stream.Length;
		return text;
	}

	private string EntraToken(string name, string[] roles, string? aud = null, string? iss = null) =>
		idp.Provider.Token(iss ?? idp.Entra, aud ?? c_entraAud, new Dictionary<string, object>
		{
			["sub"] = name, ["name"] = name, ["preferred_username"] = name + "@idp.test", ["roles"] = roles,
		});

	private string KeycloakToken(string preferredName, string[] realmRoles, string? aud = null, string? iss = null) =>
		idp.Provider.Token(iss ?? idp.Keycloak, aud ?? c_keycloakAud, new Dictionary<string, object>
		{
			["sub"] = preferredName, ["preferred_username"] = preferredName,
			["realm_access"] = new Dictionary<string, object> { ["roles"] = realmRoles },
		});

	private static Task<HttpResponseMessage> Get(WebApplicationFactory<Program> server, string url, string token)
	{
		var client = server.CreateClient();
		client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
		return client.GetAsync(url);
	}

	[Fact]
	public async Task Job1_AdminToken_ReachesInfoAndCreateReports()
	{
		var server = Server(["EntraID"]);
		string token = EntraToken("oidc-admin", ["Admin"]);

		var info = await Get(server, "api/Info", token);
		Assert.Equal(HttpStatusCode.OK, info.StatusCode);
		var json = await Json(info);
		Assert.True((bool)json["status"]!, json.ToJsonString());
		Assert.Equal("oidc-admin", (string?)json["user"]!["name"]);
		Assert.Equal(["Admin"], Strings(json["user"]!["roles"]));
		Assert.Equal(fx.DbDir, (string?)json["config"]!["DbDir"]);

		var reports = await Get(server, "api/control/CreateReports?idx=2", token);
		Assert.Equal(HttpStatusCode.OK, reports.StatusCode);
		Assert.Equal("oidc-admin", (string?)(await Json(reports))["user"]!["name"]);
		Assert.Contains("OIDC Active - Single Provider Mode", NewLog());
	}

	[Fact]
	public async Task Job2_ReaderForbidden_WrongAudienceOrIssuerUnauthorized_AndLogged()
	{
		var server = Server(["EntraID"]);
		string reader = EntraToken("oidc-reader", ["Reader"]);
		Assert.Equal(HttpStatusCode.OK, (await Get(server, "api/Info", reader)).StatusCode);
		NewLog();

		Assert.Equal(HttpStatusCode.Forbidden, (await Get(server, "api/control/CreateReports?idx=2", reader)).StatusCode);
		Assert.Contains("Authorization failed (403 Forbidden) for user oidc-reader@idp.test.", NewLog());

		string wrongAudience = EntraToken("oidc-admin", ["Admin"], aud: "api://another-app");
		Assert.Equal(HttpStatusCode.Unauthorized, (await Get(server, "api/Info", wrongAudience)).StatusCode);
		string log = NewLog();
		Assert.Contains("Audience claim(s): api://another-app", log);
		Assert.Contains("IDX10214", log);
		Assert.Contains("Authentication failed (401 Unauthorized) on GET /api/Info: Client attempted to use 'Bearer' authentication", log);

		// signed by the same provider key, but another authority
		string wrongIssuer = EntraToken("oidc-admin", ["Admin"], iss: idp.Provider.BaseUrl + "/entra/other-tenant");
		Assert.Equal(HttpStatusCode.Unauthorized, (await Get(server, "api/Info", wrongIssuer)).StatusCode);
		log = NewLog();
		Assert.Contains("IDX10205", log);
		Assert.Contains("Authentication failed (401 Unauthorized) on GET /api/Info", log);
	}

	[Fact]
	public async Task Job3_RolesMapping_TurnsProviderRoleIntoLocalRole()
	{
		var server = Server(["EntraID"], new() { ["SoaScape.Editors"] = "Editor" });
		string editor = EntraToken("oidc-editor", ["SoaScape.Editors"]);
		var response = await Get(server, "api/Info", editor);
		Assert.Equal(HttpStatusCode.OK, response.StatusCode);
		Assert.Contains("Editor", Strings((await Json(response))["user"]!["roles"]));
		Assert.Equal(HttpStatusCode.OK, (await Get(server, "api/control/CreateReports?idx=2", editor)).StatusCode);

		// a provider role that is not mapped gives no local role
		string guest = EntraToken("oidc-guest", ["SoaScape.Guests"]);
		Assert.Equal(HttpStatusCode.Forbidden, (await Get(server, "api/Info", guest)).StatusCode);
	}

	[Fact]
	public async Task Job4_TwoSchemes_EachTokenGoesToItsScheme()
	{
		var server = Server(["Keycloak", "EntraID"]);
		Assert.Contains("OIDC Active - Multi Provider Mode", NewLog());

		// Keycloak: realm_access; the role comes from users.json by preferred_username
		string keycloak = KeycloakToken("admin@localhost", ["offline_access"]);
		var info = await Get(server, "api/Info", keycloak);
		Assert.Equal(HttpStatusCode.OK, info.StatusCode);
		Assert.Equal(["Admin"], Strings((await Json(info))["user"]!["roles"]));
		Assert.Equal(HttpStatusCode.OK, (await Get(server, "api/control/CreateReports?idx=2", keycloak)).StatusCode);
		string log = NewLog();
		Assert.Contains("Keycloak!", log);
		Assert.DoesNotContain("EntraID!", log);

		string entra = EntraToken("oidc-admin", ["Admin"]);
		info = await Get(server, "api/Info", entra);
		Assert.Equal(HttpStatusCode.OK, info.StatusCode);
		Assert.Equal("oidc-admin", (string?)(await Json(info))["user"]!["name"]);
		log = NewLog();
		Assert.Contains("EntraID!", log);
		Assert.DoesNotContain("Keycloak!", log);

		// each scheme holds its own issuer and audience: a token routed to the other one is refused
		string keycloakShapedFromEntra = KeycloakToken("admin@localhost", ["Admin"], aud: c_entraAud, iss: idp.Entra);
		Assert.Equal(HttpStatusCode.Unauthorized, (await Get(server, "api/Info", keycloakShapedFromEntra)).StatusCode);
		Assert.Contains("Keycloak!", NewLog());
		string entraShapedFromKeycloak = EntraToken("oidc-admin", ["Admin"], aud: c_keycloakAud, iss: idp.Keycloak);
		Assert.Equal(HttpStatusCode.Unauthorized, (await Get(server, "api/Info", entraShapedFromKeycloak)).StatusCode);
		Assert.Contains("EntraID!", NewLog());
	}
}

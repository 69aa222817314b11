// Stand-in for the OIDC identity provider of the web API's OIDC mode (a Keycloak realm or a
// Microsoft Entra ID tenant: a sign-in service that cannot be had here). On https://127.0.0.1 with a
// self-signed certificate it makes, for any authority path P (e.g. /realms/soascape or /entra/v2.0):
//   GET  P/.well-known/openid-configuration   the discovery document, issuer = https://127.0.0.1:PORT P
//   GET  P/keys                               its RSA signing key (JWKS)
//   POST P/token?aud=..&sub=..&name=..&preferred_username=..&roles=a,b&realm_roles=a,b[&iss=..][&minutes=..]
//        a signed RS256 access token: roles as "roles" (Entra style), realm_roles as realm_access.roles
//        (Keycloak style); iss defaults to the authority P. No client check, no sign-in page.
// Run: dotnet run --project stubs/OidcProvider -- [--port 5443] [--cert /tmp/oidc-stand-in.pem]
// (--cert writes the certificate as PEM, for the server's trust: SSL_CERT_FILE=that file).
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

namespace OidcProvider;

public sealed class OidcStandIn : IAsyncDisposable
{
	private const string c_discovery = "/.well-known/openid-configuration";
	private readonly RsaSecurityKey m_key = new(RSA.Create(2048)) { KeyId = "stand-in-rs256" };
	private WebApplication m_app = null!;
	public X509Certificate2 Certificate { get; } = MakeCertificate();
	/// <summary>https://127.0.0.1:PORT, without a trailing slash.</summary>
	public string BaseUrl { get; private set; } = "";

	public static async Task<OidcStandIn> StartAsync(int port = 0)
	{
		var standIn = new OidcStandIn();
		var builder = WebApplication.CreateEmptyBuilder(new());
		builder.WebHost.UseKestrelCore().ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(standIn.Certificate)));
		standIn.m_app = builder.Build();
		standIn.m_app.Run(standIn.Handle);
		await standIn.m_app.StartAsync();
		string address = standIn.m_app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
		standIn.BaseUrl = "https://127.0.0.1:" + new Uri(address).Port;
		return standIn;
	}

	/// <summary>A signed access token; claims values may be strings, string arrays or objects.</summary>
	public string Token(string issuer, string audience, IDictionary<string, object> claims, int minutes = 10)
	{
		var now = DateTime.UtcNow;
		return new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
		{
			Issuer = issuer,
			Audience = audience,
			Claims = claims,
			IssuedAt = now,
			NotBefore = now,
			Expires = now.AddMinutes(minutes),
			SigningCredentials = new SigningCredentials(m_key, SecurityAlgorithms.RsaSha256),
		});
	}

	private async Task Handle(HttpContext c)
	{
		string path = c.Request.Path.Value ?? "";
		var q = c.Request.Query;
		object? body = null;
		if (HttpMethods.IsGet(c.Request.Method) && path.EndsWith(c_discovery))
		{
			string authority = BaseUrl + path[..^c_discovery.Length];
			body = new Dictionary<string, object>
			{
				["issuer"] = authority,
				["jwks_uri"] = authority + "/keys",
				["token_endpoint"] = authority + "/token",
				["authorization_endpoint"] = authority + "/auth",
				["response_types_supported"] = new[] { "code", "token" },
				["subject_types_supported"] = new[] { "public" },
				["id_token_signing_alg_values_supported"] = new[] { "RS256" },
			};
		}
		else if (HttpMethods.IsGet(c.Request.Method) && path.EndsWith("/keys"))
		{
			var jwk = JsonWebKeyConverter.ConvertFromRSASecurityKey(m_key);
			body = new { keys = new[] { new { kty = jwk.Kty, use = "sig", alg = "RS256", kid = jwk.Kid, n = jwk.N, e = jwk.E } } };
		}
		else if (HttpMethods.IsPost(c.Request.Method) && path.EndsWith("/token"))
		{
			var claims = new Dictionary<string, object>();
			foreach (string name in new[] { "sub", "name", "preferred_username" })
				if (!string.IsNullOrEmpty(q[name])) claims[name] = q[name].ToString();
			if (!string.IsNullOrEmpty(q["roles"])) claims["roles"] = q["roles"].ToString().Split(',');
			if (!string.IsNullOrEmpty(q["realm_roles"]))
				claims["realm_access"] = new Dictionary<string, object> { ["roles"] = q["realm_roles"].ToString().Split(',') };
			string issuer = string.IsNullOrEmpty(q["iss"]) ? BaseUrl + path[..^"/token".Length] : q["iss"].ToString();
			int minutes = int.TryParse(q["minutes"], out int m) ? m : 10;
			body = new { access_token = Token(issuer, q["aud"].ToString(), claims, minutes), token_type = "Bearer", expires_in = minutes * 60 };
		}
		if (body == null) { c.Response.StatusCode = 404; return; }
		c.Response.ContentType = "application/json";
		await c.Response.WriteAsync(JsonSerializer.Serialize(body));
	}

	/// <summary>Self-signed, for 127.0.0.1 and localhost, a year long.</summary>
	private static X509Certificate2 MakeCertificate()
	{
		using var rsa = RSA.Create(2048);
		var request = new CertificateRequest("CN=OIDC stand-in", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		var san = new SubjectAlternativeNameBuilder();
		san.AddIpAddress(IPAddress.Loopback);
		san.AddDnsName("localhost");
		request.CertificateExtensions.Add(san.Build());
		request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
		return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
	}

	public async ValueTask DisposeAsync() => await m_app.DisposeAsync();

	public static async Task Main(string[] args)
	{
		int i = Array.IndexOf(args, "--port");
		await using var standIn = await StartAsync(i >= 0 ? int.Parse(args[i + 1]) : 5443);
		i = Array.IndexOf(args, "--cert");
		if (i >= 0) File.WriteAllText(args[i + 1], standIn.Certificate.ExportCertificatePem());
		Console.WriteLine("OIDC stand-in on " + standIn.BaseUrl + (i >= 0 ? ", certificate in " + args[i + 1] : "") + "; Ctrl+C stops it");
		await standIn.m_app.WaitForShutdownAsync();
	}
}

namespace PritaTia {
	using Microsoft.IdentityModel.Tokens;
	using System.DirectoryServices;
	using System.Security.Claims;
	using System.Security.Cryptography;
	using System.Text.Json;

	public enum AuthType {
		Anonymous,
		Windows,
		Basic,
		OIDC
		}

	public enum OidcSchema {
		EntraID,
		Keycloak
		}
	}

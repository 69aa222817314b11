/*
 * Holds application settings and a user registry. Each class exposes the most recently constructed
 * instance through a static Current. AppSettings chooses one authentication mode by a fixed
 * priority. SoaScapeUsers.MakeDicts reads that mode from AppSettings.Current to index users by
 * PreferredNames or by Aliases, so settings must be constructed before MakeDicts runs.
 */
using SoaScapeUtil;
using System.ComponentModel.DataAnnotations;

namespace PritaTia {
	public class AppSettings {
		public TalbeToSettings SoaScape { get; init; } = new();
		public LoggingSettings Logging { get; init; } = new();
		public AuthenticationSettings Authentication { get; init; } = new();
		[Required]
		public static AppSettings? Current;
		/// <summary>
		/// Every construction overwrites Current, so the last instance built is the one the rest of
		/// the code sees.
		/// </summary>
		public AppSettings() {
			Current = this;
		}

		/// <summary>
		/// Checks providers in a fixed order: Basic, then OIDC, then Windows. With Basic and
		/// Windows both enabled, the result is Basic. Anonymous is returned when none of the three
		/// is enabled; its own Enabled flag is never read.
		/// </summary>
		public AuthType ActiveAuthType {
			get {
				if (Authentication.Basic.Enabled)
					return AuthType.Basic;
				if (Authentication.Oidc.Enabled)
					return AuthType.OIDC;
				if (Authentication.Windows.Enabled)
					return AuthType.Windows;
				return AuthType.Anonymous;
			}
		}
	}

	public class LoggingSettings {
		public Dictionary<string, string> LogLevel { get; init; } = [];
	}

	public class TalbeToSettings {
		public string WorkDir { get; init; } = string.Empty;
		public bool InternalDebug { get; init; } = false;
		public string RegistryUrl { get; init; } = string.Empty;
		public string ReportsDir { get; init; } = string.Empty;
		public string ReportsSubfolders { get; init; } = string.Empty;
		public string DbDir { get; init; } = string.Empty;
		public string DbFileName { get; init; } = string.Empty;
		public string Translations { get; init; } = string.Empty;
		public string RegistryRoot {get; init; } = string.Empty;
	}

	public class AuthenticationSettings {
		public AuthProviderSettings Windows { get; init; } = new();
		public AuthProviderSettings Basic { get; init; } = new();
		public AuthProviderSettings Anonymous { get; init; } = new();
		public OidcSettings Oidc { get; init; } = new();
	}
	public class AuthProviderSettings {
		public bool Enabled { get; init; } = false;
	}
	public class OidcSettings {
		public bool Enabled { get; init; } = false;
		public Dictionary<string, TokenSchemeSettings> TokenSchemes { get; init; } = [];

		/// <summary>
		/// A missing key yields a new empty TokenSchemeSettings rather than null.
		/// </summary>
		public TokenSchemeSettings EntraID => TokenSchemes.TryGetValue("EntraID", out var scheme) ? scheme : new TokenSchemeSettings();
		public TokenSchemeSettings Keycloak => TokenSchemes.TryGetValue("Keycloak", out var scheme) ? scheme : new TokenSchemeSettings();

		public List<string> TokenSchemasUsed { get; set; } = [];

		public bool UseRolesMapping { get; init; } = false;
		public Dictionary<string, string> RolesMapping { get; init; } = [];
	}
	public class TokenSchemeSettings {
		[Required, Url]
		public string Authority { get; init; } = string.Empty;
		[Required, MinLength(1)]
		public List<string> Audience { get; init; } = [];
	}


	/** Collected my SoaScapeUser instances and sorted them into dictionaries for Api use.
	 * Used statically as 'SoaScapeUsers.Current' 
	 */
	public class SoaScapeUsers {
		public List<SoaScapeUser> AllUsers { get; init; } = [];
		public Dictionary<string, SoaScapeUser> UserListOidc { get; set; } = [];
		public Dictionary<string, SoaScapeUser> UserListOther { get; set; } = [];
		public static SoaScapeUsers Current { get; set; } = new();

		public SoaScapeUsers() {
			Current = this;
		}

		/// <summary>
		/// Rebuilds only one of the two dictionaries, chosen by the active auth type. Add throws on
		/// a name shared by two users. The exception is caught, its message is returned in error
		/// with false, and the dictionaries stay partly filled.
		/// </summary>
		internal bool MakeDicts(out string error) {
			try {
				UserListOidc.Clear();
				UserListOther.Clear();
				foreach (var user in AllUsers) {
					if (AppSettings.Current.ActiveAuthType == AuthType.OIDC) {
						foreach (var name in user.PreferredNames)
							UserListOidc.Add(name, user);
					}
					else {
						foreach (var name in user.Aliases)
							UserListOther.Add(name, user);
					}
				}
				error = string.Empty;
				return true;
			}
			catch (Exception ex) {
				error = ex.Message;
				return false;
			}
		}
	}
}

/*
 * Authenticates a request from an HTTP Basic Authorization header. It parses the header,
 * base64-decodes the parameter, reads it as UTF-8 "user:password" and drops an optional
 * backslash-separated prefix from the user name. The request is accepted only when that name is a
 * key in SoaScapeUsers.Current.UserListOther. On success the principal carries a single Name claim
 * under this handler's scheme. Any exception during parsing or decoding becomes a failed result.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Security.Claims;
using System.Text.Encodings.Web;
using SoaScapeUtil;


namespace PritaTia;

// Uses Microsoft.Extensions.Options.IOptionsMonitor<TOptions>
public class BasicAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder) :
    AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
  protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
  {
    // 1. Get the Authorization Header
    if (!Request.Headers.ContainsKey("Authorization"))
    {
      return AuthenticateResult.Fail("Missing Authorization Header");
    }

    try
    {
      // Parse throws on a malformed header value, and the catch below turns that into a failure.
      var authHeader = System.Net.Http.Headers.AuthenticationHeaderValue.Parse(Request.Headers.Authorization);
      var scheme = authHeader.Scheme;
      var credentials = authHeader.Parameter;

      // 2. Check if it is a Basic Auth request
      if (!"Basic".Equals(scheme, StringComparison.OrdinalIgnoreCase))
      {
        return AuthenticateResult.Fail("Not a Basic Authentication request");
      }

      if (string.IsNullOrEmpty(credentials))
        return AuthenticateResult.Fail("Empty credentials");

      // 3. Decode the Base64 string
      var credentialBytes = Convert.FromBase64String(credentials);
      var decodedString = System.Text.Encoding.UTF8.GetString(credentialBytes);
      // A split count of 2 keeps colons inside the password, so "bob:a:b" gives "bob" and "a:b".
      // Text with no colon gives one part and fails the check below.
      var parts = decodedString.Split(':', 2);

      if (parts.Length != 2)
        return AuthenticateResult.Fail("Invalid Basic format");

      // User might come as "DOMAIN\User" or just "User"
      var userNameParts = parts[0].Split('\\', 2);
      // "CORP\bob" becomes "bob", while "bob" stays as it is.
      var userName = userNameParts.Length == 1 ? parts[0] : userNameParts[1];

      var password = parts[1];

      // 4. Validate User
      if (SoaScapeUsers.Current != null && SoaScapeUsers.Current.UserListOther.TryGetValue(userName, out var _))
      {
        // Valid User: Create Claims
        var claims = new[] { new Claim(ClaimTypes.Name, userName) };
        var claimsIdentity = new ClaimsIdentity(claims, Scheme.Name);
        var claimsPrincipal = new ClaimsPrincipal(claimsIdentity);
        var ticket = new AuthenticationTicket(claimsPrincipal, Scheme.Name);

        return AuthenticateResult.Success(ticket);
      }

      return AuthenticateResult.Fail("User not registered in SoaScape: " + userName);
    }
    catch (Exception ex)
    {
      // A FormatException from Parse or FromBase64String ends here as a failed result carrying its
      // message.
      return AuthenticateResult.Fail("Authentication failed: " + ex.Message);
    }
  }
}

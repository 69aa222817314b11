using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Authentication;
using SelroRel;
using SoaScapeUtil;
using System.Security.Claims;

namespace PritaTia;

/// <summary>
/// ============================================================
///  ClaimsTransformation to enrich keycloak or win roles with local roles from users.json
/// </summary>
public class LocalRoleClaimsTransformer : IClaimsTransformation
{
  private readonly ILogger<LocalRoleClaimsTransformer> _logger;

  public LocalRoleClaimsTransformer(ILogger<LocalRoleClaimsTransformer> logger)
  {
    _logger = logger;
  }



  /// <summary>
  /// Adds local roles to an authenticated principal. An unauthenticated principal, or one without a
  /// usable name, is returned unchanged.
  /// </summary>
  public Task<ClaimsPrincipal> TransformAsync(ClaimsPrincipal principal)
  {
    // 0. Basic validation - is the user authenticated and does the principal carry a username?
    if (principal.Identity == null || !principal.Identity.IsAuthenticated)
    {
      return Task.FromResult(principal);
    }

    // The first non-null value wins, in this order: the Name claim type, then preferred_username,
    // then NameIdentifier. An empty value is not skipped and stops the method below.
    var username = principal.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name")?.Value
                ?? principal.FindFirst("preferred_username")?.Value
                ?? principal.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier")?.Value;

    if (string.IsNullOrEmpty(username)) { return Task.FromResult(principal); }

    // 1. Clone the principal - IMPORTANT to avoid infinite loops or shared state issues
    var decoratedPrincipal = principal.Clone();
    // Roles are added to this copy only, never to the incoming principal.
    var identity = (ClaimsIdentity?)decoratedPrincipal.Identity;

    if (identity == null) { return Task.FromResult(principal); }

    // 1b. Provider roles to local roles (Oidc: UseRolesMapping, RolesMapping { provider role: local role })
    var oidc = AppSettings.Current.Authentication.Oidc;
    // The loop runs over a ToList snapshot because AddClaim changes the identity's claims. A
    // mapped role that is already present is not added a second time.
    if (AppSettings.Current.ActiveAuthType == AuthType.OIDC && oidc.UseRolesMapping)
      foreach (var claim in identity.FindAll(ClaimTypes.Role).ToList())
        if (oidc.RolesMapping.TryGetValue(claim.Value, out var localRole) && !identity.HasClaim(ClaimTypes.Role, localRole))
          identity.AddClaim(new Claim(ClaimTypes.Role, localRole));

    SoaScapeUser? foundUser;
    bool ok;
    // 2. Match Local Roles (users.json)
    if (AppSettings.Current.ActiveAuthType == AuthType.OIDC)
    {
      // OIDC users are looked up in UserListOidc. Every other auth type uses UserListOther.
      ok = SoaScapeUsers.Current.UserListOidc.TryGetValue(username, out foundUser);
    }
    else
    {
      ok = SoaScapeUsers.Current.UserListOther!.TryGetValue(username, out foundUser);
    }

    if (ok)
    {
      foreach (var role in foundUser!.Roles)
      {
        // Check if the role already exists (e.g., from Keycloak/Windows) to avoid duplicates
        if (!identity.HasClaim(ClaimTypes.Role, role))
        {
          identity.AddClaim(new Claim(ClaimTypes.Role, role));
        }
      }
    }
    else if (AppSettings.Current.ActiveAuthType != AuthType.OIDC)
    {
      // Handle if user is authenticated via Windows/Local but missing in users.json
      _logger.LogWarning("User '{Username}' authenticated but not found in users.json.", username);
    }

    // The clone is returned even when no role was added.
    return Task.FromResult(decoratedPrincipal);
  }
}

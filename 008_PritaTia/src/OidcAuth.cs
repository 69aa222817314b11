using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using Microsoft.IdentityModel.Tokens;
using Serilog;

namespace PritaTia;

/// <summary>
/// Writes a warning for each 403 or 401 outcome, then always hands the result to the built-in
/// handler so the response itself is unchanged.
/// </summary>
public class LogForbiddenAuthorizationHandler : IAuthorizationMiddlewareResultHandler
{
    /// <summary>
    /// The built-in handler is stateless, so one instance serves every request.
    /// </summary>
    private readonly AuthorizationMiddlewareResultHandler _defaultHandler = new();

    public async Task HandleAsync(
        RequestDelegate next,
        HttpContext context,
        AuthorizationPolicy policy,
        PolicyAuthorizationResult authorizeResult)
    {
        if (authorizeResult.Forbidden)
        {
            // Extract identifying claims for the debug log
            var principal = context.User;
            // Falls back through preferred_username, then the identity name, so the log always has
            // a non-null user label.
            var username = principal.FindFirst("preferred_username")?.Value
                           ?? principal.Identity?.Name
                           ?? "Unknown User";

            // Copies type and value only, so the structured log records every claim of the
            // forbidden user.
            var claims = principal.Claims.Select(c => new { c.Type, c.Value }).ToList();

            Log.Warning(
                "Authorization failed (403 Forbidden) for user {Username}. Required Roles/Policies were not met. User Claims: {@Claims}",
                username, claims);
        }
        else if (authorizeResult.Challenged)
        {
            // Authentication failed (Missing or Invalid Token / Scheme Mismatch)
            var authHeader = context.Request.Headers.Authorization.ToString();
            // Assigned as string through the implicit PathString conversion so the log gets plain
            // text.
            string path = context.Request.Path;
            var method = context.Request.Method;

            // An empty header and a wrong scheme are logged apart, since support diagnoses them
            // differently.
            if (string.IsNullOrEmpty(authHeader))
                Log.Warning(
                    "Authentication failed (401 Unauthorized) on {Method} {Path}: No Authorization header was provided.",
                    method, path);
            else
                // Log the scheme provided by the client vs what was expected
                Log.Warning(
                    "Authentication failed (401 Unauthorized) on {Method} {Path}: Client attempted to use '{Scheme}' authentication, but the server required a valid JWT Bearer token. Raw Header prefix: {Header}",
                    method, path, authHeader.Split(' ')[0],
                    authHeader.Length > 15 ? authHeader.Substring(0, 15) + "..." : authHeader);
        }

        // Hand off to the default behavior to ensure the client gets their 401/403 response
        await _defaultHandler.HandleAsync(next, context, policy, authorizeResult);
    }
}

public static class OidcAuth
{
    // Constants to clearly define our authentication schemes
    private const string EntraScheme = "EntraID";
    /// <summary>
    /// These names must match the AddJwtBearer registrations below, since the selector returns them
    /// by string.
    /// </summary>
    private const string KeycloakScheme = "Keycloak";
    /// <summary>
    /// Policy scheme that forwards each request to EntraScheme or KeycloakScheme; it does no
    /// validation itself.
    /// </summary>
    private const string SelectorScheme = "DynamicProviderSelector";

    // --- STANDARD OIDC CONFIGURATION ---
    public static void PrepareSingleProvider(
        WebApplicationBuilder builder, AppSettings appSettings,
        TokenSchemeSettings schemeSettings)
    {
        Log.Information("OIDC Active - Single Provider Mode");

        builder.Services.AddAuthentication(options =>
            {
                // Set the default scheme for all requests
                options.DefaultAuthenticateScheme = "Bearer";
                options.DefaultChallengeScheme = "Bearer";
            })
            .AddJwtBearer(options =>
            {
                // Configure the single provider
                options.Authority = schemeSettings.Authority;
                // Issuer is compared to the Authority value exactly, so a trailing-slash mismatch
                // between config and token fails validation.
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = true,
                    ValidateAudience = true,
                    ValidateLifetime = true,
                    ValidateIssuerSigningKey = true,
                    ValidAudiences = schemeSettings.Audience!,
                    ValidIssuer = schemeSettings.Authority
                };
                // Each scheme gets its own events instance, built freshly by getEvents.
                options.Events = getEvents();
            });

        builder.Services.AddAuthorization(options =>
        {
            // Default authorization policy for all controllers
            var policy = new AuthorizationPolicyBuilder()
                .RequireAuthenticatedUser()
                .Build();
            // Setting both policies makes endpoints without any [Authorize] attribute require
            // sign-in as well; only [AllowAnonymous] opts out.
            options.DefaultPolicy = policy;
            options.FallbackPolicy = policy;
        });
    }

    // --- MULTI PROVIDER OIDC CONFIGURATION ---
    public static void PrepareMultiProvider(WebApplicationBuilder builder, AppSettings appSettings)
    {
        Log.Information("OIDC Active - Multi Provider Mode");

        // Register Authentication
        var authBuilder = builder.Services
            .AddAuthentication(options =>
            {
                // We declare this for the default value, but the Selector below will overwrite it per request.
                options.DefaultAuthenticateScheme = SelectorScheme;
                // Challenges also go through the selector, so a 401 is issued by whichever scheme
                // it picks.
                options.DefaultChallengeScheme = SelectorScheme;
            })
            .AddPolicyScheme(SelectorScheme, SelectorScheme, options =>
            {
                // Runs on every authenticate and challenge, so its log lines are written once per
                // call, not once per request.
                options
                    .ForwardDefaultSelector = context =>
                    {
                        // We peek at the Authorization header to determine which scheme to forward to
                        var authHeader = context.Request.Headers["Authorization"].ToString();

                        // The prefix test ignores case, so "bearer " and "BEARER " also reach
                        // token inspection; anything else goes to Entra and fails there.
                        if (string.IsNullOrEmpty(authHeader) ||
                            !authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                        {
                            // If no bearer token is provided, default to Entra and let the controller fail with 401
                            Log.Information("EntraID! (no header/token)");
                            // An absent or non-Bearer header still needs a real scheme to produce
                            // the 401 challenge; Entra is used for that.
                            return EntraScheme;
                        }

                        // Everything after the first "Bearer " is taken as the token; surrounding
                        // whitespace is trimmed so CanReadToken sees the compact JWT form.
                        var tokenString = authHeader.Substring("Bearer ".Length).Trim();
                        var handler = new JwtSecurityTokenHandler();

                        // A value that is not a readable JWT would make ReadJwtToken throw inside
                        // the selector, so it is routed to Entra before parsing.
                        if (!handler.CanReadToken(tokenString))
                            // If the token is corrupt or malformed, default to Entra and let it fail validation
                            return EntraScheme;

                        // The token is only parsed here, not validated; its signature, issuer and
                        // lifetime are checked later by the scheme this selector returns.
                        var jwtToken = handler.ReadJwtToken(tokenString);

                        // DISCOVERY LOGIC:
                        // 1. If the token contains 'realm_access', we treat it as Keycloak.
                        // This creates a clean "separation of concerns":
                        // - Keycloak: Inspects the token itself.
                        // - Entra ID: Trusts that the initial Login Redirect uses the correct `client_id`.
                        if (jwtToken.Payload.TryGetValue("realm_access", out _))
                        {
                            Log.Information("Keycloak!");
                            return KeycloakScheme; // "Keycloak"
                        }

                        Log.Information("EntraID!");
                        // If the token does NOT have the 'realm_access' claim, we fall back to Entra ID.
                        // We do not strictly validate the 'appid' or 'azpacr' claims here, because
                        // the JwtBearer middleware does not support "Either/Or" audience logic via this Selector.
                        // Security relies on the fact that the user could only get a token for this Client ID
                        // via the client-side MSAL configuration.
                        return EntraScheme; // "EntraID"
                    };
            });

        // Configure the Default Scheme (Microsoft Entra ID)
        // This handles standard corporate logins.
        void ConfigureJwtOptions(JwtBearerOptions options, TokenSchemeSettings schemeSettings)
        {
            options.Authority = schemeSettings.Authority;
            // Same rules as single-provider mode; each provider is checked against its own
            // Authority and Audience settings.
            options.TokenValidationParameters = new TokenValidationParameters
            {
                ValidateIssuer = true,
                ValidateAudience = true,
                ValidateLifetime = true,
                ValidateIssuerSigningKey = true,
                ValidAudiences = schemeSettings.Audience!,
                ValidIssuer = schemeSettings.Authority
            };
            options.Events = getEvents();
        }

        // 4. Register Specific Schemes
        // The scheme class needs an Options object registered with a name to resolve it later
        authBuilder.AddJwtBearer(EntraScheme, options =>
        {
            // Named registration so the selector's returned string resolves to these options.
            ConfigureJwtOptions(options, appSettings.Authentication.Oidc.EntraID);
        });

        authBuilder.AddJwtBearer(KeycloakScheme, options =>
        {
            ConfigureJwtOptions(options, appSettings.Authentication.Oidc.Keycloak);
        });

        builder.Services.AddAuthorization(options =>
        {
            // Default authorization policy for all controllers
            var policy = new AuthorizationPolicyBuilder()
                .RequireAuthenticatedUser()
                .Build();
            options.DefaultPolicy = policy;
            options.FallbackPolicy = policy;
        });
    }

    /**
     *  Shared Events handler to handle logging of failures before the default middleware handles the 401 response
     */
    private static JwtBearerEvents getEvents()
    {
        return new JwtBearerEvents
        {
            // This delegate is called if any exception occurs during token validation,
            // including issuer validation failure, signature failure, expiry, etc.
            OnAuthenticationFailed = context =>
            {
                // Headers are logged cut to 15 characters plus "..." so no full token is written
                // at error level.
                var authHeader = context.Request.Headers["Authorization"].ToString();

                Log.Error("Authentication failed, header: " +
                          (authHeader.Length > 15 ? authHeader.Substring(0, 15) + "..." : authHeader));

                // You can attempt to extract the raw JWT for diagnostics
                if (authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                {
                    var tokenString = authHeader.Substring("Bearer ".Length).Trim();
                    var handler = new JwtSecurityTokenHandler();

                    // Safely attempt to read the unvalidated token content
                    if (handler.CanReadToken(tokenString))
                    {
                        var jwtToken = handler.ReadJwtToken(tokenString);

                        // This is usually the most helpful log for issuer errors
                        Log.Error("Audience claim(s): " + string.Join(", ", jwtToken.Audiences));
                        // The full unvalidated token is written only when InternalDebug is on, and
                        // then at debug level.
                        if (AppSettings.Current.SoaScape.InternalDebug) Log.Debug("Debug OIDC { JWT }", jwtToken.ToString());
                    }
                    else
                    {
                        Log.Error("JWT not readable");
                    }
                }

                // The context.Exception object often contains the exception that caused the failure.
                Log.Error("Authentication failed. " + context.Exception?.Message);

                // Return Task.CompletedTask to allow the standard middleware to continue processing.
                return Task.CompletedTask;
            }
        };
    }
}

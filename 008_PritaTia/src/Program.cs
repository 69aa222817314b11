using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.Authorization;
using PritaTia;
using Serilog;
using System.Security.Claims;

var builder = WebApplication.CreateBuilder(args);
builder.Configuration.AddJsonFile("users.json", optional: true);

Log.Logger = new LoggerConfiguration().ReadFrom.Configuration(builder.Configuration).CreateLogger();
builder.Services.AddSerilog();

// both constructors set their Current
var settings = builder.Configuration.Get<AppSettings>() ?? new AppSettings();
var users = builder.Configuration.Get<SoaScapeUsers>() ?? new SoaScapeUsers();
if (!users.MakeDicts(out string usersError)) { Log.Error("users.json: " + usersError); }

switch (settings.ActiveAuthType)
{
  case AuthType.Basic:
    builder.Services.AddAuthentication("Basic").AddScheme<AuthenticationSchemeOptions, BasicAuthenticationHandler>("Basic", null);
    builder.Services.AddAuthorization();
    break;
  case AuthType.OIDC:
    var oidc = settings.Authentication.Oidc;
    if (oidc.TokenSchemasUsed.Count > 1) { OidcAuth.PrepareMultiProvider(builder, settings); }
    else { OidcAuth.PrepareSingleProvider(builder, settings, oidc.TokenSchemasUsed.FirstOrDefault() == "Keycloak" ? oidc.Keycloak : oidc.EntraID); }
    break;
  case AuthType.Windows:
    builder.Services.AddAuthentication(NegotiateDefaults.AuthenticationScheme).AddNegotiate();
    builder.Services.AddAuthorization();
    break;
  default:
    builder.Services.AddAuthorization();
    break;
}
Log.Information("Authentication: " + settings.ActiveAuthType);

builder.Services.AddTransient<IClaimsTransformation, LocalRoleClaimsTransformer>();
builder.Services.AddSingleton<IAuthorizationMiddlewareResultHandler, LogForbiddenAuthorizationHandler>();
builder.Services.AddControllers();
builder.Services.AddSwaggerGen();

var app = builder.Build();
app.UseSerilogRequestLogging();
app.UseSwagger();
app.UseSwaggerUI();
app.UseAuthentication();
// Anonymous mode: every caller, without credentials, acts as "anonymous" with the Admin role
if (settings.ActiveAuthType == AuthType.Anonymous)
  app.Use((context, next) => { context.User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("name", "anonymous"), new Claim(ClaimTypes.Role, "Admin")], "Anonymous")); return next(context); });
app.UseAuthorization();
app.MapControllers();
app.Run();

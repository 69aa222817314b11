using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PritaTia.Controllers;
using SelroRel;
using SoaScapeUtil;
using System.IO;

namespace PritaTia.Controllers;

[ApiController]
[Route( "api/[controller]" )]
public class InfoController : ControllerBase
	{
	private readonly IWebHostEnvironment _environment;
	private readonly ILogger<InfoController> _logger;
	private IConfiguration _config;

	public InfoController( IWebHostEnvironment hostEnvironment, IConfiguration configuration, ILogger<InfoController> logger )
		{
		_environment = hostEnvironment;
		_logger = logger;
		_config = configuration;
		}


	// Info 10 returns a downloadable database
	[Authorize( Roles = "Admin, Editor, Contributor, Approver, Reader" )]
	[HttpGet( Name = "GetInfo" )]
	public IActionResult Get( int idx = 0 )
		{

		if ( AppSettings.Current.SoaScape.InternalDebug )
			{
			// logging the identity just to check it works
			var roles = User.FindAll( "http://schemas.microsoft.com/ws/2008/06/identity/claims/role" ).ToList();
			string appRoles = string.Empty;
			if ( roles.Count > 0 )
				{
				var appRolesOnly = roles.ConvertAll( r => r.Value.Substring( r.Value.IndexOf( ':' ) + 1 ) );
				appRoles = string.Join( ", ", appRolesOnly );
				}
			else
				{
				appRoles = "Roles are missing!";
				}

			var nameClaim = User.FindFirst( "name" );
			var upnClaim = User.FindFirst( "preferred_username" );
			if ( nameClaim == null )
				{
				nameClaim = upnClaim; // Fall back to UPN if name claim not found
				}
			var userName = nameClaim != null ? nameClaim.Value : "{Claim 'Name' missing}";

			_logger.LogInformation( "Processing GetInfo, roles: {Roles} of the user: {Name}", appRoles, userName );
			}

		if ( idx == 10 )
			{
			bool pathOK = WebMain.GetDatabasePath( _config, out DirectoryInfo? dbDir, out string dbFile );

			if ( !pathOK )
				{
				return StatusCode( 500, "Configuration parameters DbDir and/or DbFileName not correct" );
				}

			string filePath = Path.Combine( dbDir.FullName, dbFile );

			if ( !System.IO.File.Exists( filePath ) )
				{
				return StatusCode( 500, "Configuration parameters DbDir and/or DbFileName not correct" );
				}

			try
				{
				return File( System.IO.File.ReadAllBytes( filePath ), "application/octet-stream", Path.GetFileName( filePath ) );
				}
			catch ( Exception ex )
				{
				return BadRequest( "Cannot download, Exception: " + ex.Message );
				}
			}

		bool res = WebMain.BuildServerInfo( User, _config, _environment, out ServerSideInfo sInfo );
		if ( !res )
			{
			return BadRequest( sInfo );
			}

		return Ok( sInfo );

		}


	}

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SoaScapeRep;
using SelroRel;
using SoaScapeUtil;
using System.IO;

namespace PritaTia.Controllers;

[Route("api/control/[controller]")]
[ApiController]
public class RegistryCatalogController : ControllerBase
	{
	private readonly IWebHostEnvironment _environment;
	private readonly ILogger<InfoController> _logger;
	private IConfiguration _config;

	public RegistryCatalogController( IWebHostEnvironment hostEnvironment, IConfiguration configuration, ILogger<InfoController> logger )
		{
		_logger = logger;

		_config = configuration;
		_environment = hostEnvironment;
		}


	[Authorize( Roles = "Admin, Editor, Approver" )]
	[HttpGet( Name = "Dcat" )]
	public IActionResult Get( [FromQuery] string? domainName )
		{

		string filePath = "";

		if ( string.IsNullOrEmpty( domainName ) )
			{
			return BadRequest( "Empty domain name" );
			}

		string repDir = "";

		try
			{

			bool res = WebMain.BuildServerInfo( User, _config, _environment, out ServerSideInfo sInfo );
			if ( !res )
				{
				return BadRequest( sInfo );
				}

			var exists = sInfo.Config.TryGetValue( "ReportsDir", out repDir );
			if ( !exists || !Directory.Exists( repDir ) )
				{
				string repDirMsg = exists ? "Reports directory does not exist " + repDir : "Missing parameter 'ReportsDir' in appsettings";
				return BadRequest( repDirMsg );
				}

			filePath = RegistryExporter.GetDcatFile( repDir, domainName );
			if ( !System.IO.File.Exists( filePath ) )
				{
				return BadRequest( "File does not exist" );
				}

			string catDCAT = System.IO.File.ReadAllText( filePath );

			return Ok( catDCAT );
			}
		catch ( Exception ex )
			{
			return BadRequest( "Cannot download, Exception: " + ex.Message );
			}


		}

	}

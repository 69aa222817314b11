using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PritaTia.Controllers;
using SoaScapeRep;
using SelroRel;
using SoaScapeUtil;
using System.IO;

namespace PritaTia.Controllers;

[Route("api/control/[controller]")]
[ApiController]
public class RegistryController : ControllerBase
	{
	private readonly IWebHostEnvironment _environment;
	private readonly ILogger<InfoController> _logger;
	private IConfiguration _config;

	public RegistryController( IWebHostEnvironment hostEnvironment, IConfiguration configuration, ILogger<InfoController> logger )
		{
		_logger = logger;

		_config = configuration;
		_environment = hostEnvironment;
		}


	[Authorize( Roles = "Admin, Editor, Approver" )]
	[HttpGet( Name = "DownloadZippedDir" )]
	public IActionResult Get( [FromQuery] string? gatewayDirName )
		{

		string filePath = "";

		if ( string.IsNullOrEmpty( gatewayDirName ) )
			{
			return BadRequest( "Empty path" );
			}

		try
			{
			bool res = WebMain.BuildServerInfo( User, _config, _environment, out ServerSideInfo sInfo );
			if ( !res )
				{
				return BadRequest( sInfo );
				}

			res = WebMain.TryGetRegistryRoot( sInfo, out string regRoot );
			if ( !res )
				{
				return BadRequest( sInfo );
				}

			filePath = WebMain.GetGwZipName( regRoot, gatewayDirName );
			if ( !System.IO.File.Exists( filePath ) )
				{
				return BadRequest( "File does not exist" );
				}

			return File( System.IO.File.ReadAllBytes( filePath ), "application/octet-stream", Path.GetFileName( filePath ) );
			}
		catch ( Exception ex )
			{
			if ( ex is FormatException )
				{
				return BadRequest( "Cannot parse Base64 file path" );
				}
			else
				{
				return BadRequest( "Cannot download, Exception: " + ex.Message );
				}
			}


		}



	}

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using PritaTia.Controllers;
using SelroRel;
using SoaScapeRep;
using SoaScapeUtil;
using System.IO;
using System.Text;

namespace PritaTia.Controllers;

[Route("api/control/[controller]")]
[ApiController]
public class ManageController : ControllerBase
	{
	private readonly IWebHostEnvironment _environment;
	private readonly ILogger<InfoController> _logger;
	private IConfiguration _config;

	public ManageController( IWebHostEnvironment hostEnvironment, IConfiguration configuration, ILogger<InfoController> logger )
		{
		_logger = logger;

		_config = configuration;
		_environment = hostEnvironment;
		}


	[Authorize( Roles = "Admin, Editor, Approver" )]
	[HttpPost( Name = "UploadDatabase" )]
	public async Task<IActionResult> Upload( [FromForm] FileInputPackage package )
		{

		if ( string.IsNullOrWhiteSpace( package.Param ) )
			{
			return BadRequest( "Empty path parameter." );
			}

		try
			{
			if ( !WebMain.GetDatabasePath( _config, out DirectoryInfo? dbDir, out var dbFileName )
				 || dbDir is null || !dbDir.Exists )
				{
				return StatusCode( 500, "Storage configuration is invalid." );
				}

			var base64EncodedBytes = System.Convert.FromBase64String( package.Param );
			string param = Encoding.UTF8.GetString( base64EncodedBytes );

			bool isPublishCommand = false;
			string finalTargetFilePath;


			// Determine target path based on command
			if ( param.Equals( "#dbPublish", StringComparison.OrdinalIgnoreCase ) )
				{
				finalTargetFilePath = Path.Combine( dbDir.FullName, dbFileName );
				isPublishCommand = true;
				}
			else
				{
				// Custom upload path logic
				var originalFileName = Path.GetFileName( param );
				var uploadDir = Path.Combine( dbDir.FullName, "uploads" );
				Directory.CreateDirectory( uploadDir );
				finalTargetFilePath = Path.Combine( uploadDir, originalFileName );
				}

			var formFile = package.File;
			if ( formFile == null || formFile.Length == 0 )
				{
				return BadRequest( "Empty File." );
				}

			// REMARK: Implementation strategy for #dbPublish
			// We use a staging strategy (copy to .tmp then move) to minimize the "Race Condition Window".
			// 1. COPY: We upload to a temporary file (.tmp). If the upload fails, the original DB remains untouched.
			// 2. MOVE: The temporary file then replaces the database file.
			if ( isPublishCommand )
				{
				string tempDbPath = finalTargetFilePath + ".tmp";

				// Phase 1: Safe Stream Copy
				using ( var stream = new FileStream( tempDbPath, FileMode.Create, FileAccess.Write, FileShare.None ) )
					{
					await formFile.CopyToAsync( stream );
					}

				// Phase 2: Atomic Swap
				// The 'true' flag forces overwrite if the file already exists.
				System.IO.File.Move( tempDbPath, finalTargetFilePath, overwrite: true );
				// the next reports come from the published database
				SoaBrowser.LoadDB( finalTargetFilePath );
				}
			else
				{
				// Standard upload for non-DB files
				using ( var stream = new FileStream( finalTargetFilePath, FileMode.Create, FileAccess.Write, FileShare.None ) )
					{
					await formFile.CopyToAsync( stream );
					}
				}

			return Ok( new { Path = finalTargetFilePath } );
			}
		catch ( FormatException )
			{
			return BadRequest( "Cannot parse Base64 file path." );
			}
		catch ( Exception ex )
			{
			return StatusCode( 500, "An error occurred during upload: " + ex.Message );
			}
		}

	[Authorize( Roles = "Admin, Editor, Approver" )]
	[HttpGet( Name = "ManageCommand" )]
	public async Task<IActionResult> Get( [FromQuery] string? commBase64 )
		{

		try
			{
			bool res = WebMain.BuildServerInfo( User, _config, _environment, out var sInfo );
			if ( !res )
				{
				return BadRequest( sInfo );
				}

			res = tryGetCommand( sInfo, commBase64, out var comm );
			if ( !res )
				{
				return BadRequest( sInfo );
				}

			res = WebMain.TryGetRegistryRoot( sInfo, out string regRoot );
			if ( !res )
				{
				return BadRequest( sInfo );
				}

			switch ( comm.Command )
				{
				case ApiCommandManage.GetZipPassword:
					bool encRes = false;
					string password = SoaBrowser.Secure.EncryptToString( WebMain.RegistryPassword, out encRes );
					if ( !encRes )
						{
						return BadRequest( sInfo );
						}
					return Ok( password );

				case ApiCommandManage.CompressRegistry:

					res = compressRegistry( regRoot, comm.Lists["gateways"], sInfo );
					if ( !res )
						{
						return BadRequest( sInfo );
						}
					break;

				case ApiCommandManage.GetRegistryState:

					var registries = WebMain.GetRegistryState( sInfo, comm.Lists["gateways"] );
					if ( registries == null )
						{
						return BadRequest( "No gateway folders submitted in request" );
						}

					if ( sInfo.Status )
						{
						return Ok( registries );
						}
					else
						{
						return BadRequest( sInfo );
						}


				default:
					await justTesting();
					break;
				}

			sInfo.Status = true;
			return Ok( sInfo );
			}
		catch ( Exception ex )
			{
			return BadRequest( "No command submitted, Exception: " + ex.Message );
			}

		}

	private bool compressRegistry( string registryRoot, List<string> gatewayDirNames, ServerSideInfo sInfo )
		{


		foreach ( string gateway in gatewayDirNames )
			{
			var dir = WebMain.GetGwPath( registryRoot, gateway );
			if ( !Directory.Exists( dir ) )
				{
				sInfo.Status = false;
				sInfo.ServerErrors.Add( "Directory not found \"" + dir + "\"" );
				return false;
				}
			}


		try
			{
			foreach ( string gateway in gatewayDirNames )
				{
				var dir = WebMain.GetGwPath( registryRoot, gateway );
				string target = WebMain.GetGwZipName( registryRoot, gateway );
				List<string> messages = new List<string>();
				UtilZip.PackDirectory( dir, WebMain.RegistryPassword, target, out messages );

				if ( messages.Count > 0 )
					{
					sInfo.Response.Add( "Zip file " + target + " created, but there were error messages" );
					sInfo.Response.AddRange( messages );
					}
				}

			return true;
			}
		catch ( Exception ex )
			{
			sInfo.ServerErrors.Add( "Error while compressing, Exception: " + ex.Message );
			sInfo.Status = false;
			return false;
			}
		}

	private async Task justTesting()
		{


		}

	private bool tryGetCommand( ServerSideInfo sInfo, string commBase64, out NetCommandManage comm )
		{
		comm = null;

		if ( string.IsNullOrEmpty( commBase64 ) )
			{
			sInfo.ServerErrors.Add( "no command (query string missing)" );
			sInfo.Status = false;
			return false;
			}

		try
			{
			var base64EncodedBytes = System.Convert.FromBase64String( commBase64 );
			var deBase64 = System.Text.Encoding.UTF8.GetString( base64EncodedBytes );

			var options = new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true };
			comm = System.Text.Json.JsonSerializer.Deserialize<NetCommandManage>( deBase64, options );

			if ( comm.Command == ApiCommandManage.None )
				{
				sInfo.ServerErrors.Add( "Command is \"None\"" );
				sInfo.Status = false;
				return false;
				}

			return true;
			}
		catch ( Exception ex )
			{
			string excMes = ex is FormatException ? "Cannot parse Base64 string" :
							"Cannot deserialize, Exception: " + ex.Message;

			sInfo.ServerErrors.Add( excMes );
			sInfo.Status = false;
			return false;
			}
		}
	}

public class FileInputPackage
	{
	public IFormFile? File { get; set; }
	public string? Param { get; set; }
	}

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using SoaScapeUtil;
using System.IO;

namespace PritaTia.Controllers;

[Route("api/control/[controller]")]
[ApiController]
public class DirectoryController : ControllerBase
	{
	private readonly IWebHostEnvironment _environment;
	private readonly ILogger<InfoController> _logger;
	private IConfiguration _config;

	public DirectoryController( IWebHostEnvironment hostEnvironment, IConfiguration configuration, ILogger<InfoController> logger )
		{
		_logger = logger;
		_config = configuration;
		_environment = hostEnvironment;
		}


	[HttpGet( Name = "DownloadDirContent" )]
	public IActionResult GetDirectory( [FromQuery] string pathBase64 )
		{

		string dirPath = "";

		if ( string.IsNullOrEmpty( pathBase64 ) )
			{
			return BadRequest( "Empty path" );
			}

		try
			{
			var base64EncodedBytes = System.Convert.FromBase64String( pathBase64 );
			dirPath = System.Text.Encoding.UTF8.GetString( base64EncodedBytes );
			if ( !WebMain.TryGetPathInRegistryRoot( _config, dirPath, out dirPath ) )
				{
				return BadRequest( "Path \"" + dirPath + "\" is outside the registry root" );
				}
			if ( !Directory.Exists( dirPath ) )
				{
				return BadRequest( "Directory does not exist: " + dirPath );
				}
			bool canEnum = enumerateDirectory( new DirectoryInfo( dirPath ), out var files );

			if ( canEnum )
				{
				return Ok( files );
				}
			else
				{
				return BadRequest( "Directory not readable: " + dirPath );
				}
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


	private bool enumerateDirectory( DirectoryInfo dir, out Dictionary<string, Dictionary<string, string>> fileInfos )
		{

		var files = dir.EnumerateFiles( "*.*" ).ToList();
		fileInfos = new Dictionary<string, Dictionary<string, string>>();

		if ( dir == null ) return false;

		foreach ( var file in files )
			{
			Dictionary<string, string> entry = new Dictionary<string, string>();
			entry.Add( "LastAccessTime", file.LastAccessTime.ToString( "yyyy-MM-dd HH:mm:ss" ) );
			entry.Add( "LastWriteTime", file.LastWriteTime.ToString( "yyyy-MM-dd HH:mm:ss" ) );
			entry.Add( "CreationTime", file.CreationTime.ToString( "yyyy-MM-dd HH:mm:ss" ) );
			entry.Add( "Length", file.Length.ToString() );
			fileInfos.Add( file.Name, entry );
			}
		return true;

		}


	}

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.OpenApi;
using PritaTia.Controllers;
using System.IO;
using System.Threading.Tasks;

namespace PritaTia.Controllers;

[ApiController]
[Route("api/control/[controller]")]
public class FileController : ControllerBase
	{

	private readonly IWebHostEnvironment _environment;
	private readonly ILogger<InfoController> _logger;
	private IConfiguration _config;

	public FileController( IWebHostEnvironment hostEnvironment, IConfiguration configuration, ILogger<InfoController> logger )
		{
		_logger = logger;

		_config = configuration;
		_environment = hostEnvironment;
		}




	[ApiExplorerSettings( IgnoreApi = true )]
	[Authorize( Roles = "Admin, Editor" )]
	[HttpPost( Name = "UploadFile" )]
	public async Task<IActionResult> Upload( [FromForm] IFormFile formFile, [FromQuery] string pathBase64 )
		{
		string filePath = "";

		if ( string.IsNullOrEmpty( pathBase64 ) )
			{
			return BadRequest( "Empty path" );
			}

		try
			{
			var base64EncodedBytes = System.Convert.FromBase64String( pathBase64 );
			filePath = System.Text.Encoding.UTF8.GetString( base64EncodedBytes );
			if ( !WebMain.TryGetPathInRegistryRoot( _config, filePath, out filePath ) )
				{
				return BadRequest( "Path \"" + filePath + "\" is outside the registry root" );
				}

			DirectoryInfo? dir = ( new FileInfo( filePath ) ).Directory;

			if ( dir == null || !dir.Exists )
				{
				return BadRequest( "Directory \"" + dir + "\" does not exist" );
				}

			if ( formFile.Length > 0 )
				{
				using ( var stream = new FileStream( filePath, FileMode.Create ) )
					{
					await formFile.CopyToAsync( stream );
					}
				}
			else
				{
				return BadRequest( "Empty File" );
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
				return BadRequest( "Cannot upload, Exception: " + ex.Message );
				}
			}


		return Ok( new { Path = filePath } );
		}

	[Authorize( Roles = "Admin, Editor" )]
	[HttpGet( Name = "DownloadFile" )]
	public IActionResult Get( [FromQuery] string pathBase64 )
		{

		string filePath = "";

		if ( string.IsNullOrEmpty( pathBase64 ) )
			{
			return BadRequest( "Empty path" );
			}

		try
			{
			var base64EncodedBytes = System.Convert.FromBase64String( pathBase64 );
			filePath = System.Text.Encoding.UTF8.GetString( base64EncodedBytes );
			if ( !WebMain.TryGetPathInRegistryRoot( _config, filePath, out filePath ) )
				{
				return BadRequest( "Path \"" + filePath + "\" is outside the registry root" );
				}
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

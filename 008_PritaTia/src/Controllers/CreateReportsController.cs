using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Serilog;
using PritaTia.Controllers;
using SoaScapeRep;
using SelroRel;
using SoaScapeUtil;

namespace PritaTia.Controllers;

[Route("api/control/[controller]")]
[ApiController]
public class CreateReportsController : ControllerBase
	{
	private readonly IWebHostEnvironment _environment;
	private readonly ILogger<InfoController> _logger;
	private IConfiguration _config;

	public CreateReportsController( IWebHostEnvironment hostEnvironment, IConfiguration configuration, ILogger<InfoController> logger )
		{
		_environment = hostEnvironment;
		_logger = logger;
		_config = configuration;
		}


	[Authorize(Roles = "Admin, Editor, Approver")]
	[HttpGet(Name = "GetReports")]
	public ActionResult<ServerSideInfo> Get( int idx = 0 )
		{

		bool res = WebMain.BuildServerInfo( User, _config, _environment, out ServerSideInfo sInfo );
		if ( !res )
			{
			return BadRequest( sInfo );
			}

		return doReports( idx, sInfo );

		}

	[Authorize(Roles = "Admin, Editor, Approver")]
	[HttpPost(Name = "PostReports")]
	public ActionResult<ServerSideInfo> Post( int idx = 0 )
		{

		bool res = WebMain.BuildServerInfo( User, _config, _environment, out ServerSideInfo sInfo );
		if ( !res )
			{
			return BadRequest( sInfo );
			}

		return doReports( idx, sInfo );

		}

	private ServerSideInfo doReports( int idx, ServerSideInfo serverInfo )
		{
		switch ( idx )
			{
			case 1:
				WebMain.CreateReports( serverInfo );
				break;
			case 2:
				WebMain.CreateDataJSON( serverInfo );
				break;
			default:
				WebMain.CreateRegistryDCAT( serverInfo );
				break;
			}


		return serverInfo;
		}
	}

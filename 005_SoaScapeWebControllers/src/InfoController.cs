using Microsoft.AspNetCore.Mvc;
using SelroRel;
using SoaScapeWeb;

namespace SoaScapeWeb.Controllers
{
    [ApiController]
    [Route("[controller]")]
    public class InfoController : ControllerBase
    {
        private readonly IWebHostEnvironment _environment;
        private readonly ILogger<InfoController> _logger;
        private IConfiguration _config;
        public InfoController(IWebHostEnvironment hostEnvironment, IConfiguration configuration, ILogger<InfoController> logger)
        {
            _environment = hostEnvironment;
            _logger = logger;
            _config = configuration;
        }

        /// <summary>
        /// Get info object with some server-side details, mainly for testing and general information
        /// <para>
        /// 'idx' is index of information to be returned: 0: base info object, any value greater than 0: base info object including housekeeping state,
        /// 10: Download databasefile.
        /// </para>
        /// </summary>
        /// <param name="idx">Information item to be returned</param>
        /// <returns>Info: base info or housekeeping; or files: DbFile</returns>
        [HttpGet(Name = "GetInfo")]
        public IActionResult Get(int idx = 0)
        {
            // This is checked before the idx > 0 branch, so 10 returns the database file instead
            // of an info object with housekeeping.
            if (idx == 10)
            {
                bool success1 = WebMain.GetDatabasePath(_config, out var dbDir, out var dbFileName);
                if (!success1)
                {
                    // A bad configuration and a missing database file (below) return the same 500
                    // message.
                    return StatusCode(500, "Configuration parameters DbDir and/or DbFileName not correct");
                }
                string filePath = Path.Combine(dbDir.FullName, dbFileName);
                if (!System.IO.File.Exists(filePath))
                {
                    return StatusCode(500, "Configuration parameters DbDir and/or DbFileName not correct");
                }
                try
                {
                    // The whole database file is read into memory. Read failures after the
                    // existence check become a 400, not a 500.
                    return File(System.IO.File.ReadAllBytes(filePath), "application/octet-stream", Path.GetFileName(filePath));
                }
                catch (Exception e)
                {
                    return BadRequest("Cannot download, Exception: " + e.Message);
                }
            }
            else
            {
                HttpContext? context = HttpContext;
                ServerSideInfo info = new ServerSideInfo();

                bool success = WebMain.InsertUserInfo(context, info);

                // insert environment
                success = WebMain.InsertHostEnvironment(_environment, info);
                // config
                success = WebMain.InsertConfig(_config, info);

                string netUser = info.NetUser;
                // Housekeeping state is added only for positive values other than 10. Zero and
                // negative values return the base info.
                if (idx > 0)
                {
                    success = WebMain.InsertHousekeeping(netUser, info);
                }
                return Ok(info);
            }
        }
    }
}

using Microsoft.AspNetCore.Mvc;
using SelroRel;

namespace SoaScapeWeb.Controllers
{
    /// <summary>
    /// Download gateway archive files from the registry on the server. The gateway folder name is passed as parameter.
    /// </summary>
    [Route("control/[controller]")]
    [ApiController]
    public class RegistryController : ControllerBase
    {
        private readonly IWebHostEnvironment _environment;
        private readonly ILogger<InfoController> _logger;
        private IConfiguration _config;
        public RegistryController(IWebHostEnvironment hostEnvironment, IConfiguration configuration, ILogger<InfoController> logger)
        {
            _logger = logger;
            _config = configuration;
            _environment = hostEnvironment;
        }

        /// <summary>
        /// Download file from registry, the gateway folder name is passed as parameter.
        /// <para>
        /// Details on folders, file naming conventions: *.zip is hard-coded.
        /// </para>
        /// return file
        /// </summary>
        /// <param name="gatewayDirName">Gateway folder name</param>
        /// <returns></returns>
        [HttpGet(Name = "DownloadFile2")]
        public IActionResult Get([FromQuery] string gatewayDirName)
        {
            string filePath = "";
            // The folder name is plain text here, not Base64. Null or empty is rejected before any
            // registry lookup.
            if (string.IsNullOrEmpty(gatewayDirName)) { return BadRequest("Empty path"); }
            try
            {
                ServerSideInfo sInfo = WebMain.CreateContextObject(HttpContext, _config,false);
                // If the registry root cannot be resolved, the context object is returned with its
                // error details.
                bool success = WebMain.TryGetRegistryRoot(sInfo, out var registryRoot);
                if (!success) { return BadRequest(sInfo); }
                // The archive path is built from the registry root and folder name by
                // GetGwZipName, the same call compressRegistry in ManageController uses when
                // writing archives.
                filePath = WebMain.GetGwZipName(registryRoot, gatewayDirName);
                // A missing archive answers 400, not 404. File.Exists is also false for
                // directories and for paths that cannot be accessed.
                if (!System.IO.File.Exists(filePath))
                    return BadRequest("File does not exist");
                else
                    return File(System.IO.File.ReadAllBytes(filePath), "application/octet-stream", Path.GetFileName(filePath));
            }
            catch (Exception e)
            {
                if (e is FormatException)
                    return BadRequest("Cannot parse Base64 file path");
                else
                    return BadRequest("Cannot upload, Exception: " + e.Message);
            }
        }
    }
}

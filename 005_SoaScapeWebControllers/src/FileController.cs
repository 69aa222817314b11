using Microsoft.AspNetCore.Mvc;
using SelroRel;
using System.Text;
using System.Text.Json;

namespace SoaScapeWeb.Controllers
{
    /// <summary>
    /// IMPORTANT! Instead of using this controller, use <see cref="ManageController"/>
    /// <para>
    /// Upload and download files to/from server. The path is encded as Base64 string. The separator must be '/'. It is consider both on Windows and Linux systems.
    /// </para>
    /// </summary>
    [ApiController]
    [Route("control/[controller]")]
    public class FileController : ControllerBase
    {
        private readonly IWebHostEnvironment _environment;
        private readonly ILogger<InfoController> _logger;
        private IConfiguration _config;
        public FileController(IWebHostEnvironment hostEnvironment, IConfiguration configuration, ILogger<InfoController> logger)
        {
            _logger = logger;
            _config = configuration;
            _environment = hostEnvironment;
        }

        /// <summary>
        /// Deprecated: Instead use ManageController, see <see cref="ManageController.Upload"/>
        /// <para>
        /// Upload file (registry zip file) to server. This is done at start-up (transfer controller) and runtime (by application).
        /// </para>
        /// </summary>
        /// <param name="formFile"><see cref="IFormFile"/> </param>
        /// <param name="pathBase64">Base64 encoded target path inside the registry root, including file name and extension</param>
        /// <returns>Path of the stored file</returns>
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpPost(Name = "UploadFile")]
        public async Task<IActionResult> Upload([FromForm] IFormFile formFile, [FromQuery] string pathBase64)
        {
            string filePath = "";
            if (string.IsNullOrEmpty(pathBase64)) { return BadRequest("Empty path"); }
            try
            {
                byte[] bytes = Convert.FromBase64String(pathBase64);
                filePath = Encoding.UTF8.GetString(bytes);
                if (!WebMain.TryGetPathInRegistryRoot(_config, filePath, out filePath))
                    return BadRequest("Path \"" + filePath + "\" is outside the registry root");
                DirectoryInfo? directory = new FileInfo(filePath).Directory;
                if (directory == null || !directory.Exists)
                    return BadRequest("Directory \"" + directory + "\" does not exist");
                if (formFile.Length > 0)
                {
                    using (var stream = new FileStream(filePath, FileMode.Create))
                    {
                        await formFile.CopyToAsync(stream);
                        return Ok(new ApiList<string>(filePath));
                    }
                }
                return BadRequest("Empty File");
            }
            catch (Exception e)
            {
                if (e is FormatException)
                    return BadRequest("Cannot parse Base64 file path");
                else
                    return BadRequest("Cannot upload, Exception: " + e.Message);
            }
        }

        /// <summary>
        /// Deprecated: Instead use RegistryController, see <see cref="RegistryController.Get(string)"/>
        /// <para>
        /// Download file from server
        /// </para>
        /// <para>
        /// The path is the Base64 encoded absolute file path inside the registry root (with separator '/'), e.g. "/srv/registry/data/gw1.zip". The file extend must be included
        /// </para>
        /// </summary>
        /// <param name="pathBase64">Base64 encoded absolute file path</param>
        /// <returns>file</returns>
        [HttpGet(Name = "DownloadFile")]
        public IActionResult Get([FromQuery] string pathBase64)
        {
            string filePath = "";
            if (string.IsNullOrEmpty(pathBase64)) { return BadRequest("Empty path"); }
            try
            {
                var bytes = Convert.FromBase64String(pathBase64);
                filePath = Encoding.UTF8.GetString(bytes);
                if (!WebMain.TryGetPathInRegistryRoot(_config, filePath, out filePath))
                    return BadRequest("Path \"" + filePath + "\" is outside the registry root");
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
                    return BadRequest("Cannot download, Exception: " + e.Message);
            }
        }
    }
}

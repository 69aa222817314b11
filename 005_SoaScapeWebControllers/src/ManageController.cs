using Microsoft.AspNetCore.Mvc;
using SelroRel;
using System.Text;
using System.Text.Json;

namespace SoaScapeWeb.Controllers
{
    /// <summary>
    /// Wrapper class, see <see cref="ManageController.Upload(SoaScapeWeb.Controllers.FileInputPackage)"/>
    /// </summary>
    public class FileInputPackage
    {
        /// <summary>
        /// Serialized file (zip file) to be stored on server
        /// </summary>
        public IFormFile File { get; set; }
        /// <summary>
        /// base64 encoded target path inside the registry root, or "#db" for the database file
        /// </summary>
        public string Param { get; set; }
    }
    /// <summary>
    /// Management controller, uploading files to and downloading files from the server. Compress regsitry files on the server. 
    /// </summary>
    [Route("control/[controller]")]
    [ApiController]
    public class ManageController : ControllerBase
    {
        private readonly IWebHostEnvironment _environment;
        private readonly ILogger<InfoController> _logger;
        private IConfiguration _config;
        public ManageController(IWebHostEnvironment hostEnvironment, IConfiguration configuration, ILogger<InfoController> logger)
        {
            _logger = logger;
            _config = configuration;
            _environment = hostEnvironment;
        }

        /// <summary>
        /// Upload file (registry zip file) to server. This is done at start-up (transfer controller) and runtime (by application). The target file path, inside the registry root, is submitted base64 encoded as parameter;
        /// the parameter "#db" selects the database file given by configuration.
        /// </summary>
        /// <param name="package">Wrapper class with file object and option: see <see cref="FileInputPackage.Param"/></param>
        /// <returns>Path of the stored file, or other info</returns>
        [HttpPost(Name = "UploadFile2")]
        public async Task<IActionResult> Upload([FromForm] FileInputPackage package)
        {
            string filePath = "";
            var commBase64 = package.Param; // this is just the optional path, because only one form parameter is allowed
            if (string.IsNullOrWhiteSpace(commBase64))
            {
                return BadRequest("Empty path");
            }
            try
            {
                byte[] bytes = Convert.FromBase64String(commBase64);
                filePath = Encoding.UTF8.GetString(bytes);
                DirectoryInfo? directory;
                if (filePath[0] == '#')
                {
                    if (!filePath.Equals("#db"))
                    {
                        return BadRequest("Parameter not equal to #db and it is not a correct file-path");
                    }
                    // return file name and path, used by DB sync tool
                    bool success = WebMain.GetDatabasePath(_config, out directory, out var dbFileName);
                    if (!success)
                    {
                        return StatusCode(500, "Configuration parameters DbDir and/or DbFileName not correct");
                    }
                    filePath = Path.Combine(directory.FullName, dbFileName);
                }
                else
                {
                    if (!WebMain.TryGetPathInRegistryRoot(_config, filePath, out filePath))
                        return BadRequest("Path \"" + filePath + "\" is outside the registry root");
                    directory = new FileInfo(filePath).Directory;
                }

                if (directory == null || !directory.Exists)
                {
                    return BadRequest("Directory \"" + directory + "\" does not exist");
                }
                var formFile = package.File;
                if (formFile != null && formFile.Length > 0)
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
        /// Use this method to control server: Get registry status information, recompress gateway/cockpit folder, author password encryption.
        /// <para>
        /// The method parameter is of type <see cref="NetCommandManage"/>, and the property <see cref="NetCommandManage.Lists"/> is accessed with key "gateways",
        /// i.e. NetCommandManage.Lists["gateways"]
        /// </para>
        /// <para>
        /// Commands (useful for the transfer controller and "optimization controller"):
        /// <para>
        /// - ApiRegState: Only pass a list of gateway folders in <see cref="NetCommandManage"/>, <see cref="NetCommandManage.Lists"/> using the key "gateways" and get a status information per gateway/cockpit.
        /// </para>
        /// <para>
        /// - ApiRecompressRegistry: Only pass a list of gateway folders in <see cref="NetCommandManage"/>, <see cref="NetCommandManage.Lists"/> using the key "gateways" and recompress the gateway/cockpit folder of each gateway.
        /// </para>
        /// <para>
        /// - ApiAuthor: Just get a newly encrypted transfer password back, useful for transfer controller authoring
        /// </para>
        /// </para>
        /// </summary>
        /// <param name="commBase64">Command and parameters</param>
        /// <returns>Depending on command requested</returns>
        [HttpGet(Name = "ManageGet")]
        public async Task<IActionResult> Get([FromQuery] string commBase64)
        {
            SelroRel.ServerSideInfo serverInfo = createResponseObject();
            bool success = tryGetCommand(serverInfo, commBase64, out var comm);
            if (!success) { return BadRequest(serverInfo); }
            success = WebMain.TryGetRegistryRoot(serverInfo, out var registryRoot);
            if (!success) { return BadRequest(serverInfo); }
            switch (comm.Command)
            {
                case ApiCommandManage.ApiAuthor:
                    success = NetUtil.Encrypt(WebMain.RegistryPassword, out var password);
                    if (!success) { return BadRequest(serverInfo); }
                    return Ok(password);
                case ApiCommandManage.ApiRecompressRegistry:
                    success = compressRegistry(registryRoot, comm.Lists["gateways"], serverInfo);
                    if (!success) { return BadRequest(serverInfo); }
                    break;
                case ApiCommandManage.ApiRegState:
                    var apiRegInfo = WebMain.GetRegistryState(serverInfo, comm.Lists["gateways"]);
                    if (apiRegInfo == null)
                        return BadRequest("No gateway folders submitted in request");
                    if (serverInfo.Status)
                        return Ok(apiRegInfo);
                    else
                        return BadRequest(serverInfo);
                default:
                    await justTesting();
                    break;
            }
            serverInfo.Status = true;
            return Ok(serverInfo);
        }

        private bool compressRegistry(string registryRoot, List<string> gatewayDirNames, SelroRel.ServerSideInfo sInfo)
        {
            foreach (var gwName in gatewayDirNames)
            {
                var dirName = WebMain.GetGwPath(registryRoot, gwName);
                if (!Directory.Exists(dirName))
                {
                    sInfo.Status = false;
                    sInfo.ServerErrors.Add("Directory not found \"" + dirName + "\"");
                    return false;
                }
            }
            try
            {
                foreach (var gwName in gatewayDirNames)
                {
                    var dirName = WebMain.GetGwPath(registryRoot, gwName);
                    var directoryPath = dirName;
                    var fileName = WebMain.GetGwZipName(registryRoot, gwName);
                    List<string> subMessages = new List<string>();
                    UtilZip.PackDirectory(directoryPath, WebMain.RegistryPassword, fileName, out subMessages);
                    if (subMessages.Count > 0)
                    {
                        sInfo.Response.Add("Zip file " + fileName + " created, but there were error messages");
                        sInfo.Response.AddRange(subMessages);
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                sInfo.ServerErrors.Add("Error while compressing, Exception: " + e.Message);
                sInfo.Status = false;
                return false;
            }
        }

        private async Task justTesting()
        {
        }

        private ServerSideInfo createResponseObject()
        {
            HttpContext? context = HttpContext;
            ServerSideInfo info = new ServerSideInfo();

            bool success = WebMain.InsertUserInfo(context, info);
            success = WebMain.InsertConfig(_config, info);

            string netUser = info.NetUser;
            info.DbHousekeeping = null;
            return info;
        }

        private bool tryGetCommand(ServerSideInfo sInfo, string commBase64, out NetCommandManage comm)
        {
            comm = null;
            if (string.IsNullOrEmpty(commBase64))
            {
                sInfo.ServerErrors.Add("no command (query string missing)");
                sInfo.Status = false;
                return false;
            }
            try
            {
                var bytes = Convert.FromBase64String(commBase64);
                var jsonString = Encoding.UTF8.GetString(bytes);
                var options = new JsonSerializerOptions();
                options.PropertyNameCaseInsensitive = true;
                comm = JsonSerializer.Deserialize<NetCommandManage>(jsonString, options);
                if (comm.Command == ApiCommandManage.ApiNone)
                {
                    sInfo.ServerErrors.Add("Command is \"None\"");
                    sInfo.Status = false;
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                string error = (e is FormatException) ? "Cannot parse Base64 string" : "Cannot deserialize, Exception: " + e.Message;
                sInfo.ServerErrors.Add(error);
                sInfo.Status = false;
                return false;
            }
        }
    }
}

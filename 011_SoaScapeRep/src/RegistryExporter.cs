/*
 * Writes a domain's deployed services as a JSON array to a fixed file under a per-domain folder
 * beneath the output root. The constructor checks that the root exists. The export opens a log,
 * gets or creates the folder, and serializes each service through one reused surrogate object. It
 * writes the brackets and commas by hand so the file forms one valid array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Unicode;
using SelroRel;
using SyraRa;

namespace SoaScapeRep;

public class RegistryExporter : ReportUtilCommon
{
    public const string DCAT_DIR = "DCAT_API";
    public const string DCAT_FILE = "api_registry.json";

    /// <summary>
    /// Throws instead of returning false when the root folder is missing, so no exporter is built
    /// over an absent root.
    /// </summary>
    public RegistryExporter(string outputRoot)
    {
        LastError = "";
        if (!Directory.Exists(outputRoot))
        {
            throw new Exception($"Data folder path: \"{outputRoot}\" does not exist!");
        }
        m_dataRoot = outputRoot;
    }
    public bool GetSeralizedApiRegistry(ServiceDomainEntity dom, string dbPath)
    {
        DirectoryInfo? catalogDir;
        DirectoryInfo? loggingDir = getLoggingDirectory();

        OutputLog.OPEN_LOG("reportApiCatalogLog", loggingDir);

        catalogDir = GetDcatOutputDir(dom.Name);
        // Returns false without creating or writing the file when the folder cannot be obtained.
        if (catalogDir == null)
        {
            return false;
        }

        OutputLog.LOG($"Writing API Catalog", OutputLog.LOG_TYPE.INFO);

        string jsonFilePath = Path.Combine(catalogDir.FullName, DCAT_FILE);
        List<ServiceEntity> apis = dom.DeployedServices;
        ApiSurrogate apiSurrogate = new ApiSurrogate();

        using StreamWriter streamWriter = new StreamWriter(jsonFilePath);
        streamWriter.WriteLine("[");

        // A comma goes before every element except the first, so three services give "[", a, ",",
        // b, ",", c, "]".
        bool isFirst = true;
        foreach (ServiceEntity api in apis)
        {
            // Reusing one instance is sound because UpdateFromApi overwrites every property and
            // replaces EndPoints with a new list.
            apiSurrogate.UpdateFromApi(api);
            string json = JsonSerializer.Serialize(apiSurrogate);
            if (!isFirst)
            {
                streamWriter.WriteLine(",");
            }
            else
            {
                isFirst = false;
            }
            streamWriter.Write(json);
        }
        streamWriter.WriteLine("]");
        return true;
    }

    public DirectoryInfo? GetDcatOutputDir(string domainName)
    {
        return getOrCreateDirectory(Path.Combine(m_dataRoot, DCAT_DIR, domainName), "Could not get output directory for DCAT");
    }

    /// <summary>
    /// Builds the same path the exporter writes to, without touching the disk.
    /// </summary>
    public static string GetDcatFile(string dataRoot, string domainName)
    {
        return Path.Combine(dataRoot, DCAT_DIR, domainName, DCAT_FILE);
    }
}

class ApiSurrogate()
{
    public string Name { get; private set; } = String.Empty;
    public string? Version { get; private set; }
    public string Uuid { get; private set; } = String.Empty;
    public string Description { get; private set; } = String.Empty;
    public string? Link { get; private set; }
    public List<string> EndPoints { get; private set; } = new();

    public void UpdateFromApi(ServiceEntity api)
    {
        ServiceEntity service = api.Service;
        Name = service.Name;
        Version = api.Version;
        Uuid = api.Uuid;
        Description = service.Description;
        Link = api.InfoURL;
        EndPoints = new List<string>();

        foreach (EndpointEntity endPointEntity in api.Endpoints)
        {
            // Only endpoints reached through an intermediary are listed, as
            // "intermediaryName::resolutionPath"; direct endpoints are skipped.
            if (endPointEntity.Intermediary != null && !endPointEntity.IsDirectEndpoint)
            {
                EndPoints.Add($"{endPointEntity.Intermediary.Name}::{endPointEntity.ResolutionPath}");
            }
        }
    }
}

using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SelroRel;
using SoaScapeRep;
using Xunit;

public class SoaScapeRepTests
{
    /// <summary>The sample model with Invoice also reached through the gateway "gw", saved and loaded.</summary>
    static string savedWithGateway() => SavedSampleDb.Load(m =>
    {
        SoaBrowser.AddRegistryEntity("registry", "x", "https://registry.local", "", "", "");
        var gw = SoaBrowser.AddIntermediary("gw", m.Dom, IntermediaryEntity.API_GATEWAY, "gwdir");
        SoaBrowser.AddEndpointFromRegistry(new EndpointRegistry(gw, m.Dom, "invoice-api", "g1", "1", "1", "/invoice",
            "https://gw.example/invoice", urlRegistryFolder: "invoice/v1"), m.ServiceDep);
    });

    static string[][] csv(string file) => File.ReadAllLines(file).Select(l => l.Split(',')).ToArray();

    [Fact]
    public void DataStructWritesDependenciesPropertiesAndDescriptions()
    {
        string dir = SavedSampleDb.Load();
        SoaBrowser.AllApplications.Single(a => a.Name == "Billing").Description = "Bills the customers";
        var rds = new ReportDataStruct(dir);
        Assert.True(rds.WriteDependencies());
        Assert.True(rds.WriteProperties(null, false, true));
        Assert.True(rds.WriteDescriptions(null, false, true));

        string outline(string kind, string file) => Path.Combine(dir, kind, "_outline", file);
        var shop = JObject.Parse(File.ReadAllText(outline("dependencies", "Sales~Shop.JSON")));
        Assert.Equal("Shop", (string)shop["Title"]);
        Assert.Equal(new[] { "Billing", "Orders", "Shop" }, shop["Models"][0]["Nodes"].Select(n => (string)n["Name"]).OrderBy(n => n));
        Assert.True(File.Exists(Path.Combine(dir, "dependencies", "PROD", "Sales~Billing~1.0~PROD~billing-prod.JSON")));
        // the hierarchy: Sales > Billing > Invoice, consumed by Shop
        var tree = JObject.Parse(File.ReadAllText(outline("dependencies", "SoaEntitiesHierarchy.JSON")));
        var billing = tree.Descendants().OfType<JObject>().First(o => (string)o["text"] == "Billing");
        var invoice = billing["children"].Single(c => (string)c["text"] == "Invoice");
        Assert.Equal("Shop", (string)invoice["children"].Single()["text"]);

        var props = JArray.Parse(File.ReadAllText(outline("properties", "PropTable.JSON")));
        Assert.Contains(props, row => row.Any(p => (string)p["name"] == "Name" && (string)p["value"] == "Billing")
            && row.Any(p => (string)p["name"] == "Description" && (string)p["value"] == "Bills the customers"));
        Assert.Equal("Shop", (string)JArray.Parse(File.ReadAllText(Path.Combine(dir, "properties", "PROD", "Sales~Shop~2.0~PROD~shop-prod.JSON")))[0]["value"]);
        Assert.Equal("Bills the customers", File.ReadAllText(outline("descriptions", "Sales~Billing.txt")));

        Assert.Throws<Exception>(() => new ReportDataStruct(Path.Combine(dir, "none")));
        SoaBrowser.InitializeModel();
        Assert.False(rds.WriteDependencies());
        Assert.False(rds.WriteProperties(Path.Combine(dir, "none.db")));
        Assert.False(rds.WriteDescriptions(Path.Combine(dir, "none.db")));
    }

    [Fact]
    public void RegistryExporterWritesTheDcatFileThatGetDcatFileFinds()
    {
        string dir = savedWithGateway();
        var exporter = new RegistryExporter(dir);
        Assert.True(exporter.GetSeralizedApiRegistry(SoaBrowser.GetServiceDomain("PROD"), SavedSampleDb.DbFile(dir)));

        string file = RegistryExporter.GetDcatFile(dir, "PROD");
        Assert.Equal(Path.Combine(dir, "DCAT_API", "PROD", "api_registry.json"), file);
        var api = JArray.Parse(File.ReadAllText(file)).Single();
        Assert.Equal("Invoice", (string)api["Name"]);
        Assert.Equal("1", (string)api["Version"]);
        Assert.Equal(SoaBrowser.AllDeployedServices.Single().Uuid, (string)api["Uuid"]);
        Assert.Equal(new[] { "gw::/invoice" }, api["EndPoints"].Select(e => (string)e));

        Assert.Throws<Exception>(() => new RegistryExporter(Path.Combine(dir, "none")));
    }

    [Fact]
    public void ReportUtilWritesTheTabularReports()
    {
        string dir = savedWithGateway();
        string translations = Path.Combine(dir, "translations.json");
        File.WriteAllText(translations, "{ \"Application\": \"Anwendung\", \"Consumer\": \"Verbraucher\" }");
        var reports = new ReportUtil(dir, translations) { RegistryURL = "https://registry.example/api", ReportsFolder = "tables" };
        var info = new ServerSideInfo();
        SoaBrowser.InitializeModel();   // WriteReports loads the database itself
        Assert.True(reports.WriteReports(info, "tester", SavedSampleDb.DbFile(dir), true, false, true, true), reports.LastError);
        Assert.Empty(info.ServerErrors);
        Assert.Contains("Tabular report files written: 5", info.Response);

        string table(string sub, string file) => Path.Combine(dir, "tables", sub, file);
        Assert.Equal(new[] { "Business Unit", "Anwendung", "Description" }, csv(table("_outline", "Applications.csv"))[0]);
        Assert.Contains(csv(table("_outline", "Services.csv")), r => r.SequenceEqual(new[] { "Billing", "Invoice", "", "Shop" }));
        Assert.Contains(csv(table("PROD", "Applications.csv")), r => r[1] == "Shop" && r[2] == "2.0");
        // the gateway endpoint's address is under RegistryURL; the direct one has none
        var services = csv(table("PROD", "Services.csv"));
        Assert.Contains(services, r => r.SequenceEqual(new[] { "Billing", "Invoice", "1", "invoice-api", "https://gw.example/invoice", "https://registry.example/api/invoice/v1" }));
        Assert.Contains(services, r => r[3] == "direct_endpoint" && r[5] == "");
        var consumers = csv(table("PROD", "Consumers.csv"));
        Assert.Equal("Verbraucher", consumers[0][3]);
        Assert.Contains(consumers, r => r[0] == "Invoice" && r[3] == "Shop");

        // a reports folder that cannot be made, and no model with no database
        string blocked = Path.Combine(dir, "translations.json", "reports");
        info = new ServerSideInfo();
        Assert.False(new ReportUtil(blocked, null).WriteReports(info, "tester", null, true, false, true, false));
        Assert.Contains(info.ServerErrors, e => e.StartsWith("Could not get output directory for tabular reports: "));
        SoaBrowser.InitializeModel();
        info = new ServerSideInfo();
        Assert.False(new ReportUtil(dir, null).WriteReports(info, "tester", Path.Combine(dir, "none.db"), true, false, true, false));
        Assert.Empty(info.Response);
    }
}

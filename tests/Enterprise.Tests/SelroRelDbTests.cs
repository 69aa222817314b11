using System.IO;
using System.Linq;
using SelroRel;
using SyraRa;
using Xunit;

public class SelroRelDbTests
{
    static string newDbFile(string name)
    {
        string dir = Path.Combine(Path.GetTempPath(), "selrorel-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        OutputLog.CLOSE_LOG();
        OutputLog.OPEN_LOG("SelroRelDb", dir);
        return Path.Combine(dir, name);
    }

    static void save()
    {
        var dbUtil = new UtilDB(SoaBrowser.ConnectionString);
        bool saved = SoaBrowserProxy.SaveEntireDB(dbUtil, out string err, true);
        dbUtil.Dispose();
        OutputLog.CLOSE_LOG();
        Assert.True(saved, err);
    }

    [Fact]
    public void CreatedDatabaseLoadsWithHomeOrganization()
    {
        string file = newDbFile("new.db");
        Assert.True(SoaBrowserProxy.CreateNewDB(file, "Acme"));
        Assert.True(SoaBrowser.LoadDB(file), SoaBrowser.LastError);
        Assert.Equal("Acme", SoaBrowser.HomeOrganization.Name);
        Assert.Contains(SoaBrowser.AllBusinessUnits, b => b.Organization == SoaBrowser.HomeOrganization);
    }

    [Fact]
    public void SavedModelLoadsBackTheSame()
    {
        string file = newDbFile("model.db");
        SoaBrowserProxy.CreateNewDB(file, "Acme");
        SoaBrowser.LoadDB(file);
        var m = new SampleModel(true);
        string billingUuid = m.Provider.Uuid;
        save();

        Assert.True(SoaBrowser.LoadDB(file), SoaBrowser.LastError);
        var billing = SoaBrowser.AllApplications.Single(a => a.Name == "Billing");
        Assert.Equal(billingUuid, billing.Uuid);
        Assert.Equal("Sales", billing.BusinessUnit.Name);
        var invoice = billing.Services.Single();
        Assert.Equal("Invoice", invoice.Name);
        var shopDep = SoaBrowser.AllDeployedApplications.Single(a => a.OriginAppl.OriginAppl.Name == "Shop");
        Assert.Contains(invoice.ServiceVersions.Single(), shopDep.OriginAppl.ConsumedServices);
        Assert.Single(SoaBrowser.AllRuntimeLinks, l => l.Consumer == shopDep);
        var host = SoaBrowser.AllHosts.Single();
        Assert.Equal("10.0.0.5", host.Addresses.Single().Address);
        Assert.Contains(SoaBrowser.AllDeployedApplications.Single(a => a.OriginAppl.OriginAppl.Name == "Billing"), host.Applications);
        Assert.Contains(SoaBrowser.AllConnectors.Single().SinkApps, a => a.OriginAppl.Name == "Shop");

        // the address column is stored encrypted
        var raw = new UtilDB(SoaBrowser.ConnectionString);
        Assert.True(raw.Load("SELECT * FROM Address", ""));
        Assert.NotEqual("10.0.0.5", (string)raw.DataSet.Tables[0].Rows[0]["address"]);
        raw.Dispose();
    }
}

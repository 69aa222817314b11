using System.Data;
using System.IO;
using System.Linq;
using System;
using System.Windows.Forms;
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

    static string savedModel() => SavedSampleDb.DbFile(SavedSampleDb.Load());

    static DataTable table(string file, string sql)
    {
        var db = new UtilDB("Data Source=" + file + ";Version=3;");
        Assert.True(db.Load(sql, ""), db.LastError);
        var t = db.DataSet.Tables[0];
        db.Dispose();
        return t;
    }

    [Fact]
    public void HousekeepingReadsBackWhatTheSaveWrote()
    {
        string file = newDbFile("model.db");
        SoaBrowserProxy.CreateNewDB(file, "Acme");
        SoaBrowser.LoadDB(file);
        Housekeeping.SetBackupPathToDb("/backups/b1.db");
        save();

        Assert.True(SoaBrowser.LoadHousekeepingFromDB(file));
        Assert.Equal(Environment.UserName, Housekeeping.User);
        Assert.Equal(Housekeeping.CurrentProductVersion(), Housekeeping.ProductVersionDB);
        Assert.Contains(DateTime.Now.Year.ToString(), Housekeeping.LastSaveTimeDate);
        var grid = new DataGridView();
        grid.Columns.Add("k", "k");
        grid.Columns.Add("v", "v");
        Assert.True(Housekeeping.PopulateOwnDataGrid(grid));
        Assert.Equal("SAVED BY USER", grid.Rows[2].Cells[0].Value);
        Assert.Equal(Environment.UserName, grid.Rows[2].Cells[1].Value);
        Assert.Equal("/backups/b1.db", grid.Rows[5].Cells[1].Value);
        // user and machine are stored encrypted
        Assert.DoesNotContain("<user>" + Environment.UserName + "<", (string)table(file, "SELECT * FROM Housekeeping").Rows[0]["xml"]);
    }

    [Fact]
    public void LockAndUnlock()
    {
        string file = savedModel();
        SoaBrowser.LoadDB(file);
        string lockXml() => (string)table(file, "SELECT * FROM Housekeeping WHERE id = 1").Rows[0]["xml"];

        // a save leaves the database locked
        Assert.True(Housekeeping.IsDatabaseLocked(lockXml(), out bool locked, out _));
        Assert.True(locked);
        Assert.False(SoaBrowserProxy.LockDB(out string reason));
        Assert.Contains("already locked", reason);

        Assert.True(SoaBrowserProxy.UnlockDB(out reason), reason);
        Housekeeping.IsDatabaseLocked(lockXml(), out locked, out _);
        Assert.False(locked);
        Assert.False(SoaBrowserProxy.UnlockDB(out reason));

        Assert.True(SoaBrowserProxy.LockDB(out reason), reason);
        Housekeeping.IsDatabaseLocked(lockXml(), out locked, out _);
        Assert.True(locked);
        Assert.False(Housekeeping.IsDatabaseLocked("<lock/>", out _, out _));
    }

    [Fact]
    public void AnonymizedCopyHasOtherNames()
    {
        string file = savedModel();
        string copy = Path.Combine(Path.GetDirectoryName(file), "anon.db");
        File.Copy(file, copy);
        SoaBrowser.LoadDB(file);
        Assert.True(SoaBrowserProxy.LockDB(out _, true));
        var dbUtil = new UtilDB("Data Source=" + copy + ";Version=3;");
        Assert.True(SoaBrowserProxy.SaveAnonymizedDB(dbUtil, false));
        dbUtil.Dispose();

        var names = table(copy, "SELECT name FROM Application").Rows.Cast<DataRow>().Select(r => (string)r[0]).ToList();
        Assert.Equal(2, names.Count);
        Assert.DoesNotContain("Billing", names);
        Assert.DoesNotContain("Shop", names);
        Assert.Contains("Billing", table(file, "SELECT name FROM Application").Rows.Cast<DataRow>().Select(r => (string)r[0]));
    }

    [Fact]
    public void UpgradeBringsAnOlderLayoutUp()
    {
        string file = newDbFile("old.db");
        SoaBrowserProxy.CreateNewDB(file, "Acme");
        var db = new UtilDB("Data Source=" + file + ";Version=3;");
        foreach (string t in new[] { "ApplicationApplComposite", "ApplComposite", "DeployedApplicationConnector", "ApplicationVersionConnector", "DeployedConnector", "Connector" })
            db.ExecuteScalar("DROP TABLE " + t);
        db.ExecuteScalar("ALTER TABLE RuntimeRegistry DROP COLUMN url2");
        db.Dispose();

        Assert.True(SoaBrowser.LoadHousekeepingFromDB(file));
        Assert.True(SoaBrowserProxy.UpgradeDB(file, true, out bool changed));
        Assert.True(changed);
        Assert.True(table(file, "SELECT * FROM RuntimeRegistry").Columns.Contains("url2"));
        Assert.True(table(file, "SELECT * FROM Connector").Columns.Contains("uuidExt"));

        // the upgraded database takes a full model with connectors and composites
        Assert.True(SoaBrowser.LoadDB(file), SoaBrowser.LastError);
        var m = new SampleModel(true);
        SoaBrowser.AddCompositeAppl("Suite", "", m.Bu, m.Provider);
        save();
        Assert.True(SoaBrowser.LoadDB(file));
        Assert.Single(SoaBrowser.AllConnectors);
        Assert.Contains(SoaBrowser.AllComposites.Single().Applications, a => a.Name == "Billing");
    }

    [Fact]
    public void VerifyRepairSurvivesSaveAndLoad()
    {
        string file = savedModel();
        SoaBrowser.LoadDB(file);
        SoaBrowser.AddCompositeAppl("Hollow", "", SoaBrowser.AllBusinessUnits.First(b => b.Name == "Sales"));
        Assert.True(SoaBrowser.VerifyAll(true, out _) > 0);
        save();
        SoaBrowser.LoadDB(file);
        Assert.DoesNotContain(SoaBrowser.AllComposites, c => c.Name == "Hollow");
        Assert.DoesNotContain(SoaBrowser.VerifyDB(false, out _), s => s.Contains("has no Applications"));
    }

    [Fact]
    public void EntitiesFillTheirGrids()
    {
        SoaBrowser.LoadDB(savedModel());
        var grid = new DataGridView();
        grid.Columns.Add("k", "k");
        grid.Columns.Add("v", "v");
        var billing = SoaBrowser.AllApplications.Single(a => a.Name == "Billing");
        Assert.True(billing.PopulateOwnDataGrid(grid));
        Assert.Contains(grid.Rows.Cast<DataGridViewRow>(), r => "Billing".Equals(r.Cells[1].Value));
        var host = SoaBrowser.AllHosts.Single();
        Assert.True(host.PopulateOwnDataGrid(grid));
        Assert.Contains(grid.Rows.Cast<DataGridViewRow>(), r => (r.Cells[1].Value as string ?? "").Contains("10.0.0.5"));
        var contact = SoaBrowser.AddAdministrator(billing.BusinessUnit, "Alice");
        Assert.True(contact.PopulateOwnDataGrid(grid));
        object row(string label) => grid.Rows.Cast<DataGridViewRow>().Single(r => label.Equals(r.Cells[0].Value)).Cells[1].Value;
        Assert.Equal(billing.BusinessUnit.Organization.Name, row("Organization"));
        Assert.Equal(billing.BusinessUnit.Name, row("Business Unit"));
    }

    [Fact]
    public void LoadRefusesMissingAndForeignFiles()
    {
        string missing = newDbFile("none.db");
        Assert.False(SoaBrowser.LoadDB(missing));
        Assert.False(SoaBrowser.LoadHousekeepingFromDB(missing));
        Assert.False(string.IsNullOrEmpty(SoaBrowser.LastError));

        string text = newDbFile("text.db");
        File.WriteAllText(text, "this is not a database");
        Assert.False(SoaBrowser.LoadDB(text));
    }
}

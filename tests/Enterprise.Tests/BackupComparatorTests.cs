using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using BackupComparator;
using SelroRel;
using Xunit;

public class BackupComparatorTests
{
    static object call(Form1 form, string method, params object[] args) =>
        typeof(Form1).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);

    [Fact]
    public void CompareReportsWhatDiffers()
    {
        // Shop also uses Customer: its direct endpoint, like Invoice's, has no uuid of its own
        string dir = SavedSampleDb.Load(m =>
        {
            var customer = SoaBrowser.AddServiceVersion(SoaBrowser.AddService(m.Provider, "Customer"), m.ProviderVer, "1");
            SoaBrowser.AddRuntimeUse(m.ConsumerDep, SoaBrowser.AllDirectEndpointsDB.Single(e => e.Parent.OriginService == customer), SourcePolicy.User, SourceLog.None);
            SoaBrowser.GetOrCreatePolicyKey(new ApiUseInfo.IpRangeRestriction { IpRange = "10.9.0.0/16" }, SoaBrowser.AddServiceDomain("TEST"));
        });
        string first = SavedSampleDb.DbFile(dir), second = Path.Combine(dir, "second.db");
        File.Copy(first, second);
        // the second database: one application more, one renamed, one runtime use less, a domain renamed
        Assert.True(SoaBrowser.LoadDB(second));
        SoaBrowser.AllServiceDomains.Single(d => d.Name == "TEST").Rename("QA");
        SoaBrowser.AddApplication(SoaBrowser.AllBusinessUnits.First(b => b.Name == "Sales"), "Extra");
        SoaBrowser.AllRuntimeLinks.Single(l => l.Consumed.Parent.Name == "Customer").Delete();
        Assert.True(SoaBrowser.AllApplications.Single(a => a.Name == "Shop").Rename("WebShop"));
        var dbUtil = new UtilDB(SoaBrowser.ConnectionString);
        Assert.True(SoaBrowserProxy.SaveEntireDB(dbUtil, out string err, true), err);
        dbUtil.Dispose();
        SyraRa.OutputLog.SetLogDirectoryPath(dir);

        string report;
        using (var form = new Form1())
        {
            call(form, "trySetFirstFile", first);
            call(form, "trySetSecondFile", second);
            call(form, "buttonCompare_Click", null, EventArgs.Empty);
            report = ((TextBox)typeof(Form1).GetField("textOut", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form)).Text;
            // the compare hands OutputLog the form's text box: take it back for the other tests
            SyraRa.OutputLog.Initialize(null);
        }
        Assert.Contains("found only in the second DB (1)", report);
        Assert.Contains("Extra", report);
        Assert.Contains(">> Names different: Shop != WebShop", report);
        Assert.Contains("Hosts not different", report);
        Assert.Contains("Runtime API use -- found only in the first DB (1)", report);
        Assert.Contains("Ip Address Ranges in \"TEST\" -- found only in the first DB (1)", report);
        string log = Directory.GetFiles(dir, "DbComparison*").Single();
        Assert.Contains("Extra", File.ReadAllText(log));
    }

    [Fact]
    public void BackupsAreGroupedByDay()
    {
        string dir = Path.Combine(Path.GetTempPath(), "backups-" + Path.GetRandomFileName()) + Path.DirectorySeparatorChar;
        Directory.CreateDirectory(dir);
        // names of one day, in an order that is not the directory's here
        string[] firstDay = { "backup_20240101_12-00-00.db", "backup_20240101_09-00-00.db", "backup_20240101_10-00-00.db" };
        foreach (string name in firstDay.Concat(new[] { "backup_20240102_11-30-00.db", "other.db", "backup_short.db" }))
            File.WriteAllText(dir + name, "x");
        foreach (string name in firstDay)
        {
            File.SetCreationTime(dir + name, new DateTime(2024, 1, 1, 10, 0, 0));
            File.SetLastWriteTime(dir + name, new DateTime(2024, 1, 1, 10, 0, 0));
        }
        BackupComparator.Properties.Settings.Default.BackupDirectory = dir;

        Assert.True(Util.GetBackupContents(out var days, out var foreign));
        var day = days[new DateTime(2024, 1, 1).ToString("yyyy-MM-dd, dddd")];
        Assert.Equal(new[] { "backup_20240101_09:00:00.db", "backup_20240101_10:00:00.db", "backup_20240101_12:00:00.db" }, day.Select(b => b.DateAndTime));
        Assert.Equal(4, days.Values.Sum(l => l.Count));
        Assert.Equal(new[] { "backup_short.db", "other.db" }, foreign.Select(f => f.DateAndTime));

        BackupComparator.Properties.Settings.Default.BackupDirectory = dir + "missing";
        Assert.False(Util.GetBackupContents(out _, out _));
    }
}

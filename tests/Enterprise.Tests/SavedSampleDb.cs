using System;
using System.IO;
using SelroRel;
using SyraRa;
using Xunit;

/// <summary>
/// The sample model saved by SelroRel in a fresh temp folder and loaded back, for the report and
/// exchange tests.
/// </summary>
static class SavedSampleDb
{
    /// <summary>
    /// Returns the folder, which holds the database file model.db; extra adds to the sample model
    /// before the save.
    /// </summary>
    public static string Load(Action<SampleModel> extra = null)
    {
        string dir = Path.Combine(Path.GetTempPath(), "soarep-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        string file = DbFile(dir);
        OutputLog.CLOSE_LOG();
        Assert.True(SoaBrowserProxy.CreateNewDB(file, "Acme"));
        Assert.True(SoaBrowser.LoadDB(file), SoaBrowser.LastError);
        var m = new SampleModel(true);
        extra?.Invoke(m);
        var dbUtil = new UtilDB(SoaBrowser.ConnectionString);
        Assert.True(SoaBrowserProxy.SaveEntireDB(dbUtil, out string err, true), err);
        dbUtil.Dispose();
        Assert.True(SoaBrowser.LoadDB(file), SoaBrowser.LastError);
        return dir;
    }

    public static string DbFile(string dir) => Path.Combine(dir, "model.db");
}

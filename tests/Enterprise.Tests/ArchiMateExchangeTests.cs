using System.IO;
using System.Linq;
using System.Xml.Linq;
using ArchiMateExchange;
using SelroRel;
using SyraRa;
using Xunit;

public class ArchiMateExchangeTests
{
    /// <summary>The element names of an ArchiMate exchange file, with their identifiers.</summary>
    static ILookup<string, string> elements(string xml) =>
        XDocument.Load(xml).Descendants().Where(e => e.Name.LocalName == "element")
            .ToLookup(e => e.Elements().First(n => n.Name.LocalName == "name").Value, e => (string)e.Attribute("identifier"));

    /// <summary>The rows of an Archi CSV file below its header, values unquoted.</summary>
    static string[][] csv(string file) =>
        File.ReadAllLines(file).Skip(1).Select(l => l.Split(';').Select(v => v.Trim('"')).ToArray()).ToArray();

    [Fact]
    public void ModelGoesToArchiMateAndMergesBack()
    {
        string dir = SavedSampleDb.Load();
        OutputLog.OPEN_LOG("archi", dir);
        var def = new ArchiRepDef();
        string xml = Path.Combine(dir, "model.xml");
        Assert.True(ArchiReconciler.BuildCleanArchiFromSoaScape(VERSION.v3));
        Assert.True(ArchiReconciler.SaveXML(xml, def), ArchiReconciler.LastError);
        // a second export of the clean model writes the same elements
        string again = Path.Combine(dir, "again.xml");
        Assert.True(ArchiReconciler.SaveXML(again, def), ArchiReconciler.LastError);
        Assert.Equal(elements(xml).Select(g => g.Key + g.Count()).OrderBy(k => k), elements(again).Select(g => g.Key + g.Count()).OrderBy(k => k));
        Assert.True(ArchiReconciler.BuildCleanArchiFromSoaScape(VERSION.v3));
        Assert.True(ArchiReconciler.SaveCsvAll(def, dir, "m-"), ArchiReconciler.LastError);

        var exported = elements(xml);
        foreach (string name in new[] { "Sales", "Billing", "Shop", "Invoice", "Orders" })
            Assert.Single(exported[name]);
        // the CSV set: elements by type and name, the realization Billing -> Invoice between their ids
        var csvIds = csv(Path.Combine(dir, "m-all-elements.csv")).ToDictionary(r => r[1] + ":" + r[2], r => r[0]);
        Assert.Contains("ApplicationComponent:Shop", csvIds.Keys);
        Assert.Contains("Artifact:Orders", csvIds.Keys);
        Assert.Contains(csv(Path.Combine(dir, "m-all-relations.csv")), r => r[1] == "RealizationRelationship"
            && r[4] == csvIds["ApplicationComponent:Billing"] && r[5] == csvIds["ApplicationService:Invoice"]);
        Assert.Contains(csv(Path.Combine(dir, "m-all-properties.csv")), r => r[0] == csvIds["Artifact:Orders"] && r[2] == "Queue");

        // the file read back matches the model; an application added since is new to it
        SoaBrowser.AddApplication(SoaBrowser.AllBusinessUnits.First(b => b.Name == "Sales"), "Ledger");
        Assert.True(ArchiReconciler.LoadXml(xml), ArchiReconciler.LastError);
        Assert.True(ArchiReconciler.ProcessModelFromXml(xml, true, true), ArchiReconciler.LastError);
        Assert.Equal(exported.Count, ArchiReconciler.TallyImportedElements());
        Assert.Equal(exported.Count, ArchiReconciler.TallyMatchedElements());
        Assert.Equal(0, ArchiReconciler.TallyUnmatchedElements());
        Assert.Equal("Ledger", ArchiReconciler.NewComponentElements[EntityType.Application].Single().Name);
        Assert.Equal(1, ArchiReconciler.TallyNewElements());
        Assert.Single(ArchiReconciler.NewRelations);
        Assert.Empty(ArchiReconciler.InvalidatedRelations);

        // the merged export keeps the identifiers of the file and adds the new application
        string merged = Path.Combine(dir, "merged.xml");
        Assert.True(ArchiReconciler.SaveXML(merged, def), ArchiReconciler.LastError);
        Assert.Equal(exported["Billing"].Single(), elements(merged)["Billing"].Single());
        Assert.Single(elements(merged)["Ledger"]);
        // a second export of the same merge writes the new application once
        Assert.True(ArchiReconciler.SaveXML(merged, def), ArchiReconciler.LastError);
        Assert.Single(elements(merged)["Ledger"]);

        // views are optional in a file
        var noViews = XDocument.Load(xml);
        noViews.Root.Elements().Where(e => e.Name.LocalName == "views").Remove();
        string plain = Path.Combine(dir, "noviews.xml");
        noViews.Save(plain);
        Assert.True(ArchiReconciler.LoadXml(plain), ArchiReconciler.LastError);
        Assert.True(ArchiReconciler.ProcessModelFromXml(plain, true, true), ArchiReconciler.LastError);
        OutputLog.CLOSE_LOG();

        Assert.False(ArchiReconciler.LoadXml(Path.Combine(dir, "none.xml")));
        Assert.StartsWith("File does not exist", ArchiReconciler.LastError);
    }
}

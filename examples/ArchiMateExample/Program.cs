using ArchiMateExchange;
using SelroRel;
using SyraRa;

/// <summary>
/// ArchiMateExchange's example: loads a database, exports its model to an ArchiMate exchange XML
/// file and to the Archi CSV set, reads the XML back, merges it into the model and prints the tallies.
/// Usage: ArchiMateExample.exe database output-folder
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: ArchiMateExample.exe database output-folder");
            return 1;
        }
        string dir = Directory.CreateDirectory(args[1]).FullName;
        OutputLog.OPEN_LOG("archi", dir);
        if (!SoaBrowser.LoadDB(Path.GetFullPath(args[0])))
        {
            Console.Error.WriteLine("Cannot load " + args[0] + ": " + SoaBrowser.LastError);
            return 1;
        }

        var def = new ArchiRepDef();
        string xml = Path.Combine(dir, "model.xml");
        if (!ArchiReconciler.BuildCleanArchiFromSoaScape(VERSION.v3) || !ArchiReconciler.SaveXML(xml, def)
            || !ArchiReconciler.BuildCleanArchiFromSoaScape(VERSION.v3) || !ArchiReconciler.SaveCsvAll(def, dir, "model-"))
        {
            Console.Error.WriteLine("Export failed: " + ArchiReconciler.LastError);
            return 1;
        }
        Console.WriteLine("Wrote " + xml);
        foreach (string name in new[] { ArchiReconciler.ElementsFileName, ArchiReconciler.RelationsFileName, ArchiReconciler.PropertiesFileName })
            Console.WriteLine("Wrote " + Path.Combine(dir, "model-all-" + name + ".csv"));

        if (!ArchiReconciler.LoadXml(xml) || !ArchiReconciler.ProcessModelFromXml(xml, true, true))
        {
            Console.Error.WriteLine("Merge failed: " + ArchiReconciler.LastError);
            return 1;
        }
        OutputLog.CLOSE_LOG();
        Console.WriteLine("Merged " + xml + ": " + ArchiReconciler.TallyImportedElements() + " imported, "
            + ArchiReconciler.TallyMatchedElements() + " matched, " + ArchiReconciler.TallyUnmatchedElements() + " unmatched, "
            + ArchiReconciler.TallyNewElements() + " new, " + ArchiReconciler.TallyInvalidatedElements() + " invalidated elements; "
            + ArchiReconciler.MatchedRelations.Count + " matched, " + ArchiReconciler.NewRelations.Count + " new, "
            + ArchiReconciler.InvalidatedRelations.Count + " invalidated relations");
        return 0;
    }
}

using System.Xml;
using ApiUseInfo;
using Handler = PluginHandler.PluginHandler;

/// <summary>
/// PluginHandler's example: loads the Layer7 policy plug-in from a folder, reads one policy file
/// with it, prints the access information and matches two callers against the policy's rule.
/// Usage: Layer7PolicyExample.exe plug-in-folder policy-file
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("Usage: Layer7PolicyExample.exe plug-in-folder policy-file");
            return 1;
        }
        if (!Handler.GetLayer7PolicyPlugin(Path.GetFullPath(args[0])))
        {
            Console.Error.WriteLine(Handler.LastError);
            return 1;
        }
        AccessRestriction.SetPresetAlgorithms(Handler.GetPresetAlgorithms());

        var doc = new XmlDocument();
        doc.Load(args[1]);
        EndpointAccessInfo access = Handler.ProcessLayer7Policy("Invoice", "inv-1", doc, null, out List<string> errors);
        if (access == null)
        {
            Console.Error.WriteLine(string.Join(Environment.NewLine, errors));
            return 1;
        }
        Console.WriteLine("Policy " + args[1] + ": " + access.Verbose());
        Console.WriteLine("  addresses: " + string.Join(", ", access.IpList.Select(r => r.Key)));
        Console.WriteLine("  ranges: " + string.Join(", ", access.IpRangeList.Select(r => r.Key)));
        Console.WriteLine("  certificates: " + string.Join(", ", access.CertKeyList.Select(r => r.Key)));
        Console.WriteLine("  routings: " + string.Join(", ", access.MultipleHttpRoutings ?? new List<string> { access.InferredProtectedEndpoint }));
        foreach (string warning in access.Warnings)
            Console.WriteLine("  warning: " + warning);

        // A caller is allowed when one of the assertions of the policy's preset algorithm matches it.
        void match(string caller, string address, string certificate)
        {
            bool allowed = AccessRestriction.PresetAlgorithms[access.AccessAlgorithmIdx].Assertions.Any(a =>
                a.Match(access, new List<string> { address }, new List<string>(), new List<string> { certificate }));
            Console.WriteLine(caller + " (" + address + ", " + certificate + "): " + (allowed ? "allowed" : "refused"));
        }
        match("Shop", "10.0.0.20", "CN=shop");
        match("CRM", "10.0.0.21", "CN=shop");
        return 0;
    }
}

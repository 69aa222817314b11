using BRIVANIX;
using SelroRel;
using SyraRa;

/// <summary>
/// SelroRel's example: creates a database, builds a small model, saves it, loads it back and
/// prints what it loaded; then reconciles one registry list and prints the gateway's endpoints.
/// Usage: SelroRelExample.exe [database file]
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        string file = Path.GetFullPath(args.Length > 0 ? args[0] : "example.db");
        if (File.Exists(file)) File.Delete(file);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        OutputLog.SetLogDirectoryPath(Path.GetDirectoryName(file));

        if (!SoaBrowserProxy.CreateNewDB(file, "Acme") || !SoaBrowser.LoadDB(file))
        {
            Console.Error.WriteLine("Cannot create " + file + " " + SoaBrowser.LastError);
            return 1;
        }

        var org = SoaBrowser.HomeOrganization;
        var sales = SoaBrowser.AddBusinessUnit(org, "Sales");
        var finance = SoaBrowser.AddBusinessUnit(org, "Finance");
        var prod = SoaBrowser.AddServiceDomain("PROD");
        SoaBrowser.AddHostingEnv("Data Center", HostingEntity.Env.OnPremises, true);
        SoaBrowser.AddRegistryEntity("Registry", "SoaScape1", "registry", "", "", "");
        var gateway = SoaBrowser.AddIntermediary("Gateway", prod, "WSGateway", "gw1");
        gateway.SetHost(SoaBrowser.GetOrCreateHost(prod, "10.0.0.2", "example", out _));

        ApplEntity deploy(BusinessUnitEntity bu, string name, string address)
        {
            var version = SoaBrowser.AddApplicationVersion(SoaBrowser.AddApplication(bu, name), "1.0");
            var deployed = SoaBrowser.AddDeployedApplication(version, prod, name.ToLower() + "-prod");
            SoaBrowser.GetOrCreateHost(prod, address, "example", out _).AddDeployedApplication(deployed);
            return deployed;
        }
        var billing = deploy(finance, "Billing", "10.0.0.10");
        var ledger = deploy(finance, "Ledger", "10.0.0.11");
        var shop = deploy(sales, "Shop", "10.0.0.20");
        var crm = deploy(sales, "CRM", "10.0.0.21");

        ServiceEntity offer(ApplEntity deployed, string name)
        {
            var service = SoaBrowser.AddService(deployed.OriginAppl.OriginAppl, name);
            return SoaBrowser.AddServiceVersion(service, deployed.OriginAppl, "1");
        }
        void use(ApplEntity consumer, ServiceEntity serviceVersion)
        {
            var endpoint = SoaBrowser.AllDirectEndpointsDB.Find(e => e.Parent.OriginService == serviceVersion);
            SoaBrowser.AddRuntimeUse(consumer, endpoint, SourcePolicy.User, SourceLog.None);
        }
        var invoice = offer(billing, "Invoice");
        var posting = offer(ledger, "Posting");
        var customer = offer(crm, "Customer");
        use(shop, invoice);
        use(shop, customer);
        use(billing, posting);
        use(crm, invoice);

        var orders = SoaBrowser.AddDeployedConnector(SoaBrowser.AddConnector("Orders", ConnType.QUEUE), prod, gateway);
        orders.ConnectApplication(shop, ApplRole.PUBLISHER, out _);
        orders.ConnectApplication(billing, ApplRole.SUBSCRIBER, out _);

        bool saveAndLoad()
        {
            var dbUtil = new UtilDB(SoaBrowser.ConnectionString);
            bool saved = SoaBrowserProxy.SaveEntireDB(dbUtil, out string err, true);
            dbUtil.Dispose();
            if (saved && SoaBrowser.LoadDB(file)) return true;
            Console.Error.WriteLine("Save or load failed: " + err + SoaBrowser.LastError);
            return false;
        }
        if (!saveAndLoad()) return 1;

        Console.WriteLine("Loaded " + file + " (organisation " + SoaBrowser.HomeOrganization.Name + ")");
        foreach (var appl in SoaBrowser.AllApplications)
        {
            Console.WriteLine("Application " + appl.BusinessUnit.Name + "::" + appl.Name);
            foreach (var service in appl.Services)
                Console.WriteLine("  provides " + service.Name + ", used by: " + string.Join(", ", service.ConsumedByApplications.Select(a => a.Name)));
        }
        foreach (var connector in SoaBrowser.AllConnectors)
            Console.WriteLine("Connector " + connector.Name + " (" + connector.TypeName + "): " + string.Join(", ", connector.SourceApps.Select(a => a.Name)) + " -> " + string.Join(", ", connector.SinkApps.Select(a => a.Name)));
        Console.WriteLine(SoaBrowser.AllRuntimeLinks.Count + " runtime uses, " + SoaBrowser.AllHosts.Count + " hosts");

        // A reconcile run: the gateway's registry reports a new endpoint of Billing's Invoice. Registry
        // endpoints are attached to the database endpoints with the same id, merged, and the add
        // command is pointed at the deployed service and executed.
        prod = SoaBrowser.AllServiceDomains.Single(d => d.Name == "PROD");
        var registry = new List<EndpointRegistry> { new EndpointRegistry(SoaBrowser.AllIntermediaries.Single(i => i.Name == "Gateway"), prod,
            "Invoice", "inv-1", "1", "1", "/invoice", "http://10.0.0.10:8080/invoice") };
        foreach (var ep in registry)
            if (prod.EndpointWithId(ep.IntermediaryGivenId) is EndpointDB db) ep.AttachToEndpointDB(db);
        var reconciler = prod.Reconciler;
        reconciler.RetrieveAllDbEndpoints();
        reconciler.Merge(registry);
        foreach (var add in reconciler.AddCommands)
            add.FinalizeAddCommand(ReconcileCommand.Type.AddToDeployedService, null, SoaBrowser.AllDeployedServices.Single(s => s.Name == add.Endpoint.ServiceName), "", "");
        Console.WriteLine("Reconcile: " + string.Join(", ", reconciler.AddCommands.Select(c => c.CommandName + " " + c.Endpoint.IntermediaryGivenName + " (" + c.Endpoint.IntermediaryGivenId + ")")));
        reconciler.AddToPendingCommands(reconciler.AddCommands.ToList());
        SoaBrowserProxy.ProcessCommands(reconciler);
        if (!saveAndLoad()) return 1;
        foreach (var endpoint in SoaBrowser.AllMediatedEndpointsDB)
            Console.WriteLine("Endpoint " + endpoint.IntermediaryGivenId + " " + endpoint.ProtectedEndpoint + " via " + endpoint.Intermediary.Name + " of " + endpoint.Parent.Name + " (" + endpoint.ProvidingApplication.Name + ")");
        return 0;
    }
}

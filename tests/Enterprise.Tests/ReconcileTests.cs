using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ApiUseInfo;
using SelroRel;
using SyraRa;
using Xunit;

/// <summary>
/// SelroRel's runtime reconciliation on a database saved like the example's: a registry entity,
/// domain PROD with the WSGateway intermediary "Gateway" (on its own host, as a registry run needs),
/// applications on their hosts, services and runtime uses. The registry list is built here, as the library's caller would.
/// </summary>
public class ReconcileTests
{
    static string s_file;

    static ServiceDomainEntity Prod => SoaBrowser.AllServiceDomains.Single(d => d.Name == "PROD");
    static IntermediaryEntity Gateway => SoaBrowser.AllIntermediaries.Single(i => i.Name == "Gateway");
    static ApplEntity Deployed(string name) => SoaBrowser.AllDeployedApplications.Single(a => a.OriginAppl.OriginAppl.Name == name);
    static ServiceEntity DeployedService(string name) => SoaBrowser.AllDeployedServices.Single(s => s.Name == name);

    /// <summary>Creates, fills and saves the example's database; leaves it loaded.</summary>
    static void exampleDb()
    {
        string dir = Path.Combine(Path.GetTempPath(), "reconcile-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        OutputLog.CLOSE_LOG();
        OutputLog.OPEN_LOG("Reconcile", dir);
        OutputLog.SetLogDirectoryPath(dir);
        s_file = Path.Combine(dir, "example.db");
        Assert.True(SoaBrowserProxy.CreateNewDB(s_file, "Acme"));
        Assert.True(SoaBrowser.LoadDB(s_file), SoaBrowser.LastError);

        var org = SoaBrowser.HomeOrganization;
        var sales = SoaBrowser.AddBusinessUnit(org, "Sales");
        var finance = SoaBrowser.AddBusinessUnit(org, "Finance");
        var prod = SoaBrowser.AddServiceDomain("PROD");
        SoaBrowser.AddHostingEnv("Data Center", HostingEntity.Env.OnPremises, true);
        SoaBrowser.AddRegistryEntity("Registry", "SoaScape1", "registry", "", "", "");
        SoaBrowser.AddIntermediary("Gateway", prod, "WSGateway", "gw1").SetHost(SoaBrowser.GetOrCreateHost(prod, "10.0.0.2", "gateway", out _));
        ApplEntity deploy(BusinessUnitEntity bu, string name, string address)
        {
            var version = SoaBrowser.AddApplicationVersion(SoaBrowser.AddApplication(bu, name), "1.0");
            var deployed = SoaBrowser.AddDeployedApplication(version, prod, name.ToLower() + "-prod");
            SoaBrowser.GetOrCreateHost(prod, address, "example", out _).AddDeployedApplication(deployed);
            return deployed;
        }
        var billing = deploy(finance, "Billing", "10.0.0.10");
        deploy(finance, "Ledger", "10.0.0.11");
        var shop = deploy(sales, "Shop", "10.0.0.20");
        var crm = deploy(sales, "CRM", "10.0.0.21");
        var invoice = SoaBrowser.AddServiceVersion(SoaBrowser.AddService(billing.OriginAppl.OriginAppl, "Invoice"), billing.OriginAppl, "1");
        SoaBrowser.AddServiceVersion(SoaBrowser.AddService(crm.OriginAppl.OriginAppl, "Customer"), crm.OriginAppl, "1");
        SoaBrowser.AddRuntimeUse(shop, SoaBrowser.AllDirectEndpointsDB.Find(e => e.Parent.OriginService == invoice), SourcePolicy.User, SourceLog.None);
        save();
    }

    static void save()
    {
        var dbUtil = new UtilDB(SoaBrowser.ConnectionString);
        bool saved = SoaBrowserProxy.SaveEntireDB(dbUtil, out string err, true);
        dbUtil.Dispose();
        Assert.True(saved, err);
    }

    static void reload()
    {
        save();
        Assert.True(SoaBrowser.LoadDB(s_file), SoaBrowser.LastError);
    }

    /// <summary>An endpoint as the gateway's registry reports it.</summary>
    static EndpointRegistry fromRegistry(string id, string name, string path, string url, string policyVersion = "1") =>
        new EndpointRegistry(Gateway, Prod, name, id, "1", policyVersion, path, url);

    /// <summary>
    /// What the registry reader does before a merge: each registry endpoint is attached to the
    /// database endpoint with the same intermediary given id, and the reconciler takes the
    /// domain's endpoints.
    /// </summary>
    static RegistryReconciler merged(List<EndpointRegistry> registry)
    {
        foreach (var ep in registry)
        {
            var db = Prod.EndpointWithId(ep.IntermediaryGivenId);
            if (db != null) ep.AttachToEndpointDB(db);
        }
        var reconciler = Prod.Reconciler;
        reconciler.RetrieveAllDbEndpoints();
        Assert.True(reconciler.Merge(registry));
        return reconciler;
    }

    /// <summary>The registry's first two endpoints, added to their deployed services and saved.</summary>
    static void firstRegistryRun()
    {
        var reconciler = merged(new List<EndpointRegistry> {
            fromRegistry("id-1", "Invoice", "/invoice", "http://10.0.0.10:8080/invoice"),
            fromRegistry("id-2", "Customer", "/customer", "http://10.0.0.21:8080/customer") });
        Assert.Equal(2, reconciler.AddCommands.Count);
        foreach (var add in reconciler.AddCommands.ToList())
        {
            Assert.Equal(ReconcileCommand.Type.Add, add.CommandType);
            Assert.True(add.FinalizeAddCommand(ReconcileCommand.Type.AddToDeployedService, null, DeployedService(add.Endpoint.IntermediaryGivenName), "", ""));
        }
        reconciler.AddToPendingCommands(reconciler.AddCommands.ToList());
        RegistryReconciler.EnsureCommandLog();
        reconciler.ExecutePendingCommands();
        Assert.Empty(reconciler.PendingCommands);
        Assert.Equal(2, reconciler.ExecutedCommands.Count(c => c.Executed));
        reload();
    }

    [Fact]
    public void MergeFindsNewChangedAndRemovedEndpointsAndTheCommandsApplyThem()
    {
        exampleDb();
        firstRegistryRun();
        Assert.Equal(new[] { "id-1", "id-2" }, Prod.AllMediatedEndpoints.Select(e => e.IntermediaryGivenId).OrderBy(s => s));

        // id-1 changed its policy version, id-2 is gone, id-3 is new on Billing's Invoice
        var reconciler = merged(new List<EndpointRegistry> {
            fromRegistry("id-1", "Invoice", "/invoice", "http://10.0.0.10:8080/invoice", "2"),
            fromRegistry("id-3", "Invoice", "/invoice/v2", "http://10.0.0.10:8080/invoice/v2") });
        var update = Assert.Single(reconciler.UpdateCommands);
        Assert.Equal("id-1", update.Endpoint.IntermediaryGivenId);
        Assert.Contains("policyVersion", update.Differences);
        var delete = Assert.Single(reconciler.DeleteCommands);
        Assert.Equal("id-2", delete.Endpoint.IntermediaryGivenId);
        var add = Assert.Single(reconciler.AddCommands);
        Assert.Equal("id-3", add.Endpoint.IntermediaryGivenId);

        Assert.True(add.FinalizeAddCommand(ReconcileCommand.Type.AddToDeployedService, null, DeployedService("Invoice"), "", ""));
        var commands = new List<ReconcileCommand> { update, delete, add };
        reconciler.AddToPendingCommands(commands);
        foreach (var command in commands)
            SoaBrowserProxy.ProcessSingleCommand(reconciler, command);
        Assert.All(commands, c => Assert.True(c.Executed, c.CommandName));

        Assert.Equal("2", Prod.EndpointWithId("id-1").PolicyVersion);
        Assert.Null(Prod.EndpointWithId("id-2"));
        Assert.Same(DeployedService("Invoice"), Prod.EndpointWithId("id-3").Parent);

        reload();
        Assert.Equal(new[] { "id-1", "id-3" }, Prod.AllMediatedEndpoints.Select(e => e.IntermediaryGivenId).OrderBy(s => s));
        Assert.Equal("2", Prod.EndpointWithId("id-1").PolicyVersion);
        Assert.Equal("/invoice/v2", Prod.EndpointWithId("id-3").ResolutionPath);
        Assert.Equal("http://10.0.0.10:8080/invoice/v2", Prod.EndpointWithId("id-3").ProtectedEndpoint);
        Assert.All(Prod.AllMediatedEndpoints, e => Assert.Same(Gateway, e.Intermediary));
        Assert.Equal(2, DeployedService("Invoice").MediatedEndpts.Count);
        // the searches over all service domains
        Assert.Equal(new[] { "id-3" }, SoaBrowser.EndpointsWithProtectedEP("http://10.0.0.10:8080/invoice/v2").Select(e => e.IntermediaryGivenId));
        string location = Prod.EndpointWithId("id-3").ProtectedEndpointButHost;
        Assert.Equal(Prod.EndpointsWithServiceLocation(location), SoaBrowser.EndpointsWithServiceLocation(location));
    }

    /// <summary>
    /// The preset algorithms the Layer7 plug-in hands over: 0 open, 1 a listed address, range
    /// or certificate.
    /// </summary>
    static void presetAlgorithms()
    {
        var open = new AccessAlgorithm();
        open.AddAssertion(AccessAssertion.NewMatchingCondition(MatchingCode.OPEN));
        var anyListed = new AccessAlgorithm();
        var addressOrRange = AccessAssertion.NewAnyMatching();
        addressOrRange.AddAssertion(AccessAssertion.NewMatchingCondition(MatchingCode.IP_ADDR));
        addressOrRange.AddAssertion(AccessAssertion.NewMatchingCondition(MatchingCode.RANGE));
        anyListed.AddAssertion(addressOrRange);
        anyListed.AddAssertion(AccessAssertion.NewMatchingCondition(MatchingCode.CERT));
        AccessRestriction.SetPresetAlgorithms(new[] { open, anyListed });
    }

    [Fact]
    public void WhiteListBecomesRuntimeUsesOfTheMatchingApplications()
    {
        exampleDb();
        firstRegistryRun();
        presetAlgorithms();
        // Ledger is in the range by its key, CRM holds the certificate, Shop has the address
        SoaBrowser.GetOrCreatePolicyKey(new IpRangeRestriction { IpRange = "10.0.1.0/24" }, Prod).AddApplication(Deployed("Ledger"));
        SoaBrowser.GetOrCreatePolicyKey(new AccessRestriction(RestrictionType.Certificate) { Key = "CN=crm" }, Prod).AddApplication(Deployed("CRM").OriginAppl.OriginAppl);

        var invoice = fromRegistry("id-1", "Invoice", "/invoice", "http://10.0.0.10:8080/invoice");
        var policy = new EndpointPolicy(invoice, Prod);
        var access = new EndpointAccessInfo { AccessAlgorithmIdx = 1, HasRestrictions = true };
        access.IpList.Add(new IpRestriction { IpNumber = "10.0.0.20", Comment = "shop" });
        access.IpList.Add(new IpRestriction { IpNumber = "10.0.0.99" });
        access.IpRangeList.Add(new IpRangeRestriction { IpRange = "10.0.1.0/24" });
        access.CertKeyList.Add(new AccessRestriction(RestrictionType.Certificate) { Key = "CN=CRM" });
        policy.SetRestrictions(access);
        var reconciler = merged(new List<EndpointRegistry> { invoice, fromRegistry("id-2", "Customer", "/customer", "http://10.0.0.21:8080/customer") });
        Assert.Empty(reconciler.UpdateCommands);

        policy.ProcessRestrictions();
        Assert.Equal(new[] { "CRM", "Ledger", "Shop" }, policy.UnregisteredUse.Select(u => u.Application.OriginAppl.OriginAppl.Name).OrderBy(n => n));
        Assert.All(policy.UnregisteredUse, u => Assert.True(u.PolicySource.HasFlag(SourcePolicy.PolicyAlgorithm)));
        Assert.Equal("10.0.0.99", Assert.Single(policy.UndefinedUseIp).Addresses.Single().Address);
        Assert.Empty(policy.RegisteredUse);
        // log results come on top of the policy's: an empty log keeps them
        policy.ProcessLogRecords(new List<ServiceConsumeRecord>());
        Assert.Equal(3, policy.UnregisteredUse.Count);
        Assert.Single(policy.UndefinedUseIp);

        foreach (var unregistered in policy.UnregisteredUse.ToList())
            Assert.NotNull(reconciler.AddNewUse(invoice, unregistered.Application, unregistered.PolicySource));
        Assert.Null(reconciler.AddNewUse(invoice, Deployed("Shop"), SourcePolicy.Ip));        // already queued
        Assert.Null(reconciler.AddNewUse(invoice, Deployed("Billing"), SourcePolicy.Ip));     // self consume
        var newUses = reconciler.NewUseCommands.ToList();
        reconciler.AddToPendingCommands(newUses);
        SoaBrowserProxy.ProcessCommands(reconciler);
        Assert.All(newUses, c => Assert.True(c.Executed));
        Assert.Equal(3, policy.RegisteredUse.Count);
        Assert.Empty(policy.UnregisteredUse);

        // the older Layer7Policy reads a plain address list
        var customer = reconciler.RegistryEndpointsDict["id-2"];
        var layer7 = new Layer7Policy(customer, Prod);
        layer7.SetIpWhiteList("10.0.0.20|shop\r10.0.0.98|nobody");
        layer7.ProcessWhiteList();
        Assert.Equal(new[] { "shop", "nobody" }, layer7.WhitelistComments);
        Assert.Same(Deployed("Shop"), Assert.Single(layer7.UnregisteredUse));
        Assert.Equal("10.0.0.98", Assert.Single(layer7.UndefinedUse).Addresses.Single().Address);

        reload();
        var uses = SoaBrowser.AllRuntimeLinks.Where(l => l.ConsumedEndpoint.IntermediaryGivenId == "id-1").ToList();
        Assert.Equal(new[] { "CRM", "Ledger", "Shop" }, uses.Select(l => l.Consumer.OriginAppl.OriginAppl.Name).OrderBy(n => n));
        Assert.All(uses, l => Assert.True(l.RelationSourcePolicy.HasFlag(SourcePolicy.PolicyAlgorithm)));
        Assert.Contains(SoaBrowser.AllPolicyKeys, k => k.Kind == RestrictionType.IpRange && k.Applications.Contains(Deployed("Ledger")));
        // the new design-time use came with the runtime one
        Assert.Contains(DeployedService("Invoice").OriginService, Deployed("CRM").OriginAppl.ConsumedServices);
    }

    [Fact]
    public void LogRecordsAggregateAndFindTheirConsumers()
    {
        exampleDb();
        firstRegistryRun();
        var invoice = Prod.EndpointWithId("id-1");
        var shopUse = SoaBrowser.AddRuntimeUse(Deployed("Shop"), invoice, SourcePolicy.User, SourceLog.None);
        var t0 = new DateTime(2024, 5, 1, 8, 0, 0);

        var shop = new ServiceConsumeRecord(invoice, "10.0.0.20", 100, 7, t0.AddMinutes(5));
        shop.AggregateRecord(new ServiceConsumeRecord(invoice, "10.0.0.20", 300, 7, t0));
        shop.IncrementCount(200);
        Assert.Equal(3, shop.Count);
        Assert.Equal(200, shop.ResponseTime);
        Assert.Equal(t0, shop.StartTime);
        var crm = new ServiceConsumeRecord(invoice, "10.0.0.21", 50, 7, t0);
        var unknown = new ServiceConsumeRecord(invoice, "10.0.0.77", 80, 7, t0);

        Assert.True(shop.IdentifyPossibleConsumers(Prod.DeployedApplications));
        Assert.Same(Deployed("Shop"), Assert.Single(shop.Consumers));
        Assert.False(crm.IdentifyPossibleConsumers(Prod.DeployedApplications));
        Assert.Empty(crm.Consumers);
        Assert.Same(Deployed("CRM"), Assert.Single(crm.PotentialConsumers));
        Assert.False(unknown.IdentifyPossibleConsumers(Prod.DeployedApplications));
        Assert.Empty(unknown.PotentialConsumers);
        var records = new List<ServiceConsumeRecord> { shop, crm, unknown };
        records.Sort();
        Assert.Equal(new[] { unknown, crm, shop }, records);

        // the clone keeps the consumers; aggregated clones sum up
        var clone = shop.CloneForReconciler();
        clone.AggregateRecord(crm.CloneForReconciler());
        Assert.Equal(2, clone.Count);
        Assert.Equal(125, clone.ResponseTime);
        Assert.Equal(new[] { Deployed("Shop") }, clone.Consumers);
        Assert.Equal(new[] { Deployed("CRM") }, clone.PotentialConsumers);
        Assert.Single(shop.PotentialConsumers.Concat(shop.Consumers));

        // the endpoint's policy takes the log's callers
        var policy = new EndpointPolicy(fromRegistry("id-1", "Invoice", "/invoice", invoice.ProtectedEndpoint), Prod);
        policy.Endpoint.AttachToEndpointDB(invoice);
        policy.ProcessLogRecords(records);
        Assert.Same(shopUse, Assert.Single(policy.RegisteredUse));
        Assert.Contains(Deployed("CRM"), policy.AllowedRuntimeApps);

        // per-interval history, written to and read from a log row
        shop.PushCounts();
        shop.CorrectIntervalValues(3);
        Assert.Equal(new[] { 0, 0, 1 }, shop.Frequencies);
        Assert.Equal(new[] { 0, 0, 200 }, shop.ResponseTimes);
        var table = new System.Data.DataTable();
        foreach (var c in new[] { "id", "ImportRecord", "responseTime", "count", "foundInSoaScape" }) table.Columns.Add(c, typeof(long));
        foreach (var c in new[] { "startTime", "frequencies", "respTimes", "endpointName", "resolutionPath", "endpointId", "invokerAddress" }) table.Columns.Add(c, typeof(string));
        var row = table.NewRow();
        row["id"] = 1L;
        Assert.True(shop.SaveToDbRow(row));
        var read = new ServiceConsumeRecord();
        Assert.True(read.LoadFromDB(row));
        Assert.Equal(("10.0.0.20", "id-1", "/invoice", 3L, 200L, t0), (read.InvokerAddress, read.EndpointId, read.ResolutionPath, read.Count, read.ResponseTime, read.StartTime));
        Assert.Equal(new[] { 0, 0, 200 }, read.ResponseTimes);
        Assert.Equal(1L, row["foundInSoaScape"]);
    }

    [Fact]
    public void UserRoutingWinsOverInferredAndValidateDropsStaleOnes()
    {
        exampleDb();
        string inferredUrl = "http://10.0.0.10:8080/invoice", userUrl = "http://10.0.0.11:8080/invoice";
        var invoice = fromRegistry("id-1", "Invoice", "/invoice", inferredUrl);
        new EndpointPolicy(invoice, Prod).SetRestrictions(new EndpointAccessInfo { MultipleHttpRoutings = new List<string> { inferredUrl, userUrl } });
        var customer = fromRegistry("id-2", "Customer", "/customer", "http://10.0.0.21:8080/customer");
        Gateway.SetExceptions(new List<EndpointRegistry> { invoice, customer });
        var exceptions = Gateway.Exceptions;

        // a policy pass infers the routing
        Gateway.PreparePolicyRouting(out bool dbNeedsSave);
        Assert.False(dbNeedsSave);
        exceptions.SetAddPolicyInferredRouting(invoice, inferredUrl);
        exceptions.ProcessPolicyInferred(out bool save, out string messages);
        Assert.True(save, messages);
        Assert.True(exceptions.TryGetReplacementRouting(invoice, out string url, out bool inferred));
        Assert.Equal((inferredUrl, true), (url, inferred));

        // the user chooses the other routing: it replaces the inferred one
        invoice.SetProtectedEndpoint(userUrl);
        exceptions.AddUserDefinedRouting(invoice, Tuple.Create("Gateway", "id-1", "/invoice", "user", userUrl));
        exceptions.RemoveInferredRouting(invoice);
        exceptions.AddUserDefinedRouting(customer, Tuple.Create("Gateway", "id-2", "/customer", "user", "http://10.0.0.21:9090/customer"));
        Assert.True(exceptions.TryGetReplacementRouting(invoice, out url, out inferred));
        Assert.Equal((userUrl, false), (url, inferred));
        Assert.True(exceptions.VerifyMultipleRoutings(invoice, invoice.PolicyAccessInfo.MultipleHttpRoutings, out bool found) && found);

        // the next pass keeps the user routing its policy offers and drops the one without
        Gateway.PreparePolicyRouting(out dbNeedsSave);
        Assert.True(dbNeedsSave);
        Assert.True(exceptions.HasUserDefinedRouting(invoice));
        Assert.False(exceptions.HasUserDefinedRouting(customer));
        exceptions.ProcessPolicyInferred(out save, out _);
        Assert.True(save);
        Assert.Empty(exceptions.InferredRoutings);

        reload();
        var invoice2 = fromRegistry("id-1", "Invoice", "/invoice", inferredUrl);
        Gateway.SetExceptions(new List<EndpointRegistry> { invoice2, fromRegistry("id-2", "Customer", "/customer", "http://10.0.0.21:8080/customer") });
        Assert.True(Gateway.Exceptions.TryGetUserRouting(invoice2, out url));
        Assert.Equal(userUrl, url);
        Assert.Single(Gateway.Exceptions.UsersHttpRoutings);
        Assert.Empty(Gateway.Exceptions.InferredRoutings);
    }

    [Fact]
    public void ErrorPathsAreRefusedOrReported()
    {
        exampleDb();
        firstRegistryRun();

        // Merge: no id is skipped, a duplicate id keeps the first, no intermediary fails the merge
        var first = fromRegistry("id-1", "Invoice", "/invoice", "http://10.0.0.10:8080/invoice");
        var reconciler = merged(new List<EndpointRegistry> { first, fromRegistry("", "NoId", "/x", "http://10.0.0.10:8080/x"),
            fromRegistry("id-1", "Twin", "/twin", "http://10.0.0.10:8080/twin"), fromRegistry("id-2", "Customer", "/customer", "http://10.0.0.21:8080/customer") });
        Assert.Equal(2, reconciler.RegistryEndpointsDict.Count);
        Assert.Same(first, reconciler.RegistryEndpointsDict["id-1"]);
        Assert.Empty(reconciler.AddCommands);
        Assert.Empty(reconciler.DeleteCommands);
        Assert.False(reconciler.Merge(new List<EndpointRegistry> { new EndpointRegistry(null, Prod, "Orphan", "id-9", "1", "1", "/o", "http://10.0.0.10:8080/o") }));
        Assert.Empty(reconciler.AddCommands);

        // an unattached registry endpoint has nothing to propagate to
        var loose = fromRegistry("id-7", "Loose", "/loose", "http://10.0.0.10:8080/loose");
        Assert.False(loose.PropagateRegistryUpdate());
        Assert.Contains("not attached", loose.LastError);
        // a database endpoint only takes registry endpoints of its own intermediary
        var other = SoaBrowser.AddIntermediary("Other", Prod, "WSGateway", "gw2");
        var alien = new EndpointRegistry(other, Prod, "Invoice", "id-1", "1", "1", "/invoice", "http://10.0.0.10:8080/invoice");
        Assert.Contains("different Intermediaries", Assert.Throws<Exception>(() => Prod.EndpointWithId("id-1").Attach(alien)).Message);

        // an update cannot become an add to a deployed service, a delete cannot be finalized
        var update = new ReconcileCommand(ReconcileCommand.Type.Update, first, SourcePolicy.Ip);
        Assert.False(update.FinalizeAddCommand(ReconcileCommand.Type.AddToDeployedService, null, DeployedService("Invoice"), "", ""));
        Assert.Equal(ReconcileCommand.Type.Update, update.CommandType);
        Assert.False(new ReconcileCommand(ReconcileCommand.Type.Delete, first, SourcePolicy.Ip).FinalizeAddCommand(ReconcileCommand.Type.AddToNewService, Deployed("Billing"), null, "X", "1"));
        // a deleted use is queued once
        var use = SoaBrowser.AddRuntimeUse(Deployed("Shop"), Prod.EndpointWithId("id-1"), SourcePolicy.Ip, SourceLog.None);
        Assert.NotNull(reconciler.AddDeletedUse(Prod.EndpointWithId("id-1"), use));
        Assert.Null(reconciler.AddDeletedUse(Prod.EndpointWithId("id-1"), use));

        // policies need their endpoint; keys keep to their realm and domain
        Assert.Throws<Exception>(() => new EndpointPolicy());
        Assert.Throws<Exception>(() => new Layer7Policy());
        Assert.Throws<NotImplementedException>(() => new PolicyKey(new IpRestriction { IpNumber = "10.0.0.1" }, Prod));
        Assert.Throws<Exception>(() => new PolicyKey(new IpRangeRestriction { IpRange = "10.0.0.0/8" }));
        Assert.Throws<Exception>(() => new PolicyKey(new AccessRestriction(RestrictionType.Certificate) { Key = "CN=x" }, Prod));
        var cert = SoaBrowser.GetOrCreatePolicyKey(new AccessRestriction(RestrictionType.Certificate) { Key = "CN=x" }, Prod);
        Assert.False(cert.AddApplication(Deployed("Shop")));
        Assert.Contains("not in the realm", cert.LastError);
        Assert.Same(cert, SoaBrowser.GetOrCreatePolicyKey(new AccessRestriction(RestrictionType.Certificate) { Key = "cn=X" }, Prod));

        // routings: none chosen, or a choice the policy no longer offers
        Gateway.SetExceptions(new List<EndpointRegistry> { first });
        Assert.False(Gateway.Exceptions.VerifyMultipleRoutings(first, new List<string> { "http://a" }, out bool found));
        Assert.False(found);
        Gateway.Exceptions.AddUserDefinedRouting(first, Tuple.Create("Gateway", "id-1", "/invoice", "user", "http://b"));
        Assert.False(Gateway.Exceptions.VerifyMultipleRoutings(first, new List<string> { "http://a" }, out found));
        Assert.True(found);
        Assert.Null(Gateway.GetUserResolvedRoutings(new List<EndpointRegistry> { first }).SingleOrDefault());
    }
}

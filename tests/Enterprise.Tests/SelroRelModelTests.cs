using System.Linq;
using ApiUseInfo;
using BRIVANIX;
using SelroRel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A small model built with SoaBrowser's own Add* calls, shared by the SelroRel tests.
/// </summary>
public class SampleModel
{
    public OrgEntity Org;
    public BusinessUnitEntity Bu;
    public ServiceDomainEntity Dom;
    public ApplEntity Provider, ProviderVer, ProviderDep, Consumer, ConsumerVer, ConsumerDep;
    public ServiceEntity Service, ServiceVer, ServiceDep;
    public HostEntity Host;
    public EndpointDB Endpoint;
    public LinkEntity DesignUse, RuntimeUse;
    public ConnectorEntity Queue;

    /// <summary>
    /// Without a loaded database the model starts empty; with one, it is added to the home
    /// organization that CreateNewDB made.
    /// </summary>
    public SampleModel(bool onLoadedDb = false)
    {
        if (!onLoadedDb) SoaBrowser.InitializeModel();
        Org = onLoadedDb ? SoaBrowser.HomeOrganization : SoaBrowser.AddOrganization("Org");
        Bu = SoaBrowser.AddBusinessUnit(Org, "Sales");
        Dom = SoaBrowser.AddServiceDomain("PROD");
        SoaBrowser.AddHostingEnv("Data Center", HostingEntity.Env.OnPremises, true);
        Provider = SoaBrowser.AddApplication(Bu, "Billing");
        ProviderVer = SoaBrowser.AddApplicationVersion(Provider, "1.0");
        ProviderDep = SoaBrowser.AddDeployedApplication(ProviderVer, Dom, "billing-prod");
        Consumer = SoaBrowser.AddApplication(Bu, "Shop");
        ConsumerVer = SoaBrowser.AddApplicationVersion(Consumer, "2.0");
        ConsumerDep = SoaBrowser.AddDeployedApplication(ConsumerVer, Dom, "shop-prod");
        Service = SoaBrowser.AddService(Provider, "Invoice");
        ServiceVer = SoaBrowser.AddServiceVersion(Service, ProviderVer, "1");
        ServiceDep = ServiceVer.DeployedServices.Single();
        Host = SoaBrowser.GetOrCreateHost(Dom, "10.0.0.5", "test", out AddressEntity _);
        Host.AddDeployedApplication(ProviderDep);
        Endpoint = SoaBrowser.AllDirectEndpointsDB.Single(e => e.Parent == ServiceDep);
        DesignUse = SoaBrowser.AddDesignTimeUse(ConsumerVer, ServiceVer);
        RuntimeUse = SoaBrowser.AddRuntimeUse(ConsumerDep, Endpoint, SourcePolicy.User, SourceLog.None);
        Queue = SoaBrowser.AddConnector("Orders", ConnType.QUEUE);
        var deployedQueue = SoaBrowser.AddDeployedConnector(Queue, Dom);
        deployedQueue.ConnectApplication(ProviderDep, ApplRole.PUBLISHER, out _);
        deployedQueue.ConnectApplication(ConsumerDep, ApplRole.SUBSCRIBER, out _);
    }
}

public class SelroRelModelTests
{
    [Fact]
    public void ModelKeepsItsRelations()
    {
        var m = new SampleModel();
        Assert.Same(m.Bu, m.Provider.BusinessUnit);
        Assert.Same(m.Provider, m.ProviderDep.OriginAppl.OriginAppl);
        Assert.Same(m.Dom, m.ProviderDep.ServiceDomain);
        Assert.Contains(m.Service, m.Provider.Services);
        Assert.Contains(m.ServiceVer, m.ProviderVer.Services);
        Assert.Contains(m.ConsumerVer, m.ServiceVer.ConsumedByApplications);
        Assert.Contains(m.ConsumerDep, m.Endpoint.ConsumedByApplications);
        Assert.Contains(m.ServiceVer, m.ConsumerVer.ConsumedServices);
        Assert.Same(m.Host, m.ProviderDep.Host);
        Assert.Contains(m.ConsumerVer, m.Queue.SinkApps);
        Assert.Contains(m.Queue, m.ProviderVer.Connectors);

        // a deployed connector that no application uses is deleted as well
        var idle = SoaBrowser.AddDeployedConnector(SoaBrowser.AddConnector("Spare", ConnType.QUEUE), m.Dom);
        idle.Delete();
        Assert.DoesNotContain(idle, SoaBrowser.AllDeployedConnectors);
    }

    [Fact]
    public void VerifyReportsAndRepairsAnEmptyComposite()
    {
        new SampleModel();
        var bu = SoaBrowser.AllBusinessUnits.First(b => b.Name == "Sales");
        var empty = SoaBrowser.AddCompositeAppl("Hollow", "", bu);

        var found = SoaBrowser.VerifyDB(false, out _);
        Assert.Contains(found, s => s.Contains("Hollow") && s.EndsWith("has no Applications!"));
        Assert.Contains(empty, SoaBrowser.AllComposites);

        var repaired = SoaBrowser.VerifyDB(true, out _);
        Assert.Contains(repaired, s => s.Contains("Hollow") && s.EndsWith("removed."));
        Assert.DoesNotContain(empty, SoaBrowser.AllComposites);
        Assert.Empty(SoaBrowser.VerifyDB(false, out _).Where(s => s.Contains("Hollow")));
    }

    [Fact]
    public void SecurityRoundTripsAndRejectsBrokenText()
    {
        var sec = new SoaScapeSec.Security();
        string cipher = sec.EncryptToString("10.0.0.5 routing", out bool ok);
        Assert.True(ok);
        Assert.NotEqual("10.0.0.5 routing", cipher);
        Assert.Equal("10.0.0.5 routing", new SoaScapeSec.Security().DecryptString(cipher, out ok));
        Assert.True(ok);

        sec.DecryptString(cipher.Substring(0, cipher.Length - 6) + "AAAAAA", out ok);
        Assert.False(ok);
        Assert.False(string.IsNullOrEmpty(sec.LastError));
        sec.DecryptString("not base64 ***", out ok);
        Assert.False(ok);
    }
}

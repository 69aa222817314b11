using System.Collections.Generic;
using System.Linq;
using ArchiMateExchange;
using BRIVANIX;
using Newtonsoft.Json.Linq;
using SelroRel;
using Xunit;

public class DisplayModelTests
{
    [Fact]
    public void DependencyModelAroundShopIsSolvedAndSerialized()
    {
        SavedSampleDb.Load();
        DisplayModel.UsingBuiltInEngine = true;
        var shop = SoaBrowser.AllApplications.Single(a => a.Name == "Shop");
        var mb = new ModelBuilder(new List<AgentEntity> { shop });
        Assert.True(mb.CreateModelsForAnchors(true, true, null), mb.LastError);

        // Shop consumes Billing's Invoice and shares the Orders queue with Billing; none consumes Shop
        var json = JObject.Parse(mb.ModelJSON[(int)DEP_DIRECTION.DEP_COMBINED]);
        Assert.Equal("Shop", (string)json["Title"]);
        var model = json["Models"].Single();
        var nodes = model["Nodes"].ToDictionary(n => (string)n["Name"]);
        Assert.Equal(new[] { "Billing", "Orders", "Shop" }, nodes.Keys.OrderBy(k => k));
        Assert.Equal((int)NODE_TYPE.APPL, (int)nodes["Shop"]["Kind"]);
        Assert.Equal((int)ConnType.QUEUE, (int)nodes["Orders"]["Kind"]);
        var invoice = model["Subnodes"].Single(s => (string)s["Name"] == "Invoice");
        Assert.Equal((int)nodes["Billing"]["Id"], (int)invoice["ProviderId"]);
        var links = model["ConsumingRelations"].Select(l => ((int)l["ConsumerId"], (int)l["ProviderId"])).ToList();
        Assert.Contains(((int)nodes["Shop"]["Id"], (int)nodes["Billing"]["Id"]), links);
        Assert.Contains(((int)nodes["Shop"]["Id"], (int)nodes["Orders"]["Id"]), links);
        Assert.Contains(((int)nodes["Billing"]["Id"], (int)nodes["Orders"]["Id"]), links);
        Assert.Null(mb.ModelJSON[(int)DEP_DIRECTION.DEP_UPSTREAM]);

        // solved: the pure consumer is pinned on top (start positions are random, so Billing may reach it), every position a number
        Assert.Equal(100f, (float)nodes["Shop"]["Y"]);
        Assert.True((float)nodes["Billing"]["Y"] <= 100f);
        Assert.All(nodes.Values, n => Assert.False(float.IsNaN((float)n["X"]) || float.IsNaN((float)n["Z"])));

        // a service whose provider has no node yet gets one, also after connectors: ids stay the solver's indices
        var direct = new DisplayModel();
        direct.AddAgent(shop);
        direct.AddService(SoaBrowser.AllServices.Single(s => s.Name == "Invoice"));
        direct.AddConnector(SoaBrowser.AllConnectors.Single(c => c.Name == "Orders"));
        Assert.True(direct.Solve(false, false), direct.LastError);
        Assert.Equal(new[] { "Shop", "Billing", "Orders" }, direct.Nodes.Select(n => n.Name));
        Assert.Equal(new[] { 0, 1, 2 }, direct.Nodes.Select(n => n.Id));
        Assert.Equal(new[] { 1, 2 }, direct.Subnodes.Select(s => s.ProviderId).Distinct());

        var ledger = SoaBrowser.AddApplication(shop.BusinessUnit, "Ledger");
        var lone = new ModelBuilder(new List<AgentEntity> { ledger });
        Assert.False(lone.CreateModelsForAnchors(true, true, null));
        Assert.Equal("Nothing to show", lone.LastError);
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using ApiUseInfo;
using Xunit;
using Handler = PluginHandler.PluginHandler;

public class PluginHandlerTests
{
    const string Policy =
        "<wsp:Policy xmlns:wsp='http://schemas.xmlsoap.org/ws/2002/12/policy' xmlns:L7p='http://www.layer7tech.com/ws/policy'><wsp:All>" +
        "<L7p:RemoteIpAddressRange><L7p:NetworkMask intValue='24'/><L7p:StartIp stringValue='10.2.0.0'/></L7p:RemoteIpAddressRange>" +
        "<L7p:RemoteIpAddressRange><L7p:StartIp stringValue='10.1.1.1'/></L7p:RemoteIpAddressRange>" +
        "<L7p:HttpRoutingAssertion><L7p:ProtectedServiceUrl stringValue='https://backend/orders'/></L7p:HttpRoutingAssertion>" +
        "</wsp:All></wsp:Policy>";

    // The stub is built beside this project's output: .../bin/<Configuration>/net48/
    static string StubDll()
    {
        var bin = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        string root = Path.Combine(bin.FullName, "..", "..", "..", "..", "..");
        return Path.GetFullPath(Path.Combine(root, "stubs", "Layer7PolicyPlugin", "bin", bin.Parent.Name, bin.Name, "Layer7PolicyPlugin.dll"));
    }

    [Fact]
    public void LoadsThePluginWithMefAndPassesCallsThrough()
    {
        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
        File.Copy(StubDll(), Path.Combine(folder, "Layer7PolicyPlugin.dll"));
        Assert.True(Handler.GetLayer7PolicyPlugin(folder), Handler.LastError);

        Assert.True(Handler.InitializePlugin(null, out string info));
        var doc = new XmlDocument();
        doc.LoadXml(Policy);
        EndpointAccessInfo access = Handler.ProcessLayer7Policy("orders", "17", doc, new Layer7TraceRecorder(), out List<string> errors);
        Assert.Empty(errors);
        Assert.Equal("10.1.1.1", ((IpRestriction)Assert.Single(access.IpList)).IpNumber);
        Assert.Equal("10.2.0.0/24", ((IpRangeRestriction)Assert.Single(access.IpRangeList)).IpRange);
        Assert.Equal("https://backend/orders", access.InferredProtectedEndpoint);
        Assert.True(access.HasRestrictions && !access.IsOpen);

        doc.LoadXml("<notAPolicy/>");
        Assert.Null(Handler.ProcessLayer7Policy("orders", "17", doc, null, out errors));
        Assert.NotEmpty(errors);
        Assert.Equal(3, Handler.GetPresetAlgorithms().Length);
    }

    [Fact]
    public void MissingFolderFailsSoftly()
    {
        string missing = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Assert.False(Handler.GetLayer7PolicyPlugin(missing));
        Assert.Contains(missing, Handler.LastError);
    }
}

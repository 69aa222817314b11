using System.Collections.Generic;
using ApiUseInfo;
using Xunit;

public class ApiUseInfoTests
{
    static EndpointAccessInfo Policy()
    {
        var policy = new EndpointAccessInfo();
        policy.IpList.Add(new IpRestriction { IpNumber = "10.1.1.1" });
        policy.IpRangeList.Add(new IpRangeRestriction { IpRange = "10.2.0.0/16" });
        policy.CertKeyList.Add(new AccessRestriction(RestrictionType.Certificate) { Key = "CN=client" });
        return policy;
    }

    // (IP_ADDR | RANGE) & CERT
    static AccessAssertion AddressAndCert()
    {
        var any = AccessAssertion.NewAnyMatching();
        any.AddAssertion(AccessAssertion.NewMatchingCondition(MatchingCode.IP_ADDR));
        any.AddAssertion(AccessAssertion.NewMatchingCondition(MatchingCode.RANGE));
        var all = AccessAssertion.NewAllMatching();
        all.AddAssertions(new[] { any, AccessAssertion.NewMatchingCondition(MatchingCode.CERT) });
        return all;
    }

    [Theory]
    [InlineData("10.1.1.1", "", "cn=CLIENT", true)]      // listed IP, certificate compared ignoring case
    [InlineData("10.9.9.9", "10.2.0.0/16", "CN=client", true)] // listed range
    [InlineData("10.1.1.1", "", "CN=other", false)]      // wrong certificate
    [InlineData("10.9.9.9", "10.3.0.0/16", "CN=client", false)] // neither address nor range listed
    [InlineData("10.1.1", "", "CN=client", false)]       // IPs compare as whole strings
    public void CallerIsMatchedAgainstTheAllowLists(string ip, string range, string cert, bool allowed)
    {
        var ranges = range == "" ? new List<string>() : new List<string> { range };
        Assert.Equal(allowed, AddressAndCert().Match(Policy(), new List<string> { ip }, ranges, new List<string> { cert }));
    }

    [Fact]
    public void OpenBlockedAndUnhandledLeaves()
    {
        var none = new List<string>();
        var openOrBlocked = AccessAssertion.NewAnyMatching();
        openOrBlocked.AddAssertions(new[] { AccessAssertion.NewMatchingCondition(MatchingCode.BLOCKED), AccessAssertion.NewMatchingCondition(MatchingCode.OPEN) });
        var openAndBlocked = AccessAssertion.NewAllMatching();
        openAndBlocked.AddAssertions(openOrBlocked.Branches);

        Assert.True(openOrBlocked.Match(Policy(), none, none, none));
        Assert.False(openAndBlocked.Match(Policy(), none, none, none));
        Assert.False(AccessAssertion.NewMatchingCondition(MatchingCode.RANGE2).Match(Policy(), none, new List<string> { "10.2.0.0/16" }, none));
        Assert.Equal("((IP_ADDR | RANGE) & CERT)", AddressAndCert().ToString());
    }

    [Fact]
    public void TracingRecordsTheMatchedEntries()
    {
        AccessAssertion.SET_TRACING(true);
        AddressAndCert().Match(Policy(), new List<string> { "10.1.1.1" }, new List<string>(), new List<string> { "CN=client" });
        AccessAssertion.SET_TRACING(false);

        var trace = AccessAssertion.FETCH_TRACE();
        Assert.Equal(new[] { "IP_ADDR:10.1.1.1", "CERT:CN=client" }, trace.ConvertAll(t => t.Item1 + ":" + t.Item2));
    }
}

using System;
using System.Collections.Generic;

namespace ApiUseInfo
{
  /// <summary>
  /// Values start at bit 1, so value 1 is never a flag.
  /// </summary>
  [Flags]
  public enum WhitelistFlag: int
  {
    None = 0,
    IpAddress = 1 << 1,  //  2
    Certificate = 1 << 2,  //  4
    IpRange = 1 << 3, //  8
    IpAddress2 = 1 << 4, //  16
    Certificate2 = 1 << 5, //  32
    IpRange2 = 1 << 6, //  64
    IpAddress3 = 1 << 7, //  128
    Certificate3 = 1 << 8, //  256
    IpRange3 = 1 << 9, //  512
  }

	/// <summary>
  /// A class for storing information about How a concrete Endpoint for a web-service
  /// may be accessible from the outside.
	/// </summary>
  public class EndpointAccessInfo
  {
    public List<AccessRestriction> CustomKeyList { get; set; } = new List<AccessRestriction>();
    public List<AccessRestriction> CertKeyList { get; set; } = new List<AccessRestriction>();
    /// <summary>
    /// This list, CertKeyList3, IpList3 and both extra range lists start null. The Match and
    /// MatchAny paths check for null before using them.
    /// </summary>
    public List<AccessRestriction> CertKeyList2 { get; set; }
    public List<AccessRestriction> CertKeyList3 { get; set; }
    public List<AccessRestriction> IpList { get; set; } = new List<AccessRestriction>();
    public List<IpRestriction> IpList3 { get; set; }
    public List<AccessRestriction> IpList2 { get; set; } = new List<AccessRestriction>();
    public List<AccessRestriction> IpRangeList { get; set; } = new List<AccessRestriction>();
    public List<IpRangeRestriction> IpRangeList2 { get; set; }
    public List<IpRangeRestriction> IpRangeList3 { get; set; }
    public string InferredProtectedEndpoint { get; set; } = string.Empty;
    public int AccessAlgorithmIdx { get; set; }
    public RestrictionType ExtAssertions { get; set; }
    public bool InternalPushMessages { get; set; }
    /// <summary>
    /// This gives only the first routing, and null when the list is absent or empty.
    /// </summary>
    public SpecialRouting AlternativeRouting
    {
      get
      {
        if (AlternativeRoutingList == null || AlternativeRoutingList.Count == 0)
          return null;
        return AlternativeRoutingList[0];
      }
    }
    /// <summary>
    /// The list stays null until AddAlternativeRouting creates it on the first add.
    /// </summary>
    public List<SpecialRouting> AlternativeRoutingList { get; private set; }

    public bool HasAlternativeRouting =>
      (AlternativeRoutingList != null && AlternativeRoutingList.Count > 0);
    public bool HasHttpRouting => !string.IsNullOrWhiteSpace(InferredProtectedEndpoint);
    //
    // this is different from HasHttpRouting because we can't look for HTTP routing or other clue
    // about Non-SAML also if we could
    // we can't rule out Non-SAML because the proper way to structure Gateway APIs to have multiple endpoints
    // under an umbrella API is to use either a path resolver like /v1/provider/xyzzy/api/resource
    // or to have several frontend API definitions
    // however some entry points are artefact of early days of API Gateway development and have multiple
    // variants of the service function in one point
    public List<string> MultipleHttpRoutings { get; set; }
    public List<string> Warnings { get; set; } = new List<string>();
    public bool HasRestrictions { get; set; }
    public bool IsOpen { get; set; }

    public WhitelistFlag PluginIgnoredMask { get; set; }
    
    /// <summary>
    /// True when any bit is set in PluginIgnoredMask.
    /// </summary>
    public bool AnyPluginIgnored => PluginIgnoredMask != WhitelistFlag.None;

		public EndpointAccessInfo()
		{
		}

    public void AddAlternativeRouting(SpecialRouting altRouting)
    {
      if (AlternativeRoutingList == null)
      {
        AlternativeRoutingList = new List<SpecialRouting>();
      }
      AlternativeRoutingList.Add(altRouting);
    }

    public string Verbose()
    {
      var sb = new System.Text.StringBuilder();
      sb.Append("rule: ");
      // AccessAlgorithmIdx indexes the array directly. It has 10 "?" entries until
      // SetPresetAlgorithms replaces it, and an index outside it throws.
      sb.Append(AccessRestriction.DefPresetAlgorithms[AccessAlgorithmIdx]);
      sb.Append(" ");
      // These counts need IpList, IpRangeList, CertKeyList and CustomKeyList to be non-null, which
      // their public setters do not guarantee.
      sb.Append(" (ip's: " + IpList.Count);
      sb.Append(", ip-ranges: " + IpRangeList.Count);
      sb.Append(", certs: " + CertKeyList.Count);
      sb.Append(", keys: " + CustomKeyList.Count + ")");
      return sb.ToString();
    }

    public string RuleDef()
    {
      return "rule: " + AccessRestriction.DefPresetAlgorithms[AccessAlgorithmIdx];
    }
  }
}

/*
 * Builds and evaluates boolean trees of access conditions for an endpoint. Leaf nodes carry a
 * MatchingCode, and AND/OR nodes carry child branches. Match walks the tree for one request's
 * addresses, ranges and certificates, comparing them against the EndpointAccessInfo list that each
 * leaf code selects. MatchAny walks the same tree but only asks whether the policy has entries in
 * those lists. When tracing is switched on, a static list shared by every instance records which
 * leaves succeeded. AccessAlgorithm holds several top-level trees and renders them as text.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System;

namespace ApiUseInfo
{
  public enum Operator: int
  {
    Leaf, AND, OR
  }
  /// <summary>
  /// Leaf codes with no case in Match or MatchAny (Unused, IP_ADDR3, RANGE2, RANGE3, CERT3) fall
  /// through both methods and yield false.
  /// </summary>
  public enum MatchingCode: int
  {
    Unused,
    OPEN, BLOCKED,
    IP_ADDR, IP_ADDR2, IP_ADDR3, RANGE, RANGE2, RANGE3, CERT, CERT2, CERT3
  }

  public class AccessAssertion
  {
    // Run-time diagnostic support
    private static List<Tuple<MatchingCode,string>> TRACE = new List<Tuple<MatchingCode,string>>();
    /// <summary>
    /// The trace is static, so every assertion in every tree appends to the same list until
    /// SET_TRACING(true) starts a new one.
    /// </summary>
    private static bool TRACING = false;
    /// <summary>
    /// Holds the code of the leaf being tested, so that TRACE_ADD2 can pair it with the whitelist
    /// entry that matched. An IP, range or certificate leaf therefore adds a trace entry only when
    /// it succeeds.
    /// </summary>
    private static MatchingCode NEXT_MATCH = MatchingCode.Unused;
    private static void TRACE_APPEND(MatchingCode code, string id)
      { TRACE.Add(Tuple.Create(code,id));  }
    private static void TRACE_ADD1(MatchingCode code)
      { NEXT_MATCH = code; }
    private static void TRACE_ADD2(string id)
      { TRACE.Add(Tuple.Create(NEXT_MATCH,id));  }


    // Public API
    public static void SET_TRACING(bool onOrOff)
    {
      // Turning tracing off keeps the list collected so far, so it can still be fetched
      // afterwards.
      TRACING = onOrOff;
      if (TRACING) TRACE = new List<Tuple<MatchingCode,string>>();
    }

    public static List<Tuple<MatchingCode,string>> FETCH_TRACE()
    {
      // Returns a new list, so a caller that changes the result does not change the shared trace.
      List<Tuple<MatchingCode,string>> rv = new List<Tuple<MatchingCode, string>>();
      rv.AddRange(TRACE);
      return rv;
    }

    /// <summary>
    /// A node made with the parameterless constructor has Kind Leaf and LeafCode Unused, because
    /// both enums start at 0, so it never matches.
    /// </summary>
    public Operator Kind; // used in interior nodes
    public List<AccessAssertion> Branches; // used in interior nodes

    public MatchingCode LeafCode; // Used in leaf nodes

    public AccessAssertion() { }

    public static AccessAssertion NewMatchingCondition(MatchingCode code)
    {
      AccessAssertion assertion = new AccessAssertion();
      assertion.Kind = Operator.Leaf;
      assertion.LeafCode = code;
      return assertion;
    }

    public static AccessAssertion NewAllMatching()
    {
      AccessAssertion assertion = new AccessAssertion();
      assertion.Kind = Operator.AND;
      assertion.Branches = new List<AccessAssertion>();
      return assertion;
    }

    public static AccessAssertion NewAnyMatching()
    {
      AccessAssertion assertion = new AccessAssertion();
      assertion.Kind = Operator.OR;
      assertion.Branches = new List<AccessAssertion>();
      return assertion;
    }

    public bool IsCorrect(out string error)
    {
      error = null;
      return true;
    }

    public override string ToString()
    {
      return AsString();
    }

    /// <summary>
    /// Renders leaves by their code name and wraps each interior node in parentheses, joining its
    /// branches with " &amp; " for AND and " | " for OR. For example, AND(IP_ADDR, OR(CERT, RANGE))
    /// gives "(IP_ADDR &amp; (CERT | RANGE))", and an empty AND gives "()".
    /// </summary>
    public string AsString()
    {
      if (Kind == Operator.Leaf)
      {
        return LeafCode.ToString();
      }
      List<string> items = new List<string>();
      string opdef = Kind == Operator.AND ? " & " : " | ";
      foreach (AccessAssertion item in Branches)
      {
        if (item.Kind == Operator.Leaf)
        {
          items.Add(item.LeafCode.ToString());
        }
        else
        {
          items.Add(item.AsString());
        }
      }
      string itemsAsString = String.Join(opdef, items);
      return "(" + itemsAsString + ")";
    }

    /// <summary>
    /// Only applies to AND/OR nodes. Leaves built by NewMatchingCondition have no Branches list.
    /// </summary>
    public void RemoveAssertion(AccessAssertion part)
    {
      Branches.Remove(part);
    }
    public void AddAssertion(AccessAssertion part)
    {
      if (Kind == Operator.Leaf)
        throw new InvalidOperationException("Cannot add Assertion to a Matching Condition (Leaf)");
      Branches.Add(part);
    }

    public void AddAssertions(IEnumerable<AccessAssertion> parts)
    {
      foreach (AccessAssertion newPart in parts)
      {
        AddAssertion(newPart);
      }
    }


    /// <summary>
    /// The leaf code picks which policy list the request values are checked against; IP_ADDR and
    /// IP_ADDR2 both check the request addresses. AND stops at the first failing branch and OR at
    /// the first succeeding one, so later branches are neither evaluated nor traced. An empty AND
    /// is true and an empty OR is false.
    /// </summary>
    public bool Match(EndpointAccessInfo accessPolicy, List<string> addresses, List<string> ranges, List<string> certificates)
    {
      if (Kind == Operator.Leaf)
      {
        switch (LeafCode)
        {
          case MatchingCode.OPEN:
            {
              // OPEN and BLOCKED are traced whatever the outcome, with an empty id.
              if (TRACING)
                TRACE_APPEND(LeafCode, "");
              return true;
            }
          case MatchingCode.BLOCKED:
            {
              if (TRACING)
                TRACE_APPEND(LeafCode, "");
              return false;
            }
          case MatchingCode.IP_ADDR:
            {
              if (TRACING)
                TRACE_ADD1(LeafCode);
              return matchConditionIp(addresses, accessPolicy.IpList);
            }
          case MatchingCode.IP_ADDR2:
            {
              if (TRACING)
                TRACE_ADD1(LeafCode);
              return matchConditionIp(addresses, accessPolicy.IpList2);
            }
          case MatchingCode.RANGE:
            {
              if (TRACING)
                TRACE_ADD1(LeafCode);
              return matchConditionRange(ranges, accessPolicy.IpRangeList);
            }
          case MatchingCode.CERT:
            {
              if (TRACING)
                TRACE_ADD1(LeafCode);
              return matchConditionCert(certificates, accessPolicy.CertKeyList);
            }
          case MatchingCode.CERT2:
            {
              if (TRACING)
                TRACE_ADD1(LeafCode);
              return matchConditionCert(certificates, accessPolicy.CertKeyList2);
            }
        }
      }
      else if (Kind == Operator.AND)
      {
        foreach (AccessAssertion item in Branches)
        {
          if (!item.Match(accessPolicy, addresses, ranges, certificates))
            return false;
        }
        return true;
      }
      else if (Kind == Operator.OR)
      {
        foreach (AccessAssertion item in Branches)
        {
          if (item.Match(accessPolicy, addresses, ranges, certificates))
            return true;
        }
        return false;
      }
      return false;
    }

    /// <summary>
    /// Needs no request data: a leaf holds when its policy list is non-null and non-empty. AND/OR
    /// combine the results with the same short-circuit rules as Match, so the result tells whether
    /// the policy holds any entries the tree could match against.
    /// </summary>
    public bool MatchAny(EndpointAccessInfo accessPolicy)
    {
      if (Kind == Operator.Leaf)
      {
        switch (LeafCode)
        {
          case MatchingCode.OPEN:
            {
              return true;
            }
          case MatchingCode.BLOCKED:
            {
              return false;
            }
          case MatchingCode.IP_ADDR:
            {
              return (accessPolicy.IpList != null && accessPolicy.IpList.Count > 0);
            }
          case MatchingCode.IP_ADDR2:
            {
              return (accessPolicy.IpList2 != null && accessPolicy.IpList2.Count > 0);
            }
          case MatchingCode.RANGE:
            {
              return (accessPolicy.IpRangeList != null && accessPolicy.IpRangeList.Count > 0);
            }
          case MatchingCode.CERT:
            {
              return (accessPolicy.CertKeyList != null && accessPolicy.CertKeyList.Count > 0);
            }
          case MatchingCode.CERT2:
            {
              return (accessPolicy.CertKeyList2 != null && accessPolicy.CertKeyList2.Count > 0);
            }
        }
      }
      else if (Kind == Operator.AND)
      {
        foreach (AccessAssertion item in Branches)
        {
          if (!item.MatchAny(accessPolicy))
            return false;
        }
        return true;
      }
      else if (Kind == Operator.OR)
      {
        foreach (AccessAssertion item in Branches)
        {
          if (item.MatchAny(accessPolicy))
            return true;
        }
        return false;
      }
      return false;
    }

    private bool matchConditionIp(List<string> addresses, List<AccessRestriction> ipWhitelist)
    {
      // A missing whitelist or an empty address list fails at once. Otherwise the first whitelist
      // entry whose IpNumber appears in the request addresses decides, using exact string
      // equality.
      if (ipWhitelist == null || addresses.Count == 0)
      {
        return false;
      }
      foreach (IpRestriction ipRest in ipWhitelist)
      {
        if (addresses.Contains(ipRest.IpNumber))
        {
          if (TRACING)
            TRACE_ADD2(ipRest.IpNumber);
          return true;
        }
      }
      return false;
    }

    private bool matchConditionRange(List<string> ranges, List<AccessRestriction> rangeWhitelist)
    {
      if (rangeWhitelist == null || ranges.Count == 0)
      {
        return false;
      }
      foreach (IpRangeRestriction ipRest in rangeWhitelist)
      {
        // Range strings must match the whitelist text exactly; nothing here checks whether an
        // address lies inside a range.
        if (ranges.Contains(ipRest.IpRange))
        {
          if (TRACING)
            TRACE_ADD2(ipRest.IpRange);
          return true;
        }
      }
      return false;
    }

    private bool matchConditionCert(List<string> certificates, List<AccessRestriction> certWhitelist)
    {
      if (certWhitelist == null || certificates.Count == 0)
      {
        return false;
      }
      foreach (AccessRestriction certRest in certWhitelist)
      {
        // Certificate keys are compared ordinal and case-insensitive, so "AB12" matches "ab12". IP
        // and range comparisons do not ignore case.
        string found = certificates.Find(a => a.Equals(certRest.Key, StringComparison.OrdinalIgnoreCase));
        if (found != null)
        {
          if (TRACING)
            TRACE_ADD2(certRest.Key);
          return true;
        }
      }
      return false;
    }
  }


  /// <summary>
  /// This class will be used to encode/decode the Access Algorithms
  /// used in the Layer7 plugin interface to Win-Park.
  /// </summary>
  public class AccessAlgorithm
  {
    public List<AccessAssertion> Assertions = new List<AccessAssertion>();

    public AccessAlgorithm()
    {
    }

    public void AddAssertion(AccessAssertion part)
    {
      Assertions.Add(part);
    }
    public void RemoveAssertion(AccessAssertion part)
    {
      Assertions.Remove(part);
    }

    public override string ToString()
    {
      // Joins the top-level assertions with " | " without an outer pair of parentheses. For
      // example, two assertions give "(IP_ADDR & CERT) | OPEN".
      if (Assertions.Count == 0) return "";
      List<string> strings = Assertions.ConvertAll(a => a.ToString());
      return String.Join(" | ", strings);
    }
  }
}

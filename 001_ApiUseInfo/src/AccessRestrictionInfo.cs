/*
 * Defines the restriction type and combined-use flag sets and the AccessRestriction base class,
 * which holds a type and a key string. It also holds static registries shared by the whole
 * process: display names per restriction type, and the table of preset algorithms together with
 * their text forms, which SetPresetAlgorithms fills and DefPresetAlgorithm reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ApiUseInfo
{
  /// <summary>
  /// Each member is a distinct single bit, so the values can be OR-ed together. OAuthClientId is
  /// 512, which is 1 &lt;&lt; 9.
  /// </summary>
  [Flags]
  public enum RestrictionType: int
  {
    None=0,
    Ip=1 << 1, //  2
    Certificate=1 << 2, //  4
    CustomKey0=1 << 3, //  8
    CustomKey1=1 << 5, //  32
    CustomKey2=1 << 6, //  64
    IpRange=1 << 7,  // 128
    ApiKey = 1 << 8, // 256
    MessagePush = 1 << 12, // 4096
    OAuthClientId=512
  }

  /// <summary>
  /// A combined use is a special case where neither only Ip nor Cert is allowed - but you need both
  /// to obtain access to the service.
  /// </summary>
  [Flags]
  public enum CombiUse: int
  {
    None=0,
    RequiresIp = 1 << 1,
    RequiresCert = 1 << 2,
    RequiresIpOrRanges = 1 << 3,
    AllowedCertOnly = 1 << 4
  }
	
	/// <summary>
	/// A class that describes a restriction for accessing a
	/// service endpoint protected by an API Gateway of type given
	/// by RestrictionType.
	/// </summary>
	public class AccessRestriction
	{
    public RestrictionType Type { get; set; }
    public CombiUse CombinedUse { get; set; }
    public string Key
    {
      get
      {
        return m_key;
      }
      set
      {
        m_key = value;
      }
    }
    public string Comment { get; set; }
    public static RestrictionType AllCustomRes = RestrictionType.CustomKey0 | RestrictionType.CustomKey1 | RestrictionType.CustomKey2;
    /// <summary>
    /// The sum is 2+4+8+32+64+128 = 238, which leaves out ApiKey, MessagePush and OAuthClientId.
    /// </summary>
    public static RestrictionType AllRes = RestrictionType.Ip | RestrictionType.Certificate | RestrictionType.CustomKey0 | RestrictionType.CustomKey1 | RestrictionType.CustomKey2 | RestrictionType.IpRange;
    /// <summary>
    /// The CustomKey entries default to the enum member names. UpdateRestrictionNames can overwrite
    /// them or add entries.
    /// </summary>
    public static Dictionary<RestrictionType, string> RestrictionNames = new Dictionary<RestrictionType, string>()
    {
      {RestrictionType.None, "None"},
      {RestrictionType.Ip, "IP-Address"},
      {RestrictionType.IpRange, "IP-range"},
      {RestrictionType.Certificate, "Certificate"},
      {RestrictionType.ApiKey, "API-Key"},
      {RestrictionType.OAuthClientId, "Client Id"},
      {RestrictionType.MessagePush, "Message Push"},
      {RestrictionType.CustomKey0, RestrictionType.CustomKey0.ToString()},
      {RestrictionType.CustomKey1, RestrictionType.CustomKey1.ToString()},
      {RestrictionType.CustomKey2, RestrictionType.CustomKey2.ToString()}
    };

    public static AccessAlgorithm[] PresetAlgorithms { get; private set; } = null;

    /// <summary>
    /// Until SetPresetAlgorithms runs, this holds ten "?" entries.
    /// </summary>
    public static string[] DefPresetAlgorithms { get; private set; } = Enumerable.Repeat("?", 10).ToArray();
    public const int MaxPresetAlgorithms = 30;

    /// <summary>
    /// Protected so that subclasses can expose the same key under their own property name, as
    /// IpRangeRestriction does with IpRange.
    /// </summary>
    protected string m_key = "";

		public AccessRestriction()
		{
		}

    public AccessRestriction(RestrictionType restrictionType)
    {
      Type = restrictionType;
    }

    public static bool UpdateRestrictionNames(Dictionary<RestrictionType,string> dict, out string warnings)
    {
      bool ok = true;
      warnings = "";
      foreach (var item in dict)
      {
        RestrictionNames[item.Key] = item.Value;
      }
      return ok;
    }

    /// <summary>
    /// Returns "?" until presets are set, or when idx is past the end. For example, with 3 presets
    /// idx 3 gives "?".
    /// </summary>
    public static string DefPresetAlgorithm(int idx)
    {
      if (PresetAlgorithms == null || idx >= PresetAlgorithms.Length) return "?";
      return DefPresetAlgorithms[idx];
    }

    /// <summary>
    /// Each algorithm's text is captured once here, so later changes to an algorithm's assertions
    /// are not reflected in DefPresetAlgorithms.
    /// </summary>
    public static void SetPresetAlgorithms(AccessAlgorithm[] algs)
    {
      PresetAlgorithms = algs;
      DefPresetAlgorithms = new string[algs.Length];
      for (int i = 0; i < algs.Length; i++)
      {
        DefPresetAlgorithms[i] = algs[i].ToString();
      }
    }
  }
}

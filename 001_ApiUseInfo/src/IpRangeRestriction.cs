using System;

namespace ApiUseInfo
{
	/// <summary>
	/// A restriction for accessing a service endpoint by IP range.
	/// </summary>
	public class IpRangeRestriction : AccessRestriction
  {
    /// <summary>
    /// This is an alias of Key, so setting IpRange also changes Key.
    /// </summary>
    public string IpRange
    {
      get
      {
        return m_key;
      }
      set { m_key = value; }
    }

		public IpRangeRestriction(): base()
		{
      Type = RestrictionType.IpRange;
		}
  }
}

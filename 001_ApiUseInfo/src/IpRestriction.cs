/*
 * Access restriction of the Ip type whose inherited key field holds an IP number.
 */
namespace ApiUseInfo;

public class IpRestriction : AccessRestriction
{
   public string IpNumber
   {
      get => m_key;
      set => m_key = value;
   }

   public IpRestriction()
   {
      Type = RestrictionType.Ip;
   }
}

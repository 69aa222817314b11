using System;

namespace ApiUseInfo
{
	/// <summary>
	/// There is no zero member, so a routing made with the parameterless constructor has Type 0,
	/// which ToString prints as "0".
	/// </summary>
	public enum RoutingType: int
	{
    Queuing = 1<<4,  // <-- Message Queuing
    FTP = 1<<5,
    SSH = 1<<6,
  }

	/// <summary>
	/// A special routing represents the connection from an API Gateway to
	/// back-end services that perform internal services, like queuing, database
	/// access or database logging.
	/// </summary>
  public class SpecialRouting
  {
    public RoutingType Type { get; set; }
    public string Source { get; set; } = string.Empty;
    public string Sink { get; set; } = string.Empty;
    public string Endpoint { get; set; } = string.Empty;
    public string Comment { get; set; } = string.Empty;
	
    public SpecialRouting()
    {
    }

    public SpecialRouting(RoutingType type)
    {
      Type = type;
    }

    public override string ToString()
    {
      // A comment longer than 63 characters is cut to 60 plus "...", giving 63. Comments of up to
      // 63 print whole, and a null Comment throws.
      return Type.ToString() + " Endpoint=" + Endpoint  + " Source=" + Source + " Sink=" + Sink + " Comment=" + (Comment.Length > 63 ? Comment.Substring(0,60)+"..." : Comment);
    }
  }
}

using System.Net;

namespace SyraRa
{
	/// <summary>
	/// The outcome of one HTTP call: its status (Unused while no status was received), the
	/// response text, and the error or exception text if it failed.
	/// </summary>
	public class AsyncStatus
	{
		public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.Unused;
		public string Response { get; set; } = "";
		public string Error { get; set; } = "";
		public string Exception { get; set; } = "";
	}
}

using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;




namespace PritaTia;


public static class WebSecurity
{

  /// <summary>
  /// Get the JWT bearer token, that was passed from client
  /// </summary>
  /// <param name="context"></param>
  /// <returns>JWT token, as a string</returns>
  public static async Task<string> GetToken(HttpContext context)
  {
    // Returns the token saved under "access_token" by the default authenticate scheme, or null
    // when no tokens were saved.
    return await AuthenticationHttpContextExtensions.GetTokenAsync(context, "access_token");
  }


}

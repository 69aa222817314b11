using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SelroRel
{
    /// <summary>
    /// Synchronous HTTP calls to the SoaScapeWeb API. Every call records its outcome in the given
    /// AsyncStatus; failures (including exceptions) give false instead of throwing.
    /// </summary>
    public static class NetUtil
    {
        // Client certificate last found by thumbprint, kept so later look-ups skip the store.
        private static X509Certificate2 c_registryCertificate = null;

        /// <summary>
        /// Basic authentication sends "Domain\UserId:password"; Windows integrated authentication
        /// sends the login of the process. With preAuthenticate false, Basic credentials go out
        /// only after a challenge.
        /// </summary>
        public static HttpClient GetHttpClient(string url, SoaScapeAuth auth, bool preAuthenticate, string accept)
        {
            HttpClientHandler handler = new HttpClientHandler();
            handler.PreAuthenticate = preAuthenticate;
            HttpClient client = null;

            if (auth != null && auth.IntegratedAuth)
            {
                handler.UseDefaultCredentials = true;
            }
            else if (auth != null && auth.AuthenticationType == SoaScapeAuth.AuthCode.Basic && !preAuthenticate)
            {
                string passw = auth.GetPassword(out bool ok);
                if (ok)
                {
                    CredentialCache cache = new CredentialCache();
                    cache.Add(new Uri(new Uri(url).GetLeftPart(UriPartial.Authority)), "Basic",
                              new NetworkCredential(basicUser(auth), passw));
                    handler.Credentials = cache;
                }
            }
            if (auth != null && auth.UseCertificate)
                handler.ClientCertificates.Add(auth.GetCertificate());

            client = new HttpClient(handler, true);
            if (auth != null && auth.AuthenticationType == SoaScapeAuth.AuthCode.Basic && preAuthenticate)
            {
                string passw = auth.GetPassword(out bool ok);
                if (ok)
                {
                    string token = Convert.ToBase64String(Encoding.UTF8.GetBytes(basicUser(auth) + ":" + passw));
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", token);
                }
            }
            if (!string.IsNullOrWhiteSpace(accept))
                client.DefaultRequestHeaders.Accept.ParseAdd(accept);
            return client;
        }

        private static string basicUser(SoaScapeAuth auth)
        {
            return string.IsNullOrWhiteSpace(auth.Domain) ? auth.UserId : auth.Domain + "\\" + auth.UserId;
        }

        /// <summary>
        /// A non-empty body is sent as JSON. The reply text goes to status.Response.
        /// </summary>
        public static bool SendRequest(string url, HttpClient client, HttpMethod method, AsyncStatus status, string body)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(method, url))
            {
                if (!string.IsNullOrEmpty(body))
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                return send(client, request, status, null);
            }
        }

        public static bool Get(string url, HttpClient client, AsyncStatus status)
        {
            return SendRequest(url, client, HttpMethod.Get, status, "");
        }

        /// <summary>
        /// Posts the file as multipart form data with the fields "File" (the file) and "Param"
        /// (target, Base64), as SoaScapeWeb's upload controllers read them.
        /// </summary>
        public static bool UploadFileAPI(string url, string file, SoaScapeAuth auth, AsyncStatus status, string target)
        {
            using (HttpClient client = GetHttpClient(url, auth, true, "*/*"))
            using (FileStream stream = File.OpenRead(file))
            using (MultipartFormDataContent form = new MultipartFormDataContent())
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url))
            {
                StreamContent fileContent = new StreamContent(stream);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                form.Add(fileContent, "File", Path.GetFileName(file));
                form.Add(new StringContent(target ?? ""), "Param");
                request.Content = form;
                return send(client, request, status, null);
            }
        }

        /// <summary>
        /// Writes the reply body to file; an existing file is replaced only with overwrite.
        /// </summary>
        public static bool DownloadFile(string url, string file, SoaScapeAuth auth, AsyncStatus status, bool overwrite)
        {
            if (!overwrite && File.Exists(file))
            {
                status.Error = "File already exists: " + file;
                return false;
            }
            using (HttpClient client = GetHttpClient(url, auth, true, "*/*"))
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
            {
                return send(client, request, status, file);
            }
        }

        /// <summary>
        /// A successful reply is saved to toFile when given, otherwise its text goes to
        /// status.Response; a failed reply always leaves its text in status.Response.
        /// </summary>
        private static bool send(HttpClient client, HttpRequestMessage request, AsyncStatus status, string toFile)
        {
            try
            {
                using (HttpResponseMessage response = client.SendAsync(request).GetAwaiter().GetResult())
                {
                    status.StatusCode = response.StatusCode;
                    if (response.IsSuccessStatusCode && toFile != null)
                    {
                        byte[] data = response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                        File.WriteAllBytes(toFile, data);
                        return true;
                    }
                    status.Response = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (!response.IsSuccessStatusCode)
                        status.Error = response.ReasonPhrase;
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                // HttpClient reports its timeout as a cancelled task.
                if (ex is System.Threading.Tasks.TaskCanceledException)
                    status.Error = "Request timed out";
                status.Exception = ex.InnerException == null ? ex.Message : ex.Message + " >> " + ex.InnerException.Message;
                return false;
            }
        }

        /// <summary>
        /// Cuts the url at the first wildcard or template character ('*', '{', '$', '?') and checks
        /// that the rest is an absolute http(s) address; clean is empty when it is not.
        /// </summary>
        public static bool GetCleanUriString(string url, out string clean, out string host, out int port)
        {
            clean = "";
            host = "";
            port = 0;
            if (string.IsNullOrWhiteSpace(url))
                return false;

            string cut = url.Trim().Split('*', '{', '$', '?')[0];
            if (!Uri.TryCreate(cut, UriKind.Absolute, out Uri uri) ||
                (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
                return false;

            clean = cut;
            host = uri.Host;
            port = uri.Port;
            return true;
        }

        /// <summary>
        /// True only for four dot-separated decimal numbers 0..255.
        /// </summary>
        public static bool ValidateIPv4(string address)
        {
            if (string.IsNullOrWhiteSpace(address))
                return false;
            string[] parts = address.Split('.');
            if (parts.Length != 4)
                return false;
            foreach (string part in parts)
            {
                if (part.Length == 0 || part.Length > 3 || !byte.TryParse(part, out byte _))
                    return false;
            }
            return true;
        }

        public static void ClearRegistryCertificate()
        {
            c_registryCertificate = null;
        }

        /// <summary>
        /// Looks the thumbprint up in the current user's personal store, then the local machine's.
        /// </summary>
        public static X509Certificate2 GetCertificateFromThumbprint(string thumbprint, out bool ok)
        {
            ok = false;
            string thumb = (thumbprint ?? "").Replace(" ", "").ToUpperInvariant();
            if (thumb.Length == 0)
                return null;
            if (c_registryCertificate != null &&
                string.Equals(c_registryCertificate.Thumbprint, thumb, StringComparison.OrdinalIgnoreCase))
            {
                ok = true;
                return c_registryCertificate;
            }
            foreach (StoreLocation location in new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine })
            {
                X509Store store = new X509Store(StoreName.My, location);
                try
                {
                    store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
                    X509Certificate2Collection found = store.Certificates.Find(X509FindType.FindByThumbprint, thumb, false);
                    if (found.Count > 0)
                    {
                        c_registryCertificate = found[0];
                        ok = true;
                        return c_registryCertificate;
                    }
                }
                catch (Exception)
                {
                    // a store that cannot be opened is skipped
                }
                finally
                {
                    store.Close();
                }
            }
            return null;
        }
    }
}

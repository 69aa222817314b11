/*
 * Sends a WebDAV PROPFIND request for a URI and returns the server's XML reply as an XmlDocument,
 * or null after showing the error on the console and in a message box. Credentials come from the
 * passed cache or, when none is given, from the current user's default credentials. A separate
 * flags enum assigns each link source its own bit so sources can be combined.
 */
using Microsoft.Win32;
using System;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Data;
using System.Data.SQLite;
using System.Web.Script.Serialization;
using System.Xml.Serialization;
using System.Xml;
using System.Security.Cryptography.X509Certificates;

namespace SelroRel
{
    public class MiniWebDav
    {
        /// <summary>
        /// Callers must check for null, which stands for any failure while building, sending,
        /// reading or parsing the request.
        /// </summary>
        public static XmlDocument GetDirectoryContents(string strSrcURI, System.Net.CredentialCache credCache = null)
        {
            HttpWebRequest req;
            string request;
            byte[] requestArray;
            Stream responseStream = null;
            XmlDocument response = null;

            response = new XmlDocument();

            Console.WriteLine("Getting Directory: " + strSrcURI);

            try
            {
                // The body asks only for the displayname property of each resource.
                request = "<?xml version=\"1.0\"?>" +
                          "<d:propfind xmlns:d='DAV:'>" +
                          "  <d:prop>" +
                          "    <d:displayname/>" +
                          "  </d:prop>" +
                          "</d:propfind>";
                req = (HttpWebRequest)WebRequest.Create(strSrcURI);
                req.PreAuthenticate = true;
                // This callback is set on the process-wide ServicePointManager, so it governs
                // every later HTTPS request in the process; it accepts a certificate only when
                // there are no SSL policy errors.
                ServicePointManager.ServerCertificateValidationCallback = 
                    new System.Net.Security.RemoteCertificateValidationCallback
                    (
                        delegate (object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors errors)
                        { return errors == System.Net.Security.SslPolicyErrors.None; }
                    );

                if (credCache != null)
                {
                    req.Credentials = credCache;
                }
                else
                {
                    req.UseDefaultCredentials = true;
                }
                req.Method = "PROPFIND";
                // Depth 1 limits the listing to the collection itself and its immediate members.
                req.Headers.Add("Depth", "1");
                requestArray = System.Text.Encoding.UTF8.GetBytes(request);
                // ContentLength is the UTF-8 byte count of the body and must be set before
                // GetRequestStream is called.
                req.ContentLength = requestArray.Length;
                req.ContentType = "text/xml";
                Stream strWriter = req.GetRequestStream();
                strWriter.Write(requestArray, 0, requestArray.Length);
                strWriter.Close();
                HttpWebResponse resp = (HttpWebResponse)req.GetResponse();
                responseStream = resp.GetResponseStream();
                response.Load(responseStream);
                responseStream.Close();
                resp.Close();
            }
            catch (Exception err)
            {
                // The inner exception's message is appended directly, with no separator.
                string errMessage = "Unable to access " + strSrcURI +
                    " ERROR(S): " + err.Message + 
                    (err.InnerException == null ? "" : err.InnerException.Message);
                Console.WriteLine(errMessage);
                MessageBox.Show(errMessage);
                response = null;
            }
            return response;
        }
    }

    /// <summary>
    /// Each value is a distinct power of two, so combinations stay separable: Whitelist |
    /// LogAccount is 2 + 2048 = 2050.
    /// </summary>
    [Flags]
    public enum LinkSource
    {
        User = 1,
        Whitelist = 1 << 1,
        PolicyAccount = 1 << 3,
        PolicyCertificate = 1 << 4,
        LogIpAddress = 1 << 10,
        LogAccount = 1 << 11,
        LogCertificate = 1 << 12
    }
}

/*
 * Keeps one named set of credentials for reaching a web server: the authentication type, domain
 * and user, a password held only in encrypted form, and an optional client certificate identified
 * by its thumbprint. Serialize turns the public properties into JSON and then into base64, leaving
 * the password out unless KeepPassword is set. FromBase64Json reverses that and looks the
 * certificate up again by its thumbprint. GetCredentialCache decrypts the password and builds a
 * CredentialCache for one URL. Failures are reported through ok flags or through the text returned
 * by GetLastError.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using static SelroRel.UtilString;

namespace SelroRel {

    public class SoaScapeAuth {

        /// <summary>
        /// Not serialized, being private; FromBase64Json restores it from the saved thumbprint.
        /// </summary>
        private X509Certificate2? m_certificate = null;
        /// <summary>
        /// Holds text from SoaBrowser.Secure.EncryptToString, never the plain password; empty means
        /// no password is set.
        /// </summary>
        private string m_password = "";
        private string m_thumbprint = "";
        private string m_lastErr = "";

        public enum AuthCode {
            Basic,
            Anonymus,
            Own,
            WindowsIntegrated,
            SAML,
            AzureOpenConnect,
            GoogleOpenConnect
        }
        public AuthCode AuthenticationType { get; set; } = AuthCode.WindowsIntegrated;

        /// <summary>
        /// Maps onto AuthenticationType. Setting true selects WindowsIntegrated. Setting false
        /// switches WindowsIntegrated to Basic and leaves any other type alone, so SAML stays SAML.
        /// </summary>
        public bool IntegratedAuth {
            get { return AuthenticationType == AuthCode.WindowsIntegrated; }
            set {
                if (value)
                    AuthenticationType = AuthCode.WindowsIntegrated;
                else if (AuthenticationType == AuthCode.WindowsIntegrated)
                    AuthenticationType = AuthCode.Basic;
            }
        }
        public bool PreAuthenticate { get; set; }
        public bool Kerberos { get; set; }
        public bool UseCertificate { get { return m_certificate != null; } }
        public string Name { get; set; } = "";
        public string Domain { get; set; }
        public string UserId { get; set; }
        public string EncryptedPassword {
            get { return m_password; }
            set { m_password = value; }
        }
        public bool KeepPassword { get; set; }
        public string CertThumbPrint {
            get { return m_thumbprint; }
            set { m_thumbprint = value; }
        }

        public SoaScapeAuth() { }
        public SoaScapeAuth(string name) {
            Name = name;
        }
        public SoaScapeAuth Clone() {
            // The certificate object itself is shared with the original, not copied.
            return new SoaScapeAuth(Name).copyFrom(this);
        }
        /// <summary>
        /// AuthenticationType and PreAuthenticate are copied as they are, so the clone keeps the
        /// original authentication type.
        /// </summary>
        private SoaScapeAuth copyFrom(SoaScapeAuth other) {

            Name = other.Name;
            AuthenticationType = other.AuthenticationType;
            PreAuthenticate = other.PreAuthenticate;
            Kerberos = other.Kerberos;
            Domain = other.Domain;
            UserId = other.UserId;
            EncryptedPassword = other.EncryptedPassword;
            KeepPassword = other.KeepPassword;
            CertThumbPrint = other.CertThumbPrint;
            m_certificate = other.GetCertificate();  // not really used, just set here for compl
            return this;
        }

        public bool SetPassword(string passw) {
            // If encryption fails, the previous password is kept and false is returned.
            string encrypted = SoaBrowser.Secure.EncryptToString(passw, out bool status);
            if (status) {
                m_password = encrypted;
                return true;
            }
            return false;
        }

        public string GetPassword(out bool ok) {
            // A blank value means no password is set and gives ok = false; otherwise ok comes from
            // the decryption.
            if (string.IsNullOrWhiteSpace(m_password)) { ok = false; return string.Empty; }  // password not set
            return SoaBrowser.Secure.DecryptString(m_password, out ok);
        }

        public void SetCertificate(X509Certificate2 cert) {
            // cert must not be null, as its Thumbprint is read here; the thumbprint is what
            // Serialize persists.
            m_certificate = cert;
            m_thumbprint = cert.Thumbprint;
        }
        public X509Certificate2? GetCertificate() {
            return m_certificate;
        }
        /// <summary>
        /// The in-memory certificate is cleared as well, so UseCertificate reports false after this
        /// call.
        /// </summary>
        public void ClearCertificate() {
            NetUtil.ClearRegistryCertificate();
            m_certificate = null;
            m_thumbprint = string.Empty;
        }
        public CredentialCache? GetCredentialCache(string url, out bool ok) {

            ok = false;
            // Returns null with ok false when the URL, user or domain is blank, or when the
            // password is missing or cannot be decrypted. new Uri throws on a malformed URL.
            if (string.IsNullOrWhiteSpace(url)) return null;
            if (string.IsNullOrWhiteSpace(UserId) || string.IsNullOrWhiteSpace(Domain)) return null;

            string passw = GetPassword(out ok);
            if (!ok) return null;

            CredentialCache cache = new CredentialCache();

            // for Sparx provided WebAccess -- Select both Kerberos and NTLM in the Security tab
            // Add using the corresponding Authentication Scheme, the use of IWA prerequisites appending "\\" to the UserName, 
            if (IntegratedAuth) {
                NetworkCredential negotiateCredential = new NetworkCredential(UserId, passw, Domain);
                NetworkCredential ntlmCredential = new NetworkCredential(UserId, passw, Domain);

                // CredentialCache keys its entries by URI and scheme, so registering the same
                // credentials under both Negotiate and NTLM lets either scheme the server offers
                // find them.
                cache.Add(new Uri(url), "Negotiate", negotiateCredential);
                cache.Add(new Uri(url), "NTLM", ntlmCredential);
            } else {
                // Every type other than WindowsIntegrated, including SAML and the OpenConnect
                // codes, ends up with a Basic entry here.
                NetworkCredential basicCredential = new NetworkCredential(UserId, passw, Domain);
                cache.Add(new Uri(url), "Basic", basicCredential);
            }
            ok = true;
            return cache;
        }

        public string GetLastError() {
            return m_lastErr;
        }

        private void SetLastError(string err) {
            m_lastErr = err;
        }
        public string DisplayString(string delim = "\r\n") {
            StringBuilder sb = new StringBuilder();
            sb.Append(string.IsNullOrWhiteSpace(Name) ? "--" : "'" + Name + "': ");
            sb.Append(IntegratedAuth ? "Windows Integrated Authentication" : "Basic Authentication");
            sb.Append(Kerberos ? "Kerberos" : "Default(NTLM/Kerberos)");
            sb.Append(delim);
            if(IntegratedAuth)
                sb.Append("(preset-not used) ");
            sb.Append(Domain + "\\" + UserId);
            sb.Append(delim);
            sb.Append(UseCertificate ? "Client Certificate: " + GetCertificate()?.FriendlyName : "No Client Certificate");
            sb.Append(delim);
            return sb.ToString();
        }
        /// <summary>
        /// JSON-izes the authentication record and base64 it for highest serialization compatibility
        /// </summary>
        /// <returns></returns>
        public string Serialize() {
            // The password is blanked only while serializing, so EncryptedPassword is written as
            // an empty string; the finally block restores it even when serialization throws. On
            // failure the result is an empty string, with the reason in m_lastErr.
            string saved = m_password;
            string json = "";
            try {
                if(!KeepPassword)
                    m_password = ""; // don't serialize passwords
                json = JsonSerializer.Serialize(this);
                return Base64Encode(json);
            } catch (Exception ex) {
                m_lastErr = OutputLog.PROCESS_EXCEPTION("Serializing authentication", ex, false);
            } finally {
                if(!KeepPassword)
                    m_password = saved;
            }
            return "";
        }

        public static SoaScapeAuth FromBase64Json(string base64input, out bool ok) {

            ok = false;
            // This placeholder makes the method return a non-null object when decoding or
            // deserialization throws; ok stays false in that case.
            SoaScapeAuth? authInfo = new SoaScapeAuth("temp");
            try {
               
                string json = Base64Decode(base64input);
                authInfo = JsonSerializer.Deserialize<SoaScapeAuth>(json)!;
                // A failed certificate lookup does not clear ok; the record loads without a
                // certificate, and the reason is available through GetLastError.
                if(!string.IsNullOrWhiteSpace(authInfo.CertThumbPrint)) {
                    X509Certificate2? cert = NetUtil.GetCertificateFromThumbprint(authInfo.CertThumbPrint, out bool okCert);
                    if(okCert)
                        authInfo.SetCertificate(cert!);
                    else
                        authInfo.SetLastError("Unable to retrieve the last used client certificate saved as thumbprint.");
                }
                ok = true;
            } catch (Exception ex) {
                OutputLog.PROCESS_EXCEPTION("Unable to get authentication paramaters from settings", ex, false);
            }
            return authInfo;
        }
    }
}

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SoaScapeSec
{
    /// <summary>
    /// Reversible text encryption of the values the database keeps protected (addresses, routings,
    /// user and machine names, passwords). AES-256 with a key derived once from the application
    /// pass phrase; every value gets its own random IV, and the text form is Base64(IV + ciphertext).
    /// </summary>
    public class Security
    {
        private const string c_passPhrase = "SoaScape.SelroRel/protected-values";
        private static readonly byte[] c_salt = Encoding.UTF8.GetBytes("SoaScapeSec.Salt");
        private const int c_iterations = 10000;
        private const int c_ivLength = 16;

        private readonly byte[] m_key;

        public string LastError { get; private set; } = "";

        public Security()
        {
            using (Rfc2898DeriveBytes kdf = new Rfc2898DeriveBytes(c_passPhrase, c_salt, c_iterations))
            {
                m_key = kdf.GetBytes(32);
            }
        }

        public string EncryptToString(string plain, out bool ok)
        {
            ok = false;
            try
            {
                using (Aes aes = Aes.Create())
                {
                    aes.Key = m_key;
                    aes.GenerateIV();
                    byte[] data = Encoding.UTF8.GetBytes(plain);
                    byte[] cipher;
                    using (ICryptoTransform enc = aes.CreateEncryptor())
                        cipher = enc.TransformFinalBlock(data, 0, data.Length);

                    byte[] result = new byte[c_ivLength + cipher.Length];
                    Buffer.BlockCopy(aes.IV, 0, result, 0, c_ivLength);
                    Buffer.BlockCopy(cipher, 0, result, c_ivLength, cipher.Length);
                    ok = true;
                    return Convert.ToBase64String(result);
                }
            }
            catch (Exception ex)
            {
                LastError = "Encryption failed: " + ex.Message;
                return "";
            }
        }

        public string DecryptString(string encrypted, out bool ok)
        {
            ok = false;
            try
            {
                byte[] data = Convert.FromBase64String(encrypted);
                if (data.Length <= c_ivLength)
                {
                    LastError = "Decryption failed: the value is too short to be encrypted text";
                    return "";
                }
                using (Aes aes = Aes.Create())
                {
                    aes.Key = m_key;
                    byte[] iv = new byte[c_ivLength];
                    Buffer.BlockCopy(data, 0, iv, 0, c_ivLength);
                    aes.IV = iv;
                    using (ICryptoTransform dec = aes.CreateDecryptor())
                    {
                        byte[] plain = dec.TransformFinalBlock(data, c_ivLength, data.Length - c_ivLength);
                        ok = true;
                        return Encoding.UTF8.GetString(plain);
                    }
                }
            }
            catch (Exception ex)
            {
                LastError = "Decryption failed: " + ex.Message;
                return "";
            }
        }
    }
}

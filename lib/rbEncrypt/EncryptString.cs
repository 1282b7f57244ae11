using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace rbEncrypt
{
    /// <summary>
    /// The product's .NET string cipher (006 and 007 Crypto, with Global.ENC_KEY): base64 of
    /// salt(16) | IV(16) | AES-256-CBC, the key drawn from the key text by PBKDF2 (10,000 rounds).
    /// Base64 carries lower-case letters, which is how 007's StringCheckAndDecrypt tells it from
    /// plain text. A failure sets ERR_MESSAGE and is rethrown to the caller, which logs both.
    /// </summary>
    public static class EncryptString
    {
        public static string ERR_MESSAGE = "";

        public static string Encrypt(string sText, string sKey)
        {
            ERR_MESSAGE = "";
            try
            {
                byte[] salt = new byte[16];
                new RNGCryptoServiceProvider().GetBytes(salt);
                using (Aes aes = MakeAes(sKey, salt))
                {
                    aes.GenerateIV();
                    byte[] data = Encoding.UTF8.GetBytes(sText);
                    byte[] enc = aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
                    return Convert.ToBase64String(salt.Concat(aes.IV).Concat(enc).ToArray());
                }
            }
            catch (Exception ex) { ERR_MESSAGE = ex.Message; throw; }
        }

        public static string Decrypt(string sCipher, string sKey)
        {
            ERR_MESSAGE = "";
            try
            {
                byte[] all = Convert.FromBase64String(sCipher);
                using (Aes aes = MakeAes(sKey, all.Take(16).ToArray()))
                {
                    aes.IV = all.Skip(16).Take(16).ToArray();
                    return Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(all, 32, all.Length - 32));
                }
            }
            catch (Exception ex) { ERR_MESSAGE = ex.Message; throw; }
        }

        private static Aes MakeAes(string sKey, byte[] salt)
        {
            Aes aes = Aes.Create();
            aes.Key = new Rfc2898DeriveBytes(sKey, salt, 10000).GetBytes(32);
            return aes;
        }
    }
}

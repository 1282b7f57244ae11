// Stand-in for the CryptoSys API .NET interface (namespace CryptoSysAPI, assembly diCrSysAPINet;
// third-party, not served by any registry), on System.Security.Cryptography. Only the members
// the product calls: hex conversion and single DES decryption. As in CryptoSys, bad input gives
// an empty string, not an exception; strings go to bytes one character a byte (Windows-1252).
using System;
using System.Security.Cryptography;
using System.Text;

namespace CryptoSysAPI
{
    public enum Mode { ECB }

    public static class Cnv
    {
        static readonly Encoding Ansi = Encoding.GetEncoding(1252);

        public static string ToHex(string s) => ToHex(Ansi.GetBytes(s));

        internal static string ToHex(byte[] data)
        {
            var sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data) sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        internal static byte[] FromHex(string hex)
        {
            if (hex == null || hex.Length % 2 != 0) return new byte[0];
            var data = new byte[hex.Length / 2];
            for (int i = 0; i < data.Length; i++)
                if (!byte.TryParse(hex.Substring(2 * i, 2), System.Globalization.NumberStyles.HexNumber, null, out data[i])) return new byte[0];
            return data;
        }

        public static string StringFromHex(string hex) => Ansi.GetString(FromHex(hex));
    }

    public static class Des
    {
        /// <summary>Decrypts hex data with an 8-byte hex key; ECB takes no IV. The result is hex, no padding removed.</summary>
        public static string Decrypt(string inputHex, string keyHex, Mode mode, string ivHex)
        {
            byte[] input = Cnv.FromHex(inputHex), key = Cnv.FromHex(keyHex);
            if (key.Length != 8 || input.Length == 0 || input.Length % 8 != 0) return "";
            try
            {
                using (var des = DES.Create())
                {
                    des.Mode = CipherMode.ECB;
                    des.Padding = PaddingMode.None;
                    using (var dec = des.CreateDecryptor(key, null))
                        return Cnv.ToHex(dec.TransformFinalBlock(input, 0, input.Length));
                }
            }
            catch (CryptographicException) { return ""; }
        }
    }
}

using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace DESBytes
{
    /// <summary>
    /// The product's DESBytes COM class, as its interop pair: 008 writes `new clsDESBytes()` on
    /// the interface and `new clsDESBytesClass()` on the class, both giving a clsDESBytesClass.
    /// </summary>
    [ComImport, Guid("5D1A3C42-8E07-4B5B-9C1F-2A6E0D4B7C31"), CoClass(typeof(clsDESBytesClass))]
    public interface clsDESBytes
    {
        string EncryptBYTES(ref string sIn);
        string DecryptBYTES(ref string sIn);
    }

    /// <summary>
    /// DES-CBC with a zero IV and PKCS7 padding under the class's own key, as upper-case hex: the
    /// same text always gives the same hex, which the callers rely on (002 derives its fallback
    /// file keys with it, and DecryptString sends hex-only input here). Bad input throws.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None)]
    public class clsDESBytesClass : clsDESBytes
    {
        // The class's own key; a placeholder, like the other DES keys in the code.
        private const string DES_KEY = "<DESBYTES_KEY>";

        public string EncryptBYTES(ref string sIn)
        {
            byte[] data = Encoding.UTF8.GetBytes(sIn);
            byte[] enc = Make().CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
            return BitConverter.ToString(enc).Replace("-", "");
        }

        public string DecryptBYTES(ref string sIn)
        {
            byte[] enc = new byte[sIn.Length / 2];
            for (int i = 0; i < enc.Length; i++) enc[i] = Convert.ToByte(sIn.Substring(i * 2, 2), 16);
            return Encoding.UTF8.GetString(Make().CreateDecryptor().TransformFinalBlock(enc, 0, enc.Length));
        }

        private static DES Make()
        {
            DES des = DES.Create();
            des.Key = Encoding.ASCII.GetBytes(DES_KEY.PadRight(8).Substring(0, 8));
            des.IV = new byte[8];
            return des;
        }
    }
}

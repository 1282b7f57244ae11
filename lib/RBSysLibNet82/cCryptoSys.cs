using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Ionic.Zip;

namespace RBSysLibNet82
{
    /// <summary>
    /// The product's string and file crypto and its unzip, as 002, 006, 007 and 008 call it.
    /// Strings: stringEncrypt gives upper-case hex of IV + AES-256-CBC, the key being SHA-256 of
    /// the key text; an empty key means the library's own key. DxxDecrypt is the symmetric login
    /// scrambler (the same call scrambles and unscrambles). Files: salt + IV + CBC of a check block
    /// and the data, the key drawn from the key by PBKDF2; the block cipher is 1 Blowfish, 2 DES,
    /// 3 two-key 3DES, 4 3DES, 5/6/7 AES-128/192/256 (the 006 EncryptionMethod numbers). The
    /// key-text overload uses AES-256 over the key's text; the block-cipher overload takes the key
    /// in hex (StringToHex) and, like the callers expect, returns true when it fails.
    /// </summary>
    public class cCryptoSys
    {
        // The library's own key, used where a caller passes an empty key (007's Crypto decrypts
        // with it by name). A placeholder, as the callers' copy of it is.
        private const string LIB_KEY = "<CRYPTOSYS_KEY>";
        private static readonly byte[] CHECK = Encoding.ASCII.GetBytes("RBSYSLIB");

        public string stringEncrypt(string sText, string sKey)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = TextKey(sKey);
                aes.GenerateIV();
                byte[] data = Encoding.UTF8.GetBytes(sText);
                byte[] enc = aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
                return ToHex(aes.IV.Concat(enc).ToArray());
            }
        }

        public string stringDecrypt(string sHex, string sKey)
        {
            byte[] all = FromHex(sHex);
            using (Aes aes = Aes.Create())
            {
                aes.Key = TextKey(sKey);
                aes.IV = all.Take(16).ToArray();
                byte[] dec = aes.CreateDecryptor().TransformFinalBlock(all, 16, all.Length - 16);
                return Encoding.UTF8.GetString(dec);
            }
        }

        /// <summary>
        /// Beaufort over the printable ASCII range (32..126), so the result stays sendable in an
        /// FTP command and a second call with the same key gives the text back. Other characters
        /// pass unchanged.
        /// </summary>
        public string DxxDecrypt(string sText, string sKey)
        {
            if (string.IsNullOrEmpty(sKey)) sKey = LIB_KEY;
            StringBuilder sb = new StringBuilder(sText.Length);
            for (int i = 0; i < sText.Length; i++)
            {
                char c = sText[i];
                if (c < 32 || c > 126) { sb.Append(c); continue; }
                int k = sKey[i % sKey.Length];
                sb.Append((char)(32 + ((k - (c - 32)) % 95 + 95) % 95));
            }
            return sb.ToString();
        }

        public string StringToHex(ref string sText)
        {
            return ToHex(Encoding.UTF8.GetBytes(sText ?? ""));
        }

        /// <summary>Key-text form: 0 when done, 1 with sErrMsg set when not.</summary>
        public int DecryptFile(string sSource, string sDest, string sKey, ref string sErrMsg)
        {
            return Crypt(false, 7, sSource, sDest, Encoding.UTF8.GetBytes(sKey ?? ""), ref sErrMsg) ? 0 : 1;
        }

        /// <summary>The counterpart of the key-text DecryptFile, for the preparation side.</summary>
        public int EncryptFile(string sSource, string sDest, string sKey, ref string sErrMsg)
        {
            return Crypt(true, 7, sSource, sDest, Encoding.UTF8.GetBytes(sKey ?? ""), ref sErrMsg) ? 0 : 1;
        }

        /// <summary>
        /// Block-cipher form; the key is hex. Returns true when it fails. The two flags are passed
        /// as false by every caller and are not read.
        /// </summary>
        public bool DecryptFile(ref short iBlockCipher, ref string sSource, ref string sDest, ref bool bRemoveExt, ref string sHexKey, ref bool bFlag)
        {
            string sErr = "";
            return !Crypt(false, iBlockCipher, sSource, sDest, FromHex(sHexKey ?? ""), ref sErr);
        }

        /// <summary>The counterpart of the block-cipher DecryptFile; true when it fails.</summary>
        public bool EncryptFile(ref short iBlockCipher, ref string sSource, ref string sDest, ref bool bRemoveExt, ref string sHexKey, ref bool bFlag)
        {
            string sErr = "";
            return !Crypt(true, iBlockCipher, sSource, sDest, FromHex(sHexKey ?? ""), ref sErr);
        }

        /// <summary>
        /// Extracts every entry of the zip under sDestFolder, with sPassword where the entries are
        /// encrypted. sReturnFile gets the last file written, sFolder the folder; on failure the
        /// result is false and sErrText holds the reason.
        /// </summary>
        public bool Unzip(string sSource, string sDestFolder, string sPassword, ref string sReturnFile, ref string sFolder, ref string sErrText)
        {
            return Extract(sSource, sDestFolder, sPassword, false, ref sReturnFile, ref sFolder, ref sErrText);
        }

        /// <summary>As Unzip, with the entries' folders dropped.</summary>
        public bool Unzip_Nopath(string sSource, string sDestFolder, string sPassword, ref string sReturnFile, ref string sFolder, ref string sErrText)
        {
            return Extract(sSource, sDestFolder, sPassword, true, ref sReturnFile, ref sFolder, ref sErrText);
        }

        private static bool Extract(string sSource, string sDestFolder, string sPassword, bool bNoPath, ref string sReturnFile, ref string sFolder, ref string sErrText)
        {
            try
            {
                using (ZipFile zip = ZipFile.Read(sSource))
                {
                    zip.FlattenFoldersOnExtract = bNoPath;
                    foreach (ZipEntry e in zip.Where(x => !x.IsDirectory))
                    {
                        e.ExtractWithPassword(sDestFolder, ExtractExistingFileAction.OverwriteSilently, string.IsNullOrEmpty(sPassword) ? null : sPassword);
                        sReturnFile = Path.Combine(sDestFolder, bNoPath ? Path.GetFileName(e.FileName) : e.FileName.Replace('/', Path.DirectorySeparatorChar));
                    }
                }
                sFolder = sDestFolder;
                return true;
            }
            catch (Exception ex)
            {
                sErrText = ex.Message;
                return false;
            }
        }

        private static byte[] TextKey(string sKey)
        {
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.UTF8.GetBytes(string.IsNullOrEmpty(sKey) ? LIB_KEY : sKey));
        }

        /// <summary>
        /// File layout: salt(16) | IV(block) | CBC(PKCS7) of CHECK + data. A wrong key shows as a
        /// bad check block or bad padding; the partial output is then removed.
        /// </summary>
        private static bool Crypt(bool bEncrypt, int iCipher, string sSource, string sDest, byte[] key, ref string sErrMsg)
        {
            bool bMade = false;
            try
            {
                using (FileStream fin = File.OpenRead(sSource))
                using (FileStream fout = File.Create(sDest))
                {
                    bMade = true;
                    byte[] salt = new byte[16];
                    if (bEncrypt) { new RNGCryptoServiceProvider().GetBytes(salt); fout.Write(salt, 0, 16); }
                    else ReadFull(fin, salt);
                    Cipher c = Cipher.Create(iCipher, new Rfc2898DeriveBytes(key, salt, 10000), bEncrypt, fin, fout);
                    if (bEncrypt)
                    {
                        c.Stream.Write(CHECK, 0, CHECK.Length);
                        fin.CopyTo(c.Stream);
                        c.Close();
                    }
                    else
                    {
                        byte[] check = new byte[CHECK.Length];
                        ReadFull(c.Stream, check);
                        if (!check.SequenceEqual(CHECK)) throw new CryptographicException("Invalid key");
                        c.Stream.CopyTo(fout);
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                sErrMsg = ex.Message;
                try { if (bMade) File.Delete(sDest); } catch { }
                return false;
            }
        }

        private static void ReadFull(Stream s, byte[] buf)
        {
            int n = 0, r;
            while (n < buf.Length && (r = s.Read(buf, n, buf.Length - n)) > 0) n += r;
            if (n < buf.Length) throw new CryptographicException("File too short");
        }

        /// <summary>A CBC cipher stream over the file: System.Security.Cryptography, or BouncyCastle for Blowfish.</summary>
        private class Cipher
        {
            public Stream Stream;
            public void Close() { if (Stream is CryptoStream cs) cs.FlushFinalBlock(); else Stream.Close(); }

            public static Cipher Create(int iCipher, DeriveBytes kdf, bool bEncrypt, Stream fin, Stream fout)
            {
                int[] keyLen = { 0, 16, 8, 16, 24, 16, 24, 32 };
                if (iCipher < 1 || iCipher > 7) throw new CryptographicException("Unknown block cipher " + iCipher);
                byte[] key = kdf.GetBytes(keyLen[iCipher]);
                byte[] iv = new byte[iCipher >= 5 ? 16 : 8];
                if (bEncrypt) { new RNGCryptoServiceProvider().GetBytes(iv); fout.Write(iv, 0, iv.Length); }
                else ReadFull(fin, iv);
                if (iCipher == 1)
                {
                    var bc = new Org.BouncyCastle.Crypto.Paddings.PaddedBufferedBlockCipher(
                        new Org.BouncyCastle.Crypto.Modes.CbcBlockCipher(new Org.BouncyCastle.Crypto.Engines.BlowfishEngine()));
                    bc.Init(bEncrypt, new Org.BouncyCastle.Crypto.Parameters.ParametersWithIV(new Org.BouncyCastle.Crypto.Parameters.KeyParameter(key), iv));
                    return new Cipher { Stream = bEncrypt ? new Org.BouncyCastle.Crypto.IO.CipherStream(new Unclosed(fout), null, bc)
                                                          : new Org.BouncyCastle.Crypto.IO.CipherStream(fin, bc, null) };
                }
                SymmetricAlgorithm alg = iCipher == 2 ? DES.Create() : iCipher <= 4 ? (SymmetricAlgorithm)TripleDES.Create() : Aes.Create();
                ICryptoTransform t = bEncrypt ? alg.CreateEncryptor(key, iv) : alg.CreateDecryptor(key, iv);
                return new Cipher { Stream = bEncrypt ? new CryptoStream(fout, t, CryptoStreamMode.Write) : new CryptoStream(fin, t, CryptoStreamMode.Read) };
            }
        }

        /// <summary>Keeps BouncyCastle's CipherStream from closing the output file under the caller.</summary>
        private class Unclosed : Stream
        {
            private readonly Stream s;
            public Unclosed(Stream inner) { s = inner; }
            public override bool CanRead => false;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => s.Length;
            public override long Position { get => s.Position; set => throw new NotSupportedException(); }
            public override void Flush() => s.Flush();
            public override int Read(byte[] b, int o, int c) => throw new NotSupportedException();
            public override long Seek(long o, SeekOrigin so) => throw new NotSupportedException();
            public override void SetLength(long v) => throw new NotSupportedException();
            public override void Write(byte[] b, int o, int c) => s.Write(b, o, c);
        }

        private static string ToHex(byte[] b)
        {
            return BitConverter.ToString(b).Replace("-", "");
        }

        private static byte[] FromHex(string s)
        {
            byte[] b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
            return b;
        }
    }
}

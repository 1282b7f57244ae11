/*
 * Checks that several cipher helpers from the referenced libraries read back what they produce:
 * string encryption under both ENC_CHECK modes, a string cipher that reports errors through a
 * static message, salted hex FTP user names, a scrambler that is its own inverse, block-cipher and
 * password file encryption, password zip extraction and a DES byte cipher. Each test encrypts
 * known input, checks that the output differs from it or has the expected shape, then decrypts and
 * compares with the original.
 */
using System;
using System.IO;
using FenneFen;
using GarleVik;
using RBSysLibNet82;
using Xunit;

namespace Tests.Lib
{
    /// <summary>The shared ciphers: what one side encrypts, the other side's code reads back.</summary>
    public class CryptoLibTests
    {
        /// <summary>
        /// xUnit builds a new test-class instance for every test, so this instance carries no state
        /// from one test to the next.
        /// </summary>
        private readonly cCryptoSys oLib = new cCryptoSys();

        [Theory]
        [InlineData(1, false)]
        [InlineData(0, true)]
        public void FenneFenCrypto_DecryptsWhatItEncrypts(int iEncCheck, bool bSetNames)
        {
            // ENC_CHECK 1: rbEncrypt with Global.ENC_KEY; 0 with set names: cCryptoSys, which
            // encrypts with an empty key and decrypts with the library key by name.
            Preferences.ENC_CHECK = iEncCheck;
            string sEnc = Crypto.StringEncrypt("Backup Set 1", bSetNames);

            // This only shows that the input did not come back unchanged; the form of the cipher
            // text is not checked.
            Assert.NotEqual("Backup Set 1", sEnc);
            Assert.Equal("Backup Set 1", Crypto.StringDecrypt(sEnc, bSetNames));
            // This assertion runs in both rows, so StringCheckAndDecrypt must read
            // StringEncrypt_DotNet output whatever ENC_CHECK is set to.
            Assert.Equal("Backup Set 1", Crypto.StringCheckAndDecrypt(Crypto.StringEncrypt_DotNet("Backup Set 1")));
        }

        [Fact]
        public void RbEncrypt_BadInputThrowsAndSetsErrMessage()
        {
            // Encrypted first so that the successful decrypt at the end can clear the error
            // message left by the failed one.
            string sEnc = rbEncrypt.EncryptString.Encrypt("secret", "key-1");

            // The exception comes out of Decrypt, and the static ERR_MESSAGE is still set
            // afterwards.
            Assert.Throws<FormatException>(() => rbEncrypt.EncryptString.Decrypt("not base64!", "key-1"));
            Assert.NotEqual("", rbEncrypt.EncryptString.ERR_MESSAGE);
            Assert.Equal("secret", rbEncrypt.EncryptString.Decrypt(sEnc, "key-1"));
            // A later successful Decrypt resets ERR_MESSAGE to "", so the failure-then-success
            // order is what this check depends on.
            Assert.Equal("", rbEncrypt.EncryptString.ERR_MESSAGE);
        }

        [Fact]
        public void FtpLogin_SaltedUserReadsBackWithTheSaltAndTheOldScramblerIsItsOwnInverse()
        {
            // The second argument works as a salt; the result must be hex digits only.
            string sUser = oLib.stringEncrypt("backupuser", "04711");

            // Upper-case hex, so the "x" and "$$@$$salt" that the clients append stay separable.
            Assert.Matches("^[0-9A-F]+$", sUser);
            Assert.Equal("backupuser", oLib.stringDecrypt(sUser, "04711"));
            string sOther;
            // Decrypting under the wrong salt may throw or may return other text; the catch maps a
            // throw to null, so either outcome fails the check below.
            try { sOther = oLib.stringDecrypt(sUser, "04712"); } catch (System.Security.Cryptography.CryptographicException) { sOther = null; }
            Assert.NotEqual("backupuser", sOther);

            // The same method both scrambles and unscrambles: applied twice with the same key it
            // returns the input.
            string sOld = oLib.DxxDecrypt("backupuser", "3301");
            Assert.NotEqual("backupuser", sOld);
            Assert.Equal("backupuser", oLib.DxxDecrypt(sOld, "3301"));
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        [InlineData(4)]
        [InlineData(5)]
        [InlineData(7)]
        public void BlockCipherFile_DecryptsWithTheHexKeyOnlyAndReturnsTrueOnFailure(short iCipher)
        {
            string sDir = Path.Combine(Path.GetTempPath(), "crypto_lib_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sDir);
            string sPlain = Path.Combine(sDir, "a.txt"), sEnc = Path.Combine(sDir, "a.zqx"), sDec = Path.Combine(sDir, "a.out");
            File.WriteAllText(sPlain, "file body");
            // The file cipher takes its key as hex from StringToHex; sWrong is the empty key used
            // for the failing attempt.
            string sKey = "attr key", sHex = oLib.StringToHex(ref sKey), sWrong = "";
            bool bFlag = false;

            // These overloads return false on success and true on failure, the reverse of the
            // keyed overloads tested below.
            Assert.False(oLib.EncryptFile(ref iCipher, ref sPlain, ref sEnc, ref bFlag, ref sHex, ref bFlag));
            Assert.True(oLib.DecryptFile(ref iCipher, ref sEnc, ref sDec, ref bFlag, ref sWrong, ref bFlag));
            // A failed decrypt leaves no output file, so the same sDec path can be used again for
            // the good attempt.
            Assert.False(File.Exists(sDec));
            Assert.False(oLib.DecryptFile(ref iCipher, ref sEnc, ref sDec, ref bFlag, ref sHex, ref bFlag));
            Assert.Equal("file body", File.ReadAllText(sDec));
            Directory.Delete(sDir, true);
        }

        [Fact]
        public void KeyTextFile_ReturnsZeroOnlyWithTheRightKey()
        {
            string sPlain = Path.GetTempFileName(), sEnc = sPlain + ".enc", sDec = sPlain + ".dec", sErr = "";
            File.WriteAllText(sPlain, "body");

            // This overload returns 0 on success and 1 on failure, and writes the reason into
            // sErr.
            Assert.Equal(0, oLib.EncryptFile(sPlain, sEnc, "pw", ref sErr));
            Assert.Equal(1, oLib.DecryptFile(sEnc, sDec, "", ref sErr));
            Assert.NotEqual("", sErr);
            Assert.Equal(0, oLib.DecryptFile(sEnc, sDec, "pw", ref sErr));
            Assert.Equal("body", File.ReadAllText(sDec));
        }

        [Fact]
        public void Unzip_NeedsThePasswordAndNopathDropsFolders()
        {
            string sDir = Path.Combine(Path.GetTempPath(), "crypto_zip_" + Guid.NewGuid().ToString("N")), sZip = Path.Combine(sDir, "a.zip");
            Directory.CreateDirectory(sDir);
            // The password is set before the entry is added, so the entry under the "sub" folder
            // is stored encrypted.
            using (var zip = new Ionic.Zip.ZipFile { Password = "pw" })
            {
                zip.AddEntry("sub/f.txt", "zipped");
                zip.Save(sZip);
            }
            string sReturn = "", sFolder = "", sErr = "";

            // A wrong password gives false and leaves a message in sErr.
            Assert.False(oLib.Unzip_Nopath(sZip, sDir, "bad", ref sReturn, ref sFolder, ref sErr));
            Assert.NotEqual("", sErr);
            Assert.True(oLib.Unzip_Nopath(sZip, sDir, "pw", ref sReturn, ref sFolder, ref sErr));
            // Unzip_Nopath drops the "sub" folder and reports the extracted path through sReturn.
            Assert.Equal(Path.Combine(sDir, "f.txt"), sReturn);
            Assert.True(oLib.Unzip(sZip, sDir, "pw", ref sReturn, ref sFolder, ref sErr));
            // Plain Unzip keeps the entry's folder, so the file lands in sDir\sub.
            Assert.Equal("zipped", File.ReadAllText(Path.Combine(sDir, "sub", "f.txt")));
            Directory.Delete(sDir, true);
        }

        [Fact]
        public void DesBytes_GivesTheSameHexEveryTimeAndReadsItBack()
        {
            DESBytes.clsDESBytes oDes = new DESBytes.clsDESBytes();
            string sIn = "FTPPassword";
            string sHex = oDes.EncryptBYTES(ref sIn);

            Assert.Matches("^[0-9A-F]+$", sHex);
            // A second class gives the same hex for the same input, so the output depends only on
            // the input and can be compared as stored text.
            Assert.Equal(sHex, new DESBytes.clsDESBytesClass().EncryptBYTES(ref sIn));
            Assert.Equal("FTPPassword", oDes.DecryptBYTES(ref sHex));
        }
    }
}

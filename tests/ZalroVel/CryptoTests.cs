/*
 * Checks when Crypto's string encryption round-trips and when it passes values through unchanged,
 * across ENC_CHECK settings and the set-names flag. Each test sets the shared
 * Preferences.ENC_CHECK itself before calling Crypto, because the result depends on that value.
 */
using GarleVik;
using Xunit;
using ZalroVel;

namespace Tests.ZalroVel
{
    public class CryptoTests
    {
        private readonly Crypto oCrypto = new Crypto();

        [Theory]
        [InlineData(1, false)]
        [InlineData(2, false)]
        [InlineData(0, true)]
        public void StringEncrypt_RoundTripsThroughStringDecrypt(int iEncCheck, bool bSetNames)
        {
            // ENC_CHECK 1 or 2 encrypts even without set names, while 0 encrypts here only because
            // bSetNames is true.
            Preferences.ENC_CHECK = iEncCheck;

            string sEnc = oCrypto.StringEncrypt("Backup Set 1", bSetNames);

            Assert.NotEqual("Backup Set 1", sEnc);
            Assert.Equal("Backup Set 1", oCrypto.StringDecrypt(sEnc, bSetNames));
        }

        [Fact]
        public void StringEncrypt_KeepsThePlainValueUnderTheOldSettingWithoutSetNames()
        {
            Preferences.ENC_CHECK = 0;

            Assert.Equal("Backup Set 1", oCrypto.StringEncrypt("Backup Set 1"));
            Assert.Equal("Backup Set 1", oCrypto.StringDecrypt("Backup Set 1"));
            // A null input gives an empty string, not null.
            Assert.Equal("", oCrypto.StringEncrypt(null));
        }

        [Fact]
        public void StringEncrypt_Cloud_EncryptsOnlyWhenEncCheckIsTwo()
        {
            Preferences.ENC_CHECK = 1;
            Assert.Equal("secret", oCrypto.StringEncrypt_Cloud("secret"));

            Preferences.ENC_CHECK = 2;
            string sEnc = oCrypto.StringEncrypt_Cloud("secret");
            Assert.NotEqual("secret", sEnc);
            Assert.Equal("secret", oCrypto.StringDecrypt_Cloud(sEnc));
        }

        [Fact]
        public void StringCheckAndEncrypt_RoundTripsLowerCaseValues()
        {
            string sEnc = oCrypto.StringCheckAndEncrypt("Admin");

            Assert.Equal("Admin", oCrypto.StringCheckAndDecrypt(sEnc));
            // A value that was never encrypted, such as ADMIN1, comes back unchanged.
            Assert.Equal("ADMIN1", oCrypto.StringCheckAndDecrypt("ADMIN1"));
        }
    }
}

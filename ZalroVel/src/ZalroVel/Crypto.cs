/*
 * Encrypts and decrypts strings with one of two backends: the shared objLib object, or the static
 * rbEncrypt.EncryptString class. Each method chooses the backend from Preferences.ENC_CHECK, from
 * a bSetNames flag, or from whether the input contains a lowercase letter, and some paths return
 * the input unchanged. Every method returns an empty string for empty input, and also when its
 * backend throws, so a caller cannot tell a failure from empty data by the result alone.
 * Exceptions go to the log, along with rbEncrypt.EncryptString.ERR_MESSAGE when that is set and
 * the method checks it.
 */
using System;
using System.Linq;
using System.Security.Cryptography;

namespace ZalroVel
{
    public class Crypto
    {
        /// <summary>
        /// Each instance has its own log writer, and every catch block reports through it instead
        /// of rethrowing.
        /// </summary>
        protected LogWriter log = new LogWriter();
        /// <summary>
        /// Static, so one objLib object serves every Crypto instance.
        /// </summary>
        private static readonly RBSysLibNet82.cCryptoSys objLib = new RBSysLibNet82.cCryptoSys();

        public Crypto()
        {
            
        }

        /// <summary>
        /// At ENC_CHECK 0, objLib with Global.ENC_KEY runs only when bSetNames is true; any other
        /// ENC_CHECK value uses rbEncrypt.EncryptString whatever bSetNames is. For example,
        /// ENC_CHECK 1 with bSetNames false still encrypts "abc".
        /// </summary>
        public string StringEncrypt(string sIn, bool bSetNames = false)
        {
            string sRet = "";
            try
            {
                if (string.IsNullOrEmpty(sIn))
                {
                    return sRet;
                }

                if(Preferences.ENC_CHECK == 0)
                {
                    if(bSetNames == true)
                    {
                        sRet = objLib.stringEncrypt(sIn, Global.ENC_KEY);
                    }
                    else
                    {
                        // Without bSetNames the older setting stores the input as is, as StringDecrypt
                        // passes it through unchanged.
                        sRet = sIn;
                    }
                }
                else
                {
                    sRet = rbEncrypt.EncryptString.Encrypt(sIn, Global.ENC_KEY);
                }
            }
            catch (Exception ex)
            {
                // sRet is assigned only after a backend call succeeds, so here it is still empty
                // and the method returns "".
                log.WriteLog("Excp(StringEncrypt) - " + ex.Message.ToString());

                // ERR_MESSAGE is read only when ENC_CHECK is above zero.
                if (Preferences.ENC_CHECK > 0 && string.IsNullOrEmpty(rbEncrypt.EncryptString.ERR_MESSAGE) == false)
                {
                    log.WriteLog("StringEncrypt() => ERR_MESSAGE : " + rbEncrypt.EncryptString.ERR_MESSAGE);
                }
            }

            return sRet;
        }

        /// <summary>
        /// Chooses its backend by the same ENC_CHECK and bSetNames tests as StringEncrypt. A value
        /// written by StringEncrypt reads back only when both arguments and the setting match those
        /// used to write it.
        /// </summary>
        public string StringDecrypt(string sIn, bool bSetNames = false)
        {
            string sRet = "";
            try
            {
                if (string.IsNullOrEmpty(sIn))
                {
                    return sRet;
                }

                if (Preferences.ENC_CHECK == 0)
                { 
                    if(bSetNames == true)
                    {
                        sRet = objLib.stringDecrypt(sIn, Global.ENC_KEY);
                    }
                    else
                    {
                        sRet = sIn;
                    }
                }
                else
                { 
                    sRet = rbEncrypt.EncryptString.Decrypt(sIn, Global.ENC_KEY);
                }
            }
            catch (Exception ex)
            {
                log.WriteLog("Excp(StringDecrypt) - " + ex.Message.ToString());

                if (Preferences.ENC_CHECK > 0 && string.IsNullOrEmpty(rbEncrypt.EncryptString.ERR_MESSAGE) == false)
                {
                    log.WriteLog("StringDecrypt() => ERR_MESSAGE : " + rbEncrypt.EncryptString.ERR_MESSAGE);
                }                
            }

            return sRet;
        }

        /// <summary>
        /// Input with no lowercase letter is returned unchanged, and input with any lowercase
        /// letter is decrypted with rbEncrypt.EncryptString. For example, "ABC-123" comes back as
        /// is, while "AbC" is decrypted. ENC_CHECK plays no part here.
        /// </summary>
        public string StringCheckAndDecrypt(string sIn)
        {
            string sRet = "";
            try
            {
                if (string.IsNullOrEmpty(sIn))
                {
                    return sRet;
                }

                // Char.IsLower is false for digits, symbols and uppercase letters, so only a true
                // lowercase character sends the input to decryption. Any stops at the first
                // lowercase character it finds.
                bool bIsLower = sIn.Any(c => Char.IsLower(c));

                if (!bIsLower) //No Lower Case
                { 
                    sRet = sIn;
                }
                else
                {
                    sRet = rbEncrypt.EncryptString.Decrypt(sIn, Global.ENC_KEY);
                }
            }
            catch (Exception ex)
            {
                log.WriteLog("Excp(StringCheckAndDecrypt) - " + ex.Message.ToString());

                // ERR_MESSAGE is logged here whatever ENC_CHECK is, because this method always
                // reaches rbEncrypt for lowercase input.
                if (string.IsNullOrEmpty(rbEncrypt.EncryptString.ERR_MESSAGE) == false)
                {
                    log.WriteLog("StringCheckAndDecrypt() => ERR_MESSAGE : " + rbEncrypt.EncryptString.ERR_MESSAGE);
                }
            }

            return sRet;
        }

        /// <summary>
        /// Uses the same lowercase test as StringCheckAndDecrypt. With no lowercase the input goes
        /// to objLib with Global.ENC_KEY, and otherwise to rbEncrypt.EncryptString. The result does
        /// not depend on ENC_CHECK.
        /// </summary>
        public string StringCheckAndEncrypt(string sIn)
        {
            string sRet = "";
            try
            {
                if (string.IsNullOrEmpty(sIn))
                {
                    return sRet;
                }

                bool bIsLower = sIn.Any(c => Char.IsLower(c));

                if (!bIsLower) //No Lower Case
                {
                    sRet = objLib.stringEncrypt(sIn, Global.ENC_KEY);
                }
                else
                {
                    sRet = rbEncrypt.EncryptString.Encrypt(sIn, Global.ENC_KEY);
                }
            }
            catch (Exception ex)
            {
                log.WriteLog("Excp(StringCheckAndEncrypt) - " + ex.Message.ToString());

                if (string.IsNullOrEmpty(rbEncrypt.EncryptString.ERR_MESSAGE) == false)
                {
                    log.WriteLog("StringCheckAndEncrypt() => ERR_MESSAGE : " + rbEncrypt.EncryptString.ERR_MESSAGE);
                }
            }

            return sRet;
        }

        /// <summary>
        /// Always uses objLib, with the local sEncKey in place of Global.ENC_KEY.
        /// </summary>
        public string StringEncrypt_CryptoSys(string sIn)
        {
            string sRet = "";
            try
            {
                string sEncKey = "";
                // Only "" takes the early return; null is not tested here and goes on to objLib.
                if (sIn == "")
                {
                    sRet = "";
                }
                else
                {
                    sRet = objLib.stringEncrypt(sIn, sEncKey);
                }
            }
            catch (Exception ex)
            {
                log.WriteLog("Excp(StringEncrypt_CryptoSys) - " + ex.Message.ToString());
                log.WriteLog("StringEncrypt() => sIn : [hidden]");
            }

            return sRet;
        }

        /// <summary>
        /// Always uses objLib, with its own local sEncKey in place of Global.ENC_KEY. As in
        /// StringEncrypt_CryptoSys, only "" is returned early.
        /// </summary>
        public string StringDecrypt_CryptoSys(string sIn)
        {
            string sRet = "";
            try
            {
                string sEncKey = "ENCRYPTION_KEY_PLACEHOLDER";
                if (sIn == "")
                {
                    sRet = "";
                }
                else
                {
                    sRet = objLib.stringDecrypt(sIn, sEncKey);
                }
            }
            catch (Exception ex)
            {
                log.WriteLog("Excp(StringDecrypt_CryptoSys) - " + ex.Message.ToString());
                log.WriteLog("StringDecrypt() => sIn : " + sIn);
            }

            return sRet;
        }

        /// <summary>
        /// Always uses rbEncrypt.EncryptString with Global.ENC_KEY and ignores ENC_CHECK. Values it
        /// writes therefore still decrypt with StringDecrypt_DotNet after the setting changes.
        /// </summary>
        public string StringEncrypt_DotNet(string sIn)
        {
            string sRet = "";
            try
            {
                if (string.IsNullOrEmpty(sIn))
                {
                    return sRet;
                }

                sRet = rbEncrypt.EncryptString.Encrypt(sIn, Global.ENC_KEY);
            }
            catch (Exception ex)
            {
                log.WriteLog("Excp(StringEncrypt_DotNet) - " + ex.Message.ToString());
                if (string.IsNullOrEmpty(rbEncrypt.EncryptString.ERR_MESSAGE) == false)
                {
                    log.WriteLog("StringEncrypt_DotNet() => ERR_MESSAGE : " + rbEncrypt.EncryptString.ERR_MESSAGE);
                }
            }

            return sRet;
        }

        /// <summary>
        /// Counterpart of StringEncrypt_DotNet: always decrypts with rbEncrypt.EncryptString and
        /// Global.ENC_KEY, whatever ENC_CHECK is.
        /// </summary>
        public string StringDecrypt_DotNet(string sIn)
        {
            string sRet = "";
            try
            {
                if (string.IsNullOrEmpty(sIn))
                {
                    return sRet;
                }

                sRet = rbEncrypt.EncryptString.Decrypt(sIn, Global.ENC_KEY);
            }
            catch (Exception ex)
            {
                log.WriteLog("Excp(StringDecrypt_DotNet) - " + ex.Message.ToString());
                if (string.IsNullOrEmpty(rbEncrypt.EncryptString.ERR_MESSAGE) == false)
                {
                    log.WriteLog("StringDecrypt_DotNet() => ERR_MESSAGE : " + rbEncrypt.EncryptString.ERR_MESSAGE);
                }
            }

            return sRet;
        }

        /// <summary>
        /// Encrypts only when ENC_CHECK is exactly 2; for every other value the input comes back
        /// unchanged. For example, at ENC_CHECK 1 this returns "abc" for "abc", while StringEncrypt
        /// would encrypt it.
        /// </summary>
        public string StringEncrypt_Cloud(string sIn)
        {
            string sRet = "";
            try
            {
                if (string.IsNullOrEmpty(sIn))
                {
                    return sRet;
                }

                if (Preferences.ENC_CHECK == 2)
                {
                    sRet = rbEncrypt.EncryptString.Encrypt(sIn, Global.ENC_KEY);
                }
                else
                {
                    sRet = sIn;                     //return as is = no Encryption
                }
            }
            catch (Exception ex)
            {
                // As in the other methods, a failure leaves sRet empty, so the caller receives ""
                // rather than the original text.
                log.WriteLog("Excp(StringEncrypt_Cloud) - " + ex.Message.ToString());
                if (string.IsNullOrEmpty(rbEncrypt.EncryptString.ERR_MESSAGE) == false)
                {
                    log.WriteLog("StringEncrypt_Cloud() => ERR_MESSAGE : " + rbEncrypt.EncryptString.ERR_MESSAGE);
                }
            }

            return sRet;
        }

        /// <summary>
        /// Decrypts only at ENC_CHECK 2, the same test StringEncrypt_Cloud uses. A value stored
        /// while the setting was 2 and read after it changes is returned still encrypted.
        /// </summary>
        public string StringDecrypt_Cloud(string sIn)
        {
            string sRet = "";
            try
            {
                if (string.IsNullOrEmpty(sIn))
                {
                    return sRet;
                }

                if (Preferences.ENC_CHECK == 2)
                {
                    sRet = rbEncrypt.EncryptString.Decrypt(sIn, Global.ENC_KEY);
                }
                else
                {
                    sRet = sIn;                     //return as is = no decryption
                }
            }
            catch (Exception ex)
            {
                log.WriteLog("Excp(StringDecrypt_Cloud) - " + ex.Message.ToString());
                if (string.IsNullOrEmpty(rbEncrypt.EncryptString.ERR_MESSAGE) == false)
                {
                    log.WriteLog("StringDecrypt_Cloud() => ERR_MESSAGE : " + rbEncrypt.EncryptString.ERR_MESSAGE);
                }
            }

            return sRet;
        }
    }
}

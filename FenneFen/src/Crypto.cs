/*
 * Wraps two string ciphers and picks between them on each call: the rbEncrypt library keyed with
 * Global.ENC_KEY, and a shared cCryptoSys object. StringEncrypt and StringDecrypt choose on
 * Preferences.ENC_CHECK and the bSetNames flag. The CheckAnd pair chooses on whether the text
 * contains lowercase letters. The _CryptoSys and _DotNet methods each call one cipher directly.
 * Every method returns an empty string for null or empty input, and on any exception it logs
 * through Manager.WriteLog and returns an empty string instead of throwing.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Text;using System.Threading.Tasks;using RBSysLibNet82;
namespace FenneFen { 
    public class Crypto{
        /// <summary>
        /// Created once, when Crypto is first used, and shared by both CryptoSys methods.
        /// </summary>
        private static cCryptoSys objLib = new cCryptoSys();
        public static string StringEncrypt(string sIn, bool bSetNames = false) {string sOut = "";
            try {
                if(string.IsNullOrEmpty(sIn)) return sOut;
                // The routing works like this. With ENC_CHECK 0 and bSetNames true, CryptoSys is
                // used. With ENC_CHECK 0 and bSetNames false, the text comes back unchanged, so
                // "abc" returns "abc". With any other ENC_CHECK, rbEncrypt is used.
                if (Preferences.ENC_CHECK == 0) { if (bSetNames) sOut = StringEncrypt_CryptoSys(sIn); else sOut = sIn; } 
                else sOut = rbEncrypt.EncryptString.Encrypt(sIn, Global.ENC_KEY);
            }
            catch (Exception Ex) { 
                Manager.WriteLog("Excp(StringEncrypt) - " + Ex.Message.ToString());
                // ERR_MESSAGE is logged only when ENC_CHECK is above 0, because only then did
                // rbEncrypt run.
                if(Preferences.ENC_CHECK>0 && !string.IsNullOrEmpty(rbEncrypt.EncryptString.ERR_MESSAGE)) Manager.WriteLog("StringEncrypt() => ERR_MESSAGE : " + rbEncrypt.EncryptString.ERR_MESSAGE);
            }
            return sOut;
        }
        public static string StringDecrypt(string sIn, bool bSetNames = false) {
            string sOut = "";
            try {
                if(string.IsNullOrEmpty(sIn)) return sOut;
                // Mirrors StringEncrypt, so text stored under one ENC_CHECK and bSetNames pair
                // reads back correctly only under the same pair.
                if(Preferences.ENC_CHECK == 0) { if (bSetNames) sOut = StringDecrypt_CryptoSys(sIn); else sOut = sIn; } 
                else sOut = rbEncrypt.EncryptString.Decrypt(sIn, Global.ENC_KEY);
            }
            catch (Exception Ex) { 
                Manager.WriteLog("Excp(StringDecrypt) - " + Ex.Message.ToString());
                if(Preferences.ENC_CHECK>0 && !string.IsNullOrEmpty(rbEncrypt.EncryptString.ERR_MESSAGE)) Manager.WriteLog("StringDecrypt() => ERR_MESSAGE : " + rbEncrypt.EncryptString.ERR_MESSAGE);
            }
            return sOut;
        }

        public static string StringCheckAndDecrypt(string sIn) {string sOut = "";
            try {
                if(string.IsNullOrEmpty(sIn)) return sOut;  
                // Text with no lowercase letter is treated as already plain and returned as is.
                // For example, "ABC123" comes back unchanged, while "Abc9" goes to
                // rbEncrypt.Decrypt.
                if (!sIn.Any(c => char.IsLower(c))) { sOut = sIn; }
                else { sOut = rbEncrypt.EncryptString.Decrypt(sIn, Global.ENC_KEY); }
            }
            catch (Exception Ex) {
                Manager.WriteLog("Excp(StringCheckAndDecrypt) - " + Ex.Message.ToString());
                if(!string.IsNullOrEmpty(rbEncrypt.EncryptString.ERR_MESSAGE)) Manager.WriteLog("StringCheckAndDecrypt() => ERR_MESSAGE : " + rbEncrypt.EncryptString.ERR_MESSAGE);
            }
            return sOut;
        }

        public static string StringCheckAndEncrypt(string sIn) {string sOut = "";
            try {
                if(string.IsNullOrEmpty(sIn)) return sOut;
                // Routes on the same lowercase test as StringCheckAndDecrypt. Text with no
                // lowercase letter goes to CryptoSys, and anything else goes to rbEncrypt.
                if (!sIn.Any(c => char.IsLower(c))) sOut = StringEncrypt_CryptoSys(sIn);
                else sOut = rbEncrypt.EncryptString.Encrypt(sIn, Global.ENC_KEY);
            }
            catch (Exception Ex) {
                Manager.WriteLog("Excp(StringCheckAndEncrypt) - " + Ex.Message.ToString());
                if(!string.IsNullOrEmpty(rbEncrypt.EncryptString.ERR_MESSAGE)) Manager.WriteLog("StringCheckAndDecrypt() => ERR_MESSAGE : " + rbEncrypt.EncryptString.ERR_MESSAGE);
            }
            return sOut;
        }
        
        public static string StringEncrypt_CryptoSys(string sIn) {string sOut = "";
            try {
                if (string.IsNullOrEmpty(sIn)) return sOut;
                string sKey = "";
                if (sIn == "") sOut = ""; else sOut = objLib.stringEncrypt(sIn, sKey);
            }
            catch (Exception Ex) { Manager.WriteLog("Excp(StringEncrypt_CryptoSys) - " + Ex.Message.ToString()); Manager.WriteLog("StringEncrypt() => sIn length : " + sIn.Length); }
            finally { }
            return sOut;
        }

        public static string StringDecrypt_CryptoSys(string sIn) {string sOut = "";
            try {
                if (string.IsNullOrEmpty(sIn)) return sOut;
                string sKey = "<CRYPTOSYS_KEY>";
                if (sIn == "") sOut = ""; else sOut = objLib.stringDecrypt(sIn, sKey);
            }
            catch (Exception Ex) { Manager.WriteLog("Excp(StringDecrypt_CryptoSys) - " + Ex.Message.ToString()); Manager.WriteLog("StringDecrypt() => sIn : " + sIn); }
            finally { }
            return sOut;
        }        

        /// <summary>
        /// Ignores ENC_CHECK and always uses rbEncrypt. ENC_CHECK shows up only in the failure log.
        /// </summary>
        public static string StringEncrypt_DotNet(string sIn) {string sOut = "";
            try {
                if (string.IsNullOrEmpty(sIn)) return sOut;
                sOut = rbEncrypt.EncryptString.Encrypt(sIn, Global.ENC_KEY);
            }
            catch (Exception Ex) {
                Manager.WriteLog("Excp(StringEncrypt_DotNet) - " + Ex.Message.ToString());
                Manager.WriteLog("StringEncrypt_DotNet() => sIn length : " + sIn.Length);
                Manager.WriteLog("StringEncrypt_DotNet() => ENC_CHECK : " + Preferences.ENC_CHECK);
            }
            return sOut;
        }
        public static string StringDecrypt_DotNet(string sIn) {string sOut = "";
            try {
                if(string.IsNullOrEmpty(sIn)) return sOut;
                sOut = rbEncrypt.EncryptString.Decrypt(sIn, Global.ENC_KEY);
            }
            catch (Exception Ex) {
                Manager.WriteLog("Excp(StringDecrypt_DotNet) - " + Ex.Message.ToString());
                Manager.WriteLog("StringDecrypt_DotNet() => sIn : " + sIn);
                Manager.WriteLog("StringDecrypt_DotNet() => ENC_CHECK : " + Preferences.ENC_CHECK);
            }
            return sOut;
        }
    }
}

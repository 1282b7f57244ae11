using System.Text;

namespace rbsstamina
{
    /// <summary>
    /// The product's string helpers over the Stamina routines: a CRC-16 of a string and its hex
    /// form. GenerateStoreName puts DxHexStr(DxCRC16CStr(path)) into every store name, and reads
    /// "0" (a CRC of zero) and "" (a failure) as eight zeros.
    /// </summary>
    public class usdfunc
    {
        /// <summary>
        /// CRC-16 (polynomial 0xA001 reflected, start 0) over the string's ANSI bytes.
        /// </summary>
        public static int DxCRC16CStr(string sIn)
        {
            int iCrc = 0;
            foreach (byte b in Encoding.Default.GetBytes(sIn))
            {
                iCrc ^= b;
                for (int i = 0; i < 8; i++)
                    iCrc = (iCrc & 1) != 0 ? (iCrc >> 1) ^ 0xA001 : iCrc >> 1;
            }
            return iCrc;
        }

        /// <summary>
        /// Uppercase hex without padding, as VB's Hex$: 0 gives "0", 43981 gives "ABCD".
        /// </summary>
        public static string DxHexStr(long lValue)
        {
            return lValue.ToString("X");
        }
    }
}

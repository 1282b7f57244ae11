namespace rbstam
{
    /// <summary>
    /// The product's misc helpers: the path CRC that store names carry. It is the same CRC-16 as
    /// 006's CalculateCRC (rbsstamina.usdfunc), in its uppercase hex form ("0" for a zero CRC).
    /// </summary>
    public class rbmiscClass
    {
        public string CalculateCRC(ref string strFilename)
        {
            return rbsstamina.usdfunc.DxHexStr(rbsstamina.usdfunc.DxCRC16CStr(strFilename));
        }
    }
}

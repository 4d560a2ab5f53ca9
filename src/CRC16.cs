namespace WpfApp
{
    /// <summary>
    /// CRC-16/MODBUS 檢驗碼
    /// </summary>
    public class CRC16
    {
        /// <summary>
        /// 計算檢驗碼
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        static public byte[] GetHashByteArray(byte[] bytes)
        {
            // Reflected polynomial 0xA001, initial value 0xFFFF, no final xor.
            int crc = 0xFFFF;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            // The high byte comes first, in the order in which TZONE devices send the check code.
            return new byte[] { (byte)(crc >> 8), (byte)crc };
        }
    }
}

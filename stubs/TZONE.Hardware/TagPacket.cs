// Replaces TZONE's RD06 decoding SDK, which no registry serves.
using System;

namespace TZONE.Hardware
{
    /// <summary>
    /// One tag reading: the shape that TAG08, TAG09 and DTU01 share
    /// </summary>
    public abstract class TagPacket
    {
        /// <summary>
        /// Tag ID, 8 hex digits
        /// </summary>
        public string ReaderID { get; set; }
        /// <summary>
        /// Battery voltage, mV
        /// </summary>
        public int Voltage { get; set; }
        /// <summary>
        /// Temperature, °C; null when the reading is abnormal
        /// </summary>
        public double? Temperature { get; set; }
        /// <summary>
        /// Humidity, %
        /// </summary>
        public int Humidity { get; set; }
        /// <summary>
        /// RSSI, dBm
        /// </summary>
        public int RSSI { get; set; }

        /// <summary>
        /// Reads the 11-byte record that starts at offset (its type byte)
        /// </summary>
        internal void Parse(byte[] bytes, int offset)
        {
            ReaderID = BitConverter.ToString(bytes, offset + 1, 4).Replace("-", "");
            Voltage = (bytes[offset + 5] << 8) | bytes[offset + 6];
            // Bit 15 marks an abnormal reading, bit 14 a negative one; bits 13-0 are 0.1 °C.
            int temperature = (bytes[offset + 7] << 8) | bytes[offset + 8];
            if ((temperature & 0x8000) != 0)
                Temperature = null;
            else
                Temperature = ((temperature & 0x4000) != 0 ? -1 : 1) * (temperature & 0x3FFF) / 10.0;
            Humidity = bytes[offset + 9];
            RSSI = -bytes[offset + 10];
        }
    }
}

namespace TZONE.Hardware.TAG08
{
    /// <summary>
    /// TAG08 reading, record type 0x08
    /// </summary>
    public class TagPacket : Hardware.TagPacket
    {
    }
}

namespace TZONE.Hardware.TAG09
{
    /// <summary>
    /// TAG09 reading, record type 0x09
    /// </summary>
    public class TagPacket : Hardware.TagPacket
    {
    }
}

namespace TZONE.Hardware.DTU01
{
    /// <summary>
    /// DTU01 reading, record type 0x01
    /// </summary>
    public class TagPacket : Hardware.TagPacket
    {
    }
}

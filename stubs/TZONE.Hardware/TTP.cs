// Replaces TZONE's RD06 decoding SDK, which no registry serves.
using System;
using System.Collections.Generic;

namespace TZONE.Hardware.RD06.TcpUdp
{
    /// <summary>
    /// Decodes RD06 uplink packets received over TCP/UDP
    /// </summary>
    public class TTP
    {
        /// <summary>
        /// The packet's head; null when the bytes are not a well-formed packet
        /// </summary>
        public DataPacket DecodePackage(byte[] bytes)
        {
            if (!IsPacket(bytes)) return null;
            return new DataPacket
            {
                SerialNumber = (bytes[1] << 8) | bytes[2],
                HardwareID = BitConverter.ToString(bytes, 4, 8).Replace("-", "").Substring(1),
                PacketIndex = (bytes[bytes.Length - 4] << 8) | bytes[bytes.Length - 3]
            };
        }

        /// <summary>
        /// TAG08 readings
        /// </summary>
        public List<TAG08.TagPacket> DecodePackage_Tag08B(byte[] bytes)
        {
            return DecodeTags<TAG08.TagPacket>(bytes, 0x08);
        }

        /// <summary>
        /// TAG09 readings
        /// </summary>
        public List<TAG09.TagPacket> DecodePackage_TAG09(byte[] bytes)
        {
            return DecodeTags<TAG09.TagPacket>(bytes, 0x09);
        }

        /// <summary>
        /// DTU01 readings
        /// </summary>
        public List<DTU01.TagPacket> DecodePackage_DTU01(byte[] bytes)
        {
            return DecodeTags<DTU01.TagPacket>(bytes, 0x01);
        }

        /// <summary>
        /// Header 0xA0, and 17 bytes plus 11 for each of the N tag records that byte 12 counts
        /// </summary>
        static bool IsPacket(byte[] bytes)
        {
            return bytes != null && bytes.Length >= 17 && bytes[0] == 0xA0 && bytes.Length == 17 + 11 * bytes[12];
        }

        /// <summary>
        /// The records of one type, in packet order; other types are skipped
        /// </summary>
        static List<T> DecodeTags<T>(byte[] bytes, byte type) where T : TagPacket, new()
        {
            if (!IsPacket(bytes)) return null;
            List<T> tags = new List<T>();
            for (int offset = 13; offset < bytes.Length - 4; offset += 11)
            {
                if (bytes[offset] != type) continue;
                T tag = new T();
                tag.Parse(bytes, offset);
                tags.Add(tag);
            }
            return tags;
        }
    }
}

// Replaces TZONE's RD06 decoding SDK, which no registry serves.
namespace TZONE.Hardware.RD06
{
    /// <summary>
    /// Head of an RD06 uplink packet
    /// </summary>
    public class DataPacket
    {
        /// <summary>
        /// Packet serial number, bytes 1-2
        /// </summary>
        public int SerialNumber { get; set; }
        /// <summary>
        /// The 15 digits of the hardware ID, bytes 4-11
        /// </summary>
        public string HardwareID { get; set; }
        /// <summary>
        /// Packet index, the two bytes before the check code
        /// </summary>
        public int PacketIndex { get; set; }
    }
}

/*
 * Uplink packets pass through two separate steps: CRC.Check compares a CRC-16/MODBUS code against
 * the last two bytes, and TTP decodes the packet head and its tag records, which are compared as
 * JSON. TTP never reads the trailing check code, so only the CRC step rejects corrupted bytes.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using TZONE.Hardware.RD06.TcpUdp;
using Xunit;

namespace WpfApp.Tests
{
    /// <summary>
    /// What MainWindow.OnSessionUplinkPacket rests on: the CRC check and the RD06 decode
    /// </summary>
    public class UplinkPacketTests
    {
        static byte[] Hex(string hex)
        {
            hex = hex.Replace(" ", "");
            // Each pair of hex digits becomes one byte; integer division drops an odd trailing
            // digit.
            return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
        }

        [Fact]
        public void CheckComparesCrc16ModbusHighByteFirst()
        {
            byte[] data = Encoding.ASCII.GetBytes("123456789");
            // 0x4B37 is the standard CRC-16/MODBUS check value for "123456789"; the swapped pair
            // must fail, which fixes high byte first.
            Assert.True(CRC.Check(data, new byte[] { 0x4B, 0x37 }));
            Assert.False(CRC.Check(data, new byte[] { 0x37, 0x4B }));
            Assert.False(CRC.Check(Encoding.ASCII.GetBytes("123456780"), new byte[] { 0x4B, 0x37 }));
        }

        [Fact]
        public void TagReportIsCheckedAndDecoded()
        {
            byte[] bytes = Hex("A0 0001 02 0866104027003428 02 08 62160179 0C50 0164 4F 48 09 62160180 0C4E 4164 37 50 002A AD6B");
            // The trailing AD 6B is the code over everything before it.
            Assert.True(CRC.Check(bytes.Take(bytes.Length - 2).ToArray(), bytes.Skip(bytes.Length - 2).ToArray()));

            TTP ttp = new TTP();
            Assert.Equal("{\"SerialNumber\":1,\"HardwareID\":\"866104027003428\",\"PacketIndex\":42}",
                JsonConvert.SerializeObject(ttp.DecodePackage(bytes)));
            // Temperature 0164 is 356 tenths, so 35.6 °C; RSSI byte 0x48 is 72, stored as -72.
            Assert.Equal("[{\"ReaderID\":\"62160179\",\"Voltage\":3152,\"Temperature\":35.6,\"Humidity\":79,\"RSSI\":-72}]",
                JsonConvert.SerializeObject(ttp.DecodePackage_Tag08B(bytes)));
            // 4164 sets bit 14, so the same 356 tenths become -35.6.
            Assert.Equal("[{\"ReaderID\":\"62160180\",\"Voltage\":3150,\"Temperature\":-35.6,\"Humidity\":55,\"RSSI\":-80}]",
                JsonConvert.SerializeObject(ttp.DecodePackage_TAG09(bytes)));
            Assert.Empty(ttp.DecodePackage_DTU01(bytes));
        }

        [Fact]
        public void AbnormalTemperatureIsNullAndOtherTypesAreSkipped()
        {
            // The zero check code passes because decoding ignores it; type 05 is skipped, and 8000
            // sets bit 15, giving a null temperature.
            byte[] bytes = Hex("A0 0004 02 0866104027003428 02 05 11111111 0C50 0164 4F 48 01 62160181 0C4A 8000 3C 41 002C 0000");
            TTP ttp = new TTP();
            Assert.Empty(ttp.DecodePackage_Tag08B(bytes));
            Assert.Equal("[{\"ReaderID\":\"62160181\",\"Voltage\":3146,\"Temperature\":null,\"Humidity\":60,\"RSSI\":-65}]",
                JsonConvert.SerializeObject(ttp.DecodePackage_DTU01(bytes)));
        }

        /// <summary>
        /// In order, the cases fail the length rule (byte 12 counts two records, needing 39 bytes,
        /// not 28), the 0xA0 header and the 17-byte minimum.
        /// </summary>
        [Theory]
        [InlineData("A0 0003 02 0866104027003428 02 08 62160179 0C50 0164 4F 48 002B A9CC")]
        [InlineData("A1 0001 02 0866104027003428 00 002A 0000")]
        [InlineData("A0 0001 02 0866104027")]
        public void MalformedPacketDecodesToNull(string hex)
        {
            byte[] bytes = Hex(hex);
            TTP ttp = new TTP();
            Assert.Null(ttp.DecodePackage(bytes));
            Assert.Null(ttp.DecodePackage_Tag08B(bytes));
            Assert.Null(ttp.DecodePackage_TAG09(bytes));
            Assert.Null(ttp.DecodePackage_DTU01(bytes));
        }
    }
}

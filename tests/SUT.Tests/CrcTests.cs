using CommUtils;
using Xunit;

namespace SUT.Tests
{
    public class CrcTests
    {
        [Fact]
        public void Modbus_crc_of_the_check_string()
        {
            byte[] data = System.Text.Encoding.ASCII.GetBytes("123456789");
            Assert.Equal(new byte[] { 0x4B, 0x37 }, new CRC(CRC.CRCMode.MODBUS).ComputeChecksumBytes(data, data.Length));
        }
    }
}

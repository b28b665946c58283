/*
 * Checks that the ICS4 packet checksum and the rescue checksum both give 0x29B1 for the ASCII
 * digits 1 to 9, the CRC-16/CCITT-FALSE check value.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MiriRio;
using Xunit;

namespace Tests
{
    public class ChecksumTests
    {
        [Fact]
        public void Ics4PacketChecksumIsCrc16CcittFalse()
        {
            List<byte> bytes = Encoding.ASCII.GetBytes("123456789").ToList();

            Assert.Equal(0x29B1, ChecksumMethods.GetIcs4PacketChecksum(bytes));
            Assert.Equal(0x29B1u, ChecksumMethods.GetRescueChecksum(bytes));
        }
    }
}

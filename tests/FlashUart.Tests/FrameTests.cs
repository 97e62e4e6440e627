/*
 * Checks the CRC against the standard check value 0x29B1 for the text "123456789", and checks that
 * IsValid rejects a serialised frame with one bit flipped.
 */
using System.Text;
using Xunit;

namespace FlashUart.Tests
{
    public class FrameTests
    {
        [Fact]
        public void Crc16CcittHasTheCheckValue()
        {
            byte[] data = Encoding.ASCII.GetBytes("123456789");
            Assert.Equal(0x29B1, Sbf.crc.Compute16CCITT(data, data.Length));
        }

        [Fact]
        public void IsValidFailsWhenOneByteOfAFrameChanges()
        {
            byte[] frame = new Sbf.FlashAddressBlock_t { Address = 0x00010200 }.ToByteArray();
            Assert.True(Sbf.crc.IsValid(frame));

            frame[9] ^= 0x01;
            Assert.False(Sbf.crc.IsValid(frame));
        }
    }
}

using System.Text;
using BrivoBex.ViewModels;
using Xunit;

namespace BrivoBex.Tests
{
    /// <summary>
    /// The CRC that the CRC download sends with the image: CRC-32/MPEG-2 over the image padded with
    /// 0xFF to whole words, each word taken as little-endian.
    /// </summary>
    public class Crc32Mpeg2Tests
    {
        [Theory]
        [InlineData("43218765", 0x49E3C2FBu)] // hashed as "12345678"
        [InlineData("43218", 0xA7048219u)]    // padded to "43218\xFF\xFF\xFF", hashed as "1234\xFF\xFF\xFF8"
        public void ComputesOverWordsPaddedWithFF(string data, uint crc)
        {
            Assert.Equal(crc, Crc32Mpeg2.ComputeCrc32Mpeg2LittleEndian(Encoding.ASCII.GetBytes(data)));
        }
    }
}

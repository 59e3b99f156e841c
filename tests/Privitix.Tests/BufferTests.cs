/*
 * Checks BitParser, a fixed-capacity byte buffer that is read back as bit fields, using small byte
 * patterns whose results can be traced by hand. Each case fills a parser with WriteData. It then
 * reads with ReadInt1, ReadInt8, ReadInt32 or ReadIntX and checks BitsInBuffer. The constructor
 * flags choose whether bits leave each byte from the top or the bottom, and whether ReadInt32 puts
 * the first byte high or low. A read that cannot be served returns -1 and consumes nothing.
 */
using Privitix.Buffer;
using Xunit;

namespace Privitix.Tests
{
    public class BufferTests
    {
        static BitParser Parser(bool lsbFirst, bool bigEndian, params byte[] data)
        {
            // A capacity of 16 bytes holds every pattern used below, so WriteData is expected to
            // accept all the bytes it is given.
            var parser = new BitParser(16, lsbFirst, bigEndian);
            Assert.Equal(data.Length, parser.WriteData(data, 0, data.Length));
            return parser;
        }

        [Fact]
        public void BitParserReadsFieldsAcrossByteBoundaries()
        {
            BitParser parser = Parser(false, true, 0xA5, 0x12, 0x34, 0x56, 0x78, 0xF9);
            Assert.Equal(0xA, parser.ReadIntX(4));
            // 48 bits go in and 4 are read, leaving 44.
            Assert.Equal(44, parser.BitsInBuffer);
            // With the top bit first, a byte read right after a nibble spans two bytes: the low
            // nibble 5 of 0xA5 followed by the high nibble 1 of 0x12 gives 0x51.
            Assert.Equal(0x51, parser.ReadInt8());
            Assert.Equal(0x2345678F, parser.ReadInt32());
            Assert.Equal(4, parser.BitsInBuffer);
            Assert.Equal(0x9, parser.ReadIntX(4));
            Assert.Equal(0, parser.BitsInBuffer);
        }

        [Theory]
        [InlineData(false, "11000001", 6)]
        [InlineData(true, "10000011", 1)]
        public void BitOrder(bool lsbFirst, string bits, int firstThree)
        {
            BitParser parser = Parser(lsbFirst, false, 0xC1);
            string read = "";
            for (int i = 0; i < 8; i++)
                read += parser.ReadInt1();
            Assert.Equal(bits, read);
            Assert.Equal(-1, parser.ReadInt1());

            // With LSB first, the first bit read becomes bit 0 of the result: 0xC1 yields 1, 0, 0,
            // which is the value 1. With MSB first, the first bit is the highest, so 1, 1, 0 gives
            // 6.
            Assert.Equal(firstThree, Parser(lsbFirst, false, 0xC1).ReadIntX(3));
        }

        [Theory]
        [InlineData(false, 0xC, 0x13)]
        [InlineData(true, 0x1, 0xCC)]
        public void ReadInt8KeepsTheBitOffset(bool lsbFirst, int nibble, int value)
        {
            BitParser parser = Parser(lsbFirst, false, 0xC1, 0x3C);
            Assert.Equal(nibble, parser.ReadIntX(4));
            // With LSB first, the nibble is 0x1 from the bottom of 0xC1. The byte that follows
            // takes the top nibble C of 0xC1 as its low half and the bottom nibble C of 0x3C as
            // its high half, giving 0xCC.
            Assert.Equal(value, parser.ReadInt8());
            Assert.Equal(4, parser.BitsInBuffer);
            Assert.Equal(-1, parser.ReadInt8());
        }

        [Theory]
        [InlineData(true, 0x01020304)]
        [InlineData(false, 0x04030201)]
        public void ReadInt32Endianness(bool bigEndian, int expected)
        {
            Assert.Equal(expected, Parser(false, bigEndian, 1, 2, 3, 4).ReadInt32());
        }

        [Fact]
        public void BufferWrapsAroundAndDropsWhatDoesNotFit()
        {
            var parser = new BitParser(4, true, false);
            // Offset 1 skips the 9, so only 1, 2 and 3 are written.
            Assert.Equal(3, parser.WriteData(new byte[] { 9, 1, 2, 3 }, 1, 3));
            Assert.Equal(1, parser.ReadInt8());
            Assert.Equal(2, parser.ReadInt8());
            // One byte of the four-byte capacity is still held, so 3 bytes fit and the 7 is
            // dropped; this write wraps past the end of the storage.
            Assert.Equal(3, parser.WriteData(new byte[] { 4, 5, 6, 7 }, 0, 4));
            Assert.Equal(32, parser.BitsInBuffer);
            Assert.Equal(0x06050403, parser.ReadInt32());
            Assert.Equal(0, parser.BitsInBuffer);
            // After a full drain the buffer takes new bytes again, and 0x81 comes back with its
            // high bit intact.
            Assert.Equal(2, parser.WriteData(new byte[] { 0x81, 0x7E }, 0, 2));
            Assert.Equal(0x81, parser.ReadInt8());
            Assert.Equal(0x7E, parser.ReadInt8());
        }

        [Fact]
        public void TooLongReadsFailWithoutConsuming()
        {
            BitParser parser = Parser(false, false, 0xFF, 0xFF, 0xFF, 0xFF);
            // A 24-bit read is refused even though 32 bits are held, while a 23-bit read succeeds.
            Assert.Equal(-1, parser.ReadIntX(24));
            Assert.Equal(0x7FFFFF, parser.ReadIntX(23));
            Assert.Equal(9, parser.BitsInBuffer);
            // With 9 bits left, a 10-bit read fails and BitsInBuffer stays at 9.
            Assert.Equal(-1, parser.ReadIntX(10));
            Assert.Equal(9, parser.BitsInBuffer);
            Assert.Equal(-1, parser.ReadInt32());
            Assert.Equal(9, parser.BitsInBuffer);

            var empty = new BitParser(2, false, false);
            Assert.Equal(0, empty.BitsInBuffer);
            Assert.Equal(-1, empty.ReadInt8());
            Assert.Equal(-1, empty.ReadIntX(1));
        }
    }
}

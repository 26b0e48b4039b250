/*
 * Checks Crypt.Crc32.CRC32 against known CRC-32 values, including the standard check value for
 * "123456789". It also checks that a checksum can be continued: the CRC of the head, passed as
 * start value for the tail, gives the CRC of the whole.
 */
using System.Text;
using Xunit;

namespace RaceAbs.Tests.Flash
{
    public class Crc32Tests
    {
        [Theory]
        [InlineData("", 0x00000000u)]
        [InlineData("123456789", 0xCBF43926u)]
        [InlineData("The quick brown fox jumps over the lazy dog", 0x414FA339u)]
        public void StandardValueAndContinuationFromAnySplit(string text, uint expected)
        {
            byte[] data = Encoding.ASCII.GetBytes(text);

            Assert.Equal(expected, Crypt.Crc32.CRC32(data, (uint)data.Length, 0));
            // split runs from 0 to the full length, covering both an empty head and an empty tail.
            // An empty head yields 0, the same start value as a fresh checksum.
            for (int split = 0; split <= data.Length; split++)
            {
                byte[] head = data[..split];
                byte[] tail = data[split..];
                uint first = Crypt.Crc32.CRC32(head, (uint)head.Length, 0);
                Assert.Equal(expected, Crypt.Crc32.CRC32(tail, (uint)tail.Length, first));
            }
        }
    }
}

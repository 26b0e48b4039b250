/*
 * Checks HexParser on Intel HEX text. Records are grouped into memory segments sorted by address,
 * corrupt text is refused with InvalidDataException, and reads from the resulting DataFileHex fill
 * addresses no segment covers with 0xFF. Driver resources of the logic assembly are parsed the
 * same way and must each form one segment.
 */
using System.IO;
using System.Linq;
using System.Text;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Flash;
using Xunit;

namespace RaceAbs.Tests.Flash
{
    public class HexParserTests
    {
        // Linear base 0x10000: 0x10010 (2 bytes, listed first), 0x10000 + 0x10004 (6 bytes);
        // linear base 0x20000: 0x20000 (1 byte); segment base 0x30000: 0x30008 (1 byte).
        private const string ValidFile =
            ":020000040001F9\n:02001000AABB89\n:0400000001020304F2\n:020004000506EF\n" +
            ":020000040002F8\n:010000007E81\n:020000023000CC\n:0100080055A2\n:0400000500020000F5\n:00000001FF\n";

        private static DataFileHex Load(string text)
        {
            // The text is wrapped in a MemoryStream, so LoadStream, the same entry point the
            // driver test uses, is the one under test.
            return new HexParser().LoadStream(new MemoryStream(Encoding.ASCII.GetBytes(text)));
        }

        [Fact]
        public void ValidFileGivesContiguousSegmentsInAddressOrder()
        {
            var segments = Load(ValidFile).MemorySegmentList.ToList();

            // Segments come out sorted by address, although the 0x10010 record comes first in the
            // file. The records at 0x10000 and 0x10004 touch, so they form one 6-byte segment.
            Assert.Equal(new uint[] { 0x10000, 0x10010, 0x20000, 0x30008 }, segments.Select(s => s.Address));
            Assert.Equal(new uint[] { 6, 2, 1, 1 }, segments.Select(s => s.Size));
            // getDataBytes takes an offset within the segment and a maximum count. From offset 4
            // of the 6-byte segment only 2 bytes remain, so asking for 32 gives 5, 6.
            Assert.Equal(new byte[] { 5, 6 }, segments[0].getDataBytes(4, 32));
            Assert.Equal(new byte[] { 0x7E }, segments[2].getDataBytes(0, 32));
        }

        [Theory]
        [InlineData(":020000040001F9\n:0400000001020304F3\n:00000001FF\n")] // checksum off by one
        [InlineData(":020000040001F9\n:04000000010203F2\n:00000001FF\n")] // count 4, three data bytes
        [InlineData(":020000040001F9\n:0400000001020G04F2\n:00000001FF\n")] // G is no hex digit
        [InlineData(":020000040001F9\n:0400000001020304F2\n")] // no end-of-file record
        public void CorruptFileIsRefused(string text)
        {
            Assert.Throws<InvalidDataException>(() => Load(text));
        }

        [Fact]
        public void ReadsAcrossGapsGiveErasedFlash()
        {
            DataFileHex hex = Load(ValidFile);

            byte[] buffer = new byte[4];
            // 0xFFFE and 0xFFFF lie below every segment and read as 0xFF; 0x10000 and 0x10001 hold
            // 1 and 2.
            hex.getDataBytes(0xFFFE, 4, ref buffer);
            Assert.Equal(new byte[] { 0xFF, 0xFF, 1, 2 }, buffer);

            // Traced from 0x10004: 5, 6 up to the end of the first segment, then ten 0xFF for
            // 0x10006 to 0x1000F, then AA BB at 0x10010, then two 0xFF up to 0x10013.
            byte[] expected = { 5, 6, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xAA, 0xBB, 0xFF, 0xFF };
            Assert.Equal(expected, hex.getDataBytesBig(0x10004, 16));
        }

        /// <summary>The flasher loads the drivers from the logic's resources; the unit takes a base driver of one segment only.</summary>
        [Theory]
        [InlineData("RaceAbsLogic.Drivers.0265R10209_TMSx70BaseDriver_generisch_v113.hex")]
        [InlineData("RaceAbsLogic.Drivers.0265R10209_TMSx70FunctionDriver_v113.hex")]
        [InlineData("RaceAbsLogic.Drivers.0265R10209_TMSx70FunctionDriver_XCP_v113.hex")]
        public void DriverResourceIsOneSegmentOfHex(string resourceName)
        {
            using (Stream stream = AbsAccessManager.Instance().GetResourceStream(resourceName))
            {
                // Each driver must parse to exactly one segment, and its address must lie in the
                // 64 KiB block starting at 0x08000000.
                MemorySegment segment = Assert.Single(new HexParser().LoadStream(stream).MemorySegmentList);
                Assert.Equal(0x08000000u, segment.Address & 0xFFFF0000);
            }
        }
    }
}

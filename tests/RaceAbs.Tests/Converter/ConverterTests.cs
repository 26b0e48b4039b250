/*
 * Checks each converter kind in both directions: ECU bytes to the text a user sees, and user text
 * written back into ECU bytes. It also checks the exception each kind throws for text it refuses.
 * Every byte buffer is an ArraySegment placed inside a larger array that starts and ends with
 * 0xFF. This proves a converter reads and writes only its own segment. Check sends the read, write
 * and refuse rows of each kind through one path.
 */
using System;
using System.Collections.Generic;
using RaceAbsLogic.Converter;
using Xunit;

namespace RaceAbs.Tests.Converter
{
    public class ConverterTests
    {
        /// <summary>
        /// Two named values, 1 and 4, shared by the enumeration and flags tests; 5 is their only
        /// combination of both.
        /// </summary>
        private static readonly KeyValuePair<ulong, string>[] Items =
        {
            new KeyValuePair<ulong, string>(1, "Low"),
            new KeyValuePair<ulong, string>(4, "High")
        };

        /// <summary>
        /// Puts the bytes between two 0xFF guard bytes and returns only the inner bytes; "04D2"
        /// becomes FF 04 D2 FF with offset 1 and count 2.
        /// </summary>
        private static ArraySegment<byte> Bytes(string hex)
        {
            return new ArraySegment<byte>(Convert.FromHexString("FF" + hex.Replace(" ", "") + "FF"), 1, hex.Replace(" ", "").Length / 2);
        }

        private static string Hex(ArraySegment<byte> data)
        {
            return Convert.ToHexString(data.Array, data.Offset, data.Count);
        }

        /// <summary>
        /// Starts from a zeroed segment of the given length, then returns the hex of only that
        /// segment after the converter has written it.
        /// </summary>
        private static string Write(IAbsConverter converter, string value, int length)
        {
            ArraySegment<byte> data = Bytes(new string('0', 2 * length));
            converter.UserToEcu(value, ref data);
            // The trailing guard must still be 0xFF, so a write that ran past the end of its
            // segment fails here.
            Assert.Equal(0xFF, data.Array[^1]);
            return Hex(data);
        }

        /// <summary>
        /// Derives the byte width from the type name's last character: "UInt8" gives 1, "Int16"
        /// gives 2 and any other name gives 4. The value is signed unless the name starts with "U".
        /// </summary>
        private static IAbsConverter Number(string type, decimal factor = 1, decimal offset = 0, decimal? min = null, decimal? max = null)
        {
            return new NumberConverter(type[^1] == '8' ? 1 : type[^1] == '6' ? 2 : 4, !type.StartsWith("U"), factor, offset, min, max);
        }

        /// <summary>
        /// Row one: 0x04D2 is 1234, times 0.1 is 123.4, shown as "123.40" with two decimals or
        /// "123" with none. Int16 with offset -40: 0x0064 is 100, and 100 - 40 gives "60". Two
        /// values in one segment are shown joined by a space: FFFD and 0003 times 0.5 give "-1.5
        /// 1.5".
        /// </summary>
        [Theory]
        [InlineData("UInt16", 0.1, 0, "04D2", 2, "123.40")]
        [InlineData("UInt16", 0.1, 0, "04D2", 0, "123")]
        [InlineData("UInt8", 1, 0, "01", 2, "1")]
        [InlineData("Int8", 1, 0, "FF", 0, "-1")]
        [InlineData("Int16", 1, -40, "0064", 0, "60")]
        [InlineData("UInt32", 1, 0, "FFFFFFFF", 0, "4294967295")]
        [InlineData("Int16", 0.5, 0, "FFFD 0003", 1, "-1.5 1.5")]
        public void NumberEcuToUser(string type, decimal factor, decimal offset, string bytes, int mantissa, string expected)
        {
            ArraySegment<byte> data = Bytes(bytes);
            Assert.Equal(expected, Number(type, factor, offset).EcuToUser(ref data, mantissa));
        }

        /// <summary>
        /// 123.46 / 0.1 is 1234.6, which becomes 1235 = 0x04D3. "12,5" is read with a comma as the
        /// decimal point, giving 125 = 0x007D. Two Int16 values fill four bytes in order.
        /// </summary>
        [Theory]
        [InlineData("UInt16", 0.1, "123.46", "04D3")]
        [InlineData("UInt16", 0.1, "12,5", "007D")]
        [InlineData("Int8", 1, "-128", "80")]
        [InlineData("Int16", 1, "-2 3", "FFFE0003")]
        public void NumberUserToEcu(string type, decimal factor, string value, string expected)
        {
            Assert.Equal(expected, Write(Number(type, factor), value, expected.Length / 2));
        }

        [Theory]
        [InlineData("UInt8", "abc", typeof(FormatException))]
        [InlineData("UInt8", "-1", typeof(ArgumentOutOfRangeException))]
        [InlineData("Int8", "128", typeof(ArgumentOutOfRangeException))]
        [InlineData("Limited", "10.5", typeof(ArgumentOutOfRangeException))]
        [InlineData("Curve", "1 2", typeof(FormatException))]
        public void NumberRefused(string type, string value, Type error)
        {
            // "Limited" is UInt16 with factor 0.1 and a range of 0 to 10, so 10.5 is above the
            // maximum. "Curve" gives three one-byte slots but only two values, which is refused as
            // a format error.
            IAbsConverter converter = type == "Limited" ? Number("UInt16", 0.1m, 0, 0, 10) : Number(type == "Curve" ? "UInt8" : type);
            ArraySegment<byte> data = Bytes(type == "Curve" ? "000000" : type == "Limited" ? "0000" : "00");
            Assert.Throws(error, () => converter.UserToEcu(value, ref data));
            // A refused value must leave every byte of the segment at zero, so a partly written
            // value never remains behind.
            Assert.All(data, b => Assert.Equal(0, b));
        }

        [Theory]
        [InlineData("read", "0A50", "A50")]
        [InlineData("write", "0x1F", "001F")]
        [InlineData("write", "00-50-03-3A", "0050033A")]
        [InlineData("refuse", "-1", "ArgumentOutOfRangeException")]
        [InlineData("refuse", "XYZ", "FormatException")]
        [InlineData("refuse", "F1", "ArgumentOutOfRangeException")]
        public void Hexadecimal(string direction, string text, string expected)
        {
            // A limit of 0xF0 applies only to the refuse rows, so "F1" is over it. Reads print
            // without leading zeros ("0A50" gives "A50"). Writes accept a "0x" prefix or dash
            // separators and fill the segment given by the expected length.
            IAbsConverter converter = new HexConverter(null, direction == "refuse" ? 0xF0UL : null);
            Check(converter, direction, text, expected, direction == "refuse" ? 1 : 0);
        }

        /// <summary>
        /// Each row uses a four-byte field. Both read rows give "AB", so the bytes after the text
        /// do not show. Writing pads with zeros. Five characters do not fit, and "Ä" is refused as
        /// a format error.
        /// </summary>
        [Theory]
        [InlineData("read", "41420000", "AB")]
        [InlineData("read", "414220FF", "AB")]
        [InlineData("write", "AB", "41420000")]
        [InlineData("refuse", "ABCDE", "ArgumentOutOfRangeException")]
        [InlineData("refuse", "Ä", "FormatException")]
        public void Text(string direction, string text, string expected)
        {
            Check(new TextConverter(), direction, text, expected, 4);
        }

        /// <summary>
        /// A value without a name reads as its number ("05" gives "5"). A write accepts either a
        /// name or a listed number. An unknown name is a format error, and a number that is not
        /// listed is out of range.
        /// </summary>
        [Theory]
        [InlineData("read", "01", "Low")]
        [InlineData("read", "05", "5")]
        [InlineData("write", "High", "04")]
        [InlineData("write", "1", "01")]
        [InlineData("refuse", "Mid", "FormatException")]
        [InlineData("refuse", "7", "ArgumentOutOfRangeException")]
        public void Enumeration(string direction, string text, string expected)
        {
            Check(new EnumConverter(Items), direction, text, expected, 1);
        }

        /// <summary>
        /// 0x05 is 1 | 4 and passes both ways. 0x02 holds a bit that no item has, so it is out of
        /// range.
        /// </summary>
        [Theory]
        [InlineData("read", "05", "05")]
        [InlineData("write", "05", "05")]
        [InlineData("refuse", "02", "ArgumentOutOfRangeException")]
        [InlineData("refuse", "G", "FormatException")]
        public void Flags(string direction, string text, string expected)
        {
            Check(new FlagsConverter(Items), direction, text, expected, 1);
        }

        /// <summary>
        /// The eight bytes hold the tick count big-endian. Writing "2024-01-01 00:00:00" gives the
        /// same bytes as writing the ticks "638396640000000000", so both text forms are accepted.
        /// Negative ticks are out of range.
        /// </summary>
        [Theory]
        [InlineData("read", "08DC0A5C9900C000", "638396640000000000")]
        [InlineData("write", "638396640000000000", "08DC0A5C9900C000")]
        [InlineData("write", "2024-01-01 00:00:00", "08DC0A5C9900C000")]
        [InlineData("refuse", "no date", "FormatException")]
        [InlineData("refuse", "-5", "ArgumentOutOfRangeException")]
        public void Date(string direction, string text, string expected)
        {
            Check(new DateConverter(), direction, text, expected, 8);
        }

        /// <summary>
        /// A length of 0 means the write length comes from the expected hex (two characters a
        /// byte). Refuse rows compare the exception's type name with the expected text, so one
        /// string column covers all outcomes.
        /// </summary>
        private static void Check(IAbsConverter converter, string direction, string text, string expected, int length)
        {
            if (direction == "read")
            {
                ArraySegment<byte> data = Bytes(text);
                Assert.Equal(expected, converter.EcuToUser(ref data));
            }
            else if (direction == "write")
            {
                Assert.Equal(expected, Write(converter, text, length == 0 ? expected.Length / 2 : length));
            }
            else
            {
                ArraySegment<byte> data = Bytes(new string('0', 2 * length));
                Exception error = Assert.ThrowsAny<Exception>(() => converter.UserToEcu(text, ref data));
                Assert.Equal(expected, error.GetType().Name);
            }
        }
    }
}

using System;
using System.Globalization;

namespace RaceAbsLogic.Converter
{
    /// <summary>
    /// An unsigned number of 1 to 8 bytes, big-endian, shown in hexadecimal without leading
    /// zeros: 0x0A50 is "A50".
    /// </summary>
    public class HexConverter : AbsConverter
    {
        /// <param name="minimum">The lowest number the user may write; null for 0.</param>
        /// <param name="maximum">The highest number the user may write; null for the segment's largest.</param>
        public HexConverter(ulong? minimum, ulong? maximum)
        {
            Minimum = minimum;
            Maximum = maximum;
        }

        public ulong? Minimum { get; }

        public ulong? Maximum { get; }

        protected override string ToUser(ref ArraySegment<byte> data, int mantissa)
        {
            CheckLength(data, 1, 8);
            return ReadUnsigned(data, 0, data.Count).ToString("X", CultureInfo.InvariantCulture);
        }

        /// <summary>Takes hexadecimal digits, with or without "0x", "-" between groups left out.</summary>
        public override void UserToEcu(string value, ref ArraySegment<byte> data)
        {
            CheckLength(data, 1, 8);
            ulong number = ParseHex(value);
            if (number < (Minimum ?? 0) || number > (Maximum ?? ulong.MaxValue))
            {
                throw new ArgumentOutOfRangeException("value", string.Format(CultureInfo.InvariantCulture,
                    "{0} is outside {1:X} to {2:X}.", value, Minimum ?? 0, Maximum ?? MaxUnsigned(data.Count)));
            }

            CheckFits(value, number, data);
            WriteUnsigned(data, 0, data.Count, number);
        }
    }
}

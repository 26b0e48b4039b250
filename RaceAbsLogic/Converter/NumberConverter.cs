using System;
using System.Globalization;
using System.Text;

namespace RaceAbsLogic.Converter
{
    /// <summary>
    /// Signed or unsigned integers of 1, 2 or 4 bytes, big-endian, scaled to the user's value:
    /// value = raw * factor + value offset. A segment of several
    /// integers (a curve) is a list of values separated by spaces.
    /// </summary>
    public class NumberConverter : AbsConverter
    {
        private readonly int _size;
        private readonly decimal _factor;
        private readonly decimal _valueOffset;
        private readonly long _rawMin;
        private readonly long _rawMax;
        private readonly bool _integral;

        /// <param name="size">Bytes of one integer: 1, 2 or 4.</param>
        /// <param name="signed">True for two's complement integers.</param>
        /// <param name="factor">Scale of one raw step; not 0.</param>
        /// <param name="valueOffset">The value of raw 0.</param>
        /// <param name="minimum">The lowest value the user may write; null for the lowest of the type.</param>
        /// <param name="maximum">The highest value the user may write; null for the highest of the type.</param>
        public NumberConverter(int size, bool signed, decimal factor, decimal valueOffset, decimal? minimum, decimal? maximum)
        {
            if (size != 1 && size != 2 && size != 4)
            {
                throw new ArgumentOutOfRangeException("size", "An integer has 1, 2 or 4 bytes.");
            }

            if (factor == 0)
            {
                throw new ArgumentOutOfRangeException("factor", "The factor must not be 0.");
            }

            _size = size;
            _factor = factor;
            _valueOffset = valueOffset;
            _rawMin = signed ? -(1L << (8 * size - 1)) : 0;
            _rawMax = signed ? (1L << (8 * size - 1)) - 1 : (long)MaxUnsigned(size);
            _integral = factor == decimal.Truncate(factor) && valueOffset == decimal.Truncate(valueOffset);
            decimal low = _rawMin * factor + valueOffset;
            decimal high = _rawMax * factor + valueOffset;
            Minimum = minimum ?? Math.Min(low, high);
            Maximum = maximum ?? Math.Max(low, high);
        }

        /// <summary>The lowest value the user may write.</summary>
        public decimal Minimum { get; }

        /// <summary>The highest value the user may write.</summary>
        public decimal Maximum { get; }

        /// <summary>
        /// The values, separated by spaces. With a whole factor and offset they are whole numbers;
        /// otherwise they have <paramref name="mantissa"/> decimals.
        /// </summary>
        protected override string ToUser(ref ArraySegment<byte> data, int mantissa)
        {
            int count = CountOf(data);
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                ulong bits = ReadUnsigned(data, i * _size, _size);
                long raw = bits > (ulong)_rawMax ? (long)bits - (long)MaxUnsigned(_size) - 1 : (long)bits;
                decimal value = raw * _factor + _valueOffset;
                if (i > 0)
                {
                    text.Append(' ');
                }

                if (_integral)
                {
                    text.Append(value.ToString("0", CultureInfo.InvariantCulture));
                }
                else
                {
                    int decimals = Math.Max(mantissa, 0);
                    text.Append(decimal.Round(value, decimals, MidpointRounding.AwayFromZero)
                        .ToString("F" + decimals, CultureInfo.InvariantCulture));
                }
            }

            return text.ToString();
        }

        /// <summary>
        /// One value for each integer of the segment, rounded to the nearest raw step; all of them
        /// are checked before any is written.
        /// </summary>
        public override void UserToEcu(string value, ref ArraySegment<byte> data)
        {
            int count = CountOf(data);
            string[] parts = (value ?? string.Empty).Replace(',', '.')
                .Split(new[] { ' ', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != count)
            {
                throw new FormatException("'" + value + "' is not " + count + " value(s).");
            }

            long[] raws = new long[count];
            for (int i = 0; i < count; i++)
            {
                decimal number;
                if (!decimal.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                {
                    throw new FormatException("'" + parts[i] + "' is not a number.");
                }

                if (number < Minimum || number > Maximum)
                {
                    throw new ArgumentOutOfRangeException("value", string.Format(CultureInfo.InvariantCulture,
                        "{0} is outside {1} to {2}.", parts[i], Minimum, Maximum));
                }

                decimal raw = decimal.Round((number - _valueOffset) / _factor, 0, MidpointRounding.AwayFromZero);
                if (raw < _rawMin || raw > _rawMax)
                {
                    throw new ArgumentOutOfRangeException("value", string.Format(CultureInfo.InvariantCulture,
                        "{0} does not fit: raw {1} is outside {2} to {3}.", parts[i], raw, _rawMin, _rawMax));
                }

                raws[i] = (long)raw;
            }

            for (int i = 0; i < count; i++)
            {
                WriteUnsigned(data, i * _size, _size, unchecked((ulong)raws[i]));
            }
        }

        private int CountOf(ArraySegment<byte> data)
        {
            if (data.Count == 0 || data.Count % _size != 0)
            {
                throw new ArgumentException("A segment of " + data.Count + " bytes does not hold " + _size + "-byte integers.", "data");
            }

            return data.Count / _size;
        }
    }
}

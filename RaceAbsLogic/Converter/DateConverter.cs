using System;
using System.Globalization;
using RaceAbsModel.Utils;

namespace RaceAbsLogic.Converter
{
    /// <summary>
    /// A UTC date the unit holds as the ticks of its time (100 ns steps since 0001-01-01), a
    /// signed 8-byte integer. The user's side is the ticks as text, which is what the build
    /// information and <see cref="DateTimeUtils.ParseAndGiveDateTime"/> read; a date text in
    /// UTC is taken as well.
    /// </summary>
    public class DateConverter : AbsConverter
    {
        protected override string ToUser(ref ArraySegment<byte> data, int mantissa)
        {
            CheckLength(data, 8, 8);
            return ((long)ReadUnsigned(data, 0, 8)).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Takes ticks or a date text, as <see cref="DateTimeUtils.ParseAndGiveDateTime"/> does.</summary>
        public override void UserToEcu(string value, ref ArraySegment<byte> data)
        {
            CheckLength(data, 8, 8);
            DateTime date = DateTimeUtils.ParseAndGiveDateTime(value);
            WriteUnsigned(data, 0, 8, (ulong)date.Ticks);
        }
    }
}

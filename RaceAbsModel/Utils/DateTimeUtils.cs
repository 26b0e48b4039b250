using System;
using System.Globalization;

namespace RaceAbsModel.Utils
{
    public static class DateTimeUtils
    {
        /// <summary>
        /// Reads a date the unit holds in UTC, given either as ticks or as date text, and returns
        /// it as a UTC <see cref="DateTime"/>.
        /// </summary>
        /// <exception cref="FormatException">The text is neither ticks nor a date.</exception>
        public static DateTime ParseAndGiveDateTime(string value)
        {
            long ticks;
            if (long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out ticks))
            {
                return new DateTime(ticks, DateTimeKind.Utc);
            }

            DateTime date;
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out date)
                || DateTime.TryParse(value, CultureInfo.CurrentCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out date))
            {
                return date;
            }

            throw new FormatException("'" + value + "' is not a date.");
        }
    }
}

using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Converter;

namespace RaceAbsLogic.Response
{
    /// <summary>
    /// How one named segment of a <see cref="MemoryObj"/> is converted and shown: its converter,
    /// limits, unit and the user level that may change it.
    /// </summary>
    public class MemoryLookup
    {
        public MemoryLookup(IAbsConverter absConverter, string min, string max, string unit, UserLevel accessLevel)
        {
            AbsConverter = absConverter;
            Min = min;
            Max = max;
            Unit = unit;
            AccessLevel = accessLevel;
        }

        /// <summary>Converts the segment's bytes to the value the user sees and back.</summary>
        public IAbsConverter AbsConverter { get; }

        public string Min { get; }

        public string Max { get; }

        public string Unit { get; }

        /// <summary>The lowest user level that may change the value.</summary>
        public UserLevel AccessLevel { get; }
    }
}

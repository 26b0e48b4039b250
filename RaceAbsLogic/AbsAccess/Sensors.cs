using System.Collections.Generic;
using RaceAbsLogic.Response;

namespace RaceAbsLogic.AbsAccess
{
    /// <summary>
    /// The sensor reads of the testing definitions.
    /// </summary>
    public class Sensors
    {
        private readonly MemoryObj[] _sensors;

        public Sensors(IEnumerable<MemoryObj> sensors)
        {
            _sensors = new List<MemoryObj>(sensors).ToArray();
        }

        /// <summary>The sensor reads, one memory object each.</summary>
        public MemoryObj[] GetSensors()
        {
            return _sensors;
        }
    }
}

using System.Collections.Generic;
using RaceAbsLogic.Response;

namespace RaceAbsLogic.AbsAccess
{
    /// <summary>
    /// The requests of one parameter definition file, as memory objects.
    /// </summary>
    public class ReadParametersObjs
    {
        public ReadParametersObjs()
        {
            ReadParameters = new Dictionary<string, MemoryObj>();
            ReadAllParameters = new Dictionary<string, MemoryObj>();
            ReadSeperateParameters = new Dictionary<string, List<MemoryObj>>();
            ReadGroupSeperateParameters = new Dictionary<string, List<MemoryObj>>();
        }

        /// <summary>Request name to the request: one memory object with a segment per parameter.</summary>
        public Dictionary<string, MemoryObj> ReadParameters { get; }

        /// <summary>Parameter name to the parameter's own memory object, for every parameter of the file.</summary>
        public Dictionary<string, MemoryObj> ReadAllParameters { get; }

        /// <summary>
        /// Request name to its parameters, one memory object each; a request without parameters
        /// has its own memory object here.
        /// </summary>
        public Dictionary<string, List<MemoryObj>> ReadSeperateParameters { get; }

        /// <summary>Group name to its parameters, one memory object each.</summary>
        public Dictionary<string, List<MemoryObj>> ReadGroupSeperateParameters { get; }
    }
}

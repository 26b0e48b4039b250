using System.Collections.Generic;

namespace RaceAbsLogic.Fps
{
    /// <summary>
    /// A diagnostic error file of the UDS units: the fault texts by fault code, and the software
    /// the file is written for.
    /// </summary>
    public class TKWinXErrors
    {
        public TKWinXErrors(string bb, string version, Dictionary<short, TKWinXError> tkWinxErrorDict)
        {
            BB = bb;
            Version = version;
            TKWinxErrorDict = tkWinxErrorDict;
        }

        /// <summary>The software number the file is written for.</summary>
        public string BB { get; }

        /// <summary>The software version the file is written for.</summary>
        public string Version { get; }

        public Dictionary<short, TKWinXError> TKWinxErrorDict { get; }
    }
}

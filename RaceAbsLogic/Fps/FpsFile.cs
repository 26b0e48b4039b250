using System.Collections.Generic;

namespace RaceAbsLogic.Fps
{
    /// <summary>
    /// A KWP fault file (.fps): the fault texts by fault code and fault type, and the software the
    /// file is written for.
    /// </summary>
    public class FpsFile
    {
        private readonly Dictionary<int, FpsEntry> _entries = new Dictionary<int, FpsEntry>();

        public FpsFile(string softwareNumber, string softwareVersion)
        {
            SoftwareNumber = softwareNumber;
            SoftwareVersion = softwareVersion;
        }

        public string SoftwareNumber { get; }

        public string SoftwareVersion { get; }

        public void Add(byte code, byte type, FpsEntry entry)
        {
            _entries[(code << 8) | type] = entry;
        }

        /// <summary>The fault with this code and type; an entry with a null name when the file has none.</summary>
        public FpsEntry InnerFind(byte code, byte type)
        {
            FpsEntry entry;
            return _entries.TryGetValue((code << 8) | type, out entry) ? entry : default(FpsEntry);
        }
    }
}

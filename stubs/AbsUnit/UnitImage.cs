// Stand-in for the ABS control unit's memory: its data identifiers, its memory, its fault memory
// and the routines it knows. No unit exists here; see the README.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace AbsUnit
{
    /// <summary>
    /// The kinds of identifier the unit keeps data under.
    /// </summary>
    public enum IdentifierKind
    {
        /// <summary>UDS data identifier (2 bytes); image key <c>did</c>.</summary>
        Data,

        /// <summary>KWP2000 local identifier (1 byte); image key <c>lid</c>.</summary>
        Local,

        /// <summary>KWP2000 ECU identification option (1 byte); image key <c>ecu</c>.</summary>
        EcuIdentification
    }

    /// <summary>
    /// One entry of the unit's fault memory: the trouble code and its status byte.
    /// </summary>
    public class Fault
    {
        public Fault(uint code, byte status)
        {
            Code = code;
            Status = status;
        }

        /// <summary>The 3-byte trouble code; KWP reports its low two bytes.</summary>
        public uint Code { get; }

        public byte Status { get; }
    }

    /// <summary>
    /// The unit's memory image. Its initial content is the text resource UnitImage.txt, one entry a
    /// line: <c>did F190: 41 42</c>, <c>lid 80: 01</c>, <c>ecu 9B: 01 02</c> (identifier and its
    /// bytes), <c>mem 00001000: 01 02</c> (bytes from that address), <c>region 00000000: 00080000</c>
    /// (start and size of memory that reads 0xFF until written), <c>dtc 5A1234: 09</c> (a fault and
    /// its status), <c>rid 4001:</c> (a routine the unit knows). <c>#</c> starts a comment.
    /// </summary>
    public class UnitImage
    {
        private const int PageSize = 256;

        private readonly object _sync = new object();
        private readonly Dictionary<KeyValuePair<IdentifierKind, uint>, byte[]> _identifiers = new Dictionary<KeyValuePair<IdentifierKind, uint>, byte[]>();
        private readonly Dictionary<uint, byte[]> _pages = new Dictionary<uint, byte[]>();
        private readonly List<KeyValuePair<ulong, ulong>> _regions = new List<KeyValuePair<ulong, ulong>>();
        private readonly List<Fault> _faults = new List<Fault>();
        private readonly HashSet<uint> _routines = new HashSet<uint>();

        /// <summary>Reads the image that ships with the unit.</summary>
        public static UnitImage LoadDefault()
        {
            using (Stream stream = typeof(UnitImage).Assembly.GetManifestResourceStream("AbsUnit.UnitImage.txt"))
            using (var reader = new StreamReader(stream))
            {
                return Parse(reader.ReadToEnd());
            }
        }

        private static UnitImage Parse(string text)
        {
            var image = new UnitImage();
            foreach (string rawLine in text.Split('\n'))
            {
                string line = rawLine.Split('#')[0].Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                int colon = line.IndexOf(':');
                string[] head = line.Substring(0, colon).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                uint key = uint.Parse(head[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                string value = line.Substring(colon + 1).Trim();
                switch (head[0])
                {
                    case "did": image.WriteIdentifier(IdentifierKind.Data, key, Hex(value)); break;
                    case "lid": image.WriteIdentifier(IdentifierKind.Local, key, Hex(value)); break;
                    case "ecu": image.WriteIdentifier(IdentifierKind.EcuIdentification, key, Hex(value)); break;
                    case "mem": image.Write(key, Hex(value)); break;
                    case "region": image.AddRegion(key, uint.Parse(value, NumberStyles.HexNumber, CultureInfo.InvariantCulture)); break;
                    case "dtc": image.AddFault(key, Hex(value)[0]); break;
                    case "rid": image.AddRoutine(key); break;
                    default: throw new InvalidDataException("Unknown image entry: " + line);
                }
            }

            return image;
        }

        private static byte[] Hex(string text)
        {
            return text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(b => byte.Parse(b, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray();
        }

        /// <summary>The identifier's bytes, or null when the unit has no such identifier.</summary>
        public byte[] ReadIdentifier(IdentifierKind kind, uint identifier)
        {
            lock (_sync)
            {
                byte[] data;
                return _identifiers.TryGetValue(new KeyValuePair<IdentifierKind, uint>(kind, identifier), out data) ? (byte[])data.Clone() : null;
            }
        }

        /// <summary>Sets the identifier's bytes; an identifier not there yet is added.</summary>
        public void WriteIdentifier(IdentifierKind kind, uint identifier, byte[] data)
        {
            lock (_sync)
            {
                _identifiers[new KeyValuePair<IdentifierKind, uint>(kind, identifier)] = (byte[])data.Clone();
            }
        }

        /// <summary>Adds memory that reads 0xFF until it is written.</summary>
        public void AddRegion(uint address, uint size)
        {
            lock (_sync)
            {
                _regions.Add(new KeyValuePair<ulong, ulong>(address, (ulong)address + size));
                _regions.Sort((a, b) => a.Key.CompareTo(b.Key));
                for (int i = _regions.Count - 1; i > 0; i--)
                {
                    if (_regions[i].Key <= _regions[i - 1].Value)
                    {
                        _regions[i - 1] = new KeyValuePair<ulong, ulong>(_regions[i - 1].Key, Math.Max(_regions[i - 1].Value, _regions[i].Value));
                        _regions.RemoveAt(i);
                    }
                }
            }
        }

        /// <summary>True when the unit has memory at every byte of the range.</summary>
        public bool Contains(uint address, uint length)
        {
            lock (_sync)
            {
                ulong end = (ulong)address + length;
                return _regions.Any(r => r.Key <= address && end <= r.Value);
            }
        }

        /// <summary>Reads memory; bytes never written read 0xFF, as erased flash does.</summary>
        public byte[] Read(uint address, int length)
        {
            lock (_sync)
            {
                var data = new byte[length];
                for (int i = 0; i < length; i++)
                {
                    uint at = (uint)(address + i);
                    byte[] page;
                    data[i] = _pages.TryGetValue(at / PageSize, out page) ? page[at % PageSize] : (byte)0xFF;
                }

                return data;
            }
        }

        /// <summary>Writes memory; memory not there yet is added.</summary>
        public void Write(uint address, byte[] data)
        {
            lock (_sync)
            {
                if (!Contains(address, (uint)data.Length))
                {
                    AddRegion(address, (uint)data.Length);
                }

                for (int i = 0; i < data.Length; i++)
                {
                    uint at = (uint)(address + i);
                    byte[] page;
                    if (!_pages.TryGetValue(at / PageSize, out page))
                    {
                        page = Enumerable.Repeat((byte)0xFF, PageSize).ToArray();
                        _pages.Add(at / PageSize, page);
                    }

                    page[at % PageSize] = data[i];
                }
            }
        }

        /// <summary>Stores a fault, or sets the status of the fault with that code.</summary>
        public void AddFault(uint code, byte status)
        {
            lock (_sync)
            {
                _faults.RemoveAll(f => f.Code == code);
                _faults.Add(new Fault(code, status));
            }
        }

        /// <summary>The faults stored now.</summary>
        public IList<Fault> Faults
        {
            get
            {
                lock (_sync)
                {
                    return _faults.ToList();
                }
            }
        }

        /// <summary>Removes the faults the predicate selects; returns how many went.</summary>
        public int ClearFaults(Func<Fault, bool> selected)
        {
            lock (_sync)
            {
                return _faults.RemoveAll(f => selected(f));
            }
        }

        /// <summary>Makes a routine of the generic table known to the unit.</summary>
        public void AddRoutine(uint routineId)
        {
            lock (_sync)
            {
                _routines.Add(routineId);
            }
        }

        /// <summary>True when the unit knows the routine of the generic table.</summary>
        public bool HasRoutine(uint routineId)
        {
            lock (_sync)
            {
                return _routines.Contains(routineId);
            }
        }
    }
}

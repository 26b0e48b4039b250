using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using RaceAbsLogic.Converter;
using RaceAbsLogic.Response;

namespace RaceAbsLogic.AbsAccess
{
    /// <summary>
    /// Reads a parameter definition file: the requests of a page, window or wizard, each one a
    /// block of the unit's memory or a value it holds under an identifier, and the parameters in
    /// each block.
    /// <para>The file, with one element of each kind:</para>
    /// <code><![CDATA[
    /// <Definitions>
    ///   <Request Key="ReadParameter0" Address="0x110" Length="64">
    ///     <Parameter Name="meaBuildName" Converter="Text" Length="32" DisplayName="Build name" />
    ///     <Parameter Name="meaBuildCanActive" Min="0" Max="1" AccessLevel="Author" />
    ///   </Request>
    ///   <Protocol Name="CAN TCP">
    ///     <Request Key="ReadParameter" Request="22 01 00" WriteRequest="2E 01 00" Group="Brake">
    ///       <Parameter Name="SlipLimit" Converter="UInt16" Factor="0.1" Unit="%" Mantissa="1" Max="50" />
    ///       <Parameter Name="AbsMode" Converter="Enum" Display="Measurement_DropDown">
    ///         <Item Value="0">Off</Item>
    ///         <Item Value="1">Race</Item>
    ///       </Parameter>
    ///       <Parameter Name="Slip_X" Converter="Int16" Points="8" Display="Measurement_Kennlinea" />
    ///     </Request>
    ///     <Request Key="SoftReset" Request="11 01" />
    ///   </Protocol>
    ///   <Protocol Name="KWP">
    ///     <Request Key="ReadParameter" Request="21 80" WriteRequest="3B 80" Group="Brake">...</Request>
    ///   </Protocol>
    /// </Definitions>
    /// ]]></code>
    /// <para><b>Sections.</b> The root is Definitions. A Request directly in it is read for every
    /// protocol. A Protocol element's requests are read only when one of the names in its Name
    /// (separated by spaces) is the protocol name the caller passes, the connected protocol
    /// (RaceAbs_Protocol: "CAN" for the ABS unit, "KWP" for ABS M4, "TCP" for EBS); such a request
    /// replaces the common request of the same Key. A Key occurs once in each section.</para>
    /// <para><b>Request</b> attributes:
    /// Key (required): the name callers look the request up by, such as "ReadParameter",
    /// "ReadSensor", "SoftReset".
    /// Request: the bytes in hexadecimal of the request that reads the block or value: service id
    /// and its parameters, such as "22 F1 90", "21 80", "2F 40 01 03", "31 01 40 01", "11 01".
    /// WriteRequest: the bytes that the block's data follows when it is written, such as
    /// "2E F1 90" or "3B 80".
    /// Address: the block's address in the unit, "0x110" or "272"; a block without Request or
    /// WriteRequest is read or written by this address and Length. By default it is the first
    /// byte of Request, its service id, so that the answer to a routine control request
    /// ("31 ...") has the address 49, which the wizard takes as a routine result. Request or
    /// Address must be given.
    /// Length: the block's bytes; by default the end of its last parameter.
    /// Type: the kind of the request, such as "ReadSecuredParameter"; by default the Key.
    /// Group: the group of the block and, by default, of its parameters.</para>
    /// <para><b>Parameter</b> attributes (a Request holds any number of them):
    /// Name (required, once in a request): the segment's and the parameter's name.
    /// Offset: its first byte in the block; by default right after the previous parameter.
    /// Converter: the data type (see below); UInt8 by default.
    /// Length: its bytes; by default the converter's size times Points, and 1 for Hex, Enum and
    /// Flags; Text needs it.
    /// Factor, ValueOffset: the integers' scale, value = raw * Factor + ValueOffset; 1 and 0 by
    /// default.
    /// Min, Max: the limits of the value the user writes, invariant ("12.5"), hexadecimal digits
    /// for Hex; by default the limits of the converter (for Hex shown as at most 7FFFFFFF, what
    /// the value control compares). The converter refuses a value outside.
    /// Unit; DisplayName (by default Name); ToolTip; Mantissa: the decimals shown (0);
    /// Visible: "true" or "false" (true); Showwarning (false) and WarningMessage: a change asks
    /// the user first; DataType: how the value control checks input, "Double" (the default of
    /// the integers) or "Hex" (the default of Hex); Group: by default the request's;
    /// AccessLevel: the lowest user level that may write the value, None, Base, Author, Oem,
    /// Engineer or Developer (Base); Value: a value the parameter has before anything is read,
    /// such as an unlock code or a routine's option, written into the block's data.
    /// Display: the control, Measurement_Value by default; Measurement_DropDown (needs Items),
    /// Measurement_Kennlinea (a curve, needs Points: the number of integers), Calibrable_Sensor,
    /// Calibrable_Sensor_Gauge, Measurement_Display_Gauge; other names get the page's plain
    /// control. Curves come in pairs named "..._X" and "..._Y".
    /// Item children: <c>&lt;Item Value="3"&gt;Low&lt;/Item&gt;</c>, the drop-down's entries
    /// ("3=Low"), the texts of Enum and the bits of Flags; Value is a whole number ("0x" for
    /// hexadecimal).</para>
    /// <para><b>Converters</b> (the user's text is invariant): UInt8, UInt16, UInt32, Int8, Int16,
    /// Int32: big-endian integers, scaled by Factor and ValueOffset, whole numbers unless the
    /// scale has decimals, then with the caller's decimals; a curve is values separated by spaces.
    /// Hex: an unsigned number of 1 to 8 bytes in hexadecimal ("A50"). Text: ASCII padded with
    /// zeros. Enum: an unsigned number shown as its Item's text; a drop-down whose callers
    /// compare the number (such as "OffPostion") keeps an integer converter instead, and the
    /// drop-down shows the Item's text for it. Flags: check-list bits, two
    /// hexadecimal digits a byte ("2A"); only the Items' bits may be set. Date: 8 bytes, the
    /// ticks of a UTC time, shown as the ticks; a date text is taken too.</para>
    /// <para><b>What the caller gets.</b> ReadParameters[Key]: the block, a memory object of Length
    /// bytes with Request, WriteRequest, Address, Type, Group, the file's name as FileName, the
    /// Key as ParameterName, and a segment and a SubLookup entry (converter, Min, Max, Unit,
    /// AccessLevel) for each parameter. ReadSeperateParameters[Key]: one memory object for each
    /// parameter, with the block's Request, WriteRequest, Address, Type and a copy of its data,
    /// only its own segment (at its offset in the block) and SubLookup entry, and the parameter's
    /// attributes; a request without parameters has its block there. ReadGroupSeperateParameters:
    /// the parameters' objects of each group. ReadAllParameters: each parameter's object by its
    /// name. A malformed file is refused with an <see cref="InvalidDataException"/> that names
    /// the file, the line and what is wrong.</para>
    /// </summary>
    internal static class DefinitionReader
    {
        private static readonly string[] RequestAttributes = { "Key", "Request", "WriteRequest", "Address", "Length", "Type", "Group" };

        private static readonly string[] ParameterAttributes =
        {
            "Name", "Offset", "Length", "Converter", "Factor", "ValueOffset", "Min", "Max", "Unit", "DisplayName", "ToolTip",
            "Mantissa", "Visible", "Showwarning", "WarningMessage", "DataType", "Group", "AccessLevel", "Value", "Display", "Points"
        };

        private static readonly Dictionary<string, int> IntegerSizes = new Dictionary<string, int>
        {
            { "UInt8", 1 }, { "UInt16", 2 }, { "UInt32", 4 }, { "Int8", 1 }, { "Int16", 2 }, { "Int32", 4 }
        };

        /// <summary>The requests of the file at <paramref name="xmlPath"/> for the protocol <paramref name="protocolName"/>.</summary>
        /// <exception cref="InvalidDataException">The file is not a definition file as described above.</exception>
        internal static ReadParametersObjs Read(string xmlPath, string protocolName)
        {
            string fileName = Path.GetFileName(xmlPath);
            XElement root = Load(xmlPath).Root;
            if (root.Name != "Definitions")
            {
                throw Error(fileName, root, "the root element must be Definitions, not " + root.Name + ".");
            }

            Dictionary<string, XElement> requests = new Dictionary<string, XElement>();
            HashSet<string> common = new HashSet<string>();
            foreach (XElement element in root.Elements())
            {
                if (element.Name == "Request")
                {
                    AddRequest(fileName, element, common, requests);
                }
                else if (element.Name == "Protocol")
                {
                    string names = Required(fileName, element, "Name");
                    HashSet<string> section = new HashSet<string>();
                    foreach (XElement request in element.Elements())
                    {
                        if (request.Name != "Request")
                        {
                            throw Error(fileName, request, "a Protocol holds Request elements, not " + request.Name + ".");
                        }

                        if (names.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Contains(protocolName ?? string.Empty, StringComparer.OrdinalIgnoreCase))
                        {
                            AddRequest(fileName, request, section, requests);
                        }
                    }
                }
                else
                {
                    throw Error(fileName, element, "Definitions holds Request and Protocol elements, not " + element.Name + ".");
                }
            }

            ReadParametersObjs objs = new ReadParametersObjs();
            foreach (KeyValuePair<string, XElement> request in requests)
            {
                ReadRequest(fileName, request.Key, request.Value, objs);
            }

            return objs;
        }

        /// <summary>An XML data file of the program, with the line of each element for <see cref="Error"/>.</summary>
        /// <exception cref="InvalidDataException">The file is not well-formed XML.</exception>
        internal static XDocument Load(string path)
        {
            try
            {
                return XDocument.Load(path, LoadOptions.SetLineInfo);
            }
            catch (XmlException e)
            {
                throw new InvalidDataException(Path.GetFileName(path) + " is not well-formed XML: " + e.Message, e);
            }
        }

        private static void AddRequest(string fileName, XElement element, HashSet<string> section, Dictionary<string, XElement> requests)
        {
            string key = Required(fileName, element, "Key");
            if (!section.Add(key))
            {
                throw Error(fileName, element, "the request key " + key + " occurs twice.");
            }

            requests[key] = element;
        }

        /// <summary>Makes the block of one request and its parameters' objects.</summary>
        private static void ReadRequest(string fileName, string key, XElement element, ReadParametersObjs objs)
        {
            CheckAttributes(fileName, element, RequestAttributes);
            byte[] request = Bytes(fileName, element, "Request");
            byte[] writeRequest = Bytes(fileName, element, "WriteRequest");
            if (request == null && element.Attribute("Address") == null)
            {
                throw Error(fileName, element, "the request " + key + " needs a Request or an Address.");
            }

            string type = (string)element.Attribute("Type") ?? key;
            string group = (string)element.Attribute("Group");
            List<ParameterDefinition> parameters = new List<ParameterDefinition>();
            int end = 0;
            foreach (XElement parameter in element.Elements())
            {
                if (parameter.Name != "Parameter")
                {
                    throw Error(fileName, parameter, "a Request holds Parameter elements, not " + parameter.Name + ".");
                }

                ParameterDefinition definition = ReadParameter(fileName, parameter, end, group);
                if (parameters.Exists(p => p.Obj.ParameterName == definition.Obj.ParameterName))
                {
                    throw Error(fileName, parameter, "the parameter " + definition.Obj.ParameterName + " occurs twice in " + key + ".");
                }

                parameters.Add(definition);
                end = definition.Offset + definition.Length;
            }

            int length = Int(fileName, element, "Length") ?? parameters.Select(p => p.Offset + p.Length).DefaultIfEmpty(0).Max();
            uint address = element.Attribute("Address") != null ? (uint)Whole(fileName, element, "Address", uint.MaxValue).Value : request[0];
            MemoryObj block = new MemoryObj(address, (uint)length)
            {
                Request = request,
                WriteRequest = writeRequest,
                FileName = fileName,
                Type = type,
                Group = group,
                ParameterName = key,
                DisplayName = key,
                Display_Type = new DisplayType(string.Empty, new ObservableCollection<object>())
            };
            foreach (ParameterDefinition parameter in parameters)
            {
                string name = parameter.Obj.ParameterName;
                if (parameter.Offset + parameter.Length > length)
                {
                    throw Error(fileName, parameter.Element, name + " ends after the " + length + " bytes of " + key + ".");
                }

                block.AddDataSegment(name, parameter.Offset, parameter.Length);
                block.SubLookup[name] = parameter.Lookup;
                if (parameter.Obj.ValueStr != null)
                {
                    ArraySegment<byte> segment = block.DataSegments[name];
                    try
                    {
                        parameter.Lookup.AbsConverter.UserToEcu(parameter.Obj.ValueStr, ref segment);
                    }
                    catch (Exception e) when (e is ArgumentException || e is FormatException)
                    {
                        throw Error(fileName, parameter.Element, "the Value of " + name + " is refused: " + e.Message);
                    }
                }
            }

            List<MemoryObj> separate = new List<MemoryObj>();
            foreach (ParameterDefinition parameter in parameters)
            {
                MemoryObj obj = parameter.Obj;
                obj.MemoryAddress = address;
                obj.Data = (byte[])block.Data.Clone();
                obj.Request = request;
                obj.WriteRequest = writeRequest;
                obj.FileName = fileName;
                obj.Type = type;
                obj.AddDataSegment(obj.ParameterName, parameter.Offset, parameter.Length);
                obj.SubLookup[obj.ParameterName] = parameter.Lookup;
                separate.Add(obj);
                objs.ReadAllParameters[obj.ParameterName] = obj;
                if (obj.Group != null)
                {
                    if (!objs.ReadGroupSeperateParameters.ContainsKey(obj.Group))
                    {
                        objs.ReadGroupSeperateParameters[obj.Group] = new List<MemoryObj>();
                    }

                    objs.ReadGroupSeperateParameters[obj.Group].Add(obj);
                }
            }

            if (separate.Count == 0)
            {
                separate.Add(block);
            }

            objs.ReadParameters[key] = block;
            objs.ReadSeperateParameters[key] = separate;
        }

        /// <summary>One parameter: its place in the block, its lookup and its own object's attributes.</summary>
        private static ParameterDefinition ReadParameter(string fileName, XElement element, int defaultOffset, string requestGroup)
        {
            CheckAttributes(fileName, element, ParameterAttributes);
            string name = Required(fileName, element, "Name");
            string converterName = (string)element.Attribute("Converter") ?? "UInt8";
            int? points = Int(fileName, element, "Points");
            string display = (string)element.Attribute("Display") ?? "Measurement_Value";
            List<KeyValuePair<ulong, string>> items = new List<KeyValuePair<ulong, string>>();
            ObservableCollection<object> displayArgs = new ObservableCollection<object>();
            foreach (XElement item in element.Elements())
            {
                if (item.Name != "Item" || item.Value.Length == 0)
                {
                    throw Error(fileName, item, "a Parameter holds Item elements, each with a text.");
                }

                Required(fileName, item, "Value");
                ulong value = (ulong)Whole(fileName, item, "Value", long.MaxValue).Value;
                items.Add(new KeyValuePair<ulong, string>(value, item.Value));
                displayArgs.Add(value.ToString(CultureInfo.InvariantCulture) + "=" + item.Value);
            }

            if (display == "Measurement_Kennlinea")
            {
                if (points == null)
                {
                    throw Error(fileName, element, "the curve " + name + " needs Points.");
                }

                displayArgs = new ObservableCollection<object> { points.Value };
            }

            if (display == "Measurement_DropDown" && items.Count == 0)
            {
                throw Error(fileName, element, "the drop-down " + name + " needs Item elements.");
            }

            string min = (string)element.Attribute("Min");
            string max = (string)element.Attribute("Max");
            string dataType = (string)element.Attribute("DataType");
            int? length = Int(fileName, element, "Length");
            IAbsConverter converter;
            int size;
            if (IntegerSizes.TryGetValue(converterName, out size))
            {
                NumberConverter number = new NumberConverter(size, !converterName.StartsWith("U", StringComparison.Ordinal),
                    Fraction(fileName, element, "Factor") ?? 1, Fraction(fileName, element, "ValueOffset") ?? 0,
                    Fraction(fileName, element, "Min"), Fraction(fileName, element, "Max"));
                length = length ?? size * (points ?? 1);
                if (points != null && length != size * points)
                {
                    throw Error(fileName, element, name + " has " + length + " bytes, which are not " + points + " " + converterName + ".");
                }

                converter = number;
                min = min ?? number.Minimum.ToString(CultureInfo.InvariantCulture);
                max = max ?? number.Maximum.ToString(CultureInfo.InvariantCulture);
                dataType = dataType ?? "Double";
            }
            else
            {
                if (points != null || element.Attribute("Factor") != null || element.Attribute("ValueOffset") != null)
                {
                    throw Error(fileName, element, "Points, Factor and ValueOffset belong to integers, not to " + converterName + ".");
                }

                switch (converterName)
                {
                    case "Hex":
                        length = length ?? 1;
                        converter = new HexConverter(Hex(fileName, element, "Min"), Hex(fileName, element, "Max"));
                        min = min ?? "0";
                        max = max ?? (length < 4 ? new string('F', 2 * length.Value) : "7FFFFFFF");
                        dataType = dataType ?? "Hex";
                        break;
                    case "Text":
                        if (length == null)
                        {
                            throw Error(fileName, element, "the text " + name + " needs a Length.");
                        }

                        converter = new TextConverter();
                        break;
                    case "Enum":
                    case "Flags":
                        if (items.Count == 0)
                        {
                            throw Error(fileName, element, name + " needs Item elements for " + converterName + ".");
                        }

                        length = length ?? 1;
                        converter = converterName == "Enum" ? (IAbsConverter)new EnumConverter(items) : new FlagsConverter(items);
                        break;
                    case "Date":
                        length = length ?? 8;
                        converter = new DateConverter();
                        break;
                    default:
                        throw Error(fileName, element, "the converter " + converterName
                            + " is none of UInt8, UInt16, UInt32, Int8, Int16, Int32, Hex, Text, Enum, Flags, Date.");
                }
            }

            try
            {
                ArraySegment<byte> probe = new ArraySegment<byte>(new byte[length.Value]);
                converter.EcuToUser(ref probe);
            }
            catch (ArgumentException e)
            {
                throw Error(fileName, element, name + ": " + e.Message);
            }

            UserLevel accessLevel = UserLevel.Base;
            string level = (string)element.Attribute("AccessLevel");
            if (level != null && (!Enum.TryParse(level, false, out accessLevel) || !Enum.IsDefined(typeof(UserLevel), accessLevel)))
            {
                throw Error(fileName, element, "the AccessLevel " + level + " is none of " + string.Join(", ", Enum.GetNames(typeof(UserLevel))) + ".");
            }

            string unit = (string)element.Attribute("Unit");
            string displayName = (string)element.Attribute("DisplayName") ?? name;
            return new ParameterDefinition
            {
                Element = element,
                Offset = Int(fileName, element, "Offset") ?? defaultOffset,
                Length = length.Value,
                Lookup = new MemoryLookup(converter, min, max, unit, accessLevel),
                Obj = new MemoryObj
                {
                    ParameterName = name,
                    Group = (string)element.Attribute("Group") ?? requestGroup,
                    DisplayName = displayName,
                    ToolTip = (string)element.Attribute("ToolTip"),
                    Unit = unit,
                    DataType = dataType,
                    Min = min,
                    Max = max,
                    Mantissa = Int(fileName, element, "Mantissa") ?? 0,
                    Visible = Flag(fileName, element, "Visible", true),
                    Showwarning = Flag(fileName, element, "Showwarning", false),
                    WarningMessage = (string)element.Attribute("WarningMessage"),
                    Display_Type = new DisplayType(display, displayArgs),
                    ValueStr = (string)element.Attribute("Value")
                }
            };
        }

        #region Attribute values

        private static string Required(string fileName, XElement element, string attribute)
        {
            string value = (string)element.Attribute(attribute);
            if (string.IsNullOrEmpty(value))
            {
                throw Error(fileName, element, element.Name + " needs a " + attribute + ".");
            }

            return value;
        }

        private static void CheckAttributes(string fileName, XElement element, string[] known)
        {
            foreach (XAttribute attribute in element.Attributes())
            {
                if (Array.IndexOf(known, attribute.Name.LocalName) < 0)
                {
                    throw Error(fileName, element, element.Name + " has no attribute " + attribute.Name + "; it has " + string.Join(", ", known) + ".");
                }
            }
        }

        /// <summary>
        /// A whole number from 0 to <paramref name="max"/>, decimal or hexadecimal with "0x"; null
        /// when the attribute is absent.
        /// </summary>
        private static long? Whole(string fileName, XElement element, string attribute, long max = int.MaxValue)
        {
            string text = (string)element.Attribute(attribute);
            if (text == null)
            {
                return null;
            }

            long value;
            bool hex = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
            if (!long.TryParse(hex ? text.Substring(2) : text, hex ? NumberStyles.AllowHexSpecifier : NumberStyles.None,
                    CultureInfo.InvariantCulture, out value) || value < 0 || value > max)
            {
                throw Error(fileName, element, "the " + attribute + " " + text + " is not a whole number from 0 to " + max + ".");
            }

            return value;
        }

        private static int? Int(string fileName, XElement element, string attribute)
        {
            return (int?)Whole(fileName, element, attribute);
        }

        private static decimal? Fraction(string fileName, XElement element, string attribute)
        {
            string text = (string)element.Attribute(attribute);
            decimal value;
            if (text == null)
            {
                return null;
            }

            if (!decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                throw Error(fileName, element, "the " + attribute + " " + text + " is not a number such as -12.5.");
            }

            return value;
        }

        private static ulong? Hex(string fileName, XElement element, string attribute)
        {
            string text = (string)element.Attribute(attribute);
            ulong value;
            if (text == null)
            {
                return null;
            }

            if (!ulong.TryParse(text, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out value))
            {
                throw Error(fileName, element, "the " + attribute + " " + text + " is not hexadecimal digits.");
            }

            return value;
        }

        private static bool Flag(string fileName, XElement element, string attribute, bool missing)
        {
            string text = (string)element.Attribute(attribute);
            bool value;
            if (text == null)
            {
                return missing;
            }

            if (!bool.TryParse(text, out value))
            {
                throw Error(fileName, element, "the " + attribute + " " + text + " is neither true nor false.");
            }

            return value;
        }

        /// <summary>Bytes in hexadecimal, such as "22 F1 90"; null when the attribute is absent.</summary>
        private static byte[] Bytes(string fileName, XElement element, string attribute)
        {
            string text = (string)element.Attribute(attribute);
            if (text == null)
            {
                return null;
            }

            string digits = text.Replace(" ", string.Empty);
            byte[] bytes = new byte[digits.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(digits.Substring(2 * i, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
                {
                    bytes = null;
                    break;
                }
            }

            if (bytes == null || bytes.Length == 0 || digits.Length % 2 != 0)
            {
                throw Error(fileName, element, "the " + attribute + " " + text + " is not bytes in hexadecimal such as \"22 F1 90\".");
            }

            return bytes;
        }

        /// <summary>The refusal of a data file at the line of <paramref name="element"/>.</summary>
        internal static InvalidDataException Error(string fileName, XElement element, string message)
        {
            return new InvalidDataException(fileName + ", line " + ((IXmlLineInfo)element).LineNumber + ": " + message);
        }

        #endregion

        private class ParameterDefinition
        {
            public XElement Element;
            public int Offset;
            public int Length;
            public MemoryLookup Lookup;
            public MemoryObj Obj;
        }
    }
}

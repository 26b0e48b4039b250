using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using System.Xml.XPath;
using RaceAbsLogic.CNT;
using RaceAbsLogic.Fps;
using RaceAbsLogic.ImportFiles;
using RaceAbsLogic.Response;
using RaceAbsLogic.VersionHandler;
using RaceAbsModel.Utils;

namespace RaceAbsLogic.AbsAccess
{
    /// <summary>
    /// The program's files: the parameter definitions, the layouts, the fault texts, and the
    /// parameter files the user imports and exports.
    /// </summary>
    public partial class AbsAccessManager
    {
        private readonly object _filesLock = new object();
        private readonly Dictionary<string, ReadParametersObjs> _definitions = new Dictionary<string, ReadParametersObjs>();
        private readonly Dictionary<string, string> _definitionFolders = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _nameMap = new Dictionary<string, string>();
        private readonly Dictionary<string, MemoryObj> _wholeMemObjects = new Dictionary<string, MemoryObj>();
        private readonly List<Parameter> _metaData = new List<Parameter>();
        private List<VersionMap> _layoutDisplayList;
        private string _diagFilePath;

        /// <summary>The entry of a PED file that holds its EEPROM blocks.</summary>
        private const string PedBlocksEntry = "Blocks.txt";

        #region Parameter definitions

        /// <summary>Drops the definitions read for the facade before: a new facade reads its own.</summary>
        private void ForgetDefinitions()
        {
            lock (_filesLock)
            {
                _definitions.Clear();
                _definitionFolders.Clear();
                _nameMap.Clear();
            }
        }

        /// <summary>
        /// Reads a parameter definition file into memory objects, for the protocol named
        /// <paramref name="protocolName"/>, and keeps it for <see cref="GetParameterUserLevel"/>
        /// and <see cref="GetNameMap"/>. A file with a "ReadSensor" group gives <see cref="Sensors"/>.
        /// The file's format is described at <see cref="DefinitionReader"/>.
        /// </summary>
        /// <exception cref="InvalidDataException">The file is not a definition file.</exception>
        public ReadParametersObjs ReadParameterXmls(string xmlPath, string protocolName)
        {
            ReadParametersObjs objs = DefinitionReader.Read(xmlPath, protocolName);
            string fileName = Path.GetFileName(xmlPath);
            lock (_filesLock)
            {
                _definitions[fileName] = objs;
                _definitionFolders[fileName] = Path.GetDirectoryName(Path.GetFullPath(xmlPath));
                _nameMap[Path.GetFileNameWithoutExtension(fileName)] = fileName;
            }

            List<MemoryObj> sensors;
            if (objs.ReadGroupSeperateParameters.TryGetValue("ReadSensor", out sensors))
            {
                Sensors = new Sensors(sensors);
            }

            return objs;
        }

        /// <summary>
        /// The lowest user level that may change a parameter, as its definition gives it; None
        /// when the definitions read so far do not have the parameter.
        /// </summary>
        public UserLevel GetParameterUserLevel(string fileName, string type, string parameterName)
        {
            ReadParametersObjs objs;
            lock (_filesLock)
            {
                if (!_definitions.TryGetValue(fileName, out objs))
                {
                    return UserLevel.None;
                }
            }

            List<MemoryObj> candidates = new List<MemoryObj>(objs.ReadParameters.Values);
            foreach (List<MemoryObj> parameters in objs.ReadSeperateParameters.Values)
            {
                candidates.AddRange(parameters);
            }

            foreach (MemoryObj obj in candidates)
            {
                MemoryLookup lookup;
                if (obj.Type == type && obj.SubLookup.TryGetValue(parameterName, out lookup))
                {
                    return lookup.AccessLevel;
                }
            }

            return UserLevel.None;
        }

        /// <summary>Page name (a definition file's name without extension) to the definition file's name.</summary>
        public IDictionary<string, string> GetNameMap
        {
            get
            {
                lock (_filesLock)
                {
                    return new Dictionary<string, string>(_nameMap);
                }
            }
        }

        /// <summary>An embedded resource of the logic, such as a flash driver; null when it has none of that name.</summary>
        public Stream GetResourceStream(string resourceName)
        {
            return typeof(AbsAccessManager).Assembly.GetManifestResourceStream(resourceName);
        }

        #endregion

        #region Layouts

        /// <summary>The layouts and the software versions they serve, read once from the definitions.</summary>
        public List<VersionMap> GetLayoutCustomDisplyList()
        {
            if (_layoutDisplayList == null)
            {
                _layoutDisplayList = ReadVersionMaps();
            }

            return _layoutDisplayList;
        }

        /// <summary>The layouts of the version map file (VersionMap.xml) in the data folder.</summary>
        private List<VersionMap> ReadVersionMaps()
        {
            return ReadVersionMapFile(Path.Combine(_facade.ApplicationCommonPath(), "VersionMap.xml"));
        }

        /// <summary>
        /// The layouts of a version map file; none when there is no file. Each layout N has its
        /// parameter files in the folder "_N" beside the file:
        /// <code><![CDATA[
        /// <VersionMaps>
        ///   <VersionMap Layout_Id="1" Version_Number_End="02.03.99" />
        ///   <VersionMap Layout_Id="2" Version_Number_End="*" />
        /// </VersionMaps>
        /// ]]></code>
        /// Version_Number_End is the last software version of the unit the layout serves; "*"
        /// marks the layout of the newest versions, which is the one used offline.
        /// </summary>
        /// <exception cref="InvalidDataException">The file is not a version map.</exception>
        internal static List<VersionMap> ReadVersionMapFile(string path)
        {
            List<VersionMap> maps = new List<VersionMap>();
            if (!File.Exists(path))
            {
                _log.Warn("No version map " + path + ": no layouts");
                return maps;
            }

            foreach (XElement map in ReadDataFile(path, "VersionMaps", "VersionMap"))
            {
                int layoutId;
                string end = (string)map.Attribute("Version_Number_End");
                if (!int.TryParse((string)map.Attribute("Layout_Id"), NumberStyles.None, CultureInfo.InvariantCulture, out layoutId) || string.IsNullOrEmpty(end))
                {
                    throw DefinitionReader.Error(Path.GetFileName(path), map, "a VersionMap needs a whole number Layout_Id and a Version_Number_End.");
                }

                maps.Add(new VersionMap(layoutId, end));
            }

            return maps;
        }

        /// <summary>
        /// The elements named <paramref name="itemName"/> in the root <paramref name="rootName"/>
        /// of a data file, which has no other elements there.
        /// </summary>
        internal static IEnumerable<XElement> ReadDataFile(string path, string rootName, string itemName)
        {
            XDocument document = DefinitionReader.Load(path);
            if (document.Root.Name != rootName || document.Root.Elements().Any(e => e.Name != itemName))
            {
                throw new InvalidDataException(Path.GetFileName(path) + ": the root element must be " + rootName + " with " + itemName + " elements.");
            }

            return document.Root.Elements();
        }

        #endregion

        #region Parameter files

        /// <summary>The folder of the parameter files (.dcm and exports).</summary>
        public string GetAbsFilePath { get; private set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        /// <summary>The folder of the XML exports of single pages.</summary>
        public string GetAbsXMLPath { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

        /// <summary>The header of the file imported last.</summary>
        public ImportHeader GetImportHeader { get; private set; } = new ImportHeader();

        /// <summary>
        /// Loads a parameter file: imports it into the unit (without <paramref name="allParameters"/>
        /// only the values the user level may change; with <paramref name="withHeader"/> its header
        /// goes to <see cref="GetImportHeader"/>), or checks it into <see cref="IntegrityHeader"/>:
        /// <see cref="ImportMode.DeliveryCheck"/> compares its values with the unit's,
        /// <see cref="ImportMode.ParameterCheck"/> its application values with their limits.
        /// Returns "True", "False" for a file that is not a parameter file of this program or is of
        /// a newer one, or the error's text, which refuses a file of another protocol. The end of an
        /// import is reported through <see cref="ImportListener"/> and the facade's ImportCompleted.
        /// </summary>
        public string Load(string fileName, bool allParameters = true, bool withHeader = true, ImportMode mode = ImportMode.Import)
        {
            return LoadParameterFile(fileName, ParameterFile.ReadXml, allParameters, withHeader, mode);
        }

        /// <summary>
        /// Exports the parameters the pages' definitions read from the unit to a parameter file:
        /// "True" or the error's text. Without <paramref name="allParameters"/> only those the user
        /// level may change; with <paramref name="withHeader"/> the exporting user, the licence,
        /// the date, the build name, the bar code and <paramref name="comment"/> too.
        /// </summary>
        public string Export(string fileName, bool allParameters, bool withHeader, string comment)
        {
            return ExportParameterFile(allParameters, withHeader, comment, file => file.WriteXml(fileName));
        }

        /// <summary>Exports the parameters as <see cref="Export"/> does, to an Excel file: "True" or the error's text.</summary>
        public string ExportXl(string fileName, bool allParameters, bool withHeader, string comment)
        {
            return ExportParameterFile(allParameters, withHeader, comment, file => file.WriteXls(fileName));
        }

        /// <summary>Imports the parameters of an Excel file into the unit: "True", "False" or the error's text.</summary>
        public string ImportXl(string fileName)
        {
            return LoadParameterFile(fileName, ParameterFile.ReadXls, true, true, ImportMode.Import);
        }

        /// <summary>
        /// The parameters of an XML export of the page <paramref name="oldName"/>, now named
        /// <paramref name="newName"/>; null when the file does not fit the page or the product.
        /// </summary>
        public DeserializedObj DeserializeXml(XPathDocument doc, string oldName, string newName)
        {
            XPathNavigator root = doc.CreateNavigator().SelectSingleNode("/RaceAbs");
            if (root == null)
            {
                return null;
            }

            XPathNavigator page = null;
            string protocol = null;
            string user = null;
            DateTime date = new DateTime(0, DateTimeKind.Utc);
            XPathNodeIterator children = root.SelectChildren(XPathNodeType.Element);
            while (children.MoveNext())
            {
                XPathNavigator child = children.Current;
                if (child.LocalName == "Protocol")
                {
                    protocol = child.GetAttribute("caption", string.Empty);
                }
                else if (child.LocalName == "ExportedBy")
                {
                    user = child.Value;
                }
                else if (child.LocalName == "ExportedDate")
                {
                    date = DateTimeUtils.ParseAndGiveDateTime(child.Value);
                }
                else if (child.LocalName == newName || (page == null && child.LocalName == oldName))
                {
                    page = child.Clone();
                }
            }

            if (page == null)
            {
                return null;
            }

            List<Parameter> parameters = new List<Parameter>();
            XPathNodeIterator values = page.SelectChildren(XPathNodeType.Element);
            while (values.MoveNext())
            {
                parameters.Add(new Parameter
                {
                    Name = values.Current.LocalName,
                    Value = values.Current.GetAttribute("value", string.Empty),
                    Text = values.Current.GetAttribute("caption", string.Empty),
                    Namespace = newName
                });
            }

            return new DeserializedObj(protocol, newName, parameters, date, user);
        }

        /// <summary>Keeps the whole block a page writes, for the export.</summary>
        public void UpdateWholeMemObject(string nameSpace, MemoryObj wholeObj)
        {
            lock (_filesLock)
            {
                _wholeMemObjects[nameSpace] = wholeObj;
            }
        }

        /// <summary>Collects a page's parameters for the metadata of an export.</summary>
        public void DumpMetaData(List<Parameter> parameters)
        {
            lock (_filesLock)
            {
                _metaData.AddRange(parameters);
            }
        }

        #endregion

        #region Fault texts

        /// <summary>The diagnostic error file of the UDS units that ships in the data folder.</summary>
        private const string DefaultUdsFaultFile = "UdsFps.xml";

        /// <summary>The fault text file linked last; before one, the data folder.</summary>
        public string GetDiagFilePath
        {
            get { return _diagFilePath ?? _facade.ApplicationCommonPath() + Path.DirectorySeparatorChar; }
        }

        /// <summary>Links a KWP fault file (.fps).</summary>
        /// <exception cref="InvalidDataException">A line is not a fault entry.</exception>
        public void readFpsFile(string fileName)
        {
            Fps = ReadFpsFile(fileName);
            _diagFilePath = fileName;
        }

        /// <summary>Links a diagnostic error file of the UDS units (.xml).</summary>
        /// <exception cref="InvalidDataException">The file is not a diagnostic error file or a fault code is not a hex number.</exception>
        public void ReadTkWinxErrors(string fileName)
        {
            GetUdsTkWinxErrors = ReadTkWinxErrorFile(fileName);
            _diagFilePath = fileName;
        }

        /// <summary>
        /// Links the fault texts that ship in the data folder, for a fault page whose user has not
        /// linked any: <see cref="DefaultUdsFaultFile"/>, then the product's "&lt;product&gt;.fps",
        /// where they exist.
        /// </summary>
        private void LinkDefaultFaultFiles()
        {
            string common = _facade.ApplicationCommonPath();
            KeyValuePair<string, Action<string>>[] links =
            {
                new KeyValuePair<string, Action<string>>(Path.Combine(common, DefaultUdsFaultFile), ReadTkWinxErrors),
                new KeyValuePair<string, Action<string>>(Path.Combine(common, _product + ".fps"), readFpsFile)
            };
            foreach (KeyValuePair<string, Action<string>> link in links)
            {
                try
                {
                    if (File.Exists(link.Key))
                    {
                        link.Value(link.Key);
                    }
                }
                catch (Exception ex)
                {
                    _log.Error("The fault texts of " + link.Key + " cannot be read: " + ex.Message, ex);
                }
            }
        }

        /// <summary>
        /// Reads a KWP fault file: "SoftwareNumber=..." and "SoftwareVersion=..." lines, then one
        /// fault a line: code and type as hex bytes, name and text, such as
        /// "31 00 WheelSpeedFL Wheel speed sensor front left: no signal". Empty lines and lines
        /// that start with "#" are skipped.
        /// </summary>
        private static FpsFile ReadFpsFile(string fileName)
        {
            string softwareNumber = null;
            string softwareVersion = null;
            List<Tuple<byte, byte, FpsEntry>> entries = new List<Tuple<byte, byte, FpsEntry>>();
            string[] lines = File.ReadAllLines(fileName);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                byte code, type;
                string[] parts = line.Split(new[] { ' ', '\t' }, 4, StringSplitOptions.RemoveEmptyEntries);
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                else if (line.StartsWith("SoftwareNumber=", StringComparison.OrdinalIgnoreCase))
                {
                    softwareNumber = line.Substring(line.IndexOf('=') + 1).Trim();
                }
                else if (line.StartsWith("SoftwareVersion=", StringComparison.OrdinalIgnoreCase))
                {
                    softwareVersion = line.Substring(line.IndexOf('=') + 1).Trim();
                }
                else if (parts.Length >= 3 && byte.TryParse(parts[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code)
                    && byte.TryParse(parts[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out type))
                {
                    entries.Add(Tuple.Create(code, type, new FpsEntry(parts[2], parts.Length > 3 ? parts[3].Trim() : string.Empty)));
                }
                else
                {
                    throw new InvalidDataException(fileName + ", line " + (i + 1) + ": \"" + line + "\" is not a fault entry.");
                }
            }

            FpsFile fps = new FpsFile(softwareNumber, softwareVersion);
            entries.ForEach(entry => fps.Add(entry.Item1, entry.Item2, entry.Item3));
            return fps;
        }

        /// <summary>
        /// Reads a diagnostic error file: a root "TKWinXErrors" with the software number "BB" and
        /// version "Version" (two digits a part, such as "010200"), and an "Error" element a fault
        /// with the attributes Code (the fault path, 4 hex digits), Name, ShortDescription,
        /// RootCause, DetailedDescription, DetectionSituation, Node and IsRecoverable.
        /// </summary>
        private static TKWinXErrors ReadTkWinxErrorFile(string fileName)
        {
            XElement root = XDocument.Load(fileName).Root;
            if (root.Name != "TKWinXErrors")
            {
                throw new InvalidDataException(fileName + " is not a diagnostic error file.");
            }

            Dictionary<short, TKWinXError> errors = new Dictionary<short, TKWinXError>();
            foreach (XElement error in root.Elements("Error"))
            {
                ushort code;
                if (!ushort.TryParse((string)error.Attribute("Code"), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out code))
                {
                    throw new InvalidDataException(fileName + ": the fault code \"" + (string)error.Attribute("Code") + "\" is not a hex number.");
                }

                errors[(short)code] = new TKWinXError
                {
                    Name = (string)error.Attribute("Name"),
                    ShortDescription = (string)error.Attribute("ShortDescription"),
                    RootCause = (string)error.Attribute("RootCause"),
                    DetailedDescription = (string)error.Attribute("DetailedDescription"),
                    DetectionSituation = (string)error.Attribute("DetectionSituation"),
                    Node = (string)error.Attribute("Node"),
                    IsRecoverable = (string)error.Attribute("IsRecoverable")
                };
            }

            return new TKWinXErrors((string)root.Attribute("BB"), (string)root.Attribute("Version"), errors);
        }

        #endregion

        #region PED and OEM files

        /// <summary>The PED file open in the PED page; null when none is.</summary>
        public string LoadedPedFile { get; private set; }

        /// <summary>The EEPROM blocks of a PED file (.zip) and the definitions that describe them.</summary>
        public Tuple<DataBlocks, ReadParametersObjs> LoadPEDFile(string fileName)
        {
            Tuple<DataBlocks, ReadParametersObjs> loaded = ReadPedFile(fileName);
            LoadedPedFile = fileName;
            return loaded;
        }

        /// <summary>
        /// Reads a PED file: a zip archive with the entry "Blocks.txt", one EEPROM block a line as
        /// "ADDRESS: bytes" in hex (such as "00010000: 01 02 03"; "#" starts a comment), and a
        /// parameter definition file (.xml) of the blocks, read as the pages read theirs.
        /// </summary>
        /// <exception cref="InvalidDataException">An entry is missing or a line is not a block.</exception>
        private Tuple<DataBlocks, ReadParametersObjs> ReadPedFile(string fileName)
        {
            DataBlocks blocks = new DataBlocks();
            ReadParametersObjs definitions = null;
            using (ZipArchive archive = new ZipArchive(File.OpenRead(fileName), ZipArchiveMode.Read))
            {
                ZipArchiveEntry blockEntry = archive.GetEntry(PedBlocksEntry);
                ZipArchiveEntry definitionEntry = archive.Entries.FirstOrDefault(entry => entry.Name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase));
                if (blockEntry == null || definitionEntry == null)
                {
                    throw new InvalidDataException(fileName + " lacks " + (blockEntry == null ? PedBlocksEntry : "the definition file (.xml)") + ".");
                }

                using (StreamReader reader = new StreamReader(blockEntry.Open()))
                {
                    string line;
                    while ((line = reader.ReadLine()) != null)
                    {
                        line = line.Split('#')[0].Trim();
                        if (line.Length > 0)
                        {
                            blocks.Add(ParseBlock(line, fileName));
                        }
                    }
                }

                string definitionFolder = Path.Combine(Path.GetTempPath(), "RaceAbsPed");
                Directory.CreateDirectory(definitionFolder);
                string definitionFile = Path.Combine(definitionFolder, definitionEntry.Name);
                definitionEntry.ExtractToFile(definitionFile, true);
                definitions = ReadParameterXmls(definitionFile, GetConnectedProtocol.ToString());
            }

            return Tuple.Create(blocks, definitions);
        }

        private static DataBlock ParseBlock(string line, string fileName)
        {
            string[] parts = line.Split(':');
            uint address;
            if (parts.Length != 2 || !uint.TryParse(parts[0].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out address))
            {
                throw new InvalidDataException(fileName + ": \"" + line + "\" is not a block.");
            }

            string[] texts = parts[1].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            byte[] data = new byte[texts.Length];
            for (int i = 0; i < texts.Length; i++)
            {
                if (!byte.TryParse(texts[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out data[i]))
                {
                    throw new InvalidDataException(fileName + ": \"" + line + "\" is not a block.");
                }
            }

            return new DataBlock(address, data);
        }

        /// <summary>The PED page closed.</summary>
        public void NotifyEEPROMClosing()
        {
            LoadedPedFile = null;
        }

        /// <summary>The names of the OEM files in the data folder's "OEM" folder.</summary>
        public List<string> GetOEMFileNames
        {
            get
            {
                List<string> names = new List<string>();
                string oemPath = Path.Combine(_facade.ApplicationCommonPath(), "OEM");
                if (Directory.Exists(oemPath))
                {
                    foreach (string file in Directory.GetFiles(oemPath, "*.xml"))
                    {
                        names.Add(Path.GetFileName(file));
                    }
                }

                return names;
            }
        }

        /// <summary>True when an OEM file of that name is in the data folder already.</summary>
        public static bool IsOEMLoaded(string fileName)
        {
            return Instance().GetOEMFileNames.Contains(Path.GetFileName(fileName));
        }

        /// <summary>
        /// Takes an OEM file into the data folder's "OEM" folder and makes it the definition of the
        /// vehicle application functions of the unit's VAF version (VAF\_&lt;version&gt;\VAF.xml);
        /// PropertyChanged "VAF_Version" has the VAF page built from it.
        /// </summary>
        public void CreateVAF(string fileName)
        {
            string common = _facade.ApplicationCommonPath();
            string oemFolder = Path.Combine(common, "OEM");
            string vafFolder = Path.Combine(common, "VAF", "_" + VAF_Version);
            Directory.CreateDirectory(oemFolder);
            Directory.CreateDirectory(vafFolder);
            File.Copy(fileName, Path.Combine(oemFolder, Path.GetFileName(fileName)), true);
            File.Copy(fileName, Path.Combine(vafFolder, "VAF.xml"), true);
            _log.Status("OEM file " + Path.GetFileName(fileName) + " makes the functions of VAF version " + VAF_Version);
            RaisePropertyChanged(nameof(VAF_Version));
        }

#if NETFRAMEWORK
        /// <summary>The file dialogs of the access manager.</summary>
        public DialogService DialogService { get; } = new DialogService();
#endif

        #endregion
    }
}

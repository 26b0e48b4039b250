using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using RaceAbsLogic.CNT;
using RaceAbsLogic.Fps;
using RaceAbsLogic.ImportFiles;
using RaceAbsLogic.Response;
using RaceAbsLogic.VersionHandler;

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
        private readonly Dictionary<string, string> _nameMap = new Dictionary<string, string>();
        private readonly Dictionary<string, MemoryObj> _wholeMemObjects = new Dictionary<string, MemoryObj>();
        private readonly List<Parameter> _metaData = new List<Parameter>();
        private List<VersionMap> _layoutDisplayList;
        private string _diagFilePath;

        #region Parameter definitions

        /// <summary>
        /// Reads a parameter definition file into memory objects, for the protocol named
        /// <paramref name="protocolName"/>, and keeps it for <see cref="GetParameterUserLevel"/>
        /// and <see cref="GetNameMap"/>. A file with a "ReadSensor" group gives <see cref="Sensors"/>.
        /// The file's format is described at <see cref="DefinitionReader"/>.
        /// </summary>
        /// <exception cref="InvalidDataException">The file is not a definition file.</exception>
        public ReadParametersObjs ReadParameterXmls(string xmlPath, string protocolName)
        {
            ReadParametersObjs objs = ReadDefinitionFile(xmlPath, protocolName);
            string fileName = Path.GetFileName(xmlPath);
            lock (_filesLock)
            {
                _definitions[fileName] = objs;
                _nameMap[Path.GetFileNameWithoutExtension(fileName)] = fileName;
            }

            List<MemoryObj> sensors;
            if (objs.ReadGroupSeperateParameters.TryGetValue("ReadSensor", out sensors))
            {
                Sensors = new Sensors(sensors);
            }

            return objs;
        }

        /// <summary>The requests, parameters and groups of one definition file; its format: <see cref="DefinitionReader"/>.</summary>
        private static ReadParametersObjs ReadDefinitionFile(string xmlPath, string protocolName)
        {
            return DefinitionReader.Read(xmlPath, protocolName);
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
                    throw new InvalidDataException(Path.GetFileName(path) + ", line " + ((IXmlLineInfo)map).LineNumber
                        + ": a VersionMap needs a whole number Layout_Id and a Version_Number_End.");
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
            XDocument document;
            try
            {
                document = XDocument.Load(path, LoadOptions.SetLineInfo);
            }
            catch (XmlException e)
            {
                throw new InvalidDataException(Path.GetFileName(path) + " is not well-formed XML: " + e.Message, e);
            }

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
        /// Loads a parameter file: imports it into the unit, or, with
        /// <see cref="ImportMode.DeliveryCheck"/> or <see cref="ImportMode.ParameterCheck"/>,
        /// checks it against the unit into <see cref="IntegrityHeader"/>. Returns "True", "False"
        /// for a file that is not valid, or the error's text; the end of the import is reported
        /// through <see cref="ImportListener"/>.
        /// </summary>
        public string Load(string fileName, bool allParameters = true, bool withHeader = true, ImportMode mode = ImportMode.Import)
        {
            throw new NotImplementedException("pending: files");
        }

        /// <summary>Exports the pages' parameters to a parameter file: "True" or the error's text.</summary>
        public string Export(string fileName, bool allParameters, bool withHeader, string comment)
        {
            throw new NotImplementedException("pending: files");
        }

        /// <summary>Exports the pages' parameters to an Excel file: "True" or the error's text.</summary>
        public string ExportXl(string fileName, bool allParameters, bool withHeader, string comment)
        {
            throw new NotImplementedException("pending: files");
        }

        /// <summary>Imports the parameters of an Excel file into the unit: "True", "False" or the error's text.</summary>
        public string ImportXl(string fileName)
        {
            throw new NotImplementedException("pending: files");
        }

        /// <summary>
        /// The parameters of an XML export of the page <paramref name="oldName"/>, now named
        /// <paramref name="newName"/>; null when the file does not fit the page or the product.
        /// </summary>
        public DeserializedObj DeserializeXml(XPathDocument doc, string oldName, string newName)
        {
            throw new NotImplementedException("pending: files");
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

        /// <summary>The fault text file linked last; before one, the data folder.</summary>
        public string GetDiagFilePath
        {
            get { return _diagFilePath ?? _facade.ApplicationCommonPath() + Path.DirectorySeparatorChar; }
        }

        /// <summary>Links a KWP fault file (.fps).</summary>
        public void readFpsFile(string fileName)
        {
            Fps = ReadFpsFile(fileName);
            _diagFilePath = fileName;
        }

        /// <summary>Links a diagnostic error file of the UDS units (.xml).</summary>
        public void ReadTkWinxErrors(string fileName)
        {
            GetUdsTkWinxErrors = ReadTkWinxErrorFile(fileName);
            _diagFilePath = fileName;
        }

        private static FpsFile ReadFpsFile(string fileName)
        {
            throw new NotImplementedException("pending: files");
        }

        private static TKWinXErrors ReadTkWinxErrorFile(string fileName)
        {
            throw new NotImplementedException("pending: files");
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

        private static Tuple<DataBlocks, ReadParametersObjs> ReadPedFile(string fileName)
        {
            throw new NotImplementedException("pending: files");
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

        /// <summary>Takes an OEM file into the data folder and makes its vehicle application functions.</summary>
        public void CreateVAF(string fileName)
        {
            throw new NotImplementedException("pending: files");
        }

#if NETFRAMEWORK
        /// <summary>The file dialogs of the access manager.</summary>
        public DialogService DialogService { get; } = new DialogService();
#endif

        #endregion
    }
}

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using RaceAbsLogic.ImportFiles;
using RaceAbsLogic.Interfaces;
using RaceAbsLogic.Response;

namespace RaceAbsLogic.AbsAccess
{
    /// <summary>
    /// The parameter files: the export of the parameters that the pages' definitions read from the
    /// unit, their import into the unit, and the delivery and parameter checks of a file.
    /// </summary>
    public partial class AbsAccessManager
    {
        /// <summary>How the types of the definitions' requests that read parameters begin.</summary>
        private const string ParameterRequestType = "ReadParameter";

        /// <summary>How long a read or write of a block may take, in milliseconds.</summary>
        private const int CompletionTimeoutMs = 30000;

        /// <summary>
        /// A request of a page's definition file that reads parameters: the block it reads and the
        /// parameters in it.
        /// </summary>
        private sealed class ParameterRequest
        {
            /// <summary>The definition file's name without extension, as the pages name themselves.</summary>
            public string Page;

            public MemoryObj Block;

            public List<MemoryObj> Parameters;
        }

        #region Load and export

        /// <summary>
        /// Reads the file with <paramref name="read"/> and imports or checks it. A file that is not
        /// a parameter file of this program gives "False"; one of another protocol is refused.
        /// </summary>
        private string LoadParameterFile(string fileName, Func<string, ParameterFile> read, bool allParameters, bool withHeader,
            ImportMode mode)
        {
            if (!File.Exists(fileName))
            {
                return "The file " + fileName + " does not exist";
            }

            ParameterFile file;
            try
            {
                file = read(fileName);
            }
            catch (Exception ex)
            {
                _log.Error("Not a valid parameter file: " + ex.Message, ex);
                return "False";
            }

            if (file.Protocol != GetConnectedProtocol.ToString())
            {
                return "The file was exported from a " + file.Protocol + " unit and cannot be loaded into a "
                    + GetConnectedProtocol + " unit";
            }

            try
            {
                switch (mode)
                {
                    case ImportMode.DeliveryCheck:
                        DeliveryCheck(file);
                        break;
                    case ImportMode.ParameterCheck:
                        ParameterCheck(file);
                        break;
                    default:
                        Import(file, allParameters, withHeader);
                        break;
                }

                return "True";
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message, ex);
                return ex.Message;
            }
        }

        /// <summary>
        /// Collects the parameters and their values, the unit's as the definitions read them, then,
        /// for pages no definition read, those the pages dump; and writes them with <paramref name="write"/>.
        /// </summary>
        private string ExportParameterFile(bool allParameters, bool withHeader, string comment, Action<ParameterFile> write)
        {
            try
            {
                ParameterFile file = new ParameterFile { Protocol = GetConnectedProtocol.ToString() };
                lock (_filesLock)
                {
                    _metaData.Clear();
                }

                NotifyDumpMetaData();
                HashSet<string> readPages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                CancellationTokenSource src = new CancellationTokenSource();
                foreach (ParameterRequest request in ParameterRequests())
                {
                    MemoryObj block = ReadBlock(request.Block, src);
                    readPages.Add(request.Page);
                    foreach (MemoryObj parameter in request.Parameters)
                    {
                        string value = ValueOf(block, parameter.ParameterName, parameter.Mantissa);
                        if (value != null && (allParameters || AccessLevelOf(block, parameter) <= GetUserLevel))
                        {
                            file.Parameters.Add(new Parameter { Namespace = request.Page, Name = parameter.ParameterName, Text = parameter.DisplayName, Value = value });
                        }
                    }
                }

                if (allParameters)
                {
                    lock (_filesLock)
                    {
                        file.Parameters.AddRange(_metaData.FindAll(dumped => !readPages.Contains(dumped.Namespace)));
                    }
                }

                if (withHeader)
                {
                    string owner;
                    file.Version = typeof(AbsAccessManager).Assembly.GetName().Version.ToString();
                    file.CustomerName = Environment.UserName;
                    file.License = LicenseProperties.TryGetValue("Name", out owner) ? owner : GetUserLevel.ToString();
                    file.Date = DateTime.UtcNow;
                    file.BuildName = BuildName;
                    file.BarCode = file.Parameters.Find(parameter => parameter.Name == "BarCode")?.Value;
                    file.Comment = comment;
                }

                write(file);
                _log.Status("Exported " + file.Parameters.Count + " parameters");
                return "True";
            }
            catch (Exception ex)
            {
                _log.Error(ex.Message, ex);
                return ex.Message;
            }
        }

        #endregion

        #region Import and checks

        /// <summary>
        /// Writes the file's values into the unit, a block at a time, with the user's name and the
        /// file's date and user as trace information. Values out of their limits or refused by their
        /// converter, above the user level (without <paramref name="allParameters"/>) or not in the
        /// definitions are left out
        /// and listed in <see cref="GetImportHeader"/>. Offline the pages get the values; then
        /// <see cref="IFacade.ImportCompleted"/> and <see cref="ImportListener.GlobalImportCompleted"/>
        /// are raised.
        /// </summary>
        private void Import(ParameterFile file, bool allParameters, bool withHeader)
        {
            ImportHeader header = withHeader
                ? new ImportHeader { License = file.License, CustomerName = file.CustomerName, Date = file.Date, Version = file.Version, Comment = file.Comment }
                : new ImportHeader();
            List<Parameter> unknown = new List<Parameter>();
            List<string> skipped = new List<string>();
            List<MemoryObj> written = new List<MemoryObj>();
            Dictionary<string, List<MemoryObj>> writtenByFile = new Dictionary<string, List<MemoryObj>>();
            GlobalImportResult result = GlobalImportResult.Sucess;
            string error = null;
            CancellationTokenSource src = new CancellationTokenSource();
            try
            {
                foreach (KeyValuePair<ParameterRequest, List<KeyValuePair<MemoryObj, Parameter>>> request in Resolve(file.Parameters, unknown))
                {
                    List<MemoryObj> objs = new List<MemoryObj>();
                    foreach (KeyValuePair<MemoryObj, Parameter> value in request.Value)
                    {
                        string refusal = Refusal(value.Key, value.Value.Value);
                        if (refusal != null)
                        {
                            skipped.Add(Describe(value.Value) + ": " + refusal);
                        }
                        else if (!allParameters && AccessLevelOf(request.Key.Block, value.Key) > GetUserLevel)
                        {
                            skipped.Add(Describe(value.Value) + ": above the user level");
                        }
                        else
                        {
                            value.Key.ValueStr = value.Value.Value;
                            objs.Add(value.Key);
                        }
                    }

                    if (objs.Count == 0)
                    {
                        continue;
                    }

                    MemoryObj whole = ReadBlock(request.Key.Block, src);
                    AwaitCompletion(true, objs[0], () => WriteParameter(objs.ToArray(), whole, DateTime.UtcNow, file.Date,
                        Environment.UserName, file.CustomerName, src, _facade.WriteSessionType, true));
                    written.AddRange(objs);
                    List<MemoryObj> ofFile;
                    if (!writtenByFile.TryGetValue(objs[0].FileName, out ofFile))
                    {
                        writtenByFile[objs[0].FileName] = ofFile = new List<MemoryObj>();
                    }

                    ofFile.AddRange(objs);
                }

                if (written.Count == 0)
                {
                    result = GlobalImportResult.Rejected;
                }
            }
            catch (Exception ex)
            {
                _log.Error("Import interrupted: " + ex.Message, ex);
                result = GlobalImportResult.Error;
                error = ex.Message;
            }

            unknown.ForEach(value => skipped.Add(Describe(value) + ": not in the definitions"));
            header.ImportResult = skipped.Count == 0 ? string.Empty : "Not imported:\n" + string.Join("\n", skipped);
            GetImportHeader = header;
            _log.Status("Import of " + written.Count + " parameters: " + result);
            if (DeviceState == CommunicationState.Offline && writtenByFile.Count > 0)
            {
                NotifyOfflineUpdaters(writtenByFile);
            }

            _facade.RaiseImportCompleted(new AbsCompletedEventArgs<MemoryObj>(written.ToArray(),
                error == null ? null : new IOException(error), false, null));
            ImportListener.Instance(this).RaiseGlobalImportCompleted(result, error);
        }

        /// <summary>
        /// Compares the file's values with the unit's. Every value must be in the definitions and
        /// equal the unit's; the report of each value goes to <see cref="IntegrityHeader.DeliveryCheckString"/>.
        /// </summary>
        private void DeliveryCheck(ParameterFile file)
        {
            IntegrityHeader header = StartCheck(file, DeviceState == CommunicationState.Online
                ? "Checked against the connected unit"
                : "Checked against the offline device");
            List<Parameter> unknown = new List<Parameter>();
            StringBuilder report = new StringBuilder();
            report.AppendLine("Delivery check of bar code " + file.BarCode + ", file of " + file.Date.ToString("u", CultureInfo.InvariantCulture)
                + " by " + file.CustomerName + ", checked " + DateTime.UtcNow.ToString("u", CultureInfo.InvariantCulture));
            int same = 0;
            CancellationTokenSource src = new CancellationTokenSource();
            foreach (KeyValuePair<ParameterRequest, List<KeyValuePair<MemoryObj, Parameter>>> request in Resolve(file.Parameters, unknown))
            {
                MemoryObj block = ReadBlock(request.Key.Block, src);
                foreach (KeyValuePair<MemoryObj, Parameter> value in request.Value)
                {
                    string unitValue = ValueOf(block, value.Key.ParameterName, value.Key.Mantissa);
                    bool equal = SameValue(value.Value.Value, unitValue, value.Key.Mantissa);
                    same += equal ? 1 : 0;
                    report.AppendLine(Describe(value.Value) + ": file " + value.Value.Value + ", unit " + unitValue + (equal ? ", equal" : ", DIFFERENT"));
                }
            }

            unknown.ForEach(value => report.AppendLine(Describe(value) + ": file " + value.Value + ", not in the unit's definitions"));
            int total = file.Parameters.Count;
            header.DeliverCheckResult = total > 0 && same == total ? DeliveryCheckResult.Check_Success : DeliveryCheckResult.Check_Failed;
            header.Verification = total == 0
                ? "The file holds no delivery parameters"
                : same == total
                    ? "All " + total + " delivery parameters are in the unit"
                    : (total - same) + " of " + total + " delivery parameters differ from the unit";
            header.DeliveryCheckString = report.ToString();
        }

        /// <summary>
        /// Checks the values of the file's application pages (the position switch parameters)
        /// against their definitions' limits and converters.
        /// </summary>
        private void ParameterCheck(ParameterFile file)
        {
            IntegrityHeader header = StartCheck(file, "Checked against the parameter definitions");
            List<Parameter> application = file.Parameters.FindAll(value => value.Namespace.Contains("Application"));
            List<Parameter> unknown = new List<Parameter>();
            List<string> failed = new List<string>();
            foreach (List<KeyValuePair<MemoryObj, Parameter>> values in Resolve(application, unknown).Values)
            {
                values.ForEach(value =>
                {
                    string refusal = Refusal(value.Key, value.Value.Value);
                    if (refusal != null)
                    {
                        failed.Add(Describe(value.Value) + " = " + value.Value.Value + ": " + refusal);
                    }
                });
            }

            unknown.ForEach(value => failed.Add(Describe(value) + " is not in the definitions"));
            header.ParameterCheckResult = application.Count > 0 && failed.Count == 0 ? DeliveryCheckResult.Check_Success : DeliveryCheckResult.Check_Failed;
            header.Verification = application.Count == 0
                ? "The file holds no application parameters"
                : failed.Count == 0
                    ? "All " + application.Count + " application parameters are within their limits"
                    : failed.Count + " of " + application.Count + " application parameters fail:\n" + string.Join("\n", failed);
        }

        /// <summary>The shared check result, emptied and given the file's header.</summary>
        private static IntegrityHeader StartCheck(ParameterFile file, string connectionState)
        {
            IntegrityHeader header = IntegrityHeader.GetInstance();
            header.License = file.License;
            header.CustomerName = file.CustomerName;
            header.Date = file.Date;
            header.Comment = file.Comment;
            header.BarCode = file.BarCode;
            header.ConnectionState = connectionState;
            header.Verification = null;
            header.DeliverCheckResult = DeliveryCheckResult.None;
            header.ParameterCheckResult = DeliveryCheckResult.None;
            header.DeliveryCheckString = null;
            return header;
        }

        /// <summary>
        /// True when <paramref name="value"/> fits its definition: a text or key of a drop-down's
        /// items ("3=Low"), a hex number or a number within Min and Max (a limit rounded to the
        /// parameter's decimals counts too); a parameter without limits takes any value.
        /// </summary>
        internal static bool IsWithinLimits(MemoryObj definition, string value)
        {
            string text = value.Trim().Replace(",", ".");
            double number;
            IEnumerable<object> items = definition.Display_Type?.DisplayTypeName == "Measurement_DropDown"
                ? definition.Display_Type.DisplayArgs as IEnumerable<object>
                : null;
            if (items != null)
            {
                int count = 0;
                foreach (object item in items)
                {
                    if (Array.IndexOf(Convert.ToString(item, CultureInfo.InvariantCulture).Split('='), value.Trim()) >= 0)
                    {
                        return true;
                    }

                    count++;
                }

                int key;
                return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out key)
                    && key >= (TryNumber(definition.Min, out number) ? number : 0)
                    && key <= (TryNumber(definition.Max, out number) ? number : count - 1);
            }

            if (string.Equals(definition.DataType, "Hex", StringComparison.OrdinalIgnoreCase))
            {
                long hex, limit;
                return !text.StartsWith("-")
                    && long.TryParse(text.Replace("-", string.Empty), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hex)
                    && (!TryHex(definition.Min, out limit) || hex >= limit)
                    && (!TryHex(definition.Max, out limit) || hex <= limit);
            }

            double min, max;
            bool hasMin = TryNumber(definition.Min, out min);
            bool hasMax = TryNumber(definition.Max, out max);
            int decimals = Math.Max(0, Math.Min(15, definition.Mantissa));
            return (!hasMin && !hasMax)
                || (TryNumber(text, out number)
                    && (!hasMin || number >= Math.Min(min, Math.Round(min, decimals)))
                    && (!hasMax || number <= Math.Max(max, Math.Round(max, decimals))));
        }

        /// <summary>
        /// Why a value cannot be written: it is out of its definition's limits, or its converter
        /// refuses it; null when it can.
        /// </summary>
        private static string Refusal(MemoryObj definition, string value)
        {
            if (!IsWithinLimits(definition, value))
            {
                return "out of its limits";
            }

            ArraySegment<byte> segment;
            MemoryLookup lookup;
            if (!definition.DataSegments.TryGetValue(definition.ParameterName, out segment)
                || !definition.SubLookup.TryGetValue(definition.ParameterName, out lookup) || lookup.AbsConverter == null)
            {
                return null;
            }

            ArraySegment<byte> scratch = new ArraySegment<byte>(new byte[segment.Count]);
            try
            {
                lookup.AbsConverter.UserToEcu(value, ref scratch);
                return null;
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is OverflowException)
            {
                return ex.Message;
            }
        }

        /// <summary>True when the file's value and the unit's are the same text or the same number at the parameter's decimals.</summary>
        internal static bool SameValue(string fileValue, string unitValue, int mantissa)
        {
            double fileNumber, unitNumber;
            int decimals = Math.Max(0, Math.Min(15, mantissa));
            return unitValue != null
                && (fileValue.Trim() == unitValue.Trim()
                    || (TryNumber(fileValue.Replace(",", "."), out fileNumber) && TryNumber(unitValue.Replace(",", "."), out unitNumber)
                        && Math.Round(fileNumber, decimals) == Math.Round(unitNumber, decimals)));
        }

        private static bool TryNumber(string text, out double number)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number);
        }

        private static bool TryHex(string text, out long number)
        {
            return long.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out number);
        }

        private static string Describe(Parameter value)
        {
            return value.Namespace + "." + value.Name;
        }

        #endregion

        #region Definitions and the unit

        /// <summary>
        /// The requests that read parameters the unit can be given back, by their request or by
        /// address, of the definition files the pages read from the current layout folder and the
        /// data folder itself (not from other layouts' folders); not those that start routines.
        /// </summary>
        private List<ParameterRequest> ParameterRequests()
        {
            List<ParameterRequest> requests = new List<ParameterRequest>();
            if (_facade == null)
            {
                return requests;
            }

            string layoutFolder = string.IsNullOrEmpty(_facade.ApplicationPath) ? null : Path.GetFullPath(_facade.ApplicationPath);
            string dataFolder = Path.GetFullPath(_facade.ApplicationCommonPath());
            lock (_filesLock)
            {
                foreach (KeyValuePair<string, ReadParametersObjs> definition in _definitions)
                {
                    string folder = _definitionFolders[definition.Key];
                    if (!string.Equals(folder, layoutFolder, StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(folder, dataFolder, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    foreach (KeyValuePair<string, MemoryObj> request in definition.Value.ReadParameters)
                    {
                        List<MemoryObj> parameters;
                        if (request.Value.Type != null && request.Value.Type.StartsWith(ParameterRequestType, StringComparison.Ordinal)
                            && (request.Value.WriteRequest != null || request.Value.Request == null)
                            && definition.Value.ReadSeperateParameters.TryGetValue(request.Key, out parameters))
                        {
                            requests.Add(new ParameterRequest { Page = Path.GetFileNameWithoutExtension(definition.Key), Block = request.Value, Parameters = parameters });
                        }
                    }
                }
            }

            return requests;
        }

        /// <summary>
        /// The values grouped by the request that holds them, each with its parameter's definition;
        /// values whose page and name no definition holds go to <paramref name="unknown"/>.
        /// </summary>
        private Dictionary<ParameterRequest, List<KeyValuePair<MemoryObj, Parameter>>> Resolve(List<Parameter> values, List<Parameter> unknown)
        {
            Dictionary<string, KeyValuePair<ParameterRequest, MemoryObj>> byName =
                new Dictionary<string, KeyValuePair<ParameterRequest, MemoryObj>>(StringComparer.OrdinalIgnoreCase);
            foreach (ParameterRequest request in ParameterRequests())
            {
                request.Parameters.ForEach(parameter => byName[request.Page + "." + parameter.ParameterName] =
                    new KeyValuePair<ParameterRequest, MemoryObj>(request, parameter));
            }

            Dictionary<ParameterRequest, List<KeyValuePair<MemoryObj, Parameter>>> resolved =
                new Dictionary<ParameterRequest, List<KeyValuePair<MemoryObj, Parameter>>>();
            foreach (Parameter value in values)
            {
                KeyValuePair<ParameterRequest, MemoryObj> found;
                if (!byName.TryGetValue(Describe(value), out found))
                {
                    unknown.Add(value);
                    continue;
                }

                List<KeyValuePair<MemoryObj, Parameter>> ofRequest;
                if (!resolved.TryGetValue(found.Key, out ofRequest))
                {
                    resolved[found.Key] = ofRequest = new List<KeyValuePair<MemoryObj, Parameter>>();
                }

                ofRequest.Add(new KeyValuePair<MemoryObj, Parameter>(found.Value, value));
            }

            return resolved;
        }

        /// <summary>The value of the segment <paramref name="name"/> of a block read from the unit, as its converter shows it; null when the block lacks it.</summary>
        private static string ValueOf(MemoryObj block, string name, int mantissa)
        {
            ArraySegment<byte> segment;
            MemoryLookup lookup;
            if (!block.DataSegments.TryGetValue(name, out segment)
                || !block.SubLookup.TryGetValue(name, out lookup) || lookup.AbsConverter == null)
            {
                return null;
            }

            return lookup.AbsConverter.EcuToUser(ref segment, mantissa);
        }

        private static UserLevel AccessLevelOf(MemoryObj block, MemoryObj parameter)
        {
            MemoryLookup lookup;
            return block.SubLookup.TryGetValue(parameter.ParameterName, out lookup) ? lookup.AccessLevel : UserLevel.None;
        }

        /// <summary>Reads a block from the unit and waits for it.</summary>
        private MemoryObj ReadBlock(MemoryObj block, CancellationTokenSource src)
        {
            return AwaitCompletion(false, block, () => ReadParameter(new[] { block }, src, _facade.ReadSessionType));
        }

        /// <summary>
        /// Sends a read or write <paramref name="request"/> and waits for the facade's completion
        /// that holds <paramref name="obj"/>; returns the object as the completion holds it.
        /// </summary>
        /// <exception cref="IOException">The request failed.</exception>
        /// <exception cref="TimeoutException">The request did not complete in time.</exception>
        private MemoryObj AwaitCompletion(bool write, MemoryObj obj, Action request)
        {
            MemoryObj completedObj = null;
            AbsCompletedEventArgs<MemoryObj> completed = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim(false))
            {
                Action<AbsCompletedEventArgs<MemoryObj>> onCompleted = e =>
                {
                    MemoryObj match = e.MemoryData == null ? null : Array.Find(e.MemoryData, m => ReferenceEquals(m, obj)
                        || (m != null && m.FileName == obj.FileName && m.Type == obj.Type && m.ParameterName == obj.ParameterName));
                    if (match != null || (e.Error != null && e.MemoryData == null))
                    {
                        completedObj = match;
                        completed = e;
                        done.Set();
                    }
                };
                ReadParameterCompletedEventHandler readHandler = (sender, e) => onCompleted(e);
                WriteParameterCompletedEventHandler writeHandler = (sender, e) => onCompleted(e);
                if (write)
                {
                    _facade.WriteParameterCompleted += writeHandler;
                }
                else
                {
                    _facade.ReadParameterCompleted += readHandler;
                }

                try
                {
                    request();
                    if (!done.Wait(CompletionTimeoutMs))
                    {
                        throw new TimeoutException("The unit did not answer the " + (write ? "write" : "read") + " of " + obj.FileName);
                    }
                }
                finally
                {
                    _facade.WriteParameterCompleted -= writeHandler;
                    _facade.ReadParameterCompleted -= readHandler;
                }
            }

            if (completed.Error != null || completed.Cancelled)
            {
                throw new IOException((write ? "Writing " : "Reading ") + obj.FileName + " failed: "
                    + (completed.Error != null ? completed.Error.Message : "cancelled"), completed.Error);
            }

            return completedObj;
        }

        #endregion
    }
}

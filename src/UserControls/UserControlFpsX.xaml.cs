/*
 * Builds a read-only panel with one measurement row for each visible MemoryObj, then turns
 * fault-entry data into a title line, six bindable error-detail properties and a background
 * highlight. Live data arrives in UpdateSubSubControls as raw byte segments keyed by parameter
 * name, and offline data arrives in UpdateValue(List) as hex strings. Both paths use the same
 * lookups: under UDS a 16-bit fault path is looked up in the access manager's error dictionary,
 * and under KWP a two-byte code/type pair is looked up in its Fps table. Codes that are not found
 * fall back to ShowHexText, which reads the FType and FPath rows back through the two name
 * dictionaries filled at construction.
 */
using RaceAbsLogging;
using RaceAbsLogic.Converter;
using RaceAbsLogic.Fps;
using RaceAbsLogic.Response;
using RaceAbsModel.DeviceService;
using RaceAbsViewMvvm.Interface;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace RaceAbsViewMvvm.UserControls
{
    /// <summary>
    /// Interaction logic for UserControlFpsX.xaml
    /// </summary>
    public partial class UserControlFpsX : UserControl, ISubUserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Maps each visible ParameterName to its row. The first entry for a name wins, so a later
        /// MemoryObj with the same ParameterName still gets a row on screen but never receives
        /// values.
        /// </summary>
        protected Dictionary<string, ISubUserControl> _ControlDictionary = new Dictionary<string, ISubUserControl>();

        /// <summary>
        /// Maps DisplayName to ParameterName. ShowHexText looks up the literal display names
        /// "FType" and "FPath" here, so both must exist among the visible objects or that lookup
        /// throws.
        /// </summary>
        private Dictionary<string, string> _ControlNameDictionary = new Dictionary<string, string>();

        /// <summary>
        /// Supplies the connected protocol, the UDS error dictionary and the KWP Fps table used to
        /// decode faults.
        /// </summary>
        private RaceAbsLogic.AbsAccess.AbsAccessManager _access;

        private string _rootCause;

        private string _detailedDesc;

        private string _situation;

        private string _recoverable;

        private string _pageName;

        private string _name;

        private string _node;

        /// <summary>
        /// Only stored by UpdateConverter and returned by GetConverter. Decoding in this class uses
        /// the per-key converters from MemoryObj.SubLookup instead.
        /// </summary>
        private IAbsConverter converter;

        private Logger _log = Logger.GetLogger();

        /// <summary>
        /// Fault-type values that turn the background LightSalmon on UDS connections, compared with
        /// the meaFpsFType segment after conversion to int.
        /// </summary>
        private HashSet<int> activeErrors = new HashSet<int>() { 1,5,6 };

        /// <summary>
        /// Initializes a new instance of the <see cref="UserControlFpsX" /> class.
        /// </summary>
        public UserControlFpsX(List<MemoryObj> objs, string title)
        {
            // Must run before AssignControls, which writes to PageTitle and Fps_Items defined in
            // the XAML.
            this.InitializeComponent();

            AssignControls(objs, title);
            _access = RaceAbsLogic.AbsAccess.AbsAccessManager.Instance();

            // Bindings in the XAML resolve against this instance, so the error-detail properties
            // below reach the view through PropertyChanged.
            this.DataContext = this;
        }

        private void AssignControls(List<MemoryObj> objs, string title)
        {
            PageTitle.Text = title;
            _pageName = title;
            // Rows are added in list order. Invisible objects get no row and no dictionary entry,
            // so their later updates are ignored.
            objs.ForEach(mem =>
            {
                if (mem.Visible)
                {
                    // Each row is display-only: input is read-only, validation is off, and the
                    // name and value columns share the width 3:5.
                    var item = new UserControlMeasurementValue()
                    {
                        MeasurementName = mem.DisplayName,
                        ValidateMeasuredValue = false,
                        Height = 33,
                        Width = 225,
                        Margin = new Thickness(1, 2, 1, 2),
                        Item_Name = { Width = new GridLength(3, GridUnitType.Star) },
                        Item_Value = { Width = new GridLength(5, GridUnitType.Star) },
                        TextBox_Obj = { IsReadOnly = true }
                    };
                    Fps_Items.Children.Add(item);

                    if (!_ControlNameDictionary.ContainsKey(mem.DisplayName))
                    {
                        _ControlNameDictionary.Add(mem.DisplayName, mem.ParameterName);
                    }

                    if (!_ControlDictionary.ContainsKey(mem.ParameterName))
                    {
                        _ControlDictionary.Add(mem.ParameterName, item);
                    }
                }
            });
        }

        /// <summary>
        /// Raises nothing when no handler is attached.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                PropertyChanged(this, e);
            }
        }

        public string RootCause
        {
            get { return _rootCause; }
            set
            {
                _rootCause = value;
                RaisePropertyChanged("RootCause");
            }
        }

        public string DetailedDesc { get { return _detailedDesc; } set { _detailedDesc = value; RaisePropertyChanged("DetailedDesc"); } }

        public string Situation { get { return _situation; } set { _situation = value; RaisePropertyChanged("Situation"); } }

        public string Recoverable { get { return _recoverable; } set { _recoverable = value; RaisePropertyChanged("Recoverable"); } }

        public string ErrorName { get { return _name; } set { _name = value; RaisePropertyChanged("ErrorName"); } }

        public string Node { get { return _node; } set { _node = value; RaisePropertyChanged("Node"); } }

        /// <summary>
        /// Returns the field itself, so callers see and can change the same dictionary this control
        /// updates from.
        /// </summary>
        public Dictionary<string, ISubUserControl> GetControlDictiony
        {
            get
            {
                return _ControlDictionary;
            }
        }

        /// <summary>
        /// Returns the page title given at construction rather than a parameter name.
        /// </summary>
        public string GetParameterName
        {
            get
            {
                return _pageName;
            }
        }

        public IAbsConverter GetConverter
        {
            get
            {
                return converter;
            }
        }

        public RaceAbsLogic.AbsAccess.Parameter GetParameterObject
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public string GetParameterValue
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public string GetParameterCultureInvariantValue
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public event System.EventHandler WriteParameterFromUser;

        public event PropertyChangedEventHandler PropertyChanged;

        public void ResetProperties()
        {
        }

        public string GetCaption
        {
            get
            {
                throw new NotImplementedException();
            }
        }

        public void UpdateConverter(IAbsConverter converter)
        {
            this.converter = converter;
        }

        public void UpdateValue(ref ArraySegment<byte> dataSegment)
        {
            throw new NotImplementedException();
        }

        private void UpdateControl(List<MemoryObj> objList)
        {
        }

        /// <summary>
        /// Return the main icc
        /// </summary>
        public string MainICC { get; set; }

        /// <summary>
        /// After a decode this holds the last error description or hex fallback shown in the title.
        /// </summary>
        public string GetKlarText
        {
            get
            {
                return FpsTitle.Text;
            }
        }

        /// <summary>
        /// Fixed at the service (Base) level for every caller.
        /// </summary>
        public RaceAbsLogic.AbsAccess.UserLevel GetAccessLevel
        {
            get
            {
                return RaceAbsLogic.AbsAccess.UserLevel.Base;
            }
        }

        /// <summary>
        /// Cancellation is checked once at entry and again before each title update, not between
        /// child row updates. Any exception is logged at the bottom and ends processing of the
        /// remaining segments.
        /// </summary>
        public void UpdateSubSubControls(MemoryObj obj, CancellationToken token)
        {
            try
            {
                if (token.IsCancellationRequested)
                {
                    return;
                }

                // Iterates over a list built from DataSegments. Each ArraySegment value still
                // refers to the same underlying byte array.
                foreach (var para in obj.DataSegments.ToList())
                {
                    var key = para.Key;
                    var dataSeg = para.Value;

                    //update value for inner controls
                    if (_ControlDictionary.ContainsKey(key))
                    {
                        // The converter has to be set before UpdateValue decodes the segment. The
                        // key must also exist in SubLookup; otherwise the exception is caught
                        // below.
                        _ControlDictionary[key].UpdateConverter(obj.SubLookup[key].AbsConverter);

                        _ControlDictionary[key].UpdateValue(ref dataSeg);
                    }

                    //KWP
                    if (key.StartsWith("panFps"))
                    {
                        // The segment's first two bytes: the fault code and the fault type.
                        if (dataSeg.Count < 2)
                        {
                            // This is a return, not a continue, so a short panFps segment also
                            // stops processing of every later segment in this object.
                            return;
                        }

                        if (!token.IsCancellationRequested)
                        {
                            // Passes copies of the first two bytes so the KWP lookup cannot change
                            // the shared buffer.
                            UpdateErrorTextForKwp(new byte[] { dataSeg.Array[dataSeg.Offset], dataSeg.Array[dataSeg.Offset + 1] });
                        }
                    }

                    //UDS
                    if (key.Contains("FPath") && _access.GetConnectedProtocol >= RaceAbs_Protocol.FpsUds)
                    {
                        // Reverses the whole segment in place so that ToInt16, which reads in host
                        // order, sees the device's big-endian value. For the two bytes 0x12 0x34
                        // the array becomes 0x34 0x12, which reads as 0x1234.
                        if (BitConverter.IsLittleEndian)
                        {
                            Array.Reverse(dataSeg.Array, dataSeg.Offset, dataSeg.Count);
                        }

                        var val = BitConverter.ToInt16(dataSeg.Array, dataSeg.Offset);
                        if (!token.IsCancellationRequested)
                        {
                            UpdateErrorTextForUds(val);
                        }

                        // Reversing a second time restores the received byte order in the
                        // underlying array, which dataSeg shares with obj.DataSegments.
                        if (BitConverter.IsLittleEndian)
                        {
                            Array.Reverse(dataSeg.Array, dataSeg.Offset, dataSeg.Count);
                        }
                    }

                    //UDS-Requirement of version E
                    if (key.Contains("meaFpsFType") && _access.GetConnectedProtocol >= RaceAbs_Protocol.FpsUds)
                    {
                        // check if the current error is in the list of "Electrical Failure"(Active High Errors)
                        var SubVal = Convert.ToInt32(obj.SubLookup[key].AbsConverter.EcuToUser(ref dataSeg, 0));
                        // Only a value in activeErrors highlights the control. Any other value
                        // resets the background, and a later matching key in the same loop can
                        // overwrite it.
                        this.Background = (activeErrors != null && activeErrors.Contains(SubVal))
                       ? System.Windows.Media.Brushes.LightSalmon
                       : System.Windows.Media.Brushes.Transparent;
                    }

                    //KWP specific requirement
                    if (_access.GetConnectedProtocol == RaceAbs_Protocol.FpsKwp && key.Contains("IccAtFailureOccurence"))
                    {
                        // The converted ICC string is compared with MainICC to decide the KWP
                        // highlight.
                        var iccValue = obj.SubLookup[key].AbsConverter.EcuToUser(ref dataSeg, 0);

                        // Only warns. With a null MainICC the else branch below clears the
                        // highlight.
                        if (this.MainICC == null || iccValue == null)
                        {
                            _log.Warn("Unable to highlight the error correctly");
                        }


                        // change the color of KWP high electrical failures
                        if (this.MainICC != null && this.MainICC.Equals(iccValue))
                        {
                            this.Background = System.Windows.Media.Brushes.LightSalmon;
                        }
                        else
                        {
                            this.Background = System.Windows.Media.Brushes.Transparent;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _log.Error(e.Message, e);
            }
        }

        public void ClearDiagInfo()
        {
            // Clears the six error-detail properties only. The title text and background keep
            // their current state.
            ClearErrorTips();
        }

        /// <summary>
        /// When the code is known, fills the detail properties and sets the title to "
        /// Name---ShortDescription". When it is unknown, falls back to the hex text and leaves the
        /// detail properties as they were.
        /// </summary>
        private void UpdateErrorTextForUds(Int16 key)
        {
            if (!_access.GetUdsTkWinxErrors.TKWinxErrorDict.ContainsKey(key))
            {
                ShowHexText();
            }
            else
            {
                UpdateTkWinxErrorObj(_access.GetUdsTkWinxErrors.TKWinxErrorDict[key]);

                FpsTitle.Text = "  " + _access.GetUdsTkWinxErrors.TKWinxErrorDict[key].Name + "---" + _access.GetUdsTkWinxErrors.TKWinxErrorDict[key].ShortDescription;
            }
        }

        private void UpdateErrorTextForKwp(Byte[] DataSegment)
        {
            // The title is blanked before the lookup, so a failed lookup never leaves the previous
            // fault's text showing unless ShowHexText also writes nothing.
            FpsTitle.Text = " ";

            if (DataSegment.Length < 2)
            {
                return;
            }

            // Looks up by fault code then fault type. A null NAME is treated as no match.
            var fpsEntry = _access.Fps.InnerFind(DataSegment[0], DataSegment[1]);
            if (fpsEntry.NAME != null)
            {
                FpsTitle.Text = "  " + fpsEntry.COMMENT;
            }
            else
            {
                ShowHexText();
            }
        }

        /// <summary>
        /// Each setter raises PropertyChanged, so the bound view refreshes once per field.
        /// </summary>
        private void UpdateTkWinxErrorObj(TKWinXError tKWinXError)
        {
            this.RootCause = tKWinXError.RootCause;

            this.Recoverable = tKWinXError.IsRecoverable;

            this.DetailedDesc = tKWinXError.DetailedDescription;

            this.Situation = tKWinXError.DetectionSituation;

            this.ErrorName = tKWinXError.Name;

            this.Node = tKWinXError.Node;
        }

        private void ClearErrorTips()
        {
            this.RootCause = string.Empty;

            this.Recoverable = string.Empty;

            this.DetailedDesc = string.Empty;

            this.Situation = string.Empty;

            this.ErrorName = string.Empty;

            this.Node = string.Empty;
        }

        private void ShowHexText()
        {
            // Both rows must report a value. A null from either is logged and leaves the title
            // unchanged.
            if (_ControlDictionary[_ControlNameDictionary["FType"]].GetParameterValue == null || _ControlDictionary[_ControlNameDictionary["FPath"]].GetParameterValue == null)
            {
                _log.Error("Fps Parameter Value null");
                return;
            }

            // When either value is empty, the title keeps whatever was set before.
            if (_ControlDictionary[_ControlNameDictionary["FType"]].GetParameterValue.Length > 0 &&
                _ControlDictionary[_ControlNameDictionary["FPath"]].GetParameterValue.Length > 0)
            {
                var FType = _ControlDictionary[_ControlNameDictionary["FType"]].GetParameterValue;
                var FPath = _ControlDictionary[_ControlNameDictionary["FPath"]].GetParameterValue;
                // For FPath "1A" and FType "03" the title becomes "  FPath : 1A - FType : 03". If
                // either value is "FF", the title becomes "Error" instead.
                if (FType != "FF" && FPath != "FF")
                {
                    FpsTitle.Text = "  FPath : " + FPath + " - FType : " + FType;
                }
                else
                {
                    FpsTitle.Text = "Error";
                }
            }
        }

        public void Update(string parameter)
        {
            throw new NotImplementedException();
        }

        public void SetEnable(bool status)
        {
            // Sets the property directly, so the caller must already be on the control's UI
            // thread.
            IsEnabled = status;
        }

        public bool IsValueValid(string val)
        {
            // Accepts every string.
            return true;
        }

        public void UpdateValueString(string value)
        {
            throw new NotImplementedException();
        }

        public void WriteResult(bool result)
        {
            throw new NotImplementedException();
        }

        public void SetAccessLevel(RaceAbsLogic.AbsAccess.UserLevel level)
        {
            throw new NotImplementedException();
        }

        public string GetCustomControlType()
        {
            throw new NotImplementedException();
        }

        public void UpdateOfflineValueString(string value, MemoryObj obj)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Parses hyphen-separated hex pairs and reverses them on little-endian hosts so that
        /// ToInt16 at index 0 reads big-endian. For example, "12-34" gives [0x12,0x34], then
        /// [0x34,0x12], then 0x1234. A part that is not hex throws FormatException.
        /// </summary>
        private Byte[] GetByteArrayFromString(string byteHex)
        {
            var Bytes = byteHex.Split('-').Select(s => Convert.ToByte(s, 16)).ToArray();
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(Bytes, 0, Bytes.Length);
            }
            return Bytes;
        }

        /// <summary>
        /// Offline path. It resets the detail properties, sets the title to "Error" and clears the
        /// background before decoding, so a list without a decodable fault leaves "Error" showing.
        /// Nothing here catches exceptions.
        /// </summary>
        public void UpdateValue(List<MemoryObj> uplist)
        {
            ClearErrorTips();
            FpsTitle.Text = "Error";
            this.Background = System.Windows.Media.Brushes.Transparent;
            var fp = string.Empty;
            var ft = string.Empty;

            foreach (MemoryObj PlistValue in uplist)
            {
                if (_ControlDictionary.ContainsKey(PlistValue.ParameterName))
                {
                    _ControlDictionary[PlistValue.ParameterName].UpdateValueString(PlistValue.ValueStr);
                    if (_access.GetConnectedProtocol >= RaceAbs_Protocol.FpsUds)
                    {
                        if (PlistValue.ParameterName.Contains("FPath"))
                        {
                            // The hex string needs at least two bytes; a single pair such as "12"
                            // makes ToInt16 throw.
                            UpdateErrorTextForUds(BitConverter.ToInt16(GetByteArrayFromString(PlistValue.ValueStr), 0));
                        }
                    }
                    else
                    {
                        // On KWP, FPath must come before FType in the list. The lookup only runs
                        // when FType arrives and FPath has already been seen, and each value must
                        // be one hex byte for Convert.ToByte.
                        if (PlistValue.ParameterName.Contains("FPath"))
                        {
                            fp = PlistValue.ValueStr;
                        }

                        if (PlistValue.ParameterName.Contains("FType"))
                        {
                            ft = PlistValue.ValueStr;

                            if (!string.IsNullOrEmpty(fp) && !string.IsNullOrEmpty(ft))
                            {
                                UpdateErrorTextForKwp(new byte[] { Convert.ToByte(fp, 16), Convert.ToByte(ft, 16) });
                            }
                        }
                    }
                }
            }
        }

        public void UpdateWithCultureSpecific(string value)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Starts true and changes only through SetVersionEnabled. This class stores the flag but
        /// does not read it.
        /// </summary>
        private bool _versionAllowed = true;

        public bool VersionAllowed
        {
            get
            {
                return _versionAllowed;
            }
        }

        public void SetVersionEnabled(bool versionEnabled)
        {
            _versionAllowed = versionEnabled;
        }

        [SuppressMessage("Microsoft.Performance", "CA1806:DoNotIgnoreMethodResults", MessageId = "RaceAbsViewMvvm.UgMeasurementOfflineValueControl", Justification = "Part of an external library usage")]
        public void ShowDisabledAppearance(bool disable)
        {
        }

        public string GetValidValue(string val)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// Wraps a string array. Values reads and writes the same reference held in _values without
    /// copying.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1035:ICollectionImplementationsHaveStronglyTypedMembers")]
    public class ArrayHolder
    {
        public string[] _values;

        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays")]
        public string[] Values
        {
            get
            {
                return _values;
            }
            set
            {
                _values = value;
            }
        }
    }
}

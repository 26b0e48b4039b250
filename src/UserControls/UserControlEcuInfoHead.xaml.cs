/*
 * Hosts child ISubUserControls in the Software_Desc_Items panel and routes incoming values to them
 * by parameter name through ControlDictionary. Children are registered with AddCommonElement,
 * which has to run before updates, because values whose name has no registered child are skipped.
 * UpdateSubSubControls delivers raw segments. UpdateValue takes formatted MemoryObj values and
 * also records the build name and build date on the AbsAccessManager instance. AbsErrorImage and
 * the two visibility flags are read from the connected protocol on every access.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using RaceAbsViewMvvm.Interface;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Response;
using RaceAbsLogging;
using RaceAbsLogic.Converter;

namespace RaceAbsViewMvvm.UserControls
{
    /// <summary>
    /// Interaction logic for UserControlEcuInfoHead.xaml
    /// </summary>
    public partial class UserControlEcuInfoHead : System.Windows.Controls.UserControl,
        ISubUserControl
    {
        /// <summary>
        /// Obtained from AbsAccessManager.Instance(); UpdateValue writes BuildName and BuildDate to
        /// it, and the properties below query its connected protocol.
        /// </summary>
        private AbsAccessManager _access;
        /// <summary>
        /// Keyed by each child's GetParameterName; GetControlDictionary returns this same instance,
        /// not a copy.
        /// </summary>
        public Dictionary<string, ISubUserControl> ControlDictionary = new Dictionary<string, ISubUserControl>();
        private Logger mylog = Logger.GetLogger();
        private IAbsConverter converter;

        #region Constructor
        public UserControlEcuInfoHead()
        {
            InitializeComponent();
            _access = AbsAccessManager.Instance();
            this.DataContext = this; 
        }
        #endregion Constructor

        #region public Properties
        /// <summary>
        /// Computed on every read with no change notification, so a binding shows whatever value
        /// was current when it was evaluated.
        /// </summary>
        public string AbsErrorImage
        {
            get
            {
                return _access.GetConnectedProtocolFacade().AbsErrorImage;
            }
        }
        #endregion

        #region ISubUserControl Members

        public string GetParameterName
        {
            get { throw new NotImplementedException(); }
        }
        public string GetParameterValue
        {
            get { throw new NotImplementedException(); }
        }
        public Parameter GetParameterObject
        {
            get { throw new NotImplementedException(); }
        }
        public IAbsConverter GetConverter
        {
            get { return converter; }
        }
        public string GetParameterCultureInvariantValue
        {
            get { throw new NotImplementedException(); }
        }
        public string GetCaption
        {
            get { throw new NotImplementedException(); }
        }
        #endregion

        #region ISubUserControl Members

        public void ResetProperties()
        {
        }

        public bool RTAVisibility
        {
            get
            {
                // Relies on the enum's order: any protocol above NOT_RACEABS hides this and shows
                // ECUResetVisibility, so the two flags are always opposite.
                if (_access.GetConnectedProtocol > RaceAbsModel.DeviceService.RaceAbs_Protocol.NOT_RACEABS)
                    return false;
                else
                    return true;
            }

        }

        public bool ECUResetVisibility
        {
            get
            {
                if (_access.GetConnectedProtocol > RaceAbsModel.DeviceService.RaceAbs_Protocol.NOT_RACEABS)
                    return true;
                else
                    return false;
            }
        }
        #endregion

        #region ISubSubUserControl Members
        public Dictionary<String, ISubUserControl> GetControlDictionary
        {
            get
            {
                return this.ControlDictionary;
            }
        }
        #endregion


        #region ISubUserControl Members


        public event EventHandler WriteParameterFromUser;

        #endregion

        #region ISubUserControl Members

        public void UpdateConverter(RaceAbsLogic.Converter.IAbsConverter converter)
        {
            this.converter = converter;
        }


        public void UpdateValue(ref System.ArraySegment<byte> dataSegment)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region ISubUserControl Members

        public UserLevel GetAccessLevel
        {
            get { return UserLevel.Developer; }
        }
        #endregion

        #region ISubSubUserControl Members

        /// <summary>
        /// Dictionary.Add throws ArgumentException for a name that is already registered, so each
        /// child needs a distinct parameter name; the cast also requires the child to be a
        /// UIElement.
        /// </summary>
        public void AddCommonElement(ISubUserControl control)
        {
            this.ControlDictionary.Add(control.GetParameterName, control);
            this.Software_Desc_Items.Children.Add((System.Windows.UIElement)control);
        }

        public void UpdateSubSubControls(MemoryObj obj, System.Threading.CancellationToken token)
        {
            // The try surrounds the whole loop, so the first child that throws stops delivery to
            // the remaining entries, and the error is only logged.
            try
            {
                // ToList takes a snapshot so that changes to DataSegments during delivery cannot
                // break the enumeration.
                foreach (KeyValuePair<String, ArraySegment<byte>> pair in obj.DataSegments.ToList())
                {
                    String param = pair.Key;
                    ArraySegment<byte> NewValues = pair.Value;
                    if (ControlDictionary.ContainsKey(param))
                    {
                        // The converter from SubLookup is set before the value so the child reads
                        // the new bytes with the matching converter.
                        ControlDictionary[param].UpdateConverter(obj.SubLookup[param].AbsConverter);
                        ControlDictionary[param].UpdateValue(ref NewValues);
                    }
                }
            }
            catch (Exception ex)
            {
                mylog.Error(ex.Message, ex);
            }
        }


        private void Clear_Faults_Click(object sender, RoutedEventArgs e)
        {

        }

        #endregion

        #region ISubUserControl Members


        public void Update(string parameter)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region ISubUserControl Members


        public void SetEnable(bool status)
        {
            this.IsEnabled = status;
        }

        #endregion

        #region ISubUserControl Members

        private void MenuItem_OpenClick(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("wrks");
        }

        private void MenuItem_SaveClick(object sender, RoutedEventArgs e)
        {

        }

        #endregion

        #region ISubUserControl Members

        public bool IsValueValid(string val)
        {
            return true;
        }

        #endregion

        #region ISubUserControl Members

        public void UpdateValueString(string value)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region ISubUserControl Members

        public void WriteResult(bool result)
        {
            throw new NotImplementedException();
        }

        public void SetAccessLevel(UserLevel level)
        {
            throw new NotImplementedException();
        }

        private void Reload_Faults_Click(object sender, RoutedEventArgs e)
        {

        }

        private void Save_Faults_Click(object sender, RoutedEventArgs e)
        {

        }

        public string GetCustomControlType()
        {
            throw new NotImplementedException();
        }

        public void UpdateOfflineValueString(string value, MemoryObj obj)
        {
            throw new NotImplementedException();
        }

        public void UpdateValue(List<MemoryObj> uplist)
        {
            // Cleared first, so a list without the build parameters leaves both fields empty
            // rather than holding older values.
            _access.BuildName = string.Empty;
            _access.BuildDate = string.Empty;

            foreach (MemoryObj obj in uplist)
            {
                if (ControlDictionary.ContainsKey(obj.ParameterName) == true)
                {
                    string displayString = obj.ValueStr;

                    // Matched by substring, so any registered parameter whose name contains
                    // meaBuildName sets the build name; the same holds for meaBuildDate below.
                    if (obj.ParameterName.Contains("meaBuildName") == true)
                    {
                        _access.BuildName = displayString;
                    }
                    if (obj.ParameterName.Contains("meaBuildDate") == true)
                    {
                        // ValueStr is read as a tick count, and a non-numeric string makes
                        // Convert.ToInt64 throw, which this method does not catch. The resulting
                        // DateTime has Kind Unspecified, which ToLocalTime treats as UTC before
                        // converting it to local time.
                        DateTime buildDate = new DateTime(Convert.ToInt64(obj.ValueStr));
                        buildDate = buildDate.ToLocalTime();
                        displayString = buildDate.ToString(System.Globalization.CultureInfo.CurrentCulture);
                        _access.BuildDate = displayString;

                    }
                    // Every registered child receives a string: the formatted local date for the
                    // build date, and the raw ValueStr for every other parameter.
                    ControlDictionary[obj.ParameterName].UpdateValueString(displayString);
                }

            }


        }

        public void UpdateWithCultureSpecific(string value)
        {
            throw new NotImplementedException();
        }

        public void ClearDiagInfo()
        {
            throw new NotImplementedException();
        }

        bool _versionAllowed = true;
        public bool VersionAllowed
        {
            get
            {
                return _versionAllowed;
            }
        }

        /// <summary>
        /// Only stored; nothing in this class reads it besides VersionAllowed.
        /// </summary>
        public void SetVersionEnabled(bool versionEnabled)
        {
            _versionAllowed = versionEnabled;
        }

        public void ShowDisabledAppearance(bool disable)
        {
            mylog.Debug("disabled view not implemented");
        }
        #endregion

        public string GetValidValue(string val)
        {
            throw new NotImplementedException();
        }
    }
}

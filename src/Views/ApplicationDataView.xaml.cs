/*
 * Shows and edits the parameters of one application parameter file on the connected unit. The
 * constructor loads the file's parameter definitions and builds one control per visible parameter
 * into its group's panel. It then subscribes to the facade's read, write and import completions
 * and registers the page with the access manager. Reads started by UpdateObserver come back
 * through _facade_ReadParameterCompleted, which keeps only results for this file and hands each
 * byte segment to the control of the same parameter name. A finished write or import marks the
 * written controls and, when online, reads the file again. DisposeSubControls undoes the
 * subscriptions and registrations.
 */
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Schema;
using RaceAbsLogging;
using Microsoft.Win32;
using RaceAbsLogic.AbsAccess;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.Windows.Media;
using RaceAbsLogic.Interfaces;
using RaceAbsLogic.Response;
using RaceAbsViewMvvm.UserControls;
using RaceAbsViewMvvm.Interface;

namespace RaceAbsViewMvvm.Views
{
    /// <summary>
    /// Interaction logic for ApplicationDataView.xaml
    /// </summary>
    public partial class ApplicationDataView : BaseUserControl, IObserver, IRebuildObserver

    {
        #region  Restrictions
        /// <summary>
        /// The getter has no other path, so this is false in every case.
        /// </summary>
        public static bool AllowApplicationDataViewCreation
        {
            get { return false; }
        }
        #endregion

        private readonly Logger mylog = Logger.GetLogger();
        private AbsAccessManager _access;
        private IFacade _facade;
        private readonly ReadParametersObjs _readObj;

        /// <summary>The parameter file's name with extension, as MemoryObj.FileName holds it.</summary>
        private readonly string _fileName;
        /// <summary>
        /// Keyed by ParameterName; the read handler finds a segment's control by this key, so a
        /// segment key must equal the parameter name.
        /// </summary>
        private readonly Dictionary<string, ISubUserControl> _controlDictionary = new Dictionary<string, ISubUserControl>();
        /// <summary>
        /// Holds the definition each control was built from, under the same keys as
        /// _controlDictionary.
        /// </summary>
        private readonly Dictionary<string, MemoryObj> _memObjDictionary = new Dictionary<string, MemoryObj>();

        /// <summary>The block of the file's parameters as last read; the writes go into it.</summary>
        private MemoryObj _wholeWriteMemObj;

        /// <summary>The panel of each parameter group; parameters of other groups are not shown.</summary>
        private readonly Dictionary<string, Panel> _groupPanels;

        /// <summary>
        /// Builds the page of one application parameter file: a control for each visible
        /// parameter, in the panel of its group.
        /// </summary>
        /// <param name="file">The application parameter file.</param>
        /// <param name="files">The files of the application folder; the page reads only <paramref name="file"/>.</param>
        public ApplicationDataView(string file, List<string> files)
        {
            InitializeComponent();
            _fileName = Path.GetFileName(file);
            _fileNameWithoutExt = Path.GetFileNameWithoutExtension(file);
            // The match ignores case, so a parameter whose Group is "ebd" still lands in
            // EBD_wrappanel.
            _groupPanels = new Dictionary<string, Panel>(StringComparer.OrdinalIgnoreCase)
            {
                { "Version", Verison_wrappanel },
                { "Thresholds", Thresholds_wrappanel },
                { "Vehicle_Speeds", Vehicle_Speeds_wrappanel },
                { "Pressure_Increase", Pressure_Increase_wrappanel },
                { "Pressure_Decrease", Pressure_Decrease_wrappanel },
                { "EBD", EBD_wrappanel }
            };
            _access = AbsAccessManager.Instance();
            _facade = _access.GetConnectedProtocolFacade();
            // Loads the definitions for this file under the connected protocol's name;
            // ConstructParameters and both re-read paths depend on it.
            _readObj = _access.ReadParameterXmls(file, _access.GetConnectedProtocol.ToString());
            // The handlers are attached before any control exists, but events for other files are
            // dropped by the file-name filter inside the handlers.
            _facade.ReadParameterCompleted += _facade_ReadParameterCompleted;
            _facade.WriteParameterCompleted += _facade_WriteParameterCompleted;
            // A finished import is answered like a write.
            _facade.ImportCompleted += _facade_WriteParameterCompleted;
            // Must run after _readObj is set, because it walks _readObj.ReadSeperateParameters.
            ConstructParameters();
            _access.RegisterObserver(this);
            _access.RegisterLayoutObserver(this);
            // Sets IsUserAllowed from the current level before the page is shown; later level
            // changes come through the same method.
            UpdateUserLevel(_access.GetUserLevel);
            DataContext = this;
        }

        #region Page

        /// <summary>
        /// The element name of the page's exports. The file names ("Application#01") are no XML
        /// names, and every application file has the same parameters.
        /// </summary>
        public override string GetNewName
        {
            get { return "Application"; }
        }

        public override Dictionary<string, ISubUserControl> GetControlDictionary
        {
            get { return _controlDictionary; }
        }

        public override Dictionary<string, MemoryObj> GetMemoryObjDictionary
        {
            get { return _memObjDictionary; }
        }

        public override MemoryObj GetWholeWriteObj
        {
            get { return _wholeWriteMemObj; }
        }

        private void ConstructParameters()
        {
            // Flattens every list of definitions into one sequence and skips those with Visible
            // false, so hidden parameters get no control and their read segments are ignored.
            foreach (MemoryObj parameter in _readObj.ReadSeperateParameters.Values.SelectMany(list => list).Where(p => p.Visible))
            {
                // The access level is looked up per parameter from its file, type and name, so two
                // controls on one page can differ in editability.
                UserLevel level = _access.GetParameterUserLevel(parameter.FileName, parameter.Type, parameter.ParameterName);
                ISubUserControl control;
                // Only the two named display types get special controls; any other name, including
                // an unknown one, falls to the plain UserControlParameter.
                switch (parameter.Display_Type.DisplayTypeName)
                {
                    case "Measurement_DropDown":
                        // DisplayArgs must be an ObservableCollection<object> for a drop-down;
                        // otherwise the cast throws and construction of the page stops.
                        control = new UserControlMeasurementDropdown
                        {
                            Name = parameter.ParameterName, Height = 50, Width = 400, Min = parameter.Min, Max = parameter.Max,
                            MeasurementName = parameter.DisplayName, ToolTipString = parameter.ToolTip, DataType = parameter.DataType,
                            SetComboBoxItems = (ObservableCollection<object>)parameter.Display_Type.DisplayArgs, AccessLevel = level,
                            ShowWarning = parameter.Showwarning, WarningMessage = parameter.WarningMessage, Mantissa = parameter.Mantissa,
                            ValueDropDown = { Background = Brushes.White }
                        };
                        break;
                    case "Measurement_Kennlinea":
                        control = new UserControlKennlinea
                        {
                            Name = parameter.ParameterName, Height = 45, Width = 400, Min = parameter.Min, Max = parameter.Max,
                            Unit = parameter.Unit, MeasurementName = parameter.DisplayName, ToolTipString = parameter.ToolTip,
                            DataType = parameter.DataType, AccessLevel = level, ShowWarning = parameter.Showwarning,
                            WarningMessage = parameter.WarningMessage, Mantissa = parameter.Mantissa
                        };
                        break;
                    default:
                        control = new UserControlParameter
                        {
                            Name = parameter.ParameterName, Height = 50, Width = 400, Min = parameter.Min, Max = parameter.Max,
                            Unit = parameter.Unit, SetDisplayName = parameter.DisplayName, SetToolTip = parameter.ToolTip,
                            DataType = parameter.DataType, AccessLevel = level, ShowWarning = parameter.Showwarning,
                            WarningMessage = parameter.WarningMessage, Mantissa = parameter.Mantissa
                        };
                        break;
                }

                // Dictionary.Add throws ArgumentException on a repeated name, so two visible
                // parameters with the same ParameterName stop the constructor.
                _controlDictionary.Add(parameter.ParameterName, control);
                _memObjDictionary.Add(parameter.ParameterName, parameter);
                control.WriteParameterFromUser += SubControl_WriteParameterFromUser;
                // A parameter with a null Group or a group outside _groupPanels, say "Misc", still
                // gets its control and dictionary entries, so it is read and written, but it is
                // never placed in a panel.
                if (parameter.Group != null && _groupPanels.ContainsKey(parameter.Group))
                {
                    _groupPanels[parameter.Group].Children.Add((UIElement)control);
                }
            }
        }

        /// <summary>Shows the values read from the unit for this file.</summary>
        private void _facade_ReadParameterCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            try
            {
                // Null MemoryData is treated as empty, and only blocks whose FileName equals
                // _fileName exactly, extension included, are handled.
                foreach (MemoryObj memObj in (e.MemoryData ?? new MemoryObj[0]).Where(m => m != null && _fileName.Equals(m.FileName)))
                {
                    // The error is checked per matching block, so each one raises a failed
                    // read-complete, while an error with no matching block raises nothing.
                    if (e.Error != null)
                    {
                        mylog.Error("read application error : ", e.Error, "_facade_ReadParameterCompleted");
                        RaiseReadcomplete(false);
                        continue;
                    }

                    // This return leaves the whole handler, so once the unit is not online no
                    // further block of this event is shown.
                    if (_access.DeviceState != CommunicationState.Online)
                    {
                        return;
                    }

                    // Only the block of type "ReadParameter" becomes the write target; blocks of
                    // other types only refresh the controls.
                    if (memObj.Type.Equals("ReadParameter"))
                    {
                        _wholeWriteMemObj = memObj;
                    }

                    // Segments whose key has no control, such as hidden parameters, are skipped.
                    foreach (KeyValuePair<string, ArraySegment<byte>> segment in memObj.DataSegments.ToList())
                    {
                        if (_controlDictionary.ContainsKey(segment.Key))
                        {
                            // The copy is needed because a foreach variable's member cannot be
                            // passed by ref.
                            ArraySegment<byte> value = segment.Value;
                            // The converter is set before the value so that the new bytes are
                            // decoded with it. A missing SubLookup entry throws and ends up in the
                            // catch below.
                            _controlDictionary[segment.Key].UpdateConverter(memObj.SubLookup[segment.Key].AbsConverter);
                            _controlDictionary[segment.Key].UpdateValue(ref value);
                        }
                    }
                    // Raised once for each matching block, not once per event.
                    RaiseReadcomplete(true);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the loop is logged, and the remaining blocks of this event
                // are not processed.
                mylog.Error(ex.Message, ex, "_facade_ReadParameterCompleted");
            }
        }

        /// <summary>
        /// Marks the written controls; after a good write online, the file is read again so every
        /// control shows the unit's values.
        /// </summary>
        private void _facade_WriteParameterCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            // Writes and imports of other files return here, so other pages' writes do not mark
            // this page.
            List<MemoryObj> written = (e.MemoryData ?? new MemoryObj[0]).Where(m => m != null && _fileName.Equals(m.FileName)).ToList();
            if (written.Count == 0)
            {
                return;
            }

            if (e.Error != null)
            {
                mylog.Error("write application error : ", e.Error, "_facade_WriteParameterCompleted");
            }
            else if (_access.DeviceState == CommunicationState.Online && _readObj.ReadParameters.ContainsKey("ReadParameter"))
            {
                _access.ReadParameter(new[] { _readObj.ReadParameters["ReadParameter"] }, TokenSrc(), _facade.ReadSessionType);
            }

            // Runs after the re-read has been requested; each written parameter with a control is
            // marked true when there was no error and false otherwise.
            written.Where(m => _controlDictionary.ContainsKey(m.ParameterName)).ToList()
                .ForEach(m => _controlDictionary[m.ParameterName].WriteResult(e.Error == null));
        }

        private void MenuItem_OpenClick(object sender, RoutedEventArgs e)
        {
            // Opens under the file name without extension and the shared element name
            // "Application", so one export fits every application file.
            base.MenuItem_OpenClick(_fileNameWithoutExt, GetNewName);
        }

        private void MenuItem_SaveClick(object sender, RoutedEventArgs e)
        {
            base.MenuItem_SaveClick(_fileNameWithoutExt);
        }

        private void MenuItem_Click_DCM_Save(object sender, RoutedEventArgs e)
        {
            // Same DCM save as the base class, with the "normal" argument.
            base.MenuItem_SaveClick_Dcm(_fileNameWithoutExt, "normal");
        }

        #endregion

        #region IObserver

        public void UpdateObserver(CancellationTokenSource src, bool resetColor = true)
        {
            // When online, a failed read-complete is raised first, before the new read starts.
            if (_access.DeviceState == CommunicationState.Online)
            {
                RaiseReadcomplete(false);
            }

            // The read is requested whenever the definitions have a "ReadParameter" block, online
            // or not; the result arrives in _facade_ReadParameterCompleted.
            if (_readObj.ReadParameters.ContainsKey("ReadParameter"))
            {
                _access.ReadParameter(new[] { _readObj.ReadParameters["ReadParameter"] }, src, _facade.ReadSessionType);
            }

            if (resetColor)
            {
                ResetProperties();
            }
        }

        public void TabGotFocusObserver(KeyboardFocusChangedEventArgs e)
        {
            // Focusing the tab re-enables the ribbon and terminal, then re-reads only while
            // online, with resetColor false so the controls' write marks stay.
            _access.SetRibbonStatus(true);
            _access.SetTerminalStatus(true);
            if (_access.DeviceState == CommunicationState.Online)
            {
                UpdateObserver(TokenSrc(), false);
            }
        }

        public void UpdateUserLevel(RaceAbsLogic.AbsAccess.UserLevel level)
        {
            // Editing is allowed for every licensed level (above None).
            IsUserAllowed = level > UserLevel.None;
        }

        public bool UpdateOfflineUpdater(Dictionary<string, List<MemoryObj>> uplist)
        {
            // Passes the file name with extension, the same form as MemoryObj.FileName, which the
            // base method is given to match entries.
            return UpdateOfflineUpdater(_fileName, uplist);
        }

        public void DumpMetatData()
        {
            GetDumpData();
        }

        #endregion

        /// <summary>Detaches the page from the facade and the access manager.</summary>
        public void DisposeSubControls()
        {
            // All three handlers are removed, including the one attached to ImportCompleted.
            // Setting the fields to null makes a second call skip these steps; only the base
            // DisposeSubControls runs again.
            if (_facade != null)
            {
                _facade.ReadParameterCompleted -= _facade_ReadParameterCompleted;
                _facade.WriteParameterCompleted -= _facade_WriteParameterCompleted;
                _facade.ImportCompleted -= _facade_WriteParameterCompleted;
                _facade = null;
            }

            if (_access != null)
            {
                _access.UnregisterObserver(this);
                _access.UnRegisterLayoutObserver(this);
                _access = null;
            }

            // Releases the page's sub-controls through the base class after the page itself is
            // detached.
            DisposeSubControls(this);
        }

        /// <summary>The page's tab is removed.</summary>
        public void Dispose()
        {
            DisposeSubControls();
        }
    }
}

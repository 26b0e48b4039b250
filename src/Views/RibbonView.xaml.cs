/*
 * Relays state from the AbsAccessManager singleton into bindable properties of a WPF ribbon
 * control, and runs the ribbon's commands: import, export, delivery check, parameter check,
 * license reading and layout reload. The control is its own DataContext. The constructor
 * subscribes to manager and protocol-facade events, and their handlers write properties that raise
 * PropertyChanged for the XAML bindings. Long operations go to PerformanceUtils.DoAsync, show the
 * loading overlay through ShowDecorator, and post message boxes back with Dispatcher.BeginInvoke.
 * An import finishes in two steps: the string returned by the load is stored in loadImportResult,
 * then ImportListener's GlobalImportCompleted reads that field to pick the final message. Layout
 * reloads funnel through ApplyNewLayout, which the _applyNewLayoutRunning flag keeps to one queued
 * run at a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DevExpress.Xpf.Bars;
using DevExpress.Xpf.Core;
using DevExpress.Xpf.WindowsUI;
using Microsoft.Win32;
using RaceAbsLogging;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.ImportFiles;
using RaceAbsLogic.Interfaces;
using RaceAbsLogic.Response;
using RaceAbsLogic.VersionHandler;
using RaceAbsViewMvvm.Helpers;
using RaceAbsViewMvvm.UserControls;
using System.Threading;
using RaceAbsModel.Utils;

namespace RaceAbsViewMvvm.Views
{
    public partial class RibbonView : UserControl, INotifyPropertyChanged
    {
        #region Variables

        private readonly Logger _mylog = Logger.GetLogger();
        /// <summary>
        /// Set once in the constructor from AbsAccessManager.Instance(). Every state read, command
        /// and event subscription in this control goes through it.
        /// </summary>
        private AbsAccessManager _access;
        /// <summary>
        /// Backs UserLevelPath. The constructor first fills it with the enum name of the user
        /// level, then UpdateUserLevelDisplay replaces it with the manager's UserLevelDisplay text.
        /// </summary>
        private string _userlevel;

        #endregion

        /// <summary>
        /// Backs UserLevelProperty. Its setter derives IsUserLevelAllowed, IsUserFlashAllowed and
        /// OEMTabVisible from this value, so change it through the property to keep those three in
        /// step.
        /// </summary>
        private UserLevel userLevelLicense;
        private bool changeUserLevel;
        private bool flashUserLevel;
        private string importComment;
        private bool _showDeco;
        private string exportComment;
        private string integrityComment;
        private string licenseResultLabel;
        private Brush licenseLabelBackgroundColor;
        private string warningHightLightLabel;
        /// <summary>
        /// Holds the string returned by the latest Load or ImportXl call. It is reset to "True"
        /// before each import and set to "False" when the load throws.
        /// RibbonView_GlobalImportCompleted compares it, ignoring case, with "True" and "False" to
        /// choose its message, so it must be written before that event is handled.
        /// </summary>
        private string loadImportResult = "True";
        private string integrityResult;
        private string importResult;
        /// <summary>
        /// Counts reloads started by ApplyNewLayout. While it is still 0 and the device's layout id
        /// is known, the first reload runs without the confirmation prompt.
        /// </summary>
        private int layoutincreamentCounter;
        private bool _ribbonItemDisplayStatus = true;
        private bool _ribbonTerminalDisplayStatus = true;
        private bool _applyNewLayoutRunning;
        private object _lockObj = new object();
        private VersionMap _versionMapItem;
        private string _selectedThemeName;
        /// <summary>
        /// Re-entry guard for _access_CanBaudRateModified. While it is false, further baud-rate
        /// notifications are dropped rather than queued. It stays false until the power-cycle
        /// prompt is answered with OK.
        /// </summary>
        private bool _allowCanDisplay = true;
        /// <summary>
        /// Starts true, but the constructor immediately overwrites it through CheckLicenseDisplay
        /// according to whether the license files are present.
        /// </summary>
        private bool _licenseDisplay = true;
        private bool _oemTabVisible;
        private bool _isLicenseDetailsEnabled;
        /// <summary>
        /// Assumed offline until CommunicationStateChanged reports a state. Any state other than
        /// Offline then clears it.
        /// </summary>
        private bool isDeviceOffline = true;
        private string _loadingDecoText = "Loading...";

        /// <summary>
        /// Folder names of the available layouts, filled once in the constructor. ApplyNewLayout
        /// looks up the "_"-prefixed layout id in the manager's list, not in this copy.
        /// </summary>
        private string[] layoutList;
        private List<VersionMap> layoutDisplayList;
        private string[] themeList;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Constructs the ribbon. A failing InitializeComponent is logged as fatal and construction
        /// carries on, so the event wiring and initial state are still set up. Event handlers are
        /// attached before the initial values are read, so a change raised during the reads is not
        /// missed.
        /// </summary>
        public RibbonView()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                _mylog.Fatal(ex.Message, ex);
            }

            _access = AbsAccessManager.Instance();
            _access.RibbonStatusChanged += _access_RibbonStatusChanged;
            _access.TerminalStatusChanged += _access_TerminalStatusChanged;
            _access.GetConnectedProtocolFacade().DeviceNotAckowledging += RibbonView_DeviceNotAckowledging;
            _access.CanBaudRateModified += _access_CanBaudRateModified;
            _access.GetConnectedProtocolFacade().ApplicationPathChanged += RibbonView_ApplicationPathChanged;
            _access.CommunicationStateChanged += _access_CommunicationStateChanged;

            _access.ShowSplashScreenEvent += _access_ShowSplashScreenEvent;
            _access.PropertyChanged += _access_PropertyChanged;

            // The enum name is only a placeholder: UpdateUserLevelDisplay at the end of the
            // constructor replaces it with the manager's display text.
            _userlevel = _access.GetUserLevel.ToString();
            userLevelLicense = _access.GetUserLevel;
            // Only levels ordered above Author may change the user level. Author itself and
            // anything below it give false.
            IsUserLevelAllowed = userLevelLicense > UserLevel.Author;
            IsUserFlashAllowed = _access.FlashApplicationEnabled;
            CheckLicenseDisplay();
            // The control binds to itself, so every RaisePropertyChanged call here drives the
            // ribbon's XAML directly. Values set on properties before this line are picked up when
            // the DataContext is assigned.
            DataContext = this;
            // Reads the theme of the first open window and stores it in both the field and
            // _access.ThemeName. Writing the field directly bypasses the SelectedThemeName setter,
            // so no theme is re-applied to the windows at startup.
            _selectedThemeName = _access.ThemeName = ThemeManager.GetThemeName(Application.Current.Windows[0]);
            LayoutList = _access.GetLayoutList();
            LayoutDisplayList = _access.GetLayoutCustomDisplyList();
             // Offers only theme names that start with "Office" and do not contain "Touch"; any
             // Office theme whose name includes Touch is left out.
             ThemeList = Theme.Themes.Where(x => !x.Name.Contains("Touch") && x.Name.StartsWith("Office")).Select(y => y.Name).ToArray();
            // Initial pull of the license text and user-level label. _access_PropertyChanged
            // refreshes them only when the manager later reports a change.
            UpdateLicenseResult();
            UpdateUserLevelDisplay();
        }

        /// <summary>
        /// Routes manager property notifications by name to the matching refresh. The names must
        /// match the manager's PropertyChanged strings exactly; any other name is ignored.
        /// </summary>
        private void _access_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "LicenseProperties":
                    UpdateLicenseResult();
                    break;

                case "WarningHighLightMessage":
                    UpdateWarningMessage();
                    break;

                case "UserLevelDisplay":
                    UpdateUserLevelDisplay();

                    break;
                case "FlashApplicationEnabled":
                    IsUserFlashAllowed = _access.FlashApplicationEnabled;
                    break;
                default:

                    break;
            }
        }

        private void UpdateUserLevelDisplay()
        {
            UserLevelPath = _access.UserLevelDisplay;
        }

        private void UpdateWarningMessage()
        {
            WarningHightLightLabel = _access.WarningHighLightMessage;
        }

        /// <summary>
        /// Builds a multi-line license summary. The owner line appears only when the "Name" key
        /// exists, and the expiry line only when "AppExpirationDate" exists. The status line from
        /// LicenseReadInfo always comes last and has no trailing newline. The license-details
        /// button is enabled only when an expiry date is present.
        /// </summary>
        private void UpdateLicenseResult()
        {
            StringBuilder licenseResult = new StringBuilder();
            if (_access.LicenseProperties.ContainsKey("Name"))
            {
                licenseResult.Append("License Owner               --> " +
                                     _access.LicenseProperties["Name"] + "\n");
            }

            if (_access.LicenseProperties.ContainsKey("AppExpirationDate"))
            {
                licenseResult.Append("Valid till                         --> " +
                                     _access.LicenseProperties["AppExpirationDate"] + "\n");
                IsLicenseDetailsEnabled = true;
            }
            else
            {
                IsLicenseDetailsEnabled = false;
            }

            licenseResult.Append("License status                --> " + _access.LicenseReadInfo);

            LicenseResultLabel = licenseResult.ToString();
            // Colours by the numeric value of the user level: any level whose enum value is 1 or
            // more gives light green, and a level with value 0 gives yellow.
            if ((int)_access.GetUserLevel >= 1)
                LicenseLabelBackgroundColor = Brushes.LightGreen;
            else
                LicenseLabelBackgroundColor = Brushes.Yellow;
        }

        /// <summary>
        /// Lets the manager open or close the loading overlay. When it is shown, the event's custom
        /// text becomes the overlay caption.
        /// </summary>
        private void _access_ShowSplashScreenEvent(object sender, DecoratorEventsArgs e)
        {
            if (e.ShowDecorator)
            {
                ShowSafeSplashScreen(e.CustomText);
            }
            else
            {
                CloseSafeSplashScreen();
            }
        }

        private void _access_TerminalStatusChanged(object sender, bool e)
        {
            // Goes through the property setter, which also requires an ASAM-or-later protocol, so
            // a true from the manager can still store false.
            RibbonTermianlDisplayStatus = e;
        }

        /// <summary>
        /// Tracks online or offline state for the bindings. On going offline with an ASAM-or-later
        /// protocol, it also makes sure an application (layout) path is set and syncs the layout
        /// combo to that path.
        /// </summary>
        private void _access_CommunicationStateChanged(object sender, DeviceStateArgs e)
        {
            switch (e.DeviceStateObj)
            {
                // Offline is the only state that sets IsDeviceOffline. Online, and every state not
                // listed through the default label, mark the device as not offline.
                case CommunicationState.Online:
                default:
                    IsDeviceOffline = false;
                    break;
                case CommunicationState.Offline:
                    IsDeviceOffline = true;
                    if (_access.GetConnectedProtocol >= RaceAbsModel.DeviceService.RaceAbs_Protocol.ASAM)
                    {
                        if (string.IsNullOrEmpty(_access.GetConnectedProtocolFacade().ApplicationPath) || _access.GetConnectedProtocolFacade().ApplicationPath == _access.GetConnectedProtocolFacade().ApplicationCommonPath())
                        {
                            // With no layout path yet (none, or the data folder the facade
                            // starts with), the offline default is the layout whose
                            // Version_Number_End contains "*". Its "_"-prefixed id folder under
                            // the common path becomes the application path.
                            var defaultLayout = _access.GetLayoutCustomDisplyList().Find(x => x.Version_Number_End.Contains("*"));
                            _access.SetApplicationPath(Path.Combine(_access.GetConnectedProtocolFacade().ApplicationCommonPath(), "_" + defaultLayout.Layout_Id.ToString()));
                        }
                        // Path.GetFileName takes the last folder of the application path, for
                        // example "_12" from a path ending in "\_12", and looks up its version
                        // map. Assigning VersionMapItem while offline also writes SWLayoutMapId,
                        // and calls SetApplicationPath only if the path differs.
                        VersionMapItem = VersionMapHandler.GetInstance(_access).GetValidVersionMapForId(Path.GetFileName(_access.GetConnectedProtocolFacade().ApplicationPath));

                    }

                    break;
            }

        }


        /// <summary>
        /// Queues a layout rebuild on the UI dispatcher. AppPathChanged only adds the "version
        /// change found" wording to the prompt. A call made while a rebuild is queued or running
        /// does nothing, so path changes that arrive during that time do not start their own
        /// rebuild.
        /// </summary>
        private void ApplyNewLayout(bool AppPathChanged = false)
        {

            if (!_applyNewLayoutRunning)
            {
                // Set before the reload is queued, so a second path change that comes before it
                // runs finds it running and queues no second reload.
                _applyNewLayoutRunning = true;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    string applicationChangerMessage = string.Empty;
                    string layoutNotFoundMessage = string.Empty;
                    try
                    {
                        _applyNewLayoutRunning = true;

                        // The note in the prompt depends on state: online, the values will be read
                        // again from the device; offline, the stored calibration values will be
                        // cleared. Any other state adds no note.
                        if (_access.DeviceState == CommunicationState.Online)
                        {
                            _access.GetLayoutList();
                            // Online only: if the device reports a layout id with no "_"-prefixed
                            // folder in the layout list, a warning is added. For example,
                            // SWLayoutMapId "7" with no "_7" entry. An empty id skips this check.
                            if (!_access.GetLayoutList().Contains("_" + _access.SWLayoutMapId)
                                && !string.IsNullOrEmpty(_access.SWLayoutMapId))
                            {
                                layoutNotFoundMessage =
                                    $"RaceABS does not recognize this Application Parameter Set Version ({_access.SWLayoutMapId}). Loading default layout (1)";
                            }

                            applicationChangerMessage = "The calibration values will be read again";
                        }

                        else if (_access.DeviceState == CommunicationState.Offline)
                            applicationChangerMessage =
                                "The offline calibration values will be cleared, please press cancel and make a backup if required";


                        // Prompts on every rebuild after the first, and on the first one too if
                        // the device's layout was not found. Example: the first rebuild (counter
                        // 0) with a recognised layout goes straight to loading without asking.
                        if (layoutincreamentCounter > 0 || !string.IsNullOrEmpty(layoutNotFoundMessage))
                        {
                            string appSwchangemsg = AppPathChanged ? "Application Parameter Set version change found, " : string.Empty;
                            // Assembles the prompt. The "change found" prefix appears only when
                            // the path changed and a layout id is known. The not-found warning
                            // goes on its own line. The reload question and the state-specific
                            // note are always included.
                            string customMessage = $"{(!string.IsNullOrEmpty(_access.SWLayoutMapId) ? appSwchangemsg : string.Empty)}" +
                                                   $"{(!string.IsNullOrEmpty(layoutNotFoundMessage) ? Environment.NewLine + layoutNotFoundMessage : string.Empty)}" +
                                                   $"{(string.Empty + Environment.NewLine + "Do you want to reload the layout for this current software? " + Environment.NewLine + applicationChangerMessage)}";
                            if (WinUIMessageBox.Show(Application.Current.MainWindow,
                                    customMessage,
                                    "Application software version changed !!!", MessageBoxButton.OKCancel,
                                    MessageBoxImage.Question) ==
                                MessageBoxResult.Cancel)
                            {
                                // On Cancel, the facade's path is put back to
                                // PreviousApplicationPath and nothing is rebuilt. The finally
                                // block still closes the overlay, signals
                                // NotifyReloadLayoutComplete, clears the running flag and re-syncs
                                // VersionMapItem.
                                _access.GetConnectedProtocolFacade().ApplicationPath = _access.PreviousApplicationPath;
                                return;
                            }
                            // Backend XML files are refreshed only after the user confirms. A
                            // silent first rebuild skips this call.
                            _access.GetConnectedProtocolFacade().UpdateBackendXmls();

                        }

                        ShowSafeSplashScreen("Loading...");
                        // Incremented before the rebuild is notified, so even a rebuild that
                        // throws counts, and later path changes will prompt.
                        layoutincreamentCounter++;

                        _mylog.Info("Begin layout notification");
                        _access.NotifyRebuildLayout();
                        // Observers are asked to refresh values only when online. Offline there is
                        // no device to read from.
                        if (_access.DeviceState == CommunicationState.Online)
                            _access.NotifyUpdateObservers();

                    }
                    catch (Exception lex)
                    {
                        // The overlay is closed here and again in finally. Closing twice only sets
                        // ShowDecorator to false a second time.
                        CloseSafeSplashScreen();
                        MessageBox.Show("Layout rebuild unsuccessful because of the following error " + lex.Message);

                        _mylog.Error(lex.Message, lex);
                    }
                    finally
                    {
                        CloseSafeSplashScreen();
                        _access.NotifyReloadLayoutComplete();
                        _applyNewLayoutRunning = false;
                        // Runs on every path through the lambda, including Cancel and errors, so
                        // the combo reflects whatever application path is current afterwards.
                        VersionMapItem = VersionMapHandler.GetInstance(_access).GetValidVersionMapForId(Path.GetFileName(_access.GetConnectedProtocolFacade().ApplicationPath));

                    }
                }));
            }
        }

        /// <summary>
        /// The facade reports a new application path, so the rebuild runs with the version-change
        /// wording in its prompt.
        /// </summary>
        private void RibbonView_ApplicationPathChanged(object sender, EventArgs e)
        {
            ApplyNewLayout(true);
        }

        /// <summary>
        /// Handles a baud-rate change named by key e. A key missing from BaudRateMap only reopens
        /// the guard. A known key is always stored through SetBaudRate. It is sent to the device,
        /// followed by a power-cycle prompt, only when online and the rate differs from the current
        /// hardware rate.
        /// </summary>
        private void _access_CanBaudRateModified(object sender, string e)
        {
            if (_allowCanDisplay)
            {
                _allowCanDisplay = false;
                if (_access.BaudRateMap.ContainsKey(e))
                {
                    _access.SetBaudRate(_access.BaudRateMap[e]);
                    if (_access.DeviceState == CommunicationState.Online && _access.BaudRateMap[e] !=
                        _access.CurrentHardware.GetBaudRate)
                    {
                        _access.GetConnectedProtocolFacade().SetCanBaudRate(_access.BaudRateMap[e]);
                        // The prompt is posted to the dispatcher, so this handler returns before
                        // the user answers. Only an OK result reopens _allowCanDisplay.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (WinUIMessageBox.Show(Application.Current.MainWindow,
                                    "Diagnostic CAN Baudrate has been modified, please perform a power-cycle to connect with the updated Baudrate and then press Ok.",
                                    "Power Cycle Information - CAN Baudrate change",
                                    MessageBoxButton.OK, MessageBoxImage.Asterisk) == MessageBoxResult.OK)
                            {
                                _allowCanDisplay = true;
                            }
                        }));
                        // The prompt is only queued; the guard stays closed until it is answered.
                        return;
                    }
                }

                _allowCanDisplay = true;
            }
        }

        /// <summary>
        /// Shows the license ribbon items only if both files are present. The paths are relative,
        /// so File.Exists resolves them against the process's current working directory.
        /// </summary>
        private void CheckLicenseDisplay()
        {
            if (File.Exists(@".\ExpSigner.dll") && File.Exists(@"ACX.ULM.License.exe"))
                RibbonLicenseDisplayStatus = true;
            else
            {
                RibbonLicenseDisplayStatus = false;
            }
        }
        /// <summary>
        /// When the device stops acknowledging: in offline mode, the facade's offline blockers are
        /// reset. The loading overlay is closed in every state so the UI does not stay blocked.
        /// </summary>
        private void RibbonView_DeviceNotAckowledging(object sender, string e)
        {
               _mylog.Info("Closing any executing ribbons in view");
            if (_access.DeviceState == CommunicationState.Offline)
            {
               _mylog.Debug("Closing any executing ribbons in view");
                _access.GetConnectedProtocolFacade().ResetOfflineBlockers();
            }

            CloseSafeSplashScreen();
        }

        private void _access_RibbonStatusChanged(object sender, bool e)
        {
            RibbonItemDisplayStatus = e;
        }

        #region Properties

        /// <summary>
        /// The change notification is raised in both states, so the combo shows the layout that a
        /// reload selects while online too. Selecting an item while offline also makes its layout
        /// id the active SWLayoutMapId and moves the application path to the layout's folder;
        /// online, or with no item, only the selection is kept.
        /// </summary>
        public VersionMap VersionMapItem
        {
            get
            {
                return _versionMapItem;
            }
            set
            {
                _versionMapItem = value;
                RaisePropertyChanged("VersionMapItem");
                if (_access.DeviceState == CommunicationState.Offline && value != null)
                {
                    _access.SWLayoutMapId = value.Layout_Id.ToString();
                    // SetApplicationPath is called only when the layout's "_"-prefixed folder
                    // under the common path differs from the current path. Reselecting the layout
                    // already in use leaves the path alone.
                    if (!_access.GetConnectedProtocolFacade().ApplicationPath.Equals(Path.Combine(_access.GetConnectedProtocolFacade().ApplicationCommonPath(), "_" + value.Layout_Id.ToString())))
                    {
                        _access.SetApplicationPath(Path.Combine(_access.GetConnectedProtocolFacade().ApplicationCommonPath(), "_" + value.Layout_Id.ToString()));
                    }
                }
            }
        }


        /// <summary>
        /// Applies a theme to every open window. Setting the current name again does nothing.
        /// Spaces are removed before the name is passed to ThemeManager, and the windows are walked
        /// from last to first, skipping null entries. The field, _access.ThemeName and the
        /// notification are updated only after all windows are themed. On any exception, including
        /// a null value reaching Replace, the error is logged and the previous name stays.
        /// </summary>
        public string SelectedThemeName
        {
            get
            {
                return _selectedThemeName;
            }
            set
            {
                if (_selectedThemeName == null || !_selectedThemeName.Equals(value))
                {
                    try
                    {
                        string themeName = value.Replace(" ", "");
                        for (int i = Application.Current.Windows.Count - 1; i >= 0; i--)
                        {
                            if (Application.Current.Windows[i] != null)
                            {
                                ThemeManager.SetThemeName(Application.Current.Windows[i],themeName);
                            }
                        }
                        ThemeManager.GetThemeName(Application.Current.Windows[0]);
                        _selectedThemeName = value;
                        _access.ThemeName = value;
                        RaisePropertyChanged("SelectedThemeName");
                    }
                    catch (Exception e)
                    {
                        _mylog.Error("Setting theme failed ", e);
                    }
                }
            }
        }

        /// <summary>
        /// Holds the user-level text shown in the ribbon. It is set from the enum name in the
        /// constructor and from _access.UserLevelDisplay afterwards.
        /// </summary>
        public string UserLevelPath
        {
            get
            {
                return _userlevel;
            }
            set
            {
                _userlevel = value;
                RaisePropertyChanged("UserLevelPath");
            }
        }

        /// <summary>
        /// Multi-line header summary of the last imported or delivery-checked file. Each of those
        /// operations clears it when it starts, and error branches reset it to empty.
        /// </summary>
        public string ImportedComment
        {
            get
            {
                return importComment;
            }
            set
            {
                importComment = value;
                RaisePropertyChanged("ImportedComment");
            }

        }

        /// <summary>
        /// Header summary of the last parameter check. The parameter check and the license read
        /// both clear it.
        /// </summary>
        public string IntegrityComment
        {
            get
            {
                return integrityComment;
            }
            set
            {
                integrityComment = value;
                RaisePropertyChanged("IntegrityComment");
            }

        }

        public string LicenseResultLabel
        {
            get
            {
                return licenseResultLabel;
            }
            set
            {
                licenseResultLabel = value;
                RaisePropertyChanged("LicenseResultLabel");
            }

        }



        public Brush LicenseLabelBackgroundColor
        {
            get
            {
                return licenseLabelBackgroundColor;
            }
            set
            {
                licenseLabelBackgroundColor = value;
                RaisePropertyChanged("LicenseLabelBackgroundColor");
            }

        }

        /// <summary>
        /// The setter ignores every value while the connected protocol is Unknown or below: the old
        /// value stays and no notification is raised. For example, IsUserFlashAllowed turning true
        /// before any protocol is connected leaves the tab hidden.
        /// </summary>
        public bool OEMTabVisible
        {
            get
            {
                return _oemTabVisible;


            }

            set
            {
                if (_access.GetConnectedProtocol > RaceAbsModel.DeviceService.RaceAbs_Protocol.Unknown)
                {
                    _oemTabVisible = value;
                    RaisePropertyChanged("OEMTabVisible");
                }
            }

        }

        public string WarningHightLightLabel
        {
            get
            {
                return warningHightLightLabel;
            }
            set
            {
                warningHightLightLabel = value;
                RaisePropertyChanged("WarningHightLightLabel");
            }

        }

        public string IntegrityResult
        {
            get
            {
                return integrityResult;
            }
            set
            {
                integrityResult = value;
                RaisePropertyChanged("IntegrityResult");
            }

        }

        /// <summary>
        /// Result text shown for import, delivery check and diagnostic-file linking. It is written
        /// from DoAsync lambdas and from facade and listener events as well as from button
        /// handlers.
        /// </summary>
        public string ImportResult
        {
            get
            {
                return importResult;
            }
            set
            {
                importResult = value;
                RaisePropertyChanged("ImportResult");
            }

        }


        public bool IsUserLevelAllowed
        {
            get
            {
                return changeUserLevel;
            }
            set
            {
                changeUserLevel = value;
                RaisePropertyChanged("IsUserLevelAllowed");
            }

        }


        /// <summary>
        /// Setting true also asks for the OEM tab to be shown, subject to the protocol check in
        /// OEMTabVisible. Setting false does not hide the tab.
        /// </summary>
        public bool IsUserFlashAllowed
        {
            get
            {
                return flashUserLevel;
            }
            set
            {
                flashUserLevel = value;
                if (flashUserLevel)
                {
                    this.OEMTabVisible = true;
                }
                RaisePropertyChanged("IsUserFlashAllowed");
            }

        }

        /// <summary>
        /// Computed on every read from the protocol and RibbonItemDisplayStatus, with no stored
        /// value of its own.
        /// </summary>
        public bool IsReloadLayoutPEDVisible
        {
            get
            {
                return _access.GetConnectedProtocol >= RaceAbsModel.DeviceService.RaceAbs_Protocol.ASAM && RibbonItemDisplayStatus;
            }
        }

        public bool IsLicenseDetailsEnabled
        {
            get
            {
                return _isLicenseDetailsEnabled;
            }
            set
            {
                _isLicenseDetailsEnabled = value;
                RaisePropertyChanged("IsLicenseDetailsEnabled");
            }
        }

        public bool IsDeviceOffline
        {
            get { return isDeviceOffline; }
            set { isDeviceOffline = value;
                RaisePropertyChanged("IsDeviceOffline");
            }
        }

        /// <summary>
        /// The constructor fills it once from the manager.
        /// </summary>
        public string[] LayoutList
        {
            get
            {
                return layoutList;
            }
            set
            {
                layoutList = value;
                RaisePropertyChanged("LayoutList");
            }

        }

        /// <summary>
        /// VersionMap entries for the layout combo. The entry whose Version_Number_End contains "*"
        /// is the offline default picked in _access_CommunicationStateChanged.
        /// </summary>
        public List<VersionMap> LayoutDisplayList
        {
            get
            {
                return layoutDisplayList;
            }
            set
            {
                layoutDisplayList = value;
                RaisePropertyChanged("LayoutDisplayList");
            }

        }

        /// <summary>
        /// Names offered by the theme selector, filtered in the constructor. Choosing one goes
        /// through SelectedThemeName.
        /// </summary>
        public string[] ThemeList
        {
            get
            {
                return themeList;
            }
            set
            {
                themeList = value;
                RaisePropertyChanged("ThemeList");
            }

        }



        /// <summary>
        /// Drives the loading overlay. Only ShowSafeSplashScreen and CloseSafeSplashScreen write
        /// it.
        /// </summary>
        public bool ShowDecorator
        {
            get { return _showDeco; }
            set
            {
                _showDeco = value;
                RaisePropertyChanged("ShowDecorator");
            }
        }

        /// <summary>
        /// Setting the level recomputes the three dependent flags in order, so the last assignment
        /// decides the OEM tab. Example: at Base level with flashing enabled, IsUserFlashAllowed
        /// first shows the tab, then OEMTabVisible is set false because Base is not above Base. No
        /// change notification is raised for this property itself.
        /// </summary>
        public UserLevel UserLevelProperty
        {
            get
            {
                return userLevelLicense;
            }
            set
            {
                userLevelLicense = value;
                IsUserLevelAllowed = userLevelLicense > UserLevel.Author;
                IsUserFlashAllowed = _access.FlashApplicationEnabled;
                OEMTabVisible = userLevelLicense > UserLevel.Base;
            }
        }

        public bool RibbonItemDisplayStatus
        {
            get { return _ribbonItemDisplayStatus; }
            set
            {
                _ribbonItemDisplayStatus = value;
                RaisePropertyChanged("RibbonItemDisplayStatus");
            }
        }

        /// <summary>
        /// The stored value is the requested value AND an ASAM-or-later protocol. For example, true
        /// with an older protocol stores false.
        /// </summary>
        public bool RibbonTermianlDisplayStatus
        {
            get { return _ribbonTerminalDisplayStatus; }
            set
            {
                _ribbonTerminalDisplayStatus = value && _access.GetConnectedProtocol >= RaceAbsModel.DeviceService.RaceAbs_Protocol.ASAM;
                RaisePropertyChanged("RibbonTermianlDisplayStatus");
            }
        }

        public bool RibbonLicenseDisplayStatus
        {
            get { return _licenseDisplay; }
            set
            {
                _licenseDisplay = value;
                RaisePropertyChanged("RibbonLicenseDisplayStatus");
            }
        }


        /// <summary>
        /// Forwards to RibbonTermianlDisplayStatus, so both names share
        /// _ribbonTerminalDisplayStatus and its protocol check. Change notification is raised only
        /// under the name RibbonTermianlDisplayStatus.
        /// </summary>
        public bool RibbonTerminalDisplayStatus
        {
            get { return RibbonTermianlDisplayStatus; }
            set { RibbonTermianlDisplayStatus = value; }
        }


        /// <summary>
        /// Passed as the comment to both Export and ExportXl. The export lambdas read the field
        /// when they run, not when the button is clicked.
        /// </summary>
        public string ExportComment
        {
            get
            {
                return exportComment;
            }
            set
            {
                exportComment = value;
                RaisePropertyChanged("ExportComment");
            }
        }

        /// <summary>
        /// Caption of the loading overlay. ShowSafeSplashScreen sets it before showing the overlay.
        /// </summary>
        public string LoadingDecoratorText
        {
            get { return _loadingDecoText; }
            set { _loadingDecoText = value;
                RaisePropertyChanged("LoadingDecoratorText");
            }
        }

        #endregion

        /// <summary>
        /// The handler is copied to a local before the null check, so a subscriber removed between
        /// the check and the call cannot cause a null invocation. Properties are also set inside
        /// DoAsync lambdas, so handlers run on whichever thread sets the property.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                PropertyChangedEventArgs eventArgs = new PropertyChangedEventArgs(propertyName);
                handler(this, eventArgs);
            }
        }

        /// <summary>
        /// Sets the caption first so the overlay never appears with the previous text. Exceptions
        /// from the property setters are logged as warnings and not rethrown, so callers can use
        /// this inside try and finally blocks without masking their own errors.
        /// </summary>
        private void ShowSafeSplashScreen(string customText = "Loading...")
        {
            try
            {
                _mylog.Debug($"Showing safe splash screen -->{customText}");
                LoadingDecoratorText = customText;
                ShowDecorator = true;
            }
            catch (Exception e)
            {
                _mylog.Warn($"Error while showing the splash screen {e.Message}", e);
            }

        }

        /// <summary>
        /// Safe to call repeatedly. Several handlers close the overlay in both catch and finally,
        /// and each extra call just sets ShowDecorator to false again.
        /// </summary>
        private void CloseSafeSplashScreen()
        {

            try
            {
                _mylog.Debug("Closing safe splash screen");
                ShowDecorator = false;
            }
            catch (Exception e)
            {
                _mylog.Warn($"Error while closing the splash screen {e.Message}", e);
            }
        }

        /// <summary>
        /// Runs a delivery check against a chosen file. It is allowed only when the device is
        /// online or offline. The file dialog runs on the UI thread, and the load and result
        /// handling run inside DoAsync. On success, a report is written next to the chosen file.
        /// </summary>
        private void BDeliveryCheck_OnItemClick(object sender, ItemClickEventArgs e)
        {
            if (_access.DeviceState != CommunicationState.Online && _access.DeviceState != CommunicationState.Offline)
            {
                Dispatcher.Invoke((() =>
                {
                    MessageBox.Show(Application.Current.MainWindow,
                        "Delivery Check operation can be completed only in online / offline mode. Please switch RaceAbs to offline mode if device is not connected",
                        "Delivery Check Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }));

                return;
            }

            OpenFileDialog Dialog =
                new OpenFileDialog()
                {
                    InitialDirectory = _access.GetAbsFilePath.GetCorrectFullPath(), FileName = "RaceAbs",
                    Multiselect = false, Filter = _access.GetConnectedProtocolFacade().ProtocolFilterString(),
                    DefaultExt = _access.GetConnectedProtocolFacade().DeviceName()
                };
            if(Dialog.ShowDialog()!=true)
            {
                return;
            }
            // Taken before the async work starts, so the report is written into the folder of the
            // file the user picked.
            string directoryPath = System.IO.Path.GetDirectoryName(Dialog.FileName);
            ImportedComment = string.Empty;
            ImportResult = string.Empty;
            RaceAbsModel.Utils.PerformanceUtils.DoAsync(() =>
            {
                try
                {
                    ShowSafeSplashScreen("Loading...");
                    string result = "Delivery check not executed";
                    result = _access.Load(Dialog.FileName, true, true, ImportMode.DeliveryCheck);
                    // Load returns "False" for an invalid file, "True" for a completed check, or
                    // another string that is shown to the user as the error text. All comparisons
                    // ignore case.
                    if (result.Equals("False", StringComparison.OrdinalIgnoreCase))
                    {

                        ImportResult = "Result : \nUnable to verify the delivery parameters with the given file";
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            MessageBox.Show(Application.Current.MainWindow,
                                "Selected file is not valid!\n" +
                                "The selected file may have been created with newer RaceABS version.\n" +
                                "Please import again with newer version or request an new file from your support engineer."
                                ,
                                "Delivery check Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }));
                    }

                    else if(!result.Equals("True", StringComparison.OrdinalIgnoreCase))
                    {

                        ImportResult = "Result : \nUnable to verify the delivery related parameters with the given file";
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            MessageBox.Show(Application.Current.MainWindow,
                               result,
                                "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }));
                    }
                    else  if(result.Equals("True", StringComparison.OrdinalIgnoreCase))
                    {

                        IntegrityHeader header = IntegrityHeader.GetInstance();
                        StringBuilder importResult = new StringBuilder();
                        // Base users see the header's License as the creator, and every other
                        // level sees CustomerName. The date is formatted as day-month-year with
                        // dashes.
                        if (_access.GetUserLevel == UserLevel.Base)
                        {
                            importResult.Append(
                                "Created By                --> " + header.License +
                                "\n");
                        }
                        else
                        {
                            importResult.Append(
                                "Created By                --> " + header.CustomerName +
                                "\n");
                        }
                        importResult.Append(
                            "Created On               --> " +
                            header.Date.Date.ToString("dd-MM-yyyy") +
                            "\n");
                        importResult.Append(
                            "Comment                 --> " + header.Comment + "\n" +
                            header.ConnectionState
                        );
                        ImportedComment = importResult.ToString();
                        ImportResult = "Result : \n" + header.Verification;

                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (header.DeliverCheckResult == DeliveryCheckResult.Check_Success)
                                MessageBox.Show(Application.Current.MainWindow,
                                "Result : " + header.Verification, "Delivery check result", MessageBoxButton.OK,
                                MessageBoxImage.Asterisk);
                            else
                                WinUIMessageBox.Show(Application.Current.MainWindow,
                                    "Result : " + header.Verification, "Delivery check result", MessageBoxButton.OK,
                                    MessageBoxImage.Error);
                        }));
                    }

                    // Read in every outcome. An empty delivery string is replaced by a retry note
                    // before it is written or logged.
                    string deliveryString = IntegrityHeader.GetInstance().DeliveryCheckString;
                    if (string.IsNullOrEmpty(deliveryString))
                    {
                            deliveryString = "Unable to generate the delivery string, Import again. ";
                    }
                    try
                    {
                        // A report file is written only when the header reports Check_Success. Its
                        // name is "Delivery_Check_" followed by the BarCode, with no extension
                        // added. A failed check only logs the delivery string at debug level.
                        if (IntegrityHeader.GetInstance().DeliverCheckResult == DeliveryCheckResult.Check_Success)
                        {
                            _mylog.Info("Deliver check successfully completed");
                            File.WriteAllText(Path.Combine(directoryPath,
                                    "Delivery_Check_" + IntegrityHeader.GetInstance().BarCode),
                                    deliveryString);
                            
                        }
                        else
                        {
                            _mylog.Info("Deliver check failed!!!");
                            _mylog.Debug("Deliver check result start");
                            _mylog.Debug(deliveryString);
                            _mylog.Debug("Deliver check result stop");

                        }
                    }

                    catch (Exception exp)
                    {
                        _mylog.Error("Error creating delivery report", exp);
                        CloseSafeSplashScreen();
                    }
                }
                catch (Exception exception)
                {
                    _mylog.Error(exception.Message, exception);
                }
                finally
                {
                    CloseSafeSplashScreen();
                }
            });
        }


        /// <summary>
        /// Imports parameters from a file. It needs the device online or offline, and Base users on
        /// ASAM-or-later protocols who are online must first acknowledge the user-name notice. The
        /// load runs inside DoAsync, and the final result is reported by
        /// RibbonView_GlobalImportCompleted.
        /// </summary>
        private void bImport_ItemClick(object sender, ItemClickEventArgs e)
        {
            if (_access.DeviceState != CommunicationState.Online && _access.DeviceState != CommunicationState.Offline)
            {
                Dispatcher.Invoke((() =>
                {
                    MessageBox.Show(Application.Current.MainWindow,
                        "Import operation can be completed only in online / offline mode. Please switch RaceAbs to offline mode if device is not connected",
                        "Import Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
                return;
            }

            if (_access.GetUserLevel == UserLevel.Base &&
                _access.GetConnectedProtocol >= RaceAbsModel.DeviceService.RaceAbs_Protocol.ASAM &&
                _access.DeviceState == CommunicationState.Online)
            {
                MessageBoxResult resultPrivacy = MessageBoxResult.Cancel;
                // Called on the UI thread, so Dispatcher.Invoke runs the message box synchronously
                // and resultPrivacy holds the user's answer before it is checked.
                Dispatcher.Invoke((() =>
                {
                    resultPrivacy = MessageBox.Show(Application.Current.MainWindow,
                        "For traceability reasons Import operation will save your Windows-NT user name in ABS device. Please click the Ok button to acknowledge and continue.",
                        "User acknowledgement", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk);
                }));
                if (resultPrivacy != MessageBoxResult.OK)
                {
                    return;
                }
            }

            OpenFileDialog Dialog =
                new OpenFileDialog()
                {
                    InitialDirectory = _access.GetAbsFilePath.GetCorrectFullPath(), FileName = "RaceAbs.Export",
                    Multiselect = false, Filter = _access.GetConnectedProtocolFacade().ProtocolFilterString(),
                    DefaultExt = _access.GetConnectedProtocolFacade().DeviceName()
                };
            _mylog.Info("Opening import file");
            if (Dialog.ShowDialog() != true)
            {
                return;
            }
          
            string result = "True";
            // Reset before every import so the completion handler does not read a failure left
            // over from an earlier run.
            loadImportResult = "True";
            ImportedComment = string.Empty;
            ImportResult = string.Empty;
            PerformanceUtils.DoAsync(() =>
            {
                // The load runs on a worker, so its exceptions are caught here, inside the work.
                try
                {
                    ShowSafeSplashScreen("Loading...");
                    // Detaching before attaching keeps exactly one subscription from this control,
                    // however many imports came before. RibbonView_GlobalImportCompleted removes
                    // both subscriptions once it has run.
                    _access.GetConnectedProtocolFacade().ImportCompleted -= _facade_ImportParameterCompleted;
                    _access.GetConnectedProtocolFacade().ImportCompleted += _facade_ImportParameterCompleted;
                    ImportListener.Instance(_access).GlobalImportCompleted -= RibbonView_GlobalImportCompleted;
                    ImportListener.Instance(_access).GlobalImportCompleted += RibbonView_GlobalImportCompleted;
                    result = _access.Load(Dialog.FileName);
                    loadImportResult = result;
                    // A non-"True" result closes the overlay and reports the error at once.
                    // "False" is replaced by the generic invalid-file text, and any other string
                    // gets " \n and try again" appended. On "True", the overlay stays open until
                    // the global completion event closes it.
                    if (!result.Equals("True", StringComparison.OrdinalIgnoreCase))
                    {
                        CloseSafeSplashScreen();
                        ImportResult = "Result : \nParameters cannot be imported";
                        string messageResult = result + " \n and try again";
                        if(result.Equals("False", StringComparison.OrdinalIgnoreCase))
                        {
                            messageResult = "Imported file is not valid!\nThe imported file may not have been created by Ixdalin Motorsport.\nPlease request an new file from your support engineer.";
                        }
                        _mylog.Status("Import did not complete. See errors... ");
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            WinUIMessageBox.Show(Application.Current.MainWindow,
                                messageResult 
                                ,
                                "Import Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        }));
                    }
                }
                catch (System.Exception exp)
                {
                    loadImportResult = "False";
                    _mylog.Error(exp.Message, exp);
                    CloseSafeSplashScreen();
                }
            });
        }

        /// <summary>
        /// Final step of a file or Excel import. The result enum arrives as the sender. Combined
        /// with loadImportResult, it decides the log entry, the ImportResult and ImportedComment
        /// texts, and the message box. A VAF read is started when required on ASAM-or-later
        /// protocols.
        /// </summary>
        private void RibbonView_GlobalImportCompleted(object sender, EventArgs e)
        {
            CloseSafeSplashScreen();
       
            if (_access.GetConnectedProtocol >= RaceAbsModel.DeviceService.RaceAbs_Protocol.ASAM
                && _access.VAFInfoRequired)
            {
                _access.ReadVAFInfo(new CancellationTokenSource());
            }

            ImportListener.Instance(_access).GlobalImportCompleted -= RibbonView_GlobalImportCompleted;
            _access.GetConnectedProtocolFacade().ImportCompleted -= _facade_ImportParameterCompleted;
            GlobalImportResult importResult = (GlobalImportResult)sender;
            if (importResult == GlobalImportResult.Error)
            {
                // On Error, loadImportResult is overwritten with a message. Online states get a
                // connection hint, and a non-empty ImportError from the listener replaces the
                // whole text. Because that text is neither "True" nor "False", the error branch
                // below then shows it.
                loadImportResult =
                    "Import parameters interrupted during the process. Some of the parameters may have been partially updated.";
                if (_access.DeviceState != CommunicationState.Offline)
                {
                    loadImportResult += Environment.NewLine + "Please check the connection and try again";
                }

                if (!string.IsNullOrEmpty(ImportListener.Instance(_access).ImportError))
                {
                    loadImportResult = "The Import failed !!!" +
                                Environment.NewLine + ImportListener.Instance(_access).ImportError;
                }
                _mylog.Error(loadImportResult);
            }
            else if (importResult == GlobalImportResult.Sucess)
            {
                _mylog.Status("Global Import completed successfully");
            }
            else if (importResult == GlobalImportResult.Cancelled)
            {
                _mylog.Status("Global Import cancelled by the user");
            }
            else if (importResult == GlobalImportResult.Rejected)
            {
                _mylog.Status("Global Import rejectd as the file is corrupt or empty");
            }

            ImportHeader head = _access.GetImportHeader;

            if (loadImportResult.Equals("False", StringComparison.OrdinalIgnoreCase))
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    WinUIMessageBox.Show(Application.Current.MainWindow,
                        "Imported file is not valid!\n" +
                        "The imported file may not have been created by Ixdalin Motorsport.\n" +
                        "Please request an new file from your support engineer."
                        ,
                        "Import Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
                ImportResult = "Result : \nParameters cannot be imported";
                ImportedComment = string.Empty;
            }
            else if (!loadImportResult.Equals("True", StringComparison.OrdinalIgnoreCase))
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    WinUIMessageBox.Show(Application.Current.MainWindow,
                        loadImportResult 
                        ,
                        "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
                // Shows the header's own ImportResult followed by the failure text. For example,
                // an interrupted online import gives the header text, then the interruption and
                // connection hint.
                ImportResult = "Result : \n" + head.ImportResult + " \n" + loadImportResult;
                ImportedComment = string.Empty;
            }
            else if (loadImportResult.Equals("True", StringComparison.OrdinalIgnoreCase))
            {
                // The summary and result box appear for success, a user cancel or a rejected file.
                // The success text is used only when the header carries no ImportResult of its own.
                if (importResult == GlobalImportResult.Sucess || importResult == GlobalImportResult.Cancelled || importResult == GlobalImportResult.Rejected)
                {
                    // Base users see the header's License as the exporter, and other levels see
                    // CustomerName, matching the delivery and parameter checks.
                    StringBuilder exportedResult = new StringBuilder();
                    if (_access.GetUserLevel == UserLevel.Base)
                    {
                        exportedResult.Append("Exported By          --> " + head.License + "\n");
                    }
                    else
                    {
                        exportedResult.Append("Exported By          --> " + head.CustomerName + "\n");
                    }

                    exportedResult.Append("Exported On         --> " + head.Date.Date.ToString("dd-MM-yyyy") + "\n");
                    exportedResult.Append("Exported Version  --> " + head.Version + "\n");
                    exportedResult.Append("Export Comment  --> " + head.Comment);
                    ImportedComment = exportedResult.ToString();
                    // On success with a non-empty header ImportResult, ImportResult keeps its
                    // current value: the empty string set at the start, or the communication-error
                    // text from _facade_ImportParameterCompleted.
                    if (string.IsNullOrEmpty(head.ImportResult) && importResult == GlobalImportResult.Sucess)
                    {
                        ImportResult = "Import Result : \n Import parameters operation completed successfully";

                    }
                    if (importResult == GlobalImportResult.Cancelled)
                    {
                        ImportResult = "Import Cancelled : \n Import parameters operation Cancelled by the user";
                    }
                    if(importResult == GlobalImportResult.Rejected)
                        ImportResult = "Import Cancelled : \n  Import parameters cancelled as the file is corrupt or empty";
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show(Application.Current.MainWindow,
                              ImportResult, "Import Result", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }));
                }
            }

        }


        /// <summary>
        /// Exports the device parameters to a file. The outer try catches failures in the
        /// synchronous part: the state check, prompts and dialogs. The export itself runs inside
        /// DoAsync, and its result is shown through the dispatcher.
        /// </summary>
        private void bExport_ItemClick(object sender, ItemClickEventArgs e)
        {


            try
            {
                if (_access.DeviceState != CommunicationState.Online && _access.DeviceState != CommunicationState.Offline)
                {
                    this.Dispatcher.Invoke((() =>
                    {
                        MessageBox.Show(Application.Current.MainWindow,
                            "Export operation can be completed only in online/ offline mode. Please switch RaceAbs to offline mode if device is not connected",
                            "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }));

                    return;
                }
                // Below Oem on ASAM-or-later protocols, the user-name notice must be acknowledged
                // in both online and offline state before exporting.
                if (_access.GetUserLevel < UserLevel.Oem && _access.GetConnectedProtocol >= RaceAbsModel.DeviceService.RaceAbs_Protocol.ASAM)
                {

                    MessageBoxResult resultPrivacy = MessageBoxResult.Cancel;
                    this.Dispatcher.Invoke((() =>
                    {
                        resultPrivacy = MessageBox.Show(Application.Current.MainWindow,
                            "For traceability reasons Export operation will save your Windows-NT user name in the generated ABS file. Please click the Ok button to acknowledge and continue.",
                            "User acknowledgement", MessageBoxButton.OKCancel, MessageBoxImage.Asterisk);
                    }));
                    if (resultPrivacy != MessageBoxResult.OK)
                    {
                        return;
                    }
                }

                string buildName = "";
                if (_access.GetConnectedProtocol >= RaceAbsModel.DeviceService.RaceAbs_Protocol.ASAM && _access.GetUserLevel >= UserLevel.Author)
                {

                    // Build information is asked for when online and the manager requires it, and
                    // in every offline export. Closing the dialog without confirming aborts the
                    // export.
                    if ((_access.BuildInfoRequired && _access.DeviceState == CommunicationState.Online) || _access.DeviceState == CommunicationState.Offline)
                    {
                        BuildInfoWindow dlgInput = new BuildInfoWindow()
                        {
                            Width = 500,
                            Owner = Application.Current.MainWindow
                        };
                        ThemeManager.SetThemeName(dlgInput, _access.ThemeName);
                        var result = dlgInput.ShowDialog();
                        if (result == true)
                        {
                            _mylog.Info("Captured build information");

                        }
                        else
                        {
                            MessageBox.Show("Result : Export Aborted/Cancelled.. see status for more Info!!!", "Export Aborted",
                                    MessageBoxButton.OK, MessageBoxImage.Error);
                            return;
                        }
                        buildName = _access.BuildName;

                    }
                }

                var Dialog = new SaveFileDialog()
                {
                    InitialDirectory = _access.GetAbsFilePath.GetCorrectFullPath()
                };
                string fileName = "RaceAbs.Export";

                if (!string.IsNullOrEmpty(buildName))
                {
                    // The build name becomes a suffix of the suggested file name. For example,
                    // build "B12" suggests "RaceAbs.Export_B12".
                    Dialog.FileName = fileName + "_" + buildName;
                }
                else
                {
                    Dialog.FileName = fileName;
                }

                Dialog.Filter = _access.GetConnectedProtocolFacade().ProtocolFilterString();

                Dialog.DefaultExt = _access.GetConnectedProtocolFacade().DeviceName();
                if (Dialog.ShowDialog() == true)
                {

                    PerformanceUtils.DoAsync(() =>
                    {

                        try
                        {
                            ShowSafeSplashScreen("Loading...");

                            // The second argument is true for every level above Base. The export
                            // comment is taken from the exportComment field at the moment the
                            // export runs.
                            var result = _access.Export(Dialog.FileName, _access.GetUserLevel > UserLevel.Base, true,
                                exportComment);

                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (!result.Equals("True", StringComparison.OrdinalIgnoreCase))
                                {
                                    WinUIMessageBox.Show(Application.Current.MainWindow,
                                        string.Format("Export failed --> {0}, Check you connection and please try again", result),
                                        "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
                                }
                                else
                                {

                                    // Levels from Oem upward get an extra line saying the file can
                                    // only be imported by newer program versions.
                                    MessageBox.Show(Application.Current.MainWindow,
                                            (String.Format("Export completed Successfully,{0}",
                                                (_access.GetUserLevel >= UserLevel.Oem ? Environment.NewLine + "ATTENTION: This file can only be imported in RaceABS versions from V3.5.3.1 or above" : string.Empty)))
                                        , "Export Complete", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                                }
                            }));
                        }
                        catch (System.Exception exp)
                        {
                            _mylog.Error(exp.Message, exp);
                        }
                        finally
                        {
                            CloseSafeSplashScreen();
                        }
                    });
                }
            }

            catch (System.Exception exp)
            {
                _mylog.Error(exp.Message, exp);
            }

        }

        /// <summary>
        /// Exports the parameters to an .xls file inside DoAsync. Any result other than "true",
        /// compared without case, is shown as the error text. There is a finally but no catch, so
        /// an exception from ExportXl leaves the lambda after the overlay is closed, without a
        /// message box.
        /// </summary>
        private void bExport_xl_ItemClick(object sender, ItemClickEventArgs e)
        {

            if (_access.DeviceState != CommunicationState.Online && _access.DeviceState != CommunicationState.Offline)
            {
                Dispatcher.Invoke((() =>
                {
                    MessageBox.Show(Application.Current.MainWindow,
                        "Export operation can be completed only in online / offline mode. Please try again in offline mode if device is not ready",
                        "Export Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }));

                return;
            }
            SaveFileDialog Dialog = new SaveFileDialog()
            {
                InitialDirectory = _access.GetAbsFilePath.GetCorrectFullPath(), FileName = "RaceAbs.Export",
                Filter = "Excel files (*.xls)|*.xls", DefaultExt = "xls"
            };
            var result = String.Empty;
            if (Dialog.ShowDialog() == true)
            {
                PerformanceUtils.DoAsync(() =>
                {
                    try
                    {
                        ShowSafeSplashScreen("Loading...");

                        result = _access.ExportXl(Dialog.FileName, true, true, exportComment);
                        if (!result.Equals("true", StringComparison.OrdinalIgnoreCase))
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                WinUIMessageBox.Show(Application.Current.MainWindow, result,
                                    "Saving to Excel file error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }));
                        }
                        else
                        {
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                MessageBox.Show(Application.Current.MainWindow,
                                    "Export completed successfully..." + 
                                    (_access.GetUserLevel >= UserLevel.Oem ? Environment.NewLine + "ATTENTION: This file can only be imported in RaceABS versions from V3.5.3.1 or above" : string.Empty)
                                    ,
                                    "Excel Export", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                            }));
                        }
                    }
                    finally
                    {
                        CloseSafeSplashScreen();
                    }
                });
            }
        }

        /// <summary>
        /// Reads the license synchronously on the UI thread. The returned level goes through
        /// UserLevelProperty so the dependent flags update, and then observers are told to refresh.
        /// Any exception propagates to the caller after finally closes the overlay.
        /// </summary>
        private void bLicense_ItemClick(object sender, ItemClickEventArgs e)
        {
            try
            {
                IntegrityComment = string.Empty;
                ShowSafeSplashScreen("Loading...");
                UserLevelProperty = _access.ReadLicense(true);

                _access.NotifyUpdateObservers();

            }

            finally
            {
                CloseSafeSplashScreen();
            }
        }

        private void bLogs_ItemClick(object sender, ItemClickEventArgs e)
        {
            try
            {
                // Opens the application's log folder under the user's roaming application-data
                // folder with the shell. Any failure, such as a missing folder, is shown to the
                // user together with the exception message.
                System.Diagnostics.Process.Start(System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) +
                                                 "\\Ixdalin_Engineering_GmbH\\RaceAbs");
            }
            catch (Exception exp)
            {
                MessageBox.Show(
                    "Unable to open the logs folder. Contact your Ixdalin administrator with this error message -->" +
                    exp.Message, "Open Logs Folder Failed!!!", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void bAbout_ItemClick(object sender, ItemClickEventArgs e)
        {
            // Opened modeless with the current theme applied. The ribbon keeps no reference to the
            // dialog.
            AboutDlg dlgInput = new AboutDlg();
            ThemeManager.SetThemeName(dlgInput, _access.ThemeName);
            dlgInput.Show();
        }

        /// <summary>
        /// With a protocol up to NOT_RACEABS (the KWP units), FPS files are read through readFpsFile;
        /// otherwise XML diagnostic files go through ReadTkWinxErrors. Cancelling returns without
        /// touching the result labels.
        /// </summary>
        private void bFps_ItemClick(object sender, ItemClickEventArgs e)
        {
            OpenFileDialog Dialog = new OpenFileDialog();
            try
            {
                // The dialog starts in the folder of the currently linked diagnostic file.
                Dialog.InitialDirectory = Path.GetDirectoryName(_access.GetDiagFilePath.GetCorrectFullPath());
                if (_access.GetConnectedProtocol <= RaceAbsModel.DeviceService.RaceAbs_Protocol.NOT_RACEABS)
                {
                    Dialog.FileName = Path.GetFileName(_access.GetDiagFilePath);
                    Dialog.Multiselect = false;
                    Dialog.Filter = "FPS files (*.fps)|*.fps|All Files|*.*";
                    Dialog.DefaultExt = "fps";
                    if (Dialog.ShowDialog() == true)
                    {
                        try
                        {
                            ShowSafeSplashScreen("Loading...");
                            _access.readFpsFile(Dialog.FileName);
                        }
                        finally
                        {
                            CloseSafeSplashScreen();
                        }
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    Dialog.FileName = _access.GetDiagFilePath.GetCorrectFullPath();
                    Dialog.Multiselect = false;
                    Dialog.Filter = "XML files (*.xml)|*.xml|All Files|*.*";
                    Dialog.DefaultExt = "xml";
                    // Set before the dialog opens, so the flag is true even if the user cancels.
                    _access.UserFpsOpened = true;
                    if (Dialog.ShowDialog() == true)
                    {
                        try
                        {
                            ShowSafeSplashScreen("Loading...");
                            _access.ReadTkWinxErrors(Dialog.FileName);
                        }
                        finally
                        {
                            CloseSafeSplashScreen();
                        }
                    }
                    else
                    {
                        return;
                    }

                }

                // Reached only after one of the two readers has returned, so the status is not
                // reported when the dialog is cancelled or a reader throws.
                _mylog.Status("Diagnostic file is linked");
                ImportResult = "Result : \nDiagnostic file is linked";
                ImportedComment = string.Empty;
            }
            catch (System.Exception exp)
            {
                CloseSafeSplashScreen();
                _mylog.Fatal(exp.Message, exp);
            }
            finally
            {
                CloseSafeSplashScreen();
            }
        }

        /// <summary>
        /// Checks the device's application (position switch) parameters against a chosen file. An
        /// information box is shown first in both online and offline state. The overlay is closed
        /// as soon as Load returns, before the result is evaluated. An exception from Load leaves
        /// the lambda after finally, without a message box.
        /// </summary>
        private void bIntegrity_ItemClick(object sender, ItemClickEventArgs e)
        {
            OpenFileDialog Dialog =
                new OpenFileDialog()
                {
                    InitialDirectory = _access.GetAbsFilePath.GetCorrectFullPath(), FileName = "RaceAbs",
                    Multiselect = false, Filter = _access.GetConnectedProtocolFacade().ProtocolFilterString(),
                    DefaultExt = _access.GetConnectedProtocolFacade().DeviceName()
                };

            const string ApplicationMessage =
                "Information : This functionality verifies only the Position switch (Application) parameters in the Device.";

            if (_access.DeviceState != CommunicationState.Online && _access.DeviceState != CommunicationState.Offline)
            {
                Dispatcher.Invoke((() =>
                {
                    MessageBox.Show(Application.Current.MainWindow,
                        "Parameter check operation can be completed only in online / offline mode. Please try again in offline mode if device is not ready",
                        "Parameter check Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }));

                return;
            }
            if (_access.DeviceState == CommunicationState.Online || _access.DeviceState == CommunicationState.Offline)
            {
                Dispatcher.Invoke((() =>
                {
                    MessageBox.Show(Application.Current.MainWindow,
                        ApplicationMessage,
                        "Parameter Application Check", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }));
            }
            if (Dialog.ShowDialog() != true)
            {
                return;
            }
            IntegrityComment = string.Empty;
            IntegrityResult = string.Empty;
            PerformanceUtils.DoAsync(() =>
            {
                string result = "Integrity check not executed";
                try
                {
                    ShowSafeSplashScreen("Loading...");
                    result = _access.Load(Dialog.FileName, true, true, ImportMode.ParameterCheck);
                }
                finally
                {
                    CloseSafeSplashScreen();
                }

                if (result.Equals("False", StringComparison.OrdinalIgnoreCase))
                {

                    IntegrityResult = "Result : \nUnable to verify the application parameters with the given file";
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show(Application.Current.MainWindow,
                            "Selected file is not valid!\n" +
                            "The selected file may not have been created by Ixdalin Motorsport.\n" +
                            "Please request an new file from your support engineer."
                            ,
                            "Parameter check Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }));
                }
                else if (!result.Equals("True", StringComparison.OrdinalIgnoreCase))
                {

                    IntegrityResult =
                        "Result : \nUnable to verify the application parameters with the given file";
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MessageBox.Show(Application.Current.MainWindow,
                          result,
                            "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }));
                }
                else if (result.Equals("True", StringComparison.OrdinalIgnoreCase))
                {


                    IntegrityHeader header = IntegrityHeader.GetInstance();
                    StringBuilder importResult = new StringBuilder();
                    if (_access.GetUserLevel == UserLevel.Base)
                    {
                        importResult.Append(
                            "Created By                --> " + header.License +
                            "\n");
                    }
                    else
                    {
                        importResult.Append(
                            "Created By                --> " + header.CustomerName +
                            "\n");
                    }

                    importResult.Append(
                        "Created On               --> " + header.Date.Date.ToString("dd-MM-yyyy") +
                        "\n");
                    importResult.Append("Comment                 --> " + header.Comment + "\n" +
                                        header.ConnectionState);
                    IntegrityComment = importResult.ToString();
                    IntegrityResult = "Result : \n" + header.Verification;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {

                        // Success here depends on ParameterCheckResult, while the delivery check
                        // uses DeliverCheckResult of the same header. Unlike the delivery check,
                        // no report file is written.
                        if (header.ParameterCheckResult == DeliveryCheckResult.Check_Success)
                            MessageBox.Show(Application.Current.MainWindow,
                            "Result : " + header.Verification, "Parameter check result", MessageBoxButton.OK,
                            MessageBoxImage.Asterisk);
                        else
                            WinUIMessageBox.Show(Application.Current.MainWindow,
                                "Result : " + header.Verification, "Parameter check result", MessageBoxButton.OK,
                                MessageBoxImage.Error);

                    }));

                }

            });
        }

        /// <summary>
        /// Subscribed only during an import. It changes ImportResult only when the facade reports
        /// an error; successful completions are summarised by RibbonView_GlobalImportCompleted.
        /// </summary>
        private void _facade_ImportParameterCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            try
            {
                if (e.Error != null)
                {
                    ImportResult =
                        "Result : \n Import interrupted due to error in communication. Some of the parameters may have been partially updated. Please check the connection and try again. ";
                    _mylog.Error(e.Error.Message);

                }
            }
            catch (Exception exp)
            {
                _mylog.Error(exp.Message, exp);
            }
        }

        /// <summary>
        /// Imports parameters from an .xls file. It uses the same event wiring and two-step result
        /// as bImport_ItemClick, but there is no user-name prompt. An exception sets
        /// loadImportResult to "False" so the completion handler shows the invalid-file message.
        /// </summary>
        private void BImportXl_OnItemClick(object sender, ItemClickEventArgs e)
        {
            if (_access.DeviceState != CommunicationState.Online && _access.DeviceState != CommunicationState.Offline)
            {
                Dispatcher.Invoke((() =>
                {
                    MessageBox.Show(Application.Current.MainWindow,
                        "Import operation can be completed only in online / offline mode. Please switch RaceAbs to offline mode if device is not connected",
                        "Import Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }));
                return;
            }

            OpenFileDialog Dialog =
                new OpenFileDialog()
                {
                    InitialDirectory = _access.GetAbsFilePath.GetCorrectFullPath(), FileName = "RaceAbs.Export",
                    Multiselect = false, Filter = "Excel files (*.xls)|*.xls", DefaultExt = "xls"
                };
            if (Dialog.ShowDialog() == true)
            {
                var result = "True";
                loadImportResult = "True";

                ImportedComment = string.Empty;
                ImportResult = string.Empty;
                _mylog.Status("Excel Import started. It may take a while to complete...");
                PerformanceUtils.DoAsync(() =>
                {
                    // The import runs on a worker, so its exceptions are caught here, inside the work.
                    try
                    {
                        ShowSafeSplashScreen("Loading...");
                        _access.GetConnectedProtocolFacade().ImportCompleted -= _facade_ImportParameterCompleted;
                        _access.GetConnectedProtocolFacade().ImportCompleted += _facade_ImportParameterCompleted;
                        ImportListener.Instance(_access).GlobalImportCompleted -= RibbonView_GlobalImportCompleted;
                        ImportListener.Instance(_access).GlobalImportCompleted += RibbonView_GlobalImportCompleted;
                        result = _access.ImportXl(Dialog.FileName);
                        loadImportResult = result;
                        if (result.Equals("False", StringComparison.OrdinalIgnoreCase))
                        {
                            ImportResult = "Result : \nParameters cannot be imported";
                            CloseSafeSplashScreen();
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                MessageBox.Show(Application.Current.MainWindow,
                                    "Imported file is not valid!\n" +
                                    "The imported file may not have been created by Ixdalin Motorsport.\n" +
                                    "Please request an new file from your support engineer."
                                    ,
                                    "Import Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }));
                        }
                        else if (!result.Equals("True", StringComparison.OrdinalIgnoreCase))
                        {
                            // Unlike the file import, the failure text is added to ImportResult
                            // itself, after "Parameters Import Failed :".
                            ImportResult = "Result : \nParameters Import Failed :" + result;
                            CloseSafeSplashScreen();
                            Dispatcher.BeginInvoke(new Action(() =>
                            {
                                MessageBox.Show(Application.Current.MainWindow,
                                    result,
                                    "Import Error", MessageBoxButton.OK, MessageBoxImage.Error);
                            }));
                        }
                    }
                    catch (System.Exception exp)
                    {
                        loadImportResult = "False";
                        CloseSafeSplashScreen();
                        _mylog.Error(exp.Message, exp);
                    }
                });
            }
        }






        private void bPED_ItemClick(object sender, ItemClickEventArgs e)
        {
            // The manager handles the PED/EEPROM action; this control only forwards the click.
            _access.NotifyEEPROMClick();
        }

        private void bTerminal_ItemClick(object sender, ItemClickEventArgs e)
        {
            // Opens the terminal modally with the current theme. The Loaded and Closing handlers
            // are attached per window and removed again when it closes.
            Terminal dlgInput = new Terminal();
            dlgInput.Loaded += TWindow_Loaded;
            dlgInput.Closing += TWindow_Closing;
            ThemeManager.SetThemeName(dlgInput, _access.ThemeName);
            dlgInput.ShowDialog();
        }

        private void TWindow_Closing(object sender, CancelEventArgs e)
        {
            // The sender is cast with as, so a sender that is not a Terminal is ignored and
            // nothing is detached.
            Window win = sender as Terminal;
            if (win != null)
            {
                win.Loaded -= TWindow_Loaded;
                win.Closing -= TWindow_Closing;
            }
        }

        private void TWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Tells the manager the terminal window has finished loading.
            _access.RaiseTerminalLoaded();
        }


        /// <summary>
        /// Reloads the layout for the current state. Below ASAM, the target is the common path
        /// itself. For ASAM and later, offline uses the selected VersionMapItem's folder and online
        /// uses the device's SWLayoutMapId. For example, id "7" gives the common path followed by
        /// "\_7".
        /// </summary>
        private void bRebuild_Layout_ItemClick(object sender, ItemClickEventArgs e)
        {
            string newPathName = _access.GetConnectedProtocolFacade().ApplicationCommonPath();
            if (_access.GetConnectedProtocol >= RaceAbsModel.DeviceService.RaceAbs_Protocol.ASAM)
            {
                if (_access.DeviceState == CommunicationState.Offline)
                {

                    newPathName = Path.Combine(_access.GetConnectedProtocolFacade().ApplicationCommonPath(), "_" + VersionMapItem.Layout_Id.ToString());

                }
                else if (_access.DeviceState == CommunicationState.Online)

                    newPathName = _access.GetConnectedProtocolFacade().ApplicationCommonPath() + @"\_" + _access.SWLayoutMapId;
            }
            // If the target is already the current path, nothing would change, so the rebuild is
            // run directly. Otherwise only the path is set; ApplyNewLayout(true) runs when the
            // facade raises ApplicationPathChanged.
            if (newPathName.Equals(_access.GetConnectedProtocolFacade().ApplicationPath))
            {
                ApplyNewLayout();
            }
            else
            {
                _access.SetApplicationPath(newPathName);
            }
        }


        private void bLicenseDetails_ItemClick(object sender, ItemClickEventArgs e)
        {
            // The manager owns the license-details dialog. The button is enabled only when
            // UpdateLicenseResult found an expiry date.
            _access.ShowLicenseDetailsDialog();
        }

        private void bFlash_ItemClick(object sender, ItemClickEventArgs e)
        {

            // The manager handles flashing; this control only forwards the click.
            _access.NotifyFlashClick();
        }


    }
}

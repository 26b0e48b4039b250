/*
 * Builds, rebuilds and removes the docked pages of the main view (vehicle data, application data,
 * function switches, VAF, flash, EEPROM, testing and ECU info) from the connected protocol, the
 * user level and the OEM licence state of the AbsAccessManager singleton. The constructor
 * subscribes to the manager's events, builds the pages the current state allows and registers the
 * control as an observer. Later manager events run their page work on the control's Dispatcher,
 * mostly queued with BeginInvoke. Page-building code fills _applicationDictionary, which maps page
 * names to tabs so ReadDataLoaded can swap a status icon in each tab header. Null tab-control
 * fields mean a page is not built, and focus handlers pass keyboard focus changes to page contents
 * through IObserver.TabGotFocusObserver.
 */
using DevExpress.Xpf.Core;
using DevExpress.Xpf.Docking;
using DevExpress.Xpf.Docking.Base;
using DevExpress.Xpf.WindowsUI;
using Microsoft.Win32;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Interfaces;
using RaceAbsLogging;
using RaceAbsModel.DeviceService;
using RaceAbsViewMvvm.Helpers;
using RaceAbsViewMvvm.UserControls;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace RaceAbsViewMvvm.Views
{
    /// <summary>
    /// Interaction logic for DockPanelView.xaml
    /// </summary>
    public partial class DockPanelView : UserControl, INotifyPropertyChanged, RaceAbsLogic.Interfaces.IObserver
    {
        /// <summary>
        /// Raised only through RaisePropertyChanged; in this class only the LoadingVisibility
        /// setter raises it.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Taken once in the constructor from the manager; most Construct methods, DestroyFlash and
        /// the EEPROM handler do nothing when it is null.
        /// </summary>
        private RaceAbsLogic.Interfaces.IFacade _facade;
        /// <summary>
        /// The manager singleton: the source of the events handled here and of user level,
        /// protocol, device state and OEM ids.
        /// </summary>
        private AbsAccessManager _access;

        /// <summary>
        /// Backing field of LoadingVisibility; the constructor sets it to Hidden without raising
        /// PropertyChanged.
        /// </summary>
        private Visibility _loadingvisibility;

        /// <summary>
        /// Icon shown while a page reports no data loaded; LoadStack puts it at index 0 of a tab
        /// header when ReadDataLoaded passes false.
        /// </summary>
        private BitmapImage stackunloaded;
        /// <summary>
        /// Icon shown once a page reports loaded data; App_ReadDataLoaded uses it when its flag is
        /// true.
        /// </summary>
        private BitmapImage stackLoaded;
        
        /// <summary>
        /// Application tab that focus is forwarded to: the first tab ConstructTabApplicationItems
        /// builds, then whichever tab DxItem_GotKeyboardFocus last saw get focus.
        /// </summary>
        private DXTabItem ApplicationSelected;

        private Logger mylog = Logger.GetLogger();


        /// <summary>
        /// Null until ConstructConfigration finds its XML file; ConfData_GotKeyboardFocus forwards
        /// focus only while it is set.
        /// </summary>
        private DXTabControl _confTabControl;
        /// <summary>
        /// Null means no VAF page exists; handlers test it before calling ConstructVAF so repeated
        /// events do not rebuild the page, and DestroyVAF sets it back to null.
        /// </summary>
        private DXTabControl _vafTabControl;
        /// <summary>
        /// Null means no flash page; the ShowFlash case builds one only while it is null, and
        /// DestroyFlash resets it so the page can be built again.
        /// </summary>
        private DXTabControl _flashTabControl;

        /// <summary>
        /// Panel added to Tab_Groups for the VAF page, kept so it can be taken out of Tab_Groups
        /// again.
        /// </summary>
        private DocumentPanel _vafDocumentPanel;
        /// <summary>
        /// Panel added to Tab_Groups for the flash page; the ShowFlash case restores and activates
        /// it, and DestroyFlash removes it.
        /// </summary>
        private DocumentPanel _flashDocumentPanel;

        /// <summary>
        /// Keys are page names: XML file names without extension for vehicle data and application
        /// pages, plus "VAF" and "Configuration". Values are tabs whose Header is a StackPanel with
        /// the status image first, the layout LoadStack needs.
        /// </summary>
        private Dictionary<string, DXTabItem> _applicationDictionary = new Dictionary<string, DXTabItem>();
        /// <summary>
        /// Builds the view: the pages that depend on state are built first, then the ECU info,
        /// testing and configuration pages, and the connection is started last.
        /// </summary>
        public DockPanelView()
        {
            InitializeComponent();
            // The console window binds to its own logger view model, not to this control.
            ConsoleWindow.DataContext = ViewModels.LoggerViewModel.Create();
            _access = AbsAccessManager.Instance();
            _facade = _access.GetConnectedProtocolFacade();

            // Removing each handler before adding it leaves exactly one subscription of this
            // instance's handler on the shared manager.
            _access.PropertyChanged -= _access_PropertyChanged;
            _access.PropertyChanged += _access_PropertyChanged;


            _access.ReloadLayout -= _access_ReloadLayout;
            _access.ReloadLayout += _access_ReloadLayout;

            _access.EEPROM_Clicked -= _access_EEPROM_Clicked;
            _access.EEPROM_Clicked += _access_EEPROM_Clicked;

            _access.CommunicationStateChanged -= _access_CommunicationStateChanged;
            _access.CommunicationStateChanged += _access_CommunicationStateChanged;

            // Closing a dock item named "EEPROM" must reach the manager, so the close event is
            // watched from the start.
            DockManager.DockItemClosed -= DockManager_DockItemClosed;
            DockManager.DockItemClosed += DockManager_DockItemClosed;

            _loadingvisibility = Visibility.Hidden;
            // Relative pack URIs load the icons from the application's resources.
            stackLoaded = new BitmapImage(new Uri("/Resources/success.png", UriKind.Relative));
            stackunloaded = new BitmapImage(new Uri("/Resources/Delete_16x16.png", UriKind.Relative)); 
            // With no protocol connected the vehicle data and application pages are built at once;
            // with a protocol they are left to ReloadLayout, CommunicationStateChanged or
            // UpdateUserLevel, and only panels are closed here.
            if (this._access.GetConnectedProtocol == RaceAbs_Protocol.None)
            {
                ConstructABSPage();
                ConstructASRPage();
                ConstructTabApplicationItems();
            }
            else
            {
                // A user level of None hides the whole application panel; a level below Engineer
                // keeps it but hides the console window.
                if (this._access.GetUserLevel == UserLevel.None)
                {
                    DockManager.DockController.Close(ApplicationPanel);
                }
                else
                {
                    if (this._access.GetUserLevel < UserLevel.Engineer)
                    {
                        DockManager.DockController.Close(ConsoleWindow);
                    }
                }
            }

            // Registers this control with the manager as an observer; of its IObserver members
            // only UpdateUserLevel does any work.
            _access.RegisterObserver(this);
            // These three pages are built whatever the protocol and user level are.
            ConstructECUInfoPage();
            ConstructTestingPage();    
            ConstructConfigration();
            // Runs after every page is built, so all pages exist before the connection helper
            // starts.
            InitializeConnection();
        }

        private void _access_CommunicationStateChanged(object sender, DeviceStateArgs e)
        {
            // Handles both Online and ApplicationLoaded; pages are built only when VAF info is
            // required.
            if (e.DeviceStateObj == CommunicationState.Online || e.DeviceStateObj == CommunicationState.ApplicationLoaded)
            {
                // Relies on the order of the protocol enum: CAN and every value after it qualify,
                // None and any value before CAN do not.
                if (_access.GetConnectedProtocol >= RaceAbs_Protocol.CAN)
                {
                    if (_access.VAFInfoRequired)
                    {
                        // The VAF page and the application tabs are queued as two actions; each
                        // re-checks on the UI thread whether its page already exists, so a second
                        // Online or ApplicationLoaded event builds nothing twice.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            if (_vafTabControl == null)
                                ConstructVAF(_access.VAF_Version);
                        }));
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // An empty application tab control is the sign that the tabs still
                            // need building.
                            if (Application_TabControl.Items.Count == 0)
                                ConstructTabApplicationItems();
                        }));
                    }
                }
            }
        }

        /// <summary>
        /// Reacts to manager property changes by name; page work is queued with BeginInvoke, so the
        /// handler returns before pages change, and names not listed are ignored.
        /// </summary>
        private void _access_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "VAF_Version":
                    // An existing VAF page is kept, so a new version number alone does not rebuild
                    // it here; UpdateUserLevel calls ConstructVAF directly, which does.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (_vafTabControl == null)
                            ConstructVAF(this._access.VAF_Version);
                    }));
                    break;
                // Flash is shown only for Developer level or higher, and is removed when the flag
                // clears only if the manager also reports the flash application disabled.
                case "ShowFlash":
                    if (_access.ShowFlash)
                    {
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            // The user level is read when the queued action runs, not when the
                            // event arrived.
                            if (_access.GetUserLevel >= UserLevel.Developer)
                            {
                                if (_flashTabControl == null)
                                    ConstructFlash();
                                if (_flashDocumentPanel != null)
                                {
                                    // Restore brings a closed panel back into the layout and
                                    // Activate brings it to the front.
                                    DockManager.DockController.Restore(_flashDocumentPanel);
                                    DockManager.DockController.Activate(_flashDocumentPanel);
                                }
                            }
                        }));
                        ///activate flash page too
                    }
                    else
                    {
                        /// disable flash page cause of flash info required for the application on the ECU
                        if (!((AbsAccessManager)_access).FlashApplicationEnabled)
                        {
                            // Removal happens only when FlashApplicationEnabled is false; with it
                            // true the flash page stays even though ShowFlash cleared.
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                DestroyFlash();
                            }));
                        }
                    }
                    break;
                // The manager asks for the VAF page to be removed; DestroyVAF runs on the UI
                // thread.
                case "Remove_VAF":
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        DestroyVAF();
                    }));
                    break;
                // The manager asks for the application tabs to be removed; DestroyApplication also
                // closes the console and application panels.
                case "Remove_Application":
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        DestroyApplication();
                    }));
                    break;
                case "Remove_Flash":
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        DestroyFlash();
                    }));
                    break;
                // Any of the four OEM id properties changing re-runs the same licence check.
                case "Licensed_OEM_ID":
                case "Device_OEM_ID":
                case "Licensed_Group_OEM_ID":
                case "Device_Group_OEM_ID":
                    // Licence checks run only for OEM users while the device state is exactly
                    // Online; ApplicationLoaded does not enter here.
                    if (((AbsAccessManager)_access).GetUserLevel == UserLevel.Oem && ((AbsAccessManager)_access).DeviceState == CommunicationState.Online)
                    {
                        // Mismatch test: the OEM ids differ, or the device has a group other than
                        // 0 and the groups differ. Example: licensed 5, device 5, device group 0
                        // passes whatever the licensed group is; device group 3 with licensed
                        // group 4 fails and the application tabs are removed.
                        if (((AbsAccessManager)_access).Licensed_OEM_ID != ((AbsAccessManager)_access).Device_OEM_ID || ((AbsAccessManager)_access).Device_Group_OEM_ID != 0 && ((AbsAccessManager)_access).Licensed_Group_OEM_ID != ((AbsAccessManager)_access).Device_Group_OEM_ID)
                        {
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                DestroyApplication();
                            }));
                        }
                        else
                        {
                            // Match test: same OEM id and either a device group of 0 or equal
                            // groups.
                            if (((AbsAccessManager)_access).Licensed_OEM_ID == ((AbsAccessManager)_access).Device_OEM_ID && (((AbsAccessManager)_access).Device_Group_OEM_ID == 0 || ((AbsAccessManager)_access).Licensed_Group_OEM_ID == ((AbsAccessManager)_access).Device_Group_OEM_ID))
                            {
                                // The tab rebuild is queued, so NotifyUpdateObservers just below
                                // runs before the application tabs exist.
                                this.Dispatcher.BeginInvoke(new Action(() =>
                                {
                                    // Tabs are built only when none are present, so a repeated
                                    // match does not rebuild them.
                                    if (Application_TabControl.Items.Count == 0)
                                        ConstructTabApplicationItems();
                                }));
                                ((AbsAccessManager)_access).NotifyUpdateObservers();
                            }
                        }
                    }
                    else
                    {
                        // Outside the OEM and Online case only a Developer gets a log line;
                        // nothing is built or removed.
                        if (((AbsAccessManager)_access).GetUserLevel == UserLevel.Developer)
                        {
                            mylog.Info("flash enabled ?  " + ((AbsAccessManager)_access).FlashApplicationEnabled.ToString());
                        }
                    }
                    break;
            }

        }

        /// <summary>
        /// Detaches the VAF page's handlers, disposes its views and removes its panel; the finally
        /// clears the dictionary entry and the field even if a dispose throws, so a later
        /// ConstructVAF can build again.
        /// </summary>
        private void DestroyVAF()
        {
            try
            {
                if (_vafTabControl != null)
                {
                    _vafTabControl.GotKeyboardFocus -= VAFData_GotKeyboardFocus;
                    if (_vafTabControl.Items.Count > 0)
                    {
                        // Each tab's content must be a VAFView; the casts throw for any other
                        // content, and the finally still runs.
                        foreach (DXTabItem tapp in _vafTabControl.Items)
                        {
                            tapp.GotKeyboardFocus -= DxItem_GotKeyboardFocus;
                            ((VAFView)tapp.Content).ReadDataLoaded -= App_ReadDataLoaded;
                            ((VAFView)tapp.Content).Dispose();
                        }

                        // Clearing Items before removing the panel leaves no VAF tab still holding
                        // a disposed view.
                        _vafTabControl.Items.Clear();

                        if (_vafDocumentPanel != null)
                        {
                            _vafDocumentPanel.Content = null;
                            // Removing the panel from Tab_Groups takes it out of the dock layout.
                            this.Tab_Groups.Items.Remove(_vafDocumentPanel);
                            _vafDocumentPanel = null;
                        }
                    }

                }
            }
            finally
            {
                // "VAF" is the key ConstructVAF registers under; removing it stops
                // App_ReadDataLoaded from updating the old tab.
                this._applicationDictionary.Remove("VAF");
                this._vafTabControl = null;
            }
        }

        /// <summary>
        /// Disposes the flash views and removes the flash panel; the whole method does nothing when
        /// the facade is null.
        /// </summary>
        private void DestroyFlash()
        {
            if (_facade != null)
            {
                try
                {
                    if (_flashTabControl != null)
                    {
                        if (_flashTabControl.Items.Count > 0)
                        {
                            // Each content is cast to FlashView, so other content would throw
                            // before Items.Clear, and the finally still nulls the field.
                            foreach (DXTabItem tapp in _flashTabControl.Items)
                            {
                                ((FlashView)tapp.Content).Dispose();
                            }

                            _flashTabControl.Items.Clear();
                        }

                        if (_flashDocumentPanel != null)
                        {
                            // Detaching the content before removing the panel leaves the panel
                            // without the tab control.
                            _flashDocumentPanel.Content = null;
                            this.Tab_Groups.Items.Remove(_flashDocumentPanel);
                            _flashDocumentPanel = null;
                        }

                    }
                }
                finally
                {
                    // Resetting the field lets a later ShowFlash build the page again.
                    this._flashTabControl = null;
                }

            }


        }
        /// <summary>
        /// Removes every application tab, closes the console and application panels, and for an OEM
        /// user with a licence mismatch sets the warning text shown by the manager.
        /// </summary>
        private void DestroyApplication()
        {
            // Detached so clearing tabs does not forward focus to views being disposed;
            // ConstructTabApplicationItems reattaches it.
            Application_TabControl.GotKeyboardFocus -= ApplicationData_GotKeyboardFocus;
            if (Application_TabControl.Items.Count > 0)
            {
                foreach (DXTabItem tapp in Application_TabControl.Items)
                {
                    tapp.GotKeyboardFocus -= DxItem_GotKeyboardFocus;
                    ((ApplicationDataView)tapp.Content).Dispose();
                    ((ApplicationDataView)tapp.Content).ReadDataLoaded -= App_ReadDataLoaded;
                }

                Application_TabControl.Items.Clear();
            }
            // Both panels are closed whether or not any tabs existed.
            DockManager.DockController.Close(ConsoleWindow);
            DockManager.DockController.Close(ApplicationPanel);

            if (_access != null)
            {
                mylog.Info(_access.GetUserLevel.ToString());
                mylog.Trace(_access.Licensed_OEM_ID.ToString() + " lic oem == device oem" + _access.Device_OEM_ID.ToString());
                if (_access.GetUserLevel == UserLevel.Oem)
                {
                    // Here any group difference counts as a mismatch, including a device group of
                    // 0.
                    if (_access.Licensed_OEM_ID != _access.Device_OEM_ID ||  _access.Licensed_Group_OEM_ID != _access.Device_Group_OEM_ID)  
                    {
                        // A device OEM id of 1 gets the import message; any other id gets a
                        // message naming the device's registered OEM and group from the manager's
                        // lookups.
                        if (_access.VAFInfoRequired)
                            _access.WarningHighLightMessage = _access.Device_OEM_ID == 1 ? "Please import the IXDALIN generated calibration file to use the Application feature "  : "This device is registered to "+_access.GetOEMNameById(_access.Device_OEM_ID) + " - " + _access.GetOEMGroupNameById(_access.Device_Group_OEM_ID,_access.Device_OEM_ID) + " please select appropriate license";

                    }

                }
            }
        }

        /// <summary>
        /// Builds the single flash page. Checks run in order: an open flash view or a PCanUsb
        /// device shows a message and returns; user level, the enabled flag, AllowFlashViewCreation
        /// and the facade fail silently.
        /// </summary>
        private void ConstructFlash()
        {
            // Only one flash view may exist at once, judged by FlashView's own static check.
            if (FlashView.isFlashViewCreated())
            {
                MessageBox.Show("The Flash view cannot be created when another instance of flash is opened already", "Flash view already opened!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            if (_access.GetDeviceInfo.DeviceType == RaceAbsModel.DeviceService.DeviceTypes.DeviceType.PCanUsb)
            {
                MessageBox.Show("The Flash process works either with PEAK or KVASER CAN Interface, Please restart RaceABS with PEAK or KVASER interface for using the Flash feature...", "Flash view not supported!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            // Needs both Developer level or higher and FlashApplicationEnabled from the manager.
            if (_access.GetUserLevel >= UserLevel.Developer && ((AbsAccessManager)_access).FlashApplicationEnabled)
            {
                if (FlashView.AllowFlashViewCreation)
                {
                    if (_facade != null)
                    {
                        try
                        {

                            DocumentPanel flash = new DocumentPanel();
                            // The name "Flash" differs from "EEPROM", so closing this panel does
                            // not notify the manager.
                            flash.Name = "Flash";
                            flash.Caption = "Flash";


                            var stack = new StackPanel { Orientation = Orientation.Horizontal };
                            stack.Children.Add(new TextBlock { Text = "Flash" });

                            // The view comes from FlashView's factory, not from a constructor
                            // call.
                            var flashview = FlashView.GetFlashView();

                            DXTabControl control = new DXTabControl();
                            // The field is set before the panel is added, so the ShowFlash case
                            // sees the page as existing from here on.
                            _flashTabControl = control;
                            DXTabItem tab1 = new DXTabItem { Content = flashview };
                            control.Items.Add(tab1);
                            tab1.Header = stack;
                            flash.Content = control;
                            // Panels here cannot float, so they stay inside the dock layout.
                            flash.AllowFloat = false;
                            flash.Focusable = true;

                            _flashDocumentPanel = flash;

                            // Adding the panel to Tab_Groups is what shows it in the layout.
                            this.Tab_Groups.Items.Add(flash);

                        }
                        catch (Exception ex)
                        {
                            // A build failure shows a message over the main window and is logged;
                            // it is not rethrown.
                            WinUIMessageBox.Show(Application.Current.MainWindow, "Flash page failed to load --> " + ex.Message, "Flash Page load error", MessageBoxButton.OK, MessageBoxImage.Error);
                            mylog.Error(ex.Message, ex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the VAF page for a version: Engineer level or higher with AllowVAFViewCreation
        /// is required, otherwise the page is destroyed. The old page is torn down first, then a
        /// new one is built if the XML for that version exists.
        /// </summary>
        private void ConstructVAF(int version)
        {
            if (_access.GetUserLevel >= UserLevel.Engineer && VAFView.AllowVAFViewCreation)
            {
                try
                {
                    string filename = "VAF";

                    if (_facade != null)
                    {
                        // Example: version 3 gives <common path>\VAF\_3\VAF.xml, one folder per
                        // version under the common path.
                        string xmlPath = _facade.ApplicationCommonPath() + "\\" + filename + "\\_" + version + "\\" + filename + ".xml";

                        try
                        {
                            // This teardown repeats DestroyVAF's steps inline, and its finally
                            // clears the field and the "VAF" entry before the new page is built.
                            if (_vafTabControl != null)
                            {
                                _vafTabControl.GotKeyboardFocus -= VAFData_GotKeyboardFocus;
                                if (_vafTabControl.Items.Count > 0)
                                {
                                    foreach (DXTabItem tapp in _vafTabControl.Items)
                                    {
                                        tapp.GotKeyboardFocus -= DxItem_GotKeyboardFocus;
                                        ((VAFView)tapp.Content).Dispose();
                                        ((VAFView)tapp.Content).ReadDataLoaded -= App_ReadDataLoaded;
                                    }

                                    _vafTabControl.Items.Clear();
                                }
                                if (_vafDocumentPanel != null)
                                {
                                    _vafDocumentPanel.Content = null;
                                    this.Tab_Groups.Items.Remove(_vafDocumentPanel);
                                    _vafDocumentPanel = null;
                                }
                            }
                        }
                        finally
                        {
                            this._applicationDictionary.Remove(filename);
                            this._vafTabControl = null;
                        }


                        // When the file is missing, only an error is logged; the old page is
                        // already gone, so no VAF page remains.
                        if (File.Exists(xmlPath))
                        {
                            DocumentPanel appdock = new DocumentPanel();
                            // The field is set before the view is created, so it still points at
                            // this panel if GetVAF throws.
                            _vafDocumentPanel = appdock;
                            appdock.Caption = "VAF";

                            var stack = new StackPanel { Orientation = Orientation.Horizontal };
                            // The status image must be the first header child, because LoadStack
                            // replaces index 0.
                            stack.Children.Add(new Image { Source = new BitmapImage(new Uri("/Resources/Delete_16x16.png", UriKind.Relative)) });
                            stack.Children.Add(new TextBlock { Text = filename });


                            // The view comes from VAFView's factory for this XML path.
                            VAFView appControl = VAFView.GetVAF(xmlPath);
                            
                            DXTabControl control = new DXTabControl();
                            _vafTabControl = control;

                            // The view reports load state through ReadDataLoaded, which swaps the
                            // header icon.
                            appControl.ReadDataLoaded += App_ReadDataLoaded;
                            // Focus on the VAF tab control is passed to every VAF tab by
                            // VAFData_GotKeyboardFocus.
                            control.GotKeyboardFocus += VAFData_GotKeyboardFocus;
                            DXTabItem tab1 = new DXTabItem { Content = appControl };
                            tab1.Header = stack;
                            control.Items.Add(tab1);
                            appdock.Content = control;
                            appdock.AllowFloat = false;

                            // App_ReadDataLoaded finds this tab only if the view's PageTabName is
                            // "VAF".
                            if (!this._applicationDictionary.ContainsKey(filename))
                            {
                                this._applicationDictionary.Add(filename, tab1);
                            }
                            else
                            {
                                // A leftover entry's view is unsubscribed and disposed; any
                                // failure there is ignored so the new tab still replaces it.
                                try
                                {
                                    ((VAFView)this._applicationDictionary[filename].Content).ReadDataLoaded -= App_ReadDataLoaded;
                                    ((VAFView)this._applicationDictionary[filename].Content).Dispose();
                                }
                                catch
                                {

                                }
                                this._applicationDictionary[filename] = tab1;
                            }

                            this.Tab_Groups.Items.Add(appdock);
                        }
                        else
                        {
                            mylog.Error("NO VAF File found in construct VAF " + xmlPath);
                        }

                    }

                }
                catch (Exception ex)
                {
                    // Any build failure shows a message over the main window and is logged; the
                    // method returns normally.
                    WinUIMessageBox.Show(Application.Current.MainWindow, "VAF page failed to load, Contact your developer --> " + ex.Message, "VAF Page load error", MessageBoxButton.OK, MessageBoxImage.Error);
                    mylog.Error(ex.Message, ex);
                }
            }
            else
            {
                // Without the level or permission, any existing VAF page is removed.
                DestroyVAF();
            }
        }

        /// <summary>
        /// Passes focus to every VAF tab's content, but only when focus came from another element
        /// and did not land on a CheckBox, ListBoxItem or ComboBox.
        /// </summary>
        private void VAFData_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (e.OldFocus != null)
            {
                if (_vafTabControl != null)
                {
                    if (e.NewFocus != null)
                    {
                        if (e.NewFocus is CheckBox || e.NewFocus is ListBoxItem || e.NewFocus is ComboBox)
                        {
                            return;
                        }
                    }

                    // Each tab content must implement IObserver for the cast to succeed.
                    foreach (DXTabItem tapp in _vafTabControl.Items)
                    {
                        ((IObserver)tapp.Content).TabGotFocusObserver(e);
                    }
                }
            }
        }

        /// <summary>
        /// Builds no tabs; it only attaches focus forwarding to the ECU info tab control.
        /// </summary>
        private void ConstructECUInfoPage()
        {
            ErrorTabControl.GotKeyboardFocus += ErrorTabControlOnGotKeyboardFocus;
        }

        /// <summary>
        /// Passes focus to every ECU info tab content when focus came from another element; each
        /// content must implement IObserver.
        /// </summary>
        private void ErrorTabControlOnGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (e.OldFocus != null)
            {
                if (ErrorTabControl != null)
                {
                    foreach (DXTabItem tapp in ErrorTabControl.Items)
                    {
                        ((IObserver)tapp.Content).TabGotFocusObserver(e);
                    }
                }
            }
        }

        /// <summary>
        /// Opens one EEPROM page from a chosen zip file. A second instance is refused with a
        /// message; the user level must be above Oem and AllowEEPROMCreation set, and cancelling
        /// the dialog does nothing.
        /// </summary>
        private void _access_EEPROM_Clicked(object sender, EventArgs e)
        {
            if (EEPROM.isEEPROMCreated())
            {
                MessageBox.Show("The PED cannot be created when another instance of PED is opened already", "EEPROM already opened!", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                return;
            }

            if (_access.GetUserLevel > UserLevel.Oem)
            {
                if (EEPROM.AllowEEPROMCreation)
                {
                    OpenFileDialog openFileDialog = new OpenFileDialog();
                    // Set filter for file extension and default file extension
                    openFileDialog.FileName = "Appl";
                    openFileDialog.Multiselect = false;
                    openFileDialog.Filter = "Zip files (*.zip)|*.zip";
                    openFileDialog.DefaultExt = "zip";
                    openFileDialog.RestoreDirectory = true;
             
                    if (openFileDialog.ShowDialog() == true)
                    {
                        if (_facade != null)
                        {
                            try
                            {
                                // The manager loads the file; the two tuple items and the full
                                // path go to EEPROM's factory.
                                var loaded = _access.LoadPEDFile(openFileDialog.FileName);
                               
                                string pedFileName = Path.GetFileName(openFileDialog.FileName);
                                EEPROM ped = EEPROM.GetEEPROM(loaded.Item1, loaded.Item2, openFileDialog.FileName);
                                DocumentPanel pedock = new DocumentPanel();
                                // DockManager_DockItemClosed relies on exactly this name to notify
                                // the manager on close.
                                pedock.Name = "EEPROM";
                                // The caption is the file name without its folder, so two files
                                // with the same name in different folders look alike.
                                pedock.Caption = pedFileName;
                                pedock.Content = ped;
                                pedock.AllowFloat = false;
                                pedock.Focusable = true;

                                this.Tab_Groups.Items.Add(pedock);
                                // Activate brings the new panel to the front at once.
                                this.DockManager.DockController.Activate(pedock);

                            }
                            catch (Exception ex)
                            {
                                // Load failures, such as an unreadable file, show a message and
                                // are logged; no panel is added.
                                WinUIMessageBox.Show(Application.Current.MainWindow, "EEPROM Manipulation page failed to load, Please choose a valid program file --> " + ex.Message, "EEPROM Page load error", MessageBoxButton.OK, MessageBoxImage.Error);
                                mylog.Error(ex.Message, ex);
                            }

                        }
                    }
                }
            }


        }

        /// <summary>
        /// Only a closed item named exactly "EEPROM" (ordinal, case-sensitive compare) triggers
        /// NotifyEEPROMClosing; every other panel closes without notice.
        /// </summary>
        private void DockManager_DockItemClosed(object sender, DockItemClosedEventArgs e)
        {
            if (e.Item.Name.Equals("EEPROM"))
            {
                _access.NotifyEEPROMClosing();
            }
        }

        /// <summary>
        /// The handler is copied to a local so an unsubscribe between the null check and the call
        /// cannot leave a null delegate to invoke.
        /// </summary>
        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                var e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }
        /// <summary>
        /// Raises PropertyChanged on every set, even when the value is unchanged.
        /// </summary>
        public Visibility LoadingVisibility
        {
            get { return _loadingvisibility; }
            set
            {
                _loadingvisibility = value;
                RaisePropertyChanged("LoadingVisibility");
            }
        }

     

        /// <summary>
        /// The sender carries the loading flag itself: true shows the indicator, false hides it,
        /// and a sender that is not a bool throws InvalidCastException.
        /// </summary>
        private void _access_ObserversLoading(object sender, EventArgs e)
        {
            if ((bool)sender)
            {
                LoadingVisibility = Visibility.Visible;
            }
            else
            {
                LoadingVisibility = Visibility.Hidden;
            }
        }

        #region =================================================  construct special forms

        /// <summary>
        /// Rebuilds the vehicle data and application pages on the UI thread; Invoke is synchronous,
        /// so whoever raises ReloadLayout waits until the rebuild finishes.
        /// </summary>
        private void _access_ReloadLayout(object sender, EventArgs e)
        {
            this.Dispatcher.Invoke(new Action(
                    () =>
                    {
                        // Focus handlers are detached during the rebuild so focus moves caused by
                        // clearing and adding tabs are not forwarded to half-built pages;
                        // ConstructTabApplicationItems reattaches the application one.
                        this.Application_TabControl.GotKeyboardFocus -= ApplicationData_GotKeyboardFocus;
                        this.VehicleData_TabControl.GotKeyboardFocus -= VehicleData_GotKeyboardFocus;



                        // ABS must run before ASR, because ConstructABSPage clears every vehicle
                        // data tab before adding its own.
                        ConstructABSPage();
                        ConstructASRPage();
                        ConstructTabApplicationItems();

                        // Reattached only after both vehicle data pages are in place.
                        this.VehicleData_TabControl.GotKeyboardFocus += VehicleData_GotKeyboardFocus;
                    }));
        }

        /// <summary>
        /// Fills the testing tab: a TCP connection gets TestingViewEBR, any other protocol, None
        /// included, gets TestingView.
        /// </summary>
        private void ConstructTestingPage()
        {
            
            // Both branches are cast to BaseDataUserControl so the conditional expression has one
            // type.
            TestTabItem.Content = _access.GetConnectedProtocol != RaceAbs_Protocol.TCP ? (BaseDataUserControl)new TestingView() : (BaseDataUserControl) new TestingViewEBR();
            TestTabControl.GotKeyboardFocus += TestTabControl_GotKeyboardFocus;
            TestingPanel.Focusable = true;
        }

        /// <summary>
        /// Passes focus to every testing tab content when focus came from another element; each
        /// content must implement IObserver.
        /// </summary>
        private void TestTabControl_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (e.OldFocus != null)
            {
                if(TestTabControl != null)
                {
                    foreach (DXTabItem tabItem in TestTabControl.Items)
                    {
                        ((IObserver)tabItem.Content).TabGotFocusObserver(e);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the function switches page from &lt;common path&gt;\CanConfiguration.xml when
        /// that file exists; it is called once from the constructor, and a second call would throw
        /// at Add because "Configuration" would already be a key.
        /// </summary>
        private  void ConstructConfigration()
        {
            if (_facade != null)
            {
                string filename = "CanConfiguration";
                string xmlPath = _facade.ApplicationCommonPath() + "\\" + filename + ".xml";
                if (File.Exists(xmlPath))
                {
                    string name = "Configuration";
                    DocumentPanel dockpanel = new DocumentPanel();
                    // The panel caption and the tab header text differ: "Function Switches"
                    // against "Configuration".
                    dockpanel.Caption = "Function Switches";

                    var stack = new StackPanel { Orientation = Orientation.Horizontal };
                    stack.Children.Add(new Image { Source = new BitmapImage(new Uri("/Resources/Delete_16x16.png", UriKind.Relative)) });
                    stack.Children.Add(new TextBlock { Text = name });


                    ConfigurationView configurationView = new ConfigurationView(xmlPath);
                    // The status icon updates only if the view's PageTabName is "Configuration",
                    // the dictionary key below.
                    configurationView.ReadDataLoaded += App_ReadDataLoaded;

                    DXTabControl control = new DXTabControl();
                    this._confTabControl = control;
                    control.GotKeyboardFocus += ConfData_GotKeyboardFocus;

                    DXTabItem tab1 = new DXTabItem { Content = configurationView };
                    tab1.Header = stack;
                    control.Items.Add(tab1);
                    dockpanel.Content = control;
                    dockpanel.AllowFloat = false;

                    this._applicationDictionary.Add(name, tab1);

                    this.Tab_Groups.Items.Add(dockpanel);
                }
            }
        }

        /// <summary>
        /// Adds the ASR vehicle data tab from &lt;application path&gt;\VehicleDataASR.xml; the tab
        /// is appended without clearing, so ConstructABSPage must have cleared the control first.
        /// </summary>
        private  void ConstructASRPage()
        {
            if (_facade != null)
            {
                const string file = "VehicleDataASR";
                string xmlPath = _facade.ApplicationPath + "\\" + file + ".xml";
                if (File.Exists(xmlPath))
                {
                    // Always "VehicleDataASR", the dictionary key and header text.
                    string filename = Path.GetFileNameWithoutExtension(xmlPath);
                    VehicleDataAsrView appControl = new VehicleDataAsrView(xmlPath);

                    DXTabItem tab1 = new DXTabItem { Content = appControl };
                    var stack = new StackPanel { Orientation = Orientation.Horizontal };
                    stack.Children.Add(new Image { Source = new BitmapImage(new Uri("/Resources/Delete_16x16.png", UriKind.Relative)) });
                    stack.Children.Add(new TextBlock { Text = filename });
                    tab1.Header = stack;

                    appControl.ReadDataLoaded += App_ReadDataLoaded;


                    // On a rebuild the old ASR view is unsubscribed and its dictionary entry
                    // replaced, so icon updates go to the new tab only.
                    if (!this._applicationDictionary.ContainsKey(filename))
                    {

                        this._applicationDictionary.Add(filename, tab1);
                    }
                    else
                    {
                        try
                        {
                            ((VehicleDataAsrView)this._applicationDictionary[filename].Content).ReadDataLoaded -= App_ReadDataLoaded;

                        }
                        catch
                        {

                        }
                        this._applicationDictionary[filename] = tab1;
                    }


                    // Appended after the ABS tab that ConstructABSPage added.
                    this.VehicleData_TabControl.Items.Add(tab1);


                }
            }
        }

        /// <summary>
        /// Replaces every vehicle data tab with the ABS tab from &lt;application
        /// path&gt;\VehicleData&lt;DEVICE NAME&gt;.xml; example: a device name "m4" gives
        /// VehicleDataM4.xml. When the file is missing, nothing is cleared or added.
        /// </summary>
        private  void ConstructABSPage()
        {
            try
            {
                if (_facade != null)
                {
                    var file = "VehicleData" + _facade.DeviceName().ToUpper();
                    string xmlPath = _facade.ApplicationPath + "\\" + file + ".xml";
                    if (File.Exists(xmlPath))
                    {
                        // The file name without extension is the dictionary key and header text.
                        string filename = Path.GetFileNameWithoutExtension(xmlPath);
                        VehicleDataAbsView appControl = new VehicleDataAbsView(xmlPath);

                        DXTabItem tab1 = new DXTabItem { Content = appControl };
                        var stack = new StackPanel { Orientation = Orientation.Horizontal };
                        stack.Children.Add(new Image { Source = new BitmapImage(new Uri("/Resources/Delete_16x16.png", UriKind.Relative)) });
                        stack.Children.Add(new TextBlock { Text = filename });
                        tab1.Header = stack;
                        appControl.ReadDataLoaded += App_ReadDataLoaded;

                        if (!this._applicationDictionary.ContainsKey(filename))
                        {

                            this._applicationDictionary.Add(filename, tab1);
                        }
                        else
                        {
                            try
                            {
                                ((VehicleDataAbsView)this._applicationDictionary[filename].Content).ReadDataLoaded -= App_ReadDataLoaded;
                            }
                            catch
                            {

                            }
                            this._applicationDictionary[filename] = tab1;
                        }

                        // The new tab is not in Items yet, so this loop only unsubscribes and
                        // disposes the old views; each tab has its own try, so one failure does
                        // not stop the rest.
                        foreach (DXTabItem tapp in this.VehicleData_TabControl.Items)
                        {
                            try
                            {
                                // Content that is neither an ABS nor an ASR view is left untouched
                                // before the clear.
                                VehicleDataAbsView data = tapp.Content as VehicleDataAbsView;
                                
                                if (data != null)
                                {
                                    data.ReadDataLoaded -= App_ReadDataLoaded;

                                    data.DisposeSubControls();

                                }
                                else
                                {
                                    VehicleDataAsrView dataasr = tapp.Content as VehicleDataAsrView;
                                    if (dataasr != null)
                                    {
                                        dataasr.ReadDataLoaded -= App_ReadDataLoaded;

                                        dataasr.DisposeSubControls();

                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                mylog.Error(ex.Message, ex);
                            }
                        }

                        // Clearing removes every Vehicle Data tab, including the ASR tab, so
                        // ConstructASRPage must run after this method, as the constructor and a
                        // layout reload call them.
                        this.VehicleData_TabControl.Items.Clear();
                        // The ABS tab is always first; ConstructASRPage appends after it.
                        this.VehicleData_TabControl.Items.Add(tab1);


                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including one from DeviceName or a view constructor, is logged and
                // swallowed.
                mylog.Error(ex.Message, ex);
            }
        }

        #endregion
       
        #region =================================================  Initialisation and destryoers
        /// <summary>
        /// Delegates to the connection helper singleton; the constructor calls it last, after every
        /// page exists.
        /// </summary>
        private void InitializeConnection()
        {
            ConnectionHelper.GetConnectionHelper().InitializeConnection();
        }
        
        private void TabControl_SelectionChanged(object sender, TabControlSelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Rebuilds the application tabs. Existing tabs are disposed first, then one of two
        /// branches runs: one builds a tab for each file in the application folder whose name
        /// contains "Application", the other only reads those files' parameters and closes the
        /// panels. The finally always reattaches the focus handler.
        /// </summary>
        private void ConstructTabApplicationItems()
        {
            try
            {
                mylog.Info("Application construction");
                // The handler is detached while the tabs are rebuilt and reattached in the finally
                // below.
                Application_TabControl.GotKeyboardFocus -= ApplicationData_GotKeyboardFocus;
                if (Application_TabControl.Items.Count > 0)
                {
                    foreach (DXTabItem tapp in Application_TabControl.Items)
                    {
                        tapp.GotKeyboardFocus -= DxItem_GotKeyboardFocus;
                        ((ApplicationDataView)tapp.Content).Dispose();
                        ((ApplicationDataView)tapp.Content).ReadDataLoaded -= App_ReadDataLoaded;
                    }

                    Application_TabControl.Items.Clear();
                }
               
                if (_facade != null)
                {
                    // Tabs are built for Engineer level or higher with permission, for an OEM on
                    // exactly CAN with a matching licence, or for an OEM while the device is
                    // ApplicationLoaded. Example: OEM on CAN, licensed id 7, device id 7, both
                    // groups 2 qualifies; on any other protocol an OEM qualifies only through
                    // ApplicationLoaded.
                    if (
                        (_access.GetUserLevel >= UserLevel.Engineer && ApplicationDataView.AllowApplicationDataViewCreation) || 
                        (_access.GetUserLevel == UserLevel.Oem && _access.GetConnectedProtocol == RaceAbs_Protocol.CAN 
                        && _access.Licensed_OEM_ID == _access.Device_OEM_ID && ( _access.Device_Group_OEM_ID==0 || _access.Licensed_Group_OEM_ID == _access.Device_Group_OEM_ID)) ||
                        (_access.GetUserLevel == UserLevel.Oem && _access.DeviceState == CommunicationState.ApplicationLoaded)
                        )
                    {
                        // A qualifying build clears any earlier licence warning, but only when VAF
                        // info is required.
                        if (_access.VAFInfoRequired)
                            _access.WarningHighLightMessage = string.Empty;

                        if (_access.GetUserLevel >= UserLevel.Engineer)
                        {
                            DockManager.DockController.Restore(ConsoleWindow);
                        }

                        // Restore brings back the panel that DestroyApplication or the constructor
                        // may have closed.
                        DockManager.DockController.Restore(ApplicationPanel);

                        // The folder is listed again on every rebuild, so added or removed files
                        // show up on the next reload.
                        List<string> filesList = Directory.GetFiles(_facade.ApplicationPath).ToList();

                        filesList.ForEach(file1 =>
                        {

                            // Contains tests the file name alone, not the folder's path, and the
                            // match is case-sensitive.
                            if (Path.GetFileName(file1).Contains("Application"))
                            {
                                string filename = Path.GetFileNameWithoutExtension(file1);

                                // Each view gets its own file and a fresh listing of every file in
                                // the application folder.
                                ApplicationDataView appControl = new ApplicationDataView(file1, Directory.GetFiles(_facade.ApplicationPath).ToList());

                                DXTabItem tab1 = new DXTabItem { Content = appControl };
                                tab1.GotKeyboardFocus += DxItem_GotKeyboardFocus;
                                var stack = new StackPanel { Orientation = Orientation.Horizontal };
                                stack.Children.Add(new Image { Source = new BitmapImage(new Uri("/Resources/Delete_16x16.png", UriKind.Relative)) });
                                stack.Children.Add(new TextBlock { Text = filename });
                                tab1.Header = stack;
                                appControl.ReadDataLoaded += App_ReadDataLoaded;

                                // The first tab built becomes ApplicationSelected, so
                                // ApplicationData_GotKeyboardFocus has a target before any tab
                                // gets focus.
                                if (this.Application_TabControl.Items.Count == 0)
                                {
                                    ApplicationSelected = tab1;
                                }

                                // The key is the file name without extension, so a rebuild
                                // replaces the entry for the same file with its new tab.
                                if (!this._applicationDictionary.ContainsKey(filename))
                                {
                                    this._applicationDictionary.Add(filename, tab1);
                                }
                                else
                                {
                                    this._applicationDictionary[filename] = tab1;
                                }

                                // Tabs appear in the order the folder listing returned the files.
                                Application_TabControl.Items.Add(tab1);
                            }

                        });
                    }
                    else
                    {
                        mylog.Info(_access.GetUserLevel.ToString());
                        mylog.Trace(_access.Licensed_OEM_ID.ToString() + " lic oem == device oem" + _access.Device_OEM_ID.ToString());
                        // Only OEM and Developer users whose OEM ids differ get the warning; group
                        // ids are not compared here.
                        if (_access.GetUserLevel == UserLevel.Oem || _access.GetUserLevel == UserLevel.Developer)
                        {
                            if (_access.Licensed_OEM_ID != _access.Device_OEM_ID)
                            {
                                // A device OEM id of 1 gets the import message; any other id gets
                                // the registered OEM's name.
                                if (_access.VAFInfoRequired)
                                    _access.WarningHighLightMessage = _access.Device_OEM_ID == 1 ? "Please import the IXDALIN generated calibration file to use the Application feature " : "This ABS device is registered to " + _access.GetOEMNameById(_access.Device_OEM_ID) + " please select appropriate license";

                            }
                        }

                        List<string> filesList = Directory.GetFiles(_facade.ApplicationPath).ToList();

                        filesList.ForEach(file1 =>
                        {

                            if (Path.GetFileName(file1).Contains("Application"))
                            {
                                // Without tabs, the manager still reads each application file's
                                // parameters; the protocol goes by enum name, for example "CAN".
                                _access.ReadParameterXmls(file1,_access.GetConnectedProtocol.ToString());
                            }
                        });

                        // Both panels are hidden because no tabs were built.
                        DockManager.DockController.Close(ConsoleWindow);
                        DockManager.DockController.Close(ApplicationPanel);
                    }

                }

            }
            catch (Exception ex)
            {
                // A failure, for example the application folder not existing, is logged; the
                // finally still runs.
                mylog.Error(ex.Message, ex);
            }
            finally
            {
                // Runs even after an exception, so a user below Engineer never keeps the console
                // open after a rebuild.
                if (_access.GetUserLevel < UserLevel.Engineer)
                {
                    DockManager.DockController.Close(ConsoleWindow);
                }

                // Reattached in every case, balancing the removal at the start of the try.
                Application_TabControl.GotKeyboardFocus += ApplicationData_GotKeyboardFocus;
            }
        }
        #endregion

        #region ============================================================= gotfocus events
        /// <summary>
        /// Records the focused application tab as ApplicationSelected and passes focus to its
        /// content, only when focus came from another element.
        /// </summary>
        private void DxItem_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            DXTabItem item = sender as DXTabItem;
            if (item != null)
            {
                if (e.OldFocus != null)
                {
                    ApplicationSelected = item;
                    ((IObserver) item.Content).TabGotFocusObserver(e);
                }
            }
        }

        /// <summary>
        /// Updates a page's tab icon from its load flag; the sender must be a BaseUserControl, and
        /// the handler may run on any thread because every dictionary and header access goes
        /// through Dispatcher.Invoke.
        /// </summary>
        private void App_ReadDataLoaded(object sender, bool e)
        {
            try
            {
                BaseUserControl ctrl = sender as BaseUserControl;
                if (ctrl != null)
                {
                    // The lookup key is the sender's PageTabName. A page gets a status icon only
                    // if it was registered in _applicationDictionary under exactly that name;
                    // other names are ignored. The dictionary is read on the UI thread, which
                    // is the one that changes it.
                    if (!this.Dispatcher.Invoke(() => this._applicationDictionary.ContainsKey(ctrl.PageTabName))) return;

                    // true puts the loaded icon in the header, false the unloaded one; any
                    // exception, such as a header that is not a StackPanel, is swallowed and the
                    // icon stays as it was.
                    if (e)
                    {
                        this.Dispatcher.Invoke(new Action(() => LoadStack((StackPanel)this._applicationDictionary[ctrl.PageTabName].Header,this.stackLoaded)));
                    }
                    else
                    {
                        this.Dispatcher.Invoke(new Action(() => LoadStack((StackPanel)this._applicationDictionary[ctrl.PageTabName].Header, this.stackunloaded)));
                    }
                }
                
            }
            catch (Exception)
            {
                
            }

        }

        /// <summary>
        /// Swaps the first child of a tab header for a new image; headers built here put the image
        /// first, and an empty panel makes RemoveAt throw.
        /// </summary>
        private void LoadStack(StackPanel stack, BitmapImage icon)
        {
            stack.Children.RemoveAt(0);
            stack.Children.Insert(0, new Image { Source =icon });
        }
        /// <summary>
        /// Passes focus to every vehicle data tab only when focus came from an element other than a
        /// MenuItem and the new focus is a DXTabControl.
        /// </summary>
        private void VehicleData_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (e.OldFocus != null)
            {
                if (e.OldFocus is MenuItem)
                {
                    return;
                }
                
                var dx = e.NewFocus as DXTabControl;
                // The DXTabControl test is the same for every tab, so either all tabs are notified
                // or none.
                foreach (DXTabItem tapp in VehicleData_TabControl.Items)
                {
                    if (dx != null)
                    { ((IObserver)tapp.Content).TabGotFocusObserver(e); 
                    
                    }
                }
            }
        }

        /// <summary>
        /// Passes focus to the configuration tab contents only while the configuration page exists
        /// and focus came from another element.
        /// </summary>
        private void ConfData_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (e.OldFocus != null)
            {
                if (_confTabControl != null)
                {
                    foreach (DXTabItem tapp in _confTabControl.Items)
                    {
                        ((IObserver)tapp.Content).TabGotFocusObserver(e);
                    }
                }
            }
        }
        /// <summary>
        /// Notifies only ApplicationSelected, not every tab, and only when focus lands on a
        /// DXTabControl holding exactly 12, 2 or 6 items after coming from an element other than a
        /// MenuItem.
        /// </summary>
        private void ApplicationData_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (e.OldFocus != null)
            {
                if (e.OldFocus is MenuItem)
                {
                    return;
                }
                
                var dx = e.NewFocus as DXTabControl;
                if (dx != null)
                {
                    if (dx.Items.Count == 12 || dx.Items.Count == 2 || dx.Items.Count == 6)
                    {
                        if(ApplicationSelected != null)
                            ((IObserver)ApplicationSelected.Content).TabGotFocusObserver(e);
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// No-op: this control has no data of its own to refresh.
        /// </summary>
        public void UpdateObserver(CancellationTokenSource src, bool resetColor = true)
        {
        }

        /// <summary>
        /// No-op: focus reaching this control is not forwarded further.
        /// </summary>
        public void TabGotFocusObserver(KeyboardFocusChangedEventArgs e)
        {
        }

        /// <summary>
        /// Ignores its argument and reads the level from the manager when the queued action runs;
        /// it rebuilds the application tabs and, for CAN or later protocols, rebuilds or removes
        /// the VAF page.
        /// </summary>
        public void UpdateUserLevel(UserLevel level)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    ConstructTabApplicationItems();
                    if (_access.GetConnectedProtocol >= RaceAbs_Protocol.CAN)
                    {

                        // Unlike the event handlers, it does not check _vafTabControl first, so an
                        // existing VAF page is torn down and built again.
                        ConstructVAF(_access.VAF_Version);
                    }
                    
                }));
        }

        /// <summary>
        /// Returns true without reading the list.
        /// </summary>
        public bool UpdateOfflineUpdater(Dictionary<string, List<RaceAbsLogic.Response.MemoryObj>> uplist)
        {
            return true;
        }

        /// <summary>
        /// No-op: this control has no metadata to dump.
        /// </summary>
        public void DumpMetatData()
        {
            
        }
    }
}

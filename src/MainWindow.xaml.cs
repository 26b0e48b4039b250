using DevExpress.Xpf.Core;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Response;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media.Imaging;
using RaceAbsLogging;
using System.Reflection;
using RaceAbsViewMvvm.Properties;
using RaceAbsViewMvvm.Views;
using RaceAbsLogic.ACX;

namespace RaceAbsViewMvvm
{
    /// <summary>
    /// INotifyPropertyChanged Interface with method RaisePropertyChanged
    /// </summary>
    public partial class MainWindow : DXWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Same singleton instance the App configured during startup.
        /// </summary>
        private AbsAccessManager _access;

        /// <summary>
        /// Gets or sets the loading decorator text.
        /// </summary>
        /// <value>
        /// The loading decorator text.
        /// </value>
        public string LoadingDecoratorText
        {
            get
            {
                return _loadingDecoratorText;
            }

            set
            {
                _loadingDecoratorText = value;
                RaisePropertyChanged("LoadingDecoratorText");
            }
        }
        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        //Dictionary Holding the mem. params and its LookUp Mem. Objects
        internal Dictionary<string, Dictionary<string, MemoryLookup>> MemoryObjLookupDictionary = new Dictionary<string, Dictionary<string, MemoryLookup>>();
        internal Dictionary<string, Dictionary<string, MemoryLookup>> MemoryObjReadLookupDictionary = new Dictionary<string, Dictionary<string, MemoryLookup>>();
        private Dictionary<string, MemoryObj> readParameters = new Dictionary<string, MemoryObj>();
        private Logger _mylog = Logger.GetLogger();
        private string basicTitleName = "RaceABS";
        private double _minWidth = 800.0;
        private double _minHeight = 600.0;
        private string _loadingDecoratorText = "Loading...";

        /// <summary>
        /// Initializes a new instance of the <see cref="MainWindow"/> class.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            //Single Tone Instance assigned for AbsAccess Manager
            _access = AbsAccessManager.Instance();

            // Both handlers marshal through Dispatcher.BeginInvoke because the events may be
            // raised off the UI thread.
            _access.PropertyChanged += _access_PropertyChanged;
            Ribbon_Obj.PropertyChanged += Ribbon_Obj_PropertyChanged;

            // The licence path is read from the 32-bit registry location first; the 64-bit one is
            // tried only when that is null or empty.
            String _license_file = RegistryHelper.GetRegistryValue(RaceAbs_License_Header.RegistryPath, RaceAbs_License_Header.RegistryKey);
            if (String.IsNullOrEmpty(_license_file))
            {
                _license_file = RegistryHelper.GetRegistryValue(RaceAbs_License_Header.Registry64BitPath, RaceAbs_License_Header.RegistryKey);
            }

            basicTitleName = "RaceAbs " + _access.GetConnectedProtocolFacade().VersionName()
                 + " - " + Assembly.GetExecutingAssembly().GetName().Version.ToString() + " - "
                 + _license_file;

            Title = basicTitleName + " " + _access.GetOEMNameById(_access.Licensed_OEM_ID) + " " + _access.GetOEMGroupNameById(_access.Licensed_Group_OEM_ID, _access.Licensed_OEM_ID);
            // Base users see the device OEM in the title; all other levels keep the licensed
            // OEM.
            if (_access.GetUserLevel == RaceAbsLogic.AbsAccess.UserLevel.Base)
            {
                Title = basicTitleName + " " + _access.GetOEMNameById(_access.Device_OEM_ID) + " " + _access.GetOEMGroupNameById(_access.Device_Group_OEM_ID, _access.Device_OEM_ID);
            }

            Uri iconUri;
            // The icon comes from the connected protocol, so MainWindow needs the protocol already
            // chosen.
            iconUri = new Uri(_access.GetConnectedProtocolFacade().DisplayIcon(), UriKind.RelativeOrAbsolute);
            Icon = BitmapFrame.Create(iconUri);

            // Bindings for DynamicMinWidth and DynamicMinHeight resolve against this window.
            DataContext = this;
            this.Loaded += MainWindow_Loaded;
        }

        private void _access_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A device OEM change shows the device names in braces; going Offline restores the
            // licensed OEM title. Other states leave the title unchanged.
            switch (e.PropertyName)
            {
                case "Device_OEM_ID":
                case "Device_Group_OEM_ID":
                    {
                        Dispatcher.BeginInvoke((Action)(() =>
                        {
                            Title = basicTitleName + " device {" + _access.GetOEMNameById(_access.Device_OEM_ID) + " " + _access.GetOEMGroupNameById(_access.Device_Group_OEM_ID, _access.Device_OEM_ID) + " }";
                        }));
                    }
                    break;
                case "DeviceState":
                    {
                        Dispatcher.BeginInvoke((Action)(() =>
                        {
                            if (_access.DeviceState == CommunicationState.Offline)
                            {
                                Title = basicTitleName + " " + _access.GetOEMNameById(_access.Licensed_OEM_ID) + " " + _access.GetOEMGroupNameById(_access.Licensed_Group_OEM_ID, _access.Licensed_OEM_ID);
                            }
                        }));
                    }
                    break;
            }
        }

        /// <summary>
        /// Raises a PropertyChange event.
        /// </summary>
        /// <param name="propertyName">Name of the property, which has changed </param>
        protected void RaisePropertyChanged(String propertyName)
        {
            // Copied to a local so a subscriber removed between the check and the call cannot
            // cause a null invocation.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }

        /// <summary>
        /// Minimum Width of the Main Window
        /// </summary>
        public double DynamicMinWidth
        {
            get
            {
                return _minWidth;
            }

            set
            {
                _minWidth = value;
                RaisePropertyChanged("DynamicMinWidth");
            }
        }

        /// <summary>
        /// Minimum Height of the Main Window
        /// </summary>
        public double DynamicMinHeight
        {
            get
            {
                return _minHeight;
            }

            set
            {
                _minHeight = value;
                RaisePropertyChanged("DynamicMinHeight");
            }
        }

        /// <summary>
        /// Handles the PropertyChanged event of the RibbonControl
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="PropertyChangedEventArgs"/> instance containing the event data.</param>
        private void Ribbon_Obj_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Property names are compared case-insensitively; other names from the ribbon are
            // ignored.
            if (e.PropertyName.Equals("ShowDecorator", StringComparison.OrdinalIgnoreCase))
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    RibbonView senderObj = sender as RibbonView;
                    if (senderObj != null)
                    {
                        loadingDecorator.IsSplashScreenShown = senderObj.ShowDecorator;

                        // Resetting the text when the splash hides means the next showing starts
                        // from the default text, unless the ribbon sends a new one.
                        if (!senderObj.ShowDecorator)
                        {
                            LoadingDecoratorText = "Loading ...";
                        }
                    }
                }));
            }
            else if (e.PropertyName.Equals("LoadingDecoratorText", StringComparison.OrdinalIgnoreCase))
            {
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    RibbonView senderObj = sender as RibbonView;
                    if (senderObj != null)
                    {
                        LoadingDecoratorText = senderObj.LoadingDecoratorText;
                    }
                }));
            }
        }

        /// <summary>
        /// Occures when Main Window is loaded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            //Loading the deserialized parameter values from AbsAccessManager
            _access = AbsAccessManager.Instance();

            // Every start ends maximised, whatever size the window opened with.
            WindowState = System.Windows.WindowState.Maximized;
        }

        private void DXWindow_Closing(object sender, CancelEventArgs e)
        {
            // Environment.Exit in finally ends the process with code 0 even when saving the
            // settings throws.
            try
            {
                //Save the theme which is used by Application when user close MainWindow on Application Exit
                Settings.Default.ThemeName = _access.ThemeName;
                Settings.Default.Save();
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    Application.Current.Shutdown();
                }));
            }
            finally
            {
                Environment.Exit(0);
            }
        }
    }
}

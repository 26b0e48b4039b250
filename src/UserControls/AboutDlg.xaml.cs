namespace RaceAbsViewMvvm.UserControls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Diagnostics;
    using System.Windows.Media.Imaging;
    using System.Windows.Navigation;
    using System.Reflection;
    using DevExpress.Xpf.Core;
    using RaceAbsLogic.AbsAccess;
    using RaceAbsModel.Interface;

    /// <summary>
    /// Interaction logic for AboutDlg.xaml
    /// </summary>
    public partial class AboutDlg : DXWindow
    {
        #region Construction
        /// <summary>
        /// Initializes a new instance of the <see cref="AboutDlg"/> class.
        /// </summary>
        public AboutDlg()
        {
            InitializeComponent();

            // The access manager must already hold a connected protocol facade when the window is
            // built, because both the title and the icon call into it.
            _access = AbsAccessManager.Instance();

            IAbsProtocolFacade fac = _access.GetConnectedProtocolFacade();
            Title = "RaceAbs " + fac.VersionName() +   " Version " +
                Assembly.GetExecutingAssembly().GetName().Version.ToString();
            VersionVal.Content = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            // RelativeOrAbsolute accepts either a full URI or a relative path from the facade.
            Uri iconUri = new Uri(_access.GetConnectedProtocolFacade().DisplayIcon(), UriKind.RelativeOrAbsolute);
            Icon = BitmapFrame.Create(iconUri);

            var ossComponent = new OssElement()
            { OssComponent = "Apache-Logging log4net", OssCopyright = "@Apache Software Foundation",
              OssLicense = "Apache License 2.0", OssVersion = "1.2.1.5" };
            OSSList.Items.Add(ossComponent);
            ossComponent = new OssElement()
            { OssComponent = "CPAL-Dump Snippet", OssCopyright = "@Jane Doe",
              OssLicense = "code-plex license", OssVersion = "Unspecified" };
            OSSList.Items.Add(ossComponent);
            ossComponent = new OssElement()
            { OssComponent = "John Roe's .NET Debugging Blog", OssCopyright = "@John Roe",
              OssLicense = "Microsoft Limited Public License (Ms-LPL)", OssVersion = "Unspecified" };
            OSSList.Items.Add(ossComponent);
            ossComponent = new OssElement()
            { OssComponent = "Mitrich Software's idp.iss", OssCopyright = "@Mitrich Software  (2013-2014)",
              OssLicense = "MIT (Inno Setup License)", OssVersion = "Unspecified" };
            OSSList.Items.Add(ossComponent);

            // CanMinimize leaves only the minimize button, so the dialog keeps its XAML size and
            // cannot be resized or maximized.
            ResizeMode = ResizeMode.CanMinimize;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            DataContext = this;
        }
        #endregion

        #region Private
        private AbsAccessManager _access;

        private void IxdalinLinkNavigate(object sender, RequestNavigateEventArgs evt)
        {
            try
            {
                // Handled is set only after the process has started.
                Process.Start(new ProcessStartInfo(evt.Uri.AbsoluteUri));
                evt.Handled = true;
            }
            catch
            {
                // Any launch failure is swallowed and the event stays unhandled, so the dialog
                // stays open and shows no error.
                return;
            }
        }
        #endregion

        #region Public interface
        /// <summary>
        /// The license terms displayed
        /// </summary>
        /// <value>
        /// The license terms string containing the license terms.
        /// </value>
        public string LicenseTerms
        {
            get { return Properties.Resources.LicenseTerms; }
            // Assignments are ignored, and the getter always returns the resource text.
            set { }
        }

        /// <summary>
        /// The OSS license terms displayed
        /// </summary>
        /// <value>
        /// The license terms string containing the open source license terms.
        /// </value>
        public string OSSLicenseTerms
        {
            get { return Properties.Resources.OSSLicenseTerms; }
            set { }
        }
        #endregion

    }
}

using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using DevExpress.Xpf.Core;
using RaceAbsLogic.AbsAccess;
using RaceAbsViewMvvm.Properties;

namespace RaceAbsViewMvvm
{
    /// <summary>
    /// The class for choosing which baudrate to be used at CAN communication.
    /// </summary>
    public partial class CanBoardRate : DXWindow
    {
        //Used as reference to AbsAccessManager
        private AbsAccessManager _access;

        /// <summary>
        /// Gets or sets the selected baud rate.
        /// </summary>
        /// <value>The selected baud rate.</value>
        public RaceAbsModel.Wrappers.Baudrates SelectedBaudRate { get; set; }

        /// <summary>
        /// Gets the selected can interface 
        /// </summary>
        public RaceAbsModel.DeviceService.DeviceTypes.DeviceType SelectedCANIf { get; private set; }

        /// <summary>
        /// Determines whether bd baud the rate selection is possible.
        /// </summary>
        /// <returns>
        ///   <c>true</c> if this instance is bd option selection possible; otherwise, <c>false</c>.
        /// </returns>
        public Boolean IsBdSelectionPossible
        {
            // Bound to the baud rate box's IsEnabled; only the Abs_Diag protocol lets the user
            // pick a rate.
            get { return selectedProtocol == RaceAbsModel.DeviceService.RaceAbs_Protocol.Abs_Diag; }
        }

        private RaceAbsModel.DeviceService.RaceAbs_Protocol selectedProtocol;

        /// <summary>
        /// Initializes a new instance of the <see cref="CanBoardRate"/> class.
        /// </summary>
        /// <param name="protocol">The protocol for which the communication will take place.</param>
        public CanBoardRate(RaceAbsModel.DeviceService.RaceAbs_Protocol protocol)
        {
            InitializeComponent();

            //Single Tone Instance assigned for AbsAccess Manager
            _access = AbsAccessManager.Instance();

            Uri iconUri;
            iconUri = new Uri("pack://application:,,,/RaceAbsViewMvvm;component/Resources/RaceAbs_New.ico", UriKind.RelativeOrAbsolute);
            Icon = BitmapFrame.Create(iconUri);

            ResizeMode = System.Windows.ResizeMode.NoResize;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;

            // Set before DataContext below: IsBdSelectionPossible raises no change notification,
            // so the binding reads it only once.
            selectedProtocol = protocol;
            // Only Abs_Diag starts from the remembered rate; every other protocol starts at 1M.
            SelectedBaudRate = selectedProtocol == RaceAbsModel.DeviceService.RaceAbs_Protocol.Abs_Diag ? Settings.Default.CanBaudRateMemory : RaceAbsModel.Wrappers.Baudrates._1M;

            // Checking this raises IfRadio_OnChecked, so MSA_TT is the interface when the user
            // changes nothing.
            MsaRadio.IsChecked = true;
            // Any rate whose numeric value is not 1000000 is shown as 500KB.
            CanCbBox.SelectedValue = (SelectedBaudRate == RaceAbsModel.Wrappers.Baudrates._1M) ? "1MB" : "500KB";

            // set data context after init
            DataContext = this;
        }

        /// <summary>
        /// Handles the Click event of the ButtonOK object based on baudrate selection done on Gui.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            // Anything not starting with "500", including an empty item, is taken as 1M.
            string item = CanCbBox.SelectionBoxItem as string;
            if (!string.IsNullOrEmpty(item) && item.StartsWith("500"))
            {
                SelectedBaudRate = RaceAbsModel.Wrappers.Baudrates._500k;
            }
            else
            {
                SelectedBaudRate = RaceAbsModel.Wrappers.Baudrates._1M;
            }

            // Remembered only for Abs_Diag, the one protocol whose rate the user could choose; for
            // the others the disabled box shows 1MB and the remembered rate stays.
            if (IsBdSelectionPossible)
            {
                Settings.Default.CanBaudRateMemory = SelectedBaudRate;
                Settings.Default.Save();
            }
            Close();
        }

        /// <summary>
        /// Gets the visibility state of the kvaser option.
        /// </summary>
        /// <value>
        /// The visibility of the kvaser option.
        /// </value>
        public Visibility IsKvaserVisible
        {
            get
            {
                // Always visible; the Kvaser radio binds its Visibility here.
                return Visibility.Visible;
            }
        }

        /// <summary>
        /// Handles the Checked event of the Radio object.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RoutedEventArgs"/> instance containing the event data.</param>
        private void IfRadio_OnChecked(object sender, RoutedEventArgs e)
        {
            RadioButton radio = sender as RadioButton;

            if (radio == null)
            {
                return;
            }

            if (radio.IsChecked.GetValueOrDefault())
            {
                // Matched on the radio's x:Name prefix, so renaming a radio in the XAML changes
                // the mapping; a name with no match leaves SelectedCANIf as it was.
                if (radio.Name.StartsWith("MSA", StringComparison.OrdinalIgnoreCase))
                {
                    SelectedCANIf = RaceAbsModel.DeviceService.DeviceTypes.DeviceType.MSA_TT;
                }
                else if (radio.Name.StartsWith("PEAK", StringComparison.OrdinalIgnoreCase))
                {
                    SelectedCANIf = RaceAbsModel.DeviceService.DeviceTypes.DeviceType.PEAK;
                }
                else if (radio.Name.StartsWith("Kvaser", StringComparison.OrdinalIgnoreCase))
                {
                    SelectedCANIf = RaceAbsModel.DeviceService.DeviceTypes.DeviceType.Kvaser;
                }
            }
        }
    }
}

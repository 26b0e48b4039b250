using RaceAbsModel.DeviceService;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace RaceAbsViewMvvm
{
    /// <summary>
    /// Interaction logic for AbsChooserWindow.xaml
    /// </summary>
    public partial class AbsChooserWindow
    {
        /// <summary>
        /// These defaults stand when OK is pressed without ticking any radio button.
        /// </summary>
        private RaceAbs_Protocol _protocol = RaceAbs_Protocol.RaceAbs;
        private RaceAbsModel.Wrappers.Baudrates _bdrate = RaceAbsModel.Wrappers.Baudrates._1M;
        
        public AbsChooserWindow()
        {
            InitializeComponent();
            Icon =
                BitmapFrame.Create(
                    new Uri("pack://application:,,,/RaceAbsViewMvvm;component/Resources/RaceAbs_New.ico",
                        UriKind.RelativeOrAbsolute));
            ResizeMode = ResizeMode.CanMinimize;
            Loaded += ChooserLoaded;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        private void ChooserLoaded(object sender, RoutedEventArgs e)
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        /// <summary>
        /// Current Abs protocol
        /// </summary>
        public RaceAbs_Protocol SelectedAbsProtocol
        {
            get
            {
                return _protocol;
            }
        }
        /// <summary>
        /// Current Baud rate in bps
        /// </summary>
        public RaceAbsModel.Wrappers.Baudrates SelectedBaudRate
        {
            get
            {
                return _bdrate;
            }
        }
        /// <summary>
        /// Current CAN interface
        /// </summary>
        public RaceAbsModel.DeviceService.DeviceTypes.DeviceType SelectedCANIf { get; private set; }

        /// <summary>
        /// The protocol is chosen from the button's Content text, and "M4" is tested first. "ABS
        /// M4" maps to RaceAbsM4, "EBS" to EBS, and any other text, such as "ABS", to RaceAbs.
        /// Renaming a button changes this mapping.
        /// </summary>
        private void ProtocolRadio_Checked(object sender, RoutedEventArgs e)
        {
            RadioButton radioButton = sender as RadioButton;

            if (radioButton.Content.ToString().Contains("M4"))
            {
                _protocol = RaceAbs_Protocol.RaceAbsM4;
            }
            else if (radioButton.Content.ToString().Contains("EBS"))
            {
                _protocol = RaceAbs_Protocol.EBS;
            }
            else
                _protocol = RaceAbs_Protocol.RaceAbs;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            // This depends on the enum's numeric order. Only protocols whose value is not below
            // RaceAbs open the baud-rate and interface chooser. For the others, _bdrate keeps
            // _1M and SelectedCANIf keeps its default.
            if (_protocol >= RaceAbs_Protocol.RaceAbs)
            {
                var crChooser = new CanBoardRate(_protocol);
                crChooser.ShowDialog();
                // Both values are taken however the chooser was closed.
                _bdrate = crChooser.SelectedBaudRate;
                SelectedCANIf = crChooser.SelectedCANIf;
            }
            this.Close();
        }
    }
}

using System;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RaceAbsLogging;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Interfaces;
using RaceAbsViewMvvm.Flash;

namespace RaceAbsViewMvvm.Views
{
    /// <summary>
    /// The flash page: the user picks the hex file and starts flashing; the page shows the
    /// progress and the flasher's log. There is one flash page at a time.
    /// </summary>
    public partial class FlashView : UserControl, INotifyPropertyChanged
    {
        private static FlashView _flashView;
        private readonly AbsAccessManager _access;
        private readonly IFacade _facade;
        private readonly UdsFlasher _flasher;
        private string _hexFileName;
        private string _flashResult;
        private int _flashProgress;
        private int _subProgress;

        /// <summary>
        /// Builds the flasher from the flash definitions (UdsFlash.xml in the product's data
        /// folder) and shows its log.
        /// </summary>
        public FlashView()
        {
            InitializeComponent();
            _access = AbsAccessManager.Instance();
            _facade = _access.GetConnectedProtocolFacade();
            _flasher = new UdsFlasher(_access.ReadParameterXmls(_facade.ApplicationCommonPath() + "\\UdsFlash.xml",
                _access.GetConnectedProtocol.ToString()));
            _flasher.FlashProgressChanged += Flasher_FlashProgressChanged;
            _flasher.SubProgressChanged += Flasher_SubProgressChanged;
            _flasher.FlashProcessCompleted += Flasher_FlashProcessCompleted;
            FlashLog.InjectViewerModel(_flasher);
            DataContext = this;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        #region Creation

        /// <summary>True while a flash page exists.</summary>
        public static bool isFlashViewCreated()
        {
            return _flashView != null;
        }

        /// <summary>Kept to avoid creation of more than one flash page.</summary>
        public static bool AllowFlashViewCreation
        {
            get { return !isFlashViewCreated(); }
        }

        /// <summary>Creates the flash page.</summary>
        public static FlashView GetFlashView()
        {
            _flashView = new FlashView();
            return _flashView;
        }

        /// <summary>Detaches the page from the flasher; a new flash page may be created then.</summary>
        public void Dispose()
        {
            _flasher.FlashProgressChanged -= Flasher_FlashProgressChanged;
            _flasher.SubProgressChanged -= Flasher_SubProgressChanged;
            _flasher.FlashProcessCompleted -= Flasher_FlashProcessCompleted;
            FlashLog.UnsubscribeViewerModel(_flasher);
            if (_flashView == this)
            {
                _flashView = null;
            }
        }

        #endregion

        #region Bindings

        /// <summary>The hex file chosen for flashing.</summary>
        public string HexFileName
        {
            get { return _hexFileName; }
            set
            {
                _hexFileName = value;
                RaisePropertyChanged("HexFileName");
            }
        }

        public string FlashResult
        {
            get { return _flashResult; }
            set
            {
                _flashResult = value;
                RaisePropertyChanged("FlashResult");
            }
        }

        /// <summary>Progress of the whole flash process, in percent.</summary>
        public int FlashProgress
        {
            get { return _flashProgress; }
            set
            {
                _flashProgress = value;
                RaisePropertyChanged("FlashProgress");
            }
        }

        /// <summary>Progress of the current step, in percent.</summary>
        public int SubProgress
        {
            get { return _subProgress; }
            set
            {
                _subProgress = value;
                RaisePropertyChanged("SubProgress");
            }
        }

        #endregion

        private void LoadHex_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog
            {
                Filter = "Hex files (*.hex)|*.hex",
                DefaultExt = "hex",
                Multiselect = false
            };
            if (!string.IsNullOrEmpty(_facade.AbsFlashPath))
            {
                dlg.InitialDirectory = Path.GetDirectoryName(_facade.AbsFlashPath);
            }

            if (dlg.ShowDialog().GetValueOrDefault())
            {
                _flasher.LoadHexFile(dlg.FileName, _access.GetConnectedProtocol);
                HexFileName = dlg.FileName;
                FlashResult = string.Empty;
            }
        }

        /// <summary>
        /// The flasher prepares the run here and flashes in the background; its end enables the
        /// buttons again.
        /// </summary>
        private void StartFlash_Click(object sender, RoutedEventArgs e)
        {
            LoadHex_Button.IsEnabled = false;
            StartFlash_Button.IsEnabled = false;
            FlashProgress = 0;
            SubProgress = 0;
            FlashResult = "Flashing...";
            try
            {
                _flasher.StartFlash();
            }
            catch (Exception ex)
            {
                _flasher.RaiseLogEvent(new Log(ex.Message, LogLevel.Error));
                Flasher_FlashProcessCompleted(_flasher, false);
            }
        }

        private void Flasher_FlashProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            FlashProgress = e.ProgressPercentage;
        }

        private void Flasher_SubProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            SubProgress = e.ProgressPercentage;
        }

        private void Flasher_FlashProcessCompleted(object sender, bool success)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                FlashResult = success ? "Flash successful" : "Flash failed, see the log";
                LoadHex_Button.IsEnabled = true;
                StartFlash_Button.IsEnabled = true;
            }));
        }

        private void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

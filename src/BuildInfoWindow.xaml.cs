/*
 * Reads the unit's build information, shows it, and writes a new build name, CAN flag and
 * timestamp back. The constructor loads the parameter definitions from the EcuInfo.xml file in the
 * facade's common path, subscribes to the facade's read and write completion events, and starts a
 * read off the UI thread. Read results are converted per data segment, pushed to the controls
 * through the Dispatcher and cached on the shared AbsAccessManager, and meaBuildName releases
 * buildNameRead. A write re-reads the build info and then closes the dialog; closing unsubscribes
 * both handlers.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RaceAbsLogging;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Interfaces;
using RaceAbsLogic.Response;
using RaceAbsModel.Utils;

namespace RaceAbsViewMvvm
{
    /// <summary>
    /// Interaction logic for BuildInfoWindow.xaml
    /// </summary>
    public partial class BuildInfoWindow
    {
        private IFacade _facade;
        private AbsAccessManager _access;
        /// <summary>
        /// Name of the definition file. It also tags the written memory object's FileName, and the
        /// write handler matches on that name to decide whether to log and close.
        /// </summary>
        private string _ecuFile = "EcuInfo.xml";
        private ReadParametersObjs _ecuInfoMemoryObjs;
        private RaceAbsLogging.Logger
            mylog = RaceAbsLogging.Logger.GetLogger();
        private CancellationTokenSource tokenSrc;
        /// <summary>
        /// Auto-reset: each Set releases one waiting WaitOne and then resets itself, so the two
        /// waits in this class each need their own meaBuildName result.
        /// </summary>
        private AutoResetEvent buildNameRead = new AutoResetEvent(false);

        public BuildInfoWindow()
        {
            InitializeComponent();
            Icon =
                BitmapFrame.Create(
                    new Uri(@"pack://application:,,,/RaceAbsViewMvvm;component/Resources/product_48x48.ico",
                        UriKind.RelativeOrAbsolute));
            this.ResizeMode = ResizeMode.NoResize;
            this.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            _access = AbsAccessManager.Instance();
            _facade = _access.GetConnectedProtocolFacade();

            // Every later lookup of the "ReadParameter0" key, in ReadParameters and in
            // ReadSeperateParameters, expects these definitions to contain that entry.
            _ecuInfoMemoryObjs = _access.ReadParameterXmls(_facade.ApplicationCommonPath() + "\\" + _ecuFile,
                   _access.GetConnectedProtocol.ToString());

            // Removing before adding keeps at most one subscription per handler. For a plain
            // event, removing a handler that is not attached does nothing.
            _facade.ReadParameterCompleted -= _facade_ReadParameterCompleted;
            _facade.WriteParameterCompleted -= _facade_WriteParameterCompleted;
            _facade.ReadParameterCompleted += _facade_ReadParameterCompleted;
            _facade.WriteParameterCompleted += _facade_WriteParameterCompleted;

            // The read runs off the UI thread. The worker then waits up to 5000 ms for buildNameRead,
            // which is set only when meaBuildName arrives. A timeout passes silently.
            PerformanceUtils.DoAsync(() =>
            {
                _access.ReadParameter(new[] { _ecuInfoMemoryObjs.ReadParameters["ReadParameter0"] }, TokenSrc(),
                    _facade.ReadSessionType);
                buildNameRead.WaitOne(5000);
            });
        }

        /// <summary>
        /// Creates the source lazily. Reading Token throws ObjectDisposedException when the source
        /// was disposed, and the catch then replaces it. A source that is cancelled but not
        /// disposed is returned unchanged.
        /// </summary>
        public CancellationTokenSource TokenSrc()
        {
            try
            {
                if (tokenSrc == null) tokenSrc = new CancellationTokenSource();
                var t = tokenSrc.Token;
            }
            catch (Exception ex)
            {
                tokenSrc = new CancellationTokenSource();
                mylog.Error("Error accessing token so new token to exe tasks", ex);
            }
            return tokenSrc;
        }

        /// <summary>
        /// May run off the UI thread, so window changes go through the Dispatcher. On success a
        /// status line is logged once per returned memory object whose FileName equals _ecuFile.
        /// </summary>
        private void _facade_WriteParameterCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            if (e.Error == null)
            {
                foreach (var mo in e.MemoryData)
                    if (_ecuFile.Equals(mo.FileName))

                    {
                        mylog.Status("Build Info successfully written");
                    }

                // Re-reads the build info so the display and the cached values on _access reflect
                // what was written. The wait of up to 5000 ms happens only while the device is
                // Online.
                if (e.MemoryData.Length > 0)
                {
                    _access.ReadParameter(
                        new[] { _ecuInfoMemoryObjs.ReadParameters["ReadParameter0"] }, TokenSrc(), _facade.ReadSessionType);
                    if (_access.DeviceState == CommunicationState.Online)
                    {
                        // Blocks this thread until meaBuildName is handled or 5000 ms pass, so the
                        // dialog closes only after the fresh values arrive or the wait times out.
                        buildNameRead.WaitOne(5000);
                    }
                    // Only the first memory object's FileName decides whether the dialog closes
                    // with DialogResult true.
                    if (e.MemoryData[0].FileName.Equals(_ecuFile))
                        Dispatcher.BeginInvoke((Action)(() =>
                        {
                            this.DialogResult = true;
                            this.Close();
                        }));
                }
            }
            else
            {
                // On a write error the dialog closes with false, but only if still loaded. Setting
                // DialogResult throws InvalidOperationException when the window was not shown with
                // ShowDialog, and the empty catch swallows that.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    if (this.IsLoaded)
                        try
                        {
                            this.DialogResult = false;
                            this.Close();
                        }
                        catch
                        {
                        }
                }));
            }
        }

        private void _facade_ReadParameterCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            try
            {
                if (e.Error == null)
                {
                    // Results are ignored unless the device is Online or Offline.
                    if (!(_access.DeviceState == CommunicationState.Online || _access.DeviceState == CommunicationState.Offline))
                            return;

                    foreach (var mem in e.MemoryData)
                    {
                        if (mem != null )
                        {
                            // ToList snapshots the segments before they are iterated.
                            foreach (var mb in mem.DataSegments.ToList())
                            {
                                var key = mb.Key;
                                var val = mb.Value;
                                // SubLookup must hold every segment key. The converter's result is
                                // cast to string, so any other type throws InvalidCastException,
                                // which the outer catch logs.
                                var convertedValue = (string)mem.SubLookup[key].AbsConverter.EcuToUser(ref val, 2);
                                switch (key)
                                {
                                    case "meaBuildName":
                                        Dispatcher.BeginInvoke((Action)
                                            (() => { BuildName.Text = convertedValue; }));
                                        // The cache on _access is updated only when the value
                                        // differs.
                                        if (!_access.BuildName.Equals(convertedValue))
                                            _access.BuildName = convertedValue;
                                        // Releases the wait in the constructor's worker or in the
                                        // write handler.
                                        buildNameRead.Set();
                                        break;
                                    case "meaBuildCanActive":
                                        // "1" checks the box and any other number clears it. A
                                        // non-numeric value throws FormatException, which is
                                        // caught and logged below.
                                        if (Convert.ToInt32(convertedValue) == 1)
                                            Dispatcher.BeginInvoke((Action)
                                                (() => { CanActive.IsChecked = true; }));
                                        else
                                            Dispatcher.BeginInvoke((Action)
                                                (() => { CanActive.IsChecked = false; }));

                                        if (!_access.BuildCanActive.Equals(convertedValue))
                                            _access.BuildCanActive = convertedValue;
                                        break;
                                    case "meaBuildDate":
                                        _access.BuildDate = convertedValue;
                                        break;

                                }
                            }
                        }
                    }
                }
                else
                {
                    mylog.Error("Error in read completed", e.Error);
                }
            }
            catch (Exception ex)
            {
                mylog.Error(ex.Message, ex);
            }
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            // An empty name marks the box red and nothing is written.
            if (BuildName.Text.Length < 1)
            {
                BuildName.BorderBrush = Brushes.OrangeRed;
                return;
            }
            UpdateBuildDetails();
        }
        private void UpdateBuildDetails()
        {
            // One UTC timestamp feeds every date field and the tick count, so they all describe
            // the same instant.
            var exportDate = DateTime.UtcNow;
            _ecuInfoMemoryObjs.ReadSeperateParameters["ReadParameter0"].ForEach(mem =>
            {
                switch (mem.ParameterName)
                {
                    case "meaBuildName":
                        mem.ValueStr = BuildName.Text;
                        break;
                    case "meaBuildCanActive":
                        // ?? binds tighter than ?:, so this reads (IsChecked ?? true) ? 1 : 0. An
                        // indeterminate (null) box counts as checked and gives "1".
                        mem.ValueStr = (CanActive.IsChecked ?? true ? 1 : 0).ToString();
                        break;
                    case "meaBuildYear":
                          // Substring(2, 2) of a four-digit year keeps its last two digits.
                          mem.ValueStr = exportDate.Year.ToString().Substring(2, 2);
                        break;
                    case "meaBuildMonth":
                          mem.ValueStr = exportDate.Month.ToString();
                        break;
                    case "meaBuildDay":
                          mem.ValueStr = exportDate.Day.ToString();
                        break;
                    case "meaBuildHour":
                          mem.ValueStr = exportDate.Hour.ToString();
                        break;
                    case "meaBuildMin":
                          mem.ValueStr = exportDate.Minute.ToString();
                        break;
                    case "meaBuildSec":
                          mem.ValueStr = exportDate.Second.ToString();
                        break;
                    case "meaBuildDate":
                        mem.ValueStr = exportDate.Ticks.ToString();
                        break;

                    default:
                        break;
                }
            });
            
            // The write is queued off the UI thread. Its outcome arrives in
            // _facade_WriteParameterCompleted, which re-reads and closes the window.
            PerformanceUtils.DoAsync(
                () =>
                {
                        // exportDate goes in twice and both strings are empty. FileName = _ecuFile
                        // is what the write handler matches.
                        _access.WriteParameter(_ecuInfoMemoryObjs.ReadSeperateParameters["ReadParameter0"].ToArray(),
                        new MemoryObj(0x00000110, 0x40, 0x00) { FileName = _ecuFile }, exportDate,exportDate, "", "",
                        TokenSrc(), _facade.WriteSessionType, true);
                });
            // This is checked right after queuing, not after the write completes. Offline the
            // cached values are set here directly. The date is stored as local time in the
            // current culture, while the unit receives UTC ticks.
            if (_access.DeviceState == CommunicationState.Offline)
            {
                _access.BuildName = BuildName.Text;
                _access.BuildDate = exportDate.ToLocalTime().ToString(System.Globalization.CultureInfo.CurrentCulture);
                _access.BuildCanActive = ((CanActive.IsChecked ?? true ? 1 : 0).ToString());
            }
        }

        private void BuildName_OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            if (BuildName.Text.Length > 0)
            {
                BuildName.BorderBrush = Brushes.Green;
            }
            else
                BuildName.BorderBrush = Brushes.OrangeRed;
        }
        private void BuildInfoWindow_OnClosing(object sender, CancelEventArgs e)
        {
            // With an empty name the result is set to false, but the close itself is not
            // cancelled, since e.Cancel stays unset.
            if (BuildName.Text.Length < 1)
            {
                this.DialogResult = false;
                return;
            }
        }

        private void BuildInfoWindow_OnClosed(object sender, EventArgs e)
        {
            // Detaching here stops the facade from calling into a closed window, because the
            // handlers use its controls and Dispatcher.
            _facade.ReadParameterCompleted -= _facade_ReadParameterCompleted;
            _facade.WriteParameterCompleted -= _facade_WriteParameterCompleted;
        }
    }
}

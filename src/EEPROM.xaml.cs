using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Interfaces;
using EEPROMcontext = System.Collections.Generic.Dictionary<string, RaceAbsLogic.Response.MemoryObj>;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using RaceAbsLogic.CNT;
using RaceAbsLogic.Response;
using RaceAbsViewMvvm.Sequenzen;
using RaceAbsViewMvvm.Views;
using ValidationEventArgs = DevExpress.Xpf.Editors.ValidationEventArgs;

namespace RaceAbsViewMvvm
{
    public partial class EEPROM : UserControl, INotifyPropertyChanged, IObserver
    {
        #region Fields
        private RaceAbsLogging.Logger mylog = RaceAbsLogging.Logger.GetLogger();
        private AbsAccessManager _access;
        private IFacade _facade;
        private RaceAbsLogic.CNT.DataBlocks blk;
        private ReadParametersObjs _readObj;
        private bool isPlantSession;
        private CancellationTokenSource tokenSrc;
        private RaceAbsLogic.CNT.DataBlock selectedDataBlock;
        /// <summary>
        /// Created disabled, so it raises no ticks until it is started; the interval is 300 ms.
        /// </summary>
        private DispatcherTimer _resizeTimer = new DispatcherTimer { Interval = new TimeSpan(days: 0, hours: 0, minutes: 0, seconds: 0, milliseconds: 300), IsEnabled = false };
        /// <summary>
        /// Also created disabled; once started it ticks every 3000 ms.
        /// </summary>
        private DispatcherTimer _refreshTimer = new DispatcherTimer { Interval = new TimeSpan(days: 0, hours: 0, minutes: 0, seconds: 0, milliseconds: 3000), IsEnabled = false };
        private static EEPROM _eepromObj;
        /// <summary>
        /// Keys use the default string comparer, so lookups are ordinal and case-sensitive.
        /// </summary>
        private EEPROMcontext _memObjDictionary = new EEPROMcontext();
        private string _byteArrayString;
        private string lastread = string.Empty;
        private string _WaitIndicatorText = string.Empty;
        private bool _writeState = false;
        private Boolean focusLost = true;
        private ConstructorInfo TextPointerConstructorInfo;
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        #region Properties
        /// <summary>
        /// Always returns false, whatever the state of any instance or connection.
        /// </summary>
        public static bool AllowEEPROMCreation
        {
            get
            {
                return false;
            }
        }
        #endregion

        /// <summary>
        /// The page of a PED file: the EEPROM blocks it holds, which the user reads from the unit,
        /// edits, erases and writes back.
        /// </summary>
        /// <param name="blocks">The EEPROM blocks of the PED file.</param>
        /// <param name="readObj">The definitions of the blocks, by parameter name.</param>
        /// <param name="fileName">The PED file.</param>
        public EEPROM(DataBlocks blocks, ReadParametersObjs readObj, string fileName)
        {
            InitializeComponent();
            blk = blocks;
            _readObj = readObj;
            _memObjDictionary = readObj.ReadParameters;
            _fileName = Path.GetFileName(fileName);
            _access = AbsAccessManager.Instance();
            _facade = _access.GetConnectedProtocolFacade();
            _facade.ReadParameterCompleted += _facade_ReadParameterCompleted;
            _facade.WriteParameterCompleted += _facade_WriteParameterCompleted;
            _access.RegisterObserver(this);
            ShowBlocks();
            UpdateUserLevel(_access.GetUserLevel);
            DataContext = this;
        }

        #region Creation

        /// <summary>The PED file's name, as the memory objects of its blocks carry it.</summary>
        private readonly string _fileName;

        /// <summary>True while a PED page is open; closing the page closes the PED file.</summary>
        public static bool isEEPROMCreated()
        {
            return _eepromObj != null && AbsAccessManager.Instance().LoadedPedFile != null;
        }

        /// <summary>Creates the page of a PED file; a page left from an earlier file is disposed.</summary>
        public static EEPROM GetEEPROM(DataBlocks blocks, ReadParametersObjs readObj, string fileName)
        {
            _eepromObj?.Dispose();
            _eepromObj = new EEPROM(blocks, readObj, fileName);
            return _eepromObj;
        }

        /// <summary>Detaches the page from the facade and the access manager.</summary>
        public void Dispose()
        {
            _facade.ReadParameterCompleted -= _facade_ReadParameterCompleted;
            _facade.WriteParameterCompleted -= _facade_WriteParameterCompleted;
            _access.UnregisterObserver(this);
            tokenSrc?.Cancel();
            if (_eepromObj == this)
            {
                _eepromObj = null;
            }
        }

        #endregion

        public string WaitIndicatorText
        {
            get { return _WaitIndicatorText; }
            set
            {
                _WaitIndicatorText = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("WaitIndicatorText"));
            }
        }

        #region Blocks

        /// <summary>Shows the blocks: address and bytes in hex.</summary>
        private void ShowBlocks()
        {
            DGV.ItemsSource = blk.Select(block => new KeyValuePair<string, string>(block.Address.ToString("X8"), ToHex(block.Data))).ToList();
        }

        private static string ToHex(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", " ");
        }

        /// <summary>The bytes of a hex text such as "0A FF 12"; null when it is no hex.</summary>
        private static byte[] FromHex(string text)
        {
            string[] parts = (text ?? string.Empty).Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries);
            var bytes = new List<byte>();
            foreach (string part in parts)
            {
                byte value;
                if (!byte.TryParse(part, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value))
                {
                    return null;
                }
                bytes.Add(value);
            }
            return bytes.ToArray();
        }

        /// <summary>The memory object that reads and writes a block: the block's definition, or one by address.</summary>
        private MemoryObj BlockObj(DataBlock block)
        {
            MemoryObj definition = _memObjDictionary.Values.FirstOrDefault(obj => obj.MemoryAddress == block.Address);
            MemoryObj obj = definition != null ? definition.ShallowCopy() : new MemoryObj(block.Address, (uint)block.Data.Length);
            obj.FileName = _fileName;
            return obj;
        }

        /// <summary>Replaces the selected block's bytes and writes the block to the unit.</summary>
        private void WriteBlock(byte[] data)
        {
            if (selectedDataBlock == null)
            {
                return;
            }

            int index = blk.IndexOf(selectedDataBlock);
            selectedDataBlock = new DataBlock(selectedDataBlock.Address, data);
            blk[index] = selectedDataBlock;
            ShowBlocks();
            MemoryObj obj = BlockObj(selectedDataBlock);
            obj.Data = data;
            _writeState = true;
            WaitIndicatorText = "Writing block " + selectedDataBlock.Address.ToString("X8");
            _access.WriteParameter(new[] { obj }, obj, DateTime.UtcNow, DateTime.UtcNow, Environment.UserName, Environment.UserName,
                TokenSrc(), _facade.WriteSessionType);
        }

        private CancellationTokenSource TokenSrc()
        {
            if (tokenSrc == null || tokenSrc.IsCancellationRequested)
            {
                tokenSrc = new CancellationTokenSource();
            }
            return tokenSrc;
        }

        /// <summary>The unit's bytes of the PED's blocks replace the shown ones.</summary>
        private void _facade_ReadParameterCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            if (e.Error != null || e.MemoryData == null)
            {
                return;
            }

            Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (MemoryObj obj in e.MemoryData.Where(m => m != null && _fileName.Equals(m.FileName) && m.Data != null))
                {
                    int index = blk.FindIndex(block => block.Address == obj.MemoryAddress);
                    if (index >= 0)
                    {
                        blk[index] = new DataBlock(obj.MemoryAddress, obj.Data);
                    }
                }
                ShowBlocks();
                WaitIndicatorText = string.Empty;
            }));
        }

        private void _facade_WriteParameterCompleted(object sender, AbsCompletedEventArgs<MemoryObj> e)
        {
            if (_writeState && e.MemoryData != null && e.MemoryData.Any(m => m != null && _fileName.Equals(m.FileName)))
            {
                _writeState = false;
                WaitIndicatorText = e.Error == null ? string.Empty : "Write failed: " + e.Error.Message;
            }
        }

        #endregion

        #region Handlers

        /// <summary>Selects the block under the mouse and puts its bytes into the edit box.</summary>
        private void GridControl_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            var row = ItemsControl.ContainerFromElement(DGV, e.OriginalSource as DependencyObject) as DataGridRow;
            if (row != null)
            {
                selectedDataBlock = blk[row.GetIndex()];
                EEPROM_TextEdit.Text = ToHex(selectedDataBlock.Data);
                Remaing_Space.Content = "0 bytes remaining";
            }
        }

        /// <summary>
        /// The edit box holds hex bytes for the selected block: the label tells how many bytes of
        /// the block remain, or that the text does not fit.
        /// </summary>
        private void TextEdit_Validate(object sender, ValidationEventArgs e)
        {
            byte[] bytes = FromHex(Convert.ToString(e.Value, CultureInfo.InvariantCulture));
            if (bytes == null)
            {
                Remaing_Space.Content = "Invalid hex data";
            }
            else if (selectedDataBlock != null && bytes.Length > selectedDataBlock.Data.Length)
            {
                Remaing_Space.Content = (bytes.Length - selectedDataBlock.Data.Length) + " bytes too many";
            }
            else
            {
                Remaing_Space.Content = selectedDataBlock == null ? string.Empty : (selectedDataBlock.Data.Length - bytes.Length) + " bytes remaining";
            }
        }

        private void Clear_Click(object sender, RoutedEventArgs e)
        {
            EEPROM_TextEdit.Text = string.Empty;
            Remaing_Space.Content = selectedDataBlock == null ? string.Empty : selectedDataBlock.Data.Length + " bytes remaining";
        }

        private void Read_Button_Click(object sender, RoutedEventArgs e)
        {
            UpdateObserver(TokenSrc());
        }

        /// <summary>Writes the edited bytes into the selected block; the rest of the block keeps its bytes.</summary>
        private void Write_Button_Click(object sender, RoutedEventArgs e)
        {
            byte[] bytes = FromHex(EEPROM_TextEdit.Text);
            if (selectedDataBlock == null || bytes == null || bytes.Length > selectedDataBlock.Data.Length)
            {
                MessageBox.Show("Select a block and enter at most its length of hex bytes.", "EEPROM", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            byte[] data = (byte[])selectedDataBlock.Data.Clone();
            Array.Copy(bytes, data, bytes.Length);
            WriteBlock(data);
        }

        /// <summary>Erases the selected block: every byte becomes FF, the erased state of an EEPROM.</summary>
        private void Erase_Button_Click(object sender, RoutedEventArgs e)
        {
            if (selectedDataBlock != null)
            {
                WriteBlock(Enumerable.Repeat((byte)0xFF, selectedDataBlock.Data.Length).ToArray());
            }
        }

        /// <summary>Saves the blocks to a text file, a line "address: bytes" each.</summary>
        private void DumpIds_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new SaveFileDialog { FileName = Path.GetFileNameWithoutExtension(_fileName), Filter = "Text files (*.txt)|*.txt", DefaultExt = "txt" };
            if (dlg.ShowDialog().GetValueOrDefault())
            {
                File.WriteAllLines(dlg.FileName, blk.Select(block => block.Address.ToString("X8") + ": " + ToHex(block.Data)));
            }
        }

        /// <summary>Takes the bytes of the blocks from a file that Dump IDs wrote.</summary>
        private void ImportIds_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "Text files (*.txt)|*.txt", DefaultExt = "txt", Multiselect = false };
            if (!dlg.ShowDialog().GetValueOrDefault())
            {
                return;
            }

            foreach (string line in File.ReadAllLines(dlg.FileName))
            {
                string[] parts = line.Split(new[] { ':' }, 2);
                uint address;
                byte[] data = parts.Length == 2 ? FromHex(parts[1]) : null;
                int index = data != null && uint.TryParse(parts[0].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out address)
                    ? blk.FindIndex(block => block.Address == address) : -1;
                if (index >= 0)
                {
                    blk[index] = new DataBlock(blk[index].Address, data);
                }
            }
            ShowBlocks();
        }

        /// <summary>Runs the unit's EEPROM defragmentation sequence with the PED's definitions.</summary>
        private void Defragmentation_Click(object sender, RoutedEventArgs e)
        {
            var wizard = new LoadingWizard_NI(SeqInterpreter.InternalSequences.Online_Defragmentation, _readObj, TokenSrc(),
                _facade.TestSessionType, 100, 60000);
            wizard.Loaded += (s, args) => wizard.WizardControl_LayoutUpdated();
            wizard.Closing += (s, args) => wizard.WindowClosing(args);
            wizard.Closed += (s, args) => wizard.WindowClosed(args);
            wizard.Owner = Application.Current.MainWindow;
            wizard.ShowDialog();
        }

        #endregion

        #region IObserver

        /// <summary>Reads the PED's blocks from the unit.</summary>
        public void UpdateObserver(CancellationTokenSource src, bool resetColor = true)
        {
            if (_access.DeviceState == CommunicationState.Online)
            {
                WaitIndicatorText = "Reading the EEPROM blocks";
                _access.ReadParameter(blk.Select(BlockObj).ToArray(), src, _facade.ReadSessionType);
            }
        }

        public void TabGotFocusObserver(KeyboardFocusChangedEventArgs e)
        {
            _access.SetRibbonStatus(true);
            _access.SetTerminalStatus(true);
            if (focusLost)
            {
                focusLost = false;
                UpdateObserver(TokenSrc());
            }
        }

        /// <summary>The page is for levels above Oem.</summary>
        public void UpdateUserLevel(UserLevel level)
        {
            IsEnabled = level > UserLevel.Oem;
        }

        public bool UpdateOfflineUpdater(Dictionary<string, List<MemoryObj>> uplist)
        {
            return true;
        }

        public void DumpMetatData()
        {
        }

        #endregion
    }
}

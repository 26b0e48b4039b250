using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Interfaces;
using EEPROMcontext = System.Collections.Generic.Dictionary<string, RaceAbsLogic.Response.MemoryObj>;
using System;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Threading;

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
    }
}

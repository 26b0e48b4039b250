/*
 * Gathers log entries from the global Logger into an observable queue for display, in batches. The
 * Logger handler only adds to a concurrent queue, skipping entries while the device is flashing
 * and entries above Info. A DispatcherTimer on the UI thread drains that queue every 200 ms,
 * appends the batch to LogSource in one call and selects the newest entry. Instances are built
 * through Create, because the constructor is protected.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using DevExpress.Mvvm.DataAnnotations;
using DevExpress.Mvvm.POCO;
using RaceAbsLogging;
using RaceAbsLogic.AbsAccess;
using RaceAbsViewMvvm.Models;
using System.Windows.Threading;

namespace RaceAbsViewMvvm.ViewModels
{
    [POCOViewModel]
    public class LoggerViewModel : INotifyPropertyChanged
    {
        private Log _selectedObject;
        public event PropertyChangedEventHandler PropertyChanged;
        private readonly DispatcherTimer _flushTimer;
        /// <summary>
        /// Filled by Logger_LogCreated, emptied only by FlushPendingLogs on the timer thread.
        /// </summary>
        private readonly ConcurrentQueue<Log> _pending = new ConcurrentQueue<Log>();

        protected LoggerViewModel()
        {
            LogSource = new ObservableQueue<Log>();

            // DispatcherTimer erzeugt vom UI-Thread (ViewModel wird im UI-Kontext erstellt)
            _flushTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            _flushTimer.Tick += FlushPendingLogs;
            _flushTimer.Start();

            Logger.LogCreated += Logger_LogCreated;
        }

        private void Logger_LogCreated(object sender, LogEvent e)
        {
            // Entries are dropped, not queued, while flashing or when their level is greater than
            // Info.
            if (AbsAccessManager.Instance().DeviceState == CommunicationState.Flashing || e.LogObject.Type > LogLevel.Info)
            {
                return;
            }

            _pending.Enqueue(e.LogObject);
        }

        private void FlushPendingLogs(object sender, EventArgs e)
        {
            if (_pending.IsEmpty)
                return;

            // Alle anstehenden Einträge sammeln
            var batch = new List<Log>();
            // Tracks the newest dequeued entry so it can be selected once the batch is shown.
            Log last = null;
            while (_pending.TryDequeue(out var log))
            {
                batch.Add(log);
                last = log;
            }

            if (batch.Count == 0)
                return;

            // One call for the whole batch rather than one per entry.
            LogSource.EnqueueRange(batch);

            // „Selektiere“ letztes Element
            SelectedObject = last;
        }

        ~LoggerViewModel()
        {
            Logger.LogCreated -= Logger_LogCreated;
        }

        public ObservableQueue<Log> LogSource { get; set; }

        public Log SelectedObject
        {
            get { return _selectedObject; }
            set
            {
                _selectedObject = value;
                RaisePropertyChanged("SelectedObject");
            }
        }

        /// <summary>
        /// Metod is required for MVVM infrastructure
        /// </summary>
        public static LoggerViewModel Create()
        {
            // DevExpress ViewModelSource builds the instance, which is the only way in since the
            // constructor is protected.
            return ViewModelSource.Create(() => new LoggerViewModel());
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler eh = PropertyChanged;
            if (eh != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                eh(this, e);
            }
        }
    }
}

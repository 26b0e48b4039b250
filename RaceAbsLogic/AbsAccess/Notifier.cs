using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using RaceAbsLogging;
using RaceAbsLogic.Interfaces;
using RaceAbsLogic.Response;

namespace RaceAbsLogic.AbsAccess
{
    /// <summary>
    /// Keeps the pages and controls that show the unit's values: the observers, which are read
    /// again on request, and the layout observers, which a layout rebuild replaces. Raises
    /// <see cref="PropertyChanged"/> for the access manager's properties.
    /// </summary>
    public abstract class Notifier : INotifyPropertyChanged
    {
        private static readonly Logger _log = Logger.GetLogger();
        private readonly object _observersLock = new object();
        private readonly List<IObserver> _observers = new List<IObserver>();
        private readonly List<IRebuildObserver> _layoutObservers = new List<IRebuildObserver>();
        private CancellationTokenSource _updateTokenSrc;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The layout changed: the pages are built again.</summary>
        public event EventHandler ReloadLayout;

        #region Observers

        public void RegisterObserver(IObserver observer)
        {
            lock (_observersLock)
            {
                if (!_observers.Contains(observer))
                {
                    _observers.Add(observer);
                }
            }
        }

        public void UnregisterObserver(IObserver observer)
        {
            lock (_observersLock)
            {
                _observers.Remove(observer);
            }
        }

        public void RegisterLayoutObserver(IRebuildObserver observer)
        {
            lock (_observersLock)
            {
                if (!_layoutObservers.Contains(observer))
                {
                    _layoutObservers.Add(observer);
                }
            }
        }

        public void UnRegisterLayoutObserver(IRebuildObserver observer)
        {
            lock (_observersLock)
            {
                _layoutObservers.Remove(observer);
            }
        }

        /// <summary>
        /// Has every observer read its values again. The reads of the previous round that are
        /// still running are cancelled.
        /// </summary>
        public void NotifyUpdateObservers()
        {
            CancellationTokenSource src = new CancellationTokenSource();
            CancellationTokenSource previous = Interlocked.Exchange(ref _updateTokenSrc, src);
            previous?.Cancel();
            ForEachObserver(observer => observer.UpdateObserver(src));
        }

        /// <summary>
        /// Raises <see cref="ReloadLayout"/>, then takes down the layout observers of the old
        /// layout that the rebuild left registered.
        /// </summary>
        public void NotifyRebuildLayout()
        {
            List<IRebuildObserver> oldLayout;
            lock (_observersLock)
            {
                oldLayout = new List<IRebuildObserver>(_layoutObservers);
            }

            ReloadLayout?.Invoke(this, EventArgs.Empty);
            foreach (IRebuildObserver observer in oldLayout)
            {
                bool stillRegistered;
                lock (_observersLock)
                {
                    stillRegistered = _layoutObservers.Contains(observer);
                }

                if (stillRegistered)
                {
                    observer.DisposeSubControls();
                }
            }
        }

        /// <summary>Tells every observer the new user level.</summary>
        protected void NotifyUserLevel(UserLevel level)
        {
            ForEachObserver(observer => observer.UpdateUserLevel(level));
        }

        /// <summary>Has every observer hand its parameters to the access manager's metadata dump.</summary>
        protected void NotifyDumpMetaData()
        {
            ForEachObserver(observer => observer.DumpMetatData());
        }

        /// <summary>
        /// Offline, hands the imported values (file name to memory objects) to every observer;
        /// true when all took them.
        /// </summary>
        protected bool NotifyOfflineUpdaters(Dictionary<string, List<MemoryObj>> uplist)
        {
            bool allUpdated = true;
            ForEachObserver(observer => allUpdated &= observer.UpdateOfflineUpdater(uplist));
            return allUpdated;
        }

        #endregion

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Calls each observer registered now; one that fails is logged and the others still run.
        /// </summary>
        private void ForEachObserver(Action<IObserver> call)
        {
            List<IObserver> observers;
            lock (_observersLock)
            {
                observers = new List<IObserver>(_observers);
            }

            foreach (IObserver observer in observers)
            {
                try
                {
                    call(observer);
                }
                catch (Exception ex)
                {
                    _log.Error("Observer " + observer.GetType().Name + " failed: " + ex.Message, ex);
                }
            }
        }
    }
}

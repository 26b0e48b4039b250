using System.Collections.Generic;
using System.Threading;
using RaceAbsLogic.AbsAccess;
using RaceAbsLogic.Response;

namespace RaceAbsLogic.Interfaces
{
    /// <summary>
    /// A page or control that the access manager keeps up to date.
    /// </summary>
    public interface IObserver
    {
        /// <summary>Reads the observer's values from the unit again.</summary>
        void UpdateObserver(CancellationTokenSource src, bool resetColor = true);

#if NETFRAMEWORK
        /// <summary>The observer's tab got the keyboard focus.</summary>
        void TabGotFocusObserver(System.Windows.Input.KeyboardFocusChangedEventArgs e);
#endif

        /// <summary>The user level changed.</summary>
        void UpdateUserLevel(UserLevel level);

        /// <summary>
        /// Offline, takes the imported values: file name to the memory objects read from it.
        /// </summary>
        bool UpdateOfflineUpdater(Dictionary<string, List<MemoryObj>> uplist);

        /// <summary>Hands the observer's parameters to <see cref="AbsAccessManager.DumpMetaData"/>.</summary>
        void DumpMetatData();
    }
}

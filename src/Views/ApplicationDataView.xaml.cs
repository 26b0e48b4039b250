using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Schema;
using RaceAbsLogging;
using Microsoft.Win32;
using RaceAbsLogic.AbsAccess;
using RaceAbsViewMvvm.UserControls;
using RaceAbsVIewMVVM.Administrator;

namespace RaceAbsViewMvvm.Views
{
    /// <summary>
    /// Interaction logic for ApplicationDataView.xaml
    /// </summary>
    public partial class ApplicationDataView : BaseUserControl

    {
        #region  Restrictions
        /// <summary>
        /// Always false, so any caller that gates creating this screen on this flag will never
        /// create it, whatever the user level or loaded data.
        /// </summary>
        public static bool AllowApplicationDataViewCreation
        {
            get { return false; }
        }
        #endregion

        private void MenuItem_SaveClick(object sender, RoutedEventArgs e)
        {
        }

        public void UpdateUserLevel(RaceAbsLogic.AbsAccess.UserLevel level)
        {
        }
    }
}

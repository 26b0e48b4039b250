namespace RaceAbsViewMvvm.UserControls
{
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// DisabledView user control code behind
    /// </summary>
    public partial class DisabledView : UserControl
    {
        #region Construction
        /// <summary>
        /// Initializes a new instance of the DisabledView class.
        /// </summary>
        public DisabledView()
        {
            // There is no logic beyond loading the XAML; the view shows only static content.
            InitializeComponent();
        }
        #endregion

    }
}

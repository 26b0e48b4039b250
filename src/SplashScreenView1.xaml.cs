using System.Windows.Controls;

namespace RaceAbsViewMvvm
{
    /// <summary>
    /// Splash screen shown while the application is loading.
    /// </summary>
    public partial class SplashScreenView1 : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SplashScreenView1"/> class.
        /// </summary>
        public SplashScreenView1()
        {
            // Loads the XAML; its State and Progress bindings resolve against the DataContext it
            // receives.
            InitializeComponent();
        }
    }
}

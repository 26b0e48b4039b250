#pragma warning disable 1591

namespace RaceAbsViewMvvm {
    
    
    /// <summary>
    /// SplashScreenView1
    /// </summary>
    public partial class SplashScreenView1 : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        
        
        #line 24 "..\..\DXSplashScreen\SplashScreenView1.xaml"
        internal System.Windows.Controls.Grid LayoutRoot;
        
        #line default
        #line hidden
        
        
        #line 63 "..\..\DXSplashScreen\SplashScreenView1.xaml"
        internal System.Windows.Controls.Grid Splash;
        
        #line default
        #line hidden
        
        
        #line 66 "..\..\DXSplashScreen\SplashScreenView1.xaml"
        internal System.Windows.Controls.Grid Back;
        
        #line default
        #line hidden
        
        
        #line 67 "..\..\DXSplashScreen\SplashScreenView1.xaml"
        internal System.Windows.Controls.Grid Content_Area;
        
        #line default
        #line hidden
        
        
        #line 68 "..\..\DXSplashScreen\SplashScreenView1.xaml"
        internal System.Windows.Controls.Image Image;
        
        #line default
        #line hidden
        
        
        #line 82 "..\..\DXSplashScreen\SplashScreenView1.xaml"
        internal System.Windows.Controls.TextBlock Info;
        
        #line default
        #line hidden
        
        
        #line 91 "..\..\DXSplashScreen\SplashScreenView1.xaml"
        internal System.Windows.Controls.ProgressBar progressBar;
        
        #line default
        #line hidden
        
        
        #line 119 "..\..\DXSplashScreen\SplashScreenView1.xaml"
        internal System.Windows.Controls.DockPanel Footer;
        
        #line default
        #line hidden
        
        
        #line 120 "..\..\DXSplashScreen\SplashScreenView1.xaml"
        internal System.Windows.Controls.TextBlock Footer_Text;
        
        #line default
        #line hidden
        
        
        #line 130 "..\..\DXSplashScreen\SplashScreenView1.xaml"
        internal System.Windows.Controls.Image Logotype;
        
        #line default
        #line hidden
        
        private bool _contentLoaded;

        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/RaceAbsViewMvvm;component/dxsplashscreen/splashscreenview1.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\DXSplashScreen\SplashScreenView1.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.LayoutRoot = ((System.Windows.Controls.Grid)(target));
            return;
            case 2:
            this.Splash = ((System.Windows.Controls.Grid)(target));
            return;
            case 3:
            this.Back = ((System.Windows.Controls.Grid)(target));
            return;
            case 4:
            this.Content_Area = ((System.Windows.Controls.Grid)(target));
            return;
            case 5:
            this.Image = ((System.Windows.Controls.Image)(target));
            return;
            case 6:
            this.Info = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 7:
            this.progressBar = ((System.Windows.Controls.ProgressBar)(target));
            return;
            case 8:
            this.Footer = ((System.Windows.Controls.DockPanel)(target));
            return;
            case 9:
            this.Footer_Text = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 10:
            this.Logotype = ((System.Windows.Controls.Image)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}

#pragma warning disable 1591

namespace RaceAbsViewMvvm {
    
    
    /// <summary>
    /// MainWindow
    /// </summary>
    public partial class MainWindow : DevExpress.Xpf.Core.DXWindow, System.Windows.Markup.IComponentConnector {
        
        
        #line 60 "..\..\MainWindow.xaml"
        internal DevExpress.Xpf.Core.LoadingDecorator loadingDecorator;
        
        #line default
        #line hidden
        
        
        #line 79 "..\..\MainWindow.xaml"
        internal RaceAbsViewMvvm.Views.RibbonView Ribbon_Obj;
        
        #line default
        #line hidden
        
        
        #line 115 "..\..\MainWindow.xaml"
        internal RaceAbsViewMvvm.Views.DockPanelView DockPanel_Obj;
        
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
            System.Uri resourceLocater = new System.Uri("/RaceAbsViewMvvm;component/mainwindow.xaml", System.UriKind.Relative);
            
            #line 1 "..\..\MainWindow.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            
            #line default
            #line hidden
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler) {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }
        
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "4.0.0.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            ((RaceAbsViewMvvm.MainWindow)(target)).Closing += new System.ComponentModel.CancelEventHandler(this.DXWindow_Closing);
            return;
            case 2:
            this.loadingDecorator = ((DevExpress.Xpf.Core.LoadingDecorator)(target));
            return;
            case 3:
            this.Ribbon_Obj = ((RaceAbsViewMvvm.Views.RibbonView)(target));
            return;
            case 4:
            this.DockPanel_Obj = ((RaceAbsViewMvvm.Views.DockPanelView)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}

using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using RaceAbsLogging;
using RaceAbsLogic.AbsAccess;
using RaceAbsViewMvvm.Properties;

namespace RaceAbsViewMvvm
{
    /// <summary>
    /// Class that defines the application which will be loaded at application startup
    /// </summary>
    public partial class App
    {
        private static Logger _mylog = Logger.GetLogger();

        /// <summary>
        /// Static so the named mutex stays referenced, and held, for the whole process lifetime.
        /// </summary>
        static Mutex mMutex;

        //Used as reference to AbsAccessManager
        private AbsAccessManager access;

        /// <summary>
        /// Handles the Startup event of the App object.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="StartupEventArgs"/> instance containing the event data.</param>
        private void OnAppStartup_UpdateThemeName(object sender, StartupEventArgs e)
        {
            //Upate the theme name from the applicaion settings if available on APP Startup
            if (!string.IsNullOrEmpty(Settings.Default.ThemeName))
            {
                DevExpress.Xpf.Core.ApplicationThemeHelper.ApplicationThemeName = Settings.Default.ThemeName;
            }
            else
            {
                // An empty stored theme name falls back to the setting's declared default.
                DevExpress.Xpf.Core.ApplicationThemeHelper.ApplicationThemeName = Settings.Default.Properties["ThemeName"].DefaultValue.ToString();
            }

            // Runs the chooser dialog before StartupUri creates MainWindow, whose constructor
            // already reads protocol data from the access manager.
            InitializeFacadeComponents();
        }

        private void InitializeFacadeComponents()
        {
            AbsChooserWindow window = new AbsChooserWindow();
            // Shutdown only requests the end of the run; the setup below still executes after a
            // cancelled dialog.
            if (window.ShowDialog() == false)
            {
                Shutdown();
            }

            access = AbsAccessManager.Instance();
            // InstantiateAccessManager is called last, after protocol, baud rate and interface are
            // all set.
            access.SetProtocol(window.SelectedAbsProtocol);
            access.SetBaudRate(window.SelectedBaudRate);
            access.SetCanInterface(window.SelectedCANIf);
            access.InstantiateAccessManager();
        }

        /// <summary>
        /// Defines the entry point of the application.
        /// </summary>
        [STAThread]
        public static void Main()
        {
            // Named mutex shared by all processes in the session; a second copy fails the
            // zero-timeout WaitOne and only shows the message.
            mMutex = new Mutex(true, "RaceAbs");

            if (mMutex.WaitOne(0, true))
            {
                App app = new App();
                app.InitializeComponent();

                // Build the dynamic linking library for unknown referenced libarys
                AppDomain.CurrentDomain.AssemblyResolve += CurrentDomainAssemblyResolve;

                // The resolve handler is attached before Run, so assemblies first needed by
                // windows opened during Run can be supplied from embedded resources.
                app.Run();
            }
            else
            {
                MessageBox.Show("RaceAbs is already Open...Only one instance of RaceAbs is allowed.");
            }
        }

        /// <summary>
        /// This event makes sure that external dlls are only be loaded while needed and app is running
        /// The requested DLL is only in memory when RaceAbs is running
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The <see cref="ResolveEventArgs" /> instance containing the event data.</param>
        /// <returns><see cref="Assembly" /> instance</returns>
        private static Assembly CurrentDomainAssemblyResolve(object sender, ResolveEventArgs args)
        {
            Stream resFilestream = null;
            try
            {
                string dllToLoad = String.Format("{0}.{1}.dll",
                    "RaceAbsLogic.Lib.Embedded",
                    new AssemblyName(args.Name).Name);

                // The runtime raises this event itself, so the calling assembly would be the core
                // library; the resources are embedded in this program's own assembly.
                resFilestream =
                    Assembly.GetExecutingAssembly().GetManifestResourceStream(dllToLoad);

                // A missing resource falls through to return null, letting the runtime report the
                // load failure.
                if (resFilestream != null)
                {
                    byte[] ba = new byte[resFilestream.Length];
                    resFilestream.Read(ba, 0, ba.Length);
                    _mylog.Info("Loaded assembly {0} from embedded resources.", args.Name);
                    return Assembly.Load(ba);
                }
            }
            catch (Exception exc)
            {
                // Load errors are logged and swallowed; the handler then returns null.
                _mylog.Error(String.Format("Unable to load the assembly {0} from embedded resources.", args.Name),
                    exc);
            }
            finally
            {
                if (resFilestream != null)
                {
                    resFilestream.Dispose();
                }
            }

            return null;
        }

        /// <summary>
        /// This event Handler will be executed , when app starts and exit
        /// </summary>
        /// <param name="e">The <see cref="StartupEventArgs"/> instance containing the event data.</param>
        protected override void OnStartup(StartupEventArgs e)
        {
            //Event hanlder to call when app startup and to exit
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // Both handlers are hooked here, before base.OnStartup raises the Startup event and
            // its chooser dialog.
            DispatcherUnhandledException += App_DispatcherUnhandledException;

            base.OnStartup(e);
        }

        /// <summary>
        /// This event Handler will handle situations when app exit
        /// </summary>
        /// <param name="e">The <see cref="ExitEventArgs" /> instance containing the event data.</param>
        protected override void OnExit(ExitEventArgs e)
        {
            //Save the theme which is used by MainWindow when app exits
            Settings.Default.ThemeName = access.ThemeName;
            Settings.Default.Save();
            base.OnExit(e);
        }

        /// <summary>
        /// Handles the DispatcherUnhandledException event of the App control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="DispatcherUnhandledExceptionEventArgs"/> instance containing the event data.</param>
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            if (e != null && e.Exception != null)
            {
                _mylog.Fatal(e.Exception.Message);
                _mylog.Fatal(e.Exception.Message, e.Exception);
            }

            // Marks the exception handled so the dispatcher keeps running instead of ending the
            // application.
            e.Handled = true;
        }

        /// <summary>
        /// Handles the UnhandledException event of the CurrentDomain control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="UnhandledExceptionEventArgs"/> instance containing the event data.</param>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (e != null && e.ExceptionObject != null)
            {
                // ExceptionObject need not be an Exception; the cast then logs a null exception.
                _mylog.Fatal("Operation Failed", e.ExceptionObject as Exception);
            }
        }

        /// <summary>
        /// Handles the Exit event of the Application control.
        /// </summary>
        /// <param name="sender">The sender object.</param>
        /// <param name="e">The <see cref="ExitEventArgs"/> instance containing the event data.</param>
        private void Application_Exit(object sender, ExitEventArgs e)
        {
            //Save the theme which is used by MainWindow when app exits using fron trigger passing to code behind
            Settings.Default.ThemeName = access.ThemeName;
            Settings.Default.Save();
        }
    }    
}

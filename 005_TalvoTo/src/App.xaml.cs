/*
 * Runs the WPF application's process-level setup and shutdown paths. The constructor raises the
 * process priority and registers the assembly-resolve and unhandled-exception handlers, so they
 * are in place before OnStartup runs and the main window is built. OnStartup stores the first
 * command-line argument and uses a named mutex to allow a single running instance. Both exception
 * handlers go through LogUnHandledException and then end the application. The version helpers
 * format strings from the executing assembly's file product version and assembly version.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Resources;
using System.Diagnostics;
using Shared;
using NoiseScanControl;

namespace TalvoTo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Closed by the dispatcher exception handler when it is not null.
        /// </summary>
        public static SplashWindow Splash;

        /// <summary>
        /// Empty after construction; OnStartup replaces it with the first command-line argument
        /// when one is given.
        /// </summary>
        public static string Argument { get; set; }

        /// <summary>
        /// Held in a static field so the mutex stays referenced for the life of the process; isNew
        /// receives the mutex constructor's out flag.
        /// </summary>
        static Mutex mutex;
        static bool isNew;

        public static string GetAppProductVersion()
        {
            var filePath = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
            var actualFilePath = new Uri(filePath).LocalPath;
            var versionInfo = FileVersionInfo.GetVersionInfo(actualFilePath);
            var vers = versionInfo.ProductVersion;
            return String.Format("v{0}", vers);
        }

        public static string GetAppVersionMajMin()
        {
            var assemblyInfo = Assembly.GetExecutingAssembly();
            var versMajMin = assemblyInfo.GetName().Version;
            return String.Format("v{0}.{1}", versMajMin.Major, versMajMin.Minor);
        }

        public static string GetAppProductVersionRev()
        {
            var versionInfo = GetAppProductVersion();
            var patchVal = versionInfo.Split('.');
            if (patchVal.Length > 3)
            {
                return String.Format("(Rev: {0})", patchVal[3]);
            }
            return String.Empty;
        }

        public static string GetAppProductVersionString()
        {
            var versionInfo = GetAppProductVersion();
            var patchVal = versionInfo.Split('.');
            if (patchVal.Length > 3)
            {
                return String.Format("{0}.{1}", GetAppVersionMajMin(), patchVal[3]);
            }
            return String.Empty;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public App()
        {
            // Boost process priority
            Process currentProc = Process.GetCurrentProcess();
            // Raises the scheduling priority of the whole process.
            currentProc.PriorityClass = ProcessPriorityClass.High;

            // Initialize argument
            Argument = String.Empty;
           
            // Lets assemblies that cannot be found on disk be loaded from embedded resources.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);

            // Catch any unjandled exceptions in the app
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            Current.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(Current_DispatcherUnhandledException);

        }// End constructor()

        /// <summary>
        /// Raises the System.Windows.Application.Startup event.
        /// </summary>
        /// <param name="e">A System.Windows.StartupEventArgs that contains the event data.</param>
        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                // Only the first argument is kept; any others are ignored.
                if (e.Args != null && e.Args.Count() > 0)
                {
                    Argument = e.Args[0];
                }

                // The first instance creates and owns the named mutex; a later instance finds it
                // already present and gets isNew false.
                mutex = new Mutex(true, "Contoso_TalvoTo", out isNew);
                if (isNew == false)
                {
                    MessageBox.Show("tormeVan Studio is already running.", "tormeVan Studio", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Application.Current.Shutdown();
                    var process = Process.GetCurrentProcess();
                    if (process != null)
                    {
                        // Kill ends the process at once after Shutdown is requested, and return
                        // skips base.OnStartup so no main window is created.
                        process.Kill();
                    }
                    return;
                }
                GC.KeepAlive(mutex);
            }
            catch (Exception ex)
            {
                // Any exception during argument or mutex handling shows its message and then kills
                // the process.
                MessageBox.Show(String.Format("tormeVan Studio encountered an error and must be closed :{0}", ex.Message), "tormeVan", MessageBoxButton.OK, MessageBoxImage.Warning);
                var process = Process.GetCurrentProcess();
                if (process != null)
                {
                    process.Kill();
                }
            }
                        


            base.OnStartup(e); // This executes the MainWindow.Xaml
        }


        /// <summary>
        /// Handles the DispatcherUnhandledException event of the Current control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Threading.DispatcherUnhandledExceptionEventArgs"/> instance containing the event data.</param>
        void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            if (Splash != null)
            {
                Splash.Close(TimeSpan.FromSeconds(0));
            }
            
            LogUnHandledException(e.Exception);
            // Marking the exception handled stops WPF from rethrowing it before the explicit
            // shutdown.
            e.Handled = true;
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Handles the UnhandledException event of the CurrentDomain control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.UnhandledExceptionEventArgs"/> instance containing the event data.</param>
        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is cast with as, so a non-Exception object reaches the logger as
            // null; the process then exits with code 0.
            LogUnHandledException(e.ExceptionObject as Exception);
            Environment.Exit(0);
        }

        /// <summary>
        /// Logs the unhandled exception.
        /// </summary>
        /// <param name="ex">The ex.</param>
        private void LogUnHandledException(Exception ex)
        {
            // The modal message is shown to every user, while the details are written to the log
            // only in the case checked below.
            Support.ShowMessageBoxModal("tormeVan Studio encountered an application error and will be closed!");
            MainWindow window = Application.Current.MainWindow as MainWindow;
            if (window != null)
            {
                var viewModel = window.DataContext as MainViewModel;
                // Each link from the main window to the current user is null-checked, so a crash
                // before the main window or view model exists still shows the message without
                // logging.
                if (viewModel != null && viewModel.TouchDevice != null 
                    && viewModel.TouchDevice.CurrentUser != null && viewModel.TouchDevice.CurrentUser.IsInternalOrFAE)
                {
                    string message = String.Format("{0} \r\n\r\n{1}", ex.Message, ex.StackTrace);
                    Logger.AddError(message);
                }
            }
        }

        /// <summary>
        /// Adds the referenced assemblies as embedded resource.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="args">The <see cref="System.ResolveEventArgs"/> instance containing the event data.</param>
        /// <returns>The assembly being referenced</returns>
        System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                //These dlls will be in the resource tree.
                var asmName = args.Name.Contains(',') ? args.Name.Substring(0, args.Name.IndexOf(',')) : args.Name.Replace(".dll", "");
                asmName = asmName.Replace(".", "_");

                // Satellite resource assemblies such as "Foo.resources" map to "Foo_resources" and
                // are left unresolved.
                if (asmName.EndsWith("_resources"))
                    return null;

                // Looks the bytes up in this project's Properties.Resources, whose base name is
                // built from this class's namespace.
                var rm = new ResourceManager(GetType().Namespace + ".Properties.Resources", Assembly.GetExecutingAssembly());
                byte[] bytes = (byte[])rm.GetObject(asmName);

                return System.Reflection.Assembly.Load(bytes);
            }
            catch
            {
                // A missing resource makes GetObject return null; Assembly.Load(null) then throws,
                // and this catch turns any such failure into a null result.
                return null;
            }
        }
    }
}

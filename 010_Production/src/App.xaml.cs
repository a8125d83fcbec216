/*
 * Sets up process-wide behaviour before any window opens. It keeps the first command-line argument
 * in a static property that other code reads. Any unhandled exception, from the UI dispatcher or
 * the app domain, becomes a modal error message followed by shutdown. Referenced assemblies that
 * normal probing cannot find are loaded from byte arrays stored in the project's resources. All
 * three handlers are attached in the constructor, so they are active before OnStartup runs.
 */
namespace Production
{
    using System;
    using System.IO.Packaging;
    using System.Linq;
    using System.Reflection;
    using System.Resources;
    using System.Windows;
    using Shared;

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            // Argument starts empty rather than null, so callers can test it with IsNullOrEmpty
            // even when the program gets no arguments.
            App.Argument = String.Empty;
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            System.Windows.Application.Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
        }

        public static string Argument
        {
            get;
            set;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Only the first argument is kept and any further ones are ignored.
            if (e.Args != null && e.Args.Count() > 0)
            {
                App.Argument = e.Args[0];
            }

            base.OnStartup(e);
        }

        private void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            this.LogUnHandledException(e.Exception);
            // Marking the exception handled stops WPF from ending the process itself, so shutdown
            // goes through the normal application path instead.
            e.Handled = true;
            Current.Shutdown();
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            this.LogUnHandledException(e.ExceptionObject as Exception);
            // The app-domain event cannot be marked handled, so Environment.Exit ends the process
            // at once, with exit code 0.
            Environment.Exit(0);
        }

        private void LogUnHandledException(Exception ex)
        {
            Support.ShowMessageBoxModal("tormeVan Studio encountered an application error and will be closed!");
        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                //refer to http://www.codeproject.com/Tips/341816/Embedding-libraries-in-a-WPF-EXE-for-run-time-reso

                string assemblyName = (args.Name.Contains(',') ? args.Name.Substring(0, args.Name.IndexOf(',')) : args.Name.Replace(".dll", ""));
                assemblyName = assemblyName.Replace(".", "_");

                // Requests for satellite assemblies (for example "App.resources", which maps to
                // "App_resources") return null, so the runtime continues its own failure path.
                if (assemblyName.EndsWith("_resources"))
                {
                    return null;
                }

                // The resource set is found from this class's namespace, so renaming the namespace
                // breaks every lookup.
                System.Resources.ResourceManager rm = new System.Resources.ResourceManager(this.GetType().Namespace + ".Properties.Resources", Assembly.GetExecutingAssembly());

                // If no resource has this key, GetObject returns null, Assembly.Load throws, and
                // the catch below returns null.
                byte[] dllBytes = (byte[])rm.GetObject(assemblyName);

                return System.Reflection.Assembly.Load(dllBytes);
            }
            catch
            {
                // Couldn't find it; just let it fail
                return null;
            }
        }
    }
}

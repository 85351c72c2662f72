/*
 * Sets up the WPF application at startup: it hooks three unhandled-exception handlers, carries
 * user settings forward after an upgrade, reads command-line switches into static flags, and in
 * debug mode adds timestamped trace listeners. The exception handlers only write the exception's
 * message, stack trace and source to Trace, so that output reaches the debug file and console only
 * once those listeners exist.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;

namespace SAM1
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public static string AppVersion { get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(); } }
        /// <summary>
        /// Built once when the type initializes: the machine-wide application data folder plus the
        /// assembly name, ending with a separator so file names can be appended directly.
        /// </summary>
        public static string localDirectoryData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar + System.Reflection.Assembly.GetExecutingAssembly().GetName().Name + Path.DirectorySeparatorChar;

        /// <summary>
        /// Set by Application_Startup from the command line and readable by other code afterwards.
        /// </summary>
        public static bool isDebugMode = false;
        public static bool isSerwiceMode = false;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Global exception handling
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            this.Dispatcher.UnhandledException += Dispatcher_UnhandledException;
            Application.Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;

            // When the flag is set, Upgrade pulls values saved by an earlier application version
            // into the current settings; the flag is then cleared and saved so the copy happens
            // once rather than on each start.
            if (SAM1.Properties.Settings.Default.UpgradeRequired)
            {
                SAM1.Properties.Settings.Default.Upgrade();

                SAM1.Properties.Settings.Default.UpgradeRequired = false;
                SAM1.Properties.Settings.Default.Save();
            }

            // Switches match exactly and case-sensitively; unknown arguments are ignored and a
            // repeated switch changes nothing.
            for (int x = 0; x < e.Args.Length; x++)
            {
                if (e.Args[x] == "/debug")
                {
                    isDebugMode = true;
                }

                if (e.Args[x] == "/serwice_mode")
                {
                    isSerwiceMode = true;
                }
            }

            if (isDebugMode)
            {
                try
                {
                    // Debug output goes to SAM1_DEBUG.txt on the desktop and to the console, each
                    // line prefixed with the time; AutoFlush pushes each trace call out at once,
                    // so the file holds entries up to a crash. A failure while adding listeners is
                    // ignored and startup continues.
                    this.Dispatcher.Invoke(() =>
                   {
                       Trace.Listeners.Add(new Diagnostics.DateTimeTextWriterTraceListener(Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\SAM1_DEBUG.txt"));
                       Trace.Listeners.Add(new Diagnostics.DateTimeConsoleTraceListener() { TraceOutputOptions = TraceOptions.Timestamp | TraceOptions.Callstack });
                       Trace.AutoFlush = true;
                   });
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// e.Handled is left unchanged, so WPF's default handling of the exception still follows
        /// the logging.
        /// </summary>
        private void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Process unhandled exception
            Trace.WriteLine("-------------------------");
            Trace.WriteLine("| Dispatcher_UnhandledException:");
            Trace.WriteLine("| Message: " + e.Exception.Message);
            Trace.WriteLine("| StackTrace: " + e.Exception.StackTrace);
            Trace.WriteLine("| Source: " + e.Exception.Source);

            Trace.WriteLine("-------------------------");

        }

        private void Dispatcher_UnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Process unhandled exception
            Trace.WriteLine("-------------------------");
            Trace.WriteLine("| Dispatcher_UnhandledException:");
            Trace.WriteLine("| Message: " + e.Exception.Message);
            Trace.WriteLine("| StackTrace: " + e.Exception.StackTrace);
            Trace.WriteLine("| Source: " + e.Exception.Source);
            Trace.WriteLine("-------------------------");
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = (Exception)e.ExceptionObject;
            // Process unhandled exception
            Trace.WriteLine("-------------------------");
            Trace.WriteLine("| CurrentDomain_UnhandledException:");
            Trace.WriteLine("| Message: " + ex.Message);
            Trace.WriteLine("| StackTrace: " + ex.StackTrace);
            Trace.WriteLine("| Source: " + ex.Source);

            Trace.WriteLine("-------------------------");
        }
    }
}

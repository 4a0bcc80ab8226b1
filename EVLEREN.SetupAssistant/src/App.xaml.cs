/*
 * Starts the Setup Assistant in one of two modes: a headless pulse run that shuts down with the
 * run's exit code, or the normal main window. Startup steps and crashes are appended to a log file
 * beside the executable. OnStartup attaches both unhandled-exception handlers before anything
 * else, and all logging goes through two helpers that swallow their own errors, so a failure to
 * log can never stop startup.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;

namespace EVLEREN.SetupAssistant
{
    /// <summary>
    /// Application entry point for the Setup Assistant.
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// If building the path from the base directory throws, this falls back to a bare file
        /// name, which resolves against the current working directory.
        /// </summary>
        private static string LogPath
        {
            get
            {
                try { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EVLEREN.SetupAssistant.launch.log"); }
                catch { return "EVLEREN.SetupAssistant.launch.log"; }
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // The handlers are attached first so that exceptions thrown while choosing the mode or
            // building the window are still logged.
            AppDomain.CurrentDomain.UnhandledException += OnAppDomainUnhandledException;
            DispatcherUnhandledException += OnDispatcherUnhandledException;

            WriteLaunchLog("Startup requested. BaseDirectory=" + AppDomain.CurrentDomain.BaseDirectory);
            try
            {
                // A headless request skips base.OnStartup and the window entirely, and the process
                // exits with whatever code Run returns.
                if (SetupAssistantHeadlessPulseRunner.IsHeadlessPulseRequest(e != null ? e.Args : null))
                {
                    int exitCode = SetupAssistantHeadlessPulseRunner.Run(e != null ? e.Args : null, WriteLaunchLog);
                    Shutdown(exitCode);
                    return;
                }

                base.OnStartup(e);
                MainWindow window = new MainWindow();
                MainWindow = window;
                window.Show();
                WriteLaunchLog("MainWindow shown.");
            }
            catch (Exception ex)
            {
                WriteExceptionLog("Startup failure", ex);
                try
                {
                    // Showing the message box is wrapped because UI can itself fail during a
                    // broken startup; Shutdown(-1) still runs either way.
                    System.Windows.MessageBox.Show("EVLEREN Setup Assistant failed to start.\n\n" + ex.Message + "\n\nA launch log was written beside the executable.", "EVLEREN Setup Assistant", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                catch { }
                Shutdown(-1);
            }
        }

        private static void OnAppDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject need not be an Exception, in which case the cast yields null and the
            // log records a placeholder line instead.
            WriteExceptionLog("Unhandled AppDomain exception", e.ExceptionObject as Exception);
        }

        private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            WriteExceptionLog("Unhandled dispatcher exception", e.Exception);
            // Marking the exception handled keeps the application running after a UI-thread error
            // instead of terminating it.
            e.Handled = true;
            try
            {
                System.Windows.MessageBox.Show("EVLEREN Setup Assistant hit a runtime error.\n\n" + e.Exception.Message + "\n\nA launch log was written beside the executable.", "EVLEREN Setup Assistant", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            catch { }
        }

        private static void WriteLaunchLog(string message)
        {
            try
            {
                // Each entry is an ISO 8601 round-trip UTC timestamp, two spaces, then the
                // message, and entries from earlier launches are kept.
                File.AppendAllText(LogPath, DateTime.UtcNow.ToString("O") + "  " + message + Environment.NewLine, Encoding.UTF8);
            }
            catch { }
        }

        private static void WriteExceptionLog(string label, Exception ex)
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(DateTime.UtcNow.ToString("O") + "  " + label);
                if (ex == null)
                {
                    sb.AppendLine("<no exception object>");
                }
                else
                {
                    sb.AppendLine(ex.ToString());
                }
                // The blank line separates consecutive exception entries in the shared log.
                sb.AppendLine();
                File.AppendAllText(LogPath, sb.ToString(), Encoding.UTF8);
            }
            catch { }
        }
    }
}

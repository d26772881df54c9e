/*
 * Hooks three global exception sources at startup and sends every caught exception through the
 * same two steps: a modal error box, then an appended log entry. Each handler passes a fixed
 * source label that appears in both. The handlers are attached before base.OnStartup, so they are
 * already in place when the Startup event is raised.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace NORRELIX
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            base.OnStartup(e);
            
            // Set shutdown mode to only close when explicitly requested
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            ShowError("UI đã gặp lỗi", e.Exception);
            LogException("UI đã gặp lỗi", e.Exception);
            // Marking it handled keeps the dispatcher running instead of ending the application.
            e.Handled = true;
        }

        private void TaskScheduler_UnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            ShowError("Tiến trình nền lỗi", e.Exception);
            LogException("Tiến trình nền lỗi", e.Exception);
            // Marks the exception observed so the runtime's escalation policy does not apply to
            // it.
            e.SetObserved();
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object, so a non-Exception payload is neither shown nor
            // logged.
            if (e.ExceptionObject is Exception ex)
            {
                ShowError("Đã xảy ra lỗi nghiêm trọng", ex);
                LogException("Đã xảy ra lỗi nghiêm trọng", ex);
            }
        }

        private void ShowError(string source, Exception ex)
        {
            // Task and domain events can arrive on other threads, so the box is shown through the
            // UI dispatcher.
            Current.Dispatcher.Invoke(() =>
            {
                MessageBox.Show($"{source}:\n{ex.Message}",
                                "Đã xảy ra lỗi",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
            });
        }

        private void LogException(string source, Exception ex)
        {
            // Any write failure is swallowed, so logging cannot throw a second exception from
            // inside a handler.
            try
            {
                string logFile = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\startup_error.log";
                // DateTime.Now gives local time in the current culture's format.
                string content = $"[{DateTime.Now}] [{source}] {ex.Message}\nStack Trace: {ex.StackTrace}\n\n";
                File.AppendAllText(logFile, content);
            }
            catch { }
        }
    }
}

/*
 * Installs global handlers for exceptions on the UI dispatcher, in unobserved tasks and in the app
 * domain. Each handler shows a message box with the source and message. It then appends the
 * message and stack trace to ErrorLog.txt under NORRELIX_DATA in the user's documents folder.
 */
using System;
using System.Windows;


namespace NORRELIX
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // The handlers are attached before base.OnStartup, so failures while it runs are
            // caught too.
            this.DispatcherUnhandledException += App_DispatcherUnhandledException;
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            base.OnStartup(e);
            this.ShutdownMode = ShutdownMode.OnMainWindowClose;
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            ShowError("UI", e.Exception);
            LogException("UI", e.Exception);
            // Marking the exception handled keeps the application running after the dialog closes.
            e.Handled = true;
        }

        private void TaskScheduler_UnobservedTaskException(object sender, System.Threading.Tasks.UnobservedTaskExceptionEventArgs e)
        {
            ShowError("Task", e.Exception);
            LogException("Task", e.Exception);
            e.SetObserved();
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // ExceptionObject is typed as object, so anything that is not an Exception is neither
            // shown nor logged.
            if (e.ExceptionObject is Exception ex)
            {
                ShowError("Domain", ex);
                LogException("Domain", ex);
            }
        }

        private void ShowError(string source, Exception ex)
        {
            // Invoke moves the dialog onto the UI thread, since task and domain events can arrive
            // on other threads. It blocks until the box is closed, so logging happens after that.
            Application.Current.Dispatcher.Invoke(() =>
            {
                MessageBox.Show(
                    $"Unhandled Exception in {source}:\n{ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            });
        }

        private void LogException(string source, Exception ex)
        {
            try
            {
                string logFilePath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) + @"\NORRELIX_DATA\ErrorLog.txt";
                string logEntry = $"[{DateTime.Now}] {source} Exception: {ex.Message}\nStackTrace: {ex.StackTrace}\n\n";
                // Any failure to write the log is swallowed, so logging never adds a second error.
                System.IO.File.AppendAllText(logFilePath, logEntry);
            }
            catch { }
        }
    }
}

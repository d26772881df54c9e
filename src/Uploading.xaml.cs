/*
 * Borderless progress popup for an upload: a dot keeps rotating while the work runs. The caller
 * then calls ShowEnd, which stops the spinner and shows the result message, an optional web link
 * and an OK button. The window can be dragged with the left mouse button, and the link opens
 * through the system shell.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;

namespace NORRELIX
{
    public partial class UploadingWindow : Window
    {
        public UploadingWindow()
        {
            InitializeComponent();
            // Avvia l'animazione
            var sb = (Storyboard)SpinnerCanvas.Resources[SR.gZ];
            // The storyboard is found by the SR.gZ resource key and repeats forever until ShowEnd
            // stops it.
            sb.Begin();
        }

        /// <summary>
        /// Mostra la fine dell'operazione: ferma la rotazione e mostra il pulsante di chiusura e il link Web.
        /// </summary>
        /// <param name="message">Messaggio di stato da mostrare.</param>
        /// <param name="webLink">URL opzionale per il link Web.</param>
        public void ShowEnd(string message, string webLink = null)
        {
            // Stop the spinner animation
            var storyboard = (Storyboard)SpinnerCanvas.Resources[SR.gZ];
            // Stop, unlike Pause, removes the animated value, so the dot goes back to its starting
            // angle.
            storyboard.Stop();

            MessageBx.Text = message;
            
            // A given webLink must be an absolute URI for the Uri constructor; null or whitespace
            // leaves the link hidden.
            if (!string.IsNullOrWhiteSpace(webLink))
            {
                WebLinkHyperlink.NavigateUri = new Uri(webLink);
                WebLinkTextBlock.Visibility = Visibility.Visible;
            }
            // The close button is shown in every case so the user can always dismiss the window.
            CloseButton.Visibility = Visibility.Visible;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // With WindowStyle None there is no title bar, so a left-button drag anywhere moves
            // the window; DragMove is only valid while the left button is down.
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }
        
        private void WebLinkHyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // A Hyperlink outside a navigation host opens nothing by itself, so the URI goes to
            // the shell; on .NET, UseShellExecute must be true for a URL to open in the default
            // browser.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }
}

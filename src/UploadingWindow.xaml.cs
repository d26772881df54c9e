/*
 * Shows a spinning progress indicator while work runs, then shows its outcome. The storyboard
 * starts in the constructor and runs until ShowEnd stops it. ShowEnd also sets the message and
 * reveals an optional link and the close button. The window can be dragged with the left mouse
 * button.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Navigation;

namespace NORRELIX
{
    /// <summary>
    /// Interaction logic for UploadingWindow.xaml
    /// </summary>
    public partial class UploadingWindow : Window
    {
        public UploadingWindow()
        {
            InitializeComponent();

            ((System.Windows.Media.Animation.Storyboard)SpinnerCanvas.Resources["SpinningStoryboard"]).Begin();
        }

        public void ShowEnd(string message, string webLink = null)
        {
            ((System.Windows.Media.Animation.Storyboard)SpinnerCanvas.Resources["SpinningStoryboard"]).Stop();

            MessageBx.Text = message;

            if (!string.IsNullOrWhiteSpace(webLink))
            {
                // new Uri throws UriFormatException when the text is not an absolute URI.
                WebLinkHyperlink.NavigateUri = new System.Uri(webLink);
                WebLinkTextBlock.Visibility = Visibility.Visible;
            }

            CloseButton.Visibility = Visibility.Visible;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        private void WebLinkHyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // UseShellExecute lets the operating system open the address in its default handler.
            // Handled keeps the Hyperlink from navigating on its own.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }
    }
}

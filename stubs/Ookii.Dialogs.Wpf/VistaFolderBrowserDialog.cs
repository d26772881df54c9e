// Stand-in for Ookii.Dialogs.Wpf (package not served): the folder dialog, handed on to WPF's own
// Microsoft.Win32.OpenFolderDialog.
using Microsoft.Win32;

namespace Ookii.Dialogs.Wpf
{
    public class VistaFolderBrowserDialog
    {
        public string SelectedPath { get; set; }

        public bool? ShowDialog()
        {
            var dialog = new OpenFolderDialog { InitialDirectory = SelectedPath };
            bool? result = dialog.ShowDialog();
            if (result == true) SelectedPath = dialog.FolderName;
            return result;
        }
    }
}

/*
 * Modal dialog whose layout depends on the lane number passed to SetName: a lane with an editable
 * sector count, a team entry with an Add button (-1), or a Restart/Next choice (-2). Callers set
 * MaxSector and call SetName before showing it. After it closes, they read Sectors and
 * SelectedOption.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using System.Media;
using System.Windows.Controls.Primitives;
using System.IO.Ports;
using Ookii.Dialogs.Wpf;
using Microsoft.Win32;
using System.Windows.Media.Effects;
using System.Security.Cryptography;
using System.Windows.Threading;
using System.Runtime.ConstrainedExecution;

namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per frmSector.xaml
    /// </summary>
    public partial class frmSector : Window
    {
        /// <summary>
        /// Upper limit checked by OKButton_Click; left at its default 0, only counts of 0 or less
        /// are accepted.
        /// </summary>
        public int MaxSector;
        public frmSector()
        {
            InitializeComponent();
            RestartMenu.Visibility = Visibility.Collapsed;
        }
        private void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex(it.rr.@do());
            // Handled is true when the typed text matches, so characters matching the pattern are
            // the ones refused.
            e.Handled = regex.IsMatch(e.Text);
        }
        public string Sectors
        {
            get 
            {
                return TbSectors.Text;
            }
            set
            {
                TbSectors.Text = value;
            }
        }
        public int SelectedOption()
        {
            // Returns 1 for Restart, 2 for Next and 0 when neither radio button is checked.
            if (Restart.IsChecked == true) return 1;
            else if (Next.IsChecked == true) return 2;
            else return 0;
        }
        public void SetName(string name, object sectorTeam, int lanenumber)
        {
            lblDriver.Content = name;

            if (lanenumber == -1)
            {
                lblLane.Content = DAT_Global.dict[it.rr.gP()].ToString();
                BtContinue.Content = DAT_Global.dict[it.rr.gp()].ToString();
                LblSector.Content = it.rr.gQ();
                RCT_LaneColor.Visibility = Visibility.Collapsed;
                TbTeam.Visibility = Visibility.Visible;
                TbTeam.Text = sectorTeam.ToString();
                TbSectors.Visibility = Visibility.Collapsed;
                BtnAdd.Visibility = Visibility.Visible;
                BtnAdd.Background = DAT_Global.General.ChangeColor(it.rr.gq(), DAT_Global.CurrentSetting.Gradient);
                BtnContinue.Background = DAT_Global.General.ChangeColor(it.rr.gR(), DAT_Global.CurrentSetting.Gradient);
            }
            else if (lanenumber == -2)
            {
                MainGrid.Visibility = Visibility.Collapsed;
                RestartMenu.Visibility = Visibility.Visible;
            }
            else
            {
                // The lane number is shown one-based, so index 0 appears as 1.
                lblLane.Content = $"{DAT_Global.dict[it.rr.gr()]}{lanenumber + 1}";
                if(lanenumber >= 0 && lanenumber < DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
                {
                    // The modulo wraps the palette; e.g. lane 5 with four colours uses
                    // Color_Lane[1]. Lanes outside the track's lane count get the fixed colour
                    // below.
                    RCT_LaneColor.Fill = DAT_Global.General.ChangeColor(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[lanenumber % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count], DAT_Global.CurrentSetting.Gradient);
                }
                else
                {
                    RCT_LaneColor.Fill = DAT_Global.General.ChangeColor(it.rr.Fw(), DAT_Global.CurrentSetting.Gradient);
                }
                // In lane mode sectorTeam must be a boxed int, or this cast throws.
                TbSectors.Text = ((int)sectorTeam).ToString();
            }
        }
        private void OKButton_Click(object sender, RoutedEventArgs e)
        {

            // e.g. with MaxSector 5, "3" closes the dialog with true, while "7" or text that is
            // not a short is rejected.
            if (short.TryParse(TbSectors.Text, out short sectors) && sectors <= MaxSector)
            {
                DialogResult = true;
            }
            else
            {
                // The text is reset and selected so the next keystroke replaces it.
                TbSectors.Text = it.rr.gS();
                TbSectors.SelectAll();
            }
        }
        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes the dialog, but the copy below still runs, so Sectors
            // returns the team text to the caller.
            DialogResult = false;
            TbSectors.Text = TbTeam.Text;
        }
    }
}

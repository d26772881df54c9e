/*
 * Modal dialog that collects a number for a lane, a team or a restart choice. Before the dialog is
 * shown, SetName switches its layout into one of three modes. A lane number of -1 shows a team
 * entry, -2 hides the main grid for the restart menu, and any other value shows the lane's sector
 * count. The caller reads the outcome through Sectors, SelectedOption and DialogResult.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;

namespace NORRELIX
{
    /// <summary>
    /// Interaction logic for frmSector.xaml
    /// </summary>
    public partial class frmSector : Window
    {
        /// <summary>
        /// Upper bound checked by OK. It stays 0 unless the caller sets it, and then only 0 is
        /// accepted.
        /// </summary>
        public int MaxSector;

        public frmSector()
        {
            this.InitializeComponent();
            this.RestartMenu.Visibility = Visibility.Hidden;
        }

        private void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        public string Sectors
        {
            get { return this.TbSectors.Text; }
            set { this.TbSectors.Text = value; }
        }

        /// <summary>
        /// 0 means neither radio button is checked.
        /// </summary>
        public int SelectedOption()
        {
            if (this.Restart.IsChecked == true) { return 1; } // restart heat
            if (this.Next.IsChecked == true) { return 2; }    // Move on 

            return 0;
        }

        public void SetName(string name, object sectorTeam, int lanenumber)
        {
            lblDriver.Content = name;
            // -1 integer for team
            if (lanenumber == -1)
            {
                this.lblLane.Content = DAT_Global.dict["Team"].ToString();
                this.BtContinue.Content = DAT_Global.dict["Continue"].ToString();
                this.LblSector.Content = "Puntos:";
                this.RCT_LaneColor.Visibility = Visibility.Hidden;
                this.TbTeam.Visibility = Visibility.Visible;
                this.TbTeam.Text = sectorTeam.ToString();
                this.TbSectors.Visibility = Visibility.Hidden;
                this.BtnAdd.Visibility = Visibility.Visible;
                this.BtnAdd.Background = DAT_Global.General.ChangeColor("LightBlue", DAT_Global.CurrentSetting.Gradient);
                this.BtnContinue.Background = DAT_Global.General.ChangeColor("LightGreen", DAT_Global.CurrentSetting.Gradient);
            }
            // -2 integer for restart riding menu
            else if (lanenumber == -2)
            {
                this.MainGrid.Visibility = Visibility.Hidden;
                this.RestartMenu.Visibility = Visibility.Visible;
                // The hidden TbSectors still holds the value that OK checks.
                this.TbSectors.Text = sectorTeam.ToString();
            }
            else
            {
                // lanenumber is 0-based, so lane 0 is shown as 1.
                this.lblLane.Content = DAT_Global.dict["Corsia"].ToString() + (lanenumber + 1).ToString();
                // A lane outside the track's lane count gets a gray swatch instead of indexing
                // Color_Lane.
                if (lanenumber >= 0 && lanenumber < DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
                {
                    this.RCT_LaneColor.Fill = DAT_Global.General.ChangeColor(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[lanenumber % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count], DAT_Global.CurrentSetting.Gradient);
                }
                else
                {
                    this.RCT_LaneColor.Fill = DAT_Global.General.ChangeColor("Gray", DAT_Global.CurrentSetting.Gradient);
                }
                // In lane mode, sectorTeam must be a boxed int, since the cast fails for any other
                // type.
                this.TbSectors.Text = ((int)sectorTeam).ToString();
            }
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Digits-only input can still be empty or too large for a short, and TryParse rejects
            // both. A rejected value is replaced by a prompt and selected, so the next keystroke
            // overwrites it.
            if (short.TryParse(this.TbSectors.Text, out short sectors) && sectors <= MaxSector)
            {
                this.DialogResult = true;
            }
            else
            {
                this.TbSectors.Text = "Inserire valore";
                this.TbSectors.SelectAll();
            }
        }

        private void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // When the window is shown with ShowDialog, a false DialogResult closes it. The team
            // text is then copied into TbSectors, so Sectors returns it to the caller.
            this.DialogResult = false;
            this.TbSectors.Text = this.TbTeam.Text;
        }
    }
}

/*
 * Shows one driver's row in a sector entry list. InitDrv binds the driver as the DataContext,
 * colours the lane, and writes a per-lane lap summary. The sector text box filters typed
 * characters, turns red on input and selects its whole text on focus. When the typed number
 * exceeds Sectors, it is reset to MRM._1 with a warning. Sectors stays 0 until InitDrv runs, so
 * before then any positive entry is reset.
 */
using NORRELIX.Interfaces;
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls.Primitives;

namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per UC_V2_Sect.xaml
    /// </summary>
    public partial class UC_V2_Sect : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Kept so the lap-summary lambdas can read the driver's per-lane counters.
        /// </summary>
        DAT_Driver_in_Race LocDrv;
        int Sectors;
        public UC_V2_Sect()
        {
            InitializeComponent();
        }


        /// <summary>
        /// A lane of -1 uses the lane-one colour, also on the grid background, hides the end lane
        /// and builds no summary. A lane below LaneNumber takes its colour from Color_Lane, wrapped
        /// by modulo, and any higher lane uses the lane-one colour.
        /// </summary>
        public void InitDrv(DAT_Driver_in_Race drv, int lane, int MaxSectors, bool RCtrue)
        {
            LocDrv = drv;
            this.DataContext = LocDrv;
            Sectors = MaxSectors;
            // Invoke waits until the UI thread has run this block at ApplicationIdle priority.
            Dispatcher.Invoke(new Action(delegate ()
            {
                if (lane == -1)
                {
                    InternalGrid.Background = DAT_Global.General.ChangeColor(DAT_Global.MRM.LaneOneColor, DAT_Global.CurrentSetting.Gradient);
                    RCT_LaneColor.Fill = DAT_Global.General.ChangeColor(DAT_Global.MRM.LaneOneColor, DAT_Global.CurrentSetting.Gradient);
                    TB_EndLane.Visibility = Visibility.Collapsed;
                }
                else
                {
                    if(lane < DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
                    { 
                        RCT_LaneColor.Fill = DAT_Global.General.ChangeColor(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[lane % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count], DAT_Global.CurrentSetting.Gradient);                        
                        // Shown one-based: lane 0 displays as 1.
                        TB_EndLane.Text = (lane + 1).ToString();
                        // One line per lane. The net laps (MancheLaps minus ManchesSubLaps) come
                        // first, then the non-zero subtracted and added counts. MancheLaps 12, sub
                        // 2 and add 1 give "10 (2 -) (1 +)".
                        TB_LaneLaps.Text = string.Join(DAT_Global.MRM.NewLine, Enumerable.Range(0, DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
                                                    .Select(b => {                                            
                                                        string _totalLaps = (LocDrv.MancheLaps[b] - LocDrv.ManchesSubLaps[b]).ToString();
                                                        string _subLaps = (LocDrv.ManchesSubLaps[b] != 0) ? $" ({LocDrv.ManchesSubLaps[b]} -)" : DAT_Global.MRM.EmptyString;
                                                        string _addLaps = (LocDrv.ManchesAddLaps[b] != 0) ? $" ({LocDrv.ManchesAddLaps[b]} +)" : DAT_Global.MRM.EmptyString;
                                                       
                                                        return _totalLaps + _subLaps  + _addLaps ;
                                                    })
                                        );
                    }
                    else
                    {
                        RCT_LaneColor.Fill = DAT_Global.General.ChangeColor(DAT_Global.MRM.LaneOneColor, DAT_Global.CurrentSetting.Gradient);
                        TB_EndLane.Text = (lane + 1).ToString();
                        TB_LaneLaps.Text = string.Join(DAT_Global.MRM.NewLine, Enumerable.Range(0, DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
                                                            .Select(b => {
                                                                string totalLaps = (LocDrv.MancheLaps[b] - LocDrv.ManchesSubLaps[b]).ToString();
                                                                string _subLaps = (LocDrv.ManchesSubLaps[b] != 0) ? $" ({LocDrv.ManchesSubLaps[b]} -)" : DAT_Global.MRM.EmptyString;
                                                                string _addLaps = (LocDrv.ManchesAddLaps[b] != 0) ? $" ({LocDrv.ManchesAddLaps[b]} +)" : DAT_Global.MRM.EmptyString;
                                                                                                                                
                                                                return totalLaps + _subLaps  + _addLaps ;
                                                            })
                                               );
                    }
                }
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        #region Data_Validation
        private void PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Setting Handled rejects any typed text that matches digit_filter.
            Regex regex = new Regex(DAT_Global.MRM.digit_filter);
            e.Handled = regex.IsMatch(e.Text);

            // Any text typed into the sector box turns it red, even text that was just rejected.
            if (((System.Windows.Controls.TextBox)sender).Name == DAT_Global.MRM.TB_sector)
                TB_sector.Foreground = new SolidColorBrush(Color.FromRgb(255,0,0));
        }



        /// <summary>
        /// Selecting everything on mouse-up and on keyboard focus lets a new entry replace the old
        /// value.
        /// </summary>
        private void SelectAllOnFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).SelectAll();
        }



        private void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {   
                textBox.SelectAll();                    
            }
        }
        #endregion

        private void VerifyEntry(object sender, TextChangedEventArgs e)
        {
            // With Sectors = 4, typing 7 resets the box and shows "Massimo 4". Non-numeric text
            // and values up to Sectors are left unchanged.
            if (((System.Windows.Controls.TextBox)sender).Name == DAT_Global.MRM.TB_sector && Int32.TryParse(TB_sector.Text, out int _currSector) && _currSector >= 1 && _currSector > Sectors)
            {
                // Setting Text raises TextChanged again, and the reset value goes through the same
                // check.
                TB_sector.Text = DAT_Global.MRM._1;
                MessageBox.Show($"Massimo {Sectors}","Verifica", MessageBoxButton.OK,MessageBoxImage.Warning); 
            }
        }




    }
}

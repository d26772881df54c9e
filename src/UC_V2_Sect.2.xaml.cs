/*
 * Shows one driver's race row. InitDrv must run first: it binds the driver, stores the sector
 * limit used later by VerifyEntry, and fills the lane colour, end lane and per-lane lap text on
 * the UI thread. Afterwards the sector box drops non-digit keystrokes and rejects values above
 * that limit. The focus handlers select all of the box's text, so typing replaces the old value.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NORRELIX
{
	/// <summary>
	/// Logica di interazione per UC_V2_Sect.xaml
	/// </summary>
	public partial class UC_V2_Sect : UserControl
	{
		private DAT_Driver_in_Race LocDrv;
		/// <summary>
		/// Upper bound for the sector entry; it is set by InitDrv and read by VerifyEntry.
		/// </summary>
		private int Sectors;
		public UC_V2_Sect()
		{
			InitializeComponent();
		}
		public void InitDrv(DAT_Driver_in_Race drv, int lane, int MaxSectors, bool RCtrue)
		{
			this.LocDrv = drv;
			// The limit comes first: binding the driver fills TB_sector, which VerifyEntry checks.
			this.Sectors = MaxSectors;
			this.DataContext = LocDrv;
			// Invoke is synchronous but queued at ApplicationIdle, so it waits until
			// higher-priority dispatcher work has run.
			this.Dispatcher.Invoke(() =>
				{
					// -1 means the driver has no end lane, so the row is drawn white and the end
					// lane number is hidden.
					if (lane == -1)
					{
						this.InternalGrid.Background = DAT_Global.General.ChangeColor("White", DAT_Global.CurrentSetting.Gradient);
						this.RCT_LaneColor.Fill = DAT_Global.General.ChangeColor("White", DAT_Global.CurrentSetting.Gradient);
						TB_EndLane.Visibility = Visibility.Collapsed;
					}
					else if (lane < DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
					{

						// The modulo wraps the colour list, so with 3 colours lane 4 takes colour
						// 1.
						this.RCT_LaneColor.Fill = DAT_Global.General.ChangeColor(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[lane % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count], DAT_Global.CurrentSetting.Gradient);
						TB_EndLane.Text = (lane + 1).ToString();

						// One line per lane shows the laps minus the subtracted laps, then any
						// non-zero subtracted and added counts; 12 laps with 2 subtracted and 1
						// added gives "10 (→2) (+1)".
						TB_LaneLaps.Text = string.Join("\r\n", Enumerable.Range(0, DAT_Global.CurrentSetting.RaceTrack.LaneNumber).Select(n =>
							(LocDrv.MancheLaps[n] - LocDrv.ManchesSubLaps[n]).ToString() +
							(LocDrv.ManchesSubLaps[n] == 0 ? "" : $" (→{LocDrv.ManchesSubLaps[n]})") +
							(LocDrv.ManchesAddLaps[n] == 0 ? "" : $" (+{LocDrv.ManchesAddLaps[n]})")));
					}
					else
					{
						// Lanes beyond the track's lane count get white, but the laps for every
						// lane are still listed.
						this.RCT_LaneColor.Fill = DAT_Global.General.ChangeColor("White", DAT_Global.CurrentSetting.Gradient);
						TB_EndLane.Text = (lane + 1).ToString();

						TB_LaneLaps.Text = string.Join("\r\n", Enumerable.Range(0, DAT_Global.CurrentSetting.RaceTrack.LaneNumber).Select(n =>
							(LocDrv.MancheLaps[n] - LocDrv.ManchesSubLaps[n]).ToString() +
							(LocDrv.ManchesSubLaps[n] == 0 ? "" : $" (→{LocDrv.ManchesSubLaps[n]})") +
							(LocDrv.ManchesAddLaps[n] == 0 ? "" : $" (+{LocDrv.ManchesAddLaps[n]})")));
					}
				}, System.Windows.Threading.DispatcherPriority.ApplicationIdle
			);
		}

		private void PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			Regex regex = new Regex("[^0-9]+"); ;
			e.Handled = regex.IsMatch(e.Text);
			if (((TextBox)sender).Name == "TB_sector")
			{
				// This runs for every keystroke in TB_sector, whether or not the text is accepted.
				this.TB_sector.Foreground = new SolidColorBrush(Color.FromRgb(255, 0, 0));
			}
		}

		void SelectAllOnFocus(object sender, RoutedEventArgs e)
		{
			(sender as TextBox).SelectAll();
		}

		void TextBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
		{
			if (sender is TextBox textBox)
			{
				textBox.SelectAll();
			}
		}

		void VerifyEntry(object sender, TextChangedEventArgs e)
		{
			if (((TextBox)sender).Name == "TB_sector")
			{
				if (int.TryParse(TB_sector.Text, out int value))
				{
					// Resetting to "0" raises TextChanged again, but 0 fails value > 0, so the
					// warning does not repeat.
					if (value > 0 && value > Sectors)
					{
						this.TB_sector.Text = "0";
						MessageBox.Show($"This Driver has a max Sector of {Sectors}", "NORRELIX", MessageBoxButton.OK, MessageBoxImage.Warning);
					}
				}
				
			}
		}
	}
}

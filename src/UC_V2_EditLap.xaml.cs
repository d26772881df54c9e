/*
 * Shows one driver's laps on one lane as editable rows and writes every edit straight back into
 * the shared LocalList driver records. Init builds the rows from newLapTimes and colours them, and
 * each button handler ends by calling Init again and raising ChangeDone, so both the list and the
 * host see the new state. The current lane is kept only as the text of LaneNum, which the handlers
 * parse back, so Init must run before any of them. Splitting, merging and saving keep newLapTimes,
 * MancheLaps, Total_Laps and the cumulative progrTime list in step, while the two top text boxes
 * rewrite this lane's LapCorrections.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using NORRELIX;
using static NORRELIX.DAT_Global;

namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per UC_V2_EditLap.xaml
    /// </summary>
    public partial class UC_V2_EditLap : UserControl
    {
        /// <summary>
        /// Raised only after a split, merge or saved lap time has been applied and the rows
        /// rebuilt.
        /// </summary>
        public event EventHandler ChangeDone;
        protected virtual void OnChangeDone(EventArgs e)
        {
            ChangeDone?.Invoke(this, e);
        }
        /// <summary>
        /// Stays -1 until Init assigns it; every handler finds the driver record by this ID.
        /// </summary>
        public int DriverID = -1;
        /// <summary>
        /// Reused as the ListBox source; a plain List raises no change notifications, so Init calls
        /// Items.Refresh after refilling it.
        /// </summary>
        private readonly List<LiTem> LapsToShow;
        /// <summary>
        /// Must be assigned by the host before Init; the control changes these records in place.
        /// </summary>
        public List<DAT_Driver_in_Race> LocalList;

        public UC_V2_EditLap()
        {
            InitializeComponent();
            LapsToShow = new List<LiTem>();
        }

        /// <summary>
        /// LocalList must contain the driver and the lane must be a valid index into its per-lane
        /// lists, otherwise the indexing below throws.
        /// </summary>
        public void Init(int ID, int Lane)
        {
            LapsToShow.Clear();
            DriverID = ID;

            // The modulo wraps the lane onto the colour list, e.g. with 4 colours lane index 5
            // uses colour 1.
            BTN_Clear.Background = DAT_Global.General.ChangeColor(CurrentSetting.RaceTrack.Color_Lane[Lane % CurrentSetting.RaceTrack.Color_Lane.Count], CurrentSetting.Gradient);
            // Shown one-based; the handlers parse this label and subtract one to recover the lane
            // index.
            LaneNum.Content = (Lane + 1).ToString();
            int indexDriver = LocalList.FindIndex(x => x.ID_Driver == DriverID);

            // When the text differs these assignments fire Sub_Laps_Update and Add_Laps_Update,
            // which rebuild this lane's corrections from the shown counts; LaneNum is set first so
            // those handlers find a lane.
            TB_Removed.Text = LocalList[indexDriver].ManchesSubLaps[Lane].ToString();
            TB_Added.Text = LocalList[indexDriver].ManchesAddLaps[Lane].ToString();
            for (int i = 0; i < LocalList[indexDriver].newLapTimes[Lane].Count; i++)
            {
                // Column1 is the row index as text, which the row buttons parse back to locate the
                // lap.
                LiTem lapitem = new LiTem
                {
                    Column1 = i.ToString(),
                    Column2 = DAT_Global.Log.PrintDatetime(LocalList[indexDriver].newLapTimes[Lane][i]),
                    RowBrush = Brushes.Black,
                    CanClick = true
                };
                // Row 0 cannot be saved, split or merged and gets its own brush, so handlers
                // always see an index of at least 1.
                if (i == 0)
                {
                    lapitem.CanClick = false;
                    lapitem.RowBrush = DAT_Global.GetBrushSafe(it.rr.GV(), Brushes.White);
                }
                else
                {
                    // Checks run in order, so a lap equal to the best lap keeps that colour even
                    // if short or long; e.g. with Debounce 0.5 laps under 500 ms, and with a 10 s
                    // average laps over 18000 ms, get the other brushes, and the rest stay black.
                    if (LocalList[indexDriver].newLapTimes[Lane][i].TimeOfDay.TotalMilliseconds == LocalList[indexDriver].Best_Laps[Lane].TimeOfDay.TotalMilliseconds)
                    {
                        lapitem.RowBrush = DAT_Global.GetBrushSafe(it.rr.Gv(), Brushes.White);
                    }
                    else if (LocalList[indexDriver].newLapTimes[Lane][i].TimeOfDay.TotalMilliseconds < CurrentSetting.Debounce * 1000)
                    {
                        lapitem.RowBrush = DAT_Global.GetBrushSafe(it.rr.GW(), Brushes.White);
                    }
                    else if (LocalList[indexDriver].newLapTimes[Lane][i].TimeOfDay.TotalMilliseconds > LocalList[indexDriver].AvgManche[Lane].TimeOfDay.TotalMilliseconds * 1.8)
                    {
                        lapitem.RowBrush = DAT_Global.GetBrushSafe(it.rr.Gw(), Brushes.White);
                    }
                }
                LapsToShow.Add(lapitem);
            }
            LBX_Data.ItemsSource = LapsToShow;
            LBX_Data.Items.Refresh();
        }

        /// <summary>
        /// Splits or merges the clicked row's lap, then shifts the lap index into progrTime's
        /// numbering across all lanes and edits the cumulative times to match.
        /// </summary>
        private void BTN_AddSubLap_Click(object sender, RoutedEventArgs e)
        {
            int indexDriver = LocalList.FindIndex(x => x.ID_Driver == DriverID);
            // Lane index comes back from the one-based label text.
            int Lane = Convert.ToInt16(LaneNum.Content.ToString()) - 1;

            // Access Button name through the event handler sender argument.
            string ButtonName = ((Button)sender).Name;

            // Cast the sender object to Button.
            FrameworkElement btn = sender as FrameworkElement;
            if (btn != null)
            {
                // Access DataContext.
                if (btn.DataContext is LiTem context)
                {
                    // The row's index within this lane's newLapTimes.
                    int x = Convert.ToInt16(context.Column1.ToString());

                    try
                    {
                        TimeSpan slice = TimeSpan.FromMilliseconds(0);
                        if (ButtonName == it.rr.GX())
                        {// psb - add sublap
                            // update total number of sublaps for the manche in the data retrieved from the file
                            LocalList[indexDriver].MancheLaps[Lane] += 1;

                            // Splitting halves the lap, e.g. a 20 s lap becomes 10 s at x and a
                            // new 10 s lap at x + 1.
                            slice = TimeSpan.FromMilliseconds(LocalList[indexDriver].newLapTimes[Lane][x].TimeOfDay.TotalMilliseconds / 2);
                            LocalList[indexDriver].newLapTimes[Lane][x] = LocalList[indexDriver].newLapTimes[Lane][x] - slice;
                            LocalList[indexDriver].newLapTimes[Lane].Insert(x + 1, DateTime.Today.Add(slice));

                            //alter is ok -1 if there are manual corrections
                            if (LocalList[indexDriver].ManchesAddLaps[Lane] > 0)
                            {
                                // The -1 correction is stamped with the driver's last cumulative
                                // time, or the current time when progrTime is empty.
                                DateTime lastTimestamp = LocalList[indexDriver].progrTime.LastOrDefault();
                                if (lastTimestamp == default(DateTime)) // Check if no timestamps exist
                                {
                                    lastTimestamp = DateTime.Now; // Fallback to current time
                                }
                                LocalList[indexDriver].LapCorrections[Lane].Add(new LapCorrection(lastTimestamp, -1));
                            }
                        }
                        else if (ButtonName == it.rr.Gx())
                        {// mns - remove sublap
                            // The removed lap's time is kept so it can be added to a neighbour,
                            // leaving the lane's total time unchanged.
                            slice = TimeSpan.FromMilliseconds(LocalList[indexDriver].newLapTimes[Lane][x].TimeOfDay.TotalMilliseconds);
                            LocalList[indexDriver].newLapTimes[Lane].RemoveAt(x);
                            // Removing the last row merges into the previous one, e.g. laps
                            // [start, 10 s, 12 s] with x = 2 give [start, 22 s].
                            if (x >= LocalList[indexDriver].newLapTimes[Lane].Count)
                            {
                                x--;
                            }
                            LocalList[indexDriver].newLapTimes[Lane][x] += slice;

                            LocalList[indexDriver].MancheLaps[Lane] -= 1;
                            // The removed-laps count is only decremented while positive, so it
                            // never goes below zero.
                            if (LocalList[indexDriver].ManchesSubLaps[Lane] > 0)
                            {
                                LocalList[indexDriver].ManchesSubLaps[Lane]--;
                            }
                        }
                        // update total number of laps in manche in "Driver_in_Race" object
                        LocalList[indexDriver].Total_Laps = LocalList[indexDriver].MancheLaps.Sum();

                        // update running total time
                        // limit the count of total laps for scroll through drivers
                        for (int lane = 0; lane < CurrentSetting.RaceTrack.LaneNumber; lane++)
                        {
                            // Lanes are run in order from Starting_Lane, so laps of lanes run
                            // earlier are added; e.g. 4 lanes, Starting_Lane 2, Lane 0 adds
                            // MancheLaps[2] and MancheLaps[3], then stops.
                            int i = (LocalList[indexDriver].Starting_Lane + lane) % CurrentSetting.RaceTrack.LaneNumber;
                            if (i == Lane)
                            {
                                break;
                            }
                            x += LocalList[indexDriver].MancheLaps[i];
                        }
                        if (ButtonName == it.rr.GX())
                        {// psb - add sublap
                            // Inserting the end of the first half before the old entry keeps the
                            // series cumulative, e.g. previous 30 s and lap end 50 s with a 10 s
                            // slice gives 30, 40, 50.
                            if (x > 0)
                            {
                                LocalList[indexDriver].progrTime.Insert(x, LocalList[indexDriver].progrTime[x - 1] + slice);
                            }
                            else
                            {
                                LocalList[indexDriver].progrTime.Insert(x, LocalList[indexDriver].progrTime[x] + slice);
                            }
                        }
                        else if (ButtonName == it.rr.GY())
                        {// mns - remove sublap
                            // Dropping the merged lap's cumulative entry; the next entry already
                            // includes its time.
                            LocalList[indexDriver].progrTime.RemoveAt(x);
                        }
                        // Rebuilding the rows renumbers them and re-applies the highlighting after
                        // the change.
                        Init(DriverID, Lane);
                        OnChangeDone(e);
                    }
                    catch
                    {
                        // Any exception in the steps above lands here; changes applied before the
                        // failure stay in LocalList.
                        MessageBox.Show(it.rr.Gy(), it.rr.u(), MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }
        private void PreviewTime(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled to true cancels the typed text, so characters matching this pattern
            // never reach the box.
            Regex regex = new Regex(it.rr.dR()); //regex that matches disallowed text
            e.Handled = regex.IsMatch(e.Text);
        }
        private void FinalChange(object sender, TextChangedEventArgs e)
        {
            // Colours the edited row's time box red after any text change; the colour comes back
            // only when Init rebuilds the rows.
            if (sender is TextBox textBox && textBox.Parent is Grid parentGrid)
            {
                // Find the sibling TextBox with ID = "TB_Bottom"
                var toggledTextBox = parentGrid.Children.OfType<TextBox>().FirstOrDefault(b => b.Name == it.rr.IB());

                // Change the foreground color of the sibling TextBox
                if (toggledTextBox != null)
                {
                    toggledTextBox.Foreground = Brushes.Red;
                }
            }
        }
        /// <summary>
        /// Replaces one lap time from the row's text, then recomputes that lap's cumulative entry
        /// in progrTime.
        /// </summary>
        private void BTN_Save_Click(object sender, RoutedEventArgs e)
        {
            int indexDriver = LocalList.FindIndex(x => x.ID_Driver == DriverID);
            int Lane = Convert.ToInt16(LaneNum.Content.ToString()) - 1;

            // Cast the sender object to Button.
            FrameworkElement btn = sender as FrameworkElement;
            if (btn != null)
            {
                // Access DataContext.
                if (btn.DataContext is LiTem context)
                {
                    // Row index within this lane, at least 1 because row 0 is disabled.
                    int x = Convert.ToInt16(context.Column1.ToString());

                    string text = it.rr.GZ();
                    Regex regex = new Regex(text);
                    string regStr = context.Column2;
                    // Text failing the pattern shows a warning; text passing it but matching
                    // neither exact format is ignored with no message.
                    if (regex.IsMatch(regStr))
                    {
                        // Two exact formats are tried in turn with the invariant culture, so
                        // parsing does not depend on regional settings.
                        if (TimeSpan.TryParseExact(context.Column2, it.rr.Gz(), System.Globalization.CultureInfo.InvariantCulture, out TimeSpan TS)
                            || TimeSpan.TryParseExact(context.Column2, it.rr.BW(), System.Globalization.CultureInfo.InvariantCulture, out TS))
                        {

                            // update actual time progression

                            LocalList[indexDriver].newLapTimes[Lane][x] = DateTime.Today.Add(TS);

                            // update total number of laps in manche in "Driver_in_Race" object
                            // count laps
                            int count = x;
                            // sum up all the laps from successive runners
                            for (int lane = 0; lane < CurrentSetting.RaceTrack.LaneNumber; lane++)
                            {
                                // x | 1 -> LaneNumber; from  LaneNumber -> 1 
                                int i = (LocalList[indexDriver].Starting_Lane + lane) % CurrentSetting.RaceTrack.LaneNumber;
                                if (i == Lane)
                                {
                                    break;
                                }
                                count += LocalList[indexDriver].MancheLaps[i];
                            }
                            // This cumulative entry is recomputed from the one before it, e.g.
                            // previous 30 s plus a saved 12 s lap gives 42 s, and later entries
                            // shift by the same difference.
                            DateTime oldTotal = LocalList[indexDriver].progrTime[count];
                            LocalList[indexDriver].progrTime[count] = LocalList[indexDriver].progrTime[count - 1] + LocalList[indexDriver].newLapTimes[Lane][x].TimeOfDay;
                            TimeSpan shift = LocalList[indexDriver].progrTime[count] - oldTotal;
                            for (int k = count + 1; k < LocalList[indexDriver].progrTime.Count; k++)
                                LocalList[indexDriver].progrTime[k] += shift;

                            Init(DriverID, Lane);
                            OnChangeDone(e);
                        }
                    }
                    else
                    {
                        MessageBox.Show(DAT_Global.dict[it.rr.Gb()].ToString(), it.rr.u(), MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
        }

        /// <summary>
        /// Turns the removed-laps box into this lane's negative corrections: all existing negative
        /// entries are dropped and at most one new one is added.
        /// </summary>
        private void Sub_Laps_Update(object sender, TextChangedEventArgs e)
        {
            // Skips the call while the lane label is empty or equals the it.rr.k() string, before
            // Init has set it.
            if (LaneNum.Content == null || LaneNum.Content.ToString() == it.rr.k())
            {
                return;
            }

            int laps = 0;

            // Lane is needed to know the right data (array starts at 0 instead of 1..)
            int Lane = Convert.ToInt16(LaneNum.Content) - 1;
            if (LocalList == null)
            {
                return;
            }

            int indexDriver = LocalList.FindIndex(x => x.ID_Driver == DriverID);
            if (indexDriver < 0)
            {
                return;
            }

            // A missing corrections list, or one shorter than the lane index, is padded with empty
            // lists so indexing by Lane is valid.
            if (LocalList[indexDriver].LapCorrections == null)
            {
                LocalList[indexDriver].LapCorrections = new List<List<LapCorrection>>();
            }

            while (LocalList[indexDriver].LapCorrections.Count <= Lane)
            {
                LocalList[indexDriver].LapCorrections.Add(new List<LapCorrection>());
            }

            // E.g. text 3 leaves a single correction of -3, and text 0 only clears the negative
            // ones.
            if (Int32.TryParse(TB_Removed.Text, out laps))
            {
                // Modify LapCorrections for this lane
                LocalList[indexDriver].LapCorrections[Lane].RemoveAll(c => c.LapsDelta < 0);
                if (laps > 0)
                {
                    LocalList[indexDriver].LapCorrections[Lane].Add(new LapCorrection(DateTime.Now, -laps));
                }
            }
            else
            {
                // Revert to last valid state
                TB_Removed.Text = LocalList[indexDriver].ManchesSubLaps[Lane].ToString();
            }
        }

        /// <summary>
        /// Mirrors Sub_Laps_Update for positive corrections, driven by the added-laps box.
        /// </summary>
        private void Add_Laps_Update(object sender, TextChangedEventArgs e)
        {
            if (LaneNum.Content == null || LaneNum.Content.ToString() == it.rr.k())
            {
                return;
            }

            int laps = 0;

            int Lane = Convert.ToInt16(LaneNum.Content) - 1;
            if (LocalList == null)
                return;

            int indexDriver = LocalList.FindIndex(x => x.ID_Driver == DriverID);
            if (indexDriver < 0)
                return;

            // Ensure LapCorrections is initialized
            if (LocalList[indexDriver].LapCorrections == null)
            {
                LocalList[indexDriver].LapCorrections = new List<List<LapCorrection>>();
            }

            // Ensure the Lane exists in LapCorrections
            while (LocalList[indexDriver].LapCorrections.Count <= Lane)
            {
                LocalList[indexDriver].LapCorrections.Add(new List<LapCorrection>());
            }

            // Validate user input
            if (Int32.TryParse(TB_Added.Text, out laps))
            {
                // Remove old corrections for this lane
                LocalList[indexDriver].LapCorrections[Lane].RemoveAll(c => c.LapsDelta > 0);

                // Add new correction if laps > 0
                if (laps > 0)
                {
                    // Only one positive correction per lane remains, stamped with the time of the
                    // edit.
                    LocalList[indexDriver].LapCorrections[Lane].Add(new LapCorrection(DateTime.Now, laps));
                }
            }
            else
            {
                // Revert to last valid state for display
                TB_Added.Text = LocalList[indexDriver].ManchesAddLaps[Lane].ToString();
            }
        }

        /// <summary>
        /// One ListBox row: index text, editable time text, brush for both, and whether the row's
        /// controls are enabled.
        /// </summary>
        public class LiTem
        {
            public string Column1 { get; set; }
            public string Column2 { get; set; }
            public Brush RowBrush { get; set; }
            public bool CanClick { get; set; }
        }
    }
}

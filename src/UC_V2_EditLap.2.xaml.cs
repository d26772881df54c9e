/*
 * Lets the user inspect and correct one driver's lap times on one lane, working in place on the
 * DAT_Driver_in_Race entries held in LocalList. Init must run first: it records DriverID, writes
 * the lane number into the LaneNum label (which the handlers read back to know the lane) and
 * rebuilds the colored row list. Splitting, merging or retyping a lap changes the lane's
 * newLapTimes, its lap count and the cross-lane running-time list progrTime, then calls Init again
 * and raises ChangeDone. The added and removed laps text boxes instead keep the lane's
 * LapCorrections in step with their values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;
using System.Windows.Media.Animation;

namespace NORRELIX
{
    public partial class UC_V2_EditLap : UserControl
    {

        /// <summary>
        /// Raised after each successful split, merge or save; the correction text boxes do not
        /// raise it.
        /// </summary>
        public event EventHandler ChangeDone;
        /// <summary>
        /// Stays -1 until Init sets the driver whose entry in LocalList is edited.
        /// </summary>
        public int DriverID=-1;
        /// <summary>
        /// The same list instance is cleared and refilled by each Init.
        /// </summary>
        private readonly List<LiTem> LapsToShow;
        /// <summary>
        /// Must be assigned by the owner before Init; every edit here changes its entries in place.
        /// </summary>
        public List<DAT_Driver_in_Race> LocalList;

        protected virtual void OnChangeDone(EventArgs e)
        {
            if (ChangeDone != null)
                ChangeDone(this, e);
        }

        public UC_V2_EditLap()
        {
            InitializeComponent();
            LapsToShow = new List<LiTem>();
        }

        public void Init(int ID, int Lane)
        {
            this.LapsToShow.Clear();
            DriverID = ID;
            // The lane index wraps over the configured colors, so with four colors lane 5 takes
            // color 1.
            BTN_Clear.Background = (Brush)DAT_Global.General.ChangeColor(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[Lane%DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count],DAT_Global.CurrentSetting.Gradient);
            // The label shows the lane one-based; every handler reads it back and subtracts one to
            // recover the lane.
            LaneNum.Content = (Lane + 1).ToString();

            // LocalList must contain DriverID here; a missing driver gives -1 and the indexing
            // below throws.
            int idx = LocalList.FindIndex(x => x.ID_Driver == DriverID);
            TB_Removed.Text = LocalList[idx].ManchesSubLaps[Lane].ToString();
            TB_Added.Text = LocalList[idx].ManchesAddLaps[Lane].ToString();
            for (int i = 0; i < LocalList[idx].newLapTimes[Lane].Count; i++)
            {
                // Lap times are DateTime values whose TimeOfDay is the lap duration; Column1 keeps
                // the row index, which the handlers parse back to find the lap.
                LiTem A = new LiTem() { Column1 = i.ToString(), Column2 = DAT_Global.Log.PrintDatetime(LocalList[idx].newLapTimes[Lane][i]), RowBrush = Brushes.Black, CanClick = true };
                // Row 0 is never clickable and is painted Hot. Later rows take the first matching
                // color: best lap, then shorter than Debounce seconds, then slower than 1.8 times
                // the lane average; e.g. with a 5000 ms average a 9500 ms lap is painted Slow and
                // an 8500 ms lap stays black.
                if (i == 0)
                {
                    A.CanClick = false;
                    A.RowBrush = DAT_Global.GetBrushSafe(DAT_Global.CurrentSetting.Paint.Hot, Brushes.White);
                }
                else if (LocalList[idx].newLapTimes[Lane][i].TimeOfDay.TotalMilliseconds == LocalList[idx].Best_Laps[Lane].TimeOfDay.TotalMilliseconds)
                    A.RowBrush = DAT_Global.GetBrushSafe(DAT_Global.CurrentSetting.Paint.Best, Brushes.White);
                else if (LocalList[idx].newLapTimes[Lane][i].TimeOfDay.TotalMilliseconds < DAT_Global.CurrentSetting.Debounce*1000)
                    A.RowBrush = DAT_Global.GetBrushSafe(DAT_Global.CurrentSetting.Paint.Fire, Brushes.White);
                else if (LocalList[idx].newLapTimes[Lane][i].TimeOfDay.TotalMilliseconds > LocalList[idx].AvgManche[Lane].TimeOfDay.TotalMilliseconds*1.8)
                    A.RowBrush = DAT_Global.GetBrushSafe(DAT_Global.CurrentSetting.Paint.Slow,Brushes.White);

                this.LapsToShow.Add(A);
            }
            LBX_Data.ItemsSource = LapsToShow;
            // Refresh is needed because ItemsSource may already point at this same list instance.
            LBX_Data.Items.Refresh();

        }

        private void BTN_AddSubLap_Click(object sender, RoutedEventArgs e)
        {
            int idx = LocalList.FindIndex(x => x.ID_Driver == DriverID);
            int Lane = Convert.ToInt16(LaneNum.Content.ToString()) - 1;
            string name = ((Button)sender).Name;

            var element = sender as FrameworkElement;
            if (element != null)
            {
                var data = element.DataContext as LiTem;
                if (data != null)
                {

                    // Column1 is the lap index within this lane.
                    int ManchaLap = Convert.ToInt16(data.Column1.ToString());
                    try
                    {
                        TimeSpan splitTime = TimeSpan.FromMilliseconds(0);
                        if (name == "BTN_Add1Lap")
                        {
                            LocalList[idx].MancheLaps[Lane] += 1;
                            // Splitting halves the lap: an 8000 ms lap becomes 4000 ms and a new
                            // 4000 ms lap is inserted right after it.
                            splitTime = TimeSpan.FromMilliseconds(LocalList[idx].newLapTimes[Lane][ManchaLap].TimeOfDay.TotalMilliseconds / 2);
                            LocalList[idx].newLapTimes[Lane][ManchaLap] -= splitTime;
                            LocalList[idx].newLapTimes[Lane].Insert(ManchaLap + 1, DateTime.Today.Add(splitTime));

                            // When laps have been added by hand, the split is also logged as a -1
                            // correction, stamped with the last running time, or with the current
                            // time if progrTime is empty.
                            if (LocalList[idx].ManchesAddLaps[Lane] > 0)
                            {
                                DateTime currentModelTime = LocalList[idx].progrTime.LastOrDefault();
                                if (currentModelTime == default(DateTime))
                                    currentModelTime = DateTime.Now;
                                LocalList[idx].LapCorrections[Lane].Add(new LapCorrection(currentModelTime, -1));
                            }

                        }
                        else if (name == "BTN_Del1Lap")
                        {
                            // Merging removes the lap and adds its time to the lap that now sits
                            // at the same index, or to the previous one if it was the last; e.g.
                            // laps of 3000 and 4000 ms at indexes 1 and 2 become one 7000 ms lap
                            // at index 1.
                            splitTime = TimeSpan.FromMilliseconds(LocalList[idx].newLapTimes[Lane][ManchaLap].TimeOfDay.TotalMilliseconds);
                            LocalList[idx].newLapTimes[Lane].RemoveAt(ManchaLap);
                            if (ManchaLap >= LocalList[idx].newLapTimes[Lane].Count)
                                ManchaLap--;
                            LocalList[idx].newLapTimes[Lane][ManchaLap] += splitTime;

                            LocalList[idx].MancheLaps[Lane] -= 1;
                            if (LocalList[idx].ManchesSubLaps[Lane] > 0)
                                LocalList[idx].ManchesSubLaps[Lane]--;

                        }
                        LocalList[idx].Total_Laps = LocalList[idx].MancheLaps.Sum();
                        // Converts the lane lap index to a position in progrTime by adding the
                        // laps of the lanes driven before this one, starting at Starting_Lane and
                        // wrapping; with four lanes, Starting_Lane 2 and Lane 0, the laps of lanes
                        // 2 and 3 are added.
                        for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
                        {
                            int N_lane = (LocalList[idx].Starting_Lane + i) % DAT_Global.CurrentSetting.RaceTrack.LaneNumber;
                            if (N_lane == Lane)
                                break;
                            ManchaLap += LocalList[idx].MancheLaps[N_lane];
                        }
       
                        if (name == "BTN_Add1Lap")
                        {
                         
                            // The new entry marks the end of the first half, the earlier running
                            // time plus splitTime, while the old entry moves up one place
                            // unchanged. At position 0 there is no earlier entry, so the first
                            // entry is used as the base.
                            if (ManchaLap > 0)
                                LocalList[idx].progrTime.Insert(ManchaLap, LocalList[idx].progrTime[ManchaLap - 1] + splitTime);
                            else
                                LocalList[idx].progrTime.Insert(ManchaLap, LocalList[idx].progrTime[ManchaLap] + splitTime);
                          

                        }
                        else if (name == "BTN_Del1Lap")
                        {
                            // The running-time entry of the deleted lap goes; the entry that takes
                            // its place already holds the running time of the merged lap.
                            LocalList[idx].progrTime.RemoveAt(ManchaLap);
         
                        }
                        // Rebuilding the rows before raising ChangeDone means the owner sees the
                        // list already redrawn from the changed entry.
                        Init(DriverID, Lane);
                        OnChangeDone(e);
                    }
                    catch
                    {
                        // Any exception, such as an index out of range, ends here with a warning;
                        // steps already applied before it are not undone.
                        MessageBox.Show("Information_0009", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);


                    }
                }
            }
        }

        private void PreviewTime(object sender, TextCompositionEventArgs e)
        {

            // Input is refused only when every typed character is outside digits, colon, comma and
            // period: "a" is refused, while "5" and "a5" pass.
            Regex regex = new Regex(@"^[^0-9:,.]+$");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void FinalChange(object sender, TextChangedEventArgs e)
        {
            TextBox txtb = sender as TextBox;
            if (txtb == null)
                return;
            // Only a TextBox named BTN_Change inside the same parent Grid as the edited box is
            // turned red.
            Grid g = txtb.Parent as Grid;
            if (g == null)
                return;
            TextBox ChangeBtn = g.Children.OfType<TextBox>().FirstOrDefault(b => b.Name == "BTN_Change");
            if (ChangeBtn != null)
                ChangeBtn.Foreground = Brushes.Red;
        }



        private void BTN_Save_Click(object sender, RoutedEventArgs e)
        {
            int idx = LocalList.FindIndex(x => x.ID_Driver == DriverID);
            int Lane = Convert.ToInt16(LaneNum.Content.ToString()) - 1;

            var element = sender as FrameworkElement;
            if (element != null)
            {
                var data = element.DataContext as LiTem;
                if (data != null)
                {
                   int MancheLap = Convert.ToInt16(data.Column1.ToString());
                   // Accepts exactly four colon-separated groups of 2, 2, 2 and 3 digits, such as
                   // 01:23:45:678; any other text shows the warning below.
                   Regex BuonaOra = new Regex(@"^([0-9]{2}):([0-9]{2}):([0-9]{2}):([0-9]{3})$");
                   if (BuonaOra.IsMatch(data.Column2))
                   {

                        TimeSpan newLap;
                        // The minute-based format is tried first, then the hour-based one; if both
                        // fail nothing is changed and no message appears.
                        if (TimeSpan.TryParseExact(data.Column2, "mm\\:ss\\:ff\\:fff", System.Globalization.CultureInfo.InvariantCulture, out newLap) 
                        || TimeSpan.TryParseExact(data.Column2, "hh\\:mm\\:ss\\:fff", System.Globalization.CultureInfo.InvariantCulture, out newLap))
                        {
                            LocalList[idx].newLapTimes[Lane][MancheLap] = DateTime.Today.Add(newLap);
                            int ManchaLap = MancheLap;
                            // Same lane-to-running-position conversion as in the split and merge
                            // handler.
                            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
                            {
                                int N_lane = (LocalList[idx].Starting_Lane + i) % DAT_Global.CurrentSetting.RaceTrack.LaneNumber;
                                if (N_lane == Lane)
                                    break;
                                ManchaLap += LocalList[idx].MancheLaps[N_lane];
                            }

                            // This running-time entry is recomputed from the entry before it plus
                            // the new lap, and later entries are shifted by the same difference.
                            DateTime oldRunTime = LocalList[idx].progrTime[ManchaLap];
                            // Reading the entry before requires a running position above 0.
                            LocalList[idx].progrTime[ManchaLap] = LocalList[idx].progrTime[ManchaLap - 1] + LocalList[idx].newLapTimes[Lane][MancheLap].TimeOfDay;
                            // E.g. a previous entry of 15000 ms and a new lap of 6000 ms turn an
                            // old 20000 ms entry into 21000 ms, so every later entry moves by
                            // +1000 ms.
                            TimeSpan runShift = LocalList[idx].progrTime[ManchaLap] - oldRunTime;
                            for (int j = ManchaLap + 1; j < LocalList[idx].progrTime.Count; j++)
                                LocalList[idx].progrTime[j] += runShift;
                            
                            
                            
  
                            Init(DriverID, Lane);
                            OnChangeDone(e);

                        }
                   }
                   else
                   {
                        MessageBox.Show(DAT_Global.dict["str_Messages_0013"].ToString(), "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                   }
                }
            }
        }
        private void Sub_Laps_Update(object sender, TextChangedEventArgs e)
        {
            // Returns early while the lane label is empty or -1, LocalList is null or the driver
            // is absent.
            if (LaneNum.Content == null || LaneNum.Content.ToString() == "-1")
                return;
            int val = 0;
            int Lane = Convert.ToInt16(LaneNum.Content) - 1;
            if (LocalList == null)
                return;
            int idx = LocalList.FindIndex(x => x.ID_Driver == DriverID);
            if (idx < 0)
                return;
            if (LocalList[idx].LapCorrections == null)
                LocalList[idx].LapCorrections = new List<List<LapCorrection>>();

            // Grows LapCorrections so that an inner list exists for this lane index.
            while (LocalList[idx].LapCorrections.Count <= Lane)
            {
                LocalList[idx].LapCorrections.Add(new List<LapCorrection>());
            }

            if (Int32.TryParse(TB_Removed.Text, out val))
            {
                // The box holds a total, not an increment: all negative corrections for the lane,
                // including -1 entries from lap splitting, are replaced by one -val entry stamped
                // now, and 0 just clears them; e.g. typing 3 leaves a single -3.
                LocalList[idx].LapCorrections[Lane].RemoveAll(c => c.LapsDelta < 0);
                if (val > 0)
                {
                    LocalList[idx].LapCorrections[Lane].Add(new LapCorrection(DateTime.Now, -val));
                }
            }
            else
                TB_Removed.Text = LocalList[idx].ManchesSubLaps[Lane].ToString(); 
        }

        private void Add_Laps_Update(object sender, TextChangedEventArgs e)
        {
            if (LaneNum.Content == null || LaneNum.Content.ToString() == "-1")
                return;
            int val = 0;
            int Lane = Convert.ToInt16(LaneNum.Content) - 1;
            if (LocalList == null)
                return;
            int idx = LocalList.FindIndex(x => x.ID_Driver == DriverID);
            if (idx < 0)
                return;
            if (LocalList[idx].LapCorrections == null)
                LocalList[idx].LapCorrections = new List<List<LapCorrection>>();

            while (LocalList[idx].LapCorrections.Count <= Lane)
            {
                LocalList[idx].LapCorrections.Add(new List<LapCorrection>());
            }

            if (Int32.TryParse(TB_Added.Text, out val))
            {
                // Mirror of the removed laps handling: all positive corrections are replaced by a
                // single +val entry stamped now, and 0 clears them.
                LocalList[idx].LapCorrections[Lane].RemoveAll(c => c.LapsDelta > 0);
                if (val > 0)
                {
                    LocalList[idx].LapCorrections[Lane].Add(new LapCorrection(DateTime.Now, val));
                }
            }
            else
                TB_Added.Text = LocalList[idx].ManchesAddLaps[Lane].ToString(); 
        }

        /// <summary>
        /// Row model for the list box: Column1 is the lap index text, Column2 the time text,
        /// RowBrush the row color, and CanClick is false only for row 0.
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

/*
 * A WPF control that shows one lane's live race data: position, team, driver, lap counts and the
 * last, best and average lap times, plus either the lap distance or the delay. The constructor
 * colours the lane from a colour string. Update_Lane fills the labels at once from a driver record
 * and keeps that record in drvPointer; the per-lap Update overloads and the other setters change
 * labels through the dispatcher. The DateTime overload of Update also keeps its own lap list and a
 * rolling average. Clicking the control opens one FloatingWindow for the stored driver.
 */
using MaterialDesignThemes.Wpf;
using NORRELIX.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per UC_V2_Race_X.xaml
    /// </summary>
    public partial class UC_V2_Race_X : UserControl, UC_V2_Race_IF
    {
        /// <summary>
        /// Display rows for laps, newest first, because each new item is inserted at index 0.
        /// </summary>
        public List<DAT_Global.LbxItem> StringLaps;
        public DateTime Best;
        public DateTime AveBest;
        public DateTime ProgrTime;
        /// <summary>
        /// Lap times in arrival order; the rolling average reads from the end of this list.
        /// </summary>
        public List<DateTime> TLaps;
        /// <summary>
        /// The open floating window, or null; the Closed handler clears it so a later click can
        /// open a new one.
        /// </summary>
        private FloatingWindow FlWindow;
        public DAT_Driver_in_Race drvPointer;

        public DAT_Driver_in_Race DrvPointer
        {
            get { return drvPointer; }
            set { drvPointer = value; }
        }

        /// <summary>
        /// This field hides the inherited FrameworkElement.Tag for code that uses this class type
        /// directly.
        /// </summary>
        public string Tag = "";

        /// <summary>
        /// ID_Color is parsed by ColorConverter, for example "#FF0000", and is also passed to
        /// ChangeColor to build the panel background.
        /// </summary>
        public UC_V2_Race_X(int Lane, string ID_Color)
        {
            InitializeComponent();
            StringLaps = new List<DAT_Global.LbxItem>();
            TLaps = new List<DateTime>();
            Best = new DateTime();
            AveBest = new DateTime();

            LaneNum.Content = Lane.ToString();

            LanePanel.Background = DAT_Global.General.ChangeColor(ID_Color, DAT_Global.CurrentSetting.Gradient);

            Color fore;
            try
            {
                fore = (Color)ColorConverter.ConvertFromString(ID_Color);
            }
            catch
            {
                // ConvertFromString throws on text it cannot parse, so black is used instead and a
                // contrast colour can still be computed.
                fore = Colors.Black;
            }

            LaneNum.Foreground = DAT_Global.General.ContrastColor(fore);
        }

        /// <summary>
        /// This runs on the caller's thread with no dispatcher call, so it must be called on the UI
        /// thread. Last() throws if the lane has no recorded lap.
        /// </summary>
        public void Update_Lane(DAT_Driver_in_Race drv, int lane)
        {
            LBL_posManche.Content = drv.ManchePos.ToString();
            LBL_Team.Content = drv.Tag;
            LBL_Driver.Content = drv.Family + "\n" + drv.Name;

            LBL_LastLap_value.Content = DAT_Global.Log.PrintDatetime(drv.newLapTimes[lane].Last());

            LBL_Lap_value.Content = drv.MancheLaps[lane];
            LBL_LapTot_value.Content = drv.Total_Laps.ToString();

            // A best lap is shown only after more than one lap in this manche.
            if (drv.MancheLaps[lane] > 1)
                LBL_BestLap_value.Content = DAT_Global.Log.PrintDatetime(drv.Best_Laps[lane]);
            else
                LBL_BestLap_value.Content = "N/A";

            LBL_BestLap_value.Foreground = new SolidColorBrush(Colors.White);
            LBL_LastLap_value.Background = new SolidColorBrush(Colors.Black);
            LBL_LastLap_value.Foreground = new SolidColorBrush(Colors.Yellow);

            var TBest = drv.Best_Laps.OrderBy(x => x).First();

            LBL_avg_manche.Content = DAT_Global.Log.PrintDatetime(drv.AvgManche[lane]);

            // A non-zero lap distance is shown in metres; otherwise the label shows the manche
            // delay.
            if (drv.LapDistManche != 0)
            {
                LBL_dist_session.Content = "Lap: " + drv.LapDistManche.ToString() + "m";
            }
            else
            {
                LBL_dist_session.Content = DAT_Global.Log.PrintDatetime(drv.mancheDelay);
            }

            LBL_dist_next.Content = "N/A";

            // Later best-lap updates read this record, and the click handler opens its window for
            // it.
            drvPointer = drv;
        }

        /// <summary>
        /// Queues a reset of every label to "N/A" and greys the distance label.
        /// </summary>
        public void Unused_Ctrl()
        {
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                LBL_posManche.Content = "N/A";
                LBL_LastLap_value.Content = "N/A";
                LBL_LastLap_value.Background = new SolidColorBrush(Colors.Black);
                LBL_LastLap_value.Foreground = new SolidColorBrush(Colors.Yellow);

                LBL_Driver.Content = "N/A";
                LBL_Lap_value.Content = "N/A";
                LBL_BestLap_value.Content = "N/A";
                LBL_BestLap_value.Foreground = new SolidColorBrush(Colors.White);
                LBL_Team.Content = "N/A";
                LBL_LapTot_value.Content = "N/A";
                LBL_dist_session.Foreground = new SolidColorBrush(Color.FromRgb(130, 130, 130));
                LBL_dist_session.Content = "N/A";


                LBL_avg_manche.Content = "N/A";
                LBL_dist_next.Content = "N/A";
            }
            ));
        }

        public void UpdateMancheRank(int rank)
        {
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                LBL_posManche.Content = rank.ToString();
            }
            ));
        }

        /// <summary>
        /// The work is queued with BeginInvoke, so the method returns before the labels change.
        /// </summary>
        public void Update(int currLane, bool best, bool missingLap, DAT_Driver_in_Race drv)
        {
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                LBL_LastLap_value.Content = DAT_Global.Log.PrintDatetime(drv.newLapTimes[currLane].Last());
                LBL_Lap_value.Content = drv.MancheLaps[currLane];

                if (best)
                {
                    LBL_BestLap_value.Foreground = new SolidColorBrush(Colors.Green);
                    // In this branch the best-lap text comes from drvPointer, not drv, so
                    // drvPointer must already be set when a best lap arrives.
                    LBL_BestLap_value.Content = DAT_Global.Log.PrintDatetime(drvPointer.newLapTimes[currLane].Last());
                    LBL_LastLap_value.Background = new SolidColorBrush(Colors.Yellow);
                    LBL_LastLap_value.Foreground = new SolidColorBrush(Colors.Black);
                }
                else
                {
                    LBL_BestLap_value.Foreground = new SolidColorBrush(Colors.White);
                    LBL_LastLap_value.Background = new SolidColorBrush(Colors.Black);
                    LBL_LastLap_value.Foreground = new SolidColorBrush(Colors.Yellow);
                }

                var TBest = drvPointer.Best_Laps.OrderBy(x => x.TimeOfDay).First();

                LBL_LapTot_value.Content = drv.Total_Laps;

                if (drv.LapDistManche != 0)
                {
                    LBL_dist_session.Foreground = new SolidColorBrush(Color.FromRgb(130, 130, 130));
                    LBL_dist_session.Content = "Lap: " + drv.LapDistManche.ToString() + "m";
                }
                else
                {
                    // When no lap distance is set, the delay is shown in green if Distancerduced
                    // is true and in red otherwise.
                    if (drv.Distancerduced)
                        LBL_dist_session.Foreground = new SolidColorBrush(Colors.Green);
                    else
                        LBL_dist_session.Foreground = new SolidColorBrush(Colors.Red);
                    LBL_dist_session.Content = "Lap: " + DAT_Global.Log.PrintDatetime(drv.mancheDelay);
                }

                LBL_avg_manche.Content = DAT_Global.Log.PrintDatetime(drv.AvgManche[currLane]);

                //---Gestione animazioni rect
                Rect_Background.Stroke = new SolidColorBrush(Colors.Red);

                // The race status is captured when the lap arrives, not after the delay, so a lap
                // recorded during EndManche keeps the red border.
                DAT_Global.RaceStatus statoCorrente = DAT_Global.stato;
                // A background thread sleeps for 3 seconds off the UI thread, then hands the
                // border reset back to the dispatcher; being a background thread, it won't keep
                // the process alive.
                new System.Threading.Thread(() =>
                {
                    System.Threading.Thread.CurrentThread.IsBackground = true;
                    System.Threading.Thread.Sleep(3000);
                    this.Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        if (statoCorrente != DAT_Global.RaceStatus.EndManche)
                            Rect_Background.Stroke = new SolidColorBrush(Colors.DarkGray);

                    }));
                }).Start();
            }
            ));
        }

        public void UpdateGauge(double Percent, double Consumption, int Laps)
        {

        }

        /// <summary>
        /// Shows the reaction time in the last-lap label until the next lap update replaces it.
        /// </summary>
        public void Reaction(DateTime reactionTime)
        {
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                LBL_LastLap_value.Content = DAT_Global.Log.PrintDatetime(reactionTime);
            }
            ));
        }

        public void PenaltyFlag(string status)
        {
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (status == "Falsa Partenza")
                {
                }
            }
            ));
        }

        /// <summary>
        /// An unset Best, one whose time of day is zero, becomes DateTime.MaxValue, so it compares
        /// greater than any real lap time.
        /// </summary>
        public DateTime getTime()
        {
            DateTime time = Best;

            if (time.TimeOfDay.TotalMilliseconds == 0)
                time = DateTime.MaxValue;

            return time;
        }

        /// <summary>
        /// The lap is added to TLaps on the caller's thread, before the synchronous Invoke. The
        /// list item and the averages are then built on the UI thread.
        /// </summary>
        public void Update(DateTime last, bool best)
        {
            TLaps.Add(last);

            this.Dispatcher.Invoke(new System.Action(() =>
            {
                DAT_Global.LbxItem Item = new DAT_Global.LbxItem();
                // The lap number is padded to two digits, so the third lap reads "03.".
                Item.Column1 = TLaps.Count.ToString("00") + ".";
                Item.Column2 = DAT_Global.Log.PrintDatetime(last);

                if (best)
                    Best = last;

                double c = 0;

                // The average starts only once the count exceeds AveLaps, and it uses the last
                // AveLaps laps. For example, with AveLaps = 3 and laps of 30000, 31000 and 32000
                // ms at the end of the list, c = 31000.
                if (TLaps.Count > DAT_Global.CurrentSetting.AveLaps)
                {
                    for (int i = 1; i <= DAT_Global.CurrentSetting.AveLaps; i++)
                    {
                        c += TLaps[TLaps.Count - i].TimeOfDay.TotalMilliseconds;
                    }

                    c /= DAT_Global.CurrentSetting.AveLaps;

                    // MaxValue's time of day is just under midnight, so the first average computed
                    // always beats it.
                    if (AveBest.TimeOfDay.TotalMilliseconds == 0)
                        AveBest = DateTime.MaxValue;

                    // The average is turned into a DateTime for today by parsing the TimeSpan
                    // text, for example "00:00:31". Only TimeOfDay is compared below.
                    DateTime Progr = DateTime.Parse(TimeSpan.FromMilliseconds(c).ToString());

                    if (Progr.TimeOfDay < AveBest.TimeOfDay)
                    {
                        AveBest = Progr;
                        // A "!" marks a lap that sets a new best rolling average.
                        Item.Column1 += "!";
                    }
                }

                StringLaps.Insert(0, Item);

                Rect_Background.Stroke = new SolidColorBrush(Colors.Red);

                new System.Threading.Thread(() =>
                {
                    System.Threading.Thread.CurrentThread.IsBackground = true;
                    System.Threading.Thread.Sleep(3000);
                    this.Dispatcher.BeginInvoke(new System.Action(() =>
                    {
                        Rect_Background.Stroke = new SolidColorBrush(Colors.DarkGray);
                    }));
                }).Start();
            }
            ));
        }

        /// <summary>
        /// Runs synchronously on the UI thread. Zeroed times make getTime return MaxValue and let
        /// the next average become the best.
        /// </summary>
        public void Reset()
        {
            this.Dispatcher.Invoke(new System.Action(() =>
            {
                StringLaps.Clear();
                TLaps.Clear();
                Best = new DateTime(0);
                AveBest = new DateTime(0);
                ProgrTime = new DateTime(0);
                
                Rect_Background.Stroke = new SolidColorBrush(Colors.DarkGray);
            }
            ));
        }

        public void LoadName(string Name, string Family)
        {
            this.Dispatcher.Invoke(new System.Action(() =>
            {

            }
            ));
        }

        /// <summary>
        /// Mouse handler that does nothing unless the registration flag is set. Only one window is
        /// opened at a time.
        /// </summary>
        private void ResultsView(object sender, MouseButtonEventArgs e)
        {
            if (!DAT_Global.RegData.Registered)
                return;

            if (FlWindow == null)
            {
                FlWindow = new FloatingWindow(this, drvPointer);
                FlWindow.Owner = Window.GetWindow(this);

                Window temp = Window.GetWindow(this);
                // The window is placed 300 pixels right of and below the window that contains this
                // control.
                FlWindow.Left = temp.Left + 300;
                FlWindow.Top = temp.Top + 300;

                FlWindow.Closed += (b, c) =>
                {
                    FlWindow = null;
                };

                FlWindow.Show();
            }
        }
    }
}

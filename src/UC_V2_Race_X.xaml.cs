/*
 * Drives one lane's panel on the race display. The constructor colours the lane badge, and
 * Update_Lane fills every label from a driver record. Update, UpdateMancheRank, Reaction and
 * Unused_Ctrl patch labels later through the dispatcher, so they can be called from non-UI
 * threads. Each Update flashes the border red, and a background thread sets it back to grey after
 * three seconds. The Update(DateTime, bool) overload keeps its own lap history in TLaps and
 * StringLaps, tracking Best and a rolling-average best, and Reset clears that history.
 * Double-clicking the total-laps label opens a single details window.
 */
using NORRELIX.Interfaces;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;


namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per UC_V2_Race_X.xaml
    /// </summary>

    public partial class UC_V2_Race_X : System.Windows.Controls.UserControl, UC_V2_Race_IF
    {
        /// <summary>
        /// Rows added by Update(DateTime, bool), newest first: Column1 holds the lap number and
        /// Column2 the lap time.
        /// </summary>
        public List<DAT_Global.LbxItem> StringLaps;
        /// <summary>
        /// Only its time of day is used; zero milliseconds means no best lap yet (see getTime).
        /// </summary>
        public DateTime Best;
        /// <summary>
        /// Best rolling average so far; zero means unset and is replaced by DateTime.MaxValue
        /// before the first comparison.
        /// </summary>
        public DateTime AveBest;
        public DateTime ProgrTime;
        /// <summary>
        /// Lap times oldest first; the rolling average reads from the tail of this list.
        /// </summary>
        public List<DateTime> TLaps;
        /// <summary>
        /// Null while no details window is open; the window's Closed handler resets it.
        /// </summary>
        FloatingWindow FlWindow;
        /// <summary>
        /// Stored by Update_Lane, then read by Update(int, ...) and passed to the details window.
        /// </summary>
        public DAT_Driver_in_Race drvPointer;
        public DAT_Driver_in_Race DrvPointer
        {
            get { return drvPointer; }
            set { drvPointer = value; }
        }



        public string Tag = DAT_Global.MRM.EmptyString;
        public UC_V2_Race_X(int Lane,  string ID_Color)
        {
            InitializeComponent();
            StringLaps = new List<DAT_Global.LbxItem>();
            TLaps = new List<DateTime>();
            Best = new DateTime();
            AveBest = new DateTime();            
            LaneNum.Content = Lane.ToString() ;
            // The same colour string drives both the gradient background and, below, the contrast
            // colour of the lane number.
            LanePanel.Background = DAT_Global.General.ChangeColor(ID_Color, DAT_Global.CurrentSetting.Gradient);
            Color color;
            try
            {
                // Prova a convertire la stringa in un Color
                color = (Color)ColorConverter.ConvertFromString(ID_Color);
            }
            catch
            {
                // Se fallisce (colore non valido), usa nero
                color = Colors.Black;
            }
            LaneNum.Foreground = DAT_Global.General.ContrastColor(color);
        }
        /// <summary>
        /// Runs directly on the caller's thread, unlike the other updaters, so it must be called
        /// from the UI thread. newLapTimes[lane] must hold at least one lap, or Last() throws.
        /// </summary>
        public void Update_Lane(DAT_Driver_in_Race drv , int lane)
        {
            LBL_posManche.Content = drv.ManchePos.ToString();
            LBL_Team.Content = drv.Tag;            
            LBL_Driver.Content = drv.Family + DAT_Global.MRM.Spazio + drv.Name;
            LBL_LastLap_value.Content = DAT_Global.Log.PrintDatetime(drv.newLapTimes[lane].Last());
            LBL_Lap_value.Content = drv.MancheLaps[lane];
            LBL_LapTot_value.Content = drv.Total_Laps.ToString();
            // The best lap appears only after more than one lap in the manche; with
            // MancheLaps[lane] = 1 the label is blank.
            if(drv.MancheLaps[lane] > 1)
                LBL_BestLap_value.Content = DAT_Global.Log.PrintDatetime(drv.Best_Laps[lane]);
            else
                LBL_BestLap_value.Content = DAT_Global.MRM.EmptyString;
            LBL_BestLap_value.Foreground = new SolidColorBrush(Colors.White);
            LBL_LastLap_value.Background = new SolidColorBrush(Colors.Black);
            LBL_LastLap_value.Foreground = new SolidColorBrush(Colors.Yellow);
            var _bestInAllLane = drv.Best_Laps.OrderBy(x => x).First();
            
            this.LBL_avg_manche.Content = DAT_Global.Log.PrintDatetime(drv.AvgManche[lane]);
            // One lap or more behind shows a lap gap; otherwise the time gap mancheDelay is shown.
            if (drv.LapDistManche >= 1)
            {                
                // With UseSectorGap set, LapDistManche 2 and SectorDistManche 1.2345 give the lap
                // count followed by "+ 1.235", which is rounded to three decimals.
                LBL_dist_session.Content = !DAT_Global.CurrentSetting.UseSectorGap ? $"{DAT_Global.MRM.GapSlash}{drv.LapDistManche}{DAT_Global.MRM.UMgiro}" : $"{DAT_Global.MRM.GapSlash}{drv.LapDistManche} + {drv.SectorDistManche:0.000}{DAT_Global.MRM.UMsec}";
            }   
            else 
            {
                LBL_dist_session.Content = DAT_Global.Log.PrintDatetime(drv.mancheDelay);
            }
            LBL_dist_next.Content = DAT_Global.MRM.EmptyString;
            drvPointer = drv;
                       
        }
        /// <summary>
        /// Blanks every label and restores the default colours, queued on the UI thread.
        /// </summary>
        public void Unused_Ctrl()
        {
            Dispatcher.BeginInvoke(() =>
            {
                LBL_posManche.Content = DAT_Global.MRM.EmptyString;
                LBL_LastLap_value.Content = DAT_Global.MRM.EmptyString;
                LBL_LastLap_value.Background = new SolidColorBrush(Colors.Black);
                LBL_LastLap_value.Foreground = new SolidColorBrush(Colors.Yellow);
                LBL_Driver.Content = DAT_Global.MRM.EmptyString;
                LBL_Lap_value.Content = DAT_Global.MRM.EmptyString;
                LBL_BestLap_value.Content = DAT_Global.MRM.EmptyString;
                LBL_BestLap_value.Foreground = new SolidColorBrush(Colors.White);
                LBL_Team.Content = DAT_Global.MRM.EmptyString;
                LBL_LapTot_value.Content = DAT_Global.MRM.EmptyString;
                LBL_dist_session.Foreground = new SolidColorBrush(Color.FromRgb(130, 130, 130));
                LBL_dist_session.Content = DAT_Global.MRM.EmptyString;
                LBL_avg_manche.Content = DAT_Global.MRM.EmptyString;
                LBL_dist_next.Content = DAT_Global.MRM.EmptyString;
            });
        }

        public void UpdateMancheRank(int rank)
        {
            Dispatcher.BeginInvoke(() =>
            {
                LBL_posManche.Content = rank.ToString();
            });
        }

        public void Update(int currLane, bool best, bool missingLap, DAT_Driver_in_Race drv)
        {
            Dispatcher.BeginInvoke(() =>
            {
                LBL_LastLap_value.Content = DAT_Global.Log.PrintDatetime(drv.newLapTimes[currLane].Last());
                LBL_Lap_value.Content = drv.MancheLaps[currLane];
                // A new best lap turns the best label green and shows the last-lap label as black
                // on yellow; otherwise the default colours come back.
                if (best)
                {
                    LBL_BestLap_value.Foreground = new SolidColorBrush(Colors.Green);
                    // Reads from drvPointer, not drv, so Update_Lane must have stored a driver
                    // first.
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
                var _bestInAllLane = drvPointer.Best_Laps.OrderBy(x => x.TimeOfDay ).First();
                
                LBL_LapTot_value.Content = drv.Total_Laps;
                if (drv.LapDistManche >= 1)
                {
                    LBL_dist_session.Foreground = new SolidColorBrush(Color.FromRgb(130,130,130));
                    LBL_dist_session.Content = !DAT_Global.CurrentSetting.UseSectorGap ? $"{DAT_Global.MRM.GapSlash}{drv.LapDistManche}{DAT_Global.MRM.UMgiro}" : $"{DAT_Global.MRM.GapSlash}{drv.LapDistManche} + {drv.SectorDistManche:0.000}{DAT_Global.MRM.UMsec}";
                }
                else
                {
                    // Distancerduced selects green or red for a time gap.
                    if (drv.Distancerduced)
                        LBL_dist_session.Foreground = new SolidColorBrush(Colors.Green);
                    else
                        LBL_dist_session.Foreground = new SolidColorBrush(Colors.Red);
                    LBL_dist_session.Content = $"{DAT_Global.MRM.GapSlash}{DAT_Global.Log.PrintDatetime(drv.mancheDelay)}";
                }
                
                this.LBL_avg_manche.Content = DAT_Global.Log.PrintDatetime(drv.AvgManche[currLane]);
                this.Rect_Background.Stroke = new SolidColorBrush(Colors.Red);
                // The race status is captured now, so a lap that arrives during EndManche leaves
                // the border red after the three seconds.
                var _state = DAT_Global.stato;
                // One background thread per update, so it does not keep the process alive;
                // overlapping flashes each reset after their own three seconds.
                Thread th = new Thread(() =>
                {
                    Thread.CurrentThread.IsBackground = true;
                    Thread.Sleep(3000);
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if(_state != DAT_Global.RaceStatus.EndManche)
                            this.Rect_Background.Stroke = new SolidColorBrush(Colors.DarkGray);
                    }));
                });
                th.Start();
            });
        }


        public void UpdateGauge(double Percent, double Consumption, int Laps)
        {

        }


        public void Reaction(DateTime reactionTime)
        {
            Dispatcher.BeginInvoke(new Action(delegate ()
            {
                LBL_LastLap_value.Content = DAT_Global.Log.PrintDatetime(reactionTime);
            }));
        }
        public void PenaltyFlag(string status)
        {
            Dispatcher.BeginInvoke(new Action(delegate ()
            {
                if (status != DAT_Global.MRM.PFR)
                {
                }
            }));
        }
        /// <summary>
        /// Returns DateTime.MaxValue when no best exists, so an ordering by lowest time puts this
        /// lane last.
        /// </summary>
        public DateTime getTime()
        {
            DateTime _best = Best;

            if (_best.TimeOfDay.TotalMilliseconds == 0)
                _best = DateTime.MaxValue;
            return _best;

        }


        #region Update_Stram
        public void Update(DateTime last, bool best)
        {
            // The lap is added on the caller's thread; Invoke then blocks the caller until the UI
            // work finishes.
            TLaps.Add(last);
            this.Dispatcher.Invoke(new System.Action(() =>
            {
                DAT_Global.LbxItem _line = new DAT_Global.LbxItem();

                // The lap number is formatted with digit_3 and suffixed with Nrisposto.
                _line.Column1 = TLaps.Count.ToString(DAT_Global.MRM.digit_3) + DAT_Global.MRM.Nrisposto;
                _line.Column2 = DAT_Global.Log.PrintDatetime(last);


                if (best)
                {
                    Best = last;
                }

                double _AveLap = 0;
                // Averaging starts only once the count exceeds AveLaps. With AveLaps = 3 and laps
                // 5.0, 5.2, 4.9 and 5.1 s, the last three sum to 15.2 s, for an average of about
                // 5.067 s.
                if (TLaps.Count > DAT_Global.CurrentSetting.AveLaps)
                {
                    for (int i = 1; i <= DAT_Global.CurrentSetting.AveLaps; i++)
                        _AveLap += TLaps[TLaps.Count - i].TimeOfDay.TotalMilliseconds;

                    _AveLap = _AveLap / DAT_Global.CurrentSetting.AveLaps;

                    if (AveBest.TimeOfDay.TotalMilliseconds == 0)
                        AveBest = DateTime.MaxValue;

                    // The average becomes a TimeSpan string, which is parsed into a DateTime, so
                    // only its TimeOfDay is compared with AveBest.
                    DateTime _temp = DateTime.Parse(TimeSpan.FromMilliseconds(_AveLap).ToString());
                    if (_temp.TimeOfDay < AveBest.TimeOfDay)
                    {
                        AveBest = _temp;
                        // Marks the row whose rolling average beat the previous best.
                        _line.Column1 += DAT_Global.MRM.Best_Lap;
                    }
                }
                // Inserting at index 0 keeps the newest lap first.
                this.StringLaps.Insert(0, _line);

                this.Rect_Background.Stroke = new SolidColorBrush(Colors.Red);
                Thread th = new Thread(() =>
                {
                    Thread.CurrentThread.IsBackground = true;
                    Thread.Sleep(3000);
                    this.Dispatcher.BeginInvoke(new System.Action(() =>

                    {
                        this.Rect_Background.Stroke = new SolidColorBrush(Colors.DarkGray);

                    }));
                });

                th.Start();

            }));
        }
        #endregion
        #region Reset
        /// <summary>
        /// Runs synchronously on the UI thread; the zeroed times make getTime and the average check
        /// treat them as unset.
        /// </summary>
        public void Reset()
        {

            this.Dispatcher.Invoke(new System.Action(() =>
            {
                this.StringLaps.Clear();
                this.TLaps.Clear();
                Best = new DateTime(0);
                AveBest = new DateTime(0);
                ProgrTime = new DateTime(0);
                this.Rect_Background.Stroke = new SolidColorBrush(Colors.DarkGray);

            }));
        }
        #endregion
        public void LoadName(string Name, string Family)
        {
            this.Dispatcher.Invoke(new System.Action(() =>
            {}));
        }

        private void ResultsView(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            
            // Opens only when registration is active and no window is already open.
            if(DAT_Global.RegData.Registered && FlWindow == null)
            {
                FlWindow = new FloatingWindow(this, drvPointer);
                FlWindow.Owner = Window.GetWindow(this);
                Window _main = Window.GetWindow(this);
                // Placed 300 pixels right of and below the owning window's top-left corner.
                FlWindow.Left = _main.Left + 300;
                FlWindow.Top = _main.Top + 300;
                FlWindow.Closed += delegate
                {
                    // Clearing the field lets the next double-click open a new window.
                    FlWindow = null;
                };

                FlWindow.Show();
            }

        }



    }
}

/*
 * Displays one driver's live race data for a single lane as a WPF control. The constructor paints
 * the lane number in the lane colour with a contrasting text colour, and SetView shows or hides
 * the gauge and two panels from the global settings. Update_Lane fills the panels directly from a
 * driver record and stores it in drvPointer. The later Update and getTime calls read that stored
 * record, so Update_Lane must come first. Update flashes the border red and a background thread
 * restores gray after three seconds, while mouse handlers open a results window or a driver
 * picker.
 */
using MaterialDesignThemes.Wpf;
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Binding = System.Windows.Data.Binding;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using Size = System.Windows.Size;
using UserControl = System.Windows.Controls.UserControl;

namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per UC_V2_Race_Vert.xaml
    /// </summary>
	public partial class UC_V2_Race_Vert : UserControl, Interfaces.UC_V2_Race_IF
    {
        FloatingWindow FlWindow;
        public DAT_Driver_in_Race drvPointer;
        public DAT_Driver_in_Race DrvPointer { get => drvPointer; set => drvPointer = value; }
        public string Tag = "";

        private ViewDriver DriversWindow;
        public UC_V2_Race_Vert(int Lane, string ID_Color)
        {
            InitializeComponent();

            LaneNum.Content = Lane.ToString();
			LaneNum.Background = DAT_Global.General.ChangeColor(ID_Color, DAT_Global.CurrentSetting.Gradient);

			// ChangeColor receives the raw colour string. This parse is separate from it and falls
			// back to black when the string is not a valid colour, so the contrast colour is then
			// computed against black.
			Color col;
			try
			{
				col = (Color)ColorConverter.ConvertFromString(ID_Color);
			}
			catch
			{
				col = System.Windows.Media.Colors.Black;
			}

			LaneNum.Foreground = DAT_Global.General.ContrastColor(col);
			SetView();
        }

        /// <summary>
        /// Reads the settings only when the constructor calls it. Hidden, unlike Collapsed, keeps
        /// each hidden panel's layout space.
        /// </summary>
        private void SetView()
        {
            if (DAT_Global.CurrentSetting.ViewGauge)
            {
                GaugeView.Visibility = Visibility.Visible;
            }
            else
            {
                GaugeView.Visibility = Visibility.Hidden;
            }

            if (DAT_Global.CurrentSetting.ViewBBest)
            {
                PanelBestAll.Visibility = Visibility.Visible;
            }
            else
            {
                PanelBestAll.Visibility = Visibility.Hidden;
            }

            if (DAT_Global.CurrentSetting.ViewPrjM) { PanelProjManche.Visibility = Visibility.Visible; }
            else { PanelProjManche.Visibility = Visibility.Hidden; }
        }
        /// <summary>
        /// Fills the panels synchronously from drv for the given lane index and makes drv the
        /// record that later calls read. It sets controls directly, so it must run on the UI
        /// thread. MancheLaps, Best_Laps, AvgManche and newLapTimes must hold an entry at lane.
        /// </summary>
        public void Update_Lane(DAT_Driver_in_Race drv, int lane)
        {
            this.LBL_posManche.Content = drv.ManchePos.ToString();

            if (DAT_Global.CurrentSetting.IsEndurance)
            {
                this.LBL_Team.Content = drv.Family;
                // In endurance mode TeamDrivers needs at least one entry; the one stored in
                // DriversIndex for this lane is shown.
                this.LBL_Driver.Content = drv.TeamDrivers[drv.DriversIndex[lane]];
            }
            else
            {
                this.LBL_Team.Content = "";
                this.LBL_Driver.Content = drv.Family + " " + drv.Name;
            }
           
            // Last() throws on an empty sequence, so the lap list for this lane needs at least one
            // time.
            this.LBL_Last.Content = DAT_Global.Log.PrintDatetime(drv.newLapTimes[lane].Last());

            // Adjustments are summed over all lanes, so any nonzero entry in either list shrinks
            // both lap fonts to 22 (Update uses 18). Only when every entry is zero do they return
            // to 32.
            int addManche = drv.ManchesAddLaps.Sum();
            int subManche = drv.ManchesSubLaps.Sum();

           if(addManche != 0 || subManche != 0)
            {
				this.PanelMancheLap.ContentFontSize = 22;
				this.PanelTotalLap.ContentFontSize = 22;
            }
            else
            {
				this.PanelMancheLap.ContentFontSize = 32;
				this.PanelTotalLap.ContentFontSize = 32;
			}

			// The shown manche count is MancheLaps minus removed laps plus added laps, followed by
			// each nonzero adjustment formatted with its resource text. For example, 10 laps with
			// 1 removed and none added shows 9 plus the txtSubManche text for 1.
			this.PanelMancheLap.ContentText = (drv.MancheLaps[lane] - drv.ManchesSubLaps[lane] + drv.ManchesAddLaps[lane]).ToString() + (drv.ManchesSubLaps[lane] == 0 ? "" : string.Format(DAT_Global.dict[(object)"txtSubManche"].ToString(), drv.ManchesSubLaps[lane])) + (drv.ManchesAddLaps[lane] == 0 ? "" : string.Format(DAT_Global.dict[(object)"txtAddManche"].ToString(), drv.ManchesAddLaps[lane]));

			// Unlike the manche figure, RealTotalLaps is shown unchanged, and only the lane-summed
			// adjustments are appended as text.
			PanelTotalLap.ContentText = drv.RealTotalLaps.ToString() + (subManche == 0 ? "" : string.Format(DAT_Global.dict[(object)"txtSubManche"].ToString(), subManche)) + (addManche == 0 ? "" : string.Format(DAT_Global.dict[(object)"txtAddManche"].ToString(), addManche));
			// A lane best is shown only after more than one lap in this lane. With zero or one lap
			// the panel shows the no-data text.
			if (drv.MancheLaps[lane] > 1)
			{
				this.PanelBestLap.ContentText = DAT_Global.Log.PrintDatetime(drv.Best_Laps[lane]);
			}
			else
			{
				this.PanelBestLap.ContentText = DAT_Global.dict[(object)"msgNODATA"].ToString();
			}
			this.PanelBestLap.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);

            // The overall best ignores entries with a zero time of day, orders the rest by time of
            // day only and takes the smallest. For entries 0, 5.120 s and 4.980 s it picks 4.980
            // s. With no candidate, FirstOrDefault yields default(DateTime), which falls to the
            // no-data text just like DateTime.MaxValue.
            DateTime bestAssoluto = drv.Best_Laps.Where(x => x.TimeOfDay.TotalMilliseconds > 0).OrderBy(x => x.TimeOfDay).FirstOrDefault();
            if(bestAssoluto != default && bestAssoluto != DateTime.MaxValue)
            {
				this.PanelBestAll.ContentText = DAT_Global.Log.PrintDatetime(bestAssoluto);
			}
            else
            {
                this.PanelBestAll.ContentText = DAT_Global.dict[(object)"msgNODATA"].ToString();
			}
			               
			// Indicator icons are cleared on every full refresh, whereas Update can show
			// MissingLap but never hides it.
			MissingLap.Visibility = Visibility.Hidden;
			Penalty.Visibility = Visibility.Hidden;
			Improve.Visibility = Visibility.Hidden;
			Reduce.Visibility = Visibility.Hidden;


			PanelAverage.ContentText = DAT_Global.Log.PrintDatetime(drv.AvgManche[lane]);
			PanelDelay.ContentForeground = new SolidColorBrush(Color.FromRgb(130, 130, 130));
			// A nonzero lap gap takes priority over the time delay in the delay panel and is shown
			// as a minus sign and a lap count.
			if (drv.LapDistManche != 0)
			{
				PanelDelay.ContentText = "- " + drv.LapDistManche.ToString()+DAT_Global.dict[(object)"txtHIDE_COLOR"].ToString();
			}
			else
			{
				PanelDelay.ContentText = DAT_Global.Log.PrintDatetime(drv.mancheDelay);
			}
			PanelCategory.ContentText = DAT_Global.CurrentSetting.RaceCat.Category.ToString();
			PanelProjection.ContentText = drv.ProjectionLaps.ToString();
			PanelProjManche.ContentText = drv.ProjManche.ToString();
			
			LBL_Last.Background = new SolidColorBrush(Colors.Black);
			LBL_Last.Foreground = new SolidColorBrush(Colors.Yellow);

			Rect_Background.Stroke = new SolidColorBrush(Colors.DarkGray);
			PanelBestLap.ContentForeground = new SolidColorBrush(Colors.White);
			// Stored after all reads. The dispatched methods and getTime read this field instead
			// of taking the record as an argument.
			drvPointer = drv;
			Reset();
		}
        /// <summary>
        /// Queues a reset of the text panels to the no-data text and neutral colours. drvPointer is
        /// left untouched, so getTime and Update still read the previous record.
        /// </summary>
        public void Unused_Ctrl()
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                this.LBL_posManche.Content = DAT_Global.dict[(object)"msgNODATA"].ToString();

                this.LBL_Last.Content = DAT_Global.dict[(object)"msgNODATA"].ToString();

                this.LBL_Driver.Content = DAT_Global.dict[(object)"msgNODATA"].ToString();

                this.PanelMancheLap.ContentText = DAT_Global.dict[(object)"msgNODATA"].ToString();

                this.PanelBestLap.ContentText = DAT_Global.dict[(object)"msgNODATA"].ToString();
                this.PanelBestLap.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);

                this.LBL_Team.Content = DAT_Global.dict[(object)"msgNODATA"].ToString(); ;

                this.PanelBestAll.ContentText = DAT_Global.dict[(object)"msgNODATA"].ToString();
                this.PanelBestAll.ContentForeground = new SolidColorBrush(System.Windows.Media.Colors.White);

                this.PanelTotalLap.ContentText = DAT_Global.dict[(object)"msgNODATA"].ToString();

                this.MissingLap.Visibility = Visibility.Hidden;
                Penalty.Visibility = Visibility.Hidden;
                Improve.Visibility = Visibility.Hidden;
                Reduce.Visibility = Visibility.Hidden;
                this.PanelDelay.ContentForeground = new SolidColorBrush(Color.FromRgb(130, 130, 130));
                this.PanelDelay.ContentText = DAT_Global.dict[(object)"msgNODATA"].ToString(); ;
                this.PanelAverage.ContentText = DAT_Global.dict[(object)"msgNODATA"].ToString(); ;

                this.PanelProjection.ContentText = DAT_Global.dict[(object)"msgNODATA"].ToString(); ;
                this.PanelProjManche.ContentText = DAT_Global.dict[(object)"msgNODATA"].ToString(); ;

                this.PanelCategory.ContentText = DAT_Global.dict[(object)"msgNODATA"].ToString(); ;


                LBL_Last.Background = new SolidColorBrush(Colors.Black);
                LBL_Last.Foreground = new SolidColorBrush(Colors.Yellow);

                Rect_Background.Stroke = new SolidColorBrush(Colors.DarkGray);
                PanelBestLap.ContentForeground = new SolidColorBrush(Colors.White);
                Reset();
            }));
        }
        /// <summary>
        /// Queued with BeginInvoke, so it can be called from any thread and returns before the
        /// label changes.
        /// </summary>
        public void UpdateMancheRank(int rank)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                LBL_posManche.Content = rank.ToString();
            }));
        }
        /// <summary>
        /// Queued on the UI thread. Lap counts come from CurDrv, while the last lap, bests, delay,
        /// projections and average come from drvPointer. All values are read when the dispatcher
        /// runs the action, not at the call.
        /// </summary>
        public void Update(int currLane, bool best, bool missingLap, DAT_Driver_in_Race CurDrv)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                this.LBL_Last.Content = DAT_Global.Log.PrintDatetime(drvPointer.newLapTimes[currLane].Last());
                int addManche = CurDrv.ManchesAddLaps.Sum();
                int subManche = CurDrv.ManchesSubLaps.Sum();

				if (addManche != 0 || subManche != 0)
				{
					PanelMancheLap.ContentFontSize = 18;
					PanelTotalLap.ContentFontSize = 18;
				}
				else
				{
					PanelMancheLap.ContentFontSize = 32;
					PanelTotalLap.ContentFontSize = 32;
				}

				PanelMancheLap.ContentText = (CurDrv.MancheLaps[currLane]- CurDrv.ManchesSubLaps[currLane] + CurDrv.ManchesAddLaps[currLane]).ToString() + (CurDrv.ManchesSubLaps[currLane] == 0 ? "" : string.Format(DAT_Global.dict[(object)"txtSubManche"].ToString(), CurDrv.ManchesSubLaps[currLane])) + (CurDrv.ManchesAddLaps[currLane] == 0 ? "" : string.Format(DAT_Global.dict[(object)"txtAddManche"].ToString(), CurDrv.ManchesAddLaps[currLane]));

                PanelTotalLap.ContentText = CurDrv.RealTotalLaps.ToString() +(subManche ==0 ? "": string.Format(DAT_Global.dict[(object)"txtSubManche"].ToString(), subManche)) + (addManche == 0 ? "" : string.Format(DAT_Global.dict[(object)"txtAddManche"].ToString(), addManche));

                // On a new best, the last lap is copied into the lane-best panel in green and the
                // last-lap label switches to black on yellow. Otherwise the best text stays and
                // only the colours return to white, and to yellow on black.
                if (best)
                {
                    PanelBestLap.ContentForeground = new SolidColorBrush(System.Windows.Media.Colors.Green);
                    PanelBestLap.ContentText = DAT_Global.Log.PrintDatetime(drvPointer.newLapTimes[currLane].Last());
                    LBL_Last.Background = new SolidColorBrush(Colors.Yellow);
                    LBL_Last.Foreground = new SolidColorBrush(Colors.Black);

                }
                else
                {
                    PanelBestLap.ContentForeground = new SolidColorBrush(System.Windows.Media.Colors.White);
                    LBL_Last.Background = new SolidColorBrush(Colors.Black);
                    LBL_Last.Foreground = new SolidColorBrush(Colors.Yellow);
                }

                DateTime bestAssoluto = drvPointer.Best_Laps.Where(x => x.TimeOfDay.TotalMilliseconds > 0).OrderBy(x => x.TimeOfDay).FirstOrDefault();
                if (bestAssoluto != default && bestAssoluto != DateTime.MaxValue)
                {
                    this.PanelBestAll.ContentText = DAT_Global.Log.PrintDatetime(bestAssoluto);
                }
                else
                {
                    this.PanelBestAll.ContentText = DAT_Global.dict[(object)"msgNODATA"].ToString();
                }

                // The missing-lap marker stays shown until MissingLapClean, Update_Lane or
                // Unused_Ctrl hides it.
                if (missingLap && MissingLap.Visibility == Visibility.Hidden)
                {
                    MissingLap.Visibility = Visibility.Visible;
                }
                // With a lap gap, both trend arrows are hidden and the gap is shown in gray.
                // Otherwise Distancerduced picks Reduce in green when true and Improve in red when
                // false, and the time delay is shown.
                if (drvPointer.LapDistManche != 0)
                {
                    Improve.Visibility = Visibility.Hidden;
                    Reduce.Visibility = Visibility.Hidden;
                    PanelDelay.ContentForeground = new SolidColorBrush(Color.FromRgb(130, 130, 130));
                    PanelDelay.ContentText = "- " + drvPointer.LapDistManche.ToString()+ DAT_Global.dict[(object)"txtHIDE_COLOR"].ToString();
                }
                else
                {
                    if (drvPointer.Distancerduced) // Se meno
                    {
                        Improve.Visibility = Visibility.Hidden;
                        Reduce.Visibility = Visibility.Visible;
                        PanelDelay.ContentForeground = new SolidColorBrush(System.Windows.Media.Colors.Green);
                    }
                    else // Se più - preferito rosso per tutti
                    {
                        PanelDelay.ContentForeground = new SolidColorBrush(System.Windows.Media.Colors.Red);
                        Improve.Visibility = Visibility.Visible;
                        Reduce.Visibility = Visibility.Hidden;
                    }

                    PanelDelay.ContentText = "- " + DAT_Global.Log.PrintDatetime(drvPointer.mancheDelay);
				}
				PanelProjection.ContentText = drvPointer.ProjectionLaps.ToString();
				PanelProjManche.ContentText = drvPointer.ProjManche.ToString();

				PanelAverage.ContentText = DAT_Global.Log.PrintDatetime(drvPointer.AvgManche[currLane]);
                
                // The red border marks a fresh lap. The race status is captured when this action
                // runs. After a 3000 ms sleep, a background thread queues the revert to gray
                // unless that captured status was EndManche, in which case the border stays red.
                Rect_Background.Stroke = new SolidColorBrush(Colors.Red);

                //create threadand set background to gray after some second
                DAT_Global.RaceStatus statoCorrente = DAT_Global.stato;
                Thread th = new Thread(() =>
                {
                    // A background thread does not keep the process alive while it sleeps.
                    Thread.CurrentThread.IsBackground = true;
                    Thread.Sleep(3000);
                    this.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        if(statoCorrente != DAT_Global.RaceStatus.EndManche) 
                            Rect_Background.Stroke = new SolidColorBrush(Colors.DarkGray);//Grigio
                    }));
                });
                th.Start();
            }));
        }
        /// <summary>
        /// Puts the reaction time in the last-lap label; the next Update or Update_Lane overwrites
        /// it.
        /// </summary>
        public void Reaction(DateTime reactionTime)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                LBL_Last.Content = DAT_Global.Log.PrintDatetime(reactionTime);
            }));
        }
        public void PenaltyFlag(string status)
        {
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                _ = status == DAT_Global.dict[(object)"txtNonRIT"].ToString();
            }));
        }
        /// <summary>
        /// The lane index is the number the constructor wrote into LaneNum, minus one, so lane 1
        /// reads Best_Laps[0]. A zero time of day means no best yet and becomes DateTime.MaxValue,
        /// which compares above any recorded lap.
        /// </summary>
        public DateTime getTime()
        {
            DateTime tmp = drvPointer.Best_Laps[Convert.ToInt32(LaneNum.Content) - 1];
            if (tmp.TimeOfDay.TotalMilliseconds == 0)
            {
                tmp = DateTime.MaxValue;
            }

            return tmp;
        }
        /// <summary>
        /// Invoke blocks until the UI thread applies the gray stroke; when called on the UI thread
        /// it runs inline.
        /// </summary>
        public void Reset()
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                Rect_Background.Stroke = new SolidColorBrush(Colors.DarkGray);//Grigio
            }));
        }
        public void LoadName(string Name, string Family)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
            }));
        }
        /// <summary>
        /// Opens at most one results window, and only when registered. The Closed handler clears
        /// FlWindow so a later click can open another. The window sits 100 units right of and below
        /// the owner window's top-left corner.
        /// </summary>
        private void ResultsView(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (DAT_Global.RegData.Registered == true && FlWindow == null)
            {
                FlWindow = new FloatingWindow(this, drvPointer);
                FlWindow.Owner = System.Windows.Window.GetWindow(this);
                var w = System.Windows.Window.GetWindow(this);

                FlWindow.Left = w.Left+100;
                FlWindow.Top = w.Top + 100;
                FlWindow.Closed += (s, h) =>
                {
                    FlWindow = null;
                };
                FlWindow.Show();
            }
        }

        private void MissingLapClean(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            MissingLap.Visibility = Visibility.Hidden;
        }

        public void UpdateGauge(double Percent, double Consumption, int Laps)
        {
            GaugeView.Update(Percent, Consumption, Laps);
        }

        /// <summary>
        /// Does nothing when there are no team drivers, when a picker is already open, or when the
        /// label text is not one of the team drivers. A selection updates the label and writes the
        /// chosen index into DriversIndex at the lane number minus one.
        /// </summary>
        private void Change_Driver(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {

            if (drvPointer == null || drvPointer.TeamDrivers == null || drvPointer.TeamDrivers.Count == 0)
            {
                return;
            }
            string v = LBL_Driver.Content?.ToString();
            int i = drvPointer.TeamDrivers.IndexOf(v);
            if(DriversWindow != null)
            {
                return;
            }
            if (i < 0)
            {
                return;
            }
            DriversWindow = new ViewDriver(drvPointer.TeamDrivers, i);

            DriversWindow.DriverSelected += (s, index) =>
            {
                LBL_Driver.Content = drvPointer.TeamDrivers[index];
                drvPointer.DriversIndex[Convert.ToInt16(LaneNum.Content.ToString()) - 1] = index;
            };

            // Clearing the field on close lets the next click open a new picker.
            DriversWindow.Closed += (s, h) =>
            {

                DriversWindow = null;
            };
            DriversWindow.Owner = System.Windows.Window.GetWindow(this);

            // Get screen position of the label
            System.Windows.Point screenPos = LBL_Driver.PointToScreen(new System.Windows.Point(0, 0));

            // Get monitor DPI
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(LBL_Driver);
            double scaleX = dpi.DpiScaleX; // e.g., 1.25 for 125%
            double scaleY = dpi.DpiScaleY;

            // Calculate window size
            DriversWindow.Measure(new Size(Double.PositiveInfinity, Double.PositiveInfinity));
            DriversWindow.Arrange(new Rect(DriversWindow.DesiredSize));
            DriversWindow.UpdateLayout();

            // Position window aligned to left of label, adjust for DPI
            DriversWindow.Left = (screenPos.X / scaleX) - DriversWindow.ActualWidth;
            // Dividing device pixels by the DPI scale gives WPF units. For example, at 125% a
            // label at screen point 1000, 500 and a 200 by 300 window give Left 800 − 200 = 600
            // and Top 400 − 150 = 250. The window's right edge then meets the label's left edge,
            // and the window is centred on the label's top.
            DriversWindow.Top = (screenPos.Y / scaleY) - (DriversWindow.ActualHeight / 2);

            DriversWindow.Show();

            return;
        }
    }
}

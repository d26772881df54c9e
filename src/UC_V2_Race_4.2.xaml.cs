/*
 * Shows one lane's live race data in a WPF user control: lane number and colour, position in the
 * manche, lap counts with added or removed laps, last, best and average lap times, the gap,
 * projections and a fuel gauge. Update_Lane fills every panel on the calling thread and stores the
 * driver in drvPointer. Update, UpdateMancheRank, Reaction, PenaltyFlag and Unused_Ctrl queue
 * their changes on the control's dispatcher, so they can be called from other threads. Update
 * reads most values through drvPointer, so that field must be set, by Update_Lane or DrvPointer,
 * before the first lap arrives. Mouse handlers open a results window and a team-driver picker, at
 * most one of each per control.
 */
using NORRELIX.Interfaces;
using System;
using System.Linq;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;

namespace NORRELIX
{
    /// <summary>
    /// Interaction logic for UC_V2_Race_4.xaml
    /// </summary>
    public partial class UC_V2_Race_4 : UserControl, UC_V2_Race_IF
    {
        /// <summary>
        /// The open results window, or null when none is open.
        /// </summary>
        private FloatingWindow FlWindow;
        /// <summary>
        /// Driver shown in this lane. Update and GetTime dereference it without a null check, and
        /// Change_Driver returns early while it is null.
        /// </summary>
        public DAT_Driver_in_Race drvPointer;
        public string Tag = "";
        public DAT_Driver_in_Race DrvPointer { get => drvPointer; set => drvPointer = value; }
        /// <summary>
        /// The open team-driver picker, or null; while it is set, Change_Driver opens no second
        /// one.
        /// </summary>
        private ViewDriver DriversWindow;

        /// <summary>
        /// Lane is shown as given, and GetTime and Change_Driver later parse it back as a 1-based
        /// lane index, so it has to be 1 or more. ID_Color sets the label background and, through
        /// ContrastColor, the label's text colour.
        /// </summary>
        public UC_V2_Race_4(int Lane, string ID_Color)
        {
            InitializeComponent();

            LaneNum.Content = Lane.ToString();
            LaneNum.Background = DAT_Global.General.ChangeColor(ID_Color, DAT_Global.CurrentSetting.Gradient);

            Color color;
            // ColorConverter throws on a string it cannot parse, so black is used as the base for
            // the contrast colour instead of failing the constructor.
            try
            {
                color = (Color)ColorConverter.ConvertFromString(ID_Color);
            }
            catch
            {
                color = Colors.Black;
            }
            this.LaneNum.Foreground = DAT_Global.General.ContrastColor(color);

            SetView();
        }
        /// <summary>
        /// Applies the view settings to the optional panels. Update_Lane calls it on every full
        /// refresh, so changed settings show from the next refresh.
        /// </summary>
        void SetView()
        {
            if (DAT_Global.CurrentSetting.ViewGauge) GaugeView.Visibility = Visibility.Visible;
            else GaugeView.Visibility = Visibility.Collapsed;

            if (DAT_Global.CurrentSetting.ViewBBest) this.PanelBestAll.Visibility = Visibility.Visible;
            else this.PanelBestAll.Visibility = Visibility.Collapsed;

            if (DAT_Global.CurrentSetting.ViewPrjM) this.PanelProjManche.Visibility = Visibility.Visible;
            else this.PanelProjManche.Visibility = Visibility.Collapsed;

            // When neither optional panel is shown, the third column gets zero pixels and the
            // first two share the width. Otherwise all three get equal star widths.
            if (DAT_Global.CurrentSetting.ViewBBest || DAT_Global.CurrentSetting.ViewPrjM)
            {
                this.VariableData.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                this.VariableData.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
                this.VariableData.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
            }
            else
            {
                this.VariableData.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                this.VariableData.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
                this.VariableData.ColumnDefinitions[2].Width = new GridLength(0, GridUnitType.Pixel);
            }
        }
        /// <summary>
        /// Rebuilds every panel for drv without a dispatcher call, so it must run on the UI thread.
        /// lane indexes the per-lane arrays: MancheLaps, newLapTimes, Best_Laps, AvgManche,
        /// DriversIndex and the manche corrections.
        /// </summary>
        public void Update_Lane(DAT_Driver_in_Race drv, int lane)
        {
            SetView();

            GaugeView.Update(drv.TankLevel, drv.PercentLastLap, drv.TankProjection);
            this.LBL_posManche.Content = drv.ManchePos.ToString();
            if (DAT_Global.CurrentSetting.IsEndurance)
            {
                this.LBL_Team.Content = drv.Family;
                // Endurance mode shows the team name and the team driver stored in DriversIndex
                // for this lane; a double-click on the name can change the driver.
                this.LBL_Driver.Content = drv.TeamDrivers[drv.DriversIndex[lane]];
            }
            else
            {
                this.LBL_Team.Content = "";
                this.LBL_Driver.Content = drv.Family + " " + drv.Name;
            }
            // Last() throws on an empty sequence, so newLapTimes[lane] needs at least one entry.
            this.LBL_Last.Content = DAT_Global.Log.PrintDatetime(drv.newLapTimes[lane].Last());
            // These are sums over all lanes. If a lap was added or removed on any lane, both lap
            // panels switch to the smaller font to make room for the bracketed corrections.
            int added = drv.ManchesAddLaps.Sum();
            int subtracted = drv.ManchesSubLaps.Sum();
            if (added != 0 || subtracted != 0)
            {
                this.PanelMancheLap.ContentFontSize = 22;
                this.PanelTotalLap.ContentFontSize = 22;
            }
            else
            {
                this.PanelMancheLap.ContentFontSize = 32;
                this.PanelTotalLap.ContentFontSize = 32;
            }
            
            // The value is counted laps minus removed plus added, followed by each non-zero
            // correction in brackets. For example, 10 counted, 2 removed and 1 added gives "9 (2)
            // (1)"; with no corrections it is just "10".
            this.PanelMancheLap.ContentText = (drv.MancheLaps[lane] - drv.ManchesSubLaps[lane] + drv.ManchesAddLaps[lane]).ToString() + (drv.ManchesSubLaps[lane] == 0 ? "" : $" ({drv.ManchesSubLaps[lane]})") + (drv.ManchesAddLaps[lane] == 0 ? "" : $" ({drv.ManchesAddLaps[lane]})");
            this.PanelTotalLap.ContentText = drv.RealTotalLaps.ToString() + (subtracted == 0 ? "" : $" ({subtracted})") + (added == 0 ? "" : $" ({added})");
            
            // A lane best is shown only after more than one lap of this manche; until then it
            // shows N.D.
            if (drv.MancheLaps[lane] > 1)
                this.PanelBestLap.ContentText = DAT_Global.Log.PrintDatetime(drv.Best_Laps[lane]);
            else
                this.PanelBestLap.ContentText = "N.D.";

            // Best over all lanes. Entries with a zero time of day mean no best yet and are
            // dropped, and the rest are ordered by time of day: 00:00, 00:12.345 and 00:11.900
            // give 00:11.900. If nothing is left, MaxValue stands for N.D.
            DateTime TBest = drv.Best_Laps.Where(x => x.TimeOfDay.TotalMilliseconds > 0).OrderBy(x => x.TimeOfDay).DefaultIfEmpty(DateTime.MaxValue).First();
            if (TBest != DateTime.MaxValue)
                this.PanelBestAll.ContentText = DAT_Global.Log.PrintDatetime(TBest);
            else
                this.PanelBestAll.ContentText = "N.D.";
            // Warning icons and trend arrows start hidden after a full refresh. Update and
            // PenaltyFlag show them again as events arrive.
            this.MissingLap.Visibility = Visibility.Hidden;
            this.Penalty.Visibility = Visibility.Hidden;
            this.Increase.Visibility = Visibility.Hidden;
            this.Reduce.Visibility = Visibility.Hidden;
            this.PanelAverage.ContentText = DAT_Global.Log.PrintDatetime(drv.AvgManche[lane]);
            this.PanelDelay.ContentForeground = new SolidColorBrush(Color.FromRgb(130, 130, 130));
            // A non-zero lap gap takes precedence over the time gap.
            if (drv.LapDistManche != 0)
                this.PanelDelay.ContentText = "Dist: " + drv.LapDistManche.ToString() + " Lap";
            else 
                this.PanelDelay.ContentText = DAT_Global.Log.PrintDatetime(drv.mancheDelay);
            this.PanelCategory.ContentText = DAT_Global.CurrentSetting.RaceCat.Category.ToString();
            this.PanelProjection.ContentText = drv.ProjectionLaps.ToString();
            this.PanelProjManche.ContentText = drv.ProjManche.ToString();
            this.LBL_Last.Background = new SolidColorBrush(Colors.Black);
            this.LBL_Last.Foreground = new SolidColorBrush(Colors.Yellow);
            this.Rect_Background.Stroke = new SolidColorBrush(Colors.DarkGray);
            this.PanelBestLap.ContentForeground = new SolidColorBrush(Colors.White);
            // Stored here so later Update calls read this driver. Reset then turns the border grey
            // synchronously.
            drvPointer = drv;
            Reset();
        }
        //------ Clear the load background moto ------//
        public void Unused_Ctrl()
        {
            // Blanks every panel to N.D. drvPointer keeps its value. The gauge is Hidden, not
            // Collapsed, so it keeps its layout space, and SetView in the next Update_Lane shows
            // it again if enabled.
            this.Dispatcher.BeginInvoke((Action)(() => {
                this.LBL_posManche.Content = "N.D.";
                this.LBL_Last.Content = "N.D.";
                this.LBL_Driver.Content = "N.D.";
                this.PanelMancheLap.ContentText = "N.D.";
                this.PanelBestLap.ContentText = "N.D.";
                this.PanelBestLap.Foreground = new SolidColorBrush(Colors.White);
                this.LBL_Team.Content = "N.D.";
                this.PanelBestAll.ContentText = "N.D.";
                this.PanelBestAll.ContentForeground = new SolidColorBrush(Colors.White);
                this.PanelTotalLap.ContentText = "N.D.";
                this.MissingLap.Visibility = Visibility.Hidden;
                this.Penalty.Visibility = Visibility.Hidden;
                this.Increase.Visibility = Visibility.Hidden;
                this.Reduce.Visibility = Visibility.Hidden;
                this.PanelDelay.ContentForeground = new SolidColorBrush(Color.FromRgb(130, 130, 130));
                this.PanelDelay.ContentText = "N.D.";
                this.PanelAverage.ContentText = "N.D.";
                this.PanelProjection.ContentText = "N.D.";
                this.PanelProjManche.ContentText = "N.D.";
                GaugeView.Visibility = Visibility.Hidden;
                this.PanelCategory.ContentText = "N.D.";
                this.LBL_Last.Background = new SolidColorBrush(Colors.Black);
                this.LBL_Last.Foreground = new SolidColorBrush(Colors.Yellow);
                this.Rect_Background.Stroke = new SolidColorBrush(Colors.DarkGray);
                this.PanelBestLap.ContentForeground = new SolidColorBrush(Colors.White);
                // This call runs inside the dispatcher action, and Dispatcher.Invoke runs inline
                // when already on the UI thread, so it does not wait on itself.
                Reset();
            }));
        }
        //Mette il rank uscito all'interno di questo bitmap e scrive la posizione parziale in manche.
        public void UpdateMancheRank(int rank)
        {
            // Queued asynchronously, so a rank computed on another thread can be posted without
            // blocking.
            this.Dispatcher.BeginInvoke((Action)(() => //lancio thread in ui.
            {
                this.LBL_posManche.Content = rank.ToString();
            }));
        }

        //------ Mostra a video il tempo giro, colora in giallo se è un miglior giro della macchina n esima ------//
        public void Update(int currLane, bool best, bool missingLap, DAT_Driver_in_Race CurDrv)
        {
            // Lap counts come from CurDrv, while the last lap, bests, gap, projections and average
            // come from drvPointer. currLane indexes the per-lane arrays of both.
            Dispatcher.BeginInvoke((Action)(() => //lancio thread in ui.
            {
                this.LBL_Last.Content = DAT_Global.Log.PrintDatetime(drvPointer.newLapTimes[currLane].Last());

                int added = CurDrv.ManchesAddLaps.Sum();
                int subtracted = CurDrv.ManchesSubLaps.Sum();
                if (added != 0 || subtracted != 0)
                {
                    this.PanelMancheLap.ContentFontSize = 22;
                    this.PanelTotalLap.ContentFontSize = 22;
                }
                else
                {
                    this.PanelMancheLap.ContentFontSize = 32;
                    this.PanelTotalLap.ContentFontSize = 32;
                }
                this.PanelMancheLap.ContentText = (CurDrv.MancheLaps[currLane] - CurDrv.ManchesSubLaps[currLane] + CurDrv.ManchesAddLaps[currLane]).ToString() + (CurDrv.ManchesSubLaps[currLane] == 0 ? "" : $" ({CurDrv.ManchesSubLaps[currLane]})") + (CurDrv.ManchesAddLaps[currLane] == 0 ? "" : $" ({CurDrv.ManchesAddLaps[currLane]})");
                this.PanelTotalLap.ContentText = CurDrv.RealTotalLaps.ToString() + (subtracted == 0 ? "" : $" ({subtracted})") + (added == 0 ? "" : $" ({added})");
                

                // A true best means the lap just finished is the new lane best: it is copied into
                // the best panel in green, and the last-lap label flips to black on yellow.
                // Otherwise only the colours are restored, and the best text keeps its earlier
                // value.
                if (best)
                {
                    this.PanelBestLap.ContentForeground = new SolidColorBrush(Colors.Green);
                    this.PanelBestLap.ContentText = DAT_Global.Log.PrintDatetime(drvPointer.newLapTimes[currLane].Last());
                    this.LBL_Last.Background = new SolidColorBrush(Colors.Yellow);
                    this.LBL_Last.Foreground = new SolidColorBrush(Colors.Black);
                }
                else
                {
                    this.PanelBestLap.ContentForeground = new SolidColorBrush(Colors.White);
                    this.LBL_Last.Background = new SolidColorBrush(Colors.Black);
                    this.LBL_Last.Foreground = new SolidColorBrush(Colors.Yellow);
                }

                DateTime TBest = this.drvPointer.Best_Laps.Where(x => x.TimeOfDay.TotalMilliseconds > 0).OrderBy(x => x.TimeOfDay).DefaultIfEmpty(DateTime.MaxValue).First();
                if (TBest != DateTime.MaxValue)
                    this.PanelBestAll.ContentText = DAT_Global.Log.PrintDatetime(TBest);
                else
                    this.PanelBestAll.ContentText = "N.D.";
                
                // The missing-lap icon is only turned on here. It stays until it is clicked
                // (MissingLapClean), or until Update_Lane or Unused_Ctrl hides it.
                if (missingLap && this.MissingLap.Visibility == Visibility.Hidden)
                    this.MissingLap.Visibility = Visibility.Visible;
                // A lap gap is shown in grey with no arrow. Otherwise the time gap is shown, green
                // with the Reduce arrow when Distancerduced is true and red with the Increase
                // arrow when it is false.
                if (drvPointer.LapDistManche != 0)
                {
                    this.Increase.Visibility = Visibility.Hidden;
                    this.Reduce.Visibility = Visibility.Hidden;
                    this.PanelDelay.ContentForeground = new SolidColorBrush(Color.FromRgb(130, 130, 130));
                    this.PanelDelay.ContentText = "Dist: " + drvPointer.LapDistManche.ToString() + " Lap";
                }
                else
                {
                    if (drvPointer.Distancerduced)
                    {
                        this.Increase.Visibility = Visibility.Hidden;
                        this.Reduce.Visibility = Visibility.Visible;
                        this.PanelDelay.ContentForeground = new SolidColorBrush(Colors.Green);
                    }
                    else
                    {
                        this.PanelDelay.ContentForeground = new SolidColorBrush(Colors.Red);
                        this.Increase.Visibility = Visibility.Visible;
                        this.Reduce.Visibility = Visibility.Hidden;
                    }
                    this.PanelDelay.ContentText = "Dist: " + DAT_Global.Log.PrintDatetime(drvPointer.mancheDelay);
                }
                
                this.PanelProjection.ContentText = drvPointer.ProjectionLaps.ToString();
                this.PanelProjManche.ContentText = drvPointer.ProjManche.ToString();
                this.PanelAverage.ContentText = DAT_Global.Log.PrintDatetime(drvPointer.AvgManche[currLane]);
                // The red border marks the lane that just completed a lap; a background thread
                // turns it grey again after three seconds.
                this.Rect_Background.Stroke = new SolidColorBrush(Colors.Red);
                // The state is captured when this action runs, not when the three seconds end. If
                // it was EndManche at that moment, the border stays red.
                DAT_Global.RaceStatus statoCorrente = DAT_Global.stato; //Evito di capire se è stato colpito dal nuovo stato
                new System.Threading.Thread(delegate ()
                {
                    // A background thread does not keep the process alive, so a pending sleep
                    // cannot block exit.
                    System.Threading.Thread.CurrentThread.IsBackground = true;
                    System.Threading.Thread.Sleep(3000);
                    // The sleep blocks only this extra thread. The colour change goes back through
                    // the dispatcher because WPF controls may only be changed on their own thread.
                    this.Dispatcher.BeginInvoke((Action)(() => //lancio thread in ui.
                    {
                        if (statoCorrente != DAT_Global.RaceStatus.EndManche)
                        {
                            this.Rect_Background.Stroke = new SolidColorBrush(Colors.DarkGray);
                        }
                    }));
                }).Start();
            }));
        }
        //------ Mostra a video nella label il tempo di reazione ------//
        public void Reaction(DateTime reactionTime)
        {
            // Overwrites the last-lap label until the next Update or Update_Lane writes a lap time
            // there.
            Dispatcher.BeginInvoke((Action)(() => //lancio thread in ui.
            {
                this.LBL_Last.Content = DAT_Global.Log.PrintDatetime(reactionTime);
            }));
        }
        //------ Mostra a video il simbolo di avviso gara in penalty ------//
        public void PenaltyFlag(String status) {
            Dispatcher.BeginInvoke((Action)(() => //lancio thread in ui.
            {
                // Only the exact string "Penalty" shows the icon; any other value, including null,
                // hides it.
                if (status == "Penalty") {
                    Penalty.Visibility = Visibility.Visible;                
                } else {
                    Penalty.Visibility = Visibility.Hidden;
                }
            }));
        }
        /// <summary>
        /// Reads LaneNum, so it must run on the UI thread. It indexes Best_Laps with the lane
        /// number minus one. A zero time of day means no best yet and becomes DateTime.MaxValue, so
        /// such lanes sort after every real time.
        /// </summary>
        public DateTime GetTime()
        {
            DateTime result = drvPointer.Best_Laps[Convert.ToInt32(LaneNum.Content) - 1];
            if (result.TimeOfDay.TotalMilliseconds == 0) result = DateTime.MaxValue;
            return result;
        }
        //------ Ritorna la bg a normale ------//
        public void Reset()
        {
            // Dispatcher.Invoke is synchronous, so callers on other threads wait until the border
            // is grey.
            this.Dispatcher.Invoke((Action)(() =>
            {
                this.Rect_Background.Stroke = new SolidColorBrush(Colors.DarkGray);
            }));
        }
        public void LoadName(string Name, string Family)
        {
            this.Dispatcher.Invoke((Action)(() =>
            {
            }));
        }
        /// <summary>
        /// Opens only when DAT_Global.RegData.Registered is set and no results window is open. The
        /// window is owned by the control's window and placed 100 units right of and below that
        /// window's top-left corner.
        /// </summary>
        private void ResultsView(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (DAT_Global.RegData.Registered && FlWindow == null)
            {
                FlWindow = new FloatingWindow(this, drvPointer);
                FlWindow.Owner = Window.GetWindow(this);
                var baseFormWindow = Window.GetWindow(this);
                // Correzione posizione
                FlWindow.Left = baseFormWindow.Left + 100;
                FlWindow.Top = baseFormWindow.Top + 100;

                // Clearing the field on close lets the next double-click open a new window.
                FlWindow.Closed += delegate (object s, EventArgs args)
                {
                    FlWindow = null;
                };

                FlWindow.Show();
            }
        }

        private void MissingLapClean(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.MissingLap.Visibility = Visibility.Hidden;
        }
        /// <summary>
        /// Passes the values straight to the gauge without a dispatcher call, so it must run on the
        /// UI thread.
        /// </summary>
        public void UpdateGauge(double Percent, double Consumption, int Laps)
        {
            this.GaugeView.Update(Percent, Consumption, Laps);
        }
        /// <summary>
        /// Opens the picker at the driver whose name is on the label. The label text is looked up
        /// in TeamDrivers, and a text that is not found returns without opening anything.
        /// </summary>
        private void Change_Driver(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (drvPointer == null || drvPointer.TeamDrivers == null || drvPointer.TeamDrivers.Count == 0)
                return;

            string current = LBL_Driver.Content?.ToString();
            int currentIndex = drvPointer.TeamDrivers.IndexOf(current);

            // Se è già aperta, non fare nulla
            if (DriversWindow != null)
                return;

            if (currentIndex < 0)
                return;

            // Crea e salva la finestra
            DriversWindow = new ViewDriver(drvPointer.TeamDrivers, currentIndex);
            // A selection updates the label and stores the chosen index in DriversIndex at
            // position LaneNum minus one.
            DriversWindow.DriverSelected += (s, index) =>
            {
                LBL_Driver.Content = drvPointer.TeamDrivers[index];
                drvPointer.DriversIndex[Convert.ToInt16(LaneNum.Content.ToString()) - 1] = index;
            };
            DriversWindow.Closed += (s, h) =>
            {
                DriversWindow = null;
            };

            // Obiettivo: mettere la ViewDriver a sinistra e centrata verticalmente
            // rispetto all'elemento LBL_Driver (angolo in alto a sinistra della riga).
            DriversWindow.Owner = Window.GetWindow(this);
            // PointToScreen returns physical pixels, but Window.Left and Top are
            // device-independent units, so the point is divided by the DPI scale. At 150% scaling,
            // a label at screen (960, 300) maps to (640, 200).
            System.Windows.Point topLeftScreen = LBL_Driver.PointToScreen(new System.Windows.Point(0, 0));
            System.Windows.DpiScale dpi = VisualTreeHelper.GetDpi(LBL_Driver);
            double scaleX = dpi.DpiScaleX;
            double scaleY = dpi.DpiScaleY;

            // Forza il calcolo delle dimensioni desiderate prima di usarle
            DriversWindow.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            // Arranging at the desired size gives the window an actual width and height before it
            // is shown, and the placement below needs them. A 200 × 100 window next to the label
            // above gets Left 440 and Top 150, so it is centred on the label's top edge.
            DriversWindow.Arrange(new System.Windows.Rect(DriversWindow.DesiredSize));
            DriversWindow.UpdateLayout();

            // Posiziona a sinistra dell'elemento
            DriversWindow.Left = (topLeftScreen.X / scaleX) - DriversWindow.ActualWidth;

            // Centra verticalmente rispetto alla cella di LBL_Driver
            DriversWindow.Top = (topLeftScreen.Y / scaleY) - (DriversWindow.ActualHeight / 2.0);

            // Shown non-modally, so the owner window stays usable; the Closed handler clears
            // DriversWindow.
            DriversWindow.Show();
        }
    }
}

/*
 * Renders one lane of the race screen from a DRV.DAT_Driver_in_Race record. Update_Lane does a
 * full repaint on the calling thread and stores the record in drvPointer. Update,
 * UpdateMancheRank, Reaction, PenaltyFlag and Unused_Ctrl queue partial repaints through the
 * Dispatcher, so they can be called from other threads. Update reads lap times, best laps and gap
 * from drvPointer but lap counts from its argument, so Update_Lane must have run first. Panel
 * visibility follows DAT_Global.CurrentSetting and is reapplied on each full repaint.
 * Double-clicking the driver name opens a ViewDriver picker whose choice is written back into the
 * driver record.
 */
using DRV = NORRELIX;
using NORRELIX.Interfaces;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per UC_V2_Race_4.xaml
    /// </summary>
    public partial class UC_V2_Race_4  : UserControl, UC_V2_Race_IF
    {
        /// <summary>
        /// Holds the floating results window while it is open; its Closed handler sets it back to
        /// null, which allows one window at a time.
        /// </summary>
        private FloatingWindow FlWindow;
        /// <summary>
        /// This public field has the same name as the inherited FrameworkElement.Tag property and
        /// hides it, so code that holds this control as a FrameworkElement reaches the inherited
        /// property instead.
        /// </summary>
        public string Tag = "";
        /// <summary>
        /// Driver record shown by this lane. Update_Lane and the DrvPointer setter assign it;
        /// Update, GetTime and Change_Driver read it without a null check.
        /// </summary>
        public DRV.DAT_Driver_in_Race drvPointer = null;
        public DRV.DAT_Driver_in_Race DrvPointer
        {
            get { return drvPointer; }
            set { drvPointer = value; }
        }
        /// <summary>
        /// Driver picker window while it is open, otherwise null; Change_Driver refuses to open a
        /// second one while this is set.
        /// </summary>
        ViewDriver DriversWindow = null;

        /// <summary>
        /// The lane number shown in the label is one-based, because GetTime and Change_Driver
        /// subtract 1 from it to index the per-lane arrays.
        /// </summary>
        public UC_V2_Race_4(int Lane, string ID_Color)
        {
            InitializeComponent();

            LaneNum.Content = Lane.ToString();
            LaneNum.Background = DAT_Global.General.ChangeColor(ID_Color, DAT_Global.CurrentSetting.Gradient);
            // Calcolo il colore del testo in base al contrasto con lo sfondo
            Color bgColor;
            // ColorConverter throws on a string it cannot parse; the catch falls back to black, so
            // the text colour is then the contrast of black rather than of the real background.
            try
            {
                bgColor = (Color)ColorConverter.ConvertFromString(ID_Color);
            }
            catch
            {
                bgColor = Colors.Black;
            }
            LaneNum.Foreground = DAT_Global.General.ContrastColor(bgColor);
            // Applies the visibility settings once here, so the panel matches the settings before
            // any driver data arrives.
            SetView();
        }

        /// <summary>
        /// Shows or collapses the gauge and the two optional panels, then sizes the columns. With
        /// both optional panels hidden the third column gets width 0 and the two remaining columns
        /// split the space; if either is shown, all three columns stay equal.
        /// </summary>
        private void SetView()
        {
            if (DAT_Global.CurrentSetting.ViewGauge)
            {
                GaugeView.Visibility = Visibility.Visible;
            }
            else
            {
                GaugeView.Visibility = Visibility.Collapsed;
            }

            if (DAT_Global.CurrentSetting.ViewBBest)
            {
                PanelBestAll.Visibility = Visibility.Visible;
            }
            else
            {
                PanelBestAll.Visibility = Visibility.Collapsed;
            }

            if (DAT_Global.CurrentSetting.ViewPrjM)
            {
                PanelProjManche.Visibility = Visibility.Visible;
            }
            else
            {
                PanelProjManche.Visibility = Visibility.Collapsed;
            }

            // Example: ViewBBest false and ViewPrjM true keeps three columns, so the cell of
            // PanelBestAll at row 1, column 2 stays empty beside the visible projection panel.
            if (DAT_Global.CurrentSetting.ViewBBest || DAT_Global.CurrentSetting.ViewPrjM)
            {
                //scala per minor lunghezza columns
                VariableData.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                VariableData.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);
                VariableData.ColumnDefinitions[2].Width = new GridLength(1, GridUnitType.Star);
            }
            else
            {
                //scala per maggiore lunghezza columns
                VariableData.ColumnDefinitions[0].Width = new GridLength(1, GridUnitType.Star);
                VariableData.ColumnDefinitions[1].Width = new GridLength(1, GridUnitType.Star);              
                VariableData.ColumnDefinitions[2].Width = new GridLength(0);
            }
        }

        /// <summary>
        /// Full repaint with no Dispatcher call, so it must run on the UI thread. The lane argument
        /// indexes the per-lane lists, and Last() throws InvalidOperationException when
        /// newLapTimes[lane] is empty.
        /// </summary>
        public void Update_Lane(DRV.DAT_Driver_in_Race drv, int lane)
        {
            SetView();

            GaugeView.Update(drv.TankLevel, drv.PercentLastLap, drv.TankProjection);
            LBL_posManche.Content = drv.ManchePos.ToString();

            if(DAT_Global.CurrentSetting.IsEndurance)//endurance
            {
                LBL_Team.Content = drv.Family;
                // Endurance mode uses the family field as the team label and shows the entry of
                // TeamDrivers stored in DriversIndex for this lane.
                LBL_Driver.Content = drv.TeamDrivers[drv.DriversIndex[lane]];
            }
            else//Standard e Event Race
            {
                LBL_Team.Content = "";
                LBL_Driver.Content = drv.Family + " " + drv.Name;
            }
            
            LBL_Last.Content = DAT_Global.Log.PrintDatetime(drv.newLapTimes[lane].Last());

            // These sums cover every lane, so an added or removed lap in any lane shrinks both
            // counters to 22 points, leaving room for the bracketed suffixes.
            int nGiriAgg = drv.ManchesAddLaps.Sum();
            int nGiriSub = drv.ManchesSubLaps.Sum();

            /*full = 32
             * black = 22*/
            if (nGiriAgg != 0 || nGiriSub != 0)
            {
                PanelMancheLap.ContentFontSize = 22;
                PanelTotalLap.ContentFontSize = 22;
            }
            else
            {
                PanelMancheLap.ContentFontSize = 32;
                PanelTotalLap.ContentFontSize = 32;
            }

            // Shows MancheLaps minus the removed laps plus the added laps, followed by the
            // adjustments. Example: MancheLaps 20, Sub 2, Add 1 gives 19, then "(-2)", then
            // "(+1)", so the text is "19(-2)(+1)".
            PanelMancheLap.ContentText = (drv.MancheLaps[lane] - drv.ManchesSubLaps[lane] + drv.ManchesAddLaps[lane]) 
                + (drv.ManchesSubLaps[lane] != 0 ? "(-"+ drv.ManchesSubLaps[lane] + ")" : "") 
                + (drv.ManchesAddLaps[lane] != 0 ? "(+" + drv.ManchesAddLaps[lane] + ")" : "");

            // The total uses the summed adjustments of all lanes. Example: RealTotalLaps 45 and
            // nGiriSub 3 gives "45(-3)".
            PanelTotalLap.ContentText = drv.RealTotalLaps
                + (nGiriSub != 0 ? "(-"+ nGiriSub + ")" : "")
                + (nGiriAgg != 0 ? "(+" + nGiriAgg + ")" : "");

            // A best lap is shown only after more than one lap in this lane; otherwise the dash
            // placeholder is shown.
            if (drv.MancheLaps[lane] > 1)
            {
                PanelBestLap.ContentText = DAT_Global.Log.PrintDatetime(drv.Best_Laps[lane]);
            }
            else
            {
                PanelBestLap.ContentText = "- - - - - :- - -";
            }

            //calcolo della stampa del best all tra i valori del tempo superiori a 0
            DateTime minTimeAll = drv.Best_Laps.Where(x => x.TimeOfDay.TotalMilliseconds > 0).OrderBy(x => x.TimeOfDay).FirstOrDefault();

            // Entries with a zero time of day are filtered out before ordering, and the order uses
            // the time of day only. If nothing is left, FirstOrDefault returns default(DateTime).
            // That value, and MaxValue, both show the placeholder.
            if (minTimeAll != default(DateTime) && minTimeAll != DateTime.MaxValue)
            {
                PanelBestAll.ContentText = DAT_Global.Log.PrintDatetime(minTimeAll);
            }
            else
            {
                PanelBestAll.ContentText = "- - - - - :- - -";
            }

            // A full repaint clears all four flags; only Update, PenaltyFlag and the double-click
            // handler change them afterwards.
            MissingLap.Visibility = Visibility.Hidden;
            Penalty.Visibility = Visibility.Hidden;
            Increase.Visibility = Visibility.Hidden;
            Reduce.Visibility = Visibility.Hidden;

            PanelAverage.ContentText = DAT_Global.Log.PrintDatetime(drv.AvgManche[lane]);

            PanelDelay.ContentForeground = new SolidColorBrush(Color.FromRgb(130, 130, 130));
            // At one lap or more behind, the gap is shown in laps ("Giri"), with the sector
            // fraction when UseSectorGap is set. Example: 2 laps and 0.5 gives "+ 2 Giri 0.500
            // settori", with the decimal separator of the current culture. Below one lap the time
            // delay is shown.
            if (drv.LapDistManche >= 1)
            {
                PanelDelay.ContentText = DAT_Global.CurrentSetting.UseSectorGap ? "+ " + drv.LapDistManche + " Giri " + drv.SectorDistManche.ToString("0.000") + " settori" : "+ " + drv.LapDistManche + " Giri";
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
            this.Rect_Background.Stroke = new SolidColorBrush(Colors.DarkGray);
            PanelBestLap.ContentForeground = new SolidColorBrush(Colors.White);
            // Stores the record that later Update calls read from.
            drvPointer = drv;

            // The border is already gray from the line above; Dispatcher.Invoke called from the UI
            // thread runs Reset inline.
            Reset();
        }
        /// <summary>
        /// Blanks every field of a lane that has no driver and clears the highlights and flags. The
        /// gauge is Hidden rather than Collapsed, so it keeps its space in the layout. drvPointer
        /// is left unchanged.
        /// </summary>
        public void Unused_Ctrl()
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                LBL_posManche.Content = "-";
                LBL_Last.Content = "-";
                LBL_Driver.Content = "-";
                PanelMancheLap.ContentText = "-";
                PanelBestLap.ContentText = "-";
                PanelBestLap.Foreground = new SolidColorBrush(Colors.White);
                LBL_Team.Content = "-";
                PanelBestAll.ContentText = "-";
                PanelBestAll.ContentForeground = new SolidColorBrush(Colors.White);
                PanelTotalLap.ContentText = "-";
                MissingLap.Visibility = Visibility.Hidden;
                Penalty.Visibility = Visibility.Hidden;
                Increase.Visibility = Visibility.Hidden;
                Reduce.Visibility = Visibility.Hidden;
                PanelDelay.ContentForeground = new SolidColorBrush(Color.FromRgb(130, 130, 130));
                PanelDelay.ContentText = "-";
                PanelAverage.ContentText = "-";
                PanelProjection.ContentText = "-";
                PanelProjManche.ContentText = "-";
                GaugeView.Visibility = Visibility.Hidden;
                PanelCategory.ContentText = "-";
                
                LBL_Last.Background = new SolidColorBrush(Colors.Black);
                LBL_Last.Foreground = new SolidColorBrush(Colors.Yellow);
                this.Rect_Background.Stroke = new SolidColorBrush(Colors.DarkGray);
                PanelBestLap.ContentForeground = new SolidColorBrush(Colors.White);

                Reset();
            }));
        }
        /// <summary>
        /// Queues the new position, so it can be called from a non-UI thread.
        /// </summary>
        public void UpdateMancheRank(int rank)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                LBL_posManche.Content = rank.ToString();
            }));
        }
        /// <summary>
        /// Per-lap update, queued on the Dispatcher. When best is true the last-lap label turns
        /// black on yellow, and the best-lap panel turns green and shows the lap just completed.
        /// Otherwise both go back to their normal colours.
        /// </summary>
        public void Update(int currLane, bool best, bool missingLap, DRV.DAT_Driver_in_Race CurDrv)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                LBL_Last.Content = DAT_Global.Log.PrintDatetime(drvPointer.newLapTimes[currLane].Last());
                int nGiriAgg = CurDrv.ManchesAddLaps.Sum();
                int nGiriSub = CurDrv.ManchesSubLaps.Sum();

                /*full = 32
                 * black = 22*/
                if (nGiriAgg != 0 || nGiriSub != 0)
                {
                    PanelMancheLap.ContentFontSize = 22;
                    PanelTotalLap.ContentFontSize = 22;
                }
                else
                {
                    PanelMancheLap.ContentFontSize = 32;
                    PanelTotalLap.ContentFontSize = 32;
                }

                // Like Update_Lane, this count adds the added laps back. Example: MancheLaps 20,
                // Sub 2, Add 1 gives 19, so the text is "19(-2)(+1)".
                PanelMancheLap.ContentText = (CurDrv.MancheLaps[currLane] - CurDrv.ManchesSubLaps[currLane] + CurDrv.ManchesAddLaps[currLane])
                    + (CurDrv.ManchesSubLaps[currLane] != 0 ? "(-" + CurDrv.ManchesSubLaps[currLane] + ")" : "")
                    + (CurDrv.ManchesAddLaps[currLane] != 0 ? "(+" + CurDrv.ManchesAddLaps[currLane] + ")" : "");

                PanelTotalLap.ContentText = CurDrv.RealTotalLaps
                    + (nGiriSub != 0 ? "(-" + nGiriSub + ")" : "")
                    + (nGiriAgg != 0 ? "(+" + nGiriAgg + ")" : "");

                if (best)
                {
                    PanelBestLap.ContentForeground = new SolidColorBrush(Colors.Green);
                    PanelBestLap.ContentText = DAT_Global.Log.PrintDatetime(drvPointer.newLapTimes[currLane].Last());
                    LBL_Last.Background = new SolidColorBrush(Colors.Yellow);
                    LBL_Last.Foreground = new SolidColorBrush(Colors.Black);
                }
                else
                {
                    PanelBestLap.ContentForeground = new SolidColorBrush(Colors.White);
                    LBL_Last.Background = new SolidColorBrush(Colors.Black);
                    LBL_Last.Foreground = new SolidColorBrush(Colors.Yellow);
                }

                 //calcolo della stampa del best all tra i valori del tempo superiori a 0
                DateTime minTimeAll = drvPointer.Best_Laps.Where(x => x.TimeOfDay.TotalMilliseconds > 0).OrderBy(x => x.TimeOfDay).FirstOrDefault();

                if (minTimeAll != default(DateTime) && minTimeAll != DateTime.MaxValue)
                {
                    PanelBestAll.ContentText = DAT_Global.Log.PrintDatetime(minTimeAll);
                }
                else
                {
                    PanelBestAll.ContentText = "- - - - - :- - -";
                }

                // The missing-lap icon is only ever turned on here. A false missingLap does not
                // hide it; only a double-click on the icon or the next Update_Lane hides it.
                if (missingLap && MissingLap.Visibility == Visibility.Hidden)
                {
                    MissingLap.Visibility = Visibility.Visible;
                }
                // At one lap or more behind, both arrows are hidden and the text is gray.
                // Otherwise Distancerduced picks the green down arrow or the red up arrow, and the
                // time delay gets a "+" prefix.
                if (drvPointer.LapDistManche >= 1)
                {
                    Increase.Visibility = Visibility.Hidden;
                    Reduce.Visibility = Visibility.Hidden;
                    PanelDelay.ContentForeground = new SolidColorBrush(Color.FromRgb(130, 130, 130));
                    PanelDelay.ContentText = DAT_Global.CurrentSetting.UseSectorGap ? "+ " + drvPointer.LapDistManche + " Giri " + drvPointer.SectorDistManche.ToString("0.000") + " settori" : "+ " + drvPointer.LapDistManche + " Giri";
                }
                else
                {
                    if (drvPointer.Distancerduced)
                    {
                        Increase.Visibility = Visibility.Hidden;
                        Reduce.Visibility = Visibility.Visible;
                        PanelDelay.ContentForeground = new SolidColorBrush(Colors.Green);
                    }
                    else
                    {
                        PanelDelay.ContentForeground = new SolidColorBrush(Colors.Red);
                        Increase.Visibility = Visibility.Visible;
                        Reduce.Visibility = Visibility.Hidden;
                    }
                    PanelDelay.ContentText = "+" + DAT_Global.Log.PrintDatetime(drvPointer.mancheDelay);
                }
                PanelProjection.ContentText = drvPointer.ProjectionLaps.ToString();
                PanelProjManche.ContentText = drvPointer.ProjManche.ToString();
                PanelAverage.ContentText = DAT_Global.Log.PrintDatetime(drvPointer.AvgManche[currLane]);
                // The border turns red on every lap.
                this.Rect_Background.Stroke = new SolidColorBrush(Colors.Red);
                //Rettangolo rosso se la corsa è finita
                DAT_Global.RaceStatus statoCorrente = DAT_Global.stato;

                // The race state is captured before the delay, so the check uses the state at the
                // moment of the lap. If that state was EndManche, the border stays red. A
                // background thread does not keep the process alive at exit.
                new System.Threading.Thread(() => 
                {
                    System.Threading.Thread.CurrentThread.IsBackground = true;
                    System.Threading.Thread.Sleep(3000);
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if(statoCorrente != DAT_Global.RaceStatus.EndManche)
                        {
                            this.Rect_Background.Stroke = new SolidColorBrush(Colors.DarkGray);
                        }          
                    }));
                }).Start();
            }));
        }
        /// <summary>
        /// Temporarily puts the reaction time in the last-lap label, where the next lap time
        /// overwrites it.
        /// </summary>
        public void Reaction(DateTime reactionTime)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                LBL_Last.Content = DAT_Global.Log.PrintDatetime(reactionTime);
            }));
        }
        /// <summary>
        /// Only the exact, case-sensitive string "true" shows the flag; every other value, null
        /// included, hides it.
        /// </summary>
        public void PenaltyFlag(string status)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {

                if (status == "true")
                {
                    Penalty.Visibility = Visibility.Visible;
                }
                else
                {
                    Penalty.Visibility = Visibility.Hidden;
                }

            }));
        }
        /// <summary>
        /// Uses the lane label minus one as the index; for example, label "3" reads Best_Laps[2]. A
        /// zero time becomes MaxValue, so a lane with no best lap compares greater than any real
        /// time.
        /// </summary>
        public DateTime GetTime()
        {
            DateTime BestLap = drvPointer.Best_Laps[Convert.ToInt32(LaneNum.Content) - 1];
            if (BestLap.TimeOfDay.TotalMilliseconds == 0)
            {
                BestLap = DateTime.MaxValue;
            }
            return BestLap;
        }

        /// <summary>
        /// Uses a synchronous Invoke, so the caller waits until the border has been reset.
        /// </summary>
        public void Reset() {
            this.Dispatcher.Invoke((Action)(() => {
                this.Rect_Background.Stroke = new SolidColorBrush(Colors.DarkGray);
            }));
        }

        public void LoadName(string Name, string Family)
        {
            this.Dispatcher.Invoke((Action)(() => {
            }));
        }
        private void ResultsView(object sender, MouseButtonEventArgs e)
        {
            if (DAT_Global.RegData.Registered && FlWindow == null)
            {
                FlWindow = new FloatingWindow(this, this.drvPointer);
                FlWindow.Owner = Window.GetWindow(this);
                Window OwnerWindow = Window.GetWindow(this);
                FlWindow.Left = OwnerWindow.Left + 100;
                FlWindow.Top = OwnerWindow.Top + 100;
                FlWindow.Closed += (s, args) => FlWindow = null;
                FlWindow.Show();
            }
        }
        /// <summary>
        /// Double-clicking the warning icon acknowledges it and hides it until the next missing lap
        /// is reported.
        /// </summary>
        private void MissingLapClean(object sender, MouseButtonEventArgs e)
        {
            MissingLap.Visibility = Visibility.Hidden; ;
        }

        /// <summary>
        /// Passes the values straight to the gauge without a Dispatcher call, so the caller must be
        /// on the UI thread.
        /// </summary>
        public void UpdateGauge(double Percent, double Consumption, int Laps)
        {
            GaugeView.Update(Percent, Consumption, Laps);
        }

        /// <summary>
        /// Finds the current driver by matching the label text against TeamDrivers. When the text
        /// is not in the list, for example the "Family Name" label of a standard race, nothing
        /// opens. drvPointer must already be set by Update_Lane.
        /// </summary>
        private void Change_Driver(object sender, MouseButtonEventArgs e)
        {
            // Evita errori se la lista dei piloti è vuota
            if (drvPointer == null || drvPointer.TeamDrivers == null || drvPointer.TeamDrivers.Count == 0)
                return;

            // Legge il pilota attualmente selezionato come testo
            string currentDriver = LBL_Driver.Content?.ToString();

            // Trova l'indice corrispondente nella lista dei piloti
            int index = drvPointer.TeamDrivers.IndexOf(currentDriver);

            // Se la finestra è già aperta o l'indice non è valido, esci
            if (DriversWindow != null || index < 0)
                return;

            // Crea la finestra passandole la lista e l'indice attuale
            DriversWindow = new ViewDriver(drvPointer.TeamDrivers, index);

            // Quando viene scelto un pilota, aggiorna il testo della label e salva l’indice
            DriversWindow.DriverSelected += (s, idx) =>
            {
                // Records the chosen index in the slot for this lane, which is the label number
                // minus one.
                LBL_Driver.Content = drvPointer.TeamDrivers[idx];
                drvPointer.DriversIndex[Convert.ToInt16(LaneNum.Content.ToString()) - 1] = idx;
            };

            // Quando la finestra viene chiusa, la rimuove dalla memoria
            DriversWindow.Closed += (s, args) => DriversWindow = null;

            // Imposta la finestra corrente come genitore
            DriversWindow.Owner = Window.GetWindow(this);

            // Posiziona la nuova finestra a sinistra della label, come menu a tendina
            Point labelPos = LBL_Driver.PointToScreen(new Point(0, 0));
            // PointToScreen returns device pixels while Left and Top are in device-independent
            // units, so the position is divided by the DPI scale. Example: 300 px at 150% scaling
            // becomes 200 units.
            var dpi = VisualTreeHelper.GetDpi(LBL_Driver);

            double scaleX = dpi.DpiScaleX;
            double scaleY = dpi.DpiScaleY;

            /*GET ACTUAL WIDTH*/
            DriversWindow.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Runs a layout pass before Show so the window size is known when it is placed.
            DriversWindow.Arrange(new Rect(DriversWindow.DesiredSize));
            DriversWindow.UpdateLayout(); // Forza il calcolo se serve ActualWidth/Height

            // Places the window's right edge against the label's left edge and centres it
            // vertically on the label's top. Example: label at (200, 300) and a 150×100 window
            // gives Left 50 and Top 250.
            DriversWindow.Left = labelPos.X / scaleX - DriversWindow.ActualWidth;
            DriversWindow.Top = labelPos.Y / scaleY - DriversWindow.ActualHeight/2;


            // Apre la finestra in modo non modale
            DriversWindow.Show();
        }
    }
}

/*
 * Shows a live ranking window that keeps one reusable row control per driver. The rows sit in an
 * observable collection bound to the list box. RefreshRank runs on the UI thread: it ranks the
 * drivers, then updates, moves, inserts or trims rows so the collection follows rank order. It
 * then rebuilds the side panel of drivers who are waiting for a lane. Clicking a column header
 * flips a static collapse flag on UC_RealTime_Rank, swaps that header for a narrow chevron and
 * asks every row to refresh that column.
 */
using ArduinoUploader.Hardware;
using MaterialDesignThemes.Wpf;
using NORRELIX.Models;
using NORRELIX.plot;
using NORRELIX.windows;
using NORRELIX;
using System;
using System.Collections.Generic;
using System.Linq;
using NORRELIX.StreamDeck;
using System.Collections.ObjectModel;

using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;


namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per FRM_Panel_Rank_V2.xaml
    /// </summary>
    public partial class FRM_Panel_Rank_V2 : Window
    {
        /// <summary>
        /// Rows are reused across refreshes and are kept in ranking order, so index i holds rank i
        /// + 1.
        /// </summary>
        private ObservableCollection<UC_RealTime_Rank> RealTimeRankItems = new ObservableCollection<UC_RealTime_Rank>();

        public FRM_Panel_Rank_V2()
        {
            InitializeComponent();
            // The binding is set once; later refreshes only change the collection's contents.
            LBX_Rank_V2.ItemsSource = RealTimeRankItems;
            // Within this class the lane headers are only rebuilt here and by the lanes toggle, so
            // they follow the lane count and colours that the settings held at that moment.
            UpdateLaneHeaders();
        }

        private void UpdateLaneHeaders()
        {
            // Clear the headers
            SP_LaneHeaders_V2.Children.Clear();

            // When lanes are collapsed, one 45-wide chevron label stands in for every lane header.
            if (UC_RealTime_Rank.CollapseLanes)
            {
                Label lb = new Label
                {
                    Content = new MaterialDesignThemes.Wpf.PackIcon { Kind = MaterialDesignThemes.Wpf.PackIconKind.ChevronDoubleLeft, Width = 16, Height = 16, Foreground = System.Windows.Media.Brushes.LightGray, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center },
                    Width = (double)45,
                    Margin = new Thickness(2, 0, 2, 0),
                    Padding = new Thickness(0),
                    BorderThickness = new Thickness(1),
                    HorizontalContentAlignment = HorizontalAlignment.Center,
                    Background = System.Windows.Media.Brushes.Transparent,
                    Foreground = System.Windows.Media.Brushes.LightGray,
                };

                SP_LaneHeaders_V2.Children.Add(lb);
                return;
            }

            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
            {
                Label lb = new Label
                {
                    Content = "Lane " + (i + 1).ToString(),
                    Width = (double)45,
                    Margin = new Thickness(2, 0, 2, 0),
                    Padding = new Thickness(0),
                    BorderThickness = new Thickness(1),
                    HorizontalContentAlignment = HorizontalAlignment.Center
                };

                // With no lane colours set, the labels keep their default look.
                if (DAT_Global.CurrentSetting.RaceTrack.Color_Lane != null && DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count > 0)
                {
                    // The modulo lets fewer colours cover more lanes, e.g. with 6 lanes and 4
                    // colours, lane 5 (i = 4) uses colour 0.
                    string hex = DAT_Global.CurrentSetting.RaceTrack.Color_Lane[i % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count];
                    // The header gradient gets 8/10 of the configured gradient, e.g. 50 becomes
                    // 40.
                    System.Windows.Media.LinearGradientBrush grad = DAT_Global.General.ChangeColor(hex, DAT_Global.CurrentSetting.Gradient * 8 / 10);
                    lb.Background = grad;
                    // If the hex string cannot be converted, the exception is swallowed and the
                    // label keeps its default foreground, while the background set above stays.
                    try
                    {
                        System.Windows.Media.Color c = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
                        lb.Foreground = DAT_Global.General.ContrastColor(c);
                    }
                    catch { }
                }

                SP_LaneHeaders_V2.Children.Add(lb);
            }
        }





        
        public void Init(string name_win)
        {
            this.Title = name_win;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            NativeResizeHelper.EnableNativeResize(this, thickness: 6);
        }

        public void RefreshRank(bool contentInit, List<object> tmp, List<Heat> activeHeat = null)
        {
            // The work is queued on the UI thread, so this may be called from any thread. The
            // lists are read when the queued action runs, not when the call is made.
            this.Dispatcher.BeginInvoke(new Action(() => {
                var allDrivers = tmp.Cast<DAT_Driver_in_Race>().ToList();
                // The last argument is Duration times the lane count times 1000, e.g. Duration 5
                // on 4 lanes gives 20000.
                List<DAT_Driver_in_Race> lstRealRnk = DAT_Global.General.RankOrder(allDrivers, DAT_Global.CurrentSetting.RaceTrack.FinishLane, 1, DAT_Global.CurrentSetting.Duration * DAT_Global.CurrentSetting.RaceTrack.LaneNumber * 1000);

                // The 1-based positions are captured before any row moves, so each row can be
                // given where it stood before this refresh.
                var oldPositions = new Dictionary<int, int>();
                for (int i = 0; i < RealTimeRankItems.Count; i++)
                {
                    oldPositions[RealTimeRankItems[i].drvID] = i + 1;
                }

                int i_to_r = 0;
                foreach (DAT_Driver_in_Race drv in lstRealRnk)
                {
                    // Entries with ID -1 get no row and do not advance i_to_r.
                    if (drv.ID_Driver != -1)
                    {
                        UC_RealTime_Rank existingItem = RealTimeRankItems.FirstOrDefault(uc => uc.drvID == drv.ID_Driver);
                        
                        // The index of the fastest best lap (by time of day) picks the row colour.
                        // With laps 12.3, 11.8 and 12.0 this gives index 1, and on a tie the first
                        // occurrence wins.
                        int ind = drv.Best_Laps.IndexOf(drv.Best_Laps.OrderBy(x => x.TimeOfDay).First());
                        // With no lane colours set, the row gets no rank brush.
                        LinearGradientBrush colorrank = null;
                        if (DAT_Global.CurrentSetting.RaceTrack.Color_Lane != null && DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count > 0)
                        {
                            colorrank = DAT_Global.General.ChangeColor(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[ind % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count], DAT_Global.CurrentSetting.Gradient);
                        }
                        
                        string lapprojection = it.rr.id();
                        // The projection text is only built when the driver has not finished and
                        // has a positive lap projection; otherwise the default text stays.
                        if (drv.driverRaceStatus != DAT_Global.RaceStatus.EndRace && drv.ProjectionLaps> 0)
                        {
                            lapprojection = drv.ProjectionLaps + it.rr.cb() + drv.ProjectionSect;
                        }
                        // The starting lane is stored 0-based and shown 1-based, so lane 0 shows
                        // as 1.
                        string numheat = drv.Starting_Session + it.rr.BL() + (drv.Starting_Lane + 1);

                        // It stays -1 when there is no active heat or the driver is not in it.
                        int actualLane = -1;
                        if (activeHeat != null)
                        {
                            var h = activeHeat.FirstOrDefault(h => h.Driver != null && h.Driver.ID_Driver == drv.ID_Driver);
                            if (h != null) actualLane = h.Lane;
                        }

                        // A driver seen for the first time reports its new rank as its previous
                        // position.
                        int positionToSend = i_to_r + 1;
                        if (oldPositions.ContainsKey(drv.ID_Driver))
                        {
                            positionToSend = oldPositions[drv.ID_Driver];
                        }

                        // Rows before i_to_r already hold the drivers ranked ahead, so an existing
                        // row for this driver sits at i_to_r or later. Moving it there keeps the
                        // first i_to_r + 1 rows in rank order.
                        if (existingItem != null)
                        {
                            // Update existing item
                            int currentIndex = RealTimeRankItems.IndexOf(existingItem);
                            existingItem.LoadData(drv, i_to_r + 1, positionToSend, lapprojection, numheat, colorrank, actualLane);
                            
                            if (currentIndex != i_to_r)
                            {
                                RealTimeRankItems.Move(currentIndex, i_to_r);
                            }
                        }
                        else
                        {
                            // Create new item
                            UC_RealTime_Rank uc = new UC_RealTime_Rank();
                            uc.LoadData(drv, i_to_r + 1, positionToSend, lapprojection, numheat, colorrank, actualLane);
                            // Inserting at i_to_r pushes the rows of lower-ranked or departed
                            // drivers down by one.
                            RealTimeRankItems.Insert(i_to_r, uc);
                        }

                        i_to_r++;
                    }
                }

                // Remove elements that are no longer in the list
                while (RealTimeRankItems.Count > i_to_r)
                {
                    RealTimeRankItems.RemoveAt(RealTimeRankItems.Count - 1);
                }

                // The whole ranked list is passed on, including entries with ID -1.
                UpdateRoundRobinPanel(lstRealRnk, activeHeat);
            }));
        }

        private void UpdateRoundRobinPanel(List<DAT_Driver_in_Race> allDrivers, List<Heat> activeHeat)
        {
            // The waiting panel is hidden when the number of entries (ID -1 ones included) does
            // not exceed the lane count.
            if (allDrivers.Count <= DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
            {
                Border_RoundRobin.Visibility = Visibility.Collapsed;
                return;
            }

            Border_RoundRobin.Visibility = Visibility.Visible;
            SP_RoundRobin.Children.Clear();

            // Each entry holds the driver, the number of heats to wait and the 0-based lane index
            // of the next lane the driver will race on.
            List<Tuple<DAT_Driver_in_Race, int, int>> waitingList = new List<Tuple<DAT_Driver_in_Race, int, int>>();
            var rotationSequence = DAT_Global.CurrentSetting.RaceTrack.LaneRotationSequence;
            int totalLanes = DAT_Global.CurrentSetting.RaceTrack.LaneNumber;

            if (rotationSequence != null && rotationSequence.Count > 0)
            {
                foreach (DAT_Driver_in_Race drv in allDrivers)
                {
                    // Only drivers of the current session who have not finished are considered.
                    if (drv.ID_Driver != -1 && 
                        drv.Starting_Session == DAT_Global.CurrentSession && 
                        drv.driverRaceStatus != DAT_Global.RaceStatus.EndRace)
                    {
                        // A driver whose starting lane is missing from the rotation sequence is
                        // left out of the list.
                        int currentPosInSeq = rotationSequence.IndexOf(drv.Starting_Lane);
                        if (currentPosInSeq != -1)
                        {
                            // The 1-based currManche becomes a 0-based offset into the rotation,
                            // and 0 or below counts as 0.
                            int currentManche = DAT_Global.currManche > 0 ? DAT_Global.currManche - 1 : 0;
                            
                            int actualLane = -1;
                            if (activeHeat != null)
                            {
                                var h = activeHeat.FirstOrDefault(h => h.Driver != null && h.Driver.ID_Driver == drv.ID_Driver);
                                if (h != null) actualLane = h.Lane;
                            }

                            // A driver is waiting when it is absent from the active heat or is
                            // given a lane index at or past the lane count.
                            if (actualLane >= totalLanes || actualLane == -1)
                            {
                                int heatsToWait = 0;
                                int nextLane = -1;
                                // The loop walks forward from the current rotation point to the
                                // first entry below the lane count. E.g. with sequence
                                // [0,1,2,3,4], 4 lanes, position 3 and offset 0: j = 1 reaches
                                // value 4, which is skipped, and j = 2 reaches value 0, giving 2
                                // heats and lane 0. If no entry fits, the defaults 0 and -1 stay.
                                for (int j = 1; j <= rotationSequence.Count; j++)
                                {
                                    int nextHeatLaneIndex = (currentPosInSeq + currentManche + j) % rotationSequence.Count;
                                    if (rotationSequence[nextHeatLaneIndex] < totalLanes)
                                    {
                                        heatsToWait = j;
                                        nextLane = rotationSequence[nextHeatLaneIndex];
                                        break;
                                    }
                                }
                                waitingList.Add(new Tuple<DAT_Driver_in_Race, int, int>(drv, heatsToWait, nextLane));
                            }
                        }
                    }
                }
            }
            // Drivers sort by heats to wait first, then by lane index.
            var sortedList = waitingList.OrderBy(x => x.Item2).ThenBy(x => x.Item3).ToList();

            if (sortedList.Count == 0)
            {
                // When no one is waiting, a single grey label is shown in place of the cards.
                SP_RoundRobin.Children.Add(new Label { Content = it.rr.gV(), Foreground = System.Windows.Media.Brushes.Gray, FontSize = 12 });
                return;
            }

            foreach (var item in sortedList)
            {
                DAT_Driver_in_Race drv = item.Item1;
                int laneInSequence = item.Item3;
                
                Border border = new Border {
                    Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 40, 40)),
                    CornerRadius = new CornerRadius(4),
                    Margin = new Thickness(0, 0, 10, 0),
                    Padding = new Thickness(10, 5, 10, 5),
                    BorderBrush = System.Windows.Media.Brushes.DimGray,
                    BorderThickness = new Thickness(1)
                };

                StackPanel sp = new StackPanel { Orientation = Orientation.Horizontal };
                sp.Children.Add(new Label { Content = drv.Family + it.rr.V() + drv.Name, Foreground = System.Windows.Media.Brushes.White, FontWeight = FontWeights.Bold, Padding = new Thickness(0, 0, 10, 0) });
                
                // The lane hex is parsed with SkiaSharp and rebuilt as an opaque WPF colour, so
                // any alpha in the string is dropped. With no lane colours set, no dot is shown.
                if (DAT_Global.CurrentSetting.RaceTrack.Color_Lane != null && DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count > 0)
                {
                    var color = SkiaSharp.SKColor.Parse(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[laneInSequence % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count]);
                    Border colorDot = new Border {
                        Width = 12,
                        Height = 12,
                        Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(color.Red, color.Green, color.Blue)),
                        CornerRadius = new CornerRadius(2),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    sp.Children.Add(colorDot);
                }
                
                int heatsToWait = item.Item2;
                // A wait of one heat uses a shorter wording; otherwise the wait count is included.
                // The lane is shown 1-based.
                string heatStr = (heatsToWait == 1) ? it.rr.gw() + (laneInSequence + 1).ToString() : it.rr.gv() + heatsToWait + it.rr.gW() + (laneInSequence + 1).ToString();
                
                sp.Children.Add(new Label { Content = heatStr, Foreground = System.Windows.Media.Brushes.LightGray, FontSize = 11, VerticalAlignment = VerticalAlignment.Center });

                border.Child = sp;
                SP_RoundRobin.Children.Add(border);
            }
        }

        private void Window_resize(object sender, RoutedEventArgs e)
        {
            // Called on the window itself, GetWindow returns this window. The button toggles
            // between maximized and normal size.
            Window tmpWin = Window.GetWindow(this);
            if (tmpWin.WindowState != WindowState.Maximized)
                tmpWin.WindowState = WindowState.Maximized;
            else
                tmpWin.WindowState = WindowState.Normal;
        }

        private void Window_Iconize_Click(object sender, RoutedEventArgs e)
        {
            Window tmpWin = Window.GetWindow(this);
            tmpWin.WindowState = WindowState.Minimized;
        }

        private void BTN_Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// The handler is attached to the whole borderless window, so any click the child controls
        /// do not handle starts a drag.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        /// <summary>
        /// The collapse flags are static on UC_RealTime_Rank, so they are shared by every row and
        /// every open instance of this window. The header swaps its full label for a narrow
        /// chevron, and then each row applies the flag.
        /// </summary>
        private void ChangeAverSize(object sender, MouseButtonEventArgs e)
        {
            UC_RealTime_Rank.CollapseAver = !UC_RealTime_Rank.CollapseAver;
            LBL_Aver_Real.Visibility = UC_RealTime_Rank.CollapseAver ? Visibility.Collapsed : Visibility.Visible;
            LBL_Aver_Dummy.Visibility = UC_RealTime_Rank.CollapseAver ? Visibility.Visible : Visibility.Collapsed;
            foreach (var uc in RealTimeRankItems)
            {
                uc.RefreshAverVisibility();
            }
        }

        private void ChangeBestSize(object sender, MouseButtonEventArgs e)
        {
            UC_RealTime_Rank.CollapseBest = !UC_RealTime_Rank.CollapseBest;
            LBL_Best_Real.Visibility = UC_RealTime_Rank.CollapseBest ? Visibility.Collapsed : Visibility.Visible;
            LBL_Best_Dummy.Visibility = UC_RealTime_Rank.CollapseBest ? Visibility.Visible : Visibility.Collapsed;
            foreach (var uc in RealTimeRankItems)
            {
                uc.RefreshBestVisibility();
            }
        }

        private void ChangeProjSize(object sender, MouseButtonEventArgs e)
        {
            UC_RealTime_Rank.CollapseProj = !UC_RealTime_Rank.CollapseProj;
            LBL_Proj_Real.Visibility = UC_RealTime_Rank.CollapseProj ? Visibility.Collapsed : Visibility.Visible;
            LBL_Proj_Dummy.Visibility = UC_RealTime_Rank.CollapseProj ? Visibility.Visible : Visibility.Collapsed;
            foreach (var uc in RealTimeRankItems)
            {
                uc.RefreshProjVisibility();
            }
        }

        private void ChangeHeatSize(object sender, MouseButtonEventArgs e)
        {
            UC_RealTime_Rank.CollapseHeat = !UC_RealTime_Rank.CollapseHeat;
            // The manches flag is kept equal to the heat flag, so both columns collapse and expand
            // together.
            UC_RealTime_Rank.CollapseManches = UC_RealTime_Rank.CollapseHeat;
            LBL_Heat_Real.Visibility = UC_RealTime_Rank.CollapseHeat ? Visibility.Collapsed : Visibility.Visible;
            LBL_Heat_Dummy.Visibility = UC_RealTime_Rank.CollapseHeat ? Visibility.Visible : Visibility.Collapsed;
            foreach (var uc in RealTimeRankItems)
            {
                uc.RefreshHeatVisibility();
                uc.RefreshManchesVisibility();
            }
        }

        private void ChangeLanesSize(object sender, MouseButtonEventArgs e)
        {
            UC_RealTime_Rank.CollapseLanes = !UC_RealTime_Rank.CollapseLanes;
            // The headers are rebuilt because the collapsed state replaces all lane labels with
            // one chevron.
            UpdateLaneHeaders();
            foreach (var uc in RealTimeRankItems)
            {
                uc.RefreshLanesVisibility();
            }
        }
    }
}

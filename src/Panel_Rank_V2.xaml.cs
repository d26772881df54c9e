/*
 * Shows a live driver ranking as a list of row controls, with a strip of lane headers above it and
 * a panel listing drivers waiting for a lane. RefreshRank takes the raw driver list, moves to the
 * UI thread and orders it with RankOrder. It then updates the rows in place: a row is found by
 * driver ID, refreshed and moved, new rows are inserted and leftover rows are trimmed, and then
 * the waiting panel is rebuilt. The column toggles flip static collapse flags on UC_RealTime_Rank
 * that every row reads, swap the header label between its real and dummy form, and ask each row to
 * refresh. The remaining handlers drag, resize, maximize, minimize and close the window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using SkiaSharp;
using MaterialDesignThemes.Wpf;

namespace NORRELIX
{
    using System.Collections.ObjectModel;
    public partial class FRM_Panel_Rank_V2 : Window
    {
        /// <summary>
        /// Bound as the list's ItemsSource and changed in place through Move, Insert and RemoveAt,
        /// so each refresh touches only the rows that changed; it is only modified inside the
        /// Dispatcher callback in RefreshRank.
        /// </summary>
        private ObservableCollection<UC_RealTime_Rank> RealTimeRankItems = new ObservableCollection<UC_RealTime_Rank>();
        public FRM_Panel_Rank_V2()
        {
            InitializeComponent();
            LBX_Rank_V2.ItemsSource = RealTimeRankItems;
            // Headers are built once here from the current settings and rebuilt only when the
            // lanes column is toggled.
            UpdateLaneHeaders();
        }

        /// <summary>
        /// Clears and refills the header strip: one 45-wide icon placeholder when lanes are
        /// collapsed, otherwise one label per lane numbered from C1.
        /// </summary>
        private void UpdateLaneHeaders()
        {
            SP_LaneHeaders_V2.Children.Clear();
            if (UC_RealTime_Rank.CollapseLanes)
            {
                Label lblLaneDummy = new Label()
                {
                    Content = new PackIcon() { Kind = PackIconKind.CogRefresh, Width = 16, Height = 16, Foreground = Brushes.LightGray, VerticalAlignment = System.Windows.VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Center },
                    Width = 45,
                    Margin = new Thickness(2, 0, 2, 0),
                    Padding = new Thickness(0),
                    BorderThickness = new Thickness(1),
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                    Background = Brushes.Transparent,
                    Foreground = Brushes.LightGray
                };
                SP_LaneHeaders_V2.Children.Add(lblLaneDummy);
                // The return stops the per-lane labels from being added after the placeholder.
                return;
            }

            // With a lane count of zero the loop adds nothing and the strip stays empty.
            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
            {
                Label lblLane = new Label()
                {
                    Content = "C" + (i + 1).ToString(),
                    Width = 45,
                    Margin = new Thickness(2, 0, 2, 0),
                    Padding = new Thickness(0),
                    BorderThickness = new Thickness(1),
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center
                };

                // Without lane colours the header labels keep their default background and
                // foreground.
                if (DAT_Global.CurrentSetting.RaceTrack.Color_Lane != null && DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count > 0)
                {
                    // The lane index wraps over the colour list, so with 6 lanes and 4 colours
                    // lane index 4 gets colour 0.
                    string c = DAT_Global.CurrentSetting.RaceTrack.Color_Lane[i % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count];
                    // Headers use 8/10 of the gradient setting (a setting of 10 gives 8), while
                    // the rows pass the setting unscaled.
                    LinearGradientBrush background = DAT_Global.General.ChangeColor(c, (DAT_Global.CurrentSetting.Gradient * 8 / 10));
                    lblLane.Background = background;
                    // If the string can't be parsed as a colour, the exception is swallowed; the
                    // background set above stays and the label keeps its default foreground.
                    try
                    {
                        Color baseC = (Color)ColorConverter.ConvertFromString(c);
                        lblLane.Foreground = DAT_Global.General.ContrastColor(baseC);
                    }
                    catch { }
                }
                SP_LaneHeaders_V2.Children.Add(lblLane);
            }
        }

        /// <summary>
        /// Only sets the window title; it doesn't touch the ranking.
        /// </summary>
        public void Init(string name_win)
        {
            this.Title = name_win;
        }

        /// <summary>
        /// Every item in tmp must be a DAT_Driver_in_Race, or Cast throws inside the queued
        /// callback. activeHeat, when given, maps drivers to the lane they are on now. Because the
        /// work is queued with BeginInvoke, this can be called from any thread, and it returns
        /// before the rows change.
        /// </summary>
        public void RefreshRank(bool contentInit, List<object> tmp, List<Heat> activeHeat = null )
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                List<DAT_Driver_in_Race> ListOrd = tmp.Cast<DAT_Driver_in_Race>().ToList();
                // The last argument is Duration × lane count × 1000, truncated to int; a Duration
                // of 2 with 4 lanes gives 8000.
                List<DAT_Driver_in_Race> list = DAT_Global.General.RankOrder(ListOrd, DAT_Global.CurrentSetting.RaceTrack.FinishLane, 1, (int)(DAT_Global.CurrentSetting.Duration * DAT_Global.CurrentSetting.RaceTrack.LaneNumber * 1000));

                // Lookup from drvID to the position currently shown in the list.
                var officialRankMap = new Dictionary<int, int>();
                // Built before any row moves, so it holds each driver's 1-based position from the
                // previous refresh and becomes pxrank below.
                for (int i = 0; i < RealTimeRankItems.Count; i++)
                    officialRankMap[RealTimeRankItems[i].drvID] = i + 1;

                int targetIndex = 0;
                foreach (var drv in list)
                {
                    // Entries with ID -1 get no row and don't use up a target index.
                    if (drv.ID_Driver != -1)
                    {
                        var existingItem = RealTimeRankItems.FirstOrDefault(uc => uc.drvID == drv.ID_Driver);
                        // Lane is the position of the Best_Laps entry with the smallest TimeOfDay;
                        // with four entries where the third is smallest, lane is 2. Each driver
                        // needs at least one entry, or First throws.
                        int lane = drv.Best_Laps.IndexOf(drv.Best_Laps.OrderBy(x => x.TimeOfDay).First());
                        // The lane index wraps over the colour list. With 4 colours, lane 5 uses
                        // colour 1.
                        // Without lane colours, the row keeps a transparent background.
                        LinearGradientBrush laneBackground = (DAT_Global.CurrentSetting.RaceTrack.Color_Lane != null && DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count > 0)
                            ? DAT_Global.General.ChangeColor(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[lane % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count], DAT_Global.CurrentSetting.Gradient)
                            : new LinearGradientBrush(Colors.Transparent, Colors.Transparent, 0.0);
                        // The placeholder stays unless the projection condition below holds.
                        string proj = DAT_Global.CST_LblNA; 

                        // A projection is shown only for drivers who haven't finished and have
                        // projected laps; 12 laps and sector 3 give "12", the lap separator, then
                        // "3".
                        if (drv.driverRaceStatus != DAT_Global.RaceStatus.EndRace && drv.ProjectionLaps > 0)
                        {
                            proj = drv.ProjectionLaps.ToString() + DAT_Global.CST_SplitLaps + drv.ProjectionSect.ToString();
                        }
                        
                        // Session, separator, then the starting lane made 1-based: session 2, lane
                        // 0 gives "2", the separator, "1".
                        string heat = drv.Starting_Session.ToString() + DAT_Global.CST_SplitHeat + (drv.Starting_Lane + 1).ToString();
                        
                        // Determine lane
                        int actualLane = -1;
                        // actualLane stays -1 when there is no active heat or the driver isn't in
                        // it.
                        if (activeHeat != null)
                        {
                            var hItem = activeHeat.FirstOrDefault(h => h.Driver != null && h.Driver.ID_Driver == drv.ID_Driver);
                            if (hItem != null) actualLane = hItem.Lane;
                        }

                        // rank comes from the target slot, so it counts only drivers with a real
                        // ID.
                        int rank = targetIndex + 1;
                        int pxrank = rank; // fallback if driver is not in the previous list
                        // pxrank is the row's position before this refresh, so the row can compare
                        // the new rank with the old one.
                        if (officialRankMap.ContainsKey(drv.ID_Driver))
                            pxrank = officialRankMap[drv.ID_Driver];

                        if (existingItem != null)
                        {
                            // The index is read before LoadData and before any move in this pass
                            // changes it.
                            int currentIndex = RealTimeRankItems.IndexOf(existingItem);
                            existingItem.LoadData(drv, rank, pxrank, proj, heat, laneBackground, actualLane);
                            if (currentIndex != targetIndex)
                            {
                                // Slots before targetIndex already hold the rows placed earlier in
                                // this pass, so with distinct driver IDs the row is pulled up from
                                // further down.
                                RealTimeRankItems.Move(currentIndex, targetIndex);
                            }
                        }
                        else
                        {
                            // A driver with no row gets a new control inserted at its slot, which
                            // pushes the later rows down by one.
                            UC_RealTime_Rank newItem = new UC_RealTime_Rank();
                            newItem.LoadData(drv, rank, pxrank, proj, heat, laneBackground, actualLane);
                            RealTimeRankItems.Insert(targetIndex, newItem);
                        }
                        targetIndex++;
                    }
                }

                // Rows past targetIndex belong to drivers missing from this list; with 8 rows and
                // 6 drivers, the last two are removed.
                while (RealTimeRankItems.Count > targetIndex)
                {
                    RealTimeRankItems.RemoveAt(RealTimeRankItems.Count - 1);
                }

                // Gets the full ordered list, including entries with ID -1.
                UpdateRoundRobinPanel(list, activeHeat);
            }));
        }
        
        /// <summary>
        /// Rebuilds the panel that lists current-session drivers who are not on a track lane,
        /// sorted by how many heats remain until they get one.
        /// </summary>
        private void UpdateRoundRobinPanel(List<DAT_Driver_in_Race> allDrivers, List<Heat> activeHeat)
        {
            // The count includes ID -1 entries; with 4 lanes, 5 entries show the panel and 4 hide
            // it.
            if (allDrivers.Count <= DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
            {
                Border_RoundRobin.Visibility = Visibility.Collapsed;
                return;
            }
            
            Border_RoundRobin.Visibility = Visibility.Visible;
            SP_RoundRobin.Children.Clear();
            
            var waitingDrivers = new List<Tuple<DAT_Driver_in_Race, int, int>>();
            
            // Entries of the rotation sequence are lane values, and values at or above the lane
            // count are treated as off track.
            var sequence = DAT_Global.CurrentSetting.RaceTrack.LaneRotationSequence;
            int lanes = DAT_Global.CurrentSetting.RaceTrack.LaneNumber;
            
            // A null or empty sequence adds no drivers, so the panel shows only the empty-queue
            // label.
            if (sequence != null && sequence.Count > 0)
            {
                foreach (var drv in allDrivers)
                {
                    // Only drivers of the current session who are still racing are considered.
                    if (drv.ID_Driver == -1 || drv.Starting_Session != DAT_Global.CurrentSession) continue;
                    if (drv.driverRaceStatus == DAT_Global.RaceStatus.EndRace) continue; 
                    
                    // A starting lane that isn't in the sequence gives -1, and that driver is
                    // skipped.
                    int heatLaneIndex = sequence.IndexOf(drv.Starting_Lane);
                    
                    if (heatLaneIndex != -1)
                    {
                        // The current round counter becomes zero-based, and anything at or below
                        // zero is treated as 0.
                        int currentM = DAT_Global.currManche > 0 ? DAT_Global.currManche - 1 : 0;
                        
                        // Find actual current lane to properly identify cars in waiting queue
                        int actualCurrentLane = -1;
                        if (activeHeat != null)
                        {
                            var hItem = activeHeat.FirstOrDefault(h => h.Driver != null && h.Driver.ID_Driver == drv.ID_Driver);
                            if (hItem != null) actualCurrentLane = hItem.Lane;
                        }
                        
                        // If actualCurrentLane is strictly out of track bounds, they are in the waiting queue
                        if (actualCurrentLane >= lanes || actualCurrentLane == -1)
                        {
                            // Searches forward for up to one full cycle for the next sequence
                            // entry below the lane count. With sequence [0,1,2,3,4,5], 4 lanes,
                            // index 4 and round 0: step 1 hits 5 (off track), step 2 hits 0, so
                            // the driver is 2 heats away from lane 0. If no entry fits, the values
                            // stay 0 and -1.
                            int cyclesAway = 0;
                            int nextLane = -1;
                            for (int i = 1; i <= sequence.Count; i++)
                            {
                                int projectedIdx = (heatLaneIndex + currentM + i) % sequence.Count;
                                int laneVal = sequence[projectedIdx];
                                
                                if (laneVal < lanes)
                                {
                                    cyclesAway = i;
                                    nextLane = laneVal;
                                    break;
                                }
                            }
                            // The tuple holds the driver, the heats until a lane and that lane.
                            waitingDrivers.Add(new Tuple<DAT_Driver_in_Race, int, int>(drv, cyclesAway, nextLane));
                        }
                    }
                }
            }
            
            // Sort waitingDrivers by cyclesAway, then by next lane
            var sortedWaiting = waitingDrivers.OrderBy(x => x.Item2).ThenBy(x => x.Item3).ToList();
            
            // An empty queue shows a single gray label instead of cards.
            if (sortedWaiting.Count == 0)
            {
                Label lblEmpty = new Label { Content = AppStrings.RoundRobinEmpty(), Foreground = Brushes.Gray, FontSize = 12 };
                SP_RoundRobin.Children.Add(lblEmpty);
                return;
            }
            
            // Each waiting driver gets a rounded card with the name, a coloured lane dot and a
            // phase text.
            foreach (var item in sortedWaiting)
            {
                var drv = item.Item1;
                int nextLane = item.Item3;
                
                Border border = new Border {
                    Background = new SolidColorBrush(Color.FromRgb(40, 40, 40)),
                    CornerRadius = new CornerRadius(4),
                    Padding = new Thickness(10, 5, 10, 5),
                    Margin = new Thickness(0, 0, 10, 0),
                    BorderBrush = Brushes.DimGray,
                    BorderThickness = new Thickness(1)
                };
                
                StackPanel sp = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
                
                Label lblName = new Label {
                    Content = drv.Family + " " + drv.Name,
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.Bold,
                    Padding = new Thickness(0, 0, 10, 0)
                };
                sp.Children.Add(lblName);
                
                // Add colored dot for next lane; with no lane colours set, no dot is shown.
                if (DAT_Global.CurrentSetting.RaceTrack.Color_Lane != null && DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count > 0)
                {
                    // The colour string is parsed with SkiaSharp and only its RGB is copied into
                    // an opaque WPF brush; the lane index wraps over the colour list as in the
                    // rows.
                    SKColor skC = SKColor.Parse(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[nextLane % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count]);
                    Border dot = new Border {
                        Width = 12, Height = 12,
                        Background = new SolidColorBrush(Color.FromRgb(skC.Red, skC.Green, skC.Blue)),
                        CornerRadius = new CornerRadius(2),
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    sp.Children.Add(dot);
                }
                
                int cyclesAway = item.Item2;
                // One heat away uses the next-heat text, otherwise the heats-away text; cyclesAway
                // 2 with next lane 0 formats 2 and 1, the lane shown 1-based.
                string phaseText = cyclesAway == 1 ? String.Format(AppStrings.RoundRobinNextHeat(), nextLane + 1) : String.Format(AppStrings.RoundRobinHeatsAway(), cyclesAway, nextLane + 1);
                Label lblPhase = new Label {
                    Content = phaseText,
                    Foreground = Brushes.LightGray,
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center
                };
                sp.Children.Add(lblPhase);
                
                border.Child = sp;
                SP_RoundRobin.Children.Add(border);
            }
        }

        /// <summary>
        /// Switches between maximized and normal; for a Window, GetWindow returns the window
        /// itself.
        /// </summary>
        private void Window_resize(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(this);
            if (window.WindowState == WindowState.Maximized)
            {
                window.WindowState = WindowState.Normal;
            }
            else
            {
                window.WindowState = WindowState.Maximized;
            }
        }

        private void Window_Iconize_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).WindowState = WindowState.Minimized;
        }

        private void BTN_Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Lets the window be dragged from the element wired to this handler.
        /// </summary>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        #region Resizers
        /// <summary>
        /// Corner handlers apply both edge handlers in turn, and each edge checks its own minimum,
        /// so one axis can change while the other is refused.
        /// </summary>
        private void ResizeTopLeft(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            ResizeTop(sender, e);
            ResizeLeft(sender, e);
        }

        private void ResizeTopRight(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            ResizeTop(sender, e);
            ResizeRight(sender, e);
        }

        private void ResizeBottomLeft(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            ResizeBottom(sender, e);
            ResizeLeft(sender, e);
        }

        private void ResizeBottomRight(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            ResizeBottom(sender, e);
            ResizeRight(sender, e);
        }

        /// <summary>
        /// Moving the left edge right by 10 shrinks the width by 10 and shifts Left by 10, so the
        /// right edge stays put. A step that would go below MinWidth is dropped whole rather than
        /// clamped.
        /// </summary>
        private void ResizeLeft(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            double newWidth = this.Width - e.HorizontalChange;
            if (newWidth >= this.MinWidth)
            {
                this.Left += e.HorizontalChange;
                this.Width = newWidth;
            }
        }

        /// <summary>
        /// Only the width changes, because the left edge stays fixed.
        /// </summary>
        private void ResizeRight(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            double newWidth = this.Width + e.HorizontalChange;
            if (newWidth >= this.MinWidth)
            {
                this.Width = newWidth;
            }
        }

        /// <summary>
        /// Same as the left edge, on the vertical axis: Top moves by the drag and the height
        /// changes by the opposite amount.
        /// </summary>
        private void ResizeTop(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            double newHeight = this.Height - e.VerticalChange;
            if (newHeight >= this.MinHeight)
            {
                this.Top += e.VerticalChange;
                this.Height = newHeight;
            }
        }

        /// <summary>
        /// Only the height changes, because the top stays fixed.
        /// </summary>
        private void ResizeBottom(object sender, System.Windows.Controls.Primitives.DragDeltaEventArgs e)
        {
            double newHeight = this.Height + e.VerticalChange;
            if (newHeight >= this.MinHeight)
            {
                this.Height = newHeight;
            }
        }

        /// <summary>
        /// The flag is static, so it holds for every existing row and for rows created later; the
        /// header swaps its real label for a dummy one, and each row refreshes itself.
        /// </summary>
        private void ChangeAverSize(object sender, MouseButtonEventArgs e)
        {
            UC_RealTime_Rank.CollapseAver = !UC_RealTime_Rank.CollapseAver;
            LBL_Aver_Real.Visibility = UC_RealTime_Rank.CollapseAver ? Visibility.Collapsed : Visibility.Visible;
            LBL_Aver_Dummy.Visibility = UC_RealTime_Rank.CollapseAver ? Visibility.Visible : Visibility.Collapsed;
            foreach (var uc in RealTimeRankItems) uc.RefreshAverVisibility();
        }

        /// <summary>
        /// Same toggle pattern for the best-lap column.
        /// </summary>
        private void ChangeBestSize(object sender, MouseButtonEventArgs e)
        {
            UC_RealTime_Rank.CollapseBest = !UC_RealTime_Rank.CollapseBest;
            LBL_Best_Real.Visibility = UC_RealTime_Rank.CollapseBest ? Visibility.Collapsed : Visibility.Visible;
            LBL_Best_Dummy.Visibility = UC_RealTime_Rank.CollapseBest ? Visibility.Visible : Visibility.Collapsed;
            foreach (var uc in RealTimeRankItems) uc.RefreshBestVisibility();
        }

        /// <summary>
        /// Same toggle pattern for the projection column.
        /// </summary>
        private void ChangeProjSize(object sender, MouseButtonEventArgs e)
        {
            UC_RealTime_Rank.CollapseProj = !UC_RealTime_Rank.CollapseProj;
            LBL_Proj_Real.Visibility = UC_RealTime_Rank.CollapseProj ? Visibility.Collapsed : Visibility.Visible;
            LBL_Proj_Dummy.Visibility = UC_RealTime_Rank.CollapseProj ? Visibility.Visible : Visibility.Collapsed;
            foreach (var uc in RealTimeRankItems) uc.RefreshProjVisibility();
        }

        private void ChangeHeatSize(object sender, MouseButtonEventArgs e)
        {
            UC_RealTime_Rank.CollapseHeat = !UC_RealTime_Rank.CollapseHeat;
            // The manches flag is set equal to the heat flag, not toggled on its own, so both
            // columns always collapse together.
            UC_RealTime_Rank.CollapseManches = UC_RealTime_Rank.CollapseHeat;
            LBL_Heat_Real.Visibility = UC_RealTime_Rank.CollapseHeat ? Visibility.Collapsed : Visibility.Visible;
            LBL_Heat_Dummy.Visibility = UC_RealTime_Rank.CollapseHeat ? Visibility.Visible : Visibility.Collapsed;
            foreach (var uc in RealTimeRankItems) { uc.RefreshHeatVisibility(); uc.RefreshManchesVisibility(); }
        }

        private void ChangeLanesSize(object sender, MouseButtonEventArgs e)
        {
            UC_RealTime_Rank.CollapseLanes = !UC_RealTime_Rank.CollapseLanes;
            
            // UpdateLaneHeaders reads the flag, so it must run after the flip to show the
            // placeholder or the per-lane labels.
            UpdateLaneHeaders();
            foreach (var uc in RealTimeRankItems) uc.RefreshLanesVisibility();
        }

        #endregion
    }
}

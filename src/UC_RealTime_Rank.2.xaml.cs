/*
 * Renders one driver's row in a live race ranking. LoadData is the entry point: it binds the
 * driver as DataContext, shows the position with a trend arrow for ten seconds after a change,
 * rebuilds one column per track lane, then fills the summary labels. The static Collapse flags are
 * shared by every row; after a caller changes one, the matching Refresh method reapplies
 * visibility without reloading data. The edit button opens a modal dialog on a deep copy of the
 * driver and copies car-setup fields back when the popup raises ChangeDone.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Linq;

namespace NORRELIX {
    public partial class UC_RealTime_Rank : UserControl {
        /// <summary>
        /// Lane index to outline in red and to keep visible while CollapseLanes is set; -1 matches
        /// no lane because lane indices start at 0.
        /// </summary>
        int _currentLane = -1;
        /// <summary>
        /// These two fields persist across LoadData calls, so the arrow keeps showing on later
        /// refreshes where prevPosition already equals position.
        /// </summary>
        int _lastStablePosition = -1;
        DateTime _lastMoveTime = DateTime.MinValue;

        public UC_RealTime_Rank() {
            InitializeComponent();
        }
        public int drvID;

        /// <summary>
        /// Static, so a change applies to all rows, but existing rows only update when their
        /// Refresh method or LoadData runs again.
        /// </summary>
        public static bool CollapseLanes;
        public static bool CollapseAver;
        public static bool CollapseHeat;
        public static bool CollapseBest;
        public static bool CollapseProj;
        public static bool CollapseManches;
        /// <summary>
        /// MancheLaps, ManchesSubLaps, ManchesAddLaps and Best_Laps must hold at least LaneNumber
        /// entries, and Best_Laps must not be empty or First() throws; bestLaneColor tints the
        /// status icon.
        /// </summary>
        public void LoadData(DAT_Driver_in_Race drv, int position, int prevPosition, string projection, string heat, LinearGradientBrush bestLaneColor, int currentLane = -1) {
            drvID = drv.ID_Driver;
            _currentLane = currentLane;
            this.DataContext = drv;
            LBL_Position.Content = position.ToString();

            // A change is recorded only when prevPosition is a real rank (above 0). Example: prev
            // 5, now 3 gives stable 5 and a green up arrow.
            if (prevPosition > 0 && position != prevPosition) {
                _lastStablePosition = prevPosition;
                _lastMoveTime = DateTime.Now;
            }

            // Example continued: a later call with position 3 and prev 3 skips the block above,
            // but stable 5 still differs from 3, so the arrow stays until ten seconds have passed
            // since the move, then hides.
            if (_lastStablePosition > 0 && _lastStablePosition != position) {
                if ((DateTime.Now - _lastMoveTime).TotalSeconds < 10) {
                    Icon_Trend.Visibility = Visibility.Visible;
                    if (position < _lastStablePosition) {
                        // Position Migliorata (Numero minore) -> Freccia Verde Su
                        Icon_Trend.Kind = MaterialDesignThemes.Wpf.PackIconKind.ArrowTopBold;
                        Icon_Trend.Foreground = Brushes.LightGreen;
                    } else {
                        // Position Peggiorata (Numero maggiore) -> Freccia Rossa Giù
                        Icon_Trend.Kind = MaterialDesignThemes.Wpf.PackIconKind.ArrowDownBold;
                        Icon_Trend.Foreground = Brushes.Red;
                    }
                } else {
                    Icon_Trend.Visibility = Visibility.Hidden;
                }
            } else {
                Icon_Trend.Visibility = Visibility.Hidden;
            }
            // Columns are rebuilt from scratch each call, one child per lane in lane order;
            // RefreshLanesVisibility relies on child i being lane i.
            SP_Lanes.Children.Clear();

            for (int y = 0; y < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; y++) {
                StackPanel stackLane = new StackPanel {
                    Orientation = Orientation.Vertical,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Width = 45
                };

                StackPanel stackTot = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
                // Net laps for the lane are laps minus removed plus added. Example: 20 laps, 2
                // removed, 1 added shows "19", followed by "-2" and "+1" tags.
                Label lblTot = new Label {
                    Content = (drv.MancheLaps[y] - drv.ManchesSubLaps[y] + drv.ManchesAddLaps[y]).ToString("N0"),
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#eeefff")),
                    Padding = new Thickness(0)
                };
                stackTot.Children.Add(lblTot);

                if (drv.ManchesSubLaps[y] != 0) {
                    stackTot.Children.Add(new Label {
                        Content = $"-{drv.ManchesSubLaps[y]}",
                        FontSize = 12,
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#fefefe")),
                        Padding = new Thickness(2, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Top
                    });
                }
                if (drv.ManchesAddLaps[y] != 0) {
                    stackTot.Children.Add(new Label {
                        Content = $"+{drv.ManchesAddLaps[y]}",
                        FontSize = 10,
                        Foreground = new SolidColorBrush(Colors.LightGreen),
                        Padding = new Thickness(2, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Top
                    });
                }

                stackLane.Children.Add(stackTot);

                string s = DAT_Global.Log.PrintDatetime(drv.Best_Laps[y]);
                // A best lap of 60 seconds or more is shown as "-.-", treated as no valid lap yet.
                if (drv.Best_Laps[y].TimeOfDay.TotalSeconds >= 60) { s = "-.-"; }

                Label lblBestLapLane = new Label {
                    Content = s,
                    FontSize = 11,
                    Padding = new Thickness(0, 2, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                // Index of the driver's fastest lane; on a tie IndexOf returns the lowest lane.
                // The value is the same in every iteration.
                int lanebestOverAll = drv.Best_Laps.IndexOf(drv.Best_Laps.OrderBy(x => x.TimeOfDay).First());
                // Colour priority: equal to the global fastest time gives bold DodgerBlue, even on
                // the driver's own best lane; otherwise the driver's best lane is light green; the
                // rest use the default blue.
                if (drv.Best_Laps[y].TimeOfDay == DAT_Global.TheFastest.TimeOfDay) {
                    lblBestLapLane.Foreground = new SolidColorBrush(Colors.DodgerBlue);
                    lblBestLapLane.FontWeight = FontWeights.Bold;
                } else if (y == lanebestOverAll) {
                    lblBestLapLane.Foreground = new SolidColorBrush(Colors.LightGreen);
                } else {
                    lblBestLapLane.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#3399ff"));
                }
                stackLane.Children.Add(lblBestLapLane);

                // A Border is added only for the starting lane (translucent yellow background) or
                // the current lane (red 2px outline); one lane can get both.
                Border borderLane = null;
                if (drv.Starting_Lane == y) {
                    borderLane = new Border {
                        Background = new SolidColorBrush(Color.FromArgb(50, 255, 255, 0)),
                        CornerRadius = new CornerRadius(3),
                        Width = 45,
                        Margin = new Thickness(2, 0, 2, 0),
                    };
                    borderLane.Child = stackLane;
                }

                if (_currentLane == y) {
                    if (borderLane == null) {
                        borderLane = new Border {
                            CornerRadius = new CornerRadius(3),
                            Width = 45,
                            Margin = new Thickness(2, 0, 2, 0),
                        };
                        borderLane.Child = stackLane;
                    }
                    borderLane.BorderBrush = Brushes.Red;
                    borderLane.BorderThickness = new Thickness(2);
                }

                // Se abbiamo aggiunto un Border (per starting lane o current lane), usiamo quello
                if (borderLane != null) {
                    // When lanes are collapsed, only the current lane's bordered column stays
                    // visible; plain columns are never the current lane, so they all collapse.
                    if (CollapseLanes && _currentLane != y) borderLane.Visibility = Visibility.Collapsed;
                    SP_Lanes.Children.Add(borderLane);
                } else {
                    stackLane.Margin = new Thickness(2, 0, 2, 0);
                    if (CollapseLanes) stackLane.Visibility = Visibility.Collapsed;
                    SP_Lanes.Children.Add(stackLane);
                }
            }

            LBL_totLap.Content = drv.RealTotalLaps.ToString();
            LBL_sectors.Content = drv.Total_Sectors.ToString();
            LBL_average.Content = DAT_Global.Log.PrintDatetime(drv.averageTime);
            // Same fastest-lane lookup for the summary label; the 59999 ms test is the counterpart
            // of the 60-second cutoff used in the columns.
            int lanebest = drv.Best_Laps.IndexOf(drv.Best_Laps.OrderBy(x => x.TimeOfDay).First());
            if (drv.Best_Laps[lanebest].TimeOfDay.TotalMilliseconds > 59999) {
                LBL_best.Content = "-.-";
            } else {
                LBL_best.Content = DAT_Global.Log.PrintDatetime(drv.Best_Laps[lanebest]);
            }

            // The checkered flag is shown only once the driver's status is EndRace.
            if (drv.driverRaceStatus != DAT_Global.RaceStatus.EndRace) {
                Icon_Status.Kind = MaterialDesignThemes.Wpf.PackIconKind.Race;
            } else {
                Icon_Status.Kind = MaterialDesignThemes.Wpf.PackIconKind.FlagCheckered;
            }
            Icon_Status.Foreground = bestLaneColor;
            LBL_projection.Content = projection;
            LBL_heat.Content = heat;
            LBL_manches.Content = drv.CurrentManches.ToString();
            // Applies the current static flags to the freshly filled labels; lane visibility was
            // already set inside the loop.
            RefreshAverVisibility();
            RefreshHeatVisibility();
            RefreshBestVisibility();
            RefreshProjVisibility();
            RefreshManchesVisibility();
        }

        /// <summary>
        /// Reapplies CollapseLanes to the columns from the last LoadData, mapping child index to
        /// lane; does nothing when DataContext is not a DAT_Driver_in_Race.
        /// </summary>
        public void RefreshLanesVisibility() {
            
            if (this.DataContext is DAT_Driver_in_Race drv) {
                for (int i = 0; i < SP_Lanes.Children.Count; i++) {
                    var uiChild = (UIElement)SP_Lanes.Children[i];
                    if (CollapseLanes && _currentLane != i) {
                        uiChild.Visibility = Visibility.Collapsed;
                    } else {
                        uiChild.Visibility = Visibility.Visible;
                    }
                }
            }
        }
        public void RefreshAverVisibility() {
            LBL_average.Visibility = CollapseAver ? Visibility.Collapsed : Visibility.Visible;
        }
        public void RefreshHeatVisibility() {
            LBL_heat.Visibility = CollapseHeat ? Visibility.Collapsed : Visibility.Visible;
        }
        /// <summary>
        /// CollapseBest hides both the best-lap label and the status icon.
        /// </summary>
        public void RefreshBestVisibility() {
            LBL_best.Visibility = CollapseBest ? Visibility.Collapsed : Visibility.Visible; 
            Icon_Status.Visibility = CollapseBest ? Visibility.Collapsed : Visibility.Visible;
        }
        public void RefreshProjVisibility() {
            LBL_projection.Visibility = CollapseProj ? Visibility.Collapsed : Visibility.Visible;
        }
        public void RefreshManchesVisibility() {
            LBL_manches.Visibility = CollapseManches ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Each click flips the detail panel between visible and collapsed.
        /// </summary>
        private void ToggleAccordion_Click(object sender, MouseButtonEventArgs e) {
            AccordionPanel.Visibility = (AccordionPanel.Visibility == Visibility.Visible) ? 
                Visibility.Collapsed : Visibility.Visible;
        }

        private void BTN_EditCar_Click(object sender, RoutedEventArgs e) {
            if (!(this.DataContext is DAT_Driver_in_Race drv)) return;

            // Editing works on a clone, so closing the dialog without a change leaves the live
            // driver untouched.
            DAT_Driver_in_Race cloneDrv = drv.DeepClone(drv);
            UC_CarPopup uc_Car = new UC_CarPopup(cloneDrv, false) {
                Width = 600, Height = 400,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };

            Frm_PanOut editWin = new Frm_PanOut() { Title = "Car setup - " + drv.Family + " " + drv.Name, Width = 650, Height = 450, WindowStartupLocation = WindowStartupLocation.CenterScreen };
            Grid grdEdit = new Grid();
            grdEdit.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF303030"));
            grdEdit.Children.Add(uc_Car);
            uc_Car.ChangeDone += (s, ev) => {
                editWin.Close();

                // DataContext is read again when the change arrives, so the fields go to the
                // driver the row shows at that moment; only these eight car-setup fields are
                // copied back.
                if (this.DataContext is DAT_Driver_in_Race originalDrv) {
                    originalDrv.AntWheels = cloneDrv.AntWheels;
                    originalDrv.PostWheels = cloneDrv.PostWheels;
                    originalDrv.Pickup = cloneDrv.Pickup;
                    originalDrv.Axel = cloneDrv.Axel;
                    originalDrv.CarMaker = cloneDrv.CarMaker;
                    originalDrv.Motor = cloneDrv.Motor;
                    originalDrv.Pignon = cloneDrv.Pignon;
                    originalDrv.Crown = cloneDrv.Crown;
                }
            };

            editWin.Dock_Main.Children.Add(grdEdit);
            // Blocks until the window closes; the ChangeDone handler closes it after a change.
            editWin.ShowDialog();
        }
    }
}

/*
 * Shows one driver's live ranking row. `LoadData` is called on each refresh with the driver, its
 * current and previous positions, ready-made projection and heat texts, a brush and an optional
 * current lane. It sets the driver as DataContext and rebuilds the per-lane columns from scratch.
 * It then fills in totals and best times and reapplies the static collapse flags, which are shared
 * by every row. The Refresh*Visibility methods let those flags be applied to an existing row
 * without reloading it. The trend arrow's state lives in instance fields that carry over between
 * `LoadData` calls. The edit button opens a modal editor on a deep copy of the driver and copies
 * only the car-setup fields back when the editor reports `ChangeDone`.
 */
using NORRELIX.ExternalRCT;
using NORRELIX.Page;
using NORRELIX.Page.LiveTC;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static System.Collections.Specialized.BitVector32;


namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per UC_RealTime_Rank.xaml
    /// </summary>
    public partial class UC_RealTime_Rank : UserControl
    {
        /// <summary>
        /// Copy of the loaded driver's ID_Driver, set on every `LoadData`.
        /// </summary>
        public int drvID;

        // Static fields to control visibility across all instances
        public static bool CollapseLanes = false;
        public static bool CollapseAver = false;
        public static bool CollapseHeat = false;
        public static bool CollapseBest = false;
        public static bool CollapseProj = false;
        public static bool CollapseManches = false;

        /// <summary>
        /// Lane index compared against the loop index in `LoadData` and `RefreshLanesVisibility`.
        /// The matching lane gets a red border and stays visible even when `CollapseLanes` is set.
        /// </summary>
        private int _currentLane = -1; // -1 means no color
        /// <summary>
        /// Position held before the most recent change. It stays -1 until a move is seen, and while
        /// it is -1 no arrow is shown.
        /// </summary>
        private int _lastStablePosition = -1;
        /// <summary>
        /// Only read after `_lastStablePosition` has been set, and both are set together.
        /// </summary>
        private DateTime _lastMoveTime = DateTime.MinValue;

        public UC_RealTime_Rank()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Must run on the UI thread, since it touches controls directly. `drv.MancheLaps`,
        /// `ManchesSubLaps`, `ManchesAddLaps` and `Best_Laps` need at least LaneNumber entries, and
        /// `Best_Laps` must not be empty, or the indexing and `First()` calls throw.
        /// </summary>
        public void LoadData(DAT_Driver_in_Race drv, int position, int prevPosition, string projection, string heat, LinearGradientBrush bestLaneColor, int currentLane = -1)
        {
            drvID = drv.ID_Driver;
            _currentLane = currentLane;
            DataContext = drv;

            LBL_Position.Content = position.ToString();

            // Indicator logic: stable for 10s
            if (prevPosition > 0 && position != prevPosition)
            {
                // A `prevPosition` of 0 or less means there is no earlier ranking, so no move is
                // recorded. When `prevPosition` equals `position` on later calls, the stored move
                // is kept, so an arrow already showing stays up until its 10 s run out.
                _lastStablePosition = prevPosition; // Remember where it was before it moved
                _lastMoveTime = DateTime.Now;
            }

            // Worked case: the driver moves from 5th to 3rd, which stores 5 and the current time.
            // Reloads at 3rd within 10 s show the green up arrow, and after that the arrow is
            // hidden. If the driver returns to 5th, this test fails and the arrow hides at once.
            if (_lastStablePosition > 0 && _lastStablePosition != position)
            {
                if ((DateTime.Now - _lastMoveTime).TotalSeconds < 10)
                {
                    Icon_Trend.Visibility = Visibility.Visible;
                    // A lower number is a better rank, so moving to a smaller position shows the
                    // up arrow.
                    if (position < _lastStablePosition)
                    {
                        Icon_Trend.Kind = MaterialDesignThemes.Wpf.PackIconKind.ArrowUp;
                        Icon_Trend.Foreground = Brushes.LightGreen;
                    }
                    else
                    {
                        Icon_Trend.Kind = MaterialDesignThemes.Wpf.PackIconKind.ArrowDown;
                        Icon_Trend.Foreground = Brushes.Red;
                    }
                }
                else
                {
                    Icon_Trend.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                Icon_Trend.Visibility = Visibility.Collapsed;
            }



            // Every call discards the old lane columns and builds new ones, so the lane collapse
            // state is reapplied below as each column is created.
            SP_Lanes.Children.Clear();
            // The lane count comes from the global race-track setting, and each per-lane array on
            // the driver is indexed by this i.
            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
            {
                StackPanel inDiv = new StackPanel()
                {
                    Orientation = Orientation.Vertical,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Width = 45,
                };

                StackPanel LapNumberDiv = new StackPanel()
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center,
                };

                // Displayed laps = MancheLaps − ManchesSubLaps + ManchesAddLaps. For example, 12
                // counted, 1 removed and 2 added shows 13. The removed and added counts also
                // appear as small labels beside it.
                Label LBL_LapNumber = new Label()
                {
                    Content = (drv.MancheLaps[i] - drv.ManchesSubLaps[i] + drv.ManchesAddLaps[i]).ToString(RR.Ej()),
                    FontSize = 14,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(RR.Ge())),
                    Padding = new Thickness(0),
                };

                LapNumberDiv.Children.Add(LBL_LapNumber);

                if (drv.ManchesSubLaps[i] != 0) // lap removed
                {
                    LapNumberDiv.Children.Add(new Label()
                    {
                        Content = RR.l() + drv.ManchesSubLaps[i],
                        FontSize = 12,
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(RR.GF())),
                        Padding = new Thickness(2, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Top
                    });
                }

                if (drv.ManchesAddLaps[i] != 0) // lap added
                {
                    LapNumberDiv.Children.Add(new Label()
                    {
                        Content = RR.bI() + drv.ManchesAddLaps[i],
                        FontSize = 10,
                        Foreground = new SolidColorBrush(Colors.LightGreen),
                        Padding = new Thickness(2, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Top
                    });
                }

                inDiv.Children.Add(LapNumberDiv);

                // A best lap of 60 s or more is not printed; the RR.Gf() text is shown in its
                // place.
                string bestDate = DAT_Global.Log.PrintDatetime(drv.Best_Laps[i]);
                if (drv.Best_Laps[i].TimeOfDay.TotalSeconds >= 60)
                {
                    bestDate = RR.Gf();
                }

                Label BestDate = new Label()
                {
                    Content = bestDate,
                    FontSize = 11,
                    Padding = new Thickness(0, 2, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center,
                };

                // Index of this driver's lowest best lap. `IndexOf` returns the first match, so a
                // tie goes to the lowest lane index.
                int UltL = drv.Best_Laps.IndexOf(drv.Best_Laps.OrderBy(x => x.TimeOfDay).First());
                // Colour precedence: matching DAT_Global.TheFastest by time of day gives bold
                // blue. Because that test comes first, it wins even when this lane is also the
                // driver's own best, which would otherwise be green. Any other lane gets the
                // RR.Fq() colour.
                if (drv.Best_Laps[i].TimeOfDay == DAT_Global.TheFastest.TimeOfDay)
                {
                    BestDate.Foreground = new SolidColorBrush(Colors.DodgerBlue);
                    BestDate.FontWeight = FontWeights.Bold;
                }
                else if (i == UltL)
                {
                    BestDate.Foreground = new SolidColorBrush(Colors.LightGreen);
                }
                else
                {
                    BestDate.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(RR.Fq()));
                }
                inDiv.Children.Add(BestDate);

                // `inDiv` is wrapped in a Border only for the starting lane (yellow tint) or the
                // current lane (2 px red border). When both apply to the same lane, one Border
                // carries both the tint and the red outline.
                Border borB = null;

                if (drv.Starting_Lane == i)
                {
                    borB = new Border()
                    {
                        Background = new SolidColorBrush(Color.FromArgb(50, 255, 255, 0)), // Semi-transparent yellow
                        CornerRadius = new CornerRadius(3),
                        Width = 45,
                        Margin = new Thickness(2, 0, 2, 0)
                    };
                    borB.Child = inDiv;
                }

                if (_currentLane == i)
                {
                    if (borB == null)
                    {
                        borB = new Border()
                        {
                            CornerRadius = new CornerRadius(3),
                            Width = 45,
                            Margin = new Thickness(2, 0, 2, 0)
                        };
                        borB.Child = inDiv;
                    }
                    borB.BorderBrush = Brushes.Red;
                    borB.BorderThickness = new Thickness(2);
                }

                // With `CollapseLanes` set, every lane except `_currentLane` is hidden. An
                // unwrapped `inDiv` can never be the current lane, so it is always hidden then. It
                // gets the same 2 px side margins as a Border so the columns line up.
                if (borB != null)
                {
                    if (CollapseLanes && _currentLane != i)
                    {
                        borB.Visibility = Visibility.Collapsed;
                    }
                    SP_Lanes.Children.Add(borB);
                }
                else
                {
                    inDiv.Margin = new Thickness(2, 0, 2, 0);
                    if (CollapseLanes)
                    {
                        inDiv.Visibility = Visibility.Collapsed;
                    }
                    SP_Lanes.Children.Add(inDiv);
                }

            }


            LBL_totLap.Content = drv.RealTotalLaps.ToString();
            LBL_sectors.Content = drv.Total_Sectors.ToString();

     
            LBL_average.Content = DAT_Global.Log.PrintDatetime(drv.averageTime);
            // Same lowest-lap index as `UltL`. Above 59 999 ms, for example 61.2 s, the RR.l()
            // text replaces the time.
            int BestLapId = drv.Best_Laps.IndexOf(drv.Best_Laps.OrderBy(x => x.TimeOfDay).First());
            if (drv.Best_Laps[BestLapId].TimeOfDay.TotalMilliseconds > 59999)
            {
                LBL_best.Content = RR.l();
            }
            else
            {
                LBL_best.Content = DAT_Global.Log.PrintDatetime(drv.Best_Laps[BestLapId]);
            }
  


            // A checkered flag once this driver's status is EndRace, a car icon otherwise. Either
            // way it is tinted with the `bestLaneColor` passed in.
            if (drv.driverRaceStatus != DAT_Global.RaceStatus.EndRace)
            {
                Icon_Status.Kind = MaterialDesignThemes.Wpf.PackIconKind.CarInfo;
            }
            else
            {
                Icon_Status.Kind = MaterialDesignThemes.Wpf.PackIconKind.FlagCheckered;
            }
            Icon_Status.Foreground = bestLaneColor;
   


            LBL_projection.Content = projection;


            
            LBL_heat.Content = heat;

            LBL_manches.Content = drv.CurrentManches.ToString();

            // Apply visibility to newly created/refreshed elements
            RefreshAverVisibility();
            // Lane visibility was already set while building the columns, so only the fixed labels
            // are refreshed here.
            RefreshHeatVisibility();
            RefreshBestVisibility();
            RefreshProjVisibility();
            RefreshManchesVisibility();
        }

        /// <summary>
        /// Relies on SP_Lanes holding exactly one child per lane in lane order, as `LoadData`
        /// builds it, so the child index equals the lane index. It does nothing before the first
        /// `LoadData`. Unlike `LoadData`, it makes every lane visible again when `CollapseLanes` is
        /// false.
        /// </summary>
        public void RefreshLanesVisibility()
        {
            if (DataContext is DAT_Driver_in_Race)
            {
                int i = 0;
                foreach (UIElement child in SP_Lanes.Children)
                {
                    if (CollapseLanes && _currentLane != i)
                        child.Visibility = Visibility.Collapsed;
                    else
                        child.Visibility = Visibility.Visible;
                    i++;
                }
            }
        }

        public void RefreshAverVisibility()
        {
            LBL_average.Visibility = CollapseAver ? Visibility.Collapsed : Visibility.Visible;
        }

        public void RefreshHeatVisibility()
        {
            LBL_heat.Visibility = CollapseHeat ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// The best-lap flag also hides the status icon, since both share one column.
        /// </summary>
        public void RefreshBestVisibility()
        {
            LBL_best.Visibility = CollapseBest ? Visibility.Collapsed : Visibility.Visible;
            Icon_Status.Visibility = CollapseBest ? Visibility.Collapsed : Visibility.Visible;
        }

        public void RefreshProjVisibility()
        {
            LBL_projection.Visibility = CollapseProj ? Visibility.Collapsed : Visibility.Visible;
        }

        public void RefreshManchesVisibility()
        {
            LBL_manches.Visibility = CollapseManches ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Wired to the driver label's PreviewMouseLeftButtonDown, so each click on the name opens
        /// or closes the panel holding the edit button.
        /// </summary>
        private void ToggleAccordion_Click(object sender, MouseButtonEventArgs e)
        {
            if (AccordionPanel.Visibility == Visibility.Visible)
            {
                AccordionPanel.Visibility = Visibility.Collapsed;
            }
            else
            {
                AccordionPanel.Visibility = Visibility.Visible;
            }
        }

        private void BTN_EditCar_Click(object sender, RoutedEventArgs e)
        {
            DAT_Driver_in_Race drv = DataContext as DAT_Driver_in_Race;
            if (drv == null) return;

            // Edits go to a deep copy, so the live driver is untouched unless `ChangeDone` fires.
            DAT_Driver_in_Race cloneDrv = drv.DeepClone(drv);
            UC_CarPopup ucCar = new UC_CarPopup(cloneDrv, false);
            ucCar.Width = 600;
            ucCar.Height = 400;
            ucCar.HorizontalAlignment = HorizontalAlignment.Center;
            ucCar.VerticalAlignment = VerticalAlignment.Center;

            Frm_PanOut editWin = new Frm_PanOut()
            {
                Title = $"{RR.Gq()}{drv.Family}{RR.V()}{drv.Name}",
                Width = 650,
                Height = 450,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };

            Grid btOut = new Grid();
            btOut.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(RR.Gm()));
            btOut.Children.Add(ucCar);
            // `DataContext` is read again when the event fires, so the values land on whichever
            // driver is loaded by then. Only the eight car-setup fields are copied back, and every
            // other change on the copy is dropped.
            ucCar.ChangeDone += ((s, ev) =>
            {
                editWin.Close();
                DAT_Driver_in_Race current = this.DataContext as DAT_Driver_in_Race;
                if (current != null)
                {
                    current.AntWheels = cloneDrv.AntWheels;
                    current.PostWheels = cloneDrv.PostWheels;
                    current.Pickup = cloneDrv.Pickup;
                    current.Axel = cloneDrv.Axel;
                    current.CarMaker = cloneDrv.CarMaker;
                    current.Motor = cloneDrv.Motor;
                    current.Pignon = cloneDrv.Pignon;
                    current.Crown = cloneDrv.Crown;
                }
            });

            editWin.Dock_Main.Children.Add(btOut);
            // Blocks until the window closes. The handler was attached first, so a `ChangeDone`
            // raised during the dialog is handled.
            editWin.ShowDialog();
        }
    }
}

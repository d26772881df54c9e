/*
 * Renders one driver's final race row and its expandable detail panel, and opens a modal editor
 * whose changes go back to the enclosing results panel. LoadData is the entry point: it fills the
 * lane cells, totals and lane averages, keeps the driver as DataContext, then calls SetupChart,
 * BuildLapsGrid and BuildHistograms, which all read the per-lane lap lists and skip zero-time
 * entries. The edit button reads that DataContext back, so it edits nothing before LoadData has
 * run. One lane palette colours every view, and ApplyPrintTheme recolours only the charts LoadData
 * has already built.
 */
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.WPF;
using MaterialDesignThemes.Wpf;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace NORRELIX
{
    public partial class UC_finalRank : UserControl
    {
        /// <summary>
        /// Holds the ID of the driver last passed to LoadData; it stays 0 until LoadData runs.
        /// </summary>
        public int drvID = 0;
        /// <summary>
        /// Picks black or white text for a coloured background by weighted brightness on the 0–255
        /// scale. Yellow (255,255,0) scores 76.2 + 149.7 = 225.9, above 128, so it gets black text;
        /// red (255,0,0) scores 76.2 and purple (128,0,255) scores 67.3, so both get white.
        /// </summary>
        private Brush GetContrastColor(SKColor bg)
        {
            // Formula YIQ
            return (0.299 * bg.Red + 0.587 * bg.Green + 0.114 * bg.Blue > 128) ? Brushes.Black : Brushes.White;
        }

        /// <summary>
        /// One colour per lane, picked by lane index modulo 8 wherever it is used (lane averages,
        /// chart lines, table captions, histograms), so a lane keeps the same colour in every view
        /// and a ninth lane wraps back to yellow.
        /// </summary>
        private SKColor[] laneColors = new SKColor[]
         {
            new SKColor(255, 255, 0),    // Lane 1 = Yellow
            new SKColor(255, 0, 0),      // Lane 2 = Red
            new SKColor(255, 255, 255),  // Lane 3 = White
            new SKColor(0, 255, 0),      // Lane 4 = Green
            new SKColor(0, 255, 255),    // Lane 5 = Cyan
            new SKColor(255, 0, 255),    // Lane 6 = Magenta
            new SKColor(255, 128, 0),    // Lane 7 = Orange
            new SKColor(128, 0, 255)     // Lane 8 = Purple
         };

        /// <summary>
        /// Builds the control; if loading the XAML throws, the message and stack trace go to a
        /// message box instead of escaping the constructor, and the control is still created.
        /// </summary>
        public UC_finalRank()
        {
            try
            {
                InitializeComponent();
            }
            catch (Exception ex)
            {
                // Prefers the inner exception when one exists, falling back to the caught one.
                Exception inner = (ex.InnerException != null) ? ex.InnerException : ex;
                MessageBox.Show(uC_finalRank.messageBlock1 + inner.Message + uC_finalRank.messageBlock2 + inner.StackTrace);
            }
        }

        /// <summary>
        /// Fills the summary row and the detail panel from one driver's race record. The lane loops
        /// here run to the track's configured lane count, so Best_Laps, MancheLaps, ManchesSubLaps
        /// and ManchesAddLaps must each hold at least that many entries, while the chart, table and
        /// histograms follow the length of newLapTimes instead.
        /// </summary>
        public void LoadData(DAT_Driver_in_Race drv)
        {
            // Lane cells are rebuilt on every call, so clearing first keeps a reload from
            // appending a second set.
            SP_Lanes.Children.Clear();

            // Find the best (winner) lane — same overall best timeslot, tie prefers lower lane index
            DateTime bestLapTime = drv.Best_Laps[0];
            // Starts from lane 0, and because the comparison below is strictly less-than, a tie
            // keeps the lower lane: with best laps of 5.3, 5.1 and 5.1 s, lane index 1 wins.
            int bestLaneIndex = 0;
            drvID = drv.ID_Driver;
            // Tqual is stored in milliseconds; adding it to DateTime(0) gives a time-of-day value
            // the shared formatter can print, so 5432 becomes 5.432 s into the day.
            LBL_qualTime.Content = DAT_Global.Log.PrintDatetime(new DateTime(0) + TimeSpan.FromMilliseconds(drv.Tqual));

            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
            {
                // Only TimeOfDay is compared, so any date part in the stored values has no effect
                // on which lane wins.
                if (drv.Best_Laps[i].TimeOfDay < bestLapTime.TimeOfDay)
                {
                    bestLapTime = drv.Best_Laps[i];
                    bestLaneIndex = i;
                }
            }

            // Render each lane
            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
            {
                // Each lane cell is a 45-pixel column: the valid lap count with its penalty and
                // bonus marks on top, the lane's best lap below.
                StackPanel stackLane = new StackPanel
                {
                    Orientation = Orientation.Vertical,
                    VerticalAlignment = VerticalAlignment.Top,
                    Width = 45
                };

                StackPanel stackLaps = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                // Valid laps of this lane = laps - SubLaps + AddLaps
                int validLaps = drv.MancheLaps[i] - drv.ManchesSubLaps[i] + drv.ManchesAddLaps[i];
                // Shows the adjusted count, not the raw one, padded to two digits: 20 laps with 2
                // subtracted and 1 added show as 19, followed by a red -2 and a green +1.
                Label lblLap = new Label
                {
                    Content = validLaps.ToString("D2"),
                    FontSize = 16,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E0E0E0")),
                    Padding = new Thickness(0)
                };
                stackLaps.Children.Add(lblLap);

                // Penalty and bonus marks appear only when non-zero, so a lane without adjustments
                // shows just its count.
                if (drv.ManchesSubLaps[i] != 0)
                {
                    stackLaps.Children.Add(new Label
                    {
                        Content = $"-{drv.ManchesSubLaps[i]}",
                        FontSize = 13,
                        FontWeight = FontWeights.Bold,
                        Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF4444")),
                        Padding = new Thickness(2, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Top
                    });
                }
                if (drv.ManchesAddLaps[i] != 0)
                {
                    stackLaps.Children.Add(new Label
                    {
                        Content = $"+{drv.ManchesAddLaps[i]}",
                        FontSize = 10,
                        Foreground = new SolidColorBrush(Colors.LightGreen),
                        Padding = new Thickness(2, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Top
                    });
                }
                stackLane.Children.Add(stackLaps);

                // Best lap of this lane
                string bestLapStr = DAT_Global.Log.PrintDatetime(drv.Best_Laps[i]);
                // A best lap of a minute or more is shown as a fixed message text instead of the
                // formatted time.
                if (drv.Best_Laps[i].TimeOfDay.TotalSeconds >= 60) bestLapStr = uC_finalRank.messageBlock3;

                Label lblLane = new Label
                {
                    Content = bestLapStr,
                    FontSize = 11,
                    Padding = new Thickness(0, 2, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Center
                };

                // Colour priority: a lap equal to the race's fastest lap (DAT_Global.TheFastest)
                // is blue and bold, otherwise the driver's best lane is green and every other lane
                // grey; the fastest check comes first, so a driver holding the race record shows
                // blue even on the best lane.
                if (drv.Best_Laps[i].TimeOfDay == DAT_Global.TheFastest.TimeOfDay)
                {
                    lblLane.Foreground = new SolidColorBrush(Colors.DodgerBlue);
                    lblLane.FontWeight = FontWeights.Bold;
                }
                else if (i == bestLaneIndex)
                {
                    lblLane.Foreground = new SolidColorBrush(Colors.LightGreen);
                }
                else
                {
                    lblLane.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#888888"));
                }

                stackLane.Children.Add(lblLane);

                // Add lane to panel — highlight light yellow if this is the starting lane
                if (drv.Starting_Lane == i)
                {
                    // The starting lane is wrapped in a translucent yellow border that carries the
                    // margin; other lanes carry the same margin themselves, so both kinds of cell
                    // line up at 45 pixels plus 2 on each side.
                    Border highlightBorder = new Border
                    {
                        Background = new SolidColorBrush(Color.FromArgb(50, 255, 255, 0)), // Giallo chiaro
                        CornerRadius = new CornerRadius(3),
                        Width = 45,
                        Margin = new Thickness(2, 0, 2, 0),
                        Child = stackLane
                    };
                    SP_Lanes.Children.Add(highlightBorder);
                }
                else
                {
                    stackLane.Margin = new Thickness(2, 0, 2, 0);
                    SP_Lanes.Children.Add(stackLane);
                }
            }

            // Totals — Tot.Lap shows RealTotalLaps (SubLaps+AddLaps counted)
            LBL_totLap.Content = drv.RealTotalLaps.ToString("D2"); //calcolo dei giri effettivi totali (somma giri effettuati su tutte le corsie - sublaps + addlaps)
            // The last progressive time is the total race time; with an empty list LastOrDefault
            // returns DateTime's default value instead of throwing.
            LBL_totTime.Content = DAT_Global.Log.PrintDatetime(drv.progrTime.LastOrDefault());
            LBL_average.Content = DAT_Global.Log.PrintDatetime(drv.averageTime);
            LBL_react.Content = DAT_Global.Log.PrintDatetime(drv.reactionTime);

            // Average per-lane
            WP_LaneAverages.Children.Clear();
            // Lane averages are worked out from the recorded lap lists, one swatch and value per
            // configured lane.
            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
            {
                // Calculate average per-lane (quindi quella effettivamente usata durante la gara)
                DateTime laneAvg = new DateTime(0);
                // Each guard lets a lane with no list, a null list or an empty list fall through
                // with laneAvg left at zero.
                if (drv.newLapTimes != null && i < drv.newLapTimes.Count && drv.newLapTimes[i] != null && drv.newLapTimes[i].Count > 0)
                {
                    // Filter out reset marker
                    var validStatsLaps = drv.newLapTimes[i].Where(t => t.TimeOfDay.TotalMilliseconds > 0).ToList();
                    if (validStatsLaps.Count > 0)
                    {
                        // Mean over laps above zero only: 5200 ms, 5400 ms and a 0 reset marker
                        // give (5200 + 5400) / 2 = 5300 ms.
                        double avgMs = validStatsLaps.Sum(t => t.TimeOfDay.TotalMilliseconds) / validStatsLaps.Count;
                        laneAvg = new DateTime(0) + TimeSpan.FromMilliseconds(avgMs);
                    }
                }

                // The swatch uses the same palette entry as the chart line, so each average can be
                // matched to its curve.
                SKColor skColor = laneColors[i % laneColors.Length];
                Color mediaColor = Color.FromRgb(skColor.Red, skColor.Green, skColor.Blue);

                StackPanel stavg = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 10, 2) };

                Border circle = new Border
                {
                    Background = new SolidColorBrush(mediaColor),
                    Width = 12,
                    Height = 12,
                    CornerRadius = new CornerRadius(2),
                    Margin = new Thickness(0, 0, 4, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };

                // A zero average marks a lane without valid laps and is shown as a fixed message
                // text instead of a time.
                Label lbl = new Label
                {
                    Content = laneAvg.TimeOfDay.TotalMilliseconds > 0 ? DAT_Global.Log.PrintDatetime(laneAvg) : uC_finalRank.messageBlock4,
                    Foreground = Brushes.LightGray,
                    FontSize = 11,
                    Padding = new Thickness(0),
                    FontFamily = new FontFamily(uC_finalRank.fonttttt),
                    VerticalAlignment = VerticalAlignment.Center
                };
                stavg.Children.Add(circle);
                stavg.Children.Add(lbl);

                WP_LaneAverages.Children.Add(stavg);
            }
            // Stored as DataContext so the edit button can later read the same driver object back.
            this.DataContext = drv;

            // Inizializza il grafico dei giri
            SetupChart(drv);
            // Build laps table grid (one column per lane) and histograms
            BuildLapsGrid(drv);
            // Chart, table and histograms each clear and rebuild their own containers, so calling
            // LoadData again replaces the detail panel instead of duplicating it.
            BuildHistograms(drv);
        }

        /// <summary>
        /// Draws one line per lane with valid laps, in seconds, and adds a check box for each line
        /// that shows or hides it. A lane whose list is null, empty or holds only zero markers gets
        /// neither a line nor a box. An exception during setup is caught and ignored, so the rest
        /// of LoadData still runs.
        /// </summary>
        private void SetupChart(DAT_Driver_in_Race drv)
        {
            try
            {
                // Crea toggle checkboxes per ogni lane
                GridChartToggles.Children.Clear();

                var allSeries = new List<ISeries>();
                // The chart is bound to this observable collection, so the check box handlers
                // below only add or remove series and the chart follows the change.
                var activeSeries = new ObservableCollection<ISeries>();
                int laneCount = drv.newLapTimes?.Count ?? 0;

                for (int i = 0; i < laneCount; i++)
                {
                    if (drv.newLapTimes[i] == null || drv.newLapTimes[i].Count <= 0) continue;

                    // Crea data per questo lane (escludi marker reset 0:00)
                    var values = drv.newLapTimes[i]
                        .Where(t => t.TimeOfDay.TotalSeconds > 0)
                        .Select(t => t.TimeOfDay.TotalSeconds)
                        .ToArray();

                    // Because zero markers are removed before plotting, the x position counts
                    // valid laps, not the lap number in the table: a marker at lap 3 moves lap 4
                    // to the third point.
                    if (values.Length == 0) continue;

                    var skColor = laneColors[i % laneColors.Length];

                    var serie = new LineSeries<double>
                    {
                        Values = values,
                        Name = $"Lane {i + 1}",
                        Fill = null,
                        Stroke = new SolidColorPaint(skColor) { StrokeThickness = 2 },
                        GeometryFill = new SolidColorPaint(skColor),
                        GeometryStroke = null,
                        GeometrySize = 6,
                        LineSmoothness = 0.5
                    };
                    allSeries.Add(serie);
                    activeSeries.Add(serie);

                    // Crea checkbox toggle per questo lane
                    var toggle = new CheckBox
                    {
                        Content = $"Lane {i + 1}",
                        IsChecked = true,
                        Foreground = new SolidColorBrush(Color.FromRgb(skColor.Red, skColor.Green, skColor.Blue)),
                        Margin = new Thickness(0, 0, 8, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        FontSize = 10,
                        FontWeight = FontWeights.Bold
                    };
                    // Each handler closes over its own serie, so one box affects only its lane;
                    // the Contains checks keep a repeated Checked or Unchecked event from adding a
                    // duplicate or removing an absent series.
                    toggle.Checked += (s, e) =>
                    {
                        if (!activeSeries.Contains(serie))
                            activeSeries.Add(serie);
                    };
                    toggle.Unchecked += (s, e) =>
                    {
                        if (activeSeries.Contains(serie))
                            activeSeries.Remove(serie);
                    };
                    GridChartToggles.Children.Add(toggle);
                }

                // Assigned after the loop with every series already active, so the chart first
                // shows all lanes, matching the boxes that start checked.
                LapsChart.Series = activeSeries;
                LapsChart.LegendTextPaint = new SolidColorPaint(new SKColor(200, 200, 200));
                LapsChart.TooltipTextPaint = new SolidColorPaint(new SKColor(220, 220, 220));
                LapsChart.TooltipTextSize = 11;
                LapsChart.TooltipBackgroundPaint = new SolidColorPaint(new SKColor(30, 30, 30, 200));
                LapsChart.TooltipPosition = LiveChartsCore.Measure.TooltipPosition.Top;
                LapsChart.AnimationsSpeed = TimeSpan.FromMilliseconds(100);

                // Stili assi: linee sottili quasi invisibili, label grigio chiaro
                LapsChart.XAxes = new[] { new Axis
                {
                    // Dim separators and mid-grey labels suit the dark screen theme;
                    // ApplyPrintTheme swaps them for lighter separators and darker labels.
                    SeparatorsPaint = new SolidColorPaint(new SKColor(50, 50, 50)) { StrokeThickness = 1 },
                    LabelsPaint = new SolidColorPaint(new SKColor(150, 150, 150)),
                    TextSize = 11
                }};
                LapsChart.YAxes = new[] { new Axis
                {
                    SeparatorsPaint = new SolidColorPaint(new SKColor(50, 50, 50)) { StrokeThickness = 1 },
                    LabelsPaint = new SolidColorPaint(new SKColor(150, 150, 150)),
                    TextSize = 11
                }};
            }
            catch
            {
            }
        }

        // Switches the chart colors to dark ink on a light background for printing.
        public void ApplyPrintTheme()
        {
            // Replaces paints on the existing chart objects instead of rebuilding them, so the
            // plotted data stays untouched.
            LapsChart.LegendTextPaint = new SolidColorPaint(new SKColor(30, 30, 30));
            LapsChart.TooltipTextPaint = new SolidColorPaint(new SKColor(30, 30, 30));
            LapsChart.TooltipBackgroundPaint = new SolidColorPaint(new SKColor(240, 240, 240, 200));

            // Skips the axes when they were never set, as when SetupChart failed before assigning
            // them; only the first axis on each side is recoloured.
            if (LapsChart.XAxes != null && LapsChart.XAxes.Any())
            {
                var xAxis = LapsChart.XAxes.First();
                xAxis.SeparatorsPaint = new SolidColorPaint(new SKColor(200, 200, 200)) { StrokeThickness = 1 };
                LapsChart.XAxes.First().LabelsPaint = new SolidColorPaint(new SKColor(80, 80, 80));
            }
            if (LapsChart.YAxes != null && LapsChart.YAxes.Any())
            {
                var yAxis = LapsChart.YAxes.First();
                yAxis.SeparatorsPaint = new SolidColorPaint(new SKColor(200, 200, 200)) { StrokeThickness = 1 };
                LapsChart.YAxes.First().LabelsPaint = new SolidColorPaint(new SKColor(80, 80, 80));
            }

            // Only StackPanel children of the histogram area are searched, and inside them only
            // direct CartesianChart and Label children, so charts nested deeper keep their
            // colours.
            foreach (var child in GridHistogramsContainer.Children)
            {
                if (child is StackPanel sp)
                {
                    foreach (var hChild in sp.Children)
                    {
                        if (hChild is CartesianChart chart)
                        {
                            chart.TooltipTextPaint = new SolidColorPaint(new SKColor(30, 30, 30));
                            chart.TooltipBackgroundPaint = new SolidColorPaint(new SKColor(240, 240, 240, 200));
                            if (chart.XAxes != null && chart.XAxes.Any())
                            {
                                var xAxis = chart.XAxes.First();
                                xAxis.SeparatorsPaint = new SolidColorPaint(new SKColor(200, 200, 200)) { StrokeThickness = 1 };
                                chart.XAxes.First().LabelsPaint = new SolidColorPaint(new SKColor(80, 80, 80));
                            }
                            if (chart.YAxes != null && chart.YAxes.Any())
                            {
                                var yAxis = chart.YAxes.First();
                                yAxis.SeparatorsPaint = new SolidColorPaint(new SKColor(200, 200, 200)) { StrokeThickness = 1 };
                                chart.YAxes.First().LabelsPaint = new SolidColorPaint(new SKColor(80, 80, 80));
                            }
                            // With zero animation speed, histogram changes are drawn at once
                            // without transition frames.
                            chart.AnimationsSpeed = TimeSpan.Zero;
                        }
                        else if (hChild is Label lbl)
                        {
                            // Labels beside the histograms turn black so they stay readable on the
                            // light background this theme targets.
                            lbl.Foreground = Brushes.Black;
                        }
                    }
                }
            }
        }

        // ---------- handler ----------
        private void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Shared by TB_points and TB_extra: the typed text is tested against a stored pattern,
            // and a match sets Handled so WPF does not insert it; the pattern is rebuilt on every
            // keystroke.
            Regex regex = new(uC_finalRank.messageBlock5);
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Clicking the driver name shows or hides the detail panel under the row.
        /// </summary>
        private void ToggleAccordion_Click(object sender, MouseButtonEventArgs e)
        {
            if (AccordionPanel.Visibility == Visibility.Visible)
                AccordionPanel.Visibility = Visibility.Collapsed;
            else
                AccordionPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Opens a modal editor on a deep copy of the shown driver, so nothing reaches the race
        /// data until Save. Save writes the header fields into the copy, closes the window, finds
        /// the enclosing Pan_RaceFinal, replaces the driver with the same ID in its LocalraceDrv
        /// list and calls ApplyDriverEdit; Cancel drops the copy.
        /// </summary>
        private void BTN_EditDriver_Click(object sender, RoutedEventArgs e)
        {
            DAT_Driver_in_Race? drv = this.DataContext as DAT_Driver_in_Race;
            // Returns when LoadData has not yet set a driver as DataContext.
            if (drv == null) return;

            // Window in stile V2
            var editWin = new Frm_PanOut
            {
                Title = uC_finalRank.messageBlock6 + drv.Family + uC_finalRank.messageBlock7 + drv.Name,
                Width = 1400,
                Height = 580,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };

            // Popup layer for color/brand pickers
            var popupGrid = new Grid
            {
                Background = new SolidColorBrush(Color.FromArgb(180, 0, 0, 0)),
                Visibility = Visibility.Collapsed
            };
            // The overlay shares the main layout's cell with a higher Z index, so when visible it
            // darkens and covers the whole editor and takes the clicks until hidden again.
            Panel.SetZIndex(popupGrid, 100);

            // Main layout per editWin.Dock_Main
            var mainGrid = new Grid();
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // row 0: header
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // row 1: laps
            mainGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // row 2

            // Clone del driver corrente
            var cloneDrv = drv.DeepClone(drv);
            // The car popup and the lane editors are handed only the copy, directly or through
            // this one-element list, never drv itself.
            var localList = new List<DAT_Driver_in_Race> { cloneDrv };

            // ---------- HEADER ----------
            var headerGrid = new Grid { Margin = new Thickness(10) };
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            headerGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var lblDriver = new Label
            {
                Content = cloneDrv.Family + uC_finalRank.messageBlock8 + cloneDrv.Name,
                FontSize = 24,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(lblDriver, 0);
            headerGrid.Children.Add(lblDriver);

            var headerCenter = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };

            var lblTQual = new Label { Content = uC_finalRank.messageBlock9, Foreground = Brushes.LightGray, FontSize = 16, VerticalAlignment = VerticalAlignment.Center };
            // Tqual milliseconds are shown as a time of day formatted with a stored pattern; Save
            // converts the text back to milliseconds.
            var txtTQual = new TextBox { Text = new DateTime(0).AddMilliseconds(cloneDrv.Tqual).ToString(uC_finalRank.messageBlock10), Width = 100, FontSize = 16, Background = Brushes.Black, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(5), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };

            var lblPrevLaps = new Label { Content = uC_finalRank.messageBlock11, Foreground = Brushes.LightGray, FontSize = 16, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(15, 0, 0, 0) };
            var txtPrevLaps = new TextBox { Text = cloneDrv.PrevRaceLaps.ToString(), Width = 60, FontSize = 16, Background = Brushes.Black, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(5), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };

            var lblSectors = new Label { Content = uC_finalRank.messageBlock12, Foreground = Brushes.LightGray, FontSize = 16, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(15, 0, 0, 0) };
            var txtSectors = new TextBox { Text = cloneDrv.Total_Sectors.ToString(), Width = 60, FontSize = 16, Background = Brushes.Black, Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Padding = new Thickness(5), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };

            // One control template, parsed from a XAML string at run time, is shared by the car,
            // Cancel and Save buttons.
            var buttonTemplate = (ControlTemplate)XamlReader.Parse(uC_finalRank.messageBlock13);

            var btnCar = new Button
            {
                Template = buttonTemplate,
                Margin = new Thickness(20, 0, 0, 0),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(uC_finalRank.messageBlock14)),
                Foreground = Brushes.White,
                Cursor = Cursors.Hand,
                BorderThickness = new Thickness(0),
                Width = 40, Height = 40,
                ToolTip = uC_finalRank.messageBlock15,
                Content = new PackIcon { Kind = PackIconKind.Car, Width = 20, Height = 20 },
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 5,
                    ShadowDepth = 2,
                    Opacity = 0.5
                }
            };
            // Each click builds a fresh car popup on the copy and shows it on the overlay; the
            // popup's ChangeDone event clears and hides the overlay again.
            btnCar.Click += (s, ev) =>
            {
                var ucCar = new UC_CarPopup(cloneDrv, false)
                {
                    Width = 600,
                    Height = 400,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                ucCar.ChangeDone += (senderObj, args) =>
                {
                    popupGrid.Children.Clear();
                    popupGrid.Visibility = Visibility.Collapsed;
                };
                // Clearing first keeps a repeated click from stacking a second popup on the
                // overlay.
                popupGrid.Children.Clear();
                popupGrid.Children.Add(ucCar);
                popupGrid.Visibility = Visibility.Visible;
            };

            var btnCancel = new Button
            {
                Template = buttonTemplate,
                Content = uC_finalRank.messageBlock16,
                Width = 100,
                Height = 40,
                Margin = new Thickness(30, 0, 10, 0),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(uC_finalRank.messageBlock17)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(uC_finalRank.messageBlock18)),
                BorderThickness = new Thickness(2),
                Cursor = Cursors.Hand,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = (Color)ColorConverter.ConvertFromString(uC_finalRank.messageBlock19),
                    BlurRadius = 10,
                    ShadowDepth = 0,
                    Opacity = 0.4
                }
            };
            btnCancel.Click += (s, ev) =>
            {
                // Closing here discards the copy, since it was never placed in the parent's list.
                editWin.Close();
            };

            var btnSave = new Button
            {
                Template = buttonTemplate,
                Content = uC_finalRank.messageBlock20,
                Width = 120,
                Height = 40,
                Margin = new Thickness(0, 0, 0, 0),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(uC_finalRank.messageBlock21)),
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(uC_finalRank.messageBlock23)),
                FontWeight = FontWeights.ExtraBold,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = (Color)ColorConverter.ConvertFromString(uC_finalRank.messageBlock24),
                    BlurRadius = 12,
                    ShadowDepth = 0,
                    Opacity = 0.6
                }
            };
            // Each header field is applied only if it parses: the qualifying time must match a
            // stored pattern and is then read back to milliseconds (5.432 s into the day becomes
            // 5432), and the lap and sector counts need a valid integer, so a bad entry keeps the
            // copy's earlier value.
            btnSave.Click += (s, ev) =>
            {
                // A qualifying time that fails the date conversion keeps the copy's earlier value,
                // and the lap and sector fields are still applied.
                try
                {
                    // Tempo qualifica
                    if (Regex.IsMatch(txtTQual.Text, uC_finalRank.messageBlock25) && DateTime.TryParse(uC_finalRank.messageBlock26 + txtTQual.Text, out DateTime tq))
                        cloneDrv.Tqual = (int)tq.TimeOfDay.TotalMilliseconds;

                    // Giri precedenti
                    if (int.TryParse(txtPrevLaps.Text, out int prev))
                        cloneDrv.PrevRaceLaps = prev;

                    // Settori
                    if (int.TryParse(txtSectors.Text, out int sect))
                        cloneDrv.Total_Sectors = sect;
                }
                catch { /* ignore formato errato */ }

                // The window closes before the parent is updated, so ApplyDriverEdit runs with the
                // editor already gone.
                editWin.Close();

                // Find the parent Pan_RaceFinal
                DependencyObject? parent = System.Windows.Media.VisualTreeHelper.GetParent(this);
                // Walks up the visual tree from this control until it meets a Pan_RaceFinal; if
                // none encloses it, the loop ends at null and the edit is applied nowhere.
                while (parent != null && !(parent is Pan_RaceFinal))
                {
                    parent = System.Windows.Media.VisualTreeHelper.GetParent(parent);
                }
                var pan = parent as Pan_RaceFinal;
                if (pan != null)
                {
                    // Update the driver in LocalraceDrv
                    int idx = pan.LocalraceDrv.FindIndex(d => d.ID_Driver == cloneDrv.ID_Driver);
                    // The copy replaces the entry whose ID_Driver matches; with no match the list
                    // stays as it is, but ApplyDriverEdit is still called.
                    if (idx >= 0)
                        pan.LocalraceDrv[idx] = cloneDrv;
                    pan.ApplyDriverEdit();
                }
            };

            headerCenter.Children.Add(lblTQual);
            headerCenter.Children.Add(txtTQual);
            headerCenter.Children.Add(lblPrevLaps);
            headerCenter.Children.Add(txtPrevLaps);
            headerCenter.Children.Add(lblSectors);
            headerCenter.Children.Add(txtSectors);
            headerCenter.Children.Add(btnCar);
            headerCenter.Children.Add(btnCancel);
            headerCenter.Children.Add(btnSave);

            Grid.SetColumn(headerCenter, 1);
            headerGrid.Children.Add(headerCenter);

            Grid.SetRow(headerGrid, 0);
            mainGrid.Children.Add(headerGrid);

            // ---------- LAPS GRID ----------
            var lapsGrid = new Grid { Margin = new Thickness(5) };
            // One lap editor per configured lane, each at least 250 pixels wide; the horizontal
            // scroll viewer takes over when the lanes are wider than the window.
            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
            {
                lapsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 250 });
                var ucLap = new UC_V2_EditLap();
                ucLap.LocalList = localList;
                // LocalList is assigned before Init, so the list holding the copy is in place when
                // Init receives the driver ID and zero-based lane index.
                ucLap.Init(cloneDrv.ID_Driver, i);
                Grid.SetColumn(ucLap, i);
                lapsGrid.Children.Add(ucLap);
            }
            var lapsScroll = new ScrollViewer { HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, Content = lapsGrid };
            Grid.SetRow(lapsScroll, 1);
            mainGrid.Children.Add(lapsScroll);

            // ---------- WRAP EVERYTHING ----------
            var wrapGrid = new Grid();
            // The overlay is added after the main layout; together with its Z index this keeps it
            // on top.
            wrapGrid.Children.Add(mainGrid);
            wrapGrid.Children.Add(popupGrid);

            // The editor content goes into the window's Dock_Main panel, and ShowDialog below
            // blocks this handler until the window closes.
            editWin.Dock_Main.Children.Add(wrapGrid);

            // mostra la finestra modale
            editWin.ShowDialog();
        }

        /// <summary>
        /// Builds the all-laps table: a header with one coloured caption per lane, then one row per
        /// lap index up to the longest lane's list. The lane count comes from the length of
        /// newLapTimes, not the track setting, and the same count decides whether the histograms
        /// sit beside the table or below it.
        /// </summary>
        private void BuildLapsGrid(DAT_Driver_in_Race drv)
        {
            // Build the "All Laps" section: one row per lap, one column per lane.
            GridLapsContainer.Children.Clear();
            if (drv.newLapTimes == null || drv.newLapTimes.Count == 0) return;

            // Estimate laneCount from the driving lap times
            int laneCount = drv.newLapTimes.Count;

            // Calculate max lap count across all lanes
            int maxLaps = 0;
            foreach (var laneTimes in drv.newLapTimes)
            {
                if (laneTimes != null && laneTimes.Count > maxLaps)
                    maxLaps = laneTimes.Count;
            }
            // Returns with the container empty when every lane list is null or empty, leaving the
            // previous layout of GridLower in place.
            if (maxLaps == 0) return;

            // Up to six lanes the table and histograms share one row, the histograms capped at 800
            // pixels; with seven or more the histograms move to a second row and may widen to
            // 1300.
            if (laneCount <= 6)
            {
                GridLower.RowDefinitions.Clear();
                GridLower.ColumnDefinitions.Clear();
                GridLower.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                GridLower.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                Grid.SetRow(GridLapsContainer, 0);
                Grid.SetColumn(GridLapsContainer, 0);

                Grid.SetRow(GridHistogramsContainer, 0);
                Grid.SetColumn(GridHistogramsContainer, 1);
                GridHistogramsContainer.MaxWidth = 800;
            }
            else
            {
                GridLower.ColumnDefinitions.Clear();
                GridLower.RowDefinitions.Clear();
                GridLower.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                GridLower.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                Grid.SetRow(GridLapsContainer, 0);
                Grid.SetColumn(GridLapsContainer, 0);

                Grid.SetRow(GridHistogramsContainer, 1);
                Grid.SetColumn(GridHistogramsContainer, 0);
                GridHistogramsContainer.MaxWidth = 1300;
            }

            // Main container: vertical stacking of rows; each row holds one lap across the lanes
            StackPanel mainContainer = new StackPanel
            {
                Orientation = Orientation.Vertical
            };

            // Add header row with the lap number caption and the lane labels
            StackPanel headerCol = new StackPanel { Orientation = Orientation.Horizontal };
            Label lblLapNum = new Label
            {
                Content = uC_finalRank.messageBlock27,
                Width = 50,
                Foreground = Brushes.Gray,
                FontWeight = FontWeights.Bold,
                HorizontalContentAlignment = HorizontalAlignment.Center
            };
            headerCol.Children.Add(lblLapNum);
            for (int l = 0; l < laneCount; l++)
            {
                SKColor skColor = laneColors[l % laneColors.Length];
                Color mediaColor = Color.FromRgb(skColor.Red, skColor.Green, skColor.Blue);

                // Caption colour comes from the lane palette and its text from GetContrastColor,
                // so yellow, white, green, cyan and orange lanes get black text while red, magenta
                // and purple get white.
                Label lblLane = new Label
                {
                    Content = uC_finalRank.messageBlock28 + (l + 1),
                    Width = 65,
                    Background = new SolidColorBrush(mediaColor),
                    Foreground = GetContrastColor(skColor),
                    FontWeight = FontWeights.Bold,
                    Padding = new Thickness(0),
                    HorizontalContentAlignment = HorizontalAlignment.Center
                };
                headerCol.Children.Add(lblLane);
            }
            mainContainer.Children.Add(headerCol);

            // Best lap of the race for highlighting
            var bestRaceLap = DAT_Global.TheFastest;

            // For each lap, create a row with cells for each lane
            for (int lapIndex = 0; lapIndex < maxLaps; lapIndex++)
            {
                StackPanel rowPanel = new StackPanel { Orientation = Orientation.Horizontal };

                // Lap number label
                Label lblLap = new Label
                {
                    Content = (lapIndex + 1).ToString(),
                    Width = 50,
                    Foreground = Brushes.Gray,
                    HorizontalContentAlignment = HorizontalAlignment.Center
                };
                rowPanel.Children.Add(lblLap);

                // Lap time cells for each lane
                for (int lane = 0; lane < laneCount; lane++)
                {
                    // Each cell starts as a fixed placeholder text in light grey with no border;
                    // lanes shorter than maxLaps and zero reset markers keep it, so every row has
                    // one cell per lane.
                    string cellText = uC_finalRank.messageBlock29;
                    Brush fgBrush = Brushes.LightGray;
                    Thickness border = new Thickness(0);
                    Brush borderBrush = Brushes.Transparent;

                    if (drv.newLapTimes[lane] != null && lapIndex < drv.newLapTimes[lane].Count)
                    {
                        DateTime t = drv.newLapTimes[lane][lapIndex];
                        if (t.TimeOfDay.TotalMilliseconds > 0)
                        {
                            cellText = DAT_Global.Log.PrintDatetime(t);
                            // Laps of a minute or more show a fixed message text, as in the lane
                            // cells above, but are still coloured if they match a best lap.
                            if (t.TimeOfDay.TotalSeconds >= 60) cellText = uC_finalRank.messageBlock30;

                            // The race's fastest lap takes priority and gets a 2-pixel border in a
                            // stored colour; only otherwise is a lap equal to this lane's
                            // Best_Laps entry coloured green, so Best_Laps needs at least as many
                            // entries as newLapTimes has lanes. Several laps with the same time
                            // are all highlighted.
                            if (t.TimeOfDay == DAT_Global.TheFastest.TimeOfDay)
                            {
                                // Race best lap — green with border
                                fgBrush = new SolidColorBrush(Colors.LightGreen);
                                borderBrush = new SolidColorBrush((System.Windows.Media.Color)ColorConverter.ConvertFromString(uC_finalRank.messageBlock31));
                                border = new Thickness(2);
                            }
                            else if (t.TimeOfDay == drv.Best_Laps[lane].TimeOfDay)
                            {
                                // Lane personal best — standard green
                                fgBrush = new SolidColorBrush(Colors.LightGreen);
                            }
                        }
                    }

                    Label lblLaneTime = new Label
                    {
                        Content = cellText,
                        Width = 65,
                        Foreground = fgBrush,
                        BorderBrush = borderBrush,
                        BorderThickness = border,
                        FontFamily = new FontFamily(uC_finalRank.fonttttt),
                        HorizontalContentAlignment = HorizontalAlignment.Center
                    };
                    rowPanel.Children.Add(lblLaneTime);
                }
                mainContainer.Children.Add(rowPanel);
            }

            GridLapsContainer.Children.Add(mainContainer);
        }

        /// <summary>
        /// Builds one histogram per lane that has at least one lap above zero, in lane order,
        /// through ChartUtils.CreateHistogram; lanes with no valid laps add nothing to the wrap
        /// panel.
        /// </summary>
        private void BuildHistograms(DAT_Driver_in_Race drv)
        {
            GridHistogramsContainer.Children.Clear();
            if (drv.newLapTimes == null || drv.newLapTimes.Count == 0) return;

            // Build a histogram for EVERY lane (driver may have run on 2+ lanes)
            int laneCount = drv.newLapTimes.Count;
            for (int lane = 0; lane < laneCount; lane++)
            {
                var laps = new List<double>();
                if (drv.newLapTimes[lane] != null)
                {
                    // Convert to seconds and exclude the 0:00 reset marker
                    laps = drv.newLapTimes[lane]
                        .Where(t => t.TimeOfDay.TotalSeconds > 0)
                        .Select(t => t.TimeOfDay.TotalSeconds)
                        .OrderBy(t => t) // Sort to make histogram easier
                        .ToList();
                }

                if (laps.Count > 0)
                {
                    // Lane color for the histogram
                    SKColor skColor = laneColors[lane % laneColors.Length];

                    // Lap times go in sorted and in seconds, with the one-based lane number and
                    // the lane's palette colour, so each histogram matches its chart line and
                    // table caption; the bins are a fixed 0.1 s wide.
                    var container = ChartUtils.CreateHistogram(
                        laneLaps: laps,
                        laneIndex: lane + 1,
                        col: skColor,
                        useFixedBinSize: true,
                        fixedBinSize: 0.1
                    );

                    // ApplyPrintTheme later searches these added containers for charts and labels
                    // to recolour.
                    GridHistogramsContainer.Children.Add(container);
                }
            }
        }
    }
}

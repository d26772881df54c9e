/*
 * Builds a driver's lap-time view from a list of race drivers. The constructor does all the work
 * in one pass and needs DAT_Global.CurrentSetting.RaceTrack to be set up first. For each lane it
 * adds a line series to LapsChart and a histogram column to otherPlots. It then adds one more
 * column holding a chart that sets the chosen driver's laps against all other drivers' laps pooled
 * together. Every driver's newLapTimes must hold at least LaneNumber lists, or the indexing
 * throws.
 */
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.WPF;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;



namespace NORRELIX {
    public partial class UC_DataPlotting : UserControl {
        public UC_DataPlotting(int driverID, List<DAT_Driver_in_Race> Drivers) {
            this.InitializeComponent();
            this.DataContext = this;
            // driverID must be present in Drivers: FindIndex returns -1 when it is missing, and
            // Drivers[-1] then throws ArgumentOutOfRangeException.
            var index = Drivers.FindIndex(new Predicate<DAT_Driver_in_Race>(x => x.ID_Driver == driverID));
            var driver = Drivers[index];
            var series = new System.Collections.ObjectModel.ObservableCollection<ISeries>();
            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++) {
                var yValues = new List<double>();
                var xValues = new List<double>();
                var yValuesLimited = new List<double>();
                // The top chart keeps every lap, including index 0. The comparison chart below
                // skips that entry.
                for (int l = 0; l < driver.newLapTimes[i].Count; l++) {
                    xValues.Add(l);
                    // Only the time of day counts as the lap duration, in seconds with fractions.
                    // For example, a value at 00:01:05.250 becomes 65.25. The date part is
                    // ignored.
                    yValuesLimited.Add(driver.newLapTimes[i][l].TimeOfDay.TotalMilliseconds / 1000);
                    yValues.Add(driver.newLapTimes[i][l].TimeOfDay.TotalMilliseconds / 1000);
                }
                // A lane with no laps gets neither a line series nor a histogram column, so column
                // count can be lower than LaneNumber.
                if (yValuesLimited.Count > 0) {
                    // Lane colours repeat when there are fewer colours than lanes. With 4 lanes
                    // and 2 colours, lane index 3 uses colour index 1. An empty Color_Lane list
                    // makes the modulo throw DivideByZeroException.
                    var lineColor = this.SetLineColor(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[i % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count]);
                    // Only RGB is copied, so the Skia colour is always fully opaque.
                    var skColor = new SkiaSharp.SKColor(lineColor.R, lineColor.G, lineColor.B);
                    series.Add(new LineSeries<double> {
                        Values = yValuesLimited,
                        Name = it.rr.cF() + (i + 1).ToString(),
                        Fill = null,
                        Stroke = new SolidColorPaint(skColor) { StrokeThickness = 2 },
                        GeometryFill = new SolidColorPaint(skColor),
                        GeometryStroke = null,
                        GeometrySize = 6,
                        LineSmoothness = 0.5
                    });
                    // The lane number is passed 1-based to match the series name.
                    var histControl = ChartUtils.CreateHistogram(yValues, i + 1, skColor, bucketsCount: 5);
                    otherPlots.ColumnDefinitions.Add(new ColumnDefinition {
                        Width = new GridLength(1, GridUnitType.Star)
                    });
                    otherPlots.Children.Add(histControl);
                    // Count - 1 places the histogram in the column just added, so histograms fill
                    // the columns left to right in lane order.
                    Grid.SetColumn(histControl, otherPlots.ColumnDefinitions.Count - 1);
                }
            }
            LapsChart.Series = series;
            LapsChart.TooltipPosition = LiveChartsCore.Measure.TooltipPosition.Top;
            LapsChart.TooltipTextPaint = new SolidColorPaint(new SkiaSharp.SKColor(220, 220, 220));
            LapsChart.TooltipTextSize = 11;
            LapsChart.TooltipBackgroundPaint = new SolidColorPaint(new SkiaSharp.SKColor(30, 30, 30, 200));
            LapsChart.AnimationsSpeed = TimeSpan.FromMilliseconds(100);
            LapsChart.XAxes = new LiveChartsCore.SkiaSharpView.Axis[] { new LiveChartsCore.SkiaSharpView.Axis {
                    SeparatorsPaint = new SolidColorPaint(new SkiaSharp.SKColor(50, 50, 50)) { StrokeThickness = 1 },
                    LabelsPaint = new SolidColorPaint(new SkiaSharp.SKColor(150, 150, 150)),
                    TextSize = 11
                } };
            LapsChart.YAxes = new LiveChartsCore.SkiaSharpView.Axis[] { new LiveChartsCore.SkiaSharpView.Axis {
                    SeparatorsPaint = new SolidColorPaint(new SkiaSharp.SKColor(50, 50, 50)) { StrokeThickness = 1 },
                    LabelsPaint = new SolidColorPaint(new SkiaSharp.SKColor(150, 150, 150)),
                    TextSize = 11
                } };
            // Styled like LapsChart but built in code with a fixed 300-pixel height, because it is
            // placed inside otherPlots next to the histograms.
            var otherChart = new CartesianChart {
                Height = 300,
                Margin = new Thickness(5),
                Background = System.Windows.Media.Brushes.Transparent,
                TooltipPosition = LiveChartsCore.Measure.TooltipPosition.Top,
                TooltipTextPaint = new SolidColorPaint(new SkiaSharp.SKColor(220, 220, 220)),
                TooltipTextSize = 11,
                TooltipBackgroundPaint = new SolidColorPaint(new SkiaSharp.SKColor(30, 30, 30, 200)),
                AnimationsSpeed = TimeSpan.FromMilliseconds(100),
                XAxes = new LiveChartsCore.SkiaSharpView.Axis[] { new LiveChartsCore.SkiaSharpView.Axis {
                        SeparatorsPaint = new SolidColorPaint(new SkiaSharp.SKColor(50, 50, 50)) { StrokeThickness = 1 },
                        LabelsPaint = new SolidColorPaint(new SkiaSharp.SKColor(150, 150, 150)),
                        TextSize = 11
                    } },
                YAxes = new LiveChartsCore.SkiaSharpView.Axis[] { new LiveChartsCore.SkiaSharpView.Axis {
                        SeparatorsPaint = new SolidColorPaint(new SkiaSharp.SKColor(50, 50, 50)) { StrokeThickness = 1 },
                        LabelsPaint = new SolidColorPaint(new SkiaSharp.SKColor(150, 150, 150)),
                        TextSize = 11
                    } }
            };
            var otherSeries = new System.Collections.ObjectModel.ObservableCollection<ISeries>();
            var newSeries = new List<double>();
            // All other drivers' laps go into one list, driver by driver and lane by lane within
            // each driver. Each point's x position is therefore just its place in that list, not a
            // lap number.
            foreach (var otherDriver in Drivers) {
                if (otherDriver.ID_Driver != driver.ID_Driver) {
                    for (int k = 0; k < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; k++) {
                        // Starting at j = 1 drops the first entry of each lane. TotalSeconds gives
                        // the same value as the ms/1000 used above.
                        for (int j = 1; j < otherDriver.newLapTimes[k].Count; j++) {
                            newSeries.Add(otherDriver.newLapTimes[k][j].TimeOfDay.TotalSeconds);
                        }
                    }
                }
            }
            // A series is added only when there are at least two points, so a single pooled lap
            // draws nothing.
            if (newSeries.Count > 1) {
                otherSeries.Add(new LineSeries<double> {
                    Values = newSeries,
                    Name = it.rr.fy(),
                    Fill = null,
                    Stroke = new SolidColorPaint(new SkiaSharp.SKColor(0, 100, 0)) { StrokeThickness = 2 },
                    GeometryFill = new SolidColorPaint(new SkiaSharp.SKColor(0, 100, 0)),
                    GeometryStroke = null,
                    GeometrySize = 6,
                    LineSmoothness = 0.5
                });
            }
            // The chosen driver's laps are collected in the same order and with the same skipped
            // first entry, so both series line up index by index.
            var currentList = new List<double>();
            for (int k = 0; k < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; k++) {
                for (int j = 1; j < driver.newLapTimes[k].Count; j++) {
                    currentList.Add(driver.newLapTimes[k][j].TimeOfDay.TotalSeconds);
                }
            }
            if (currentList.Count > 1) {
                otherSeries.Add(new LineSeries<double> {
                    Values = currentList,
                    Name = driver.Name + it.rr.V() + driver.Family + it.rr.fZ(),
                    Fill = null,
                    Stroke = new SolidColorPaint(new SkiaSharp.SKColor(255, 165, 0)) { StrokeThickness = 2 },
                    GeometryFill = new SolidColorPaint(new SkiaSharp.SKColor(255, 165, 0)),
                    GeometryStroke = null,
                    GeometrySize = 6,
                    LineSmoothness = 0.5
                });
            }
            otherChart.Series = otherSeries;
            // The border colours come from strings parsed by ColorConverter. A string it cannot
            // parse throws here and stops the whole control from being built.
            var borderContainer = new Border {
                Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(it.rr.cj())),
                BorderBrush = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(it.rr.cJ())),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(5),
                Padding = new Thickness(5),
                Child = otherChart
            };
            // The comparison chart always gets the last column, after any histograms, with the
            // same star width as each of them.
            otherPlots.ColumnDefinitions.Add(new ColumnDefinition {
                Width = new GridLength(1, GridUnitType.Star)
            });
            otherPlots.Children.Add(borderContainer);
            Grid.SetColumn(borderContainer, otherPlots.ColumnDefinitions.Count - 1);
        }

        /// <summary>
        /// Turns an HTML colour string into System.Drawing.Color. For example, "#FF0000" gives
        /// R=255, G=0, B=0, and named colours such as "Red" are accepted too.
        /// </summary>
        private System.Drawing.Color SetLineColor(string ColorLane) {
            return System.Drawing.ColorTranslator.FromHtml(ColorLane);
        }
    }
}

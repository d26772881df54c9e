/*
 * Builds a WPF panel holding a column chart of how many lap times of one lane fall into each time
 * range. In the default mode it finds the median, sets aside laps more than 10% above or below it,
 * and spreads the rest over bucketsCount equal ranges. That mode also shows a heading with the
 * outlier count, whose tooltip lists each outlier. With useFixedBinSize the ranges are
 * fixedBinSize wide, run from -1 up to the slowest lap, and nothing is set aside or headed. Counts
 * and labels feed one ColumnSeries and its X axis, and the chart sits in a bordered box under the
 * heading.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LiveChartsCore;
using LiveChartsCore.SkiaSharpView;
using LiveChartsCore.SkiaSharpView.Painting;
using LiveChartsCore.SkiaSharpView.WPF;
using SkiaSharp;

namespace NORRELIX
{
    public static class ChartUtils
    {
        /// <summary>
        /// The order of laneLaps matters only for the outlier list, which numbers laps by their
        /// position in it. The returned controls are WPF elements and belong to the calling thread.
        /// </summary>
        public static StackPanel CreateHistogram(List<double> laneLaps, int laneIndex, SKColor col, int bucketsCount = 5, bool useFixedBinSize = false, double fixedBinSize = 0.1)
        {
            double[] values;
            string[] labels;
            int outlierCount = 0;
            List<string> outliers = new List<string>();

            // Fixed mode with an empty list skips both this and the median branch. It falls
            // through to the empty-list labels below, with bucketsCount zero-height columns.
            if (useFixedBinSize && laneLaps.Count > 0)
            {
                // The lower bound is always -1, not the fastest lap, so buckets start there and
                // any time below -1 is counted in none.
                double minVal = -1;
                double maxVal = laneLaps.Max();
                if (maxVal == minVal) maxVal = minVal + 1; // Prevent zero range

                // For example, a slowest lap of 2 with fixedBinSize 0.5 gives (2 - -1) / 0.5 = 6
                // buckets from -1 to 2. If every lap is below -1, the count is clamped to 1.
                int computedBucketsCount = (int)Math.Ceiling((maxVal - minVal) / fixedBinSize);
                if (computedBucketsCount <= 0) computedBucketsCount = 1;

                values = new double[computedBucketsCount];
                labels = new string[computedBucketsCount];

                for (int b = 0; b < computedBucketsCount; b++)
                {
                    double bMin = minVal + (b * fixedBinSize);
                    double bMax = minVal + ((b + 1) * fixedBinSize);

                    // Buckets are half-open except the last, which also takes its upper edge so
                    // the slowest lap is counted. Count runs at once, so the lambda sees the
                    // current b.
                    values[b] = laneLaps.Count(t => t >= bMin && (b == computedBucketsCount - 1 ? t <= bMax : t < bMax));

                    labels[b] = bMin.ToString(it.rr.M(), CultureInfo.InvariantCulture) + it.rr.l() + bMax.ToString(it.rr.M(), CultureInfo.InvariantCulture);
                }
            }
            else
            {
                values = new double[bucketsCount];
                labels = new string[bucketsCount];
            }

            if (!useFixedBinSize && laneLaps.Count > 0)
            {
                // Calculate the actual median using standard statistics
                List<double> sortedLaps = laneLaps.OrderBy(t => t).ToList();
                // For example, laps 10, 30, 11, 12 sort to 10, 11, 12, 30. With an even count the
                // median is (11 + 12) / 2 = 11.5.
                double medianTime = 0;
                int count = sortedLaps.Count;
                int midPoint = count / 2;
                if (count % 2 != 0)
                {
                    medianTime = sortedLaps[midPoint];
                }
                else
                {
                    medianTime = (sortedLaps[midPoint - 1] + sortedLaps[midPoint]) / 2.0;
                }

                // Keeps laps within 10% of the median: for 11.5 that is 10.35 to 12.65, so 10 and
                // 30 become the two outliers.
                double upperCutoff = medianTime * 1.10;
                double lowerCutoff = medianTime * 0.90;

                List<double> cleanedLaps = laneLaps.Where(t => t <= upperCutoff && t >= lowerCutoff).ToList();
                outlierCount = laneLaps.Count - cleanedLaps.Count;

                if (cleanedLaps.Count > 0)
                {
                    double minVal = cleanedLaps.Min();
                    double maxVal = cleanedLaps.Max();
                    // Bucket ranges use only the kept laps. For 11 and 12 with five buckets, each
                    // range is 0.2 wide, from 11 to 11.2 up to 11.8 to 12; equal laps such as 20
                    // and 20 get the range 20 to 21.
                    if (maxVal == minVal) maxVal = minVal + 1; // Prevent zero range

                    double binWidth = (maxVal - minVal) / bucketsCount;
                    // The bucket width picks the number format: below 0.15 uses it.rr.ce(),
                    // otherwise it.rr.M().
                    string format = binWidth < 0.15 ? it.rr.ce() : it.rr.M();

                    for (int b = 0; b < bucketsCount; b++)
                    {
                        double bMin = minVal + (b * binWidth);
                        double bMax = minVal + ((b + 1) * binWidth);

                        values[b] = cleanedLaps.Count(t => t >= bMin && (b == bucketsCount - 1 ? t <= bMax : t < bMax));
                        labels[b] = bMin.ToString(format, CultureInfo.InvariantCulture) + it.rr.l() + bMax.ToString(format, CultureInfo.InvariantCulture);
                    }
                }
                else
                {
                    // With no kept laps, every column stays zero and every label is the it.rr.l()
                    // text.
                    for (int b = 0; b < bucketsCount; b++) labels[b] = it.rr.l();
                }

                if (outlierCount > 0)
                {
                    // Pairs each lap with its index before filtering, so the tooltip shows 1-based
                    // positions in the unsorted laneLaps. For example, the lap at index 3 appears
                    // as number 4.
                    outliers = laneLaps.Select((time, idx) => new { time, idx })
                      .Where(x => x.time > upperCutoff || x.time < lowerCutoff)
                      .Select(x => it.rr.hz() + (x.idx + 1) + it.rr.da() + x.time.ToString(it.rr.IA()) + it.rr.Ia())
                      .ToList();
                }
            }
            else if (laneLaps.Count == 0)
            {
                for (int b = 0; b < bucketsCount; b++) labels[b] = it.rr.l();
            }

            var chart = new CartesianChart
            {
                Width = 245,
                Height = 220,
                Margin = new Thickness(5),
                Background = Brushes.Transparent,
                TooltipPosition = LiveChartsCore.Measure.TooltipPosition.Top,
                TooltipTextPaint = new SolidColorPaint(new SKColor(220, 220, 220)),
                TooltipTextSize = 11,
                TooltipBackgroundPaint = new SolidColorPaint(new SKColor(30, 30, 30, 200))
            };

            chart.AnimationsSpeed = TimeSpan.FromMilliseconds(100);
            chart.Series = new ISeries[]
            {
        new ColumnSeries<double>
        {
            Values = values,
            Fill = new SolidColorPaint(col),
            Name = it.rr.cF() + laneIndex
        }
            };

            chart.XAxes = new Axis[]
            {
        new Axis
        {
            Labels = labels,
            LabelsRotation = -45,
            LabelsPaint = new SolidColorPaint(new SKColor(150, 150, 150)),
            TextSize = 9,
            SeparatorsPaint = new SolidColorPaint(new SKColor(50, 50, 50)) { StrokeThickness = 1 }
        }
            };

            chart.YAxes = new Axis[]
            {
        new Axis
        {
            // The Y axis starts at zero and steps by at least 1, since column heights are whole
            // lap counts.
            MinLimit = 0,
            MinStep = 1,
            Labeler = value => value.ToString(it.rr.k()),
            LabelsPaint = new SolidColorPaint(new SKColor(150, 150, 150)),
            TextSize = 9,
            SeparatorsPaint = new SolidColorPaint(new SKColor(50, 50, 50)) { StrokeThickness = 1 }
        }
            };

            StackPanel stack = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Vertical,
                Margin = new Thickness(0, 0, 0, 15)
            };

            if (!useFixedBinSize)
            {
                // The heading is built only in median mode, since fixed mode never counts
                // outliers. Its colour changes from gray once any lap was set aside.
                Label lbl = new Label
                {
                    Content = it.rr.cf() + laneIndex + it.rr.cG() + outlierCount,
                    Foreground = outlierCount > 0 ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(it.rr.cg())) : Brushes.Gray,
                    FontWeight = FontWeights.Bold,
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center
                };

                if (outlierCount > 0)
                {
                    StackPanel ttpanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Vertical, Margin = new Thickness(2) };

                    foreach (var item in outliers)
                    {
                        StackPanel row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
                        // Each tooltip row pairs a small dot in the lane colour, without col's
                        // alpha, with the outlier's text.
                        row.Children.Add(new System.Windows.Shapes.Ellipse { Width = 7 * 0.8, Height = 7 * 0.8, Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(col.Red, col.Green, col.Blue)), Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center });
                        row.Children.Add(new TextBlock { Text = item, Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(it.rr.cH())), FontFamily = new System.Windows.Media.FontFamily(it.rr.ch()), FontSize = 11, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                        ttpanel.Children.Add(row);
                    }

                    ToolTip tt = new ToolTip { Content = ttpanel, Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(it.rr.cI())), BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(it.rr.ci())), BorderThickness = new Thickness(1), Padding = new Thickness(5) };
                    // The tooltip opens after 100 ms, and the help cursor shows while hovering the
                    // heading.
                    lbl.ToolTip = tt; ToolTipService.SetInitialShowDelay(lbl, 100); lbl.Cursor = System.Windows.Input.Cursors.Help;
                }

                stack.Children.Add(lbl);
            }

            // The chart is added last, in a rounded bordered box, so the heading sits above it.
            stack.Children.Add(new Border { BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(it.rr.cJ())), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(5), Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(it.rr.cj())), Child = chart });
            return stack;
        }
    }
}

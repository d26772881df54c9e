/*
 * Builds a lap analysis for one driver from whichever driver control opened it, plus a small
 * editor for manual lap counts. The constructor copies the driver's lap times and totals into the
 * Driver snapshot. It then derives an estimated lap time from the running total and uses it for
 * the outlier count, the filtered average and the chart's reference lines, before filling the
 * summary and lap lists. The add and subtract buttons only write requested lap counts onto the
 * DAT_Driver_in_Race passed in, which the one-argument constructor replaces with a new instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Color = System.Drawing.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace NORRELIX;

// ─── FloatingWindow ───────────────────────────────────────────────────────────
/// <summary>
/// Lightweight detail window showing lap analytics for a driver.
/// </summary>
public partial class FloatingWindow : Window
{
    // ── Driver data snapshot ──────────────────────────────────────────────────
    private struct thisDrv
    {
        /// <summary>
        /// Snapshot filled in the constructor; the lists are shared by reference with the source
        /// control. Each lap time is held in the TimeOfDay of a DateTime, and only that part is
        /// read.
        /// </summary>
        public DateTime                  ProgrTime  { get; set; }
        /// <summary>
        /// Scanned only for an extra-lap row; the race controls supply a single blank placeholder
        /// here.
        /// </summary>
        public List<DAT_Global.LbxItem>  StringLaps { get; set; }
        public DateTime                  Best       { get; set; }
        public DateTime                  AveBest    { get; set; }
        public string                    Name       { get; set; }
        public List<DateTime>            TLaps      { get; set; }
        public int                       Lane       { get; set; }
        /// <summary>
        /// Assigned only for the race controls; for a practice control it keeps the struct default
        /// of 0.
        /// </summary>
        public int                       DrvID;
    }

    private readonly List<DAT_Global.LbxItem>  Result;
    private readonly List<DAT_Global.LbxItem>  LapList;

    private thisDrv   Driver;
    /// <summary>
    /// Estimated lap time: running total minus the first lap, divided by the remaining laps. For
    /// example, a total of 300 s, a first lap of 20 s and 11 laps give (300 - 20) / 10 = 28 s. It
    /// is 0 when the total is 0 or not beyond the first lap. It is stored as ticks in a DateTime so
    /// it prints like a lap time.
    /// </summary>
    private DateTime    aveVal;
    /// <summary>
    /// Laps slower than 1.5 times aveVal; the first lap is included in this count.
    /// </summary>
    private int         Outliers;

    /// <summary>
    /// Receives the manual add and subtract requests from the lap editor.
    /// </summary>
    private DAT_Driver_in_Race SelectedDriver;

    /// <summary>
    /// Without a driver object, lap edits land on a new DAT_Driver_in_Race that nothing else in
    /// this window reads.
    /// </summary>
    public FloatingWindow(object Drv) : this(Drv, new DAT_Driver_in_Race()) { }

    public FloatingWindow(object Drv, DAT_Driver_in_Race Drivers)
    {
        SelectedDriver = Drivers;
        InitializeComponent();

        // ── Populate from source control ─────────────────────────────────────
        switch (Drv)
        {
            // Practice controls already hold per-driver values, so they are copied directly
            // instead of indexed by lane.
            case UC_V2_Pract p:
                Driver.ProgrTime  = p.ProgrTime;
                Driver.Name       = (p.LBL_Name.Content!.ToString()!) + " " + p.LBL_Family.Content!.ToString();
                Driver.TLaps      = p.TLaps;
                Driver.AveBest    = p.AveBest;
                Driver.Best       = p.Best;
                Driver.StringLaps = p.StringLaps;
                Driver.Lane       = Convert.ToInt32(p.LaneNum.Content);
                // Manual lap editing is offered only for the race controls.
                LapEdit.Visibility = Visibility.Collapsed;
                break;
            case UC_V2_Race_4 r:
                Driver.Lane       = Convert.ToInt32(r.LaneNum.Content);
                // Lane numbers are 1-based, while the drvPointer arrays are 0-based.
                Driver.ProgrTime  = r.drvPointer.progTmanche[Driver.Lane - 1];
                Driver.Name       = r.LBL_Driver.Content!.ToString()!;
                Driver.TLaps      = r.drvPointer.newLapTimes[Driver.Lane - 1];
                Driver.AveBest    = r.drvPointer.AvgManche[Driver.Lane - 1];
                Driver.Best       = r.drvPointer.Best_Laps[Driver.Lane - 1];
                Driver.StringLaps = [new DAT_Global.LbxItem { Column1 = "", Column2 = "" }];
                Driver.DrvID      = r.drvPointer.ID_Driver;
                break;
            case UC_V2_Race_Vert v:
                Driver.Lane       = Convert.ToInt32(v.LaneNum.Content);
                Driver.ProgrTime  = v.drvPointer.progTmanche[Driver.Lane - 1];
                Driver.Name       = v.LBL_Driver.Content!.ToString()!;
                Driver.TLaps      = v.drvPointer.newLapTimes[Driver.Lane - 1];
                Driver.AveBest    = v.drvPointer.AvgManche[Driver.Lane - 1];
                Driver.Best       = v.drvPointer.Best_Laps[Driver.Lane - 1];
                Driver.StringLaps = [new DAT_Global.LbxItem { Column1 = "", Column2 = "" }];
                Driver.DrvID      = v.drvPointer.ID_Driver;
                break;
            case UC_V2_Race_X x:
                Driver.Lane       = Convert.ToInt32(x.LaneNum.Content);
                Driver.ProgrTime  = x.drvPointer.progTmanche[Driver.Lane - 1];
                Driver.Name       = x.LBL_Driver.Content!.ToString()!;
                Driver.TLaps      = x.drvPointer.newLapTimes[Driver.Lane - 1];
                Driver.AveBest    = x.drvPointer.AvgManche[Driver.Lane - 1];
                Driver.Best       = x.drvPointer.Best_Laps[Driver.Lane - 1];
                Driver.StringLaps = [new DAT_Global.LbxItem { Column1 = "", Column2 = "" }];
                Driver.DrvID      = x.drvPointer.ID_Driver;
                break;
        }

        // Find extra-lap offset
        int NumLapExtra = 0;
        // Takes the first row that contains the extra-lap text. The number after that text, minus
        // one, is used as a zero-based lap index; for example, lap 12 gives 11.
        foreach (var l in Driver.StringLaps)
            if (l.Column1.Contains(AppStrings.ExtraLap))
            { NumLapExtra = Convert.ToInt32(l.Column1.Replace(AppStrings.ExtraLap, "").Trim()) - 1; break; }

        // Estimated lap time
        if (Driver.ProgrTime.TimeOfDay.TotalMilliseconds != 0 &&
            Driver.ProgrTime.TimeOfDay.TotalMilliseconds > Driver.TLaps[0].TimeOfDay.TotalMilliseconds)
            aveVal = new DateTime((long)((Driver.ProgrTime.TimeOfDay.Ticks - Driver.TLaps[0].TimeOfDay.Ticks) / (double)(Driver.TLaps.Count - 1)));
        else
            aveVal = new DateTime(0);

        var Series = new ObservableCollection<LiveChartsCore.ISeries>();

        // Filtered average
        var filteredMs = new List<double>();
        // Keeps laps under 1.5 times aveVal; with aveVal 28 s the cut-off is 42 s. When aveVal is
        // 0, no lap passes and the filtered average stays 0.
        foreach (var lt in Driver.TLaps)
            if (lt.TimeOfDay.TotalMilliseconds < aveVal.TimeOfDay.TotalMilliseconds * 1.5)
                filteredMs.Add(lt.TimeOfDay.TotalMilliseconds);
        // Drops the first lap when it survived the filter, so the filtered average matches aveVal
        // in leaving out the first lap.
        if (filteredMs.Count > 0 && filteredMs[0] == Driver.TLaps[0].TimeOfDay.TotalMilliseconds)
            filteredMs.RemoveAt(0);

        // Average of the remaining laps in milliseconds. It stays 0 when the filter removed every
        // lap.
        double aveValfiltered = 0;
        if (filteredMs.Count > 0) aveValfiltered = filteredMs.Average();
        filteredMs.Clear();

        Outliers = 0;

        // Build series
        var YValues    = new List<double>();
        var histValues = new List<double>();
        for (int i = 0; i < Driver.TLaps.Count; i++)
        {
            double ms = Driver.TLaps[i].TimeOfDay.TotalMilliseconds;
            YValues.Add(ms / 1000d);
            histValues.Add(ms / 1000d);
            // When aveVal is 0 the threshold is 0, so every lap with a nonzero time counts as an
            // outlier.
            if (ms > aveVal.TimeOfDay.TotalMilliseconds * 1.5) Outliers++;
        }

        if (YValues.Count > 0)
        {
            // The lane palette index wraps around. With 4 colours, lane 6 gives (6 - 1) % 4 = 1,
            // the second colour.
            Color laneColor = SetLineColor(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[(Driver.Lane - 1) % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count]);
            // Only RGB is passed, so any alpha in the configured colour is dropped and the line is
            // drawn opaque.
            var skColor = new SkiaSharp.SKColor(laneColor.R, laneColor.G, laneColor.B);

            Series.Add(new LiveChartsCore.SkiaSharpView.LineSeries<double>
            {
                Values = YValues,
                Name   = $"{AppStrings.Lane}{Driver.Lane}",
                Fill   = null,
                Stroke = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(skColor) { StrokeThickness = 2 },
                GeometryFill   = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(skColor),
                GeometryStroke = null,
                GeometrySize   = 6,
                LineSmoothness = 0.5
            });

            // Histogram
            var hist = ChartUtils.CreateHistogram(histValues, Driver.Lane, skColor, 5, true, 0.1);
            // The histogram uses the same per-lap seconds as the line and sits in the lower-left
            // cell.
            HystoGrid.Children.Add(hist);

            // Average lap line
            var aveLine = new List<double>();
            // One copy of aveVal per lap, so the dashed reference line spans the full width of the
            // lap line.
            for (int i = 0; i < Driver.TLaps.Count; i++) aveLine.Add(aveVal.TimeOfDay.TotalMilliseconds / 1000d);
            var bestColor = SetLineColor(AppStrings.ColorBest);
            Series.Add(new LiveChartsCore.SkiaSharpView.LineSeries<double>
            {
                Values = aveLine,
                Name   = DAT_Global.dict["99"].ToString(),
                Fill   = null,
                Stroke = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(new SkiaSharp.SKColor(bestColor.R, bestColor.G, bestColor.B)) { StrokeThickness = 2, PathEffect = new LiveChartsCore.SkiaSharpView.Painting.Effects.DashEffect([5, 5]) },
                GeometryFill   = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(new SkiaSharp.SKColor(bestColor.R, bestColor.G, bestColor.B)),
                GeometryStroke = null,
                GeometrySize   = 4,
                LineSmoothness = 0
            });

            // Filtered average line
            var ave2 = new List<double>();
            // Flat line at the filtered average. It lies at 0 when no lap passed the filter.
            for (int i = 0; i < Driver.TLaps.Count; i++) ave2.Add(aveValfiltered / 1000d);
            var la2Color = SetLineColor(AppStrings.ColorLap100);
            Series.Add(new LiveChartsCore.SkiaSharpView.LineSeries<double>
            {
                Values = ave2,
                Name   = AppStrings.Lap100,
                Fill   = null,
                Stroke = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(new SkiaSharp.SKColor(la2Color.R, la2Color.G, la2Color.B)) { StrokeThickness = 2, PathEffect = new LiveChartsCore.SkiaSharpView.Painting.Effects.DashEffect([5, 5]) },
                GeometryFill   = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(new SkiaSharp.SKColor(la2Color.R, la2Color.G, la2Color.B)),
                GeometryStroke = null,
                GeometrySize   = 4,
                LineSmoothness = 0
            });

            // Average-laps line
            if (NumLapExtra >= DAT_Global.CurrentSetting.AveLaps)
            {
                var ave5 = new List<LiveChartsCore.Defaults.ObservablePoint>();
                // Plots the AveLaps laps that end at the extra-lap index, with explicit X values
                // so they overlay the lap line. For example, AveLaps 5 and index 11 plot laps 7 to
                // 11. The block is skipped when the index is smaller than AveLaps.
                for (int i = NumLapExtra - (DAT_Global.CurrentSetting.AveLaps - 1); i <= NumLapExtra; i++)
                    ave5.Add(new LiveChartsCore.Defaults.ObservablePoint(i, Driver.TLaps[i].TimeOfDay.TotalMilliseconds / 1000d));

                var ave5Color = SetLineColor(AppStrings.ColorLap5);
                Series.Add(new LiveChartsCore.SkiaSharpView.LineSeries<LiveChartsCore.Defaults.ObservablePoint>
                {
                    Values = ave5,
                    Name   = DAT_Global.dict["101"].ToString() + AppStrings.AverageLaps + DAT_Global.CurrentSetting.AveLaps + AppStrings.NumLap,
                    Fill   = null,
                    Stroke = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(new SkiaSharp.SKColor(ave5Color.R, ave5Color.G, ave5Color.B)) { StrokeThickness = 3 },
                    GeometryFill   = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(new SkiaSharp.SKColor(ave5Color.R, ave5Color.G, ave5Color.B)),
                    GeometryStroke = null,
                    GeometrySize   = 8,
                    LineSmoothness = 0.5
                });
            }

            LapsChart.Series = Series;

            // ── Chart appearance ──────────────────────────────────────────────
            LapsChart.TooltipPosition        = LiveChartsCore.Measure.TooltipPosition.Top;
            LapsChart.TooltipTextPaint       = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(new SkiaSharp.SKColor(220, 220, 220));
            LapsChart.TooltipTextSize        = 11;
            LapsChart.TooltipBackgroundPaint = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(new SkiaSharp.SKColor(30, 30, 30, 200));
            LapsChart.AnimationsSpeed        = TimeSpan.FromMilliseconds(100);
            LapsChart.XAxes = [new LiveChartsCore.SkiaSharpView.Axis { SeparatorsPaint = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(new SkiaSharp.SKColor(50,50,50)) { StrokeThickness = 1 }, LabelsPaint = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(new SkiaSharp.SKColor(150,150,150)), TextSize = 11 }];
            LapsChart.YAxes = [new LiveChartsCore.SkiaSharpView.Axis { SeparatorsPaint = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(new SkiaSharp.SKColor(50,50,50)) { StrokeThickness = 1 }, LabelsPaint = new LiveChartsCore.SkiaSharpView.Painting.SolidColorPaint(new SkiaSharp.SKColor(150,150,150)), TextSize = 11 }];
        }

        // Summary listbox
        var times = new List<DAT_Global.LbxItem>
        {
            new() { Column1 = DAT_Global.dict["98"].ToString(), Column2 = DAT_Global.Log.PrintDatetime(Driver.Best) },
            new() { Column1 = DAT_Global.dict["99"].ToString(), Column2 = DAT_Global.Log.PrintDatetime(aveVal) },
            new() { Column1 = DAT_Global.dict["101"].ToString() + AppStrings.AverageLaps + DAT_Global.CurrentSetting.AveLaps + AppStrings.NumLap, Column2 = DAT_Global.Log.PrintDatetime(Driver.AveBest) },
            new() { Column1 = AppStrings.NumOutliers, Column2 = $"{Outliers}" }
        };
        // Summary rows: best lap, estimated average, the AveBest value labelled as the average
        // over AveLaps laps, and the outlier count.
        Result = times;
        LBX_Data.ItemsSource = Result;
        LBX_Data.Items.Refresh();

        // Lap list
        LapList = [];
        for (int i = 0; i < Driver.TLaps.Count; i++)
        {
            // Debounce is in seconds, hence the factor of 1000. This first brush is replaced below
            // for every lap that it colours, and other laps keep a null background.
            var item = new DAT_Global.LbxItem
            {
                Column1  = i.ToString(AppStrings.LapNumberFormat) + AppStrings.Lap,
                Column2  = DAT_Global.Log.PrintDatetime(Driver.TLaps[i]),
                RowBrush = Driver.TLaps[i].TimeOfDay.TotalMilliseconds < DAT_Global.CurrentSetting.Debounce * 1000 ? (Brush)new BrushConverter().ConvertFromString(AppStrings.ColorShortLap) : null
            };

            // Checks run in this order so that a zero lap, which is also below debounce, gets the
            // zero colour. The slow test uses 1.8 times AveBest, not the 1.5 times aveVal used for
            // outliers, so the two can disagree. For example, with AveBest 20 s, only laps over 36
            // s are coloured slow.
            if (i == 0)
                item.RowBrush = DAT_Global.GetBrushSafe(AppStrings.ColorFirstLap, Brushes.White);
            else if (Driver.TLaps[i].TimeOfDay.TotalMilliseconds == 0)
                item.RowBrush = DAT_Global.GetBrushSafe(AppStrings.ColorZeroLap, Brushes.White);
            else if (Driver.TLaps[i].TimeOfDay.TotalMilliseconds < DAT_Global.CurrentSetting.Debounce * 1000)
                item.RowBrush = DAT_Global.GetBrushSafe(AppStrings.ColorDebounceLap, Brushes.White);
            else if (Driver.TLaps[i].TimeOfDay.TotalMilliseconds > Driver.AveBest.TimeOfDay.TotalMilliseconds * 1.8)
                item.RowBrush = DAT_Global.GetBrushSafe(AppStrings.ColorSlowLap, Brushes.White);

            LapList.Add(item);
        }
        LBX_Data_Laps.ItemsSource = LapList;
        LBX_Data_Laps.Items.Refresh();
    }

    /// <summary>
    /// Parses an HTML-style colour string from the settings or AppStrings.
    /// </summary>
    private Color SetLineColor(string ColorLane) =>
        System.Drawing.ColorTranslator.FromHtml(ColorLane);

    private void BTN_Cls_Click(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// The window has no title bar, so a left-button press anywhere on the root grid drags it.
    /// </summary>
    private void OnMouseDown(object sender, MouseButtonEventArgs e) { if (e.ChangedButton == MouseButton.Left) DragMove(); }

    private void PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Rejects typed input that contains any non-digit character, so the handlers below receive
        // digit-only text from typing.
        var regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
        e.Handled = regex.IsMatch(e.Text);
    }

    private void BTN_Add_Lap_Click(object sender, RoutedEventArgs e)
    {
        // Overwrites the previous request rather than adding to it, then resets the box.
        if (!int.TryParse(LapToEdit.Text, out int add)) return;
        SelectedDriver.LapToSum = add;
        LapToEdit.Text = AppStrings.Zero;
    }

    private void BTN_Sub_Lap_Click(object sender, RoutedEventArgs e)
    {
        if (!int.TryParse(LapToEdit.Text, out int n)) return;
        // Accepts only counts strictly below Total_Laps. With 10 laps, 9 is accepted and 10 is
        // rejected. On rejection the request is cleared to 0 and the box turns red while keeping
        // the text; an accepted count restores the white background.
        if (SelectedDriver.Total_Laps > n)
        {
            SelectedDriver.LapToSub = n;
            LapToEdit.Text = AppStrings.Zero;
            LapToEdit.Background = new SolidColorBrush(Colors.White);
        }
        else
        {
            SelectedDriver.LapToSub = 0;
            LapToEdit.Background = new SolidColorBrush(Colors.LightCoral);
        }
    }
}

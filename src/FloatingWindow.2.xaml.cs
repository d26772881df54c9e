/*
 * Builds an analysis window for one driver's lap times. The data comes from a practice control or
 * one of two race controls, picked by the runtime type of the constructor argument. The
 * constructor does all the work in order: it copies the driver data into the Driver struct and
 * derives an average lap from the progressive time. It then plots every lap with reference series
 * for that average, a filtered mean and a recent-laps window, adds a histogram, and fills two list
 * boxes with summary rows and coloured per-lap rows. The lap buttons only write LapToSum or
 * LapToSub on the DAT_Driver_in_Race passed in.
 */
using ScottPlot;
using ScottPlot.Statistics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per FloatingWindow.xaml
    /// </summary>
    public partial class FloatingWindow : Window
    {
        private readonly List<DAT_Global.LbxItem> Result;
        private readonly List<DAT_Global.LbxItem> LapList;
        /// <summary>
        /// Driver is a struct field, so the property assignments in the constructor change it in
        /// place; until then every member has its default value, lists included as null.
        /// </summary>
        thisDrv Driver;

        /// <summary>
        /// Average lap derived from the progressive time. Only its TimeOfDay is read, and it stays
        /// at tick 0 when it cannot be derived.
        /// </summary>
        private DateTime aveVal;
        private int Outliers;
        private DAT_Driver_in_Race SelectedDriver;

        /// <summary>
        /// With no DAT_Driver_in_Race supplied, the lap buttons write into a new object that is
        /// referenced only by this window.
        /// </summary>
        public FloatingWindow(object Drv) : this(Drv, new DAT_Driver_in_Race()) { }
        public FloatingWindow(object Drv, DAT_Driver_in_Race Drivers)
        {
            SelectedDriver = Drivers;

            InitializeComponent();

            if (Drv is UC_V2_Pract prctc)
            {
                Driver.ProgrTime = prctc.ProgrTime;
                Driver.Name = prctc.LBL_Name.Content.ToString() + " " + prctc.LBL_Family.Content.ToString();
                Driver.TLaps = prctc.TLaps;
                Driver.AveBest = prctc.AveBest;
                Driver.Best = prctc.Best;
                Driver.StringLaps = prctc.StringLaps;
                Driver.Lane = Convert.ToInt32(prctc.LaneNum.Content); 
                // Lap correction is hidden for the practice control and stays available for both
                // race controls.
                LapEdit.Visibility = Visibility.Hidden;
            }
            else if (Drv is UC_V2_Race_4 race)
            {
                Driver.Lane = Convert.ToInt32(race.LaneNum.Content);
                // Race data sits in per-lane arrays, so the 1-based lane label becomes an index by
                // subtracting 1.
                Driver.ProgrTime = race.drvPointer.progTmanche[Driver.Lane - 1];
                Driver.Name = race.LBL_Driver.Content.ToString();
                Driver.TLaps = race.drvPointer.newLapTimes[Driver.Lane - 1];
                Driver.AveBest = race.drvPointer.AvgManche[Driver.Lane - 1];
                Driver.Best = race.drvPointer.Best_Laps[Driver.Lane - 1];
                // A single empty row keeps StringLaps non-null; it has no " Fst lap" text, so
                // LapNumber stays 0 for race controls.
                Driver.StringLaps = new List<DAT_Global.LbxItem> { new DAT_Global.LbxItem { Column1 = string.Empty, Column2 = string.Empty } };
                Driver.DrvID = race.drvPointer.ID_Driver;
            }
            else if (Drv is UC_V2_Race_Vert vrace)
            {
                Driver.Lane = Convert.ToInt32(vrace.LaneNum.Content);
                Driver.ProgrTime = vrace.drvPointer.progTmanche[Driver.Lane - 1];
                Driver.Name = vrace.LBL_Driver.Content.ToString();
                Driver.TLaps = vrace.drvPointer.newLapTimes[Driver.Lane - 1];
                Driver.AveBest = vrace.drvPointer.AvgManche[Driver.Lane - 1];
                Driver.Best = vrace.drvPointer.Best_Laps[Driver.Lane - 1];
                Driver.StringLaps = new List<DAT_Global.LbxItem> { new DAT_Global.LbxItem { Column1 = string.Empty, Column2 = string.Empty } };
                Driver.DrvID = vrace.drvPointer.ID_Driver;
            }

            // Index of the fastest lap, parsed from the first row containing " Fst lap"; a row
            // reading "12 Fst lap" gives 11.
            int LapNumber = 0;
            foreach (DAT_Global.LbxItem x in Driver.StringLaps)
            {
                if (x.Column1.Contains(" Fst lap"))
                {
                    LapNumber = Convert.ToInt32(x.Column1.Replace(" Fst lap", string.Empty).Trim()) - 1;
                    break;
                }
            }

            // A zero progressive time, or one not beyond the first entry, leaves the average at 0.
            if (Driver.ProgrTime.TimeOfDay.TotalMilliseconds != 0)
            {
                if (Driver.ProgrTime.TimeOfDay.TotalMilliseconds > Driver.TLaps[0].TimeOfDay.TotalMilliseconds)
                {
                    // TLaps[0] is taken out of both the time and the count. With a progressive
                    // time of 60 s, TLaps[0] of 3 s and 20 entries, the average is (60 − 3) / 19 =
                    // 3 s.
                    aveVal = new DateTime((long)((double)(Driver.ProgrTime.TimeOfDay.Ticks - Driver.TLaps[0].TimeOfDay.Ticks) / (Driver.TLaps.Count - 1)));
                }
                else { aveVal = new DateTime(0); }
            }
            else { aveVal = new DateTime(0); }

            WpfPlot1.Plot.Title(Driver.Name);
            WpfPlot1.Plot.XLabel("ID Lap");
            WpfPlot1.Plot.YLabel("Seconds");
            WpfPlot1.Plot.Style(ScottPlot.Style.Gray1);
            WpfPlot1.Configuration.DoubleClickBenchmark = false;
            WpfPlot1.Configuration.LeftClickDragPan = false;

            List<double> doubles = new List<double>();
            List<double> doubles1 = new List<double>();

            // First pass keeps laps under 1.5 times the average, in milliseconds, for the filtered
            // mean. When the average is 0 nothing passes, and the mean stays 0.
            foreach (DateTime dt in Driver.TLaps)
            {
                if (dt.TimeOfDay.TotalMilliseconds < (aveVal.TimeOfDay.TotalMilliseconds * 1.5))
                {
                    doubles1.Add(dt.TimeOfDay.TotalMilliseconds);
                }
            }

            if (doubles1.Count > 0)
            {
                // Drops the first kept value when it equals TLaps[0], so that entry does not weigh
                // on the mean.
                if (doubles1[0] == Driver.TLaps[0].TimeOfDay.TotalMilliseconds)
                {
                    doubles1.RemoveAt(0);
                }
            }

            double media = 0;
            if (doubles1.Count > 0)
            {
                media = doubles1.Average();
            }
            // The list is reused below to hold every lap in seconds for the plot and the
            // histogram.
            doubles1.Clear();

            Outliers = 0;

            // Outliers counts entries over 1.5 times the average, TLaps[0] included. With an
            // average of 0, every non-zero entry counts.
            for (int i = 0; i < Driver.TLaps.Count; i++)
            {
                doubles.Add(i);
                doubles1.Add(Driver.TLaps[i].TimeOfDay.TotalMilliseconds / 1000);

                if (Driver.TLaps[i].TimeOfDay.TotalMilliseconds > (aveVal.TimeOfDay.TotalMilliseconds * 1.5))
                {
                    Outliers += 1;
                }
            }

            double[] arrDbl1 = doubles.ToArray();
            double[] arrDbl2 = doubles1.ToArray();

            if (arrDbl1.Length > 0)
            {
                // The lane colour wraps through Color_Lane with modulo when there are more lanes
                // than colours. SetLineColor parses it as an HTML colour string or name.
                ScottPlot.Plottable.ScatterPlot sct2 = WpfPlot1.Plot.AddScatter(arrDbl1, arrDbl2, SetLineColor(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[(Driver.Lane - 1) % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count]), 2, 7, ScottPlot.MarkerShape.filledCircle, ScottPlot.LineStyle.Solid, "Lane : " + Driver.Lane.ToString());
                WpfPlot1.Plot.Legend(true, Alignment.UpperCenter);

                ScottPlot.WpfPlot Hist = new ScottPlot.WpfPlot();
                Hist.Plot.Title("Hystogram laps lane " + Driver.Lane.ToString());
                Hist.Plot.Style(ScottPlot.Style.Gray1);
                Hist.Plot.XAxis.Label("Time seconds");
                Hist.Configuration.Pan = false;
                Hist.Configuration.Zoom = false;
                Hist.Configuration.ScrollWheelZoom = false;
                Hist.Configuration.MiddleClickDragZoom = false;
                Hist.Height = 200;

                // Bins are 0.1 s wide from -1 s up to the slowest lap; doubles1 still holds every
                // lap in seconds at this point.
                Histogram h = Histogram.WithFixedBinSize(-1, doubles1.Max(), 0.1);
                h.AddRange(doubles1);

                // The x range starts 0.1 s below Debounce. It ends at Debounce + 0.1 when every
                // lap is under Debounce, otherwise 0.2 s past the slowest lap. The y range leaves
                // one count of headroom.
                if (doubles1.Max() < DAT_Global.CurrentSetting.Debounce)
                {
                    Hist.Plot.SetAxisLimits(DAT_Global.CurrentSetting.Debounce - 0.1, DAT_Global.CurrentSetting.Debounce + 0.1, 0, h.Counts.Max() + 1);
                }
                else
                {
                    Hist.Plot.SetAxisLimits(DAT_Global.CurrentSetting.Debounce - 0.1, doubles1.Max() + 0.2, 0, h.Counts.Max() + 1);
                }

                ScottPlot.Plottable.BarPlot ddd = Hist.Plot.AddBar(h.Counts, h.Bins, SetLineColor(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[(Driver.Lane - 1) % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count]));
                ddd.BarWidth = 0.1;

                ddd.BorderLineWidth = 0.2f;

                HystoGrid.Children.Add(Hist);

                Hist.Refresh();

                // The derived average and the filtered mean are each drawn as a flat series with
                // one point per lap index.
                doubles.Clear();
                doubles1.Clear();
                for (int i = 0; i < Driver.TLaps.Count; i++)
                {
                    doubles.Add(i);
                    doubles1.Add(aveVal.TimeOfDay.TotalMilliseconds / 1000);

                }

                arrDbl1 = doubles.ToArray();
                arrDbl2 = doubles1.ToArray();

                ScottPlot.Plottable.ScatterPlot sct4 = WpfPlot1.Plot.AddScatter(arrDbl1, arrDbl2, SetLineColor("Red"), 1, 5, ScottPlot.MarkerShape.filledCircle, ScottPlot.LineStyle.Solid, DAT_Global.dict["AvgMche"].ToString());
                WpfPlot1.Plot.Legend(true, Alignment.UpperCenter);

                doubles.Clear();
                doubles1.Clear();
                for (int i = 0; i < Driver.TLaps.Count; i++)
                {
                    doubles.Add(i);
                    doubles1.Add(media / 1000);

                }

                arrDbl1 = doubles.ToArray();
                arrDbl2 = doubles1.ToArray();

                ScottPlot.Plottable.ScatterPlot sct5 = WpfPlot1.Plot.AddScatter(arrDbl1, arrDbl2, SetLineColor("Magenta"), 1, 5, ScottPlot.MarkerShape.filledCircle, ScottPlot.LineStyle.Solid, "Mean");

                WpfPlot1.Plot.Legend(true, Alignment.UpperCenter);

                doubles.Clear();
                doubles1.Clear();
                // The highlighted window ends at the fastest lap and spans AveLaps entries: with
                // LapNumber 9 and AveLaps 5 it marks laps 5 to 9. It runs only when LapNumber is
                // at least AveLaps, so it never reaches index 0.
                if (LapNumber >= DAT_Global.CurrentSetting.AveLaps)
                {
                    for (int i = LapNumber - (DAT_Global.CurrentSetting.AveLaps - 1); i <= LapNumber; i++)
                    {
                        doubles.Add(i);
                        doubles1.Add(Driver.TLaps[i].TimeOfDay.TotalMilliseconds / 1000);
                    }

                    arrDbl1 = doubles.ToArray();
                    arrDbl2 = doubles1.ToArray();

                    ScottPlot.Plottable.ScatterPlot ddd1 = WpfPlot1.Plot.AddScatter(arrDbl1, arrDbl2, SetLineColor("Blue"), 4, 10, ScottPlot.MarkerShape.filledSquare, ScottPlot.LineStyle.Solid, DAT_Global.dict["AveLaps"].ToString() + " : " + DAT_Global.CurrentSetting.AveLaps.ToString() + DAT_Global.dict["Laps"].ToString());
                    WpfPlot1.Plot.Legend(true, Alignment.UpperCenter);
                }

                WpfPlot1.Plot.AxisAuto();
                WpfPlot1.Refresh();
            }

            List<DAT_Global.LbxItem> MyResult = new List<DAT_Global.LbxItem>
            {
                new DAT_Global.LbxItem
                {
                    Column1 = DAT_Global.dict["BestManche"].ToString(),
                    Column2 = DAT_Global.Log.PrintDatetime(Driver.Best)
                }
            };
            // Summary rows: best lap, derived average, recent-laps average taken from AveBest, and
            // the outlier count.
            MyResult.Add(new DAT_Global.LbxItem { Column1 = DAT_Global.dict["AvgMche"].ToString(), Column2 = DAT_Global.Log.PrintDatetime(aveVal) });
            MyResult.Add(new DAT_Global.LbxItem { Column1 = DAT_Global.dict["AveLaps"].ToString() + " : " + DAT_Global.CurrentSetting.AveLaps.ToString() + DAT_Global.dict["Laps"].ToString(), Column2 = DAT_Global.Log.PrintDatetime(Driver.AveBest) });
            MyResult.Add(new DAT_Global.LbxItem { Column1 = "Outliers", Column2 = Outliers.ToString() });

            Result = MyResult;

            LBX_Data.ItemsSource = Result;
            LBX_Data.Items.Refresh();

            LapList = new List<DAT_Global.LbxItem>();
            for (int i = 0; i < Driver.TLaps.Count; i++)
            {
                DAT_Global.LbxItem zz = new DAT_Global.LbxItem();
                // Labels end in " Fst lap", the same suffix the constructor looks for in
                // StringLaps.
                zz.Column1 = i.ToString("{00,00}") + " Fst lap";
                zz.Column2 = DAT_Global.Log.PrintDatetime(Driver.TLaps[i]);

                zz.RowBrush = Driver.TLaps[i].TimeOfDay.TotalMilliseconds < DAT_Global.CurrentSetting.Debounce * 1000 ? (System.Windows.Media.Brush)new BrushConverter().ConvertFromString("DarkGreen") : null;

                DAT_Global.LbxItem item = zz;

                // Order matters. Entry 0 is white, and a zero time is black before the Debounce
                // test, which a zero time would otherwise also meet when Debounce is positive.
                // Orange marks laps over 1.8 times AveBest. When no branch matches, the brush set
                // above is null, because such a lap is not under Debounce.
                if (i == 0)
                {
                    item.RowBrush = (Brush)DAT_Global.GetBrushSafe("White", Brushes.White);
                }
                else if (Driver.TLaps[i].TimeOfDay.TotalMilliseconds == 0)
                {
                    item.RowBrush = (Brush)DAT_Global.GetBrushSafe("Black", Brushes.White);
                }
                else if (Driver.TLaps[i].TimeOfDay.TotalMilliseconds < DAT_Global.CurrentSetting.Debounce * 1000)
                {
                    item.RowBrush = (Brush)DAT_Global.GetBrushSafe("DarkGreen", Brushes.White);
                }
                else if (Driver.TLaps[i].TimeOfDay.TotalMilliseconds > (Driver.AveBest.TimeOfDay.TotalMilliseconds * 1.8))
                {
                    item.RowBrush = (Brush)DAT_Global.GetBrushSafe("Orange", Brushes.White);
                }
                LapList.Add(item);
            }

            LBX_Data_Laps.ItemsSource = LapList;
            LBX_Data_Laps.Items.Refresh();
        }

        /// <summary>
        /// Accepts hex strings as well as named colours such as "Red" and "Magenta".
        /// </summary>
        private System.Drawing.Color SetLineColor(string ColorLane)
        {
            return System.Drawing.ColorTranslator.FromHtml(ColorLane);
        }

        private void BTN_Cls_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Lets a left-button drag anywhere on the window move it.
        /// </summary>
        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }
        /// <summary>
        /// Blocks any typed text that contains a non-digit, so the lap box accepts only digits.
        /// </summary>
        private void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {

            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void BTN_Add_Lap_Click(object sender, RoutedEventArgs e)
        {
            // An empty or non-numeric box is ignored here.
            if (!int.TryParse(LapToEdit.Text, out int add)) return;
            // Only records the value on SelectedDriver; nothing here changes the lap list or the
            // plot.
            this.SelectedDriver.LapToSum = add;
            this.LapToEdit.Text = "0";
        }
        private void BTN_Sub_Lap_Click(object sender, RoutedEventArgs e)
        {
            bool parsed = int.TryParse(LapToEdit.Text, out int val);
            // A removal is accepted only when the box holds a number strictly less than the
            // driver's total laps. Otherwise LapToSub is cleared and the box turns red.
            if (parsed && this.SelectedDriver.Total_Laps > val)
            {
                this.SelectedDriver.LapToSub = val;
                LapToEdit.Text = "0";
                LapToEdit.Background = new SolidColorBrush(Colors.White);
            }
            else
            {
                this.SelectedDriver.LapToSub = 0;
                LapToEdit.Background = new SolidColorBrush(Colors.LightCoral);
            }
        }

        /// <summary>
        /// Snapshot of the source control's values that the constructor reads for every chart and
        /// list.
        /// </summary>
        private struct thisDrv
        {
            public DateTime ProgrTime { get; set; }  // progtmanche fastlap
            public List<DAT_Global.LbxItem> StringLaps { get; set; }  // stringlaps
            public DateTime Best { get; set; }   // Best_Laps
            public DateTime AveBest { get; set; } // avgmanche
            public string Name { get; set; }   // LBL_Name - Content + Family
            public List<DateTime> TLaps { get; set; } // Tlaps
            public int Lane { get; set; } // Lane
            public int DrvID;
        }
    }
}

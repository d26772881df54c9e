/*
 * Shows a fuel level as a row of 15 rounded segments plus three numeric labels. The constructor
 * creates the segments once, puts segment i in grid column i and paints them in dark red, yellow
 * and green bands. Update only repaints those same rectangles. It can be called from any thread
 * because its work is queued to the control's dispatcher, and each call works out every segment
 * again from Percent alone.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using DAT_Global;
using System.Windows;

namespace NORRELIX
{
    /// <summary>
    /// Interaction logic for UC_Gauge.xaml
    /// </summary>
    public partial class UC_Gauge : UserControl
    {
        /// <summary>
        /// Array of indicators
        /// </summary>
        public Rectangle[] Rect = new Rectangle[15];

        public UC_Gauge()
        {
            InitializeComponent();

            // Segments come in bands of five: indexes 0–4 use the red brushes, 5–9 yellow and
            // 10–14 green. Update repeats the same split, so both places must change together.
            for (int i = 0; i < 15; i++)
            {
                Rect[i] = new Rectangle()
                {
                    RadiusY = 4,
                    RadiusX = 10,
                    StrokeThickness = 1,
                    Stroke = Brushes.DarkGray,
                    Margin = new System.Windows.Thickness(1, 1, 0, 1)
                };
                if (i < 5)
                {
                    Rect[i].Fill = (Brush)this.FindResource(nameof(NORRELIX.Resources.ResourceKey.RedD));
                }
                else if (i > 9)
                {
                    Rect[i].Fill = (Brush)this.FindResource(nameof(NORRELIX.Resources.ResourceKey.GreenD));
                }
                else
                {
                    Rect[i].Fill = (Brush)this.FindResource(nameof(NORRELIX.Resources.ResourceKey.YellowD));
                }
                InternalGrid.Children.Add(Rect[i]);
                // The column index equals the array index, so Update can reach a segment by its
                // position in Rect.
                Grid.SetColumn(Rect[i], i);
            }
        }

        /// <summary>
        /// Function to update the gauge based in the remaining fuel in percentage and the consumption per lap.
        /// </summary>
        /// <param name="Percent">Remaining fuel in percentage</param>
        /// <param name="Consumption">Percentage of consumption per lap</param>
        /// <param name="Laps">Remaining laps</param>
        public void Update(double Percent, double Consumption, int Laps)
        {
            // BeginInvoke queues the repaint and returns at once, so the caller never waits for
            // the UI thread.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                for (int i = 0; i < 15; i++)
                {
                    // Each segment covers about 6.66 percent and shows its dark brush only when
                    // Percent is above its upper edge. For example, Percent 50 darkens indexes 0–6
                    // (6.66 × 7 = 46.62) but not index 7 (53.28), while Percent 0 leaves every
                    // segment light.
                    if (Percent > (6.66 * (i + 1)))
                    {
                        if (i < 5)
                        {
                            Rect[i].Fill = (Brush)this.FindResource(nameof(NORRELIX.Resources.ResourceKey.RedD));
                        }
                        else if (i > 9)
                        {
                            Rect[i].Fill = (Brush)this.FindResource(nameof(NORRELIX.Resources.ResourceKey.GreenD));
                        }
                        else
                        {
                            Rect[i].Fill = (Brush)this.FindResource(nameof(NORRELIX.Resources.ResourceKey.YellowD));
                        }
                    }
                    else
                    {
                        // Segments at or below Percent's threshold switch to the light brush of
                        // their band, so the band colour stays visible when empty.
                        if (i < 5)
                        {
                            Rect[i].Fill = (Brush)this.FindResource(nameof(NORRELIX.Resources.ResourceKey.RedL));
                        }
                        else if (i > 9)
                        {
                            Rect[i].Fill = (Brush)this.FindResource(nameof(NORRELIX.Resources.ResourceKey.GreenL));
                        }
                        else
                        {
                            Rect[i].Fill = (Brush)this.FindResource(nameof(NORRELIX.Resources.ResourceKey.YellowL));
                        }
                    }
                }
                // Percent and Consumption are shown with two decimals, and Laps as a plain
                // integer.
                LBL_LapToEmpty.Content = Percent.ToString("N2");
                LBL_PercentLast.Content = Consumption.ToString("N2");
                LBL_RemainingLaps.Content = Laps.ToString("D");
            }));
        }
    }
}

/*
 * Draws a horizontal bar of 15 rounded segments and repaints it from a percentage. The constructor
 * creates the segments in the 15 columns of InternalGrid and colours them in three bands of five.
 * `Update` can be called from any thread: it queues the repaint on the dispatcher. There, each
 * segment gets its band's lit brush when `Percent` passes that segment's threshold and its unlit
 * brush otherwise, and the three labels are set. The constructor must have filled `Rect` before
 * `Update` runs.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace NORRELIX
{
    public partial class UC_Gauge : UserControl
    {
        /// <summary>
        /// The size 15 must match the 15 column definitions of InternalGrid, because segment i is
        /// placed in column i.
        /// </summary>
        public Rectangle[] Rect = new Rectangle[15];

        public UC_Gauge()
        {
            InitializeComponent();

            for (int i = 0; i < 15; i++)             
            {
                Rect[i] = new Rectangle()
                {
                    RadiusY = 4,
                    RadiusX = 10,
                    StrokeThickness = 1,
                    Stroke = Brushes.DarkGray,
                    Margin = new Thickness(1, 1, 0, 1),

                };

                // Band rule: indices 0–4 use the RR.GO() brush, 10–14 use RR.Go(), and the middle
                // five use RR.GP(). `Update` repeats these bands for its lit state.
                if (i < 5)
                {                 
                    Rect[i].Fill = (Brush)FindResource(RR.GO());
                }
                else if (i > 9)
                {               
                    Rect[i].Fill = (Brush)FindResource(RR.Go());
                }
                else
                {
                    Rect[i].Fill = (Brush)FindResource(RR.GP());
                }
                InternalGrid.Children.Add(Rect[i]);
                Grid.SetColumn(Rect[i], i);
            }

        }

        public void Update(double Percent,double Consumption, int Laps)
        {
            // BeginInvoke returns before the repaint happens. Calls made in a row are run in order
            // on the UI thread, so the last call's values remain on screen.
            Dispatcher.BeginInvoke(() =>
            {
                for (int i = 0; i < 15; i++)
                {
                    // Segment i lights only when `Percent` is strictly above 6.66 × (i + 1). For
                    // example, Percent = 50 lights segments 0–6, since 6.66 × 7 = 46.62 but 6.66 ×
                    // 8 = 53.28. A Percent of 100 lights all 15, because the last threshold is
                    // 99.9, and zero or negative values light none.
                    if (Percent > (6.66 * (i + 1)))
                    {
                        if (i < 5)
                        {                          
                            Rect[i].Fill = (Brush)FindResource(RR.GO());
                        }
                        else if (i > 9)
                        {                        
                            Rect[i].Fill = (Brush)FindResource(RR.Go());
                        }
                        else
                        {
                            Rect[i].Fill = (Brush)FindResource(RR.GP());
                        }
                    }
                    else
                    {
                        if (i < 5)
                        {                           
                            Rect[i].Fill = (Brush)FindResource(RR.IY());
                        }
                        else if (i > 9)
                        {                          
                            Rect[i].Fill = (Brush)FindResource(RR.Iy());
                        }
                        else
                        {
                            Rect[i].Fill = (Brush)FindResource(RR.IZ());
                        }
                    }
                }

                // `Percent` goes to LBL_LapToEmpty and `Consumption` to LBL_PercentLast, both
                // formatted with RR.Iz(). `Laps` is formatted with RR.h().
                LBL_LapToEmpty.Content = Percent.ToString(RR.Iz());
                LBL_PercentLast.Content = Consumption.ToString(RR.Iz());
                LBL_RemainingLaps.Content = Laps.ToString(RR.h());
            });
        }

    }
}

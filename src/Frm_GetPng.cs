/*
 * Renders WPF content hosted in the Plotting grid into PNG images, one per driver, either written
 * to a category/race folder or returned as byte arrays keyed by RankPos. Each method swaps a new
 * control into Plotting, pumps the dispatcher so layout and drawing run, then captures through a
 * VisualBrush into a 96 dpi RenderTargetBitmap. Every method closes the window when it finishes,
 * so an instance serves a single call.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.IO;
using System.Threading;
using Windows.Devices.Geolocation;

namespace NORRELIX
{
    public partial class Frm_GetPng : Window
    {
        public Frm_GetPng()
        {
            InitializeComponent();
        }
        public void SavePng(List<DAT_Driver_in_Race> Drivers)
        {
            // Bounds are read once from Plotting's current size before the loop, so the window
            // must already be laid out for the images to have a size.
            Rect bounds = new Rect(Plotting.RenderSize);
            DrawingVisual dvPlot = new DrawingVisual();
            using (DrawingContext dcPlot = dvPlot.RenderOpen())
            {
                // The visual is drawn only once, but a VisualBrush is not a snapshot, so each
                // later Render picks up whichever child the loop has just added.
                dcPlot.DrawRectangle(new VisualBrush(Plotting), null, bounds);
            }

            // The path is built from the category root, the category name with one substring
            // replaced, and DAT_Global.FolderRace used both as a folder and as the start of a
            // subfolder name; SaveCarPng builds the same path.
            string savefolder = $"{DAT_Global.CurrentSetting.RootDirCategory}{it.rr.BY()}{DAT_Global.CurrentSetting.RaceCat.Category.Replace(it.rr.V(), it.rr.By())}{it.rr.BY()}{DAT_Global.FolderRace}{it.rr.BY()}{DAT_Global.FolderRace}{it.rr.dv()}";
            if (!Directory.Exists(savefolder))
            {
                // CreateDirectory also creates any missing parent folders.
                Directory.CreateDirectory(savefolder);
            }
            foreach (var driver in Drivers)
            {
                var lap = new UC_finalRank();
                // The rank control is used here only to get drvID; the chart actually captured is
                // a UC_DataPlotting built for that driver against the whole list.
                lap.LoadData(driver);

                Plotting.Children.Clear();
                UC_DataPlotting plt = new UC_DataPlotting(lap.drvID, Drivers);
                Plotting.Children.Add(plt);
                // Invoking an empty delegate at Background priority returns only after
                // higher-priority dispatcher work, including layout and render, has run, so the
                // new chart is drawn before capture.
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
                // Files are named by rank position, and FileMode.Create overwrites, so drivers
                // sharing a RankPos end up with one file.
                string fileName = $"{driver.RankPos}{it.rr.dy()}";

                RenderTargetBitmap rtb = new RenderTargetBitmap((int)bounds.Width, (int)bounds.Height, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(dvPlot);

                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(rtb));
                FileStream file1 = new FileStream(savefolder + it.rr.BY() + fileName, FileMode.Create);
                try
                {
                    encoder.Save(file1);
                }
                catch
                {
                    // A failed save is logged with the file path, and the loop goes on to the next
                    // driver.
                    DAT_Global.Log.LogWrite($"{savefolder}{it.rr.BY()}{fileName}{it.rr.gT()}");
                }
                finally
                {
                    file1.Close();
                }
            }
            this.Close();
        }
        public void SaveCarPng(List<DAT_Driver_in_Race> Drivers)
        {
            Rect bounds = new Rect(Plotting.RenderSize);
            DrawingVisual dvPlot = new DrawingVisual();
            using (DrawingContext dcPlot = dvPlot.RenderOpen())
            {
                // A corner radius of 55 rounds the card image; the corners outside the radius stay
                // transparent in the Pbgra32 bitmap.
                dcPlot.DrawRoundedRectangle(new VisualBrush(Plotting), null, bounds, 55, 55);
            }

            string savefolder = $"{DAT_Global.CurrentSetting.RootDirCategory}{it.rr.BY()}{DAT_Global.CurrentSetting.RaceCat.Category.Replace(it.rr.V(), it.rr.By())}{it.rr.BY()}{DAT_Global.FolderRace}{it.rr.BY()}{DAT_Global.FolderRace}{it.rr.dv()}";
            if (!Directory.Exists(savefolder))
            {
                Directory.CreateDirectory(savefolder);
            }
            foreach (var driver in Drivers)
            {

                UC_CarPopup plt = new UC_CarPopup(driver, true);

                Plotting.Children.Clear();
                Plotting.Children.Add(plt);
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
                string fileName = $"{driver.RankPos}{it.rr.gt()}";

                RenderTargetBitmap rtb = new RenderTargetBitmap((int)bounds.Width, (int)bounds.Height, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(dvPlot);

                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(rtb));
                FileStream file1 = new FileStream(savefolder + it.rr.BY() + fileName, FileMode.Create);

                try
                {
                    encoder.Save(file1);
                }
                finally
                {
                    file1.Close();
                }
            }
            this.Close();
        }
        public Dictionary<int, byte[]> GetPngInMem(List<DAT_Driver_in_Race> Drivers)
        {
            Dictionary<int, byte[]> imageData = new Dictionary<int, byte[]>();
            foreach (var driver in Drivers)
            {
                var lap = new UC_finalRank();
                lap.LoadData(driver);
                // Disabilita animazioni prima del render
                lap.LapsChart.AnimationsSpeed = TimeSpan.Zero;
                lap.ApplyPrintTheme();

                Plotting.Children.Clear();
                Plotting.Children.Add(lap);

                // Measure and Arrange at a fixed 1200x1000 lay out the control directly, instead
                // of relying on Plotting's current size as the other methods do.
                Plotting.Measure(new Size(1200, 1000));
                Plotting.Arrange(new Rect(0, 0, 1200, 1000));
                Plotting.UpdateLayout();
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
                // Two pumps with a short pause between them let work queued during the first
                // finish before the chart sizes are read.
                Thread.Sleep(50);
                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));

                // Calcola bounds per il primo chart
                Rect firstChartBounds = new Rect(lap.LapsChart.RenderSize);
                // An unmeasured chart falls back to 800x180, so the combined image always has a
                // width and height.
                if (firstChartBounds.Width == 0 || firstChartBounds.Height == 0)
                    firstChartBounds = new Rect(0, 0, 800, 180);

                // Calcola bounds per GridHistogramsContainer (secondo chart)
                Rect histBounds = new Rect(lap.GridHistogramsContainer.RenderSize);
                // The histogram is moved below the chart with a 10 px gap. For example, a 800x180
                // chart and a 1000x400 histogram put the histogram at y=190, giving a 1000x590
                // image.
                if (histBounds.Width > 0 && histBounds.Height > 0)
                    histBounds.Offset(0, firstChartBounds.Height + 10); // Aggiungo spazio tra i due

                // Calcola il bounding box totale
                Rect totalBounds = new Rect(
                    0,
                    0,
                    Math.Max(firstChartBounds.Width, histBounds.Width),
                    firstChartBounds.Height + (histBounds.Height > 0 ? 10 + histBounds.Height : 0)
                );

                // Crea DrawingVisual per combinare i due Grid
                DrawingVisual dvCombined = new DrawingVisual();
                using (DrawingContext dcCombined = dvCombined.RenderOpen())
                {
                    // Background bianco
                    dcCombined.DrawRectangle(Brushes.White, null, totalBounds);

                    // Disegna il primo Grid (LapsChart)
                    dcCombined.DrawRectangle(new VisualBrush(lap.LapsChart), null, firstChartBounds);

                    // Disegna il secondo Grid (GridHistogramsContainer) solo se ha dimensioni valide
                    if (histBounds.Width > 0 && histBounds.Height > 0)
                    {
                        dcCombined.DrawRectangle(new VisualBrush(lap.GridHistogramsContainer), null, histBounds);
                    }
                }

                // Renderizza il visual combinato
                RenderTargetBitmap rtb = new RenderTargetBitmap(
                    (int)totalBounds.Width,
                    (int)totalBounds.Height,
                    96,
                    96,
                    PixelFormats.Pbgra32
                );
                rtb.Render(dvCombined);

                // Salva in PNG in memoria
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(rtb));
                using (var memoryStream = new MemoryStream())
                {
                    encoder.Save(memoryStream);
                    // Add throws if two drivers share a RankPos, and Close is then not reached.
                    imageData.Add(driver.RankPos, memoryStream.ToArray());
                }
            }
            this.Close();
            return imageData;
        }
        public Dictionary<int, byte[]> GetCarPngInMem(List<DAT_Driver_in_Race> Drivers)

        {
            Dictionary<int, byte[]> imageData = new Dictionary<int, byte[]>();
            // Bounds are read once from Plotting's current size, as in SaveCarPng, but the rounded
            // capture visual is rebuilt for each driver.
            Rect bounds = new Rect(Plotting.RenderSize);

            foreach (var driver in Drivers)
            {
                UC_CarPopup plt = new UC_CarPopup(driver, true);

                Plotting.Children.Clear();
                Plotting.Children.Add(plt);

                Application.Current.Dispatcher.Invoke(DispatcherPriority.Background, new Action(delegate { }));
                DrawingVisual dvPlot = new DrawingVisual();
                using (DrawingContext dcPlot = dvPlot.RenderOpen())
                {
                    dcPlot.DrawRoundedRectangle(new VisualBrush(Plotting), null, bounds, 55, 55);
                }

                // Renderizza il visual
                RenderTargetBitmap rtb = new RenderTargetBitmap(
                    (int)bounds.Width,
                    (int)bounds.Height,
                    96,
                    96,
                    PixelFormats.Pbgra32
                );
                rtb.Render(dvPlot);

                // Salva in PNG in memoria
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(rtb));
                using (var memoryStream = new MemoryStream())
                {
                    encoder.Save(memoryStream);
                    // RankPos is the key here too, so the same duplicate rule applies.
                    imageData.Add(driver.RankPos, memoryStream.ToArray());
                }
            }
            this.Close();
            return imageData;
        }

    }
}

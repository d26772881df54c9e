/*
 * Renders driver report controls hosted in this window's Plotting panel into PNG images, either as
 * files in a race FullReport folder or as byte arrays keyed by each driver's RankPos. Each public
 * method loops over the drivers, swaps one control into Plotting, lets it lay out, draws it
 * through a VisualBrush into a DrawingVisual and encodes that with RenderTargetBitmap at 96 DPI.
 * All four methods close the window when done, so an instance serves a single export call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Application = System.Windows.Forms.Application;

namespace NORRELIX;

public partial class Frm_GetPng : Window
{
    public Frm_GetPng()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Writes one PNG per driver, named after RankPos (rank 3 gives "3.png"). The DrawingVisual is
    /// built once before the loop: its VisualBrush refers to Plotting itself, so each render shows
    /// whatever children Plotting holds at that moment.
    /// </summary>
    public void SavePng(List<DAT_Driver_in_Race> Drivers)
    {
        // Output size is Plotting's size when the call starts and stays fixed for every driver.
        Size aSiz = Plotting.RenderSize;
        Rect aRec = new(aSiz);

        VisualBrush aBrush = new(Plotting);

        var aDraw = new DrawingVisual();
        using (var aContext = aDraw.RenderOpen())
        {
            aContext.DrawRectangle(aBrush, null, aRec);
        }

        // Category slashes become "@" so they do not create extra subfolders; for example,
        // category "A/B" maps to folder "A@B".
        string FolderChart = DAT_Global.CurrentSetting.RootDirCategory + "\\" + DAT_Global.CurrentSetting.RaceCat.Category.Replace("/", "@") + "\\" + DAT_Global.FolderRace + "\\" + DAT_Global.FolderRace + "\\FullReport\\";
        if (!Directory.Exists(FolderChart))
        {
            Directory.CreateDirectory(FolderChart);
        }

        foreach (var Driver in Drivers)
        {
            var drvCont = new UC_finalRank();
            drvCont.LoadData(Driver);



            Plotting.Children.Clear();
            // The table added to Plotting is built from the loaded control's drvID plus the full
            // driver list.
            UC_DataPlotting aTable = new(drvCont.drvID, Drivers);
            Plotting.Children.Add(aTable);

            // Pumps pending window messages so the new table can lay out and render before it is
            // captured.
            Application.DoEvents();

            var Filename = Driver.RankPos.ToString() + ".png";

            RenderTargetBitmap renderBitmap = new((int)aSiz.Width, (int)aSiz.Height, 96d, 96d, PixelFormats.Pbgra32);
            renderBitmap.Render(aDraw);
            PngBitmapEncoder pngImage = new();
            pngImage.Frames.Add(BitmapFrame.Create(renderBitmap));
            using FileStream fileStream = new(FolderChart + "\\" + Filename, FileMode.Create);
            // A failed encode is only logged, and the loop carries on with the next driver.
            try
            {
                pngImage.Save(fileStream);
            }

            catch
            {
                DAT_Global.Log.LogWrite(FolderChart + "\\" + Filename + "salvataggio fallito");
            }
        }
        this.Close();
    }
    /// <summary>
    /// Same flow as SavePng, but it captures a UC_CarPopup per driver into
    /// "&lt;RankPos&gt;CAR.png". The rounded rectangle with 55-pixel radii leaves the corners
    /// transparent in the Pbgra32 output.
    /// </summary>
    public void SaveCarPng(List<DAT_Driver_in_Race> Drivers)
    {
        Size aSiz = Plotting.RenderSize;
        Rect aRec = new(aSiz);

        var aDraw = new DrawingVisual();
        using (var aContext = aDraw.RenderOpen())
        {
            aContext.DrawRoundedRectangle(new VisualBrush(Plotting), null, aRec, 55, 55);
        }

        string FolderChart = DAT_Global.CurrentSetting.RootDirCategory + "\\" + DAT_Global.CurrentSetting.RaceCat.Category.Replace("/", "@") + "\\" + DAT_Global.FolderRace + "\\" + DAT_Global.FolderRace + "\\FullReport\\";
        if (!Directory.Exists(FolderChart))
        {
            Directory.CreateDirectory(FolderChart);
        }

        foreach (var Driver in Drivers)
        {
            var drvCont = new UC_CarPopup(Driver, true);
            Plotting.Children.Clear();
            Plotting.Children.Add(drvCont);

            Application.DoEvents();

            var Filename = Driver.RankPos.ToString() + "CAR.png";

            RenderTargetBitmap renderBitmap = new((int)aSiz.Width, (int)aSiz.Height, 96d, 96d, PixelFormats.Pbgra32);
            renderBitmap.Render(aDraw);
            PngBitmapEncoder pngImage = new();
            pngImage.Frames.Add(BitmapFrame.Create(renderBitmap));
            using FileStream fileStream = new(FolderChart + "\\" + Filename, FileMode.Create);
            // There is no try/catch here, so a save error ends the loop and skips the Close call.
            pngImage.Save(fileStream);
        }
        this.Close();
    }

    /// <summary>
    /// Returns PNG bytes per driver that hold only the laps chart and the histogram grid, stacked
    /// vertically on white. Dictionary.Add throws if two drivers share a RankPos.
    /// </summary>
    public Dictionary<int, byte[]> GetPngInMem(List<DAT_Driver_in_Race> Drivers)
    {
        Dictionary<int, byte[]> pngBytes = new();

        foreach (var Driver in Drivers)
        {
            var drvCont = new UC_finalRank();
            drvCont.LoadData(Driver);
            // Zero animation speed and the print theme make the chart draw in its final state
            // before capture.
            drvCont.LapsChart.AnimationsSpeed = TimeSpan.Zero;
            drvCont.ApplyPrintTheme();

            Plotting.Children.Clear();
            Plotting.Children.Add(drvCont);
            // Forces layout at 1200x1000 so the child parts get real RenderSize values instead of
            // zero.
            Plotting.Measure(new Size(1200, 1000));
            Plotting.Arrange(new Rect(0, 0, 1200, 1000));
            Plotting.UpdateLayout();

            Application.DoEvents();
            // A short sleep between two message pumps gives queued rendering work time to
            // complete.
            System.Threading.Thread.Sleep(50);
            Application.DoEvents();

            Rect lapsChartRect = new(drvCont.LapsChart.RenderSize);

            // If the chart still has no size, a fixed 800x180 area is used so the bitmap is not
            // empty.
            if (lapsChartRect.Width == 0 || lapsChartRect.Height == 0)
            {
                lapsChartRect = new Rect(0, 0, 800, 180);
            }

            Rect histogramsRect = new(drvCont.GridHistogramsContainer.RenderSize);

            if (histogramsRect.Width > 0 && histogramsRect.Height > 0)
            {
                // Moves the histograms below the chart with a 10-pixel gap; for example, with a
                // 180-high chart they start at y=190.
                histogramsRect.Offset(0, lapsChartRect.Height + 10);
            }

            // Width is the wider of the two parts and height adds the gap only when histograms
            // exist; for example, 800x180 and 700x300 give 800x490.
            Rect combinedRect = new(0, 0,
                Math.Max(lapsChartRect.Width, histogramsRect.Width),
                lapsChartRect.Height + (histogramsRect.Height > 0 ? 10 + histogramsRect.Height : 0));

            var aDraw = new DrawingVisual();
            using (var aContext = aDraw.RenderOpen())
            {
                // The white fill is drawn first so transparent areas of the chart come out white.
                aContext.DrawRectangle(Brushes.White, null, combinedRect);
                aContext.DrawRectangle(new VisualBrush(drvCont.LapsChart), null, lapsChartRect);
                if (histogramsRect.Width > 0 && histogramsRect.Height > 0)
                {
                    aContext.DrawRectangle(new VisualBrush(drvCont.GridHistogramsContainer), null, histogramsRect);
                }
            }

            RenderTargetBitmap renderBitmap = new((int)combinedRect.Width, (int)combinedRect.Height, 96d, 96d, PixelFormats.Pbgra32);
            renderBitmap.Render(aDraw);
            PngBitmapEncoder pngImage = new();
            pngImage.Frames.Add(BitmapFrame.Create(renderBitmap));

            using (MemoryStream ms = new())
            {
                pngImage.Save(ms);
                pngBytes.Add(Driver.RankPos, ms.ToArray());
            }
        }
        this.Close();
        return pngBytes;
    }

    /// <summary>
    /// In-memory counterpart of SaveCarPng. Unlike that method, it rebuilds the DrawingVisual for
    /// each driver, still using Plotting's starting size.
    /// </summary>
    public Dictionary<int, byte[]> GetCarPngInMem(List<DAT_Driver_in_Race> Drivers)
    {
        Dictionary<int, byte[]> pngBytes = new();
        Size aSiz = Plotting.RenderSize;
        Rect aRec = new(aSiz);

        foreach (var Driver in Drivers)
        {
            var drvCont = new UC_CarPopup(Driver, true);
            Plotting.Children.Clear();
            Plotting.Children.Add(drvCont);

            Application.DoEvents();

            var aDraw = new DrawingVisual();
            using (var aContext = aDraw.RenderOpen())
            {
                aContext.DrawRoundedRectangle(new VisualBrush(Plotting), null, aRec, 55, 55);
            }

            RenderTargetBitmap renderBitmap = new((int)aSiz.Width, (int)aSiz.Height, 96d, 96d, PixelFormats.Pbgra32);
            renderBitmap.Render(aDraw);
            PngBitmapEncoder pngImage = new();
            pngImage.Frames.Add(BitmapFrame.Create(renderBitmap));

            using (MemoryStream ms = new())
            {
                pngImage.Save(ms);
                pngBytes.Add(Driver.RankPos, ms.ToArray());
            }
        }
        this.Close();
        return pngBytes;
    }
}

/*
 * Drives one lane's tile in the vertical race display. The constructor colours the lane number and
 * applies the visibility settings once. Update_Lane fills every field from a driver when the lane
 * is assigned and stores that driver in drvPointer, while Update, UpdateMancheRank and Reaction
 * refresh parts of the tile as laps come in. Update, getTime, the results window and the driver
 * switch all read drvPointer, so Update_Lane must run before them. Most updates are queued on the
 * Dispatcher so they can come from any thread, but Update_Lane and UpdateGauge touch controls
 * directly and need the UI thread.
 */
using System;

using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using static NORRELIX.DAT_Global;

namespace NORRELIX;

/// <summary>
/// Interaction logic for UC_V2_Race_Vert.xaml
/// </summary>
public partial class UC_V2_Race_Vert : UserControl, Interfaces.UC_V2_Race_IF
{
    /// <summary>
    /// Single floating results window for this lane; ResultsView creates it, and its Closed handler
    /// sets the field back to null so a later click can open another.
    /// </summary>
    private FloatingWindow FlWindow;
    /// <summary>
    /// Driver currently bound to the lane, set only by Update_Lane; it stays null until then, and
    /// getTime, Update and Change_Driver dereference it.
    /// </summary>
    public DAT_Driver_in_Race drvPointer;
    public DAT_Driver_in_Race DrvPointer { get => drvPointer; set => drvPointer = value; }
    /// <summary>
    /// Hides the inherited FrameworkElement.Tag with a plain field, so code that holds this control
    /// through a base type still reads the dependency property, not this value.
    /// </summary>
    public new string Tag = it.rr.h();

    /// <summary>
    /// Lane is shown as given and later read back from LaneNum as a 1-based index into the driver's
    /// per-lane arrays (getTime, Change_Driver).
    /// </summary>
    public UC_V2_Race_Vert(int Lane, string ID_Color)
    {
        InitializeComponent();
        LaneNum.Content = Lane.ToString();
        LaneNum.Background = General.ChangeColor(ID_Color, CurrentSetting.Gradient);

        // The foreground is picked against the parsed lane colour; a string that ColorConverter
        // cannot parse falls back to black, so this step does not throw.
        Color backgroundColor;
        try
        {
            backgroundColor = (Color)ColorConverter.ConvertFromString(ID_Color);
        }
        catch
        {
            backgroundColor = Colors.Black;
        }

        LaneNum.Foreground = General.ContrastColor(backgroundColor);
        // Visibility is fixed from the settings at construction; SetView is private and not called
        // again, so later changes to those settings do not reach an existing control.
        SetView();
    }

    private void SetView()
    {
        // Visualizza il gauge
        if(CurrentSetting.ViewGauge)
            GaugeView.Visibility = System.Windows.Visibility.Visible;
        else
            GaugeView.Visibility = System.Windows.Visibility.Collapsed;
        // Visualizza il BestAll
        if(CurrentSetting.ViewBBest)
            PanelBestAll.Visibility = System.Windows.Visibility.Visible;
        else
            PanelBestAll.Visibility = System.Windows.Visibility.Collapsed;
        // Visualizza il proiettato
        if(CurrentSetting.ViewPrjM)
            PanelProjManche.Visibility = System.Windows.Visibility.Visible;
        else
            PanelProjManche.Visibility = System.Windows.Visibility.Collapsed;
    }
    // Aggiornamento durante la gara 
    // Best Time, Manche lap, Total Lap, Last, Try, Media 10 last lap
    public void Update_Lane(DAT_Driver_in_Race drv, int lane)
    {
        // Runs without the Dispatcher, so it must be called on the UI thread; it rewrites every
        // field from drv and stores drv at the end for the incremental Update calls.
        LBL_posManche.Content = drv.ManchePos.ToString();
        // In endurance mode the family is shown as the team and the team driver stored in
        // DriversIndex for this lane as the driver; Change_Driver later looks that name up in
        // TeamDrivers.
        if(CurrentSetting.IsEndurance)
        {
            LBL_Team.Content = drv.Family;
            LBL_Driver.Content = drv.TeamDrivers[drv.DriversIndex[lane]];
        }
        else
        {
            LBL_Team.Content = it.rr.h();
            LBL_Driver.Content = drv.Family + it.rr.V() + drv.Name;
        }
        // newLapTimes[lane] must hold at least one entry, since Last() throws on an empty
        // sequence.
        LBL_Last.Content = DAT_Global.Log.PrintDatetime(drv.newLapTimes[lane].Last());
        int totalAdd = drv.ManchesAddLaps.Sum();
        int totalSub = drv.ManchesSubLaps.Sum();
        // Totals over every manche, not just this lane, decide the font size: any added or removed
        // lap anywhere shrinks both lap panels to 22, leaving room for the appended counts.
        if(totalAdd != 0 || totalSub != 0)
        {
            PanelMancheLap.ContentFontSize = 22;
            PanelTotalLap.ContentFontSize = 22;
        }
        else
        {
            PanelMancheLap.ContentFontSize = 32;
            PanelTotalLap.ContentFontSize = 32;
        }

        // Shows manche laps minus removed plus added laps, then the removed and added counts, each
        // wrapped in its it.rr pieces only when non-zero; e.g. MancheLaps 12, sub 1, add 2 gives
        // 13, then 1, then 2.
        PanelMancheLap.ContentText = $"{(drv.MancheLaps[lane] - drv.ManchesSubLaps[lane] + drv.ManchesAddLaps[lane])}{(drv.ManchesSubLaps[lane] != 0 ? $"{it.rr.bg()}{drv.ManchesSubLaps[lane]}{it.rr.Bc()}" : it.rr.h())}{(drv.ManchesAddLaps[lane] != 0 ? $"{it.rr.bH()}{drv.ManchesAddLaps[lane]}{it.rr.Bc()}" : it.rr.h())}";
        PanelTotalLap.ContentText = $"{drv.RealTotalLaps}{(totalSub != 0 ? $"{it.rr.bg()}{totalSub}{it.rr.Bc()}" : it.rr.h())}{(totalAdd != 0 ? $"{it.rr.bH()}{totalAdd}{it.rr.Bc()}" : it.rr.h())}";

        // With one manche lap or fewer, the best lap shows the placeholder from l().
        if(drv.MancheLaps[lane] > 1)
            PanelBestLap.ContentText = DAT_Global.Log.PrintDatetime(drv.Best_Laps[lane]);
        else
            PanelBestLap.ContentText = it.rr.l();
        PanelBestLap.Foreground = new SolidColorBrush(Colors.Black);
        //stampa il best all 
        DateTime dif = drv.Best_Laps.Where(x => x.TimeOfDay.TotalMilliseconds > 0).OrderBy(x => x.TimeOfDay).FirstOrDefault();
        if(dif != default && dif != DateTime.MaxValue)
            PanelBestAll.ContentText = DAT_Global.Log.PrintDatetime(dif);
        else
            PanelBestAll.ContentText = it.rr.l();
        // Status icons always start hidden for a newly bound driver; afterwards only Update and
        // MissingLapClean change MissingLap.
        MissingLap.Visibility = System.Windows.Visibility.Collapsed;
        Penalty.Visibility = System.Windows.Visibility.Collapsed;
        Improve.Visibility = System.Windows.Visibility.Collapsed;
        Reduce.Visibility = System.Windows.Visibility.Collapsed;
        PanelAverage.ContentText = DAT_Global.Log.PrintDatetime(drv.AvgManche[lane]);
        PanelDelay.ContentForeground = new SolidColorBrush(Color.FromRgb(130, 130, 130));
        // At a distance of one lap or more the gap is shown in laps, with the sector distance
        // formatted by FB() appended when UseSectorGap is on; below that it shows the time delay.
        if(drv.LapDistManche >= 1)
            PanelDelay.ContentText = !CurrentSetting.UseSectorGap ? $"{it.rr.bI()}{drv.LapDistManche}{it.rr.Ir()}" : $"{it.rr.bI()}{drv.LapDistManche}{it.rr.cb()}{drv.SectorDistManche.ToString(it.rr.FB())}{it.rr.IS()}";
        else
            PanelDelay.ContentText = DAT_Global.Log.PrintDatetime(drv.mancheDelay);
        PanelCategory.ContentText = DAT_Global.CurrentSetting.RaceCat.Category.ToString();
        PanelProjection.ContentText = drv.ProjectionLaps.ToString();
        PanelProjManche.ContentText = drv.ProjManche.ToString();

        LBL_Last.Background = new SolidColorBrush(Colors.Black);
        LBL_Last.Foreground = new SolidColorBrush(Colors.Yellow);
        Rect_Background.Stroke = new SolidColorBrush(Colors.DarkGray);
        PanelBestLap.ContentForeground = new SolidColorBrush(Colors.White);
        // Stored last so that the incremental Update uses this driver; Reset then restores the
        // grey border.
        drvPointer = drv;
        Reset();
    }

    /// <summary>
    /// Blanks every field with the placeholder and hides the icons; it is queued with BeginInvoke,
    /// so it returns before the tile changes. drvPointer is left as it was.
    /// </summary>
    public void Unused_Ctrl()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            LBL_posManche.Content = it.rr.l();
            LBL_Last.Content = it.rr.l();
            LBL_Driver.Content = it.rr.l();
            PanelMancheLap.ContentText = it.rr.l();
            PanelBestLap.ContentText = it.rr.l();
            PanelBestLap.Foreground = new SolidColorBrush(Colors.White);
            LBL_Team.Content = it.rr.l();
            PanelBestAll.ContentText = it.rr.l();
            PanelBestAll.ContentForeground = new SolidColorBrush(Colors.White);
            PanelTotalLap.ContentText = it.rr.l();
            MissingLap.Visibility = System.Windows.Visibility.Collapsed;
            Penalty.Visibility = System.Windows.Visibility.Collapsed;
            Improve.Visibility = System.Windows.Visibility.Collapsed;
            Reduce.Visibility = System.Windows.Visibility.Collapsed;
            PanelDelay.ContentForeground = new SolidColorBrush(Color.FromRgb(130, 130, 130));
            PanelDelay.ContentText = it.rr.l();
            PanelAverage.ContentText = it.rr.l();
            PanelProjection.ContentText = it.rr.l();
            PanelProjManche.ContentText = it.rr.l();
            PanelCategory.ContentText = it.rr.l();
            LBL_Last.Background = new SolidColorBrush(Colors.Black);
            LBL_Last.Foreground = new SolidColorBrush(Colors.Yellow);
            Rect_Background.Stroke = new SolidColorBrush(Colors.DarkGray);
            PanelBestLap.ContentForeground = new SolidColorBrush(Colors.White);
            Reset();
        }));
    }

    //aggiorna la posizione nella manche durante la gara
    public void UpdateMancheRank(int rank)
    {
        // Only the position label changes; queued calls run in call order, so the last rank sent
        // is the one shown.
        Dispatcher.BeginInvoke((new Action(() =>
        {
            LBL_posManche.Content = rank.ToString();
        })));
    }

    // durante lo scorrimento della corsia viene aggiornato il last, totallap e manche lap
    public void Update(int currLane, bool best, bool missingLap, DAT_Driver_in_Race CurDrv)
    {
        // Lap counts come from CurDrv, while last, best, delay, projection and average come from
        // the drvPointer bound by Update_Lane.
        Dispatcher.BeginInvoke((new Action(() =>
        {
            LBL_Last.Content = DAT_Global.Log.PrintDatetime(drvPointer.newLapTimes[currLane].Last());
            int totalAdd = CurDrv.ManchesAddLaps.Sum();
            int totalSub = CurDrv.ManchesSubLaps.Sum();
            // Here any added or removed lap in any manche shrinks the lap panels to 18.
            if(totalAdd != 0 || totalSub != 0)
            {
                PanelMancheLap.ContentFontSize = 18;
                PanelTotalLap.ContentFontSize = 18;
            }
            else
            {
                PanelMancheLap.ContentFontSize = 32;
                PanelTotalLap.ContentFontSize = 32;
            }

            // The number is laps minus removed plus added: MancheLaps 12, sub 1, add 2 shows 13,
            // followed by 1 and 2 in their it.rr pieces.
            PanelMancheLap.ContentText = $"{CurDrv.MancheLaps[currLane] - CurDrv.ManchesSubLaps[currLane] + CurDrv.ManchesAddLaps[currLane]}{(CurDrv.ManchesSubLaps[currLane] != 0 ? $"{it.rr.bg()}{CurDrv.ManchesSubLaps[currLane]}{it.rr.Bc()}" : it.rr.h())}{(CurDrv.ManchesAddLaps[currLane] != 0 ? $"{it.rr.bH()}{CurDrv.ManchesAddLaps[currLane]}{it.rr.Bc()}" : it.rr.h())}";
            PanelTotalLap.ContentText = $"{CurDrv.RealTotalLaps}{(totalSub != 0 ? $"{it.rr.bg()}{totalSub}{it.rr.Bc()}" : it.rr.h())}{(totalAdd != 0 ? $"{it.rr.bH()}{totalAdd}{it.rr.Bc()}" : it.rr.h())}";
            // A new best paints the best panel green with the latest lap time and inverts the
            // last-lap label to black on yellow; otherwise both return to their normal colours.
            if(best)
            {
                PanelBestLap.ContentForeground = new SolidColorBrush(Colors.Green);
                PanelBestLap.ContentText = DAT_Global.Log.PrintDatetime(drvPointer.newLapTimes[currLane].Last());
                LBL_Last.Background = new SolidColorBrush(Colors.Yellow);
                LBL_Last.Foreground = new SolidColorBrush(Colors.Black);
            }
            else
            {
                PanelBestLap.ContentForeground = new SolidColorBrush(Colors.White);
                LBL_Last.Background = new SolidColorBrush(Colors.Black);
                LBL_Last.Foreground = new SolidColorBrush(Colors.Yellow);
            }
            //stampa il best all 
            DateTime dif = drvPointer.Best_Laps.Where(x => x.TimeOfDay.TotalMilliseconds > 0).OrderBy(x => x.TimeOfDay).FirstOrDefault();
            if(dif != default && dif != DateTime.MaxValue)
                PanelBestAll.ContentText = DAT_Global.Log.PrintDatetime(dif);
            else
                PanelBestAll.ContentText = it.rr.l();
            // The missing-lap icon is only ever shown here; a false flag leaves it visible until
            // it is double-clicked or the lane is rebound.
            if(missingLap && MissingLap.Visibility == System.Windows.Visibility.Collapsed)
                MissingLap.Visibility = System.Windows.Visibility.Visible;
            // A gap of one lap or more hides both arrows. Below one lap, the colour and arrow
            // follow Distancerduced: green with Reduce when set, red with Improve otherwise.
            if(drvPointer.LapDistManche >= 1)
            {
                Improve.Visibility = System.Windows.Visibility.Collapsed;
                Reduce.Visibility = System.Windows.Visibility.Collapsed;
                PanelDelay.ContentForeground = new SolidColorBrush(Color.FromRgb(130, 130, 130));
                PanelDelay.ContentText = !CurrentSetting.UseSectorGap ? $"{it.rr.bI()}{drvPointer.LapDistManche}{it.rr.Ir()}" : $"{it.rr.bI()}{drvPointer.LapDistManche}{it.rr.cb()}{drvPointer.SectorDistManche.ToString(it.rr.FB())}{it.rr.IS()}";
            }
            else
            {
                if(drvPointer.Distancerduced)
                {
                    Improve.Visibility = System.Windows.Visibility.Collapsed;
                    Reduce.Visibility = System.Windows.Visibility.Visible;
                    PanelDelay.ContentForeground = new SolidColorBrush(Colors.Green);
                }
                else
                {
                    PanelDelay.ContentForeground = new SolidColorBrush(Colors.Red);
                    Improve.Visibility = System.Windows.Visibility.Visible;
                    Reduce.Visibility = System.Windows.Visibility.Collapsed;
                }
                PanelDelay.ContentText = $"{it.rr.bI()}{DAT_Global.Log.PrintDatetime(drvPointer.mancheDelay)}";
            }
            PanelProjection.ContentText = drvPointer.ProjectionLaps.ToString();
            PanelProjManche.ContentText = drvPointer.ProjManche.ToString();
            PanelAverage.ContentText = DAT_Global.Log.PrintDatetime(drvPointer.AvgManche[currLane]);
            // The red border marks the lane that just crossed. A background thread waits 3 s and
            // then queues the reset to grey on the Dispatcher, so the wait never blocks the UI
            // thread.
            Rect_Background.Stroke = new SolidColorBrush(Colors.Red);
            // Status is read when the lap is handled, so the check after the wait compares this
            // captured value, not the status 3 s later.
            DAT_Global.RaceStatus statoCorrente = DAT_Global.stato;
            Thread delayThread = new(() =>
            {
                // Marked as background so a pending wait does not keep the process alive at
                // shutdown.
                Thread.CurrentThread.IsBackground = true;
                Thread.Sleep(3000);
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if(statoCorrente != DAT_Global.RaceStatus.EndManche)
                        Rect_Background.Stroke = new SolidColorBrush(Colors.DarkGray);
                }));
            });
            delayThread.Start();
        })));
    }

    // stampa il tempo di reazione del pilota
    public void Reaction(DateTime reactionTime)
    {
        // Reaction time goes into the last-lap label, so the next Update or Update_Lane overwrites
        // it.
        Dispatcher.BeginInvoke((new Action(() =>
        {
            LBL_Last.Content = DAT_Global.Log.PrintDatetime(reactionTime);
        })));
    }

    public void PenaltyFlag(string status)
    {
        Dispatcher.BeginInvoke((new Action(() =>
        {
            Penalty.Visibility = status == it.rr.ir() ? Visibility.Visible : Visibility.Collapsed;
        })));
    }

    /// <summary>
    /// Returns this lane's best lap, with a zero time mapped to MaxValue so that a lane without a
    /// best compares as larger than any recorded time; e.g. LaneNum 3 reads Best_Laps[2]. Needs
    /// Update_Lane to have run.
    /// </summary>
    public DateTime getTime()
    {
        DateTime time = drvPointer.Best_Laps[Convert.ToInt32(LaneNum.Content) - 1];
        if(time.TimeOfDay.TotalMilliseconds == 0)
        {
            time = DateTime.MaxValue;
        }
        return time;
    }

    public void Reset()
    {
        // Invoke runs synchronously; when already on the UI thread, as when called from
        // Update_Lane and Unused_Ctrl, it executes inline.
        Dispatcher.Invoke(new Action(() =>
        {
            Rect_Background.Stroke = new SolidColorBrush(Colors.DarkGray);
        }));
    }

    public void LoadName(string Name, string Family)
    {
        Dispatcher.Invoke(new Action(() =>
        {

        }));
    }

    /// <summary>
    /// Opens the results window only when RegData reports registration and none is open; the window
    /// is owned by the hosting window and placed 100 units right of and below its top-left corner.
    /// </summary>
    private void ResultsView(object sender, MouseButtonEventArgs e)
    {
        bool Registered = DAT_Global.RegData.Registered;
        if(!Registered)
        {
            return;
        }
        if(FlWindow == null)
        {
            FlWindow = new FloatingWindow(this, drvPointer);
            FlWindow.Owner = System.Windows.Window.GetWindow(this);
            Window mainWin = System.Windows.Window.GetWindow(this);
            FlWindow.Left = mainWin.Left + 100;
            FlWindow.Top = mainWin.Top + 100;
            FlWindow.Closed += (s, a) => FlWindow = null;
            FlWindow.Show();
        }
    }
    #region private void MissingLapClean(object sender, MouseButtonEventArgs e)
#pragma warning disable CS8622,CS8669
    /// <summary>
    /// Occultare giro mancante
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void MissingLapClean(object sender, MouseButtonEventArgs e)
    {
        MissingLap.Visibility = System.Windows.Visibility.Collapsed;
    }
    #endregion
    /// <summary>
    /// Passes straight to the gauge without the Dispatcher, so it must be called on the UI thread;
    /// the gauge is updated even while ViewGauge keeps it hidden.
    /// </summary>
    public void UpdateGauge(double Percent, double Consumption, int Laps)
    {
        GaugeView.Update(Percent, Consumption, Laps);
    }
#pragma warning restore CS8622, CS8669

    /// <summary>
    /// Open driver picker, or null; at most one exists per lane tile.
    /// </summary>
    ViewDriver DriversWindow;
    private void Change_Driver(object sender, MouseButtonEventArgs e)
    {
        // Does nothing when there are no team drivers, while a picker is already open, or when the
        // shown name is not found in TeamDrivers.
        if(drvPointer == null || drvPointer.TeamDrivers == null || drvPointer.TeamDrivers.Count == 0) return;
        string currDriver = LBL_Driver.Content?.ToString();
        int currIndex = drvPointer.TeamDrivers.IndexOf(currDriver);
        if(DriversWindow != null)
            return;

        if(currIndex < 0)
        {
            return;
        }

        DriversWindow = new ViewDriver(drvPointer.TeamDrivers, currIndex);
        DriversWindow.DriverSelected += (s, index) =>
        {
            // A pick updates the label and records the index in DriversIndex for this lane, using
            // LaneNum as a 1-based lane number.
            LBL_Driver.Content = drvPointer.TeamDrivers[index];
            drvPointer.DriversIndex[Convert.ToInt16(LaneNum.Content.ToString()) - 1] = index;
        };

        DriversWindow.Closed += (s, h) =>
        {
            DriversWindow = null;
        };

        DriversWindow.Owner = Window.GetWindow(this);
        // PointToScreen returns device pixels, and dividing by the DPI scale gives WPF units. At
        // 150%, a label at X 960 becomes 640, so a 200-wide picker gets Left 440, just left of the
        // label and vertically centred on its top edge.
        Point screenPos = LBL_Driver.PointToScreen(new Point(0, 0));
        var dpi = VisualTreeHelper.GetDpi(LBL_Driver);
        double scaleX = dpi.DpiScaleX;
        double scaleY = dpi.DpiScaleY;
        // The picker is measured and arranged before Show so that ActualWidth and ActualHeight are
        // known for the placement.
        DriversWindow.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        DriversWindow.Arrange(new Rect(DriversWindow.DesiredSize));
        DriversWindow.UpdateLayout();
        DriversWindow.Left = screenPos.X / scaleX - DriversWindow.ActualWidth;
        DriversWindow.Top = screenPos.Y / scaleY - DriversWindow.ActualHeight / 2;
        DriversWindow.Show();

    }
}

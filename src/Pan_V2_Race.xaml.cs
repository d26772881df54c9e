/*
 * Runs the race-control panel. It builds one lane control per track lane, listens to the timing
 * system's DataReady and DSx00_tick events, and passes every decoded frame to UIupdate, which
 * drives the lamps, clocks, lane displays and both rankings. The central Next button is a small
 * state machine whose state is its label text (Start, Pause, Restart, Continue, or the
 * configuration prompt); only the Buttons_ methods set that text, and the click handler and other
 * callbacks read it back. Race progress lives in the ENG_Race instance and in the DAT_Global
 * fields stato, raceduration and currManche, which this panel both reads and writes. A manche ends
 * on END or ABORT; Continue then calls ContinueRace and PrepareNextManche, which rotate the heat
 * and go on to the next manche, the next heat, or the sector entry that hands over to the start
 * panel. The listeners are detached while the warm-up or sector dialogs are open and reattached
 * afterwards.
 */
using static NORRELIX.ENG_System;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using Windows.UI.Popups;
using Ookii.Dialogs.Wpf;
using NORRELIX.Interfaces;

namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per Pan_V2_Race.xaml
    /// </summary>
    public partial class Pan_V2_Race : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Holds one lane control per lane, indexed from 0, while the controls themselves are
        /// numbered from 1. The size is read from LaneNumber when the object is created, so every
        /// loop bounded by LaneNumber assumes that setting has not changed since then.
        /// </summary>
        private readonly Interfaces.UC_V2_Race_IF[] drv_UC = new UC_V2_Race_IF[DAT_Global.CurrentSetting.RaceTrack.LaneNumber];
        /// <summary>
        /// Dock handed on to ChangePanel when EnterSectors replaces this panel with the start panel
        /// for the next heat.
        /// </summary>
        private DockPanel Reference_Dock;
        /// <summary>
        /// Driver-edit window opened by BTN_Lap_Click; its Closed event runs Frm_PanAddLaps_Close,
        /// which reads its Changed flag.
        /// </summary>
        private Win_V2_DriverEdit NewAddLap;
        /// <summary>
        /// Status control with the race clock and lamps; created in the constructor and placed in
        /// Grid_RaceTimeUC.
        /// </summary>
        private readonly UC_V2_Status Stat;
        /// <summary>
        /// StringRank and HeatRank are reused on every refresh. They are cleared, refilled with a
        /// header row followed by one row per driver, and bound again to their list boxes.
        /// </summary>
        private List<RankItem> StringRank;
        private List<RankItem> HeatRank;
        public string receivedBuffer = "";
        /// <summary>
        /// Display row for the rank item template. Every column is preformatted text, and the first
        /// row of each list is a header built from the same struct with localized captions.
        /// </summary>
        private struct RankItem
        {
            public string Pos { get; set; }
            public string Name { get; set; }
            public string Laps { get; set; }
            public string Delta { get; set; }
            public string Heat { get; set; }
            public string Prj { get; set; }
            public string TheBest { get; set; }
            /// <summary>
            /// Brush for the position circle, chosen in the refresh methods from the driver's gap.
            /// </summary>
            public LinearGradientBrush CircleColor { get; set; }
        }
        /// <summary>
        /// Presses Next automatically after a manche ends. It is started on END, on an ABORT-free
        /// TIME frame in EndManche state when AutonextSec is nonzero, and stopped by Continue,
        /// manche restart and close.
        /// </summary>
        private System.Timers.Timer AutoNext = null;
        /// <summary>
        /// Race engine holding this panel's drivers and the heat table that maps each lane index to
        /// a driver; throughout the panel a driver with ID_Driver -1 marks an empty lane.
        /// </summary>
        private ENG_Race ThisRace;
        /// <summary>
        /// Folder for saved race-status files, built once in the constructor.
        /// </summary>
        private String ThisFolderName;
        /// <summary>
        /// True while the rank column is hidden and the compact top bar is shown instead.
        /// </summary>
        private bool isRankingPanelCollapsed = false;
        /// <summary>
        /// Set while the warm-up dialog is open; DSx00Tick, LocalDatareceived and UIupdate return
        /// at once while it is true.
        /// </summary>
        private bool _isWarmUpOpen;

        /// <summary>
        /// Builds the panel around the drivers and heats handed over by the previous panel. Lane
        /// controls are created before the first rankings and the status control after them; this
        /// order works because RefreshRank and RefreshHeatRank only queue their work on the
        /// dispatcher.
        /// </summary>
        public Pan_V2_Race(ref DockPanel Parent_Dock, List<DAT_Driver_in_Race> existingDriver, List<Heat> existingHeat)
        {
            InitializeComponent();
            Reference_Dock = Parent_Dock;
            ThisRace = new ENG_Race { ThisRaceDrivers = existingDriver, ThisRaceHeat = existingHeat };
            // Clears pause flags left from an earlier manche, so no lane starts with its first lap
            // marked as following a pause.
            DAT_Global.SRSsys.ResetPauseBestExclusion();
            // A full-rank window may already be open from before this panel; subscribing here lets
            // its closing re-enable the Full Rank button.
            if (DAT_Global.RankForm_V2 != null)
                DAT_Global.RankForm_V2.Closed += this.Form_Dbg_Close;
            //HANDLES CLICK EVENTS OUTSIDE OF THE CONTROL
            this.MouseDown += delegate { BTN_Next.Focus(); };
            // Moves keyboard focus to Next and leaves the key unhandled, so normal key processing
            // continues.
            this.PreviewKeyDown += delegate (object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Space)
                {
                    e.Handled = false;
                    BTN_Next.Focus();
                }

            };
            // Setup auto next manche timer
            AutoNext = new System.Timers.Timer(DAT_Global.CurrentSetting.AutonextSec * 1000 + 100);
            // The interval adds 100 ms to the configured seconds, e.g. AutonextSec 5 gives 5100
            // ms. Elapsed is raised on a thread-pool thread, which is why AutoNext_Tick goes
            // through the dispatcher.
            AutoNext.Elapsed += new System.Timers.ElapsedEventHandler(AutoNext_Tick);

            // Setup NORRELIX
            SetupNORRELIX_V2();

            StringRank = new List<RankItem>();
            // Initial overall ranking. The last argument is the full race length in milliseconds
            // over all lane rotations, e.g. Duration 120 s on 4 lanes gives 480000.
            List<DAT_Driver_in_Race> TmpRank = DAT_Global.General.RankOrder(ThisRace.ThisRaceDrivers, DAT_Global.CurrentSetting.RaceTrack.FinishLane, 2, DAT_Global.CurrentSetting.Duration * DAT_Global.CurrentSetting.RaceTrack.LaneNumber * 1000);
            RefreshRank(true, TmpRank.Cast<object>().ToList());
            HeatRank = new List<RankItem>();
            // The initial heat ranking takes the heat table as it stands, in its own order.
            RefreshHeatRank(true, ThisRace.ThisRaceHeat.Cast<object>().ToList());
            Stat = new UC_V2_Status();

            // The try covers hardware setup only. Any exception in it is reported as a busy COM
            // port, and the status control is still added to the grid afterwards.
            try
            {
                TimeSpan tmpt = TimeSpan.Zero;
                // A reloaded race resumes the clock from the stored elapsed time. Any other start
                // zeroes raceduration, so StartRace sends no resume time and the warm-up and
                // pre-start checks treat the manche as not started.
                if (DAT_Global.stato == DAT_Global.RaceStatus.Reloaded)
                    tmpt = DAT_Global.raceduration.TimeOfDay; //Used for the recover module
                else
                    DAT_Global.raceduration = new DateTime(0); //avoids algorithm errors on pilot change (especially when using drivers queue)

                // Only the master interface shows the manche restart button and the power switch;
                // the DSx00 interface hides them and starts in the waiting state; any other
                // interface keeps the defaults from the markup.
                switch (DAT_Global.CurrentSetting.SelectedHwInterface)
                {
                    case var value when value == "NORRELIX RF Master":
                        BTN_Rst_Manche.Visibility = Visibility.Visible;
                        LBL_Pow.Visibility = Visibility.Visible;
                        SW_Power.Visibility = Visibility.Visible;
                        Buttons_Connected();
                        break;

                    case var value when value == "DSx00-USB Dragster":
                        BTN_Rst_Manche.Visibility = Visibility.Hidden;
                        LBL_Pow.Visibility = Visibility.Hidden;
                        SW_Power.Visibility = Visibility.Hidden;
                        Buttons_WaitDS();
                        break;
                    default:
                        break;
                }

                // PrepareNewSession attaches the listeners and sets the button state again, so its
                // choice replaces the one made just above.
                PrepareNewSession();
                // Shows the starting clock: zero for a new race, or the recovered elapsed time for
                // a reloaded one.
                Stat.Update_Time(tmpt, DAT_Global.CurrentSetting.Duration, DAT_Global.CurrentSetting.AlertLastSec);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                MessageBox.Show("Attention Port COM is Busy, please control!", "Attention!", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            Grid_RaceTimeUC.Children.Add(Stat);
            Grid.SetColumn(Stat, 0);
            Grid.SetRow(Stat, 0);

            // The power switch always starts in the off position.
            SW_Power.Init(false);

            // Spaces are stripped from the category for the folder name, e.g. a category "Open
            // Class" gives the subfolder "OpenClass". The path ends with a separator so file names
            // can be appended directly.
            ThisFolderName = DAT_Global.CurrentSetting.RootDirCategory + "\\" + DAT_Global.CurrentSetting.RaceCat.Category.Replace(" ", "") + "\\" + DAT_Global.FolderRace + "\\";
            if (!Directory.Exists(ThisFolderName)) Directory.CreateDirectory(ThisFolderName);
        }

        /// <summary>
        /// Raises a Click on Next through the dispatcher, so BTN_Next_Click runs on the UI thread
        /// with whatever label the button shows at that moment, normally Continue after a manche
        /// end.
        /// </summary>
        private void AutoNext_Tick(object sender, System.EventArgs e)
        {
            // Stop the timer first to save resources
            AutoNext.Stop();
            // Click the next button on another thread (to prevent resetting time interval due to click resetting the timer)
            Dispatcher.Invoke(() => { BTN_Next.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); }, System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// Rebuilds the lane area: it picks the UniformGrid column count from the lane count and
        /// the view style, then creates one lane control of that style per lane.
        /// </summary>
        private void SetupNORRELIX_V2()
        {
            UserContainer.Children.Clear();
            int numLanes = DAT_Global.CurrentSetting.RaceTrack.LaneNumber;
            int columnCount = 1;

            if (DAT_Global.CurrentSetting.LanesViewAutoDivision)
            {
                // Horizontal style: one column up to 5 lanes, two columns above that.
                if (DAT_Global.CurrentSetting.NORRELIX2RaceOriz)
                {
                    columnCount = (numLanes <= 5) ? 1 : 2;
                }
                else if (DAT_Global.CurrentSetting.NORRELIX2RaceX)
                {
                    // X style: up to 4 lanes fit one row, up to 8 two rows, up to 18 three rows,
                    // e.g. 6 lanes give 3 columns and 10 lanes give 4. Beyond 18 lanes the column
                    // count is fixed at 5.
                    if (numLanes <= 4) columnCount = numLanes;
                    else if (numLanes <= 8) columnCount = (int)Math.Ceiling(numLanes / 2.0);
                    else if (numLanes <= 18) columnCount = (int)Math.Ceiling(numLanes / 3.0);
                    else columnCount = 5;
                }
                else
                {
                    // Vertical style follows the same steps but uses 6 columns beyond 18 lanes.
                    if (numLanes <= 4) columnCount = numLanes;
                    else if (numLanes <= 8) columnCount = (int)Math.Ceiling(numLanes / 2.0);
                    else if (numLanes <= 18) columnCount = (int)Math.Ceiling(numLanes / 3.0);
                    else columnCount = 6;
                }
                UserContainer.Columns = columnCount;
                // Rows 0 lets the UniformGrid derive the row count from the number of children.
                UserContainer.Rows = 0;
            }
            else
            {
                UserContainer.Rows = 0;
                // Manual column count from settings, clamped at 0. With both Rows and Columns at 0
                // the UniformGrid picks its own square layout.
                UserContainer.Columns = Math.Max(0, DAT_Global.CurrentSetting.LanesViewCols);
            }

            PilotColumn.Width = new GridLength(1, GridUnitType.Star);
            // The rank column keeps its zero width if the user has hidden it.
            if (!isRankingPanelCollapsed) RankColumn.Width = new GridLength(1, GridUnitType.Auto);
            LogoColumn.Width = new GridLength(40, GridUnitType.Pixel);

            for (int i = 0; i < numLanes; i++)
            {
                // Lane colors repeat when there are fewer colors than lanes, e.g. with 4 colors
                // lane index 5 takes color index 1.
                var laneColorKey = DAT_Global.CurrentSetting.RaceTrack.Color_Lane[i % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count];
                // The style flags are checked horizontal first, then X, with vertical as the
                // fallback; each control receives its 1-based lane number.
                drv_UC[i] = DAT_Global.CurrentSetting.NORRELIX2RaceOriz ? new UC_V2_Race_4(i + 1, laneColorKey) :
                            (DAT_Global.CurrentSetting.NORRELIX2RaceX ? new UC_V2_Race_X(i + 1, laneColorKey) : (UC_V2_Race_IF)new UC_V2_Race_Vert(i + 1, laneColorKey));
                UserContainer.Children.Add((UIElement)drv_UC[i]);
            }
        }

        /// <summary>
        /// Same behavior as the constructor's PreviewKeyDown handler: focuses Next and lets the key
        /// go on.
        /// </summary>
        private void HandleKeyPress(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                // don't handle the event here, as we want the normal behavior of the key
                e.Handled = false;
                BTN_Next.Focus();
            }
        }

        /// <summary>
        /// Opens the warm-up dialog with each lane's color, either the driver's family name or a
        /// "Lane n" caption, and an assigned flag per lane. The race listeners stay detached and
        /// _isWarmUpOpen stays set for the whole dialog, so no timing frame reaches the rankings or
        /// lamps meanwhile.
        /// </summary>
        private void BTN_WarmUp_Click(object sender, RoutedEventArgs e)
        {
            int numLanes = DAT_Global.CurrentSetting.RaceTrack.LaneNumber;
            var laneColors = new Brush[numLanes];
            var driverNames = new string[numLanes];
            var driverAssigned = new bool[numLanes];
            for (int i = 0; i < numLanes; i++)
            {
                var laneColorKey = DAT_Global.CurrentSetting.RaceTrack.Color_Lane[i % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count];
                laneColors[i] = DAT_Global.General.ChangeColor(laneColorKey, DAT_Global.CurrentSetting.Gradient);
                // Find returns null when no heat entry has this lane; the null-conditional turns
                // that into an unassigned lane.
                var heatEntry = ThisRace.ThisRaceHeat.Find(x => x.Lane == i);
                var driver = heatEntry?.Driver;
                driverNames[i] = (driver != null && driver.ID_Driver != -1) ? driver.Family : ("Lane " + (i + 1));
                driverAssigned[i] = driver != null && driver.ID_Driver != -1;
            }
            // The flag is raised before the try, and the finally clears it even when detaching or
            // opening the dialog throws.
            _isWarmUpOpen = true;
            try
            {
                ReleaseListener();
                var win = new Win_WarmUp(numLanes, laneColors, driverNames, driverAssigned)
                {
                    Owner = Window.GetWindow(this)
                };
                win.ShowDialog();
                // After a warm-up triggered from the hardware, the 80 ms pause lets trailing
                // frames arrive before ComClear discards them, so they are not read as race data
                // once the listener is back.
                if (win.WasHardwareTriggered)
                {
                    Thread.Sleep(80);
                    DAT_Global.SRSsys.ComClear();
                }
            }
            finally
            {
                // Reattaching inside finally means a failing dialog cannot leave the panel
                // detached from the timing system.
                AttachListener();
                _isWarmUpOpen = false;
            }
        }

        /// <summary>
        /// Points every lane control at the driver the heat table gives that lane and fills it in,
        /// or blanks it when the lane is empty (ID_Driver -1). It expects a heat entry for every
        /// lane index: Find returns null otherwise and reading Driver would throw.
        /// </summary>
        public void Prepare_Grid_Lane()
        {
            for (var i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
            {
                drv_UC[i].DrvPointer = ThisRace.ThisRaceHeat.Find(x => x.Lane == i).Driver;
                if ((drv_UC[i].DrvPointer != null) && (drv_UC[i].DrvPointer.ID_Driver != -1))
                { drv_UC[i].Update_Lane(drv_UC[i].DrvPointer, i); }
                else
                { drv_UC[i].Unused_Ctrl(); }
            }
            // Counters are shown as current/total, e.g. manche 2 of 4 reads "2/4"; the top bar
            // puts the heat caption in front of the manche counter.
            LBL_Manche.Content = DAT_Global.currManche.ToString() + "/" + DAT_Global.totManches.ToString();
            LBL_Session.Content = DAT_Global.CurrentSession.ToString() + "/" + DAT_Global.totSession.ToString();
            TopBar_Session.Text = DAT_Global.dict["STRING_heat"] + " " + LBL_Manche.Content;
        }

        /// <summary>
        /// Attaches the listeners, fills the lanes and sets the Next button. A panel shown after a
        /// manche has ended (EndManche) goes straight to Continue; otherwise the interface chooses
        /// between Start and the DSx00 waiting state, and an unknown interface is treated like the
        /// master.
        /// </summary>
        public void PrepareNewSession()
        {
            AttachListener();
            Prepare_Grid_Lane();

            if (DAT_Global.stato == DAT_Global.RaceStatus.EndManche)
            {
                Buttons_Next();
                return;
            }

            switch (DAT_Global.CurrentSetting.SelectedHwInterface)
            {
                case var value when value == "NORRELIX RF Master":
                    Buttons_Connected();
                    break;

                case var value when value == "DSx00-USB Dragster":
                    Buttons_WaitDS();
                    break;
                default:
                    Buttons_Connected();
                    break;
            }
        }

        /// <summary>
        /// Sends the start sequence to the timing hardware: an optional resume time, then up to
        /// three per-lane mask commands enabled by track settings, then the start command. It then
        /// switches the button to Pause. Each mask string holds one character per lane in lane
        /// order and ends with "&lt;". Any exception stops the sequence at that point and is only
        /// written to the console.
        /// </summary>
        private void StartRace()
        {
            try
            {
                // Nonzero elapsed time means a resumed race. The remaining seconds are written
                // between "<" marks to every open port, e.g. Duration 180 with 45 s elapsed sends
                // "<135<"; a fractional elapsed time gives a decimal value.
                if (DAT_Global.raceduration.TimeOfDay.TotalSeconds != 0)
                {
                    foreach (var comPort in DAT_Global.SRSsys.GlobalCOM)
                    {
                        if (comPort.IsOpen)
                            comPort.Write("<" + (DAT_Global.CurrentSetting.Duration - DAT_Global.raceduration.TimeOfDay.TotalSeconds) + "<");
                    }
                    DAT_Global.stato = DAT_Global.RaceStatus.Manche;
                    Thread.Sleep(5);
                }

                // False-start mask: "o" for a lane whose assigned driver has CurrentManches 1, and
                // only while no time has elapsed; ">" otherwise. For example, four lanes with
                // lanes 0 and 2 qualifying send "vo>o><".
                if (DAT_Global.CurrentSetting.RaceTrack.FalseStart == true)
                {
                    string tmp = "v";

                    for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
                    {
                        // Reading Driver here expects a heat entry and a non-null driver for every
                        // lane.
                        if (ThisRace.ThisRaceHeat.Find(x => x.Lane == i).Driver.ID_Driver != -1)
                        {
                            if (ThisRace.ThisRaceHeat.Find(x => x.Lane == i).Driver.CurrentManches == 1)
                            {
                                if (DAT_Global.raceduration.TimeOfDay.TotalSeconds == 0)
                                {
                                    tmp += "o";
                                    continue;
                                }
                            }
                        }
                        tmp += ">";
                    }
                    DAT_Global.SRSsys.ComWrite(tmp + "<");
                    DAT_Global.Log.LogWrite("False Start Command ComPort Send: " + tmp);
                }

                // Built the same way with prefix "y", but selecting drivers whose CurrentManches
                // is 0.
                if (DAT_Global.CurrentSetting.RaceTrack.StartBefore == true)
                {
                    string tmp = "y";

                    for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
                    {
                        if (ThisRace.ThisRaceHeat.Find(x => x.Lane == i).Driver.ID_Driver != -1)
                        {
                            if (ThisRace.ThisRaceHeat.Find(x => x.Lane == i).Driver.CurrentManches == 0)
                            {
                                if (DAT_Global.raceduration.TimeOfDay.TotalSeconds == 0)
                                {
                                    tmp += "o";
                                    continue;
                                }
                            }
                        }
                        tmp += ">";
                    }
                    DAT_Global.SRSsys.ComWrite(tmp + "<");
                    DAT_Global.Log.LogWrite(tmp);
                }

                // Finish-lane mask marks drivers whose CurrentManches equals LaneNumber - 1, e.g.
                // 3 on a 4-lane track; unlike the two masks above, it ignores elapsed time.
                if (DAT_Global.CurrentSetting.RaceTrack.FinishLane == true)
                {
                    string tmp = "Z";

                    for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
                    {
                        if (ThisRace.ThisRaceHeat.Find(x => x.Lane == i).Driver.ID_Driver != -1)
                        {
                            if (ThisRace.ThisRaceHeat.Find(x => x.Lane == i).Driver.CurrentManches == DAT_Global.CurrentSetting.RaceTrack.LaneNumber - 1)
                                tmp += "o";
                            else
                                tmp += ">";
                        }
                        else
                            tmp += ">";
                    }
                    DAT_Global.SRSsys.ComWrite(tmp + "<");
                    DAT_Global.Log.LogWrite(tmp);
                }
                Thread.Sleep(5);
                DAT_Global.SRSsys.ComWrite("X");                                                 // Send start command
                Console.WriteLine(DateTime.Now.ToString() + " - Inviato START");
                DAT_Global.Log.LogWrite("Start Command ComPort Send:" + "g");                   // Saving to Log file                                                                            
                // Button and state move to Pause and Manche right after the start command, without
                // waiting for the hardware's GO frame.
                Buttons_Race();
                DAT_Global.stato = DAT_Global.RaceStatus.Manche;
            }
            catch { Console.WriteLine("errore nello start"); }
        }

        /// <summary>
        /// Closes the finished manche and moves on. The restored-lap offset is cleared for each
        /// assigned driver because LAPS adds it to every hardware lap count; once cleared, later
        /// manches count laps from the hardware value alone.
        /// </summary>
        private void ContinueRace()
        {
            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
            {
                if (ThisRace.ThisRaceHeat.Find(x => x.Lane == i).Driver.ID_Driver != -1)
                {
                    ThisRace.ThisRaceHeat.Find(x => x.Lane == i).Driver.LapsForRestoredrace = 0;
                }
            }
            ThisRace.UpdateProgrTime();

            // Save heat status at the end of each manche
            if (DAT_Global.stato != DAT_Global.RaceStatus.EndHeat)
                DAT_Global.Log.Save_Race_Status(ThisFolderName, DAT_Global.LogName + "_Heat" + DAT_Global.CurrentSession.ToString() + "-Manche" + DAT_Global.currManche.ToString(), ThisRace.ThisRaceDrivers, false);

            // Zero elapsed time and cleared pause flags mark the next manche as not started, which
            // StartRace, IsPreStartIdle and the warm-up check rely on.
            DAT_Global.raceduration = new DateTime(0);
            DAT_Global.SRSsys.ResetPauseBestExclusion();
            PrepareNextManche();

        }

        /// <summary>
        /// Rotates drivers across lanes through RotateHeat, which also advances currManche by
        /// reference, and acts on its result: 0 prepares the next manche, 1 the next heat with
        /// sector entry for drivers who just finished, 2 and 3 open the final sector entry, and any
        /// other value does nothing.
        /// </summary>
        public void PrepareNextManche()
        {
            var nextStatus = DAT_Global.General.RotateHeat(ThisRace.ThisRaceHeat, ref DAT_Global.currManche, DAT_Global.CurrentSetting.RaceTrack.LaneNumber, DAT_Global.CurrentSession, DAT_Global.totSession);
            switch (nextStatus)
            {
                case 0: // Next Manche
                    DAT_Global.stato = DAT_Global.RaceStatus.Connected;
                    switch (DAT_Global.CurrentSetting.SelectedHwInterface)
                    {
                        case var value when value == "NORRELIX RF Master":
                            Buttons_Connected();
                            break;

                        case var value when value == "DSx00-USB Dragster":
                            Buttons_WaitDS();
                            break;

                        default:
                            Buttons_Connected();
                            break;
                    }
                    Prepare_Grid_Lane();
                    // The clock shows zero to match the reset raceduration.
                    Stat.Update_Time(TimeSpan.FromSeconds(0), DAT_Global.CurrentSetting.Duration, DAT_Global.CurrentSetting.AlertLastSec);
                    break;
                case 1: // Next Heat
                    DAT_Global.stato = DAT_Global.RaceStatus.Connected;
                    // Only drivers marked EndHeat by the rotation get a sector dialog.
                    foreach (Heat drv in ThisRace.ThisRaceHeat)
                    {
                        if (drv.Driver.driverRaceStatus == DAT_Global.RaceStatus.EndHeat)
                        {
                            var sectionFill = new frmSector();
                            // The dialog shows the lane of the previous heat entry, wrapping at
                            // the start, e.g. entry index 0 of 4 shows the lane of entry 3.
                            var tmpLane = (ThisRace.ThisRaceHeat.IndexOf(drv) - 1 + ThisRace.ThisRaceHeat.Count) % ThisRace.ThisRaceHeat.Count;
                            sectionFill.MaxSector = DAT_Global.CurrentSetting.RaceTrack.Sectors;
                            sectionFill.SetName(drv.Driver.Name + " " + drv.Driver.Family, drv.Driver.Total_Sectors, ThisRace.ThisRaceHeat[tmpLane].Lane);
                            var parentWindow = Window.GetWindow(this);
                            if (parentWindow != null)
                            {
                                sectionFill.Left = parentWindow.Left + 300;
                                sectionFill.Top = parentWindow.Top + 300;
                            }
                            // The dialog is queued at ApplicationIdle, so it opens after this
                            // method and the button and lane updates below have finished; the
                            // sector count is stored only if it returns true.
                            this.Dispatcher.BeginInvoke((Action)(() =>
                            {
                                if (sectionFill.ShowDialog() == true)
                                {
                                    drv.Driver.Total_Sectors = Convert.ToInt16(sectionFill.Sectors);
                                }
                            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                            // Status moves to EndRace at once, before the queued dialog opens, so
                            // a later rotation does not ask for this driver again.
                            drv.Driver.driverRaceStatus = DAT_Global.RaceStatus.EndRace;
                        }
                    }

                    switch (DAT_Global.CurrentSetting.SelectedHwInterface)
                    {
                        case var value when value == "NORRELIX RF Master":
                            Buttons_Connected();
                            break;

                        case var value when value == "DSx00-USB Dragster":
                            Buttons_WaitDS();
                            break;

                        default:
                            Buttons_Connected();
                            break;
                    }
                    Prepare_Grid_Lane();
                    Stat.Update_Time(TimeSpan.FromSeconds(0), DAT_Global.CurrentSetting.Duration, DAT_Global.CurrentSetting.AlertLastSec);
                    break;

                // Results 2 and 3 end the race flow through EnterSectors, which can hand over to
                // the start panel.
                case 2:
                case 3:
                    EnterSectors();
                    break;
                default: break;
            };
        }

        //attenzione :  con stopback il conto inizia dalla riapertura della comunicazione
        private void DSx00Tick(object sender, SysEventArgs e)
        {
            // Clock ticks from the DSx00 interface are interpreted with no best lap and an empty
            // tag, then shown like any other frame; they are dropped while warm-up is open.
            if (_isWarmUpOpen) return;
            DAT_Global.SRSsys.Interpreter(e.RxData, new DateTime(0), "", Datatransporter.RxStates.TIMERACE, ThisRace);
            UIupdate(e.RxData);

        }

        /// <summary>
        /// Removing before adding keeps exactly one subscription per event, so repeated calls from
        /// the constructor, PrepareNewSession or dialog returns never process a frame twice.
        /// Removing a handler that is not subscribed does nothing.
        /// </summary>
        public void AttachListener()
        {
            DAT_Global.SRSsys.DataReady -= LocalDatareceived;
            DAT_Global.SRSsys.DSx00_tick -= this.DSx00Tick;

            DAT_Global.SRSsys.DataReady += LocalDatareceived;
            DAT_Global.SRSsys.DSx00_tick += this.DSx00Tick;

        }

        /// <summary>
        /// Detaches both handlers; the warm-up and sector dialogs rely on this so frames arriving
        /// meanwhile are not processed by this panel.
        /// </summary>
        public void ReleaseListener()
        {
            DAT_Global.SRSsys.DataReady -= LocalDatareceived;
            DAT_Global.SRSsys.DSx00_tick -= this.DSx00Tick;

        }

        /// <summary>
        /// True while between sessions / manches with status Initial, Connected, or Reloaded and
        /// elapsed race time is zero (i.e. before the next GO).
        /// While the warm-up dialog is open, stray race RX is ignored entirely so lamps
        /// and column headers for the next heat are not fed from a push-up or leftovers.
        /// </summary>
        private bool IsPreStartIdle()
        {
            if (DAT_Global.stato == DAT_Global.RaceStatus.Initial
                || DAT_Global.stato == DAT_Global.RaceStatus.Connected
                || DAT_Global.stato == DAT_Global.RaceStatus.Reloaded)
            {
                // Within those states any elapsed time means a manche is already under way, e.g. a
                // reloaded race stopped at 1:30 is not idle.
                return DAT_Global.raceduration.TimeOfDay.TotalSeconds == 0;
            }

            return false;
        }

        /// <summary>
        /// The frame's lane is 1-based while heat lanes are 0-based, hence RxLane - 1. The driver's
        /// best lap for that lane and the driver's tag go to the interpreter before the frame
        /// updates the screen.
        /// </summary>
        private void LocalDatareceived(object sender, SysEventArgs e)
        {
            if (_isWarmUpOpen)
                return;
            // Any exception, such as a lane with no heat entry, drops the whole frame, including
            // its screen update.
            try
            {
                DAT_Global.SRSsys.Interpreter(e.RxData, ThisRace.ThisRaceHeat.Find(x => x.Lane == (e.RxData.RxLane - 1)).Driver.Best_Laps[e.RxData.RxLane - 1], ThisRace.ThisRaceHeat.Find(x => x.Lane == (e.RxData.RxLane - 1)).Driver.Tag, Datatransporter.RxStates.TIMERACE, ThisRace);
                UIupdate(e.RxData);
            }
            catch { }
            Console.WriteLine("Pan Ricevuto Comando");
        }

        /// <summary>
        /// Applies one interpreted frame to the screen and the race state according to its RxState.
        /// Several branches reach UI controls through Dispatcher.Invoke, which runs the action at
        /// once when already on the UI thread.
        /// </summary>
        public void UIupdate(Datatransporter tmpRx)
        {
            if (_isWarmUpOpen)
                return;
            switch (tmpRx.RxState)
            {
                // READY and the pre-start branch of ABORT both pass lamp code 7 to the status
                // control and the overlay.
                case Datatransporter.RxStates.READY:
                    Stat.Update_Lamps(7, tmpRx.RxMessage);
                    SemaphoreOverlay.Update_Lamps(7, tmpRx.RxMessage);
                    break;

                case Datatransporter.RxStates.GO:
                    // GO confirms the start: the state becomes Manche and warm-up is locked for
                    // the rest of the manche.
                    DAT_Global.stato = DAT_Global.RaceStatus.Manche;
                    Stat.Update_Lamps(0, tmpRx.RxMessage);           // dot corner = 0/0 GREEN
                    SemaphoreOverlay.Update_Lamps(0, tmpRx.RxMessage);  // dot corner = 0/0 GREEN
                    Dispatcher.Invoke(new Action(() => BTN_WarmUp.IsEnabled = false), System.Windows.Threading.DispatcherPriority.Normal);

                    break;

                case Datatransporter.RxStates.INITCOUNTDOWN:
                    Dispatcher.Invoke(new Action(() =>
                    {
                        // A countdown while the button still reads Continue means the previous
                        // manche was never advanced. With DS_forceNext the panel advances by
                        // itself; otherwise it warns and skips the rest of this frame, including
                        // the duration update.
                        if (BTN_label.Content.ToString() == "Continue")
                        {
                            if (DAT_Global.CurrentSetting.DS_forceNext == true)
                            {
                                ContinueRace();
                            }
                            else
                            {
                                MessageBox.Show("DS warn: Start Press detected, press START button to activate Race", "NORRELIX RF Master", MessageBoxButton.OK, MessageBoxImage.Warning);
                                return;
                            }
                        }
                        // The countdown message text is converted to the lamp code for both
                        // displays.
                        Stat.Update_Lamps(Convert.ToInt16(tmpRx.RxMessage), tmpRx.RxMessage);
                        SemaphoreOverlay.Update_Lamps(Convert.ToInt16(tmpRx.RxMessage), tmpRx.RxMessage);
                        // The hardware's time replaces the configured race duration, e.g. an
                        // RxTime of 00:03:00 sets Duration to 180.
                        DAT_Global.CurrentSetting.Duration = (int)tmpRx.RxTime.TimeOfDay.TotalSeconds;
                        Stat.Update_Time(TimeSpan.FromSeconds(0), DAT_Global.CurrentSetting.Duration, DAT_Global.CurrentSetting.AlertLastSec);

                        this.Dispatcher.Invoke(() =>
                        {
                            // Before the start the top bar shows the full duration as remaining
                            // and 00:00 as elapsed; InvertElapsedRemaining picks which one is the
                            // large text, e.g. 180 s shows "3:00".
                            if (DAT_Global.CurrentSetting.InvertElapsedRemaining)
                            {
                                TopBar_Time.Text = TimeSpan.FromSeconds(DAT_Global.CurrentSetting.Duration).ToString(@"m\:ss");
                                TopBar_TimeInv.Text = "00:00";
                            }
                            else
                            {
                                TopBar_Time.Text = "00:00";
                                TopBar_TimeInv.Text = "[" + TimeSpan.FromSeconds(DAT_Global.CurrentSetting.Duration).ToString(@"m\:ss") + "]";
                            }
                        });
                        DAT_Global.stato = DAT_Global.RaceStatus.Manche;
                        BTN_WarmUp.IsEnabled = false;
                    }), System.Windows.Threading.DispatcherPriority.Normal);
                    break;

                case Datatransporter.RxStates.COUNTDOWN:
                    Stat.Update_Lamps(Convert.ToInt16(tmpRx.RxMessage), tmpRx.RxMessage);
                    SemaphoreOverlay.Update_Lamps(Convert.ToInt16(tmpRx.RxMessage), tmpRx.RxMessage);
                    break;

                case Datatransporter.RxStates.FLAG:
                    // The flag sound plays synchronously on a background thread, so it neither
                    // blocks the UI nor keeps the process alive; a missing or unreadable file is
                    // ignored.
                    Thread t = new Thread(() =>
                    {
                        Thread.CurrentThread.IsBackground = true;
                        try
                        {
                            using (System.Media.SoundPlayer player = new System.Media.SoundPlayer(DAT_Global.StdFolder + "\\MEDIA\\flag.wav"))
                            {

                                player.PlaySync();
                            } // the player is automatically disposed here
                        }
                        catch { }

                    });
                    t.Start();

                    break;

                case Datatransporter.RxStates.END:
                    Stat.Update_Lamps(8, tmpRx.RxMessage);           // RED (end of race)
                    SemaphoreOverlay.Update_Lamps(8, tmpRx.RxMessage);  // dot corner = 8/9 RED
                    // Elapsed time is pinned to the full duration. DateTime.Parse turns the
                    // TimeSpan text, e.g. "00:03:00", into today's date at that time, and
                    // elsewhere only its TimeOfDay is read.
                    TimeSpan tmpTime = TimeSpan.FromSeconds(DAT_Global.CurrentSetting.Duration);
                    DAT_Global.raceduration = DateTime.Parse(tmpTime.ToString());
                    Stat.Update_Time(tmpTime, DAT_Global.CurrentSetting.Duration, DAT_Global.CurrentSetting.AlertLastSec);

                    // The top bar shows 00:00 remaining and the full time elapsed, swapped by
                    // InvertElapsedRemaining; the rank panel is forced open and Next becomes
                    // Continue.
                    this.Dispatcher.Invoke(() =>
                    {
                        if (DAT_Global.CurrentSetting.InvertElapsedRemaining)
                        {
                            TopBar_Time.Text = "00:00";
                            TopBar_TimeInv.Text = "[" + tmpTime.ToString(@"m\:ss") + "]";
                        }
                        else
                        {
                            TopBar_Time.Text = tmpTime.ToString(@"m\:ss");
                            TopBar_TimeInv.Text = "00:00";
                        }
                        ForceRankingPanelOpen();
                        Buttons_Next();
                    }, System.Windows.Threading.DispatcherPriority.Normal);

                    DAT_Global.stato = DAT_Global.RaceStatus.EndManche;
                    // Status is saved at the manche end under the same -Raceend name that TIME
                    // frames overwrite during the manche.
                    DAT_Global.Log.Save_Race_Status(ThisFolderName, DAT_Global.LogName + "-Raceend", ThisRace.ThisRaceDrivers, false);


                    // Reference time for the dynamic ranking: the manche number is capped at
                    // LaneNumber, multiplied by Duration, and one second is added, e.g. manche 6
                    // on 4 lanes with 180 s gives 721 s.
                    int tmpM = DAT_Global.currManche > DAT_Global.CurrentSetting.RaceTrack.LaneNumber ? DAT_Global.CurrentSetting.RaceTrack.LaneNumber : DAT_Global.currManche;
                    var tmp = ThisRace.Update_Dynamic_Position(DateTime.Parse(TimeSpan.FromSeconds(DAT_Global.CurrentSetting.Duration * tmpM + 1).ToString()));
                    RefreshRank(false, tmp);

                    // Auto next manche (if it is on)
                    if (DAT_Global.CurrentSetting.AutonextSec != 0 )  AutoNext.Start();
                    break;

                case Datatransporter.RxStates.TIME:
                    // If recordering status for a delta..
                    if (ThisRace.CheckLapEdit())
                    {
                        // While CheckLapEdit reports an edit, every TIME frame recomputes the
                        // overall ranking, each lane's manche position and display, and the heat
                        // ranking, so an edit shows without waiting for a new lap.
                        int DistM = DAT_Global.currManche > DAT_Global.CurrentSetting.RaceTrack.LaneNumber ? DAT_Global.CurrentSetting.RaceTrack.LaneNumber : DAT_Global.currManche;
                        var TmpRank = ThisRace.Update_Dynamic_Position(DateTime.Parse(TimeSpan.FromSeconds(DAT_Global.CurrentSetting.Duration * DistM + 1).ToString()));
                        RefreshRank(false, TmpRank);

                        for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
                        {
                            if (drv_UC[i].DrvPointer != null)
                            {
                                int LaneDrvID = ThisRace.ThisRaceHeat.Find(x => x.Lane == i).Driver.ID_Driver;
                                if (LaneDrvID != -1)
                                {
                                    // UpdateManchePosition gives a 0-based place, stored here
                                    // 1-based.
                                    ThisRace.ThisRaceHeat.Find(x => x.Driver.ID_Driver == LaneDrvID).Driver.ManchePos = ThisRace.UpdateManchePosition(LaneDrvID) + 1;
                                    drv_UC[i].UpdateMancheRank(drv_UC[i].DrvPointer.ManchePos);
                                    // The lane display is refreshed without the best-lap or
                                    // slow-lap highlight.
                                    drv_UC[i].Update(i, false, false, drv_UC[i].DrvPointer);
                                }
                            }
                        }

                        var tmpHeat = ThisRace.DynamicHeatRank();
                        RefreshHeatRank(false, tmpHeat);
                    }


                    // If recordering status is normal state..
                    if (DAT_Global.stato == DAT_Global.RaceStatus.Manche)
                    {
                        // The hardware time becomes the race clock only during a manche. Saving
                        // status on every TIME frame keeps the recovery file current.
                        DAT_Global.raceduration = tmpRx.RxTime;
                        Stat.Update_Time(tmpRx.RxTime.TimeOfDay, DAT_Global.CurrentSetting.Duration, DAT_Global.CurrentSetting.AlertLastSec);

                        this.Dispatcher.Invoke(() =>
                        {
                            // Remaining time is Duration minus elapsed, e.g. 180 s with 45 s
                            // elapsed gives 2:15.
                            TimeSpan tmpt = TimeSpan.FromSeconds(DAT_Global.CurrentSetting.Duration) - tmpRx.RxTime.TimeOfDay;
                            
                            if (DAT_Global.CurrentSetting.InvertElapsedRemaining)
                            {
                                TopBar_Time.Text = tmpt.ToString(@"m\:ss");
                                TopBar_TimeInv.Text = "[" + tmpRx.RxTime.ToString(@"m\:ss") + "]";
                            }
                            else
                            {
                                TopBar_Time.Text = tmpRx.RxTime.ToString(@"m\:ss");
                                TopBar_TimeInv.Text = "[" + tmpt.ToString(@"m\:ss") + "]";
                            }
                        });
                        DAT_Global.Log.Save_Race_Status(ThisFolderName, DAT_Global.LogName + "-Raceend", ThisRace.ThisRaceDrivers, false);



                    }

                    // A TIME frame after the manche has ended refreshes the final ranking and
                    // starts the auto-next timer when it is configured.
                    if (DAT_Global.stato == DAT_Global.RaceStatus.EndManche)
                    {
                        int DistM = DAT_Global.currManche > DAT_Global.CurrentSetting.RaceTrack.LaneNumber ? DAT_Global.CurrentSetting.RaceTrack.LaneNumber : DAT_Global.currManche;
                        var TmpRank = ThisRace.Update_Dynamic_Position(DateTime.Parse(TimeSpan.FromSeconds(DAT_Global.CurrentSetting.Duration * DistM + 1).ToString()));
                        RefreshRank(false, TmpRank);
                        // Auto next manche (if it is on)
                        if (DAT_Global.CurrentSetting.AutonextSec != 0) AutoNext.Start();
                    }

                    break;


                case Datatransporter.RxStates.LAPS:
                    // A lap frame for an empty lane (ID_Driver -1) changes nothing.
                    int TmpID = ThisRace.ThisRaceHeat.Find(x => x.Lane == tmpRx.RxLane - 1).Driver.ID_Driver;
                    if (TmpID != -1)
                    {
                        // The restored-lap offset is added to the hardware count, e.g. 12 restored
                        // laps and a hardware count of 3 give lap 15.
                        tmpRx.RxLaps = tmpRx.RxLaps + ThisRace.ThisRaceHeat.Find(x => x.Driver.ID_Driver == TmpID).Driver.LapsForRestoredrace;
                        // While exclusion is enabled, exclude the first lap in this manche
                        // and any lap that follows a Pause.
                        int laneIdx = tmpRx.RxLane - 1;
                        // The pause flag is read only when the array exists and covers this lane.
                        bool pauseResetLap = DAT_Global.SRSsys.PendingPauseBestExclusion != null
                            && laneIdx >= 0 && laneIdx < DAT_Global.SRSsys.PendingPauseBestExclusion.Length
                            && DAT_Global.SRSsys.PendingPauseBestExclusion[laneIdx];
                        // With ExcludeFirstLapBest set, lap 1 and the first lap after a pause
                        // cannot count as best. The test uses the count after the offset, so in a
                        // restored race lap 1 means the first lap of the whole count.
                        if (DAT_Global.CurrentSetting.ExcludeFirstLapBest && (tmpRx.RxLaps == 1 || pauseResetLap))
                        {
                            tmpRx.RxBest = false;
                        }
                        // Update_Race stores the lap before positions, projections and gauges are
                        // read below.
                        ThisRace.Update_Race(TmpID, tmpRx.RxLane, tmpRx.RxLaps, tmpRx.RxTime, tmpRx.RxBest);

                        if (DAT_Global.CurrentSetting.UseUDP)
                        {
                            // UDP line: lane, laps, formatted time and the best flag as 1 or 0,
                            // tab-separated and ending with ";".
                            DAT_Global.udp.SendString($"LaneNumber={tmpRx.RxLane}\t{tmpRx.RxLaps}\t{DAT_Global.Log.PrintDatetime(tmpRx.RxTime)}\t{(tmpRx.RxBest ? 1 : 0)};");
                        }


                        ThisRace.ThisRaceHeat.Find(x => x.Driver.ID_Driver == TmpID).Driver.ManchePos = ThisRace.UpdateManchePosition(TmpID) + 1;

                        // Every lane's manche badge is refreshed, because one lap can change
                        // several positions.
                        for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
                        {
                            if (drv_UC[i].DrvPointer != null)
                            {
                                drv_UC[i].UpdateMancheRank(drv_UC[i].DrvPointer.ManchePos);
                            }
                        }

                        // The lane display, slow-lap check and tank update run only when the lane
                        // control has a driver.
                        if (drv_UC[tmpRx.RxLane - 1].DrvPointer != null)
                        {

                            // A lap longer than 1.8 times the driver's average is flagged, e.g.
                            // with a 5000 ms average anything over 9000 ms.
                            bool tmpBol = false;
                            if (drv_UC[tmpRx.RxLane - 1].DrvPointer.newLapTimes[tmpRx.RxLane - 1].Last().TimeOfDay.TotalMilliseconds > drv_UC[tmpRx.RxLane - 1].DrvPointer.averageTime.TimeOfDay.TotalMilliseconds * 1.8) tmpBol = true;
                            drv_UC[tmpRx.RxLane - 1].Update(tmpRx.RxLane - 1, tmpRx.RxBest, tmpBol, drv_UC[tmpRx.RxLane - 1].DrvPointer);

                            //numBar
                            double tmpp = ThisRace.TankLevelCalc(drv_UC[tmpRx.RxLane - 1].DrvPointer, tmpRx.RxLane - 1, DAT_Global.CurrentSetting.Duration * DAT_Global.CurrentSetting.RaceTrack.LaneNumber);

                            //alert status bar
                            if (tmpp < 35 && DAT_Global.CurrentSetting.SelectedHwInterface == "NORRELIX RF Master")
                            {
                                // Below 35, and only on the master interface, a "d" command is
                                // sent with the lane, the rounded tank projection, "L" and
                                // tmpPercent as three digits. tmpPercent is ceil((100 - value) /
                                // FuelRefillPercent), e.g. 30 with FuelRefillPercent 10 gives
                                // "007".
                                int tmpPercent = Convert.ToInt16(Math.Ceiling((100 - tmpp) / DAT_Global.CurrentSetting.FuelRefillPercent));
                                DAT_Global.SRSsys.ComWrite("d" + tmpRx.RxLane + "\t" + drv_UC[tmpRx.RxLane - 1].DrvPointer.TankProjection.ToString("F0") + "\t" + "L" + "\t" + tmpPercent.ToString("000") + "<");

                            }


                            drv_UC[tmpRx.RxLane - 1].UpdateGauge(drv_UC[tmpRx.RxLane - 1].DrvPointer.TankLevel, drv_UC[tmpRx.RxLane - 1].DrvPointer.PercentLastLap, drv_UC[tmpRx.RxLane - 1].DrvPointer.TankProjection);
                        }



                        // The driver's last progressive time is shifted by one Duration for each
                        // manche the driver's CurrentManches is behind currManche, e.g. currManche
                        // 3, CurrentManches 2 and 180 s add 180 s; the result sets the ranking
                        // time.
                        TimeSpan MancheOffset = TimeSpan.FromSeconds((DAT_Global.currManche - ThisRace.ThisRaceHeat.Find(x => x.Driver.ID_Driver == TmpID).Driver.CurrentManches) * DAT_Global.CurrentSetting.Duration);
                        var TmpRank = ThisRace.Update_Dynamic_Position(ThisRace.ThisRaceHeat.Find(x => x.Driver.ID_Driver == TmpID).Driver.progrTime.Last() + MancheOffset);
                        RefreshRank(false, TmpRank);
                        var tmpHeat = ThisRace.DynamicHeatRank();
                        RefreshHeatRank(false, tmpHeat);

                    }
                    break;

                case Datatransporter.RxStates.REACTION:
                    // Reaction time is shown only for an assigned lane whose control has a driver.
                    if ((ThisRace.ThisRaceHeat.Find(x => x.Lane == tmpRx.RxLane - 1).Driver.ID_Driver != -1) && (drv_UC[tmpRx.RxLane - 1].DrvPointer != null))
                        drv_UC[tmpRx.RxLane - 1].Reaction(drv_UC[tmpRx.RxLane - 1].DrvPointer.reactionTime);
                    break;

                case Datatransporter.RxStates.PAUSE:
                    // Both interfaces open the rank panel on pause; the DSx00 interface also
                    // switches the button to its Pause look.
                    if (DAT_Global.CurrentSetting.SelectedHwInterface == "DSx00-USB Dragster")
                        Dispatcher.Invoke(new Action(() => { ForceRankingPanelOpen(); Buttons_PauseDS(); }), System.Windows.Threading.DispatcherPriority.Normal);
                    else
                        Dispatcher.Invoke(new Action(() => ForceRankingPanelOpen()), System.Windows.Threading.DispatcherPriority.Normal);
                    Stat.Update_Lamps(6, tmpRx.RxMessage);           // orange = 6 (pause)
                    SemaphoreOverlay.Update_Lamps(6, tmpRx.RxMessage);  // dot corner = 6 (pause)
                    break;
                case Datatransporter.RxStates.ENDPAUSE:
                    Stat.Update_Lamps(0, tmpRx.RxMessage);
                    SemaphoreOverlay.Update_Lamps(0, tmpRx.RxMessage);
                    break;
                case Datatransporter.RxStates.ABORT:
                    // An abort before the start or during warm-up only shows lamp 7; nothing is
                    // reset or saved.
                    if (_isWarmUpOpen || IsPreStartIdle())
                    {
                        Stat.Update_Lamps(7, tmpRx.RxMessage);
                        SemaphoreOverlay.Update_Lamps(7, tmpRx.RxMessage);
                        break;
                    }
                    // The abort choice comes from frmSector in the mode set by SetName(" ", 0,
                    // -2). Invoke blocks until the dialog closes, so selection is set before it is
                    // read; a cancelled dialog leaves it at 0, and 0 leaves the race unchanged.
                    int selection = 0;
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        frmSector frmSectors = new frmSector();
                        frmSectors.SetName(" ", 0, -2);
                        var parentWindow = Window.GetWindow(this);
                        frmSectors.Left = parentWindow.Left + 300;
                        frmSectors.Top = parentWindow.Top + 300;
                        if (frmSectors.ShowDialog() == true)
                        {
                            selection = frmSectors.SelectedOption();
                        }
                    }));

                    if (selection == 0)
                        break;

                    // Option 1 discards the current manche. Each assigned driver's lap list is cut
                    // back to its first entry, and the laps, best, average and progressive times
                    // taken from the removed laps are rolled back. The race then returns to
                    // Connected with the clock at zero.
                    if (selection < 2)
                    {
                        for (var i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
                        {
                            var tmpDRV = ThisRace.ThisRaceHeat.Find(x => x.Lane == i).Driver;
                            if (tmpDRV.ID_Driver != -1)
                            {
                                int CurLaps = tmpDRV.newLapTimes[i].Count;
                                if (CurLaps > 1)
                                {
                                    // CurLaps becomes the number of laps removed, e.g. 8 entries
                                    // remove 7 laps from Total_Laps and from the end of progrTime.
                                    CurLaps = CurLaps - 1;
                                    tmpDRV.LapCorrections[i].Clear();
                                    tmpDRV.newLapTimes[i].RemoveRange(1, CurLaps);               //tolgo dati memorizzati
                                    tmpDRV.MancheLaps[i] = 0;                                    //resetto laps della manche del pilota
                                    tmpDRV.Best_Laps[i] = new DateTime(DateTime.MaxValue.Ticks); //resetto bestlaps
                                    tmpDRV.Total_Laps = tmpDRV.Total_Laps - CurLaps;             //resetto laps generale
                                    tmpDRV.ProjManche = 0;
                                    tmpDRV.AvgManche[i] = new DateTime(0);                       //resetto avragemanche
                                    tmpDRV.progrTime.RemoveRange(tmpDRV.progrTime.Count - CurLaps, CurLaps);
                                    if (tmpDRV.Total_Laps != 0)
                                    {
                                        // Average = last remaining progressive time /
                                        // RealTotalLaps, and projection = race length in ms /
                                        // average, e.g. Duration 180 on 4 lanes (720000 ms) with a
                                        // 6000 ms average gives 120 laps.
                                        double calc = (double)tmpDRV.progrTime.Last().TimeOfDay.Ticks / (double)tmpDRV.RealTotalLaps;
                                        tmpDRV.averageTime = new DateTime((long)calc);
                                        tmpDRV.ProjectionLaps = (tmpDRV.averageTime.TimeOfDay.TotalMilliseconds > 0) ? (int)((double)DAT_Global.CurrentSetting.Duration * DAT_Global.CurrentSetting.RaceTrack.LaneNumber * 1000 / tmpDRV.averageTime.TimeOfDay.TotalMilliseconds) : 0;
                                    }
                                    else
                                    {
                                        tmpDRV.averageTime = new DateTime(0);
                                        tmpDRV.ProjectionLaps = 0;
                                    }
                                }
                            }
                        }
                        DAT_Global.raceduration = new DateTime(0);
                        // Reset the visible timer to 0 when the race is aborted.
                        Stat.Update_Time(TimeSpan.FromSeconds(0), DAT_Global.CurrentSetting.Duration, DAT_Global.CurrentSetting.AlertLastSec);
                        Stat.Update_Lamps(7, tmpRx.RxMessage);
                        SemaphoreOverlay.Update_Lamps(7, tmpRx.RxMessage);
                        Dispatcher.Invoke(new Action(() => Prepare_Grid_Lane()), System.Windows.Threading.DispatcherPriority.Normal);
                        Dispatcher.Invoke(new Action(() => RefreshRank(false, ThisRace.ThisRaceDrivers.Cast<object>().ToList())), System.Windows.Threading.DispatcherPriority.Normal);
                        DAT_Global.stato = DAT_Global.RaceStatus.Connected;
                        return;
                    }
                    // Any other option closes the manche as END does (red lamp, EndManche, saved
                    // status and final ranking), then ContinueRace rotates to the next manche
                    // without waiting for Continue.
                    Stat.Update_Lamps(8, tmpRx.RxMessage);
                    SemaphoreOverlay.Update_Lamps(8, tmpRx.RxMessage);
                    DAT_Global.stato = DAT_Global.RaceStatus.EndManche;
                    DAT_Global.Log.Save_Race_Status(ThisFolderName, DAT_Global.LogName + "-Raceend", ThisRace.ThisRaceDrivers, false);

                    int tmpMABT = DAT_Global.currManche > DAT_Global.CurrentSetting.RaceTrack.LaneNumber ? DAT_Global.CurrentSetting.RaceTrack.LaneNumber : DAT_Global.currManche;
                    var tmpABT = ThisRace.Update_Dynamic_Position(DateTime.Parse(TimeSpan.FromSeconds(DAT_Global.CurrentSetting.Duration * tmpMABT + 1).ToString()));
                    RefreshRank(false, tmpABT);
                    Dispatcher.Invoke(new Action(() => ContinueRace()), System.Windows.Threading.DispatcherPriority.Normal);
                    break;

                case Datatransporter.RxStates.REFILL:
                    // A refill recalculates the tank with the configured refill step and the race
                    // length, then redraws the lane gauge.
                    ThisRace.CalculateRefill(drv_UC[tmpRx.RxLane - 1].DrvPointer, DAT_Global.CurrentSetting.FuelRefillPercent, DAT_Global.CurrentSetting.Duration * DAT_Global.CurrentSetting.RaceTrack.LaneNumber);
                    drv_UC[tmpRx.RxLane - 1].UpdateGauge(drv_UC[tmpRx.RxLane - 1].DrvPointer.TankLevel, drv_UC[tmpRx.RxLane - 1].DrvPointer.PercentLastLap, drv_UC[tmpRx.RxLane - 1].DrvPointer.TankProjection);
                    break;
                case Datatransporter.RxStates.PENALTY:
                    // A penalty passes the message text to the lane display.
                    drv_UC[tmpRx.RxLane - 1].PenaltyFlag(tmpRx.RxMessage);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Dispatches on the label text set by the Buttons_ methods. The strings compared here must
        /// match those methods exactly; a label that matches none does nothing.
        /// </summary>
        private void BTN_Next_Click(object sender, RoutedEventArgs e)
        {
            if (((string)BTN_label.Content).ToString() == "Start")
            {
                StartRace();
                return;
            }
            else if (((string)BTN_label.Content).ToString() == "Continue")
            {
                // Stopping the timer keeps a manual Continue from being followed by a second,
                // timed one.
                AutoNext.Stop();
                ContinueRace();
                return;
            }
            else if (((string)BTN_label.Content).ToString() == "Pause")
            {
                // Stop NORRELIX timers
                DAT_Global.SRSsys.SysPause();
                // Pausing opens the rank panel and offers Restart; the Restart branch below makes
                // the same SysPause call and returns the button to Pause.
                ForceRankingPanelOpen();
                Buttons_Restart();
                return;
            }
            else if (((string)BTN_label.Content).ToString() == "Restart")
            {
                // Stop NORRELIX timers
                DAT_Global.SRSsys.SysPause();
                Buttons_Race();
                return;
            }
            else if (((string)BTN_label.Content).ToString() == "Please Config NORRELIX")
            {
                MessageBox.Show("Please set NORRELIX Hardware in Preferences to use the Race", "NORRELIX RF Master", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }

        /// <summary>
        /// Shuts the race down in order: auto-next, timers, listeners and the race system first, so
        /// no frame arrives during teardown; then the child windows and the daemon; then a fresh
        /// log under the Save folder records the interruption before the host window closes.
        /// </summary>
        private void BTN_Close_Click(object sender, RoutedEventArgs e)
        {
            AutoNext.Stop();
            DAT_Global.SRSsys.StopTimers();
            ReleaseListener();
            DAT_Global.SRSsys.SysRestartRace();

            DAT_Global.RankForm_V2?.Close();
            NewAddLap?.Close();

            // Stop Race Daemon
            if (DAT_Global.RaceDaemon != null)
            {
                DAT_Global.RaceDaemon.Stop();
                DAT_Global.RaceDaemon.Dispose();
            }

            DAT_Global.Log.Init(DAT_Global.StdFolder +"Save", true);
            DAT_Global.Log.LogWrite("Race Interrupted by user");

            Window parentWindow = Window.GetWindow(this);
            parentWindow.Close();
            GC.SuppressFinalize(this);
        }



        /// <summary>
        /// Opens a new full-ranking window seeded with the same reference time as the manche-end
        /// ranking. The button stays disabled until Form_Dbg_Close runs, so only one such window is
        /// opened from here; later updates reach it through RefreshRank while it is loaded.
        /// </summary>
        private void BTN_FullRank_Click(object sender, RoutedEventArgs e)
        {
            DAT_Global.RankForm_V2 = new FRM_Panel_Rank_V2();
            DAT_Global.RankForm_V2.Init("RANK");
            DAT_Global.RankForm_V2.Closed += this.Form_Dbg_Close;
            int DistM = DAT_Global.currManche > DAT_Global.CurrentSetting.RaceTrack.LaneNumber ? DAT_Global.CurrentSetting.RaceTrack.LaneNumber : DAT_Global.currManche;
            var TmpRank = ThisRace.Update_Dynamic_Position(DateTime.Parse(TimeSpan.FromSeconds(DAT_Global.CurrentSetting.Duration * DistM + 1).ToString()));
            DAT_Global.RankForm_V2.RefreshRank(true, TmpRank, null);
            DAT_Global.RankForm_V2.Show();
            BTN_Ran.IsEnabled = false;

        }

        /// <summary>
        /// Opens the lap editor without blocking and locks Laps, Next and Warm Up until
        /// Frm_PanAddLaps_Close restores them.
        /// </summary>
        private void BTN_Lap_Click(object sender, RoutedEventArgs e)
        {
            NewAddLap = new Win_V2_DriverEdit(ThisRace.ThisRaceDrivers, DAT_Global.CurrentSession);
            NewAddLap.Closed += Frm_PanAddLaps_Close;
            NewAddLap.Show();
            BTN_Lap.IsEnabled = false;
            BTN_Next.IsEnabled = false;
            BTN_WarmUp.IsEnabled = false;
        }





        /// <summary>
        /// Sends the switch's current toggle state to the timing system.
        /// </summary>
        private void SW_Power_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DAT_Global.SRSsys.TogglePower(SW_Power.Toggled1);
        }

        /// <summary>
        /// True if lights are meaningful and no heat is in the field yet (manche 1, or reloaded racecontinuation in manche 1 with zero elapsed time).
        /// Uses the race engine heat, not stale column data.
        /// </summary>
        private bool IsWarmUpAllowedForCurrentManche()
        {
            // A reloaded race with elapsed time has already started its manche, so warm-up is
            // refused before any other check.
            if (DAT_Global.stato == DAT_Global.RaceStatus.Reloaded)
            {
                if (DAT_Global.raceduration.TimeOfDay.TotalSeconds != 0)
                    return false;
            }

            if (DAT_Global.currManche == 1)
                return true;

            // After manche 1, warm-up is allowed only when an assigned driver in a valid lane
            // still has CurrentManches 1.
            int numLanes = DAT_Global.CurrentSetting.RaceTrack.LaneNumber;
            return ThisRace?.ThisRaceHeat != null &&
                   ThisRace.ThisRaceHeat.Any(h =>
                       h.Lane >= 0 && h.Lane < numLanes &&
                       h.Driver != null && h.Driver.ID_Driver != -1 &&
                       h.Driver.CurrentManches == 1);
        }

        /// <summary>
        /// Gestisce il buttone al centro dello schermo reativo solo allo START
        /// </summary>
        public void Buttons_Connected()
        {
            // Start state; the text "Start" is what BTN_Next_Click and Frm_PanAddLaps_Close test
            // for.
            BTN_Next.IsEnabled = true;
            BTN_icon.Kind = MaterialDesignThemes.Wpf.PackIconKind.Play;
            BTN_label.Content = "Start";
            BTN_Lap.IsEnabled = true;
            BTN_WarmUp.IsEnabled = IsWarmUpAllowedForCurrentManche();
        }

        /// <summary>
        /// Gestisce il buttone al centro dello schermo reativo solo al PAUSE
        /// </summary>
        private void Buttons_Race()
        {
            // Running state: lap editing and warm-up are locked while the manche runs.
            BTN_Next.IsEnabled = true;
            BTN_icon.Kind = MaterialDesignThemes.Wpf.PackIconKind.Pause;
            BTN_label.Content = "Pause";
            BTN_Lap.IsEnabled = false;
            BTN_WarmUp.IsEnabled = false;

        }
        /// <summary>
        /// Gestisce il buttone al centro dello schermo reativo solo al RESTART
        /// </summary>
        private void Buttons_Restart()
        {
            // Paused state: lap editing is allowed again, warm-up stays locked.
            BTN_Next.IsEnabled = true;
            BTN_icon.Kind = MaterialDesignThemes.Wpf.PackIconKind.Pause;
            BTN_label.Content = "Restart";
            BTN_Lap.IsEnabled = true;
            BTN_WarmUp.IsEnabled = false;
        }
        /// <summary>
        /// Gestisce il buttone al centro dello schermo reativo solo al NEXT
        /// </summary>
        private void Buttons_Next()
        {
            // Continue state after a manche end; the label is reset to white because the waiting
            // state greys it.
            BTN_Next.IsEnabled = true;
            BTN_icon.Kind = MaterialDesignThemes.Wpf.PackIconKind.SkipNext;
            BTN_label.Foreground = new SolidColorBrush(Colors.White);
            BTN_label.Content = "Continue";
            BTN_Lap.IsEnabled = true;
            BTN_WarmUp.IsEnabled = false;
        }
        /// <summary>
        /// Gestisce il buttone al centro dello schermo reativo solo al DS WAIT
        /// </summary>
        public void Buttons_WaitDS()
        {
            // Waiting state: Next and the power switch are disabled. The label text is the marker
            // that BTN_Next_Click and Frm_PanAddLaps_Close test, so it must stay identical there.
            BTN_Next.IsEnabled = false;
            BTN_icon.Kind = MaterialDesignThemes.Wpf.PackIconKind.Play;
            BTN_label.Foreground = new SolidColorBrush(Colors.Gray);
            BTN_label.Content = "Please Config NORRELIX";
            SW_Power.IsEnabled = false;
            BTN_WarmUp.IsEnabled = IsWarmUpAllowedForCurrentManche();

        }

        /// <summary>
        /// Gestisce il buttone al centro dello schermo reativo solo al DSx00 PAUSE
        /// </summary>
        public void Buttons_PauseDS()
        {
            // Changes only the icon and label; enabled states stay as they were.
            BTN_icon.Kind = MaterialDesignThemes.Wpf.PackIconKind.Pause;
            BTN_label.Content = "Pause";
        }

        /// <summary>
        /// Stops auto-next, restarts the manche in the timing system and returns the buttons to the
        /// pre-start state; with an unknown interface the buttons stay as they are.
        /// </summary>
        private void BTN_Restart_Click(object sender, RoutedEventArgs e)
        {
            AutoNext.Stop();
            DAT_Global.SRSsys.SysRestartRace();
            switch (DAT_Global.CurrentSetting.SelectedHwInterface)
            {
                case var value when value == "NORRELIX RF Master":
                    Buttons_Connected();
                    break;

                case var value when value == "DSx00-USB Dragster":
                    Buttons_WaitDS();
                    break;
                default:
                    return;
            }

        }

        /// <summary>
        /// Either logo swaps between the rank column and the compact top bar. A width of 0 pixels
        /// hides the column; Auto gives it back the Viewbox's size.
        /// </summary>
        private void ToggleRankingPanel(object sender, MouseButtonEventArgs e)
        {
            if (isRankingPanelCollapsed)
            {
                RankColumn.Width = new GridLength(1, GridUnitType.Auto);
                RankViewbox.Visibility = Visibility.Visible;
                TopBarOverlay.Visibility = System.Windows.Visibility.Collapsed;  // Hide horizontal bar when panel shows
                isRankingPanelCollapsed = false;
            }
            else
            {
                RankColumn.Width = new GridLength(0, GridUnitType.Pixel);
                RankViewbox.Visibility = Visibility.Collapsed;
                TopBarOverlay.Visibility = System.Windows.Visibility.Visible;  // Show horizontal bar when panel hidden
                isRankingPanelCollapsed = true;
            }
        }

        /// <summary>Shows the ranking column (used after RED abort so co-drivers see the board).</summary>
        private void ForceRankingPanelOpen()
        {
            // Does nothing when the panel is already visible, so it can be called on every pause
            // and manche end.
            if (!isRankingPanelCollapsed)
                return;
            RankColumn.Width = new GridLength(1, GridUnitType.Auto);
            RankViewbox.Visibility = Visibility.Visible;
            TopBarOverlay.Visibility = System.Windows.Visibility.Collapsed;
            isRankingPanelCollapsed = false;
        }

        /// <summary>
        /// Unsubscribes and clears the global reference, so RefreshRank stops pushing to the closed
        /// window, then re-enables Full Rank.
        /// </summary>
        private void Form_Dbg_Close(object sender, EventArgs e)
        {
            DAT_Global.RankForm_V2.Closed -= this.Form_Dbg_Close;
            DAT_Global.RankForm_V2 = null;
            BTN_Ran.IsEnabled = true;
        }


        /// <summary>
        /// Restores the buttons after the lap editor closes. If the editor changed data, it
        /// recomputes each lane's best lap and the race's fastest lap from the lap lists, then
        /// saves a status snapshot.
        /// </summary>
        private void Frm_PanAddLaps_Close(object sender, EventArgs e)
        {
            BTN_Lap.IsEnabled = true;
            // Next is re-enabled except in the waiting state; warm-up is re-evaluated only in the
            // two pre-start states.
            if (((string)BTN_label.Content)?.ToString() != "Please Config NORRELIX")
            {
                BTN_Next.IsEnabled = true;
            }
            var lbl = ((string)BTN_label.Content)?.ToString();
            if (lbl == "Start" || lbl == "Please Config NORRELIX")
            {
                BTN_WarmUp.IsEnabled = IsWarmUpAllowedForCurrentManche();
            }

            if (NewAddLap.Changed)
            {
                // Recompute the driver's BEST lap from the (possibly edited)
                // full lap history, apply debounce, then refresh the
                // fastest-of-day flag. Without this, a Lap↑/Lap↓ edit could
                // leave Best_Laps holding a stale value from before the edit.
                foreach (DAT_Driver_in_Race drv in ThisRace.ThisRaceDrivers)
                {
                    for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
                    {
                        // The first skipIdx entries of each lap list are skipped: one always, two
                        // when the first lap is excluded from best.
                        int skipIdx = DAT_Global.CurrentSetting.ExcludeFirstLapBest ? 2 : 1;
                        if (drv.newLapTimes[i].Count > skipIdx)
                        {
                            // Debounce is in seconds; laps at or below it are ignored, e.g.
                            // Debounce 1 drops anything up to 1000 ms. If no lap remains, the old
                            // best is kept.
                            int debounceMs = DAT_Global.CurrentSetting.Debounce * 1000;
                            DateTime minBest = drv.newLapTimes[i].Skip(skipIdx)
                                .Where(d => d.TimeOfDay.TotalMilliseconds > debounceMs)
                                .DefaultIfEmpty(DateTime.MaxValue)
                                .Min();
                            if (minBest != DateTime.MaxValue)
                            {
                                drv.Best_Laps[i] = minBest;
                            }
                        }
                    }
                }
                // TheFastest becomes the smallest best lap over drivers that have any; it is
                // DateTime.MaxValue when none exist, which RefreshRank treats as no fastest lap.
                DAT_Global.TheFastest = ThisRace.ThisRaceDrivers
                    .Where(d => d.Best_Laps.Any())
                    .Select(d => d.Best_Laps.Min())
                    .DefaultIfEmpty(DateTime.MaxValue)
                    .Min();
                // Snapshot name built from the current hour and minute, e.g. "Heat1432_change".
                DAT_Global.Log.Save_Race_Status(ThisFolderName, "Heat" + DateTime.Now.ToString("HHmm") + "_change", ThisRace.ThisRaceDrivers, false);
            };
        }

        /// <summary>
        /// Rebuilds the overall ranking from drivers the caller has already sorted. The work is
        /// queued on the dispatcher, so timing threads can call it; contentInit colors every gap
        /// circle orange.
        /// </summary>
        private void RefreshRank(bool contentInit, List<object> tmp)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                // refresh Fullrank form
                if ((DAT_Global.RankForm_V2 != null) && DAT_Global.RankForm_V2.IsLoaded == true)
                    DAT_Global.RankForm_V2.RefreshRank(contentInit, tmp, ThisRace.ThisRaceHeat);

                // check the lanes
                var tmpLaneCheck = DAT_Global.currManche > DAT_Global.CurrentSetting.RaceTrack.LaneNumber ? DAT_Global.CurrentSetting.RaceTrack.LaneNumber : DAT_Global.currManche;
                // The rank clock adds the earlier manches to the current elapsed time, with the
                // manche capped at LaneNumber, e.g. manche 3, Duration 180 and 0:45 elapsed show
                // 06:45.000; hours are shown only from one hour on.
                TimeSpan Offset = TimeSpan.FromSeconds(DAT_Global.CurrentSetting.Duration * (tmpLaneCheck - 1));
                var tmpTime = DAT_Global.raceduration + Offset;
                if (tmpTime.TimeOfDay.Hours != 0)
                    LBL_Time.Content = tmpTime.TimeOfDay.ToString(@"hh\:mm\:ss\.fff");
                else
                    LBL_Time.Content = tmpTime.TimeOfDay.ToString(@"mm\:ss\.fff");
                StringRank.Clear();

                RankItem newRank = default;
                newRank.Pos = DAT_Global.dict["STRING_position"].ToString();
                newRank.Name = DAT_Global.dict["STRING_name"].ToString();
                newRank.Delta = DAT_Global.dict["STRING_delta"].ToString();
                newRank.Laps = DAT_Global.dict["STRING_Laps"].ToString();
                newRank.Heat = DAT_Global.dict["STRING_heat"].ToString();
                newRank.Prj = DAT_Global.dict["STRING_Prj"].ToString();
                newRank.TheBest = "Last";
                newRank.CircleColor = DAT_Global.General.ChangeColor("", DAT_Global.CurrentSetting.Gradient);
                // The header row goes first; driver rows follow in the caller's order.
                StringRank.Add(newRank);

                for (int i = 0; i < tmp.Count; i++)
                {
                    RankItem newRank1 = default;
                    var tmpDrv = (DAT_Driver_in_Race)tmp[i];
                    // Empty lanes are skipped, but Pos uses the list index, so a skipped entry
                    // leaves a gap in the numbering.
                    if (tmpDrv.ID_Driver != -1)
                    {
                        // Best is shown when the driver's smallest best lap (the last after a
                        // descending sort) has the same time as TheFastest and a fastest lap
                        // exists.
                        bool tmpBestLap = ((DAT_Global.TheFastest.Ticks != DateTime.MaxValue.Ticks) && (tmpDrv.Best_Laps.OrderByDescending(i => i.TimeOfDay).Last().TimeOfDay == DAT_Global.TheFastest.TimeOfDay));
                        newRank1.Pos = (i + 1).ToString();
                        newRank1.Name = tmpDrv.Family + " " + tmpDrv.Name;
                        newRank1.Laps = tmpDrv.LapForRank.ToString();
                        // The heat column shows the starting session and the 1-based starting
                        // lane, e.g. "2/3".
                        newRank1.Heat = tmpDrv.Starting_Session + "/" + (tmpDrv.Starting_Lane + 1);
                        newRank1.Prj = tmpDrv.ProjectionLaps + "¤" + tmpDrv.ProjectionSect;
                        newRank1.TheBest = tmpBestLap ? "Best" : "Last"; // Hot fastest lap

                        // if heavier delta
                        if (tmpDrv.LapDistAll >= 1)
                        {
                            // A gap of a lap or more shows laps, plus sectors and seconds when
                            // UseSectorGap is on; smaller gaps show RankDelay as a time.
                            newRank1.Delta = DAT_Global.CurrentSetting.UseSectorGap ? "+" + tmpDrv.LapDistAll + "¤" + tmpDrv.SectorDistAll.ToString("F0") + "s" : "+" + tmpDrv.LapDistAll + " laps";
                            newRank1.CircleColor = DAT_Global.General.ChangeColor("ORANGE", DAT_Global.CurrentSetting.Gradient);
                        }
                        // all normal
                        else
                        {
                            // Circle color: orange for the first row and on an initial fill,
                            // ORANGEBLACK when Distancerduced is set, red otherwise.
                            if (contentInit || i == 0)
                                newRank1.CircleColor = DAT_Global.General.ChangeColor("ORANGE", DAT_Global.CurrentSetting.Gradient);
                            else if (tmpDrv.Distancerduced)
                                newRank1.CircleColor = DAT_Global.General.ChangeColor("ORANGEBLACK", DAT_Global.CurrentSetting.Gradient);
                            else
                                newRank1.CircleColor = DAT_Global.General.ChangeColor("RED", DAT_Global.CurrentSetting.Gradient);
                            newRank1.Delta = "+" + DAT_Global.Log.PrintDatetime(tmpDrv.RankDelay);
                        }
                        StringRank.Add(newRank1);
                    }
                }
                // The same list instance is bound again, and List raises no change notifications,
                // so Items.Refresh is what redraws the rows.
                LBX_Rank.ItemsSource = StringRank;//aggiorno l'UC rank
                LBX_Rank.Items.Refresh();

            }));
        }

        /// <summary>
        /// Same layout as RefreshRank but for the current heat, using manche values: RealTotalLaps
        /// for laps, CurrentManches in the heat column, LapDistManche and mancheDelay for the gap.
        /// The best marker always reads Last and the projection column stays empty.
        /// </summary>
        private void RefreshHeatRank(bool contentInit, List<object> tmp)
        {
            Dispatcher.BeginInvoke((Action)(() =>
            {
                int tmpLaneCheck = DAT_Global.currManche > DAT_Global.CurrentSetting.RaceTrack.LaneNumber ? DAT_Global.CurrentSetting.RaceTrack.LaneNumber : DAT_Global.currManche;
                TimeSpan Offset = TimeSpan.FromSeconds(DAT_Global.CurrentSetting.Duration * (tmpLaneCheck - 1));


                HeatRank.Clear();

                RankItem newRank = default;
                newRank.Pos = DAT_Global.dict["STRING_position"].ToString();
                newRank.Name = DAT_Global.dict["STRING_name"].ToString();
                newRank.Delta = DAT_Global.dict["STRING_delta"].ToString();
                newRank.Laps = DAT_Global.dict["STRING_Laps"].ToString();
                newRank.Heat = DAT_Global.dict["STRING_heat"].ToString();
                newRank.Prj = DAT_Global.dict["STRING_Prj"].ToString();
                newRank.TheBest = "Last";
                newRank.CircleColor = DAT_Global.General.ChangeColor("", DAT_Global.CurrentSetting.Gradient);
                HeatRank.Add(newRank);


                for (int i = 0; i < tmp.Count; i++)
                {
                    RankItem newRank1 = default;


                    var tmpDrv = ((Heat)tmp[i]).Driver;
                    // dynamic lap delta
                    if (tmpDrv.ID_Driver != -1)
                    {
                        bool tmpBestLap = false;
                        newRank1.Pos = (i + 1).ToString();
                        newRank1.Name = tmpDrv.Family + " " + tmpDrv.Name;
                        newRank1.Laps = tmpDrv.RealTotalLaps.ToString();

                        newRank1.Heat = tmpDrv.CurrentManches.ToString();;

                        newRank1.TheBest = tmpBestLap ? "Best" : "Last"; // Hot fastest lap

                        // if heavier delta
                        if (tmpDrv.LapDistManche >= 1)
                        {
                            newRank1.Delta = DAT_Global.CurrentSetting.UseSectorGap ? "+" + tmpDrv.LapDistManche + "¤" + tmpDrv.SectorDistManche.ToString("F0") + "s" : "+" + tmpDrv.LapDistManche + " laps";
                            newRank1.CircleColor = DAT_Global.General.ChangeColor("ORANGE", DAT_Global.CurrentSetting.Gradient);
                        }
                        // normal delta stays timedecimal
                        else
                        {
                            if (contentInit || i == 0)
                                newRank1.CircleColor = DAT_Global.General.ChangeColor("ORANGE", DAT_Global.CurrentSetting.Gradient);
                            else if (tmpDrv.Distancerduced)
                                newRank1.CircleColor = DAT_Global.General.ChangeColor("ORANGEBLACK", DAT_Global.CurrentSetting.Gradient);
                            else
                                newRank1.CircleColor = DAT_Global.General.ChangeColor("RED", DAT_Global.CurrentSetting.Gradient);
                            newRank1.Delta = "+" + DAT_Global.Log.PrintDatetime(tmpDrv.mancheDelay);
                        }
                        HeatRank.Add(newRank1);
                    }
                }
                LBX_RankHeat.ItemsSource = HeatRank;//aggiorno l'UC rank
                LBX_RankHeat.Items.Refresh();

                // Top-3 in top-bar: Heat rank positions 2-4 (first is header)
                TopBar_Top3.ItemsSource = HeatRank.Skip(1).Take(3).ToList();
                // The top bar received a copy of rows 2 to 4, so the header is left out and later
                // changes to HeatRank do not reach the bar until the next refresh.
                TopBar_Top3.Items.Refresh();

            }));
        }

        /// <summary>
        /// Toggles the host window between maximized and normal.
        /// </summary>
        private void Window_resize(object sender, RoutedEventArgs e)
        {
            //Maximize or restore the window depending on it's current state 
            Window parentWindow = Window.GetWindow(this);

            if (parentWindow.WindowState == WindowState.Maximized)
                parentWindow.WindowState = WindowState.Normal;
            else
                parentWindow.WindowState = WindowState.Maximized;
        }

        private void Window_Iconize_Click(object sender, RoutedEventArgs e)
        {
            //Minimize the window using the button
            Window.GetWindow(this).WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Collects sector counts at the end of a heat or race: a form scaled to 70 percent with
        /// one sector editor per heat entry, plus a ranking of the drivers not in the current heat.
        /// </summary>
        private void EnterSectors()
        {
            Frm_PanOut DriverFrm = new Frm_PanOut();
            DriverFrm.Height = DriverFrm.Height * 0.7;
            DriverFrm.Width = DriverFrm.Width * 0.7;
            DriverFrm.NextButton.Visibility = Visibility.Visible;

            foreach (Heat Drv in ThisRace.ThisRaceHeat)
            {
                var tmpControl = new UC_V2_Sect();
                // Lane Sectors-Drag
                tmpControl.InitDrv(Drv.Driver, Drv.Lane, DAT_Global.CurrentSetting.RaceTrack.Sectors, false);
                DockPanel.SetDock(tmpControl, Dock.Top);

                DriverFrm.Init(DAT_Global.dict["STRING_Driver"].ToString(), tmpControl);

            }

            List<DAT_Driver_in_Race> tmpRank = new List<DAT_Driver_in_Race>();

            // Drivers are matched by ID_Driver; those without a heat entry are ranked for the side
            // list.
            foreach (var drv in ThisRace.ThisRaceDrivers.Where(x => !ThisRace.ThisRaceHeat.Any(c => (c.Driver.ID_Driver == x.ID_Driver))))
            {
                tmpRank.Add(drv);
            }

            tmpRank = DAT_Global.General.RankOrder(tmpRank, DAT_Global.CurrentSetting.RaceTrack.FinishLane, 0, DAT_Global.CurrentSetting.Duration * DAT_Global.CurrentSetting.RaceTrack.LaneNumber * 1000);

            DriverFrm.LBX_Rank.ItemsSource = tmpRank;

            var parentWindow = Window.GetWindow(this);
            if (parentWindow != null)
            {
                DriverFrm.Left = parentWindow.Left + 30;
                DriverFrm.Top = parentWindow.Top + 30;
            }

            // Detach engine listener so sector popup is never blocked by UI updates; re-attach when popup closes
            ReleaseListener();
            // The dialog opens at ApplicationIdle, after the current frame handling finishes.
            // Confirming replaces this panel with the start panel for the next heat, first
            // dropping the rank form's Closed subscription to this panel; cancelling reattaches
            // the listeners and stays here.
            this.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (DriverFrm.ShowDialog() == true)
                {
                    Pan_V2_Start Panel_Next = new Pan_V2_Start(ref Reference_Dock, Pan_V2_Start.PanelSet.FromNextHeat, ThisRace.ThisRaceDrivers, ThisRace.ThisRaceHeat);
                    if (DAT_Global.RankForm_V2 != null)
                        DAT_Global.RankForm_V2.Closed -= this.Form_Dbg_Close;
                    DAT_Global.SRSsys.ChangePanel(Reference_Dock, Panel_Next, null);
                }
                else
                {
                    AttachListener();
                }
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
    }
}

/*
 * Runs the practice screen from hardware events through to the on-screen ranking. The constructor
 * subscribes to three SRSsys events: DataReady, DSx00_tick and AutoRot_tick. LocalDatareceived
 * resolves the lane, lap time and driver for each message, hands them with PractEng to
 * SRSsys.Interpreter, and then calls UIupdate, which branches on the message state. Each lap is
 * added to its lane control and triggers RefreshRank, which collapses bursts of laps into one
 * rebuild of the three ranked lists. Start, stop and new-turn requests from the buttons, StatusUC,
 * hardware GO messages and auto-rotation all go through Restart, which shares
 * DAT_Global.PracticeRunning and PractTurns with the rest of the panel. Loaded drivers sit in
 * PractEng.ThisRaceHeat, where each Heat's Lane equals its list position; RotateDrivers moves them
 * between heats and ResetView writes them onto the lane controls.
 */
using Hardware.Info;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per Pan_V2_Pract.xaml
    /// </summary>
    public partial class Pan_V2_Pract : UserControl
    {
        /// <summary>
        /// Dock that hosted this panel; BTN_Close_Click passes it to ChangePanel to go back to the
        /// home panel when there is no separate window.
        /// </summary>
        DockPanel Par;
        /// <summary>
        /// Rows bound to the ranking lists: a header row first, then one row per lane. After
        /// RefreshRank runs it holds the list sorted by best-run average.
        /// </summary>
        private List<LbxItem> StringRank;
        /// <summary>
        /// When non-null, the panel lives in its own window, and closing the panel closes that
        /// window instead of switching panels.
        /// </summary>
        private readonly Frm_PanOut Parent_Frm;
        /// <summary>
        /// One lap control per lane, indexed by lane minus one. The array is sized from LaneNumber
        /// when the panel is built, so a later change to the lane count does not resize it.
        /// </summary>
        private readonly UC_V2_Pract[] drv_UC = new UC_V2_Pract[DAT_Global.CurrentSetting.RaceTrack.LaneNumber];
        private readonly UC_V2_TurnTime StatusUC = new UC_V2_TurnTime();
        /// <summary>
        /// 0 when no rank rebuild is queued, 1 while one is waiting on the dispatcher. It is read
        /// and written only through Interlocked, because lap events can arrive off the UI thread.
        /// </summary>
        private int isRankRefreshPending;

        /// <summary>
        /// One ranking row. The string columns are what the three ListBoxes show; Col4, Col6 and
        /// Col8 are the sort keys for best lap, average and best-run average. Because this is a
        /// struct, list elements are copied out, changed and written back.
        /// </summary>
        private struct LbxItem
        {
            public string Column1 { get; set; }
            public string Column2 { get; set; }
            public string Column3 { get; set; }
            public DateTime Col4 { get; set; }
            public string Column5 { get; set; }
            public DateTime Col6 { get; set; }
            public string Column7 { get; set; }
            public DateTime Col8 { get; set; }
        }

        /// <summary>
        /// Practice engine passed to SRSsys.Interpreter. ThisRaceHeat holds the driver-to-lane
        /// assignments that BTN_Driver_Click fills and RotateDrivers rotates.
        /// </summary>
        private ENG_Race PractEng = new ENG_Race()
        {
            ThisRaceDrivers = new List<DAT_Driver_in_Race>(),
            ThisRaceHeat = new List<Heat>()
        };
        public Pan_V2_Pract(ref DockPanel Parent_Dock, Frm_PanOut Parent)
        {
            InitializeComponent();
            // These three subscriptions are removed again in BTN_Close_Click. Without that, the
            // event source would keep delivering to a closed panel and keep it alive.
            DAT_Global.SRSsys.DSx00_tick += DSx00Tick;
            DAT_Global.SRSsys.AutoRot_tick += AutoRotTick;
            DAT_Global.SRSsys.DataReady += LocalDatareceived;
            Par = Parent_Dock;
            Parent_Frm = Parent;
            DAT_Global.stato = DAT_Global.RaceStatus.Connected;
            DAT_Global.PracticeRunning = false;
            // SetupNORRELIX_V2 must run before RankInit further down, because RankInit reads Best,
            // ProgrTime and AveBest from the drv_UC entries that SetupNORRELIX_V2 creates.
            if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bt()) //EzLap
            {
                SetupNORRELIX_V2(true);
            }
            else
            {
                SetupNORRELIX_V2(false);
            }
            GridStatus.Children.Add(StatusUC);
            // StatusUC raises ChangeDone for turn changes, which reuse the same Restart path as
            // the GO and STOP buttons.
            StatusUC.ChangeDone += Restart;
            StatusUC.Update(new DateTime(0), DAT_Global.PractTurns, DAT_Global.PracticeRunning);
            SW_Power.Init(false);
            // Power controls are shown for the u and bS interfaces and hidden for bT. Only the u
            // interface also restarts the race in the system at this point.
            switch (DAT_Global.CurrentSetting.SelectedHwInterface)
            {
                case var expression when expression == it.rr.u():
                    LBL_Pow.Visibility = System.Windows.Visibility.Visible;
                    SW_Power.Visibility = System.Windows.Visibility.Visible;
                    DAT_Global.SRSsys.SysRestartRace();
                    break;
                case var expression when expression == it.rr.bS():
                    LBL_Pow.Visibility = System.Windows.Visibility.Visible;
                    SW_Power.Visibility = System.Windows.Visibility.Visible;
                    break;
                case var expression when expression == it.rr.bT():
                    LBL_Pow.Visibility = System.Windows.Visibility.Hidden;
                    SW_Power.Visibility = System.Windows.Visibility.Hidden;
                    break;
                default:
                    break;
            }

            StringRank = new List<LbxItem>();
            RankInit(true);
            LBX_Rank.ItemsSource = StringRank;
            LBX_Aver.ItemsSource = StringRank;
            LBX_BestS.ItemsSource = StringRank;
            // Clicking anywhere, or pressing Space, moves keyboard focus to BtnPause and leaves
            // the key event unhandled.
            MouseDown += (sender, e) => BtnPause.Focus();
            PreviewKeyDown += (sender, e) => { if (e.Key == Key.Space) { e.Handled = false; BtnPause.Focus(); } };
            DataContext = DAT_Global.CurrentSetting;
            // Shows the stored 0-based lane rotation sequence as 1-based numbers. For example, a
            // stored [0, 2, 1] is shown as lanes 1, 3 and 2.
            TB_LaneRotation.Text = string.Join(it.rr.l(), DAT_Global.CurrentSetting.RaceTrack.LaneRotationSequence.Select(x => (x + 1).ToString()));
            // The handler is attached only after Text is set, so this first assignment does not
            // clear and re-parse LaneRotationSequence.
            TB_LaneRotation.TextChanged += TB_LaneRotationChanged;
        }

        /// <summary>
        /// Rebuilds the lane grid from scratch and creates one lap control per lane. When noTag is
        /// true every lane Tag starts as it.rr.h(); EzLapLane then treats such lanes as free.
        /// Otherwise each Tag is a dictionary label plus the lane number.
        /// </summary>
        private void SetupNORRELIX_V2(bool noTag)
        {
            UserContainer.RowDefinitions.Clear();
            UserContainer.ColumnDefinitions.Clear();
            UserContainer.Children.Clear();

            int numberOfLanes = DAT_Global.CurrentSetting.RaceTrack.LaneNumber;
            int rowsToCreate = numberOfLanes;
            int columnsToCreate = 1;

            // Automatic split by lane count: up to 4 lanes use one row, up to 16 use two rows, up
            // to 24 use three, and more use four. For example, 6 lanes give 2 rows of 3, and 17
            // lanes give 3 rows of 6.
            if (DAT_Global.CurrentSetting.PractLanesViewAutoDivision)
            {
                if (numberOfLanes <= 4)
                {
                    rowsToCreate = 1;
                    columnsToCreate = numberOfLanes;
                }
                else if (numberOfLanes <= 16)
                {
                    rowsToCreate = 2;
                    columnsToCreate = (int)Math.Ceiling(numberOfLanes / 2.0);
                }
                else if (numberOfLanes <= 24)
                {
                    rowsToCreate = 3;
                    columnsToCreate = (int)Math.Ceiling(numberOfLanes / 3.0);
                }
                else
                {
                    rowsToCreate = 4;
                    columnsToCreate = (int)Math.Ceiling(numberOfLanes / 4.0);
                }
            }
            else
            {
                // Manual mode fixes the column count and derives the rows. For example, 6 lanes at
                // 4 columns need ceil(6/4) = 2 rows. Math.Max keeps a setting of 0 from dividing
                // by zero.
                columnsToCreate = Math.Max(1, DAT_Global.CurrentSetting.PractLanesViewCols);
                rowsToCreate = (int)Math.Ceiling(numberOfLanes / (double)columnsToCreate);
            }

            for (int i = 0; i < rowsToCreate; i++)
            {
                UserContainer.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            }

            for (int i = 0; i < columnsToCreate; i++)
            {
                UserContainer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }

            for (int i = 0; i < numberOfLanes; i++)
            {
                drv_UC[i] = new UC_V2_Pract()
                {
                    Tag = noTag == true ? it.rr.h() : DAT_Global.dict[it.rr.et()].ToString() + it.rr.V() + (i + 1).ToString(),
                    ProgrTime = new DateTime(0),
                    AveBest = new DateTime(0)
                };
                // Lane colours repeat when there are more lanes than colours. For example, with 4
                // colours, lane 5 (i = 4) takes the first colour again.
                drv_UC[i].ChangeBG(i + 1, DAT_Global.CurrentSetting.RaceTrack.Color_Lane[i % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count]);
                drv_UC[i].CallRefresh += (sender, e) =>
                {
                    RefreshRank();
                };

                // Fills the grid row by row. With 3 columns, i = 4 (lane 5) goes to row 1, column
                // 1.
                int targetRow = i / columnsToCreate;
                int targetColumn = i % columnsToCreate;

                UserContainer.Children.Add(drv_UC[i]);
                Grid.SetColumn(drv_UC[i], targetColumn);
                Grid.SetRow(drv_UC[i], targetRow);
            }
        }
        /// <summary>
        /// Handles auto-rotation steps: ROTATE only switches StatusUC into transfer mode,
        /// CHANGE_DRIVERS rotates drivers and clears the lap views and ranking, and NEW_TURN starts
        /// the next turn through Restart on the UI thread.
        /// </summary>
        private void AutoRotTick(object sender, ENG_System.SysEventArgs e)
        {
            if (e.Data == ENG_System.ButtonEquivalent.ROTATE)
            {
                StatusUC.SetTransferMode();
            }
            else if (e.Data == ENG_System.ButtonEquivalent.CHANGE_DRIVERS) //Rotate
            {
                RotateDrivers();
                ResetView(true);
                RankInit(true);
            }
            else if (e.Data == ENG_System.ButtonEquivalent.NEW_TURN)
            {
                Dispatcher.Invoke(new Action(() => { Restart(this, e); }), DispatcherPriority.Normal);
            }
        }
        /// <summary>
        /// Handles periodic system ticks: the message goes to the interpreter with a zero time and
        /// the it.rr.h() driver name in TIMEPRA mode, then through the same UIupdate routing as
        /// serial data.
        /// </summary>
        private void DSx00Tick(object sender, ENG_System.SysEventArgs e)
        {
            DAT_Global.SRSsys.Interpreter(e.RxData, new DateTime(0), it.rr.h(), Datatransporter.RxStates.TIMEPRA, PractEng);
            UIupdate(e.RxData);
        }
        /// <summary>
        /// Detaches only DataReady; BTN_Close_Click removes the other two subscriptions separately.
        /// </summary>
        public void ReleaseListener()
        {
            DAT_Global.SRSsys.DataReady -= LocalDatareceived;
        }
        /// <summary>
        /// Serial data handler. It works out which lane, driver and time a message belongs to
        /// before handing it on. Any exception is discarded, so a bad message only drops that one
        /// update.
        /// </summary>
        private void LocalDatareceived(object sender, ENG_System.SysEventArgs e)   //Lettura dati da seriale
        {
            try
            {
                string tmpDriver = it.rr.h();
                var tmplapTime = new DateTime();
                // Lap messages are ignored while practice is not running. For interfaces other
                // than bt they are also ignored when the 1-based lane is outside 1..drv_UC.Length.
                if (e.RxData.RxState == Datatransporter.RxStates.LAPS)
                {
                    if (DAT_Global.PracticeRunning == false)
                    {
                        return;
                    }
                    else if (DAT_Global.CurrentSetting.SelectedHwInterface != it.rr.bt())
                    {
                        if (e.RxData.RxLane <= 0 || e.RxData.RxLane > drv_UC.Length)
                        {
                            return;
                        }
                    }
                }
                if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bt()) // EzLap
                {
                    // The bt interface identifies cars by RxMessage rather than by lane, so
                    // EzLapLane maps the message to a lane (and may set RxLane). The lap number is
                    // then taken from the lane's own count: a lane with 3 laps reports lap 4.
                    tmpDriver = EzLapLane(e.RxData);
                    e.RxData.RxLaps = Convert.ToInt32(drv_UC[e.RxData.RxLane - 1].TLaps.Count + 1);
                    if (e.RxData.RxState == Datatransporter.RxStates.LAPS)
                    {
                        // The bt path receives a running time, so the lap time is the difference
                        // from the lane's previous pass. For example, passes at 1:05.2 and then
                        // 1:09.6 give a second lap of 4.4 s. The first lap keeps the raw time,
                        // because there is no earlier pass to subtract.
                        tmplapTime = drv_UC[e.RxData.RxLane - 1].EzLapLastLapTime;
                        drv_UC[e.RxData.RxLane - 1].EzLapLastLapTime = e.RxData.RxTime;
                        if (e.RxData.RxLaps > 1)
                        {
                            e.RxData.RxTime = DateTime.Parse(e.RxData.RxTime.Subtract(tmplapTime).ToString());
                        }
                    }
                    if (e.RxData.RxLane > 0 && e.RxData.RxLane <= drv_UC.Length)
                    {
                        tmplapTime = drv_UC[e.RxData.RxLane - 1].getTime();
                    }

                }
                else
                {
                    // For the other interfaces the lane comes straight from the message, so the
                    // lane control's current time and driver name are read directly.
                    if (e.RxData.RxLane > 0 && e.RxData.RxLane <= drv_UC.Length)
                    {
                        tmplapTime = drv_UC[e.RxData.RxLane - 1].getTime();
                    }
                    if (e.RxData.RxLane > 0 && e.RxData.RxLane <= drv_UC.Length)
                    {
                        tmpDriver = drv_UC[e.RxData.RxLane - 1].GetName(e.RxData.RxLane);
                    }
                }
                DAT_Global.SRSsys.Interpreter(e.RxData, tmplapTime, tmpDriver, Datatransporter.RxStates.TIMEPRA, PractEng);
                UIupdate(e.RxData);
            }
            catch { }
        }

        /// <summary>
        /// Routes an interpreted message by state: GO starts a turn, END and ABORT finish one and
        /// save, TIME updates the status clock, and LAPS records a lap and requests a rank refresh.
        /// </summary>
        public void UIupdate(Datatransporter tmpRx)
        {
            switch (tmpRx.RxState)
            {
                case Datatransporter.RxStates.GO:
                    // A GO from hardware is ignored while StatusUC.rotation is set, so a driver
                    // rotation in progress is not overridden by a restart.
                    if (StatusUC.rotation == false)
                    {
                        Dispatcher.Invoke(new Action(() => { Restart(this, new ENG_System.SysEventArgs(tmpRx, ENG_System.ButtonEquivalent.GO_UI)); }), DispatcherPriority.Normal);
                    }
                    break;
                case Datatransporter.RxStates.END:
                case Datatransporter.RxStates.ABORT:
                    // Under auto-rotation the rotation flag is kept through the end of a turn;
                    // otherwise it is cleared here.
                    if (DAT_Global.SRSsys.IsAutoRotationActive == false)
                    {
                        StatusUC.rotation = false;
                    }
                    StatusUC.Update(tmpRx.RxTime, DAT_Global.PractTurns, DAT_Global.PracticeRunning);
                    Dispatcher.Invoke(new Action(() =>
                    {
                        // If BtnGo still shows the running label (eX), it is put back to the idle
                        // label (ex) so the next click starts a new turn. Saving happens on the UI
                        // thread together with this, because SaveDataPractice reads the lane
                        // controls.
                        if (BtnGo.Content.ToString() == DAT_Global.dict[it.rr.eX()].ToString())
                        {
                            BtnGo.Content = DAT_Global.dict[it.rr.ex()].ToString();
                            BtnGo.IsChecked = false;
                        }
                        SaveDataPractice();
                    }));
                    break;
                case Datatransporter.RxStates.TIME:
                    StatusUC.Update(tmpRx.RxTime, DAT_Global.PractTurns, DAT_Global.PracticeRunning);
                    break;
                case Datatransporter.RxStates.LAPS:
                    if (DAT_Global.PracticeRunning == true)
                    {
                        // ProgrTime accumulates the lane's total time. Each lap's time of day is
                        // added as a TimeSpan, so laps of 4.0 s and 4.2 s give 8.2 s. RxLane is
                        // 1-based, so lane 1 maps to drv_UC[0].
                        drv_UC[tmpRx.RxLane - 1].ProgrTime += tmpRx.RxTime.TimeOfDay;
                        drv_UC[tmpRx.RxLane - 1].Update(tmpRx.RxTime, tmpRx.RxBest);
                        if (DAT_Global.CurrentSetting.UseUDP)
                        {
                            // Broadcasts the lane, lap number, printed lap time and a best-lap
                            // flag (1 or 0), separated by it.rr.EH() and framed by it.rr.eU() and
                            // it.rr.Ek().
                            DAT_Global.udp.SendString($"{it.rr.eU()}{tmpRx.RxLane}{it.rr.EH()}{tmpRx.RxLaps}{it.rr.EH()}{DAT_Global.Log.PrintDatetime(tmpRx.RxTime)}{it.rr.EH()}{(tmpRx.RxBest ? 1 : 0)}{it.rr.Ek()}");
                        }
                        RefreshRank();
                    }
                    break;
            }
        }
        /// <summary>
        /// The header's sort keys are zero ticks, and missing lane values sort as
        /// DateTime.MaxValue. So in every sorted list the header stays at index 0 and the numbering
        /// of lane rows starts at 1.
        /// </summary>
        private LbxItem CreateRankHeaderRow()
        {
            return new LbxItem
            {
                Column1 = DAT_Global.dict[it.rr.eu()].ToString(),      // Place
                Column2 = DAT_Global.dict[it.rr.eV()].ToString(),      // Name
                Column3 = DAT_Global.dict[it.rr.ev()].ToString(),      // Best lap
                Column5 = DAT_Global.dict[it.rr.eW()].ToString(),      // Avg
                Column7 = it.rr.ew() + DAT_Global.CurrentSetting.AveLaps + it.rr.Bc(), // Best N avg
                Col4 = new DateTime(0),
                Col6 = new DateTime(0),
                Col8 = new DateTime(0)
            };
        }

        /// <summary>
        /// Resets the ranking to a header row, plus, when contentInit is true, one unranked row per
        /// lane that carries that lane's current time values. It runs on the UI thread, either
        /// directly or through Invoke.
        /// </summary>
        public void RankInit(bool contentInit)
        {
            // Clears the pending flag so the next RefreshRank is allowed to queue a rebuild even
            // if an earlier one was still marked as pending.
            Interlocked.Exchange(ref isRankRefreshPending, 0);

            Action initAction = () =>
            {
                StringRank.Clear();
                StringRank.Add(CreateRankHeaderRow());

                if (contentInit)
                {
                    for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
                    {
                        LbxItem tmp = new LbxItem
                        {
                            Column1 = it.rr.l(),
                            Column2 = it.rr.Fa() + (i + 1).ToString(it.rr.Ej()) + it.rr.gn(),
                            Column3 = it.rr.l(),
                            Col4 = drv_UC[i].Best,
                            Col6 = drv_UC[i].ProgrTime,
                            Column5 = it.rr.l(),
                            Col8 = drv_UC[i].AveBest,
                            Column7 = it.rr.l()
                        };
                        StringRank.Add(tmp);
                    }
                    // All three lists share the same StringRank instance until the next
                    // RefreshRank gives each list its own sorted copy.
                    LBX_Rank.ItemsSource = StringRank;
                    LBX_Rank.Items.Refresh();
                    LBX_Aver.ItemsSource = StringRank;
                    LBX_Aver.Items.Refresh();
                    LBX_BestS.ItemsSource = StringRank;
                    LBX_BestS.Items.Refresh();
                }
            };

            if (Dispatcher.CheckAccess())
            {
                initAction();
            }
            else
            {
                Dispatcher.Invoke(initAction);
            }
        }

        /// <summary>
        /// Rebuilds the three rankings from the lane controls. When several laps arrive before the
        /// rebuild runs, only the first queues work; the rest return here.
        /// </summary>
        private void RefreshRank()
        {
            if (Interlocked.CompareExchange(ref isRankRefreshPending, 1, 0) != 0)
            {
                return;
            }

            // Background priority lets lap display and input run first. The flag is cleared at the
            // start of the rebuild, so a lap arriving while the rows are built queues one more
            // rebuild and is not lost.
            _ = Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
            {
                Interlocked.Exchange(ref isRankRefreshPending, 0);

                // When practice is stopped and the ranking holds only the header (contentInit was
                // false), the empty ranking is left as it is.
                if (DAT_Global.PracticeRunning == false && StringRank.Count <= 1)
                {
                    return;
                }

                List<LbxItem> drivers = new List<LbxItem>(DAT_Global.CurrentSetting.RaceTrack.LaneNumber + 1)
                {
                    CreateRankHeaderRow()
                };

                for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
                {
                    LbxItem lbxItem = new LbxItem
                    {
                        Column1 = it.rr.l(),
                        Column2 = it.rr.Fa() + (i + 1).ToString(it.rr.Ej())
                    };

                    // A lane with no best lap gets DateTime.MaxValue. Its time of day
                    // (23:59:59.9999999) is larger than any real lap time, so the lane sorts to
                    // the bottom.
                    if (drv_UC[i].Best.TimeOfDay.TotalMilliseconds != 0)
                    {
                        lbxItem.Col4 = drv_UC[i].Best;
                        lbxItem.Column3 = DAT_Global.Log.PrintDatetime(lbxItem.Col4);
                    }
                    else
                    {
                        lbxItem.Col4 = new DateTime(DateTime.MaxValue.Ticks);
                        lbxItem.Column3 = it.rr.l();
                    }

                    DateTime ProgressTime = drv_UC[i].ProgrTime;
                    // The average leaves out the first entry of TLaps. For example, ProgrTime 13.2
                    // s, a first entry of 5.0 s and 3 entries give (13.2 − 5.0) / 2 = 4.1 s. At
                    // least two entries are needed, otherwise the lane is shown unranked.
                    if (drv_UC[i].TLaps.Count > 1
                        && ProgressTime.TimeOfDay.TotalMilliseconds != 0
                        && ProgressTime.TimeOfDay.TotalMilliseconds > drv_UC[i].TLaps[0].TimeOfDay.TotalMilliseconds)
                    {
                        lbxItem.Col6 = new DateTime((long)((double)(ProgressTime.TimeOfDay.Ticks - drv_UC[i].TLaps[0].TimeOfDay.Ticks) / (drv_UC[i].TLaps.Count - 1)));
                        lbxItem.Column5 = DAT_Global.Log.PrintDatetime(lbxItem.Col6);
                    }
                    else
                    {
                        lbxItem.Col6 = new DateTime(DateTime.MaxValue.Ticks);
                        lbxItem.Column5 = it.rr.l();
                    }

                    if (drv_UC[i].AveBest.TimeOfDay.TotalMilliseconds != 0)
                    {
                        lbxItem.Col8 = drv_UC[i].AveBest;
                        lbxItem.Column7 = DAT_Global.Log.PrintDatetime(lbxItem.Col8);
                    }
                    else
                    {
                        lbxItem.Col8 = new DateTime(DateTime.MaxValue.Ticks);
                        lbxItem.Column7 = it.rr.l();
                    }
                    drivers.Add(lbxItem);
                }

                // OrderBy is stable and the header's key is zero, so the header stays first. The
                // loop from index 1 numbers the lanes 1..N in rank order.
                List<LbxItem> rankByBest = drivers.OrderBy(x => x.Col4.TimeOfDay).ToList();
                for (int i = 1; i < rankByBest.Count; i++)
                {
                    // The rows are structs, so each one is copied, renumbered and stored back;
                    // changing the copy alone would leave the list unchanged.
                    LbxItem row = rankByBest[i];
                    row.Column1 = i.ToString(it.rr.FB());
                    rankByBest[i] = row;
                }
                LBX_Rank.ItemsSource = rankByBest;
                LBX_Rank.Items.Refresh();

                List<LbxItem> rankByProgress = drivers.OrderBy(x => x.Col6.TimeOfDay).ToList();
                for (int i = 1; i < rankByProgress.Count; i++)
                {
                    LbxItem row = rankByProgress[i];
                    row.Column1 = i.ToString(it.rr.FB());
                    rankByProgress[i] = row;
                }
                LBX_Aver.ItemsSource = rankByProgress;
                LBX_Aver.Items.Refresh();

                List<LbxItem> rankByAverage = drivers.OrderBy(x => x.Col8.TimeOfDay).ToList();
                for (int i = 1; i < rankByAverage.Count; i++)
                {
                    LbxItem row = rankByAverage[i];
                    row.Column1 = i.ToString(it.rr.FB());
                    rankByAverage[i] = row;
                }
                // StringRank takes the best-run-average order, so a later RankInit or refresh
                // check sees lane rows rather than the header alone.
                StringRank = rankByAverage;
                LBX_BestS.ItemsSource = rankByAverage;
                LBX_BestS.Items.Refresh();
            }));
        }


        #region BTN

        private void SW_Power_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Passes the switch's Toggled1 state to the system as the track power setting.
            DAT_Global.SRSsys.TogglePower(SW_Power.Toggled1);
        }
        /// <summary>
        /// Closing can be cancelled from the confirmation box when ConfirmClose is set. Timers stop
        /// and all three subscriptions are removed before the panel or window goes away.
        /// </summary>
        private void BTN_Close_Click(object sender, RoutedEventArgs e)
        {
            if (DAT_Global.CurrentSetting.ConfirmClose)
            {
                if (System.Windows.MessageBox.Show(DAT_Global.dict[it.rr.cx()].ToString(), it.rr.u(), MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    return;
                }
            }
            DAT_Global.SRSsys.StopTimers();
            DAT_Global.SRSsys.DSx00_tick -= DSx00Tick;
            DAT_Global.SRSsys.AutoRot_tick -= AutoRotTick;
            ReleaseListener();

            if (Parent_Frm != null)
            {
                Parent_Frm.Close();
                GC.SuppressFinalize(this);
            }
            else
            {
                DAT_Global.SRSsys.ChangePanel(Par, DAT_Global.P_Home, this);
            }
        }
        /// <summary>
        /// Shared handler for GO, STOP, NEW_TURN, STATUS and auto-rotation requests. It optionally
        /// clears the lap views, sends the system command matching the request, and then updates
        /// the turn counter.
        /// </summary>
        private void Restart(object sender, EventArgs e)
        {
            ENG_System.SysEventArgs tmpSysArgs = (ENG_System.SysEventArgs)e;
            // Views are cleared when ResetOnChange is set or a new turn starts, but never on STOP,
            // so a stopped turn's laps stay visible for saving and review.
            bool reset = DAT_Global.CurrentSetting.ResetOnChange || tmpSysArgs.Data == ENG_System.ButtonEquivalent.NEW_TURN;
            if (reset && tmpSysArgs.Data != ENG_System.ButtonEquivalent.STOP)
            {
                DAT_Global.PracticeRunning = false;
                ResetView(true);
                RankInit(true);
            }

            switch (tmpSysArgs.Data)
            {
                case ENG_System.ButtonEquivalent.GO_UI:
                    // For the bS interface a UI-side GO only clears the COM buffer, without a
                    // system restart.
                    if (DAT_Global.CurrentSetting.SelectedHwInterface != it.rr.bS())
                    {
                        DAT_Global.SRSsys.SysRestart();
                    }
                    else
                    {
                        DAT_Global.SRSsys.ComClear();
                    }
                    DAT_Global.PracticeRunning = true;
                    BtnGo.Content = DAT_Global.dict[it.rr.eX()].ToString();
                    BtnGo.IsChecked = true;
                    break;
                case ENG_System.ButtonEquivalent.STATUS:
                    // Drivers are rotated first and the views are reset a second time, so the name
                    // labels show the rotated lanes.
                    RotateDrivers();
                    if (reset)
                    {
                        ResetView(true);
                        RankInit(true);
                    }
                    break;
                case ENG_System.ButtonEquivalent.GO:
                case ENG_System.ButtonEquivalent.NEW_TURN:
                    DAT_Global.SRSsys.SysRestart();
                    DAT_Global.PracticeRunning = true;
                    BtnGo.Content = DAT_Global.dict[it.rr.eX()].ToString();
                    BtnGo.IsChecked = true;
                    break;
                case ENG_System.ButtonEquivalent.STOP:
                    DAT_Global.SRSsys.SysStop();
                    DAT_Global.PracticeRunning = false;
                    BtnGo.Content = DAT_Global.dict[it.rr.ex()].ToString();
                    BtnPause.Content = DAT_Global.dict[it.rr.eY()].ToString();
                    BtnPause.IsChecked = false;
                    break;
                case ENG_System.ButtonEquivalent.TIME:
                case ENG_System.ButtonEquivalent.NONE:
                    break;
                case ENG_System.ButtonEquivalent.SERIAL:
                case ENG_System.ButtonEquivalent.AUX:
                default:
                    DAT_Global.SRSsys.SysRestart();
                    DAT_Global.PracticeRunning = true;
                    break;
            }

            // On the first start the typed number of turns is committed and the field is locked.
            // After that, every request except STOP counts as one more turn.
            if (StatusUC.TotalTurns.IsReadOnly == false)
            {
                if (int.TryParse(StatusUC.TotalTurns.Text, out int turns))
                    DAT_Global.PractTurns = turns;
                StatusUC.TotalTurns.IsReadOnly = true;
                StatusUC.TotalTurns.Foreground = new SolidColorBrush(Colors.DarkGray);

            }
            else if (tmpSysArgs.Data != ENG_System.ButtonEquivalent.STOP)
            {
                DAT_Global.PractTurns++;
            }
            StatusUC.rotation = false;
            StatusUC.Update(new DateTime(0), DAT_Global.PractTurns, DAT_Global.PracticeRunning);
        }
        /// <summary>
        /// Saves only lanes that have accumulated time (ProgrTime &gt; 0), and only when PractSave
        /// is enabled.
        /// </summary>
        private void SaveDataPractice()
        {
            for (int idx = 0; idx < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; idx++)
            {
                if (DAT_Global.CurrentSetting.PractSave)
                {
                    if (drv_UC[idx].ProgrTime.TimeOfDay.TotalMilliseconds > 0)
                    {
                        DAT_Global.Log.Save_Pract_Lane(drv_UC[idx]);
                    }
                }
            }
        }
        /// <summary>
        /// Clears each lane control when reset is true, and writes driver names and tags from the
        /// heat whose Lane equals the control index. Lanes without a heat or driver get blank names
        /// and the it.rr.h() tag, which EzLapLane treats as free.
        /// </summary>
        private void ResetView(bool reset)
        {
            for (int idx = 0; idx < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; idx++)
            {
                if (reset)
                {
                    drv_UC[idx].Reset();
                }
                if (idx < PractEng.ThisRaceHeat.Count)
                {
                    Heat tmpRaceHeat = PractEng.ThisRaceHeat.Find(x => x.Lane == idx);
                    if (tmpRaceHeat?.Driver != null)
                    {
                        drv_UC[idx].LoadName(tmpRaceHeat.Driver.Name, tmpRaceHeat.Driver.Family);
                        drv_UC[idx].Tag = tmpRaceHeat.Driver.Tag ?? it.rr.h();
                    }
                    else
                    {
                        drv_UC[idx].LoadName(it.rr.l(), it.rr.l());
                        drv_UC[idx].Tag = it.rr.h();
                    }
                }
                else
                {
                    drv_UC[idx].LoadName(it.rr.l(), it.rr.l());
                    drv_UC[idx].Tag = it.rr.h();
                }
            }

            if (PractEng.ThisRaceHeat.Count > 0)
            {
                // Builds a three-line "next in" list. While waiting drivers remain past the N
                // track lanes it shows them (heats N, N+1, ...); after that it shows lanes N−1,
                // N−2 and so on. For example, N = 4 with 5 heats shows heats 4, 3 and 2.
                List<LbxItem> NextIn = new List<LbxItem>();
                int remainList = 1;
                for (int idx2 = 0; idx2 < 3; idx2++)
                {
                    LbxItem tmpLstbx = new LbxItem();
                    int nextOne = (idx2 + DAT_Global.CurrentSetting.RaceTrack.LaneNumber) < PractEng.ThisRaceHeat.Count
                        ? (idx2 + DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
                        : (DAT_Global.CurrentSetting.RaceTrack.LaneNumber - remainList++);

                    tmpLstbx.Column1 = (idx2 + 1).ToString();
                    Heat tmpRaceHeat = PractEng.ThisRaceHeat.Find(x => x.Lane == nextOne);
                    tmpLstbx.Column2 = tmpRaceHeat?.Driver != null
                        ? tmpRaceHeat.Driver.Family + it.rr.V() + tmpRaceHeat.Driver.Name
                        : it.rr.l();
                    NextIn.Add(tmpLstbx);
                }

                Action nextInAction = () =>
                {
                    LBX_Next.ItemsSource = NextIn;
                    LBX_Next.Items.Refresh();
                };

                if (Dispatcher.CheckAccess())
                {
                    nextInAction();
                }
                else
                {
                    Dispatcher.Invoke(nextInAction);
                }
            }
        }
        /// <summary>
        /// Input is rejected when the typed text matches the it.rr.do() pattern, because Handled =
        /// true stops the character from reaching the box.
        /// </summary>
        private void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            Regex tmp = new Regex(it.rr.@do());
            e.Handled = tmp.IsMatch(e.Text);
        }
        /// <summary>
        /// Toggles the host window between maximized and normal.
        /// </summary>
        private void Window_resize(object sender, RoutedEventArgs e)
        {
            Window Par = Window.GetWindow(this);
            if (Par.WindowState == WindowState.Maximized)
            {
                Par.WindowState = WindowState.Normal;
            }
            else
            {
                Par.WindowState = WindowState.Maximized;
            }
        }
        private void Window_Iconize_Click(object sender, RoutedEventArgs e)
        {
            Window Par = Window.GetWindow(this);
            Par.WindowState = WindowState.Minimized;
        }
        /// <summary>
        /// The button's own label is the toggle state: when it shows the idle label (ex) the click
        /// sends GO, otherwise STOP. Restart then sets the final labels.
        /// </summary>
        private void BTN_Go_Click(object sender, RoutedEventArgs e)
        {
            ENG_System.SysEventArgs ev;
            if (BtnGo.Content.ToString() == DAT_Global.dict[it.rr.ex()].ToString())
            {
                BtnGo.Content = DAT_Global.dict[it.rr.eX()].ToString();
                ev = new ENG_System.SysEventArgs(new Datatransporter(), ENG_System.ButtonEquivalent.GO);
            }
            else
            {
                BtnGo.Content = DAT_Global.dict[it.rr.ex()].ToString();
                ev = new ENG_System.SysEventArgs(new Datatransporter(), ENG_System.ButtonEquivalent.STOP);
            }
            Dispatcher.Invoke(new Action(() => { Restart(sender, ev); }), DispatcherPriority.Normal);
        }
        private void BTN_Pause_Click(object sender, RoutedEventArgs e)
        {
            // Swaps between the two pause labels, while SysPause is sent on every click.
            if (BtnPause.Content.ToString() == DAT_Global.dict[it.rr.eY()].ToString())
            {
                BtnPause.Content = DAT_Global.dict[it.rr.ey()].ToString();
            }
            else
            {
                BtnPause.Content = DAT_Global.dict[it.rr.eY()].ToString();
            }
            DAT_Global.SRSsys.SysPause();
        }
        private void BTN_Show_Menu_Click(object sender, RoutedEventArgs e)
        {
            if (GridHidden.Visibility == System.Windows.Visibility.Visible)
            {
                GridHidden.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                GridHidden.Visibility = System.Windows.Visibility.Visible;
            }
        }
        private void BTN_Show_Next_Click(object sender, RoutedEventArgs e)
        {
            if (LBX_Next.Visibility == System.Windows.Visibility.Visible)
            {
                LBX_Next.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                LBX_Next.Visibility = System.Windows.Visibility.Visible;
            }
        }
        private void BTN_Clear_Click(object sender, RoutedEventArgs e)
        {
            ResetView(true);
            RankInit(true);
        }
        /// <summary>
        /// Loads a driver list from XML into PractEng.ThisRaceHeat. Drivers are looked up in
        /// TeamList for a team race, or in ElencoDriver otherwise. Unknown drivers are reported and
        /// skipped, so lane numbers stay contiguous from 0.
        /// </summary>
        private void BTN_Driver_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = it.rr.Dg()
            };
            if (Directory.Exists(DAT_Global.CurrentSetting.RootDirCategory))
            {
                dlg.InitialDirectory = DAT_Global.CurrentSetting.RootDirCategory;
            }

            dlg.RestoreDirectory = true;
            if (dlg.ShowDialog() == true)
            {
                ENG_Serialization ser = new ENG_Serialization();
                var tmpRace = ser.LoadXML<List<DAT_Driver_in_Race>>(dlg.FileName);
                if (tmpRace == null)
                {
                    System.Windows.MessageBox.Show(it.rr.eZ(), it.rr.aj(), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                // The previous assignments are cleared before the file is validated. If no driver
                // is found, the heats stay empty and the view is not refreshed.
                PractEng.ThisRaceHeat.Clear();
                int laneIdx = 0;
                // The list counts as a team race as soon as any entry has more than one team
                // driver.
                bool IsTeamRace = tmpRace.Any(d => d.TeamDrivers != null && d.TeamDrivers.Count > 1);
                foreach (DAT_Driver_in_Race tmpDrv in tmpRace)
                {
                    int isDriverInRace = IsTeamRace
                         ? DAT_Global.TeamList.FindIndex(x => x.ID == tmpDrv.ID_Driver)
                         : DAT_Global.ElencoDriver.FindIndex(x => x.ID == tmpDrv.ID_Driver);
                    if (isDriverInRace != -1)
                    {
                        Heat tmpHeat = new Heat()
                        {
                            Driver = tmpDrv,
                            Lane = laneIdx++
                        };
                        PractEng.ThisRaceHeat.Add(tmpHeat);
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(it.rr.dn() + tmpDrv.Name + it.rr.V() + tmpDrv.Family + it.rr.dO(), it.rr.dL(), MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                // Pads the list with blank drivers up to the lane count. This means Count >=
                // LaneNumber whenever a list is loaded, which RotateDrivers and ResetView rely on
                // for lane lookups.
                if (PractEng.ThisRaceHeat.Count > 0)
                {
                    while (PractEng.ThisRaceHeat.Count < DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
                    {
                        DAT_Driver_in_Race tmpDrv = new DAT_Driver_in_Race();
                        tmpDrv.Init();
                        Heat tmpHeat = new Heat()
                        {
                            Driver = tmpDrv,
                            Lane = PractEng.ThisRaceHeat.Last().Lane + 1
                        };
                        PractEng.ThisRaceHeat.Add(tmpHeat);
                    }
                    LBX_Next.Visibility = System.Windows.Visibility.Visible;
                    ResetView(true);
                    RankInit(true);
                }
            }
        }

        /// <summary>
        /// Moves drivers one step through the heats, while each heat keeps its Lane number. With
        /// more heats than lanes, the driver in the last track lane goes to the back of the queue
        /// and the first waiting driver enters lane 0.
        /// </summary>
        public void RotateDrivers()
        {
            if (PractEng.ThisRaceHeat.Count > 0)
            {
                // drvFromPar is the driver in the last track lane (index N−1), and drvToPar is the
                // first waiting driver (index N). With no queue, both are simply the last heat.
                DAT_Driver_in_Race drvFromPar = PractEng.ThisRaceHeat[(PractEng.ThisRaceHeat.Count > DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
                   ? (DAT_Global.CurrentSetting.RaceTrack.LaneNumber - 1)
                   : (PractEng.ThisRaceHeat.Count - 1)].Driver;

                DAT_Driver_in_Race drvToPar = PractEng.ThisRaceHeat[(PractEng.ThisRaceHeat.Count > DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
                    ? (DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
                    : (PractEng.ThisRaceHeat.Count - 1)].Driver;

                //Rotation del numero di pista
                if (PractEng.ThisRaceHeat.Count > DAT_Global.CurrentSetting.RaceTrack.LaneNumber) //rotazione a numero pista variabile
                {
                    // Example with N = 2 and heats [A, B, C, D]: the lane shift gives [C, A, …],
                    // the queue shift moves D forward, and B goes to the end, giving [C, A, D, B].
                    for (int i = DAT_Global.CurrentSetting.RaceTrack.LaneNumber - 1; i > 0; i--)
                    {
                        PractEng.ThisRaceHeat[i].Driver = PractEng.ThisRaceHeat[i - 1].Driver;
                    }
                    PractEng.ThisRaceHeat[0].Driver = drvToPar;

                    for (int idx = DAT_Global.CurrentSetting.RaceTrack.LaneNumber; idx < PractEng.ThisRaceHeat.Count - 1; idx++)
                    {
                        PractEng.ThisRaceHeat[idx].Driver = PractEng.ThisRaceHeat[idx + 1].Driver;
                    }
                    PractEng.ThisRaceHeat[PractEng.ThisRaceHeat.Count - 1].Driver = drvFromPar;
                }
                else //rotazione a numero pista fisso
                {
                    // With no waiting drivers this is a cyclic shift: [A, B, C] becomes [C, A, B].
                    for (int i = PractEng.ThisRaceHeat.Count - 1; i > 0; i--)
                    {
                        PractEng.ThisRaceHeat[i].Driver = PractEng.ThisRaceHeat[i - 1].Driver;
                    }
                    PractEng.ThisRaceHeat[0].Driver = drvFromPar;
                }
            }
        }

        /// <summary>
        /// Maps a message's RxMessage to a lane by matching lane Tags. A message not seen before
        /// claims the first lane whose Tag is it.rr.h(), which sets RxLane to that 1-based lane and
        /// RxLaps to 1. The return value is the label used as the driver name.
        /// </summary>
        public string EzLapLane(Datatransporter TmpRx)
        {
            string ret = it.rr.ez();
            if (TmpRx.RxMessage != null && TmpRx.RxMessage != it.rr.h())
            {
                int idx = System.Array.FindIndex(drv_UC, x => x.Tag?.ToString() == TmpRx.RxMessage);
                if (idx < 0)
                {
                    int i = 0; //lane
                    foreach (var obj in drv_UC)
                    {
                        i++;
                        if (obj.Tag == it.rr.h())
                        {
                            obj.Tag = TmpRx.RxMessage;
                            TmpRx.RxLane = i;
                            TmpRx.RxLaps = 1;
                            idx = i;
                            break;
                        }
                    }
                    // The lane number is returned when a lane was claimed; if none was free, idx
                    // stays −1 and that is returned.
                    ret = idx.ToString();
                }
                else
                {
                    // Runs on the UI thread because it reads the lane's family label. The label is
                    // returned unless it equals it.rr.h(); in that case the 1-based lane number is
                    // returned.
                    Dispatcher.Invoke(new Action(() =>
                    {
                        TmpRx.RxLane = TmpRx.RxLane = ++idx;
                        if (drv_UC[idx - 1].LBL_Family.Content.ToString() != it.rr.h())
                        {
                            ret = drv_UC[idx - 1].LBL_Family.Content.ToString();
                        }
                        else
                        {
                            ret = idx.ToString();
                        }
                    }));
                }
                return ret;
            }
            return ret;
        }

        /// <summary>
        /// Rejects typed characters that match the it.rr.DN() pattern in the rotation box.
        /// </summary>
        private void PreviewRot(object sender, TextCompositionEventArgs e)
        {
            Regex tmp = new Regex(it.rr.DN());
            e.Handled = tmp.IsMatch(e.Text);
        }

        /// <summary>
        /// Parses the text as 1-based lanes separated by '-' and stores them 0-based. For example,
        /// "1-3-2-4" gives [0, 2, 1, 3]. A single entry leaves the sequence empty. On a bad entry,
        /// the values parsed before it are kept: "1-x-3" leaves [0].
        /// </summary>
        private void TB_LaneRotationChanged(object sender, TextChangedEventArgs e)
        {
            DAT_Global.CurrentSetting.RaceTrack.LaneRotationSequence?.Clear();
            var seq = TB_LaneRotation.Text.TrimEnd('-').Split('-');
            if (seq.Length > 1)
            {
                try
                {
                    foreach (var item in seq)
                    {
                        DAT_Global.CurrentSetting.RaceTrack.LaneRotationSequence.Add(Convert.ToInt16(item) - 1);
                    }
                }
                catch { }
            }
        }
        #endregion
    }
}

/*
 * Runs a practice session on a multi-lane track in a WPF control. It builds one lane tile per lane
 * in a grid and listens to three events of the shared DAT_Global.SRSsys object. Hardware packets
 * go through the engine's Interpreter and then UIupdate, which updates the tiles and the status
 * control and rebuilds the three ranking lists through RefreshRank. Button clicks, status-control
 * changes and automatic rotation ticks all go through Restart, which starts or stops the system
 * and counts turns. The state shared here is the lane-indexed tile array, the StringRank row list
 * and the driver order in PractEng.ThisRaceHeat, which RotateDrivers shifts. BTN_Close_Click
 * detaches the event handlers.
 */
using ArduinoUploader.Hardware;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace NORRELIX
{
    /// <summary>
    /// Interaction logic for Frm_Pan_Pract_V2.xaml
    /// </summary>
    public partial class Pan_V2_Pract : UserControl
    {
        /// <summary>
        /// Kept so that closing without a parent form can hand this dock back to the home panel
        /// through ChangePanel.
        /// </summary>
        private DockPanel Par;
        /// <summary>
        /// Sized from the lane count when the control is created. Every lookup uses the lane number
        /// minus one, so lane 1 is drv_UC[0].
        /// </summary>
        private readonly UC_V2_Pract[] drv_UC = new UC_V2_Pract[DAT_Global.CurrentSetting.RaceTrack.LaneNumber];
        /// <summary>
        /// Shows elapsed time, turn count and running state. The constructor places it in
        /// GridStatus and routes its ChangeDone event to Restart.
        /// </summary>
        private readonly UC_V2_TurnTime StatusUC = new UC_V2_TurnTime();
        /// <summary>
        /// Passed to every Interpreter call. Its ThisRaceHeat list holds the loaded driver order,
        /// and each entry's Lane value is the tile index that ResetView matches against.
        /// </summary>
        private ENG_Race PractEng = new ENG_Race() { ThisRaceDrivers = new List<DAT_Driver_in_Race>(), ThisRaceHeat = new List<Heat>() };

        /// <summary>
        /// Row 0 is always the header row. RefreshRank replaces this list with a new sorted copy
        /// for each ranking, so each list box ends up bound to its own list instance.
        /// </summary>
        private List<LbxItem> StringRank;
        /// <summary>
        /// When this is non-null, the close button closes this form instead of switching the dock
        /// back to the home panel.
        /// </summary>
        readonly Frm_PanOut Parent_Frm;

        public Pan_V2_Pract(ref DockPanel Parent_Dock, Frm_PanOut Parent)
        {
            InitializeComponent();

            // These handlers stay attached to the shared system object until BTN_Close_Click
            // removes them. ReleaseListener can remove DataReady on its own.
            DAT_Global.SRSsys.DSx00_tick += DSx00Tick;
            DAT_Global.SRSsys.AutoRot_tick += AutoRotTick;
            DAT_Global.SRSsys.DataReady += LocalDatareceived;

            Par = Parent_Dock;
            Parent_Frm = Parent;

            // Starts in the connected but not running state, so the first GO runs through Restart
            // from a stopped state.
            DAT_Global.stato = DAT_Global.RaceStatus.Connected;
            DAT_Global.PracticeRunning = false;

            // With the serial interface, tiles get an empty Tag, which EzLapLane treats as a free
            // slot to claim for a new transponder message. Other interfaces label each tile with a
            // fixed text plus its lane number.
            if (DAT_Global.CurrentSetting.SelectedHwInterface == Ref.SerialHwName)
                SetupNORRELIX_V2(true);
            else
            {
                SetupNORRELIX_V2(false);
            }

            GridStatus.Children.Add(StatusUC);

            // Restart casts its argument to SysEventArgs, so ChangeDone must deliver that type.
            StatusUC.ChangeDone += Restart;
            // DateTime(0) stands for zero elapsed time throughout this control.
            StatusUC.Update(new DateTime(0), DAT_Global.PractTurns, DAT_Global.PracticeRunning);

            SW_Power.Init(false);

            // The power switch is shown only for the serial and EzLap interfaces, and the serial
            // interface also restarts the race at once. Any other interface keeps the visibility
            // set in the markup.
            switch (DAT_Global.CurrentSetting.SelectedHwInterface)
            {
                case var @case when @case == Ref.SerialHwName:
                    {
                        LBL_Pow.Visibility = Visibility.Visible;
                        SW_Power.Visibility = Visibility.Visible;
                        DAT_Global.SRSsys.SysRestartRace();
                        break;
                    }

                case var case1 when case1 == Ref.EzLapHwName:
                    {
                        LBL_Pow.Visibility = Visibility.Visible;
                        SW_Power.Visibility = Visibility.Visible;
                        break;
                    }

                case var case2 when case2 == Ref.NorrelixV1HwName:
                    {
                        LBL_Pow.Visibility = Visibility.Hidden;
                        SW_Power.Visibility = Visibility.Hidden;
                        break;
                    }
            }

            // One list is bound to all three list boxes here. RefreshRank later rebinds each box
            // to its own sorted copy.
            StringRank = new List<LbxItem>();
            RankInit(true);
            LBX_Rank.ItemsSource = StringRank;
            LBX_Aver.ItemsSource = StringRank;
            LBX_BestS.ItemsSource = StringRank;

            // A click anywhere moves focus to the pause button, so a Space press then reaches it.
            this.MouseDown += (sender, e) =>
            {
                BtnPause.Focus();
            };

            this.PreviewKeyDown += (sender, e) =>
            {
                // Handled stays false so the Space key goes on to BtnPause once it has focus,
                // which makes Space act as pause.
                if (e.Key == Key.Space)
                {
                    e.Handled = false;
                    BtnPause.Focus();
                }
            };
            DataContext = DAT_Global.CurrentSetting;
            // The rotation sequence is stored zero-based but shown one-based, so a stored {0, 2,
            // 1} appears as 1, 3, 2 joined by the list separator. The change handler is attached
            // only after this text is set, so the initial fill does not clear and reparse the
            // sequence.
            TB_LaneRotation.Text = string.Join(Ref.ListSep, DAT_Global.CurrentSetting.RaceTrack.LaneRotationSequence.Select(x=>(x+1).ToString()));
            TB_LaneRotation.TextChanged += TB_LaneRotationChanged;
        }
        /// <summary>
        /// Lays out the lane tiles in a grid of equal star rows and columns. Automatic division
        /// uses one row for up to 4 lanes, two rows up to 16, three rows up to 24 and four rows
        /// above that, with columns rounded up. For example, 10 lanes give 2 rows of 5 and 18 lanes
        /// give 3 rows of 6. Manual mode takes the configured column count (at least 1) and rounds
        /// the rows up, so 7 lanes in 3 columns give 3 rows, with one tile in the last row.
        /// </summary>
        private void SetupNORRELIX_V2(bool noTag)
        {
            UserContainer.RowDefinitions.Clear();
            UserContainer.ColumnDefinitions.Clear();
            UserContainer.Children.Clear();
            int tot = DAT_Global.CurrentSetting.RaceTrack.LaneNumber;
            int rows = tot;
            int cols = 1;

            if (DAT_Global.CurrentSetting.PractLanesViewAutoDivision)
            {
                if (tot <= 4)
                {
                    rows = 1; cols = tot;

                }
                else if (tot <= 16)
                {
                    rows = 2; cols = (int)Math.Ceiling((float)tot / 2);
                }
                else if (tot <= 24)
                {
                    rows = 3; cols = (int)Math.Ceiling((float)tot / 3);
                }
                else 
                {
                    rows = 4; cols = (int)Math.Ceiling((float)tot / 4);
                }
            }   
            else
            {
                cols = Math.Max(1,DAT_Global.CurrentSetting.PractLanesViewCols);
                rows = (int)Math.Ceiling((float)tot / cols);
            }

            for (int i = 0; i < rows; i++)
            {
                UserContainer.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(1, GridUnitType.Star) });
            }
            for (int i = 0; i < cols; i++)
            {
                UserContainer.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            }
            for (int i = 0; i < tot; i++)
            {
                // noTag leaves the Tag empty so EzLapLane can assign transponder messages to tiles
                // later.
                drv_UC[i] = new UC_V2_Pract() { Tag = noTag ? string.Empty : DAT_Global.dict[TKn.NorrelixV2H] + " " + (i+1),
                    ProgrTime = new DateTime(0), AveBest = new DateTime(0) };
                // Lane colours repeat through the colour list by modulo. With 4 colours, the tile
                // at index 5 takes colour 1.
                drv_UC[i].ChangeBG((i + 1), DAT_Global.CurrentSetting.RaceTrack.Color_Lane[i% DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count]);
                // A tile can ask for a full ranking rebuild on its own.
                drv_UC[i].CallRefresh += (sender, e) => { RefreshRank(); };
            }
            for (int i = 0; i < tot; i++)
            {
                // Tiles are placed row by row. With 5 columns, index 7 lands in row 1, column 2.
                int currentRow = (int)i / cols;
                int currentCol = i % cols;
                UserContainer.Children.Add(drv_UC[i]);
                Grid.SetColumn(drv_UC[i], currentCol);
                Grid.SetRow(drv_UC[i], currentRow);

            }

        }

        /// <summary>
        /// Handles the automatic rotation cycle. ROTATE only switches the status control into
        /// transfer mode. CHANGE_DRIVERS rotates the drivers and clears the tiles and rankings.
        /// NEW_TURN restarts the session the same way as GO. Any other value is ignored.
        /// </summary>
        private void AutoRotTick(object sender, ENG_System.SysEventArgs e)
        {
            if (e.Data == ENG_System.ButtonEquivalent.ROTATE)
            {
                StatusUC.SetTransferMode();
            }
            else if (e.Data == ENG_System.ButtonEquivalent.CHANGE_DRIVERS)
            {
                RotateDrivers();
                ResetView(true);
                RankInit(true);
            }
            else if (e.Data == ENG_System.ButtonEquivalent.NEW_TURN)
            { 
                // Restart changes BtnGo, so it runs on the UI thread.
                Dispatcher.Invoke(() => { Restart(this, e); }, System.Windows.Threading.DispatcherPriority.Normal);
            }
        }

        /// <summary>
        /// A periodic system tick goes through the interpreter in practice mode, with a zero
        /// previous time and no driver id, and then updates the UI like any other packet.
        /// </summary>
        private void DSx00Tick(object sender, ENG_System.SysEventArgs e)
        {
            DAT_Global.SRSsys.Interpreter(e.RxData, new DateTime(0), string.Empty, Datatransporter.RxStates.TIMEPRA, PractEng);
            UIupdate(e.RxData);
        }

        /// <summary>
        /// Detaches only the data handler. The two tick handlers stay attached until
        /// BTN_Close_Click.
        /// </summary>
        public void ReleaseListener()
        {
            DAT_Global.SRSsys.DataReady -= LocalDatareceived;
        }

        /// <summary>
        /// Resolves the lane and the driver id for an incoming packet, then hands it to the
        /// interpreter and UIupdate. Any exception is swallowed, so a packet whose lane does not
        /// index a tile is dropped without a message.
        /// </summary>
        private void LocalDatareceived(object sender, ENG_System.SysEventArgs e)
        {
            try
            {
                string driver_id = string.Empty;
                    DateTime preLastlaptime = new DateTime();
                if (DAT_Global.CurrentSetting.SelectedHwInterface == Ref.SerialHwName)
                {
                    // EzLapLane may set RxLane by claiming a free tile. The lap number is then
                    // always replaced with the tile's recorded lap count plus one, which overrides
                    // the 1 that EzLapLane sets for a new tag.
                    driver_id = EzLapLane(e.RxData); 
                    e.RxData.RxLaps = Convert.ToInt32(drv_UC[e.RxData.RxLane - 1].TLaps.Count + 1);
                    if (e.RxData.RxState == Datatransporter.RxStates.LAPS)
                    {
                        
                        // These packets carry an absolute passing time, so the lap time is the
                        // difference from the previous passing. For example, 00:01:10.500 followed
                        // by 00:01:24.000 gives a 13.5 s lap. The first lap keeps its raw time.
                        // The difference is turned into a string and parsed back, so the lap time
                        // sits in the time-of-day part of the result.
                        preLastlaptime = drv_UC[e.RxData.RxLane - 1].EzLapLastLapTime;
                        drv_UC[e.RxData.RxLane - 1].EzLapLastLapTime = e.RxData.RxTime;
                        if (e.RxData.RxLaps > 1)
                        {
                            e.RxData.RxTime = DateTime.Parse(e.RxData.RxTime.Subtract(preLastlaptime) .ToString());
                        }
                    }
                    // The stored passing time is used only for the subtraction above. The
                    // interpreter still receives the tile's own time.
                    preLastlaptime = drv_UC[e.RxData.RxLane - 1].getTime();
                }
                else
                {
                    // For other interfaces, the lane comes from the packet and the driver id is
                    // the tile's name for that lane.
                    preLastlaptime = drv_UC[e.RxData.RxLane - 1].getTime();
                    driver_id = drv_UC[e.RxData.RxLane - 1].GetName(e.RxData.RxLane);
                }
                DAT_Global.SRSsys.Interpreter(e.RxData, preLastlaptime, driver_id, Datatransporter.RxStates.TIMEPRA, PractEng);
                UIupdate(e.RxData);
            }
            catch { }
        }
        /// <summary>
        /// Applies one interpreted packet to the UI. GO restarts unless a rotation is in progress.
        /// END and ABORT clear the rotation, reset the Go button and save the lanes. TIME refreshes
        /// the clock. LAPS, only while practice is running, updates the tile, adds the lap to the
        /// lane's total, optionally sends it over UDP and reranks. Any other state does nothing.
        /// </summary>
        public void UIupdate(Datatransporter tmpRx)
        {
            switch (tmpRx.RxState)
            {
                case Datatransporter.RxStates.GO:
                    {
                        // While the status control is rotating drivers, a GO from the hardware
                        // does not restart the session.
                        if (!StatusUC.rotation)
                        {
                            Dispatcher.Invoke(() => { Restart(this, new ENG_System.SysEventArgs(tmpRx, ENG_System.ButtonEquivalent.GO_UI)); }, System.Windows.Threading.DispatcherPriority.Normal);
                        }
                        break;
                    }

                case Datatransporter.RxStates.END:
                case Datatransporter.RxStates.ABORT:
                    {
                        StatusUC.rotation = false;
                        StatusUC.Update(tmpRx.RxTime, DAT_Global.PractTurns, DAT_Global.PracticeRunning);
                        Dispatcher.Invoke(() =>
                        {
                            // The button caption doubles as the running flag. It is compared with
                            // the localised stop text to see whether a session was active.
                            if (BtnGo.Content.ToString() == DAT_Global.dict[TKn.s_StopBtn].ToString())
                            {
                                BtnGo.Content = DAT_Global.dict[TKn.s_GoBtn].ToString();
                                BtnGo.IsChecked = false;
                            }
                            // Saving happens on every END or ABORT, whether or not the button
                            // still showed Stop.
                            SaveDataPractice();
                        });
                        break;
                    }

                case Datatransporter.RxStates.TIME:
                    {
                        StatusUC.Update(tmpRx.RxTime, DAT_Global.PractTurns, DAT_Global.PracticeRunning);
                        break;
                    }

                case Datatransporter.RxStates.LAPS:
                    {
                        if (DAT_Global.PracticeRunning)
                        {
                            drv_UC[tmpRx.RxLane - 1].Update(tmpRx.RxTime, tmpRx.RxBest);
                            // ProgrTime is a running sum of lap times counted from DateTime(0).
                            // Laps of 12.0 s and 11.5 s make 23.5 s. RefreshRank uses it to work
                            // out the average.
                            drv_UC[tmpRx.RxLane - 1].ProgrTime += tmpRx.RxTime.TimeOfDay;

                            if (DAT_Global.CurrentSetting.UseUDP)
                            {
                                // The message is the lane, the lap count, the formatted lap time,
                                // then 1 if it is a best lap or 0 if not.
                                DAT_Global.udp.SendString($"L{tmpRx.RxLane} laps {tmpRx.RxLaps} {DAT_Global.Log.PrintDatetime(tmpRx.RxTime)} {(tmpRx.RxBest ? 1 : 0)}");
                            }
                            RefreshRank();
                        }
                        break;
                    }

            }
        }
        /// <summary>
        /// Rebuilds StringRank, starting with the localised header row, whose Column7 caption
        /// embeds the AveLaps setting. With contentInit true, it adds one row per lane from the
        /// tiles and rebinds all three list boxes on the UI thread. With false, it leaves only the
        /// header for RefreshRank to fill.
        /// </summary>
        public void RankInit(bool contentInit)
        {
            StringRank.Clear();
            // The header's sort keys are DateTime(0), so its time of day is zero and it sorts
            // ahead of every lane row in all three rankings.
            LbxItem item = new LbxItem()
            {
                Column1 = DAT_Global.dict[TKn.s_Pos].ToString(),
                Column2 = DAT_Global.dict[TKn.s_Lane].ToString(),
                Column3 = DAT_Global.dict[TKn.s_Best].ToString(),
                Column5 = DAT_Global.dict[TKn.s_AverageAll].ToString(),
                Column7 = Ref.zCalc + DAT_Global.CurrentSetting.AveLaps + Ref.bAve,
                Col4 = new DateTime(0),
                Col6 = new DateTime(0),
                Col8 = new DateTime(0)
            };
            StringRank.Add(item);

            if (contentInit)
            {
                for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
                {
                    LbxItem drv = new LbxItem()
                    {
                        Column1 = Ref.ListSep,
                        Column2 = Ref.bLane + (i + 1).ToString(Ref.Dis0) + Ref.sp2,
                        Column3 = Ref.ListSep,
                        Col4 = drv_UC[i].Best,
                        Col6 = drv_UC[i].ProgrTime,
                        Column5 = Ref.ListSep,
                        Col8 = drv_UC[i].AveBest,
                        Column7 = Ref.ListSep
                    };
                    StringRank.Add(drv);
                }

                Dispatcher.Invoke(() =>
                {
                    LBX_Rank.ItemsSource = StringRank;
                    LBX_Rank.Items.Refresh();

                    LBX_Aver.ItemsSource = StringRank;
                    LBX_Aver.Items.Refresh();

                    LBX_BestS.ItemsSource = StringRank;
                    LBX_BestS.Items.Refresh();
                });
            }
        }
        /// <summary>
        /// Builds one row per lane and produces three orderings: best lap (Col4), average lap
        /// (Col6) and the tile's AveBest value (Col8). A lane with no value for a key gets
        /// DateTime.MaxValue, so it sorts last and shows the list separator instead of a time.
        /// </summary>
        private void RefreshRank()
        {
            RankInit(false);

            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
            {
                LbxItem drv = new LbxItem
                {
                    Column1 = Ref.ListSep,
                    Column2 = Ref.bLane + (i + 1).ToString(Ref.Dis0)
                };
                DateTime drv_best;
                if (drv_UC[i].Best.TimeOfDay.TotalMilliseconds != 0 )
                {
                    drv.Col4 = drv_UC[i].Best;
                    drv.Column3 = DAT_Global.Log.PrintDatetime(drv.Col4);
                }
                else
                {
                    drv_best = DateTime.MaxValue;
                    drv.Col4 = new DateTime(drv_best.Ticks);
                    drv.Column3 = Ref.ListSep;
                }

                drv_best = drv_UC[i].ProgrTime;
                // The average leaves out the first lap. It is (total minus first lap) divided by
                // (lap count minus one). For laps of 15.0, 12.0 and 11.0 s with a total of 38.0 s,
                // that gives 23.0 / 2 = 11.5 s. When the total does not exceed the first lap, no
                // average is shown.
                if ( (drv_best.TimeOfDay.TotalMilliseconds != 0) && (drv_best.TimeOfDay.TotalMilliseconds > drv_UC[i].TLaps[0].TimeOfDay.TotalMilliseconds))
                {
                    drv.Col6 = new DateTime((long)((double)(drv_best.TimeOfDay.Ticks - drv_UC[i].TLaps[0].TimeOfDay.Ticks) / (double)(drv_UC[i].TLaps.Count - 1)));
                    drv.Column5 = DAT_Global.Log.PrintDatetime(drv.Col6);
                }
                else
                {
                    drv_best = DateTime.MaxValue;
                    drv.Col6 = new DateTime(drv_best.Ticks);
                    drv.Column5 = Ref.ListSep;
                }
                if (drv_UC[i].AveBest.TimeOfDay.TotalMilliseconds != 0 )
                {
                    drv.Col8 = drv_UC[i].AveBest;
                    drv.Column7 = DAT_Global.Log.PrintDatetime(drv.Col8);
                }
                else
                {
                    drv_best = DateTime.MaxValue;
                    drv.Col8 = new DateTime(drv_best.Ticks);
                    drv.Column7 = Ref.ListSep;
                }

                StringRank.Add(drv);
            }

            //Sorting 
            StringRank = StringRank.OrderBy(x => x.Col4.TimeOfDay).ToList();
            for (int i = 1; i < StringRank.Count; i++)
            {
                // LbxItem is a struct, so the row is copied, renumbered and written back. Changing
                // the copy alone would leave the list unchanged.
                LbxItem drv = StringRank[i];
                drv.Column1 = i.ToString(Ref.Dis2);
                StringRank[i] = drv;
            }
            Dispatcher.Invoke(() => { LBX_Rank.ItemsSource = StringRank; LBX_Rank.Items.Refresh(); });

            //Sorting 
            StringRank = StringRank.OrderBy(x => x.Col6.TimeOfDay).ToList();
            for (int i = 1; i < StringRank.Count; i++)
            {
                LbxItem drv = StringRank[i];
                drv.Column1 = i.ToString(Ref.Dis2);
                StringRank[i] = drv;
            }
            Dispatcher.Invoke(() => { LBX_Aver.ItemsSource = StringRank; LBX_Aver.Items.Refresh(); });

            //Sorting 
            StringRank = StringRank.OrderBy(x => x.Col8.TimeOfDay).ToList();
            for (int i = 1; i < StringRank.Count; i++)
            {
                LbxItem drv = StringRank[i];
                drv.Column1 = i.ToString(Ref.Dis2);
                StringRank[i] = drv;
            }
            Dispatcher.Invoke(() => { LBX_BestS.ItemsSource = StringRank; LBX_BestS.Items.Refresh(); });
        }

        /// <summary>
        /// Passes the switch's current toggle state to the system's power control.
        /// </summary>
        private void SW_Power_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DAT_Global.SRSsys.TogglePower(SW_Power.Toggled1);
        }

        /// <summary>
        /// Asks for confirmation if the setting requires it, then stops the system timers and
        /// detaches all three event handlers before leaving. A parent form is closed. Without one,
        /// the dock goes back to the home panel.
        /// </summary>
        private void BTN_Close_Click(object sender, RoutedEventArgs e)
        {
            if (DAT_Global.CurrentSetting.ConfirmClose)
            {
                var result = MessageBox.Show(DAT_Global.dict[TKn.s_ExitConfirmation].ToString(), Ref.Attenzione, MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result == MessageBoxResult.No)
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
            else { DAT_Global.SRSsys.ChangePanel(Par, DAT_Global.P_Home, this); }
        }


        /// <summary>
        /// The single start and stop path for buttons, status-control changes and ticks, and its
        /// argument must be a SysEventArgs. After acting on the button equivalent, it handles the
        /// turn count. If the turn box is still editable, its value is committed and the box is
        /// locked. Otherwise every call except STOP adds one turn. The status display is then reset
        /// to zero time, and the tiles and rankings are cleared if ResetOnChange is set.
        /// </summary>
        private void Restart(object sender, EventArgs e)
        {
            var dx = (ENG_System.SysEventArgs)e;
            switch (dx.Data)
            {
                case ENG_System.ButtonEquivalent.GO_UI:
                    {
                        // On the EzLap interface with the Go button already checked, the system is
                        // not restarted again. It is only marked as running.
                        if (DAT_Global.CurrentSetting.SelectedHwInterface != Ref.EzLapHwName || BtnGo.IsChecked == false)
                        {
                            DAT_Global.SRSsys.SysRestart();
                        }
                        DAT_Global.PracticeRunning = true;
                        BtnGo.Content = DAT_Global.dict[TKn.s_StopBtn].ToString();
                        BtnGo.IsChecked = true;
                        break;
                    }
                // STATUS rotates the drivers without starting or stopping, but it still goes
                // through the turn counting below.
                case ENG_System.ButtonEquivalent.STATUS:
                    {
                        RotateDrivers();
                        break;
                    }
                case ENG_System.ButtonEquivalent.GO:
                case ENG_System.ButtonEquivalent.NEW_TURN:
                    {
                        DAT_Global.SRSsys.SysRestart();
                        DAT_Global.PracticeRunning = true;
                        BtnGo.Content = DAT_Global.dict[TKn.s_StopBtn].ToString();
                        BtnGo.IsChecked = true;
                        break;
                    }
                case ENG_System.ButtonEquivalent.STOP:
                    {
                        DAT_Global.SRSsys.SysStop();
                        DAT_Global.PracticeRunning = false;
                        BtnGo.Content = DAT_Global.dict[TKn.s_GoBtn].ToString();
                        BtnPause.Content = DAT_Global.dict[TKn.s_PauseBtn].ToString();
                        BtnPause.IsChecked = false;
                        break;
                    }
                case ENG_System.ButtonEquivalent.SERIAL:
                case ENG_System.ButtonEquivalent.AUX:
                    {
                        DAT_Global.SRSsys.SysRestart();
                        DAT_Global.PracticeRunning = true;
                        break;
                    }
            }

            // Example: the box shows 5 and is editable. GO sets PractTurns to 5 and locks the box,
            // the next NEW_TURN makes it 6, and a STOP leaves it at 6.
            if (!StatusUC.TotalTurns.IsReadOnly)
            {
                // An empty or non-numeric box keeps the current turn count.
                if (int.TryParse(StatusUC.TotalTurns.Text, out int turns))
                    DAT_Global.PractTurns = turns;
                StatusUC.TotalTurns.IsReadOnly = true;
                StatusUC.TotalTurns.Foreground = new SolidColorBrush(Colors.DarkGray);
            }
            else
            {
                if (dx.Data != ENG_System.ButtonEquivalent.STOP)
                    DAT_Global.PractTurns++;
            }
            StatusUC.rotation = false;
            StatusUC.Update(new DateTime(0), DAT_Global.PractTurns, DAT_Global.PracticeRunning);

            if (DAT_Global.CurrentSetting.ResetOnChange)
            {
                ResetView(true);
                RankInit(true);
            }
        }


        /// <summary>
        /// Saves each lane that has collected some lap time, only when practice saving is enabled.
        /// Lanes with no laps are skipped.
        /// </summary>
        private void SaveDataPractice()
        {
            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
            {
                if (DAT_Global.CurrentSetting.PractSave)
                {
                    if (drv_UC[i].ProgrTime.TimeOfDay.TotalMilliseconds > 0)
                    {
                        DAT_Global.Log.Save_Pract_Lane(drv_UC[i]);
                    }
                }
            }
        }
        /// <summary>
        /// Optionally resets each tile, then names it from the heat entry whose Lane equals the
        /// tile index. Tiles beyond the heat list get placeholder names and an empty Tag. If
        /// drivers are loaded, it then fills the upcoming list with up to three names.
        /// </summary>
        private void ResetView(bool reset)
        {
            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
            {
                if (reset) drv_UC[i].Reset();
                if (i < PractEng.ThisRaceHeat.Count)
                {
                    drv_UC[i].LoadName(
                        PractEng.ThisRaceHeat.Find(x => x.Lane == i).Driver.Name,
                            PractEng.ThisRaceHeat.Find(x => x.Lane == i).Driver.Family);
                    drv_UC[i].Tag = PractEng.ThisRaceHeat.Find(x => x.Lane == i).Driver.Tag;

                }
                else
                {
                    drv_UC[i].LoadName(Ref.ListSep, Ref.ListSep);
                    drv_UC[i].Tag = string.Empty;
                }

            }
            if (PractEng.ThisRaceHeat.Count > 0)
            {

                List<LbxItem> StringNext = new List<LbxItem>();
                int countdown = 1;
                for (int i = 0; i < 3; i++)
                {
                    LbxItem tmpStr = new LbxItem();

                    // If more drivers are loaded than there are lanes, this picks the waiting
                    // drivers after the lanes. Otherwise it counts back from the last lane. With 4
                    // lanes and 6 drivers it gives 4, 5, then 3. With 4 lanes and 4 drivers it
                    // gives 3, 2, 1.
                    int nextOne = i + DAT_Global.CurrentSetting.RaceTrack.LaneNumber < PractEng.ThisRaceHeat.Count ? i + DAT_Global.CurrentSetting.RaceTrack.LaneNumber : DAT_Global.CurrentSetting.RaceTrack.LaneNumber- countdown++;
                    // On a one-lane track the count-back reaches -1 on the second pass, so the
                    // list stops after one entry.
                    if (nextOne < 0) break;
                    tmpStr.Column1 = (i + 1).ToString();
                    tmpStr.Column2 = PractEng.ThisRaceHeat.Find(x => x.Lane == nextOne).Driver.Family + " " + PractEng.ThisRaceHeat.Find(x => x.Lane == nextOne).Driver.Name;
                    StringNext.Add(tmpStr);
                }
                LBX_Next.ItemsSource = StringNext;
                LBX_Next.Items.Refresh();
            }
        }



        private void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled to true cancels the typed text, so whatever the pattern matches
            // never reaches the box.
            Regex regex = new Regex(Ref.OnlyNum);  //regex that matches disallowed text
            e.Handled = regex.IsMatch(e.Text);
        }


        /// <summary>
        /// Switches the hosting window between maximised and normal.
        /// </summary>
        private void Window_resize(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(this);
            if (window.WindowState == WindowState.Maximized) { window.WindowState = WindowState.Normal; }
            else { window.WindowState = WindowState.Maximized; }
        }

        private void Window_Iconize_Click(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(this);
            window.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Flips the caption first, then sends GO or STOP through Restart. Which one is chosen
        /// depends only on whether the caption currently equals the localised Go text.
        /// </summary>
        private void BTN_Go_Click(object sender, RoutedEventArgs e)
        {
            ENG_System.SysEventArgs eve;
            if (BtnGo.Content.ToString() == DAT_Global.dict[TKn.s_GoBtn].ToString())
            {
                BtnGo.Content = DAT_Global.dict[TKn.s_StopBtn].ToString();
                eve = new ENG_System.SysEventArgs(new Datatransporter(), ENG_System.ButtonEquivalent.GO);
            }
            else
            {
                BtnGo.Content = DAT_Global.dict[TKn.s_GoBtn].ToString();
                eve = new ENG_System.SysEventArgs(new Datatransporter(), ENG_System.ButtonEquivalent.STOP);
            }
            Dispatcher.Invoke(() => { Restart(sender, eve); }, System.Windows.Threading.DispatcherPriority.Normal);

        }

        /// <summary>
        /// The caption only tracks the pause state, since SysPause is called for both Pause and
        /// Continue. A STOP in Restart puts the caption back to Pause.
        /// </summary>
        private void BTN_Pause_Click(object sender, RoutedEventArgs e)
        {
            if (BtnPause.Content.ToString() == DAT_Global.dict[TKn.s_PauseBtn].ToString())
            {
                BtnPause.Content = DAT_Global.dict[TKn.s_ContinueBtn].ToString();
            }
            else
            {
                BtnPause.Content = DAT_Global.dict[TKn.s_PauseBtn].ToString();
            }

            DAT_Global.SRSsys.SysPause();
        }


        private void BTN_Show_Menu_Click(object sender, RoutedEventArgs e)
        {
            if (GridHidden.Visibility == Visibility.Visible)
            {
                GridHidden.Visibility = Visibility.Collapsed;
            }
            else
            {
                GridHidden.Visibility = Visibility.Visible;
            }
        }
        private void BTN_Show_Next_Click(object sender, RoutedEventArgs e)
        {
            if (LBX_Next.Visibility == Visibility.Visible)
            {
                LBX_Next.Visibility = Visibility.Collapsed;
            }
            else
            {
                LBX_Next.Visibility = Visibility.Visible;
            }

        }

        /// <summary>
        /// Clears the tiles and the rankings without touching the session state or the driver
        /// order.
        /// </summary>
        private void BTN_Clear_Click(object sender, RoutedEventArgs e)
        {
            ResetView(true);
            RankInit(true);
        }
        /// <summary>
        /// Loads a driver list from an XML file into the heat list. If any entry has more than one
        /// team driver, IDs are checked against the team list; otherwise they are checked against
        /// the driver list. Unknown entries are reported and skipped, and accepted ones get
        /// consecutive lane numbers from 0. If fewer drivers are accepted than there are lanes,
        /// placeholder drivers fill the remaining lanes, so 3 drivers on 4 lanes gain one
        /// placeholder at lane 3. If none are accepted, the heat list is left empty and the views
        /// are not refreshed.
        /// </summary>
        private void BTN_Driver_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog()
            {
                Filter = Ref.bCat
            };

            if (Directory.Exists(DAT_Global.CurrentSetting.RootDirCategory))
            {
                dialog.InitialDirectory = DAT_Global.CurrentSetting.RootDirCategory;
            }
            dialog.RestoreDirectory = true;

            if (dialog.ShowDialog() == true)
            {
                ENG_Serialization CatLoader = new ENG_Serialization();
                var dr = CatLoader.LoadXML<List<DAT_Driver_in_Race>>(dialog.FileName);
                if (dr == null)
                {
                    MessageBox.Show(DAT_Global.dict[TKn.s_ErrorNoValidRaces].ToString(), Ref.Errore, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                PractEng.ThisRaceHeat.Clear();
                int lane = 0;
                bool IsTeams = dr.Any(d => d.TeamDrivers != null && d.TeamDrivers.Count > 1);
                foreach (DAT_Driver_in_Race drv in dr)
                {
                    if ((IsTeams ? DAT_Global.TeamList.FindIndex(x => x.ID == drv.ID_Driver) : DAT_Global.ElencoDriver.FindIndex(x => x.ID == drv.ID_Driver)) != -1)
                    {
                        var heat = new Heat { Driver = drv, Lane = lane++ };
                        PractEng.ThisRaceHeat.Add(heat);
                    }
                    else
                    {
                        MessageBox.Show(Ref.Pilota + drv.Name + " " + drv.Family + Ref.NoExist, Ref.ElencoPiloti, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                }
                if (PractEng.ThisRaceHeat.Count > 0)
                {
                    while (PractEng.ThisRaceHeat.Count < DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
                    {
                        DAT_Driver_in_Race drAux = new DAT_Driver_in_Race();
                        drAux.Init();
                        var heat = new Heat { Driver = drAux, Lane = PractEng.ThisRaceHeat.Last().Lane + 1};
                        PractEng.ThisRaceHeat.Add(heat);
                    }
                    LBX_Next.Visibility = Visibility.Visible;
                    ResetView(true);
                    RankInit(true);
                }
            }
        }
        /// <summary>
        /// Moves Driver objects between the fixed heat entries, and Lane values never change. With
        /// more drivers than lanes, the drivers on track shift up one lane, lane 0 takes the first
        /// waiting driver, the queue moves forward and the driver from the last lane joins its end.
        /// With 3 lanes, [A,B,C | D,E] becomes [D,A,B | E,C]. Otherwise it is a plain rotation by
        /// one, so [A,B,C,D] becomes [D,A,B,C].
        /// </summary>
        public void RotateDrivers()
        {

            if (PractEng.ThisRaceHeat.Count > 0)
            {
                DAT_Driver_in_Race drAux = PractEng.ThisRaceHeat[PractEng.ThisRaceHeat.Count> DAT_Global.CurrentSetting.RaceTrack.LaneNumber ? DAT_Global.CurrentSetting.RaceTrack.LaneNumber-1 : PractEng.ThisRaceHeat.Count-1].Driver;
                DAT_Driver_in_Race drAux2 = PractEng.ThisRaceHeat[PractEng.ThisRaceHeat.Count > DAT_Global.CurrentSetting.RaceTrack.LaneNumber ? DAT_Global.CurrentSetting.RaceTrack.LaneNumber : PractEng.ThisRaceHeat.Count -1].Driver;
                if (PractEng.ThisRaceHeat.Count > DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
                {
                    for (int i = DAT_Global.CurrentSetting.RaceTrack.LaneNumber - 1; i > 0; i--)
                    {
                        PractEng.ThisRaceHeat[i].Driver = PractEng.ThisRaceHeat[i - 1].Driver;
                    }
                    PractEng.ThisRaceHeat[0].Driver = drAux2;

                    for (int i = DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i < PractEng.ThisRaceHeat.Count - 1; i++)
                    {
                        PractEng.ThisRaceHeat[i].Driver = PractEng.ThisRaceHeat[i + 1].Driver;
                    }
                    PractEng.ThisRaceHeat[PractEng.ThisRaceHeat.Count - 1].Driver = drAux;
                }
                else
                {
                    for (int i = PractEng.ThisRaceHeat.Count - 1; i > 0; i--)
                    {
                        PractEng.ThisRaceHeat[i].Driver = PractEng.ThisRaceHeat[i - 1].Driver;
                    }
                    PractEng.ThisRaceHeat[0].Driver = drAux;
                }
            }



        }

        /// <summary>
        /// Maps the transponder message in RxMessage to a tile through its Tag. With no message, it
        /// returns Ref.sPWT and leaves the lane unchanged. A new message claims the first tile with
        /// an empty Tag, sets the 1-based RxLane and lap 1, and returns the lane number. If no tile
        /// is free, it returns "-1" and leaves RxLane as it was. A known message sets RxLane and
        /// returns the tile's family label, or the lane number if that label is empty.
        /// </summary>
        public string EzLapLane(Datatransporter TmpRx)
        {
            string ret = Ref.sPWT;
            if ((TmpRx.RxMessage != null) && (TmpRx.RxMessage != string.Empty))
            {

                int driver_id = Array.FindIndex(drv_UC, x => x.Tag?.ToString() == TmpRx.RxMessage);
                if (driver_id < 0)      //not found
                {
                    int j = 0;
                    foreach (UC_V2_Pract dv in drv_UC)
                    {
                        j++;
                        if (dv.Tag == string.Empty)
                        {
                            dv.Tag = TmpRx.RxMessage;
                            TmpRx.RxLane = j;
                            TmpRx.RxLaps = 1;
                            driver_id = j;
                            break;
                        }
                    }
                    ret = driver_id.ToString();

                }
                else
                {
                    // The family label is a UI element, so it is read on the UI thread.
                    Dispatcher.Invoke(() =>
                    {
                        TmpRx.RxLane = ++driver_id;
                        if (drv_UC[driver_id - 1].LBL_Family.Content.ToString() != string.Empty)
                            ret = drv_UC[driver_id - 1].LBL_Family.Content.ToString();
                        else
                            ret = driver_id.ToString();
                    });
                }
                return ret;
            }
            return ret;
        }



        /// <summary>
        /// Same blocking rule as PreviewTextInput, but the pattern also allows the list separator
        /// in the rotation box.
        /// </summary>
        private void PreviewRot(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex(Ref.OnlyNumSep);  //regex that matches disallowed text
            e.Handled = regex.IsMatch(e.Text);
        }
        /// <summary>
        /// Clears the stored rotation, then rebuilds it from the box, turning one-based entries
        /// into zero-based ones after trailing separators are trimmed. Entries 1, 3, 2 become {0,
        /// 2, 1}. A single entry leaves the sequence empty. On a conversion error the loop stops
        /// and keeps the entries read so far, so an empty entry between 1 and 2 leaves {0}.
        /// </summary>
        private void TB_LaneRotationChanged(object sender, TextChangedEventArgs e)
        {
            DAT_Global.CurrentSetting.RaceTrack.LaneRotationSequence?.Clear();
            string[] num = TB_LaneRotation.Text.TrimEnd(Ref.ListSep.ToCharArray()).Split(Ref.ListSep.ToCharArray());
            if (num.Length > 1)
                try
                {
                    foreach (string s in num)
                    {
                        DAT_Global.CurrentSetting.RaceTrack.LaneRotationSequence.Add(Convert.ToInt16(s) - 1);
                    }
                }
                catch
                {; }
        }

        /// <summary>
        /// One row of a ranking list. The string columns are display text, and Col4, Col6 and Col8
        /// are the sort keys for best lap, average and AveBest. Because it is a struct, rows taken
        /// from a list are copies and must be written back after a change.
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
    }


}

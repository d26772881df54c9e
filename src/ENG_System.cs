/*
 * Drives the lap-counter hardware for a session. SysInit builds seven SerialPort slots and three
 * System.Timers timers. InitCom then opens serial ports, a HID-to-UART device or a Bluetooth LE
 * link, chosen by DAT_Global.CurrentSetting.SelectedHwInterface, and each received telegram
 * becomes a Datatransporter raised through DataReady. The UI passes each telegram back to
 * Interpreter with its own session state; Interpreter turns generic LAPS and TIME states into
 * practice, qualifying, WAP or race states, starts and stops the stopwatches, puts in software
 * times where needed, and plays beeps or speech. Commands go to every open port through ComWrite
 * or to the Bluetooth characteristic through SendData. Timer events reach the UI through the WPF
 * Dispatcher, while DataReady is raised on whichever thread received the data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Storage.Streams;



namespace NORRELIX
{

    /// <summary>
    /// Holds all connection, buffer and timing state for the hardware. SysInit must run before any
    /// timer, stopwatch or GlobalCOM member is used, because until then those fields are null and
    /// the tick, stop and restart methods dereference them directly.
    /// </summary>
    public class ENG_System
    {
        /// <summary>
        /// Timers Section
        /// </summary>
        private System.Timers.Timer DSx00timer;
        /// <summary>
        /// Ticks once per second while a driver rotation runs after a practice turn; AutoTimer_Tick
        /// measures phases against AutoRotStopwatch rather than counting ticks.
        /// </summary>
        private System.Timers.Timer AutoRotationTimer;
        /// <summary>
        /// Polls the EzLap device every 150 ms, because that interface is read by polling instead
        /// of by a receive event.
        /// </summary>
        private System.Timers.Timer EzLaptimer;
        /// <summary>
        /// Each stopwatch gives the software session time for its interface; Interpreter parses its
        /// Elapsed value into a DateTime whenever the hardware time is replaced.
        /// </summary>
        private Stopwatch AutoRotStopwatch;
        private Stopwatch DSx00Stopwatch;
        private Stopwatch EzLapStopwatch;
        /// <summary>
        /// Seven slots whose index matches DAT_Global.CurrentSetting.COM_LIST and ModuleLanes; slot
        /// 0 counts as the primary port, and ClearSecondaryBuffers leaves it alone.
        /// </summary>
        public List<SerialPort> GlobalCOM { get; set; }
        //Flags NB: Azzerare ad ogni sequenza di Turni
        private bool isRotated;
        /// <summary>
        /// Together with isRotated, these flags latch the phases of one rotation cycle so each
        /// phase fires once, even though the timer keeps ticking. StopTimers, SysRestart and the
        /// start of a rotation after practice time ends all clear them.
        /// </summary>
        private bool isEndRotated;
        private bool isDriversChanged;

        /// <summary>
        /// Static, so the Bluetooth connection and both characteristics are shared by every
        /// instance of this class.
        /// </summary>
        private static BluetoothLEDevice? bleDevice = null;
        /// <summary>
        /// ConnectBARTAsync subscribes ValueChanged on this characteristic, so incoming
        /// notifications arrive through it.
        /// </summary>
        private static GattCharacteristic? txCharacteristic; // T-X sulla pista
        /// <summary>
        /// SendData writes outgoing text to this characteristic and returns without doing anything
        /// while it is null, that is, before a successful ConnectBARTAsync.
        /// </summary>
        private static GattCharacteristic? rxCharacteristic; // R-X della pista
        /// <summary>
        /// Parsed once at type initialization. ScanAndConnectByName uses it to filter
        /// advertisements, and ConnectBARTAsync uses it to pick the GATT service.
        /// </summary>
        private static readonly Guid NUS_SERVICE_UUID = Guid.Parse(it.rr.CK());

        /// <summary>
        /// One 21-value array per port slot, holding the last accepted DSx00 frame from that port
        /// so the next frame can be translated against it.
        /// </summary>
        private int[][] OldDSx00Data = new int[][] { new int[21], new int[21], new int[21], new int[21], new int[21], new int[21], new int[21] };
        /// <summary>
        /// Indexed by lane minus one. ENDPAUSE sets every entry, and LAPSRACE clears an entry after
        /// it has removed the best flag from that lane's first lap after the pause.
        /// </summary>
        public bool[] PendingPauseBestExclusion { get; set; } = new bool[8];
        /// <summary>
        /// Collects Bluetooth notification bytes across several ValueChanged calls until
        /// BART_interface.Dataread reports a complete command. After translation it is emptied.
        /// </summary>
        private List<int> BartCommand = new List<int>();
        /// <summary>
        /// The port that the last TestCom left open for the module's reply; the next test
        /// releases it.
        /// </summary>
        private SerialPort? TestedCom;
        /// <summary>
        /// Taken by GetCompleteLines, ComClear and ClearSecondaryBuffers around access to the
        /// per-port text and byte buffers.
        /// </summary>
        private readonly object serialBufferLock = new object();
        /// <summary>
        /// Keyed by port name. Holds text received after the last complete line, so a line split
        /// across two DataReceived events is joined before it is parsed.
        /// </summary>
        private Dictionary<string, string> serialBuffers = new Dictionary<string, string>();

        /*
        * EventArgs
        */
        public event EventHandler<SysEventArgs>? DataReady;
        /// <summary>
        /// True only while the rotation timer exists and is running; before SysInit it is false.
        /// </summary>
        public bool IsAutoRotationActive => AutoRotationTimer != null && AutoRotationTimer.Enabled;

        /// <summary>
        /// Both events are raised through Dispatcher.BeginInvoke, so their handlers run later on
        /// the UI thread and not on the timer thread.
        /// </summary>
        public event EventHandler<SysEventArgs>? DSx00_tick;
        public event EventHandler<SysEventArgs>? AutoRot_tick;

        /// <summary>
        /// Resets the per-lane pause best-exclusion flags.
        /// Length follows physical track lane count when available.
        /// </summary>
        public void ResetPauseBestExclusion()
        {
            // Uses the track's lane count when it is positive. Otherwise, including a null setting
            // or track, it falls back to 8. Example: LaneNumber 4 gives a 4-entry array;
            // LaneNumber 0 gives 8 entries.
            int lanes = DAT_Global.CurrentSetting?.RaceTrack?.LaneNumber > 0
                ? DAT_Global.CurrentSetting.RaceTrack.LaneNumber
                : 8;

            // The array is replaced only when its length differs, so a matching array keeps its
            // identity and is just cleared.
            if (PendingPauseBestExclusion == null || PendingPauseBestExclusion.Length != lanes)
            {
                PendingPauseBestExclusion = new bool[lanes];
            }

            Array.Clear(PendingPauseBestExclusion, 0, PendingPauseBestExclusion.Length);
        }
        /// <summary>   
        /// Initialization of Baseline limits
        /// </summary>
        public void SysInit()
        {
            /*
             * COM PORTS
             */
            GlobalCOM = new List<SerialPort>();
            // Creates exactly seven unconfigured ports. InitCom, the connect loop and the TestCom
            // path all assume this count matches the size of COM_LIST.
            int tmpComCountNIM;

            for (tmpComCountNIM = 0; tmpComCountNIM < 7; tmpComCountNIM++)
            {
                var port = new SerialPort();
                GlobalCOM.Add(port);
            }

            // Each second this timer raises a TIME event whose time the UI feeds back into
            // Interpreter, where the practice and qualifying duration checks are made.
            DSx00timer = new System.Timers.Timer(1000);               // Timer for DSx01
            DSx00timer.Elapsed += DSx00timer_Tick;
            DSx00Stopwatch = new Stopwatch();

            AutoRotationTimer = new System.Timers.Timer(1000);               // Timer for Auto Rotation
            AutoRotationTimer.Elapsed += AutoTimer_Tick;
            AutoRotStopwatch = new Stopwatch();

            // Timers are created stopped; the restart, GO and rotation paths start them for the
            // matching interface.
            EzLaptimer = new System.Timers.Timer(150);               // Timer for EzLap
            EzLaptimer.Elapsed += EzLaptimer_Tick;
            EzLapStopwatch = new Stopwatch();

        }

        private void DSx00timer_Tick(object? sender, EventArgs e)
        {
            // The elapsed TimeSpan is turned to text and parsed back as a DateTime on the current
            // date, so readers use RxTime.TimeOfDay. Example: 00:01:05.25 elapsed gives a
            // TimeOfDay of 65.25 seconds.
            Datatransporter datDSx00 = new Datatransporter
            {
                RxState = Datatransporter.RxStates.TIME,
                RxTime = DateTime.Parse(DSx00Stopwatch.Elapsed.ToString())
            };
            SysEventArgs eventArgs = new SysEventArgs(datDSx00, ButtonEquivalent.TIME);
            // BeginInvoke queues the handler without waiting, so a slow UI handler never delays
            // the next timer tick.
            Application.Current.Dispatcher.BeginInvoke((Action)(() =>
            {
                DSx00_tick?.Invoke(sender, eventArgs);
            }));
        }
        private void AutoTimer_Tick(object? sender, EventArgs e)
        {
            // Converts elapsed milliseconds to seconds, so all phase thresholds below are in
            // seconds.
            double timetmp = AutoRotStopwatch.Elapsed.TotalMilliseconds;
            timetmp /= 1000;
            // Rotations run only while fewer than maxTurns practice turns are done. Once the limit
            // is reached, every tick calls StopTimers, which also stops this timer.
            if (DAT_Global.PractTurns < DAT_Global.CurrentSetting.maxTurns)
            {
                // Worked example: PauseRotationTime 10 and AutoRotationTime 30 give a limit of 40.
                // ROTATE fires on the first tick after 10 s, END_ROTATE at 36 s or later,
                // CHANGE_DRIVERS at 37 s or later, and NEW_TURN on every tick after 41 s.
                int AutoRotTimeLimit = (DAT_Global.CurrentSetting.PauseRotationTime + DAT_Global.CurrentSetting.AutoRotationTime);
                //Start Auto Rotation
                if (timetmp > (DAT_Global.CurrentSetting.PauseRotationTime) && !isRotated)
                {
                    // The latch is set before any work is done, so an exception further down
                    // cannot make the phase fire again on the next tick.
                    isRotated = true;
                    // Console.Beep blocks for its duration and speech can take longer, so both run
                    // on a background thread and the timer callback does not wait for them.
                    new Thread(() =>
                    {
                        Thread.CurrentThread.IsBackground = true;
                        Console.Beep(2000, 100);
                        if (DAT_Global.CurrentSetting.VoiceSel != 0)
                        {
                            DAT_Global.General.Syntet($"{DAT_Global.dict[it.rr.gi()].ToString()}", it.rr.h());
                        }
                    }).Start();
                    // With PowerRotation on, only a power command is sent and no software timer is
                    // started, because the branches form one else-if chain. Write failures are
                    // swallowed, so the rotation continues anyway.
                    if (DAT_Global.CurrentSetting.PowerRotation)
                    {
                        try
                        {
                            if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.u())
                            {
                                ComWrite(it.rr.br());
                            }
                            else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS())
                            {
                                ComWrite(it.rr.bs());
                            }
                        }
                        catch
                        {
                        }
                    }
                    // Start DS100/200 timer
                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bT())
                    {
                        // For DS interfaces the software clock restarts from zero, so times in the
                        // new turn count from the moment the rotation starts.
                        DSx00timer.Start();
                        DSx00Stopwatch.Restart();
                    }
                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS())
                    {
                        DSx00timer.Start();
                        DSx00Stopwatch.Restart();
                    }
                    // Start EzLap timer
                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bt())
                    {
                        EzLaptimer.Start();
                        EzLapStopwatch.Restart();
                    }

                    DAT_Global.Log.LogWrite(it.rr.bU() + DAT_Global.PractTurns.ToString() + it.rr.bu());

                    // A null Datatransporter is passed, so handlers of ROTATE, END_ROTATE,
                    // CHANGE_DRIVERS and NEW_TURN get a null RxData.
                    SysEventArgs Event_Rotate = new SysEventArgs(null, ButtonEquivalent.ROTATE);
                    Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        AutoRot_tick?.Invoke(sender, Event_Rotate);
                    }));
                }
                // End Rotation
                if (timetmp >= (AutoRotTimeLimit - 4) && !isEndRotated)
                {
                    isEndRotated = true;

                    // Mirrors the rotation start: with PowerRotation on, the power-off counterpart
                    // is written for the it.rr.u() or it.rr.bS() interface, and failures are
                    // ignored.
                    if (DAT_Global.CurrentSetting.PowerRotation)
                    {
                        try
                        {
                            if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.u())
                            {
                                ComWrite(it.rr.bV());
                            }
                            else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS())
                            {
                                ComWrite(it.rr.bv());
                            }
                        }
                        catch
                        {
                        }
                    }
                    DAT_Global.Log.LogWrite(it.rr.bW() + DAT_Global.PractTurns.ToString());
                    SysEventArgs Event_EndRotate = new SysEventArgs(null, ButtonEquivalent.END_ROTATE);
                    Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        AutoRot_tick?.Invoke(sender, Event_EndRotate);
                    }));
                }
                // Change Drivers
                if (timetmp >= (AutoRotTimeLimit - 3) && !isDriversChanged)
                {
                    isDriversChanged = true;

                    DAT_Global.Log.LogWrite(it.rr.bw() + timetmp.ToString());
                    new Thread(() =>
                    {
                        Thread.CurrentThread.IsBackground = true;
                        Console.Beep(1000, 200);
                    }).Start();
                    SysEventArgs Event_ChangeDrivers = new SysEventArgs(null, ButtonEquivalent.CHANGE_DRIVERS);
                    Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        AutoRot_tick?.Invoke(sender, Event_ChangeDrivers);
                    }));
                }
                //Stop Timer (overflow)
                if (timetmp > (AutoRotTimeLimit + 1))
                {
                    //Stop DS100/ 200 timer
                    if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bT() || DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS())
                    {
                        DSx00timer.Stop();
                        DSx00Stopwatch.Stop();
                    }
                    // Stop EzLap timer
                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bt())
                    {
                        EzLaptimer.Stop();
                        EzLapStopwatch.Stop();
                    }
                    // Autorotation End
                    DAT_Global.Log.LogWrite(it.rr.bX() + (DAT_Global.PractTurns + 1).ToString());
                    SysEventArgs Event_NextTurn = new SysEventArgs(null, ButtonEquivalent.NEW_TURN);
                    Application.Current.Dispatcher.BeginInvoke((Action)(() =>
                    {
                        AutoRot_tick?.Invoke(sender, Event_NextTurn);
                    }));
                }
            }
            else
            {
                // Reached once PractTurns has reached maxTurns. It stops this timer and the
                // interface timer, and clears the latches.
                StopTimers();
            }
        }

        /// <summary>
        /// Stops all polling timers and resets internal rotation state.
        /// </summary>
        public void StopTimers()
        {
            //Stop DS100/ 200 timer
            if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bT() || DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS())
            {
                DSx00timer.Stop();
                DSx00Stopwatch.Stop();
            }
            // Stop EzLap timer
            if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bt())
            {
                EzLaptimer.Stop();
                EzLapStopwatch.Stop();
            }
            // The rotation timer is stopped whatever the interface. Clearing the three flags lets
            // the next rotation sequence fire every phase again.
            AutoRotationTimer.Stop();
            AutoRotStopwatch.Stop();
            isRotated = false;
            isEndRotated = false;
            isDriversChanged = false;
        }
        private void EzLaptimer_Tick(object? sender, EventArgs e)
        {
            // A fresh reader is built on each tick. It reads through the EzLapPtr handle stored by
            // ConnectEzLap, so polling before a successful connect has no valid device handle.
            EasyLap_interface EzLapData = new EasyLap_interface();
            EzLapData.rxData.RxTime = DateTime.Parse(EzLapStopwatch.Elapsed.ToString());
            EzLapData.Dataread(DAT_Global.CurrentSetting.EzLapPtr);
            // Each record collected by Dataread is translated in turn and raised separately.
            // DataReady runs here on the timer thread, not through the Dispatcher.
            foreach (int[] bytes in EzLapData.rxData.Ds300List)
            {
                EzLapData.RxTranslate(bytes);
                SysEventArgs eventArgs = new SysEventArgs(EzLapData.rxData, ButtonEquivalent.SERIAL);
                DataReady?.Invoke(sender, eventArgs);
            }
            // The list is emptied after dispatch, so records are never raised twice even if the
            // reader object were reused.
            EzLapData.rxData.Ds300List.Clear();
        }

        /// <summary>
        /// Messaggio di pausa
        /// </summary>
        public void SysPause()
        {
            // Both serial interface kinds receive the same pause command. EzLap and Bluetooth get
            // nothing, so pausing there relies on other paths.
            if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.u())
            {
                ComWrite(it.rr.bx());
            }
            else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS())
            {
                ComWrite(it.rr.bx());
            }
        }
        /// <summary>
        /// Messaggio di Riavvio Generale
        /// </summary>
        public void SysRestart()
        {
            // Rotation is halted and its latches cleared first, so an old rotation cycle cannot
            // fire a phase after the restart.
            AutoRotStopwatch.Stop();
            AutoRotationTimer.Stop();
            isRotated = false;
            isEndRotated = false;
            isDriversChanged = false;
            // Input and output queues and all software frame buffers are dropped before the
            // restart command goes out, so partial telegrams from before the restart are never
            // joined with new data.
            ComClear();
            new Thread(() =>
            {
                Thread.CurrentThread.IsBackground = true;
                Console.Beep(1700, 600);
            }).Start();
            // Serial interfaces get a restart command, EzLap restarts its polling clock from zero,
            // and the Bluetooth interface gets its own command through SendData.
            if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.u())
            {
                ComWrite(it.rr.bs());
            }
            else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS())
            {
                ComWrite(it.rr.bs());
            }
            // Start EzLap timer
            else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bt())
            {
                EzLaptimer.Start();
                EzLapStopwatch.Restart();
            }
            else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bY())
            {
                SendData(it.rr.by());
            }
        }
        public void SysRestartRace()
        {
            // Writes the same command that SysStop sends to these interfaces. Other interfaces are
            // left untouched.
            if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.u())
            {
                ComWrite(it.rr.bv());
            }
            else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS())
            {
                ComWrite(it.rr.bv());
            }
        }
        public void SysSRSHWcfg()
        {
            // Only the first open port in GlobalCOM receives the configuration string. The method
            // returns after that single attempt whether the write succeeds or throws, so later
            // ports are never tried.
            if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.u())
            {
                foreach (SerialPort port in GlobalCOM)
                {
                    if (port.IsOpen)
                    {
                        try
                        {
                            port.Write(it.rr.bZ());
                            return;
                        }
                        catch
                        {
                            // Only the first open port is addressed
                            return;
                        }
                    }
                }
            }
            else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS()) //Only MASTER for NORRELIX extension
            {
                foreach (SerialPort port in GlobalCOM)
                {
                    if (port.IsOpen)
                    {
                        try
                        {
                            port.Write(it.rr.bZ());
                            return;
                        }
                        catch
                        {
                            // Only the first open port is addressed
                            return;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Stop di gara
        /// </summary>
        public void SysStop()
        {
            // The serial interfaces get the stop command, EzLap stops polling, and Bluetooth gets
            // its stop command. In every case the secondary port input is drained afterwards.
            if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.u())
            {
                ComWrite(it.rr.bv());
            }
            else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS())
            {
                ComWrite(it.rr.bv());
            }
            // Stop EzLap timer
            else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bt())
            {
                EzLaptimer.Stop();
                EzLapStopwatch.Stop();
            }
            else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bY())
            {
                SendData(it.rr.bz());
            }

            // Drain stale bytes from the secondary ports
            ClearSecondaryBuffers();
        }

        /// <summary>
        /// Interprete incoming datum from serial transmission
        /// </summary>
        /// <param name="tmpRx">Datatransporter: the recieved datum</param>
        /// <param name="Best">Best time (NOTE: old format)</param>
        /// <param name="SyntName">Pilot's name (TTS playback)</param>
        /// <param name="UIState">UI state</param>
        /// <param name="thisRace">Racing coordinator</param>
        public void Interpreter(Datatransporter tmpRx, DateTime Best, string SyntName, Datatransporter.RxStates UIState, ENG_Race thisRace)
        {
            // A TIME telegram takes the state decided by the UI
            Datatransporter.RxStates tmpRxRState = tmpRx.RxState;
            // A TIME telegram takes the UI state, so the 1-second tick is handled as TIMEPRA,
            // TIMEQUAL, TIMEWAP or TIMERACE. Example: a TIME tick during practice reaches the
            // TIMEPRA case and drives the practice-duration check.
            if (tmpRxRState == Datatransporter.RxStates.TIME) tmpRxRState = UIState;

            //Translation of strings LAPS into specific for application
            //NB: TIME transmits in any events then it will be replaced by UIState to understand what...
            if (UIState == Datatransporter.RxStates.TIMEPRA)
            {
                // Only LAPS is remapped, to the lap state of the current session. Every other
                // telegram state passes through unchanged.
                if (tmpRxRState == Datatransporter.RxStates.LAPS)
                {
                    tmpRxRState = Datatransporter.RxStates.LAPSPRA;
                }
            }
            else if (UIState == Datatransporter.RxStates.TIMEQUAL)
            {
                if (tmpRxRState == Datatransporter.RxStates.LAPS)
                {
                    tmpRxRState = Datatransporter.RxStates.LAPSQUAL;
                }
            }
            else if (UIState == Datatransporter.RxStates.TIMEWAP)
            {
                if (tmpRxRState == Datatransporter.RxStates.LAPS)
                {
                    tmpRxRState = Datatransporter.RxStates.LAPWAP;
                }
            }
            else if (UIState == Datatransporter.RxStates.TIMERACE)
            {
                if (tmpRxRState == Datatransporter.RxStates.LAPS)
                {
                    // checki if the lane is empty (id_driver -1) => skip the telegram
                    var tmpRxLaneIndex = tmpRx.RxLane - 1;
                    if (thisRace.ThisRaceHeat.Find(x => x.Lane == tmpRxLaneIndex).Driver.ID_Driver != -1)
                    {
                        // StartBeforeCheck may lower RxLaps on the telegram and return REACTION
                        // for the first crossing in manche 1. In that case the state no longer
                        // equals LAPS and the LAPSRACE conversion below is skipped.
                        tmpRxRState = StartBeforeCheck(tmpRx, DAT_Global.CurrentSetting.RaceTrack.StartBefore, thisRace.ThisRaceHeat.Find(x => x.Lane == tmpRxLaneIndex).Driver.CurrentManches);
                    }
                    // An empty lane keeps plain LAPS here and becomes LAPSRACE; the LAPSRACE case
                    // then skips it through the same ID_Driver check.
                    if (tmpRxRState == Datatransporter.RxStates.LAPS)
                    {
                        tmpRxRState = Datatransporter.RxStates.LAPSRACE;
                    }
                }
            }


            //Intepretation
            switch (tmpRxRState)
            {
                //Start del cronometro e refresh reazione secondo tipo COM
                case Datatransporter.RxStates.GO:
                    // DS interface: GO starts the tick timer. If ENDPAUSE set DS_wasPaused, the
                    // stopwatch continues from the paused time and the flag is cleared; otherwise
                    // the clock restarts from zero.
                    if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bT())
                    {
                        DSx00timer.Start();
                        //Resume G.O.
                        if (DAT_Global.CurrentSetting.DS_wasPaused)
                        {
                            DSx00Stopwatch.Start();
                            DAT_Global.CurrentSetting.DS_wasPaused = false;
                        }
                        else
                        {
                            DSx00Stopwatch.Restart();
                        }
                        DAT_Global.Log.LogWrite(System.DateTime.Now.ToString() + it.rr.CA());
                    }
                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.u())
                    {
                        // For the it.rr.u() interface, GO stops both software clocks. Lap times
                        // for that interface are never replaced from a stopwatch anywhere in this
                        // method.
                        DSx00timer.Stop();
                        DSx00Stopwatch.Stop();
                        EzLaptimer.Stop();
                        EzLapStopwatch.Stop();
                        DAT_Global.Log.LogWrite(System.DateTime.Now.ToString() + it.rr.Ca());
                    }
                    //Mixed DS x00-AMB extension management
                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS())
                    {
                        //When the device is in RAW mode: to restart the chronometer
                        if ((DAT_Global.CurrentSetting.SRSAUXraw | !DAT_Global.CurrentSetting.SRSAUXconv))
                        {
                            DSx00timer.Start();
                            if (DAT_Global.CurrentSetting.DS_wasPaused)
                            {
                                DSx00Stopwatch.Start();
                                DAT_Global.CurrentSetting.DS_wasPaused = false;
                            }
                            else
                            {
                                DSx00Stopwatch.Restart();
                            }
                        }
                        DAT_Global.Log.LogWrite(System.DateTime.Now.ToString() + it.rr.CA());
                        //Clean-up the possible GO sent by the device and returned on the serial line
                        if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS() && DAT_Global.PracticeRunning)
                        {
                            tmpRx.RxState = Datatransporter.RxStates.NONE;
                        }
                    }
                    break;

                //Stop del cronometro e refresh reazione secondo tipo COM
                case Datatransporter.RxStates.END:
                    // END stops the DS software clock under the same raw-or-not-converting rule as
                    // GO. It always clears PracticeRunning, whatever the interface.
                    if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bT())
                    {
                        DSx00timer.Stop();
                        DSx00Stopwatch.Stop();
                    }
                    //Mixed DS x00-AMB extension management
                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS())
                    {
                        //When the device is in RAW mode: to stop the chronometer
                        if ((DAT_Global.CurrentSetting.SRSAUXraw | !DAT_Global.CurrentSetting.SRSAUXconv))
                        {
                            DSx00timer.Stop();
                            DSx00Stopwatch.Stop();
                        }
                    }
                    DAT_Global.PracticeRunning = false;
                    DAT_Global.Log.LogWrite(it.rr.CB());
                    break;

                //Termine del tempo sessione di prove
                case Datatransporter.RxStates.TIMEPRA:
                    //New Session: 
                    if (DAT_Global.CurrentSetting.PracticeDur != 0)
                    {
                        if (tmpRx.RxTime.TimeOfDay.TotalSeconds >= DAT_Global.CurrentSetting.PracticeDur)
                        {
                            //stop running practice (set silently PracticeRunning while sending commands to timer)
                            if (DAT_Global.PracticeRunning)
                            {
                                DAT_Global.PracticeRunning = false;
                                try
                                {
                                    if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.u())
                                    {
                                        ComWrite(it.rr.bv());
                                    }
                                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS())
                                    {
                                        ComWrite(it.rr.bv());
                                    }
                                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bT())
                                    {
                                        DSx00timer.Stop();
                                        DSx00Stopwatch.Stop();
                                    }
                                    // Stop EzLap timer
                                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bt())
                                    {
                                        EzLaptimer.Stop();
                                        EzLapStopwatch.Stop();
                                    }
                                }
                                catch
                                {
                                }
                                //Ensure all secondary buffers are clear...
                                ClearSecondaryBuffers();
                                new Thread(() =>
                                {
                                    Thread.CurrentThread.IsBackground = true;
                                    Console.Beep(300, 1000);
                                }).Start();

                                // Applies whatever interface is selected. Without conversion the
                                // DS clock always stops; with conversion it stops only in raw
                                // mode.
                                if (!DAT_Global.CurrentSetting.SRSAUXconv)
                                {
                                    DSx00timer.Stop();
                                    DSx00Stopwatch.Stop();
                                }
                                else
                                {
                                    //For AMB DS: to stop using aux (to stop the chronometer for DS)
                                    if ((DAT_Global.CurrentSetting.SRSAUXraw | !DAT_Global.CurrentSetting.SRSAUXconv))
                                    {
                                        DSx00timer.Stop();
                                        DSx00Stopwatch.Stop();
                                    }
                                }
                                //Start Rotation
                                if (DAT_Global.CurrentSetting.AutoRotationTime != 0)
                                {
                                    AutoRotationTimer.Start();
                                    AutoRotStopwatch.Restart();
                                    isRotated = false;
                                    isEndRotated = false;
                                    isDriversChanged = false;
                                }

                                //Stop Race
                                DAT_Global.Log.LogWrite(it.rr.Cb() + DAT_Global.PractTurns.ToString() + it.rr.CC());
                            }
                        }
                    }
                    break;

                //Termine del tempo sessione di qualifica
                case Datatransporter.RxStates.TIMEQUAL:
                    // Same duration rule as practice, using QualDur. Here PracticeRunning is
                    // cleared only after the stop commands, so the nested check in the it.rr.bS()
                    // branch still sees true. No rotation follows qualifying.
                    if (DAT_Global.CurrentSetting.QualDur != 0)
                    {
                        if (tmpRx.RxTime.TimeOfDay.TotalSeconds >= DAT_Global.CurrentSetting.QualDur)
                        {
                            if (DAT_Global.PracticeRunning)
                            {
                                try
                                {
                                    if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.u())
                                    {
                                        ComWrite(it.rr.bv());
                                    }
                                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS())
                                    {
                                        if (DAT_Global.PracticeRunning)
                                        {
                                            ComWrite(it.rr.bv());
                                        }
                                    }
                                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bT())
                                    {
                                        DSx00timer.Stop();
                                        DSx00Stopwatch.Stop();
                                    }
                                }
                                catch
                                {
                                }
                                new Thread(() =>
                                {
                                    Thread.CurrentThread.IsBackground = true;
                                    Console.Beep(300, 1000);
                                }).Start();
                                Console.WriteLine(it.rr.Cc());
                                DAT_Global.PracticeRunning = false;

                                if (!DAT_Global.CurrentSetting.SRSAUXconv)
                                {
                                    DSx00timer.Stop();
                                    DSx00Stopwatch.Stop();
                                }
                                else
                                {
                                    //For AMB DS: to stop using aux (to stop the chronometer for DS)
                                    if ((DAT_Global.CurrentSetting.SRSAUXraw | !DAT_Global.CurrentSetting.SRSAUXconv))
                                    {
                                        DSx00timer.Stop();
                                        DSx00Stopwatch.Stop();
                                    }
                                }
                            }
                        }
                    }
                    break;

                //Essendo in sessione di prove, lettura dei dati memorizzando i best t
                case Datatransporter.RxStates.LAPSPRA:
                    {
                        if (DAT_Global.PracticeRunning)
                        {
                            // Laps after the first that the hardware has not flagged are compared
                            // with the supplied best. Example: a best of 5.120 s and a lap of
                            // 5.090 s mark the lap as best; 5.120 s does not, because the
                            // comparison is strict.
                            if (tmpRx.RxLaps > 1 && !tmpRx.RxBest)
                            {
                                if (tmpRx.RxTime.TimeOfDay < Best.TimeOfDay)
                                {
                                    tmpRx.RxBest = true;
                                }
                                else
                                {
                                    tmpRx.RxBest = false;
                                }
                            }
                            else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bT() && !tmpRx.RxBest)
                            {
                                tmpRx.RxTime = DateTime.Parse(DSx00Stopwatch.Elapsed.ToString());
                            }
                            else if ((DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS()))
                            {
                                //(When in RAW mode) Timmer A17
                                if (DAT_Global.CurrentSetting.SRSAUXraw || !DAT_Global.CurrentSetting.SRSAUXconv)
                                {
                                    if (!tmpRx.RxBest)
                                    {
                                        tmpRx.RxTime = DateTime.Parse(DSx00Stopwatch.Elapsed.ToString());
                                    }
                                }
                            }
                            else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bt() && !tmpRx.RxBest)
                            {
                                tmpRx.RxTime = DateTime.Parse(EzLapStopwatch.Elapsed.ToString());
                            }

                            // Beep lengths scale with the settings. Example: BestBeepDuration 3
                            // gives 360 ms at 1500 Hz, and LapBeepDuration 3 gives 240 ms at 600
                            // Hz. A duration of 0 stays silent.
                            if (tmpRx.RxBest)
                            {
                                if (DAT_Global.CurrentSetting.BestBeepDuration != 0)
                                {
                                    new Thread(() =>
                                    {
                                        Thread.CurrentThread.IsBackground = true;
                                        Console.Beep(1500, DAT_Global.CurrentSetting.BestBeepDuration * 120);
                                    }).Start();
                                }
                                if (DAT_Global.CurrentSetting.VoiceSel != 0)
                                {
                                    new Thread(() =>
                                    {
                                        Thread.CurrentThread.IsBackground = true;
                                        // Speech gets the driver name passed in by the caller and
                                        // the lap time formatted with it.rr.hP(); it is on its own
                                        // thread so the serial thread is not held up.
                                        DAT_Global.General.Syntet(SyntName, $"{tmpRx.RxTime.TimeOfDay.ToString(it.rr.hP())}");
                                    }).Start();
                                }
                            }
                            else if (!tmpRx.RxBest && DAT_Global.CurrentSetting.LapBeepDuration != 0)
                            {
                                new Thread(() =>
                                {
                                    Thread.CurrentThread.IsBackground = true;
                                    Console.Beep(600, DAT_Global.CurrentSetting.LapBeepDuration * 80);
                                }).Start();
                            }
                        }
                        break;
                    }

                //Essendo in sessione di qual, lettura dei dati per gestire best/first
                case Datatransporter.RxStates.LAPSQUAL:
                    {
                        // Only the lane currently in qualifying is processed, and only while the
                        // session runs. Any other lap is marked NONE on the telegram so the caller
                        // can drop it.
                        if (tmpRx.RxLane == DAT_Global.LaneForQual && DAT_Global.PracticeRunning)
                        {
                            if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bT())
                            {
                                // BestAndFirst receives the DS stopwatch time as a reference. For
                                // the it.rr.bS() interface this happens only in raw or
                                // non-converting mode.
                                thisRace.BestAndFirst(tmpRx, Best, DateTime.Parse(DSx00Stopwatch.Elapsed.ToString()));
                            }
                            else if ((DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS()))
                            {
                                //(When in RAW mode) Timing A17 timer
                                if (DAT_Global.CurrentSetting.SRSAUXraw || !DAT_Global.CurrentSetting.SRSAUXconv)
                                {
                                    thisRace.BestAndFirst(tmpRx, Best, DateTime.Parse(DSx00Stopwatch.Elapsed.ToString()));
                                }
                            }

                            if (tmpRx.RxBest)
                            {
                                if (DAT_Global.CurrentSetting.BestBeepDuration != 0)
                                {
                                    new Thread(() =>
                                    {
                                        Thread.CurrentThread.IsBackground = true;
                                        Console.Beep(1500, DAT_Global.CurrentSetting.BestBeepDuration * 120);
                                        // Here the announcement runs on the same thread right
                                        // after the beep and needs only BestBeepDuration to be
                                        // non-zero; VoiceSel is not checked.
                                        DAT_Global.General.Syntet(it.rr.h(), $"{tmpRx.RxTime.TimeOfDay.ToString(it.rr.hp())}");
                                    }).Start();
                                }
                            }
                            else if (DAT_Global.CurrentSetting.LapBeepDuration != 0)
                            {
                                new Thread(() =>
                                {
                                    Thread.CurrentThread.IsBackground = true;
                                    Console.Beep(600, DAT_Global.CurrentSetting.LapBeepDuration * 80);
                                }).Start();
                            }
                        }
                        else
                        {
                            tmpRx.RxState = Datatransporter.RxStates.NONE;
                        }
                        break;
                    }

                //Suono gara WAP
                case Datatransporter.RxStates.LAPWAP:
                    // Every WAP lap gives the same fixed 500 ms beep at 600 Hz; no best or
                    // lap-count logic applies.
                    new Thread(() =>
                    {
                        Thread.CurrentThread.IsBackground = true;
                        Console.Beep(600, 500);
                    }).Start();
                    break;

                //Essendo in sessione di gara, lettura dei dati per gestire best/first secondo il tipo di cronometro
                case Datatransporter.RxStates.LAPSRACE:
                    {
                        // Laps on lanes whose heat entry has ID_Driver -1, meaning no driver,
                        // produce no timing, beep or speech.
                        int tmpRxLaneIndex = tmpRx.RxLane - 1;
                        if (thisRace.ThisRaceHeat.Find(x => x.Lane == tmpRxLaneIndex).Driver.ID_Driver != -1)
                        {
                            if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bT())
                            {
                                thisRace.BestAndFirst(tmpRx, Best, DateTime.Parse(DSx00Stopwatch.Elapsed.ToString()));
                            }
                            else if ((DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS()))
                            {
                                //(When in RAW mode) Timmer A17
                                if (DAT_Global.CurrentSetting.SRSAUXraw || !DAT_Global.CurrentSetting.SRSAUXconv)
                                {
                                    thisRace.BestAndFirst(tmpRx, Best, DateTime.Parse(DSx00Stopwatch.Elapsed.ToString()));
                                }
                            }

                            //Exclude first-lap best (also the first lap after a pause)
                            int lapLaneIdx = tmpRx.RxLane - 1;
                            bool tmpRxRLapsOne = tmpRx.RxLaps == 1;
                            // The bounds check means a lane number beyond the array, or zero, is
                            // never excluded as a pause lap, though first-lap exclusion still
                            // applies through RxLaps.
                            bool tmpFlag2 = PendingPauseBestExclusion != null && lapLaneIdx >= 0 && lapLaneIdx < PendingPauseBestExclusion.Length
                                && PendingPauseBestExclusion[lapLaneIdx];

                            // Example: with ExcludeFirstLapBest on, lane 2 after ENDPAUSE has
                            // entry 1 set, so its next lap loses the best flag and the entry is
                            // cleared; lane 2's following laps can be best again. A lap with
                            // RxLaps 1 is always excluded.
                            if (DAT_Global.CurrentSetting.ExcludeFirstLapBest && (tmpRxRLapsOne | tmpFlag2))
                            {
                                tmpRx.RxBest = false;
                                if (tmpFlag2) PendingPauseBestExclusion[lapLaneIdx] = false;
                            }

                            if (tmpRx.RxBest)
                            {
                                if (DAT_Global.CurrentSetting.BestBeepDuration != 0)
                                {
                                    new Thread(() =>
                                    {
                                        Thread.CurrentThread.IsBackground = true;
                                        Console.Beep(1500, DAT_Global.CurrentSetting.BestBeepDuration * 120);
                                    }).Start();
                                }
                                if (DAT_Global.CurrentSetting.VoiceSel != 0)
                                {
                                    new Thread(() =>
                                    {
                                        Thread.CurrentThread.IsBackground = true;
                                        // Race announcements use the Family value of the heat
                                        // driver on that lane, looked up again inside the thread.
                                        DAT_Global.General.Syntet(thisRace.ThisRaceHeat.Find(x => x.Lane == tmpRxLaneIndex).Driver.Family, $"{tmpRx.RxTime.TimeOfDay.ToString(it.rr.hP())}");
                                    }).Start();
                                }
                            }
                            else if (!tmpRx.RxBest && DAT_Global.CurrentSetting.LapBeepDuration != 0)
                            {
                                new Thread(() =>
                                {
                                    Thread.CurrentThread.IsBackground = true;
                                    Console.Beep(600, DAT_Global.CurrentSetting.LapBeepDuration * 80);
                                }).Start();
                            }
                        }
                        break;
                    }
                case Datatransporter.RxStates.REACTION:
                    {
                        // A reaction telegram comes from StartBeforeCheck. For DS interfaces its
                        // time is the session stopwatch, so the reaction is measured from GO.
                        int tmpRxLaneIndex = tmpRx.RxLane - 1;
                        if (thisRace.ThisRaceHeat.Find(x => x.Lane == tmpRxLaneIndex).Driver.ID_Driver != -1)
                        {
                            if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bT())
                            {
                                tmpRx.RxTime = DateTime.Parse(DSx00Stopwatch.Elapsed.ToString());
                            }
                            else if ((DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS()))
                            {
                                //(When in RAW mode) Timer A17
                                if (DAT_Global.CurrentSetting.SRSAUXraw || !DAT_Global.CurrentSetting.SRSAUXconv)
                                {
                                    tmpRx.RxTime = DateTime.Parse(DSx00Stopwatch.Elapsed.ToString());
                                }
                            }
                            thisRace.UpdateReact(thisRace.ThisRaceHeat.Find(x => x.Lane == tmpRxLaneIndex).Driver.ID_Driver, tmpRx.RxTime);
                            // StartBeforeCheck changed only the local state, so the REACTION state
                            // is written back to the telegram here for the caller to see.
                            tmpRx.RxState = Datatransporter.RxStates.REACTION;
                        }
                        break;
                    }

                //----AMB  Extensions-----//
                //Pausa
                case Datatransporter.RxStates.PAUSE:
                    // PAUSE stops the DS software clock. ENDPAUSE then sets DS_wasPaused, so the
                    // next GO continues from this paused value instead of zero.
                    if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bT())
                    {
                        DSx00timer.Stop();
                        DSx00Stopwatch.Stop();
                        DAT_Global.Log.LogWrite(System.DateTime.Now.ToString() + it.rr.CD());
                    }
                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS())
                    {
                        //When using DS, DS is the slave chrono so the AMB one shall be stopped
                        if (!DAT_Global.CurrentSetting.SRSAUXconv)
                        {
                            DSx00timer.Stop();
                            DSx00Stopwatch.Stop();
                        }
                        else
                        {
                            if ((DAT_Global.CurrentSetting.SRSAUXraw | !DAT_Global.CurrentSetting.SRSAUXconv))
                            {
                                DSx00timer.Stop();
                                DSx00Stopwatch.Stop();
                            }
                        }
                        DAT_Global.Log.LogWrite(System.DateTime.Now.ToString() + it.rr.CD());
                    }
                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.u())
                    {
                        DAT_Global.Log.LogWrite(System.DateTime.Now.ToString() + it.rr.Cd());
                    }
                    break;

                //Resume dalla Pausa
                case Datatransporter.RxStates.ENDPAUSE:
                    {
                        //Mark every lane for best exclusion on the next lap
                        if (DAT_Global.CurrentSetting.ExcludeFirstLapBest)
                        {
                            // Same lane-count rule as ResetPauseBestExclusion. Every lane is then
                            // marked, so each lane's first lap after the pause cannot count as
                            // best.
                            int lanes = DAT_Global.CurrentSetting?.RaceTrack?.LaneNumber > 0
                                ? DAT_Global.CurrentSetting.RaceTrack.LaneNumber
                                : 8;

                            if (PendingPauseBestExclusion == null || PendingPauseBestExclusion.Length != lanes)
                            {
                                PendingPauseBestExclusion = new bool[lanes];
                            }

                            for (int idx = 0; idx < PendingPauseBestExclusion.Length; idx++)
                            {
                                PendingPauseBestExclusion[idx] = true;
                            }
                        }

                        // ENDPAUSE does not restart any clock itself. It only records
                        // DS_wasPaused, and the following GO resumes the stopwatch.
                        if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bT())
                        {
                            DAT_Global.CurrentSetting.DS_wasPaused = true;
                            DAT_Global.Log.LogWrite(System.DateTime.Now.ToString() + it.rr.CE());
                        }
                        else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS())
                        {
                            //For AMB DS: to stop using aux (to stop the chronometer for DS)
                            if ((DAT_Global.CurrentSetting.SRSAUXraw | !DAT_Global.CurrentSetting.SRSAUXconv))
                            {
                                DAT_Global.CurrentSetting.DS_wasPaused = true;
                            }
                            else
                            {
                                if (!DAT_Global.CurrentSetting.SRSAUXconv)
                                {
                                    DAT_Global.CurrentSetting.DS_wasPaused = true;
                                }
                            }

                            DAT_Global.Log.LogWrite(System.DateTime.Now.ToString() + it.rr.CE());
                        }
                        else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.u())
                        {
                            DAT_Global.Log.LogWrite(System.DateTime.Now.ToString() + it.rr.Ce());
                        }
                        break;
                    }

                //Abort
                case Datatransporter.RxStates.ABORT:
                    // ABORT stops the software clock of the active interface and always ends the
                    // running session.
                    if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bT())
                    {
                        DSx00timer.Stop();
                        DSx00Stopwatch.Stop();
                    }
                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS())
                    {
                        //When using DS, DS is the slave chrono so the AMB one shall be stopped
                        if ((DAT_Global.CurrentSetting.SRSAUXraw | !DAT_Global.CurrentSetting.SRSAUXconv))
                        {
                            DSx00timer.Stop();
                            DSx00Stopwatch.Stop();
                        }
                    }
                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bt())
                    {
                        EzLaptimer.Stop();
                        EzLapStopwatch.Stop();
                    }
                    DAT_Global.PracticeRunning = false;
                    DAT_Global.Log.LogWrite(it.rr.CF());
                    break;

                //Ready to Launch (LED on car) PROV2
                case Datatransporter.RxStates.READY:
                    break;

                //Countdown: PROV2
                case Datatransporter.RxStates.COUNTDOWN:
                    break;

                //Unused Cases: no actions taken just avoid exceptions
                case Datatransporter.RxStates.TIMERACE:
                    break;
                case Datatransporter.RxStates.TIMEWAP:
                    break;

                //Case None => telegram with "time" or unknown type
                default:
                    // Any other state, including NONE and unconverted states such as plain LAPS,
                    // is only written to the console with its raw message.
                    Console.WriteLine(it.rr.Cf() + tmpRx.RxMessage);
                    break;
            }
        }

        /// <summary>
        /// Set on/off power
        /// </summary>
        /// <param name="Ptoggle">True on, false off</param>
        public void TogglePower(bool Ptoggle)
        {
            // The it.rr.u() interface always gets the power command. The it.rr.bS() interface gets
            // it only while PracticeRunning is true, and other interfaces are ignored.
            if (Ptoggle)
            {
                if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.u())
                {
                    ComWrite(it.rr.br());
                }
                else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS() && DAT_Global.PracticeRunning)
                {
                    ComWrite(it.rr.bs());
                }
            }
            else
            {
                if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.u())
                {
                    ComWrite(it.rr.bV());
                }
                else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS() && DAT_Global.PracticeRunning)
                {
                    ComWrite(it.rr.bv());
                }
            }
        }

        /// <summary>
        /// StartBefore control for TrackLayout settings
        /// </summary>
        /// <param name="datTr">last received telegram</param>
        /// <param name="StartBefore">from RaceTrack</param>
        /// <param name="manche">current manche reference</param>
        /// <returns>STOP or nothing</returns>
        public Datatransporter.RxStates StartBeforeCheck(Datatransporter datTr, bool StartBefore, int manche)
        {
            // Example: StartBefore on and manche 1. RxLaps 1 becomes 0 and the state becomes
            // REACTION; RxLaps 5 becomes 4 and the state is unchanged. RxLaps on the telegram is
            // lowered even when the returned state stays the same.
            Datatransporter.RxStates tmpRxState = datTr.RxState;
            if (StartBefore && manche == 1)
            {
                datTr.RxLaps = datTr.RxLaps - 1;
                if (datTr.RxLaps == 0)
                {
                    tmpRxState = Datatransporter.RxStates.REACTION;
                }
            }
            return tmpRxState;
        }
        #region Connessioni
        /// <summary>
        /// Connessione alla Seriale del DS100/DS200 Timer
        /// </summary>
        /// <returns></returns>
        public bool InitCom()
        {
            bool tmpRes = false;
            string[] availableComs = SerialPort.GetPortNames();
            List<string> portNameArray = new List<string>();
            string BAUD;
            // The three serial-based interfaces take port names and baud from the settings. EzLap
            // and Bluetooth return their own connect result before the port loop.
            if ((DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.u()) | (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bT()) | (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS()))
            {
                portNameArray = DAT_Global.CurrentSetting.COM_LIST;
                BAUD = DAT_Global.CurrentSetting.COM_BAUD;
            }
            else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bt())
            {
                BAUD = DAT_Global.CurrentSetting.EZ_Baud;
                return ConnectEzLap();
            }
            else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bY())
            {
                BAUD = it.rr.CG();
                // The Bluetooth connect runs through Task.Run and the caller blocks on Result, so
                // it waits for the scan of up to 4 s plus GATT discovery. Running it off the UI
                // synchronization context keeps the awaits inside from needing the blocked thread.
                return Task.Run(async () => await ConnectBARTAsync()).Result;
            }
            else
            {
                portNameArray = DAT_Global.CurrentSetting.COM_LIST;
                BAUD = it.rr.h();
            }
            /*
             * GlobalCOM Connections
             */
            for (int tmpComCountNIM = 0; tmpComCountNIM < 7; tmpComCountNIM++)
            {
                // Slots whose name equals it.rr.l() are skipped. Any other name missing from the
                // system's port list makes the method return false at once, and ports opened
                // earlier in the loop stay open.
                if (portNameArray[tmpComCountNIM] != it.rr.l())
                {
                    if (!availableComs.Contains(portNameArray[tmpComCountNIM]))
                        return false;

                    GlobalCOM[tmpComCountNIM].PortName = portNameArray[tmpComCountNIM];
                    // The baud text is parsed here, outside the try block, so a non-numeric
                    // setting surfaces as an exception to the caller instead of a false result.
                    GlobalCOM[tmpComCountNIM].BaudRate = int.Parse(BAUD);
                    GlobalCOM[tmpComCountNIM].ReadBufferSize = 32768; // Default 4096
                    GlobalCOM[tmpComCountNIM].Parity = Parity.None;
                    GlobalCOM[tmpComCountNIM].StopBits = StopBits.One;
                    GlobalCOM[tmpComCountNIM].Handshake = Handshake.None;
                    // DTR and RTS are raised before opening, held 200 ms after Open, then dropped,
                    // followed by 300 ms more. Each newly opened port therefore adds about half a
                    // second to the connect.
                    GlobalCOM[tmpComCountNIM].DtrEnable = true;
                    GlobalCOM[tmpComCountNIM].RtsEnable = true;

                    if (!GlobalCOM[tmpComCountNIM].IsOpen)
                    {
                        try
                        {
                            GlobalCOM[tmpComCountNIM].Open();
                            Thread.Sleep(200);
                            GlobalCOM[tmpComCountNIM].DtrEnable = false;
                            GlobalCOM[tmpComCountNIM].RtsEnable = false;
                            Thread.Sleep(300);
                            Console.WriteLine(DateTime.Now.ToString() + it.rr.Cg());
                            // The receive handler is attached only to ports opened in this call. A
                            // port that was already open keeps its existing handler and does not
                            // set tmpRes.
                            GlobalCOM[tmpComCountNIM].DataReceived += new SerialDataReceivedEventHandler(GlobalDataR);
                            tmpRes = true;
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine(ex);
                            return false;
                        }
                    }
                    else
                    {
                        //Porta già aperta
                        Console.WriteLine(DateTime.Now.ToString() + it.rr.CH());
                    }
                }
            }
            // True only when at least one port was newly opened. If all used slots were already
            // open, or all slots were skipped, the result is false.
            return tmpRes;
        }

        /// <summary>
        /// Funzione di verifica porta
        /// </summary>
        /// <param name="CommName"></param>
        /// <returns></returns>
        public bool TestCom(string CommName)
        {
            // Tests a single port name with a temporary SerialPort that is not added to GlobalCOM.
            SerialPort TmpCom = new SerialPort();
            string[] availableComs = SerialPort.GetPortNames();

            TmpCom.PortName = CommName;
            string BAUD;

            if ((DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.u()) | (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bT()) | (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS()))
            {
                BAUD = DAT_Global.CurrentSetting.COM_BAUD;
            }
            else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bt())
            {
                return ConnectEzLap();
            }
            else
            {
                BAUD = it.rr.h();
            }

            if (!availableComs.Contains(TmpCom.PortName))
            {
                return false;
            }

            TmpCom.BaudRate = int.Parse(BAUD);
            TmpCom.ReadBufferSize = 32768; // Default 4096
            TmpCom.Parity = Parity.None;
            TmpCom.StopBits = StopBits.One;
            TmpCom.Handshake = Handshake.None;

            // The previous test's port is released, so the same port can be tested again.
            TestedCom?.Dispose();
            TestedCom = TmpCom;

            //Porta chiusa?
            if (!TmpCom.IsOpen)
            {
                try
                {
                    //Apertura Porta
                    TmpCom.Open();
                    Console.WriteLine(DateTime.Now.ToString() + it.rr.Ch());
                    // On success the port stays open, until the next test, with GlobalDataR
                    // attached and has received the same configuration string as SysSRSHWcfg, so
                    // its replies reach DataReady like those of a connected port.
                    TmpCom.DataReceived += new SerialDataReceivedEventHandler(GlobalDataR);
                    TmpCom.Write(it.rr.bZ());
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    return false;
                }
            }
            else
            {
                //Porta già aperta
                Console.WriteLine(DateTime.Now.ToString() + it.rr.CH());
                return false;
            }
            return true;
        }
        /// <summary>
        /// Bluetooth UART comm,
        /// Congiunzione Bluetooth
        /// </summary>
        /// <returns></returns>
        public async Task<bool> ConnectBARTAsync()
        {
            // 1. Scan & Connect
            bleDevice = await ScanAndConnectByName(it.rr.hQ(), 4000);
            // The scan waits up to 4000 ms for a device advertising both the wanted name and the
            // service UUID; null means none was found in time.
            if (bleDevice == null) return false;

            // 2. Scopri servizi e caratteristiche
            var servicesResult = await bleDevice.GetGattServicesForUuidAsync(NUS_SERVICE_UUID);
            if (servicesResult.Status != GattCommunicationStatus.Success) return false;

            // The first service returned for the UUID is used. Characteristics are assigned by
            // matching their UUIDs, and any other characteristic is ignored.
            var service = servicesResult.Services[0];
            var charsResult = await service.GetCharacteristicsAsync();
            foreach (var chr in charsResult.Characteristics)
            {
                if (chr.Uuid == Guid.Parse(it.rr.hq()))
                    txCharacteristic = chr;
                else if (chr.Uuid == Guid.Parse(it.rr.hR()))
                    rxCharacteristic = chr;
            }

            // 3. Subscribe a notifiche
            txCharacteristic.ValueChanged += RxCharacteristic_ValueChanged;
            await Task.Delay(100);

            GattCommunicationStatus status = GattCommunicationStatus.Unreachable;
            // Up to two attempts, 100 ms apart, to enable notifications, logging each result and
            // the connection status. The method returns true even if both attempts fail; only a
            // console message records that.
            for (int i = 1; i <= 2; i++)
            {
                try
                {
                    status = await txCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(GattClientCharacteristicConfigurationDescriptorValue.Notify);
                    if (status == GattCommunicationStatus.Success)
                    {
                        Console.WriteLine(it.rr.hr() + i + it.rr.Bc());
                        break;
                    }
                    Console.WriteLine(it.rr.hS() + i + it.rr.hs() + status);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(it.rr.hT() + i + it.rr.da() + ex.Message);
                }
                Console.WriteLine(it.rr.ht() + bleDevice.ConnectionStatus);
                await Task.Delay(100);
            }

            if (status != GattCommunicationStatus.Success)
            {
                Console.WriteLine(it.rr.hU());
            }

            return true;
        }

        private void RxCharacteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // Each notification is read with a fresh DataReader. Dataread is given the shared
            // BartCommand list, and a true result means the list now holds a complete command;
            // it stops after that line's LF, so it reads again for the rest of the notification.
            BART_interface tmpLapData = new BART_interface();
            var reader = DataReader.FromBuffer(args.CharacteristicValue);

            while (tmpLapData.Dataread(reader, BartCommand))
            {
                // The assembled command is logged twice, as numbers formatted with it.rr.ca() and
                // as UTF-8 text, before translation.
                DAT_Global.Log.LogWrite(it.rr.CI() + string.Join(it.rr.h(), BartCommand.Select(x => x.ToString(it.rr.ca()))));
                DAT_Global.Log.LogWrite(it.rr.CI() + Encoding.UTF8.GetString(BartCommand.Select(i => (byte)i).ToArray()));

                tmpLapData.RxTranslate(BartCommand.ToArray(), 0);
                // Clearing after translation starts the next command with an empty list. DataReady
                // is then raised on the Bluetooth callback thread.
                BartCommand.Clear();
                SysEventArgs eventArgs = new SysEventArgs(tmpLapData.rxData, ButtonEquivalent.SERIAL);
                DataReady?.Invoke(sender, eventArgs);
            }
        }
        /// <summary>
        /// Ricerca del BART per nome
        /// </summary>
        /// <param name="targetName"></param>
        /// <param name="timeoutMs"></param>
        /// <returns></returns>
        private static async Task<BluetoothLEDevice?> ScanAndConnectByName(string targetName, int timeoutMs = 5000)
        {
            var deviceFoundTcs = new TaskCompletionSource<BluetoothLEDevice>();

            // Active scanning asks devices for scan responses, which can carry the local name that
            // the filter below needs.
            var watcher = new BluetoothLEAdvertisementWatcher
            {
                ScanningMode = BluetoothLEScanningMode.Active
            };

            watcher.Received += async (w, btAdv) =>
            {
                try
                {
                    string name = btAdv.Advertisement.LocalName;
                    // Advertisements without a name, with another name, or without the service
                    // UUID are ignored, so the watcher keeps listening until a match arrives or
                    // the timeout runs out.
                    if (string.IsNullOrEmpty(name) || name != targetName)
                        return;

                    var serviceUuids = btAdv.Advertisement.ServiceUuids;
                    if (!serviceUuids.Contains(NUS_SERVICE_UUID))
                        return;
                    Console.WriteLine(it.rr.iL() + name + it.rr.gm() + btAdv.BluetoothAddress.ToString(it.rr.il()) + it.rr.Bc());
                    // Ferma scansione e connetti
                    watcher.Stop();
                    // The watcher stops before connecting. TrySetResult and TrySetException make a
                    // second matching advertisement harmless, because only the first outcome is
                    // kept.
                    var device = await BluetoothLEDevice
                        .FromBluetoothAddressAsync(btAdv.BluetoothAddress)
                        .AsTask()
                        .ConfigureAwait(false);

                    deviceFoundTcs.TrySetResult(device);
                }
                catch (Exception ex)
                {
                    deviceFoundTcs.TrySetException(ex);
                }
            };

            watcher.Start();
            Console.WriteLine(it.rr.hu() + targetName + it.rr.hV());
            // Whichever finishes first wins. The watcher is stopped again here because on timeout
            // the handler never stopped it, and Stop errors are ignored.
            var finished = await Task.WhenAny(deviceFoundTcs.Task, Task.Delay(timeoutMs));
            try { watcher.Stop(); } catch { }

            // On a match the device is returned. An exception captured in the handler is rethrown
            // by this await; a timeout returns null.
            if (finished == deviceFoundTcs.Task)
                return await deviceFoundTcs.Task;

            return null;
        }
        /// <summary>
        /// Scrittura su Bluetooth
        /// </summary>
        /// <param name="text"></param>
        public void SendData(string text)
        {
            // Does nothing until ConnectBARTAsync has assigned the write characteristic.
            if (rxCharacteristic == null) return;

            byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
            var writer = new DataWriter();
            writer.WriteBytes(data);

            // The write runs as a fire-and-forget task without waiting for the device to
            // acknowledge. Errors are only printed, so callers never learn whether a command was
            // delivered.
            async Task WriteAsyncSafe()
            {
                try
                {
                    await rxCharacteristic
                        .WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithoutResponse);

                    Console.WriteLine(it.rr.iM());
                }
                catch (Exception ex)
                {
                    Console.WriteLine(it.rr.im() + ex.Message);
                }
            }

            // Esegui in background senza blocco UI
            Task.Run(WriteAsyncSafe);
        }
        /// <summary>
        /// Connessione Porta USB per EzLap
        /// </summary>
        /// <returns>True: connessa</returns>
        public bool ConnectEzLap()
        {
            const int HID_UART_SUCCESS = 0;
            UInt32 dev_num = 0;
            int status = HID_UART_SUCCESS;

            UInt16 HID_UART_VID = 0x10C4;
            UInt16 HID_UART_PID = 0x86B9;

            StringBuilder devSN = new StringBuilder(it.rr.h(), 260);

            // Counts devices with the given VID/PID pair. Each index whose string query succeeds
            // leads to an open, and the resulting handle is kept in EzLapPtr for the polling
            // reader.
            if (SLABHIDTOUART_DLL.SLABHIDTOUART.HidUart_GetNumDevices(ref dev_num, HID_UART_VID, HID_UART_PID) == HID_UART_SUCCESS)
            {
                IntPtr device = IntPtr.Zero;

                for (UInt32 i = 0; i < dev_num; i++)
                {

                    if (SLABHIDTOUART_DLL.SLABHIDTOUART.HidUart_GetString((UInt32)i, HID_UART_VID, HID_UART_PID, devSN, 4) == HID_UART_SUCCESS)
                    {
                        status = SLABHIDTOUART_DLL.SLABHIDTOUART.HidUart_Open(ref device, (UInt32)i, HID_UART_VID, HID_UART_PID);
                        DAT_Global.CurrentSetting.EzLapPtr = device;
                    }
                }
                if (status != HID_UART_SUCCESS)
                {
                    return false;
                }
            }
            // Each later step runs only if every earlier one succeeded: part number query, UART
            // configuration, then timeouts. The first failure makes the method return false.
            if (status == HID_UART_SUCCESS)
            {
                Byte major = 0;
                Byte minor = 0;
                status = SLABHIDTOUART_DLL.SLABHIDTOUART.HidUart_GetPartNumber(DAT_Global.CurrentSetting.EzLapPtr, ref major, ref minor);
            }
            if (status == HID_UART_SUCCESS)
            {
                // 38400 baud, 8 data bits, no parity, stop bit 1, no flow control
                status = SLABHIDTOUART_DLL.SLABHIDTOUART.HidUart_SetUartConfig(DAT_Global.CurrentSetting.EzLapPtr, 38400, 3, 0, 1, 0);
            }
            if (status == HID_UART_SUCCESS)
            {
                status = SLABHIDTOUART_DLL.SLABHIDTOUART.HidUart_SetTimeouts(DAT_Global.CurrentSetting.EzLapPtr, 1, 2000);
            }

            if (status == HID_UART_SUCCESS)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Cross-lane device legacy branch: accumulate raw bytes into a
        /// per-port buffer, frame on 21-byte DSx00 telegrams ([0xE0][..][0x15]...[0xEB]),
        /// and buffer the rest as ASCII for line-based (`\n`-terminated) NORRELIX frame
        /// extraction.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<byte>> dsByteBuffers
            = new System.Collections.Generic.Dictionary<string, System.Collections.Generic.List<byte>>();
        /// <summary>
        /// Keyed by port name. Holds printable characters that arrived outside DS frames until a
        /// line feed ends the line.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, System.Text.StringBuilder> auxAsciiBuffers
            = new System.Collections.Generic.Dictionary<string, System.Text.StringBuilder>();

        private void ProcessDsAndAuxBytes(
            object? sender,
            System.IO.Ports.SerialPort receiverCOM,
            int laneScaler,
            int indx)
        {
            string portName = receiverCOM.PortName;
            var pending = new List<SysEventArgs>();
            try
            {
            lock (serialBufferLock)
            {
            // Buffers are created the first time a port name is seen; ComClear removes them all,
            // and the next read recreates them.
            if (!dsByteBuffers.ContainsKey(portName))
                dsByteBuffers[portName] = new System.Collections.Generic.List<byte>();
            if (!auxAsciiBuffers.ContainsKey(portName))
                auxAsciiBuffers[portName] = new System.Text.StringBuilder();

            // All bytes waiting on the port are read in one call and added to the port's byte
            // queue, so frames split across receive events are joined here.
            int avail = receiverCOM.BytesToRead;
            if (avail <= 0) return;

            byte[] raw = new byte[avail];
            int got = receiverCOM.Read(raw, 0, avail);
            if (got <= 0) return;

            var dsq = dsByteBuffers[portName];
            for (int i = 0; i < got; i++) dsq.Add(raw[i]);
            var aux = auxAsciiBuffers[portName];

            // Example: queued bytes 41 42 then E0 ?? 15 followed by 17 more bytes ending in EB.
            // The 41 and 42 go into the ASCII buffer, and the last 21 bytes come out as one DS
            // frame. If only 10 frame bytes have arrived, the loop stops and waits.
            while (dsq.Count > 0)
            {
                if (dsq[0] == 0xE0)
                {
                    // Need header validation: byte[2] must be 0x15, byte[20] must be 0xEB.
                    // If we don't have at least 3 bytes yet, wait for more data.
                    if (dsq.Count < 3) break;
                    // A start byte without 0x15 at offset 2, or without 0xEB at offset 20, is
                    // dropped alone and scanning restarts one byte later, so a real frame starting
                    // inside the rejected bytes can still be found.
                    if (dsq[2] != 0x15)
                    {
                        // Irregular header: slide one
                        dsq.RemoveAt(0);
                        continue;
                    }
                    if (dsq.Count < 21) break; // wait for the rest
                    if (dsq[20] != 0xEB)
                    {
                        dsq.RemoveAt(0);    // corrupt, slide one
                        continue;
                    }
                    const int FRAME_SIZE = 21;
                    var full = new int[FRAME_SIZE];
                    for (int n = 0; n < FRAME_SIZE; n++) full[n] = dsq[n];
                    dsq.RemoveRange(0, FRAME_SIZE);
                    // Any partial ASCII text collected before a DS frame is discarded when the
                    // frame is accepted.
                    aux.Clear();   // drop any partial ASCII collected before this DS frame

                    var DSData = new DSx00_interface();
                    DAT_Global.Log.LogWrite(it.rr.Ci() + portName + it.rr.BL() + string.Join(it.rr.h(), full.Select(x => x.ToString(it.rr.ca()))));
                    // The slot index is limited to the OldDSx00Data range for storage, while
                    // RxTranslate still receives the port's own index.
                    int idx = (indx >= 0 && indx < OldDSx00Data.Length) ? indx : 0;
                    DSData.RxTranslate(full, OldDSx00Data[idx], laneScaler, indx, DAT_Global.CurrentSetting.DSmodLanes);
                    // The new frame becomes the reference for the next frame from this port,
                    // whether or not it is dispatched below.
                    OldDSx00Data[idx] = full;

                    // Frames translated as SKIP are remembered but never raised.
                    if (DSData.rxData.RxState != Datatransporter.RxStates.SKIP)
                    {
                        var evt = new SysEventArgs(DSData.rxData, ButtonEquivalent.SERIAL);
                        pending.Add(evt);
                    }
                }
                else
                {
                    byte b = dsq[0];
                    dsq.RemoveAt(0);
                    if (b == 0x0A)                                 // \n terminates an ASCII frame
                    {
                        // On a line feed the collected text ends a line. A trailing carriage
                        // return is trimmed, though a carriage return is never appended since it
                        // is not printable.
                        string line = aux.ToString().TrimEnd('\r');
                        aux.Clear();
                        // Only the text from the it.rr.CJ() marker onward is kept, prefixed with
                        // it.rr.Cj(), so noise in front of the marker on the same line does not
                        // reach the parser.
                        if (line.Contains(it.rr.CJ()))
                        {
                            // Keep the frame from its prefix onward
                            int prefixIdx = line.IndexOf(it.rr.CJ());
                            string framed = it.rr.Cj() + line.Substring(prefixIdx);
                            var SRSmod = new NORRELIX_interface();
                            DAT_Global.Log.LogWrite(it.rr.Ci() + portName + it.rr.BL() + SRSmod.RxTranslate(framed, laneScaler, indx));
                            var evt = new SysEventArgs(SRSmod.rxData, ButtonEquivalent.SERIAL);
                            pending.Add(evt);
                        }
                        else if (!string.IsNullOrWhiteSpace(line))
                        {
                            // Non-empty lines without the marker are only logged and never raised
                            // as data.
                            DAT_Global.Log.LogWrite(it.rr.Ci() + portName + it.rr.BL() + line);
                        }
                    }
                    else if (b >= 0x20 && b <= 0x7E)               // printable ASCII
                    {
                        // Printable bytes 0x20 to 0x7E are collected; all other control bytes are
                        // dropped silently.
                        aux.Append((char)b);
                    }
                    // ignore \r and other control bytes
                }
            }
            }
            }
            finally
            {
                // Frames read before a failing one are still handed on.
                foreach (var pendingEvt in pending)
                    DataReady?.Invoke(sender, pendingEvt);
            }
        }

        /// <summary>
        /// Utility: pull the complete lines received so far from an NORRELIX-style SerialPort.
        /// </summary>
        /// <param name="port">Current COM port</param>
        /// <returns>List of strings received</returns>
        private List<string> GetCompleteLines(SerialPort port)
        {
            var lines = new List<string>();

            // Everything already received is read before the lock is taken, then appended to the
            // port's stored text.
            string incoming = port.ReadExisting();

            lock (serialBufferLock)
            {
                if (!serialBuffers.ContainsKey(port.PortName))
                    serialBuffers[port.PortName] = it.rr.h();

                serialBuffers[port.PortName] += incoming;

                // Complete lines are cut off in order, ending at the separator from it.rr.F().
                // Example: two complete lines and half of a third return two lines, and the half
                // line waits for the next call. Empty lines are dropped.
                while (serialBuffers[port.PortName].Contains(it.rr.F()))
                {
                    int idx = serialBuffers[port.PortName].IndexOf(it.rr.F());
                    string line = serialBuffers[port.PortName].Substring(0, idx).TrimEnd('\r');  // rimuove \r del '\r\n'
                    serialBuffers[port.PortName] = serialBuffers[port.PortName].Substring(idx + 1); // consuma fino a \n incluso

                    if (!String.IsNullOrEmpty(line))
                        lines.Add(line);
                }
            }

            return lines;
        }

        private void GlobalDataR(object? sender, SerialDataReceivedEventArgs e)
        {
            SerialPort? ReceiverCOM = sender as SerialPort;

            int LaneScaler, Indx;
            // Every exception in the receive path is swallowed, including a port closing mid-read,
            // so a failing port never stops the serial event thread.
            try
            {
                // The port's position in COM_LIST picks its lane offset. Example: the third listed
                // port with ModuleLanes[2] equal to 4 gets LaneScaler 3. An unlisted port falls
                // back to slot 0.
                Indx = DAT_Global.CurrentSetting.COM_LIST.IndexOf(ReceiverCOM.PortName);
                if (Indx < 0) Indx = 0;  // defensive: port not in the saved list, fall back to index 0

                /*
                 * NORRELIX Family CASE
                 */
                if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.u())
                {
                    LaneScaler = DAT_Global.CurrentSetting.ModuleLanes[Indx] - 1;
                    var lines = GetCompleteLines(ReceiverCOM);

                    foreach (var line in lines)
                    {
                        var NORRELIXData = new NORRELIX_interface();
                        DAT_Global.Log.LogWrite(it.rr.Ci() + ReceiverCOM.PortName.ToString() + it.rr.BL() + NORRELIXData.RxTranslate(line, LaneScaler, Indx));
                        var eventArgs = new SysEventArgs(NORRELIXData.rxData, ButtonEquivalent.SERIAL);
                        DataReady?.Invoke(sender, eventArgs);
                    }
                }

                /*
                 * DSx00 and DSx00 x NORRELIX extension CASE
                 */
                else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bT() || DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS())
                {
                    // The it.rr.bS() interface with conversion on uses line parsing. The
                    // it.rr.bT() interface, and it.rr.bS() without conversion, use byte framing.
                    // Any other interface reads nothing here.
                    if (DAT_Global.CurrentSetting.SRSAUXconv && DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS())
                    {
                        //Extension branch AUX - Separate
                        LaneScaler = DAT_Global.CurrentSetting.ModuleLanes[Indx] - 1;
                        var lines = GetCompleteLines(ReceiverCOM);

                        foreach (var line in lines)
                        {
                            var NORRELIXData = new NORRELIX_interface();
                            DAT_Global.Log.LogWrite(it.rr.Ci() + ReceiverCOM.PortName.ToString() + it.rr.BL() + NORRELIXData.RxTranslate(line, LaneScaler, Indx));
                            var eventArgs = new SysEventArgs(NORRELIXData.rxData, ButtonEquivalent.SERIAL);
                            DataReady?.Invoke(sender, eventArgs);
                        }
                    }
                    else
                    {
                        //Cross-device legacy branch - byte framing for DS telegrams and ASCII lines
                        LaneScaler = DAT_Global.CurrentSetting.ModuleLanes[Indx] - 1;
                        ProcessDsAndAuxBytes(sender, ReceiverCOM, LaneScaler, Indx);
                    }
                }
            }
            catch
            {
                //Lost closing connection, messaging, device stop...
            }
        }
        /// <summary>
        /// Invio Stringa su tutte le COM aperte
        /// </summary>
        /// <param name="Str"></param>
        public void ComWrite(string Str)
        {
            // The same text goes to every open port. A failure on one port is ignored so the
            // others still receive the command.
            foreach (SerialPort port in GlobalCOM)
            {
                try
                {
                    if (port != null && port.IsOpen)
                    {
                        port.Write(Str);
                    }
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Pulizia con drenaggio in Ricezione e Trasmissione
        /// </summary>
        public void ComClear()
        {
            // Discards both hardware queues on every open port, then drops all three software
            // buffer maps under the lock. Partial lines and frames are lost.
            foreach (SerialPort port in GlobalCOM)
            {
                try
                {
                    if (port != null && port.IsOpen)
                    {
                        port.DiscardInBuffer();
                        port.DiscardOutBuffer();
                    }
                }
                catch
                {
                }
            }
            lock (serialBufferLock)
            {
                serialBuffers.Clear();
                dsByteBuffers.Clear();
                auxAsciiBuffers.Clear();
            }
        }

        /// <summary>
        /// Drains only the INPUT (RX) queue on every slot except the [0]
        /// primary, and clears the matching line and frame buffers.
        /// </summary>
        public void ClearSecondaryBuffers()
        {
            // Starts at index 1, so the primary port keeps its input. Only input is discarded, and
            // the matching buffers are emptied but kept.
            for (int i = 1; i < GlobalCOM.Count; i++)
            {
                var port = GlobalCOM[i];
                try
                {
                    if (port != null && port.IsOpen)
                        port.DiscardInBuffer();
                }
                catch { }
                if (port != null && !string.IsNullOrEmpty(port.PortName))
                {
                    lock (serialBufferLock)
                    {
                        if (serialBuffers.ContainsKey(port.PortName))
                            serialBuffers[port.PortName] = it.rr.h();
                        if (dsByteBuffers.ContainsKey(port.PortName))
                            dsByteBuffers[port.PortName].Clear();
                        if (auxAsciiBuffers.ContainsKey(port.PortName))
                            auxAsciiBuffers[port.PortName].Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Rilascio seriale
        /// </summary>
        public void ComRelease()
        {
            // Closes and disposes all seven ports. The list keeps the disposed objects, and
            // SysInit builds new ones.
            foreach (SerialPort port in GlobalCOM)
            {
                port.Close();
                port.Dispose();
            }
        }
        #endregion
        /// <summary>
        /// Cambio Pannelli...
        /// </summary>
        /// <param name="DockP"></param>
        /// <param name="UiAdd"></param>
        /// <param name="ToClean"></param>
        public void ChangePanel(DockPanel DockP, UIElement UiAdd, Object ToClean)
        {
            // Clearing the panel first means exactly one child is shown. Going back to the home
            // panel also shows the title and stops RaceDaemon.
            DockP.Children.Clear();
            if (UiAdd == DAT_Global.P_Home)
            {
                DAT_Global.NORRELIXTitle.Visibility = Visibility.Visible;
                DAT_Global.RaceDaemon.Stop();
            }
            DockP.Children.Add(UiAdd);
            // ToClean is only checked for null. A non-null value forces a full collection and
            // waits for finalizers, which blocks the UI thread until they finish.
            if (ToClean != null)
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }
        #region ButtonEquivalent
        /// <summary>
        /// As Event Args - event controls via U.I. etc.
        /// </summary>
        public class SysEventArgs : EventArgs
        {
            public ButtonEquivalent Data { get; }
            public Datatransporter RxData { get; } = new Datatransporter();
            /// <summary>
            /// The constructor always overwrites the default RxData. Rotation events pass null, so
            /// their handlers receive a null RxData.
            /// </summary>
            public SysEventArgs(Datatransporter rxDataVal, ButtonEquivalent data)
            {
                RxData = rxDataVal;
                Data = data;
            }
        }

        /// <summary>
        /// GO (UI): Go to starting panel
        /// GO Race: Start/Nth manche start
        /// STOP Race: Stop race
        /// PAUSA RIAVVIA: Fa ripartire la sessione di gara dal punto del cron in cui viene fatta la pausa
        /// PAUSA: Mette il cron in pausa (trasparente per la sessione di gara)
        /// </summary>
        public enum ButtonEquivalent
        {
            GO_UI,
            GO,
            STOP,
            PAUSE_RESTART,
            PAUSE,
            /// <summary>
            /// ROTATE through NEW_TURN are raised only by AutoTimer_Tick, TIME only by the DSx00
            /// tick, and SERIAL by every hardware receive path.
            /// </summary>
            ROTATE,
            END_ROTATE,
            CHANGE_DRIVERS,
            NEW_TURN,
            TIME,
            SERIAL,
            AUX,
            STATUS,
            NONE
        }
        #endregion
    }
}

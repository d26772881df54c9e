/*
 * Runs the timing hardware chosen by SelectedHwInterface: up to seven serial ports, an HID-to-UART
 * device or a Bluetooth LE link. Incoming data passes through GlobalDataR, EzLaptimer_Tick or
 * RxCharacteristic_ValueChanged into an interface class's RxTranslate and leaves as DataReady
 * events. Interpreter takes a datagram with the UI state and race, adjusts the datagram's state,
 * time or laps, and starts or stops the local clocks. Commands go out as DAT_Global.CM strings,
 * either to every open port or over BLE. Three timer and stopwatch pairs and the rotation flags
 * are shared state, and SysInit must run before any other member.
 */
using ColorPicker.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net.Http.Headers;
using System.Speech.Synthesis;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;
using static NORRELIX.GLO_Struct;

namespace NORRELIX
{
    public class ENG_System
    {
        /// <summary>
        /// Meaning of each value as this file uses it: TIME tags the once-a-second clock datagram,
        /// SERIAL tags data decoded from hardware, and ROTATE, END_ROTATE, CHANGE_DRIVERS and
        /// NEW_TURN tag the four auto-rotation stages raised by AutoTimer_Tick.
        /// </summary>
        public enum ButtonEquivalent
        {
            GO_UI,
            GO,
            STOP,
            PAUSE_RESTART,
            PAUSE,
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

        /// <summary>
        /// Pairs a datagram with the ButtonEquivalent that produced it. The auto-rotation events
        /// pass null for RxData, so a handler has to check Data before it reads RxData.
        /// </summary>
        public class SysEventArgs : EventArgs
        {
            public ButtonEquivalent Data { get; }
            public Datatransporter RxData { get; }
            /// <summary>
            /// Datatransporter is a reference type, since null is passed for it. RxData therefore
            /// holds the caller's object itself, and later changes to it show through, such as the
            /// state, time or laps that Interpreter rewrites.
            /// </summary>
            public SysEventArgs(Datatransporter rxDataVal, ButtonEquivalent data)
            {
                RxData = new Datatransporter();
                RxData = rxDataVal;
                Data = data;
            }
        }


        /// <summary>
        /// Three timer and stopwatch pairs. DSx00 gives the session clock for DSx00 and NORRELIX, EzLap
        /// polls the HID detector, and AutoRotation drives the driver-rotation sequence.
        /// </summary>
        System.Timers.Timer DSx00timer;
        System.Timers.Timer AutoRotationTimer;
        System.Timers.Timer EzLaptimer;
        Stopwatch AutoRotStopwatch;
        Stopwatch DSx00Stopwatch;
        Stopwatch EzLapStopwatch;
        /// <summary>
        /// One-shot flags for the ROTATE, END_ROTATE and CHANGE_DRIVERS stages of a rotation cycle.
        /// Each is set the first time its stage fires, so that later one-second ticks do not repeat
        /// that stage. StopTimers clears them, and so does the Interpreter branch that starts a
        /// rotation.
        /// </summary>
        private bool isRotated = false;
        private bool isEndRotated = false;
        private bool isDriversChanged = false;
        /// <summary>
        /// These are static, so the BLE connection and its two characteristics are shared by every
        /// ENG_System instance. SendData checks rxCharacteristic for null to tell whether a BART
        /// link exists.
        /// </summary>
        private static BluetoothLEDevice bleDevice;
        private static GattCharacteristic txCharacteristic;
        private static GattCharacteristic rxCharacteristic;
        /// <summary>
        /// The last DSx00 frame seen on each port, by port index 0 to 6. RxTranslate compares the
        /// new frame with it to find what changed.
        /// </summary>
        private int[][] OldDSx00Data = new int[7][] { new int[21], new int[21], new int[21], new int[21], new int[21], new int[21], new int[21] };
        /// <summary>
        /// Collects bytes across BLE notifications. BART_interface.Dataread appends to it, and the
        /// list is cleared only after Dataread reports a complete command. A command split over
        /// several notifications is therefore assembled here.
        /// </summary>
        List<int> BartCommand = new List<int>();
        // The port that the last TestCom left open for the unit's answer; the next test releases it.
        SerialPort? TestedCom;

        /// <summary>
        /// Seven port slots. Slot i is configured from COM_LIST[i], and the same index selects
        /// ModuleLanes and OldDSx00Data in GlobalDataR. The slots are created once in SysInit and
        /// reused by InitCom.
        /// </summary>
        public List<SerialPort> GlobalCOM { get; set; }
        /// <summary>
        /// Raised directly on the thread that received the data: the serial port's receive thread,
        /// the EasyLap timer's thread-pool thread, or the BLE notification thread. It is not posted
        /// to the dispatcher, so handlers that touch WPF controls must marshal the call themselves.
        /// </summary>
        public event EventHandler<SysEventArgs> DataReady;
        /// <summary>
        /// Posted to the WPF dispatcher through BeginInvoke, so handlers run on the UI thread, and
        /// only after the tick that raised the event has returned.
        /// </summary>
        public event EventHandler<SysEventArgs> DSx00_tick;
        /// <summary>
        /// Raised once for each rotation stage on the UI thread, with null RxData and the stage in
        /// Data. NEW_TURN is the exception: it repeats on every tick after its threshold is passed.
        /// </summary>
        public event EventHandler<SysEventArgs> AutoRot_tick;
        /// <summary>
        /// Must be called before InitCom, the timers or ComWrite, because it creates GlobalCOM, the
        /// three timers and the three stopwatches. Until then those fields are null. A
        /// System.Timers.Timer built this way is not running until Start is called.
        /// </summary>
        public void SysInit()
        {
            GlobalCOM = new List<SerialPort>();
            SerialPort tmpGlobalCOM;
            // Seven empty SerialPort objects, one per slot. InitCom later fills in name and baud
            // only for slots whose COM_LIST entry isn't GlobalNone.
            for (int i = 0; i < 7; i++)
            {
                tmpGlobalCOM = new SerialPort();
                GlobalCOM.Add(tmpGlobalCOM);
            }

            ////True Start Timer x00 DSx00timer initialization
            DSx00timer = new System.Timers.Timer(1000) { };
            DSx00timer.Elapsed += new ElapsedEventHandler(DSx00timer_Tick);
            DSx00Stopwatch = new Stopwatch();

            //Turn Timer initialization
            AutoRotationTimer = new System.Timers.Timer(1000) { };
            AutoRotationTimer.Elapsed += new ElapsedEventHandler(AutoTimer_Tick);
            AutoRotStopwatch = new Stopwatch();

            ////EasyLap
            EzLaptimer = new System.Timers.Timer(150);
            EzLaptimer.Elapsed += new ElapsedEventHandler(EzLaptimer_Tick);
            EzLapStopwatch = new Stopwatch();
        }

        /// <summary>
        /// Publishes the session clock once a second as a TIME datagram. Interpreter maps TIME to
        /// the current UI state, so these ticks are what end timed practice and qualifying
        /// sessions.
        /// </summary>
        private void DSx00timer_Tick(object sender, EventArgs e)
        {
            // DateTime.Parse turns the elapsed TimeSpan text into a DateTime on today's date whose
            // TimeOfDay equals the elapsed time. For example, 00:01:05.25 elapsed parses to today
            // at 00:01:05.25. Every consumer in this file reads only TimeOfDay.
            Datatransporter tmpRx = new Datatransporter()
            {
                RxState = Datatransporter.RxStates.TIME,
                RxTime = DateTime.Parse(DSx00Stopwatch.Elapsed.ToString())
            };
            var ev = new SysEventArgs(tmpRx, ButtonEquivalent.TIME);
            // BeginInvoke queues the event on the UI thread and returns at once, so the timer
            // thread is never blocked by UI work.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                DSx00_tick?.Invoke(sender, ev);
            }));
        }
        /// <summary>
        /// Steps through one rotation cycle. With PauseRotationTime 10 and AutoRotationTime 30, the
        /// total is 40 s. ROTATE fires on the first tick past 10 s, END_ROTATE at 36 s or later,
        /// CHANGE_DRIVERS at 37 s or later, and NEW_TURN on every tick past 41 s. Because ticks
        /// come each second, each stage fires on the first tick past its threshold.
        /// </summary>
        private void AutoTimer_Tick(object sender, EventArgs e)
        {
            // The elapsed milliseconds are divided by 1000 below, so the comparisons use
            // fractional seconds. For example, 10 450 ms gives 10.45 s, which already passes a 10
            // s threshold.
            double timeInSeconds = (double)AutoRotStopwatch.Elapsed.TotalMilliseconds;
            timeInSeconds = timeInSeconds / 1000;


            // Rotation runs only while practice turns remain. Once PractTurns reaches maxTurns,
            // the next tick falls to StopTimers, which stops this timer and resets the flags.
            if (DAT_Global.PractTurns < DAT_Global.CurrentSetting.maxTurns)
            {
                // This is the length of one cycle in whole seconds. All the later stage thresholds
                // are offsets from it.
                int totalRotSeconds = DAT_Global.CurrentSetting.PauseRotationTime + DAT_Global.CurrentSetting.AutoRotationTime;
                // The strict greater-than means that a PauseRotationTime of 0 still waits for the
                // first tick with a non-zero elapsed time.
                if (timeInSeconds > DAT_Global.CurrentSetting.PauseRotationTime && !this.isRotated)
                {
                    this.isRotated = true;
                    // The beep and speech run on a background thread because Console.Beep blocks
                    // for its duration. IsBackground lets the process exit without waiting for it.
                    new System.Threading.Thread(() =>
                    {
                        Thread.CurrentThread.IsBackground = true;
                        ////Beep
                        Console.Beep(2000, 100);
                        if (DAT_Global.CurrentSetting.VoiceSel != 0)
                        {
                            DAT_Global.General.Syntet(DAT_Global.dict[NORRELIX_Message.ROTA_IS_ON_IT.ToString()].ToString(), DAT_Global.dict[NORRELIX_Message.CONF_LANGUAGE_CODE.ToString()]);
                        }
                        ////
                    }).Start();
                    // With PowerRotation set, the motor command goes to every open port: Ezlap and
                    // NORRELIX use different command strings, and for other interfaces nothing is
                    // sent. Without PowerRotation, the local clock of the selected interface is
                    // restarted instead.
                    if (DAT_Global.CurrentSetting.PowerRotation)
                    {
                        // A write failure on any port is swallowed. The remaining ports in that
                        // loop are skipped, but the log line and the ROTATE event below still run.
                        try
                        {
                            if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.Ezlap.ToString())
                            {
                                foreach (SerialPort Comm in GlobalCOM)
                                {
                                    if (Comm.IsOpen)
                                    {
                                        Comm.Write(DAT_Global.CM.STMOTOR);
                                    }
                                }
                            }
                            else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString())
                            {
                                foreach (SerialPort Comm in GlobalCOM)
                                {
                                    if (Comm.IsOpen)
                                    {
                                        Comm.Write(DAT_Global.CM.MOTOR);
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                    else
                    {
                        // Restart zeroes the stopwatch, so the session clock for the new driver
                        // counts from 00:00:00 instead of continuing the previous turn.
                        if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.DSx00.ToString())
                        {
                            this.DSx00timer.Start();
                            this.DSx00Stopwatch.Restart();
                        }
                        else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString())
                        {
                            this.DSx00timer.Start();
                            this.DSx00Stopwatch.Restart();
                        }
                        else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.EasyLap.ToString())
                        {
                            this.EzLaptimer.Start();
                            this.EzLapStopwatch.Restart();
                        }
                    }

                    DAT_Global.Log.LogWrite("Start Rotation sequence at:" + DAT_Global.PractTurns.ToString() + DAT_Global.For_CPX6_CB);
                    // Rotation events carry no datagram, only the stage.
                    var ev = new SysEventArgs(null, ButtonEquivalent.ROTATE);
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        AutoRot_tick?.Invoke(sender, ev);
                    }));
                }

                // END_ROTATE fires 4 s before the cycle ends: at 36 s for a 40 s cycle. With
                // PowerRotation set, the end-motor command is sent to the open ports.
                if (timeInSeconds >= (totalRotSeconds - 4) && !this.isEndRotated)
                {
                    this.isEndRotated = true;
                    if (DAT_Global.CurrentSetting.PowerRotation)
                    {
                        try
                        {
                            if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.Ezlap.ToString())
                            {
                                foreach (SerialPort Comm in GlobalCOM)
                                {
                                    if (Comm.IsOpen)
                                    {
                                        Comm.Write(DAT_Global.CM.ENDTMOTOR);
                                    }
                                }
                            }

                            else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString())
                            {
                                foreach (SerialPort Comm in GlobalCOM)
                                {
                                    if (Comm.IsOpen)
                                    {
                                        Comm.Write(DAT_Global.CM.ENDMOTOR);
                                    }
                                }
                            }
                        }
                        catch { }
                    }
                    DAT_Global.Log.LogWrite("End rotation sequence at:" + DAT_Global.PractTurns.ToString());
                    var ev = new SysEventArgs(null, ButtonEquivalent.END_ROTATE);
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        AutoRot_tick?.Invoke(sender, ev);
                    }));
                }

                // CHANGE_DRIVERS fires one second after END_ROTATE's threshold: at 37 s for a 40 s
                // cycle. The timestamp is logged in seconds.
                if (timeInSeconds >= (totalRotSeconds - 3) && !this.isDriversChanged)
                {
                    this.isDriversChanged = true;
                    DAT_Global.Log.LogWrite("Change pilot sound at:" + timeInSeconds.ToString());
                    new System.Threading.Thread(() =>
                    {
                        Thread.CurrentThread.IsBackground = true;
                        ////Beep
                        Console.Beep(1000, 200);
                        ////
                    }).Start();

                    var ev = new SysEventArgs(null, ButtonEquivalent.CHANGE_DRIVERS);
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        AutoRot_tick?.Invoke(sender, ev);
                    }));
                }

                // Past the cycle length plus one second (over 41 s for a 40 s cycle), the
                // interface's clock is stopped and NEW_TURN is raised. No flag guards this block,
                // so it repeats every second until StopTimers stops the rotation timer.
                if (timeInSeconds > totalRotSeconds + 1)
                {
                    if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.DSx00.ToString() || DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString())
                    {
                        this.DSx00timer.Stop();
                        this.DSx00Stopwatch.Stop();
                    }


                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.EasyLap.ToString())
                    {
                        this.EzLaptimer.Stop();
                        this.EzLapStopwatch.Stop();
                    }
                    DAT_Global.Log.LogWrite("New turn begin: " + (DAT_Global.PractTurns + 1).ToString());
                    var ev = new SysEventArgs(null, ButtonEquivalent.NEW_TURN);
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        AutoRot_tick?.Invoke(sender, ev);
                    }));
                }
            }
            else
            {
                // Reaching maxTurns ends the whole sequence, including the session clocks.
                this.StopTimers();
            }
        }
        /// <summary>
        /// Stops the session clock for DSx00 or NORRELIX, or the EasyLap clock, and then always
        /// stops auto-rotation. Clearing the three flags lets the next rotation cycle fire every
        /// stage again.
        /// </summary>
        public void StopTimers()
        {
            if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.DSx00.ToString() || DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString())
            {
                this.DSx00timer.Stop();
                this.DSx00Stopwatch.Stop();
            }
            if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.EasyLap.ToString())
            {
                this.EzLaptimer.Stop();
                this.EzLapStopwatch.Stop();
            }


            this.AutoRotationTimer.Stop();
            this.AutoRotStopwatch.Stop();
            this.isRotated = false;
            this.isEndRotated = false;
            this.isDriversChanged = false;
        }

        /// <summary>
        /// Polls the EasyLap device on each 150 ms tick through a fresh EasyLap_interface. Every
        /// entry found in Ds300List is translated and sent as its own DataReady event.
        /// </summary>
        private void EzLaptimer_Tick(object sender, EventArgs e)
        {
            EasyLap_interface EzLap = new EasyLap_interface();
            // RxTime is set from the EasyLap stopwatch before reading, so every datagram from this
            // poll carries the same clock time.
            EzLap.rxData.RxTime = DateTime.Parse(EzLapStopwatch.Elapsed.ToString());
            SysEventArgs ev;
            // EzLapPtr is the device handle that ConnectEzLap stored, so ConnectEzLap must have
            // succeeded before this timer is started.
            EzLap.Dataread(DAT_Global.CurrentSetting.EzLapPtr);

            foreach (var item in EzLap.rxData.Ds300List)
            {
                EzLap.RxTranslate(item);
                ev = new SysEventArgs(EzLap.rxData, ButtonEquivalent.SERIAL);
                // Raised on the timer's thread-pool thread, not on the dispatcher.
                DataReady?.Invoke(sender, ev);
            }
            // Emptied after dispatch so the same entries aren't handed to DataReady twice.
            EzLap.rxData.Ds300List.Clear();
        }
        /// <summary>
        /// Only Ezlap and NORRELIX hardware accept a pause command. The other interfaces are paused by
        /// the Interpreter clock handling instead.
        /// </summary>
        public void SysPause()
        {
            // The STOP command goes to every open slot, not just the first one.
            if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.Ezlap.ToString())
            {
                foreach (SerialPort Comm in GlobalCOM)
                {
                    if (Comm.IsOpen)
                    {
                        Comm.Write(DAT_Global.CM.STOP);
                    }
                }
            }
            else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString())
            {
                foreach (SerialPort Comm in GlobalCOM)
                {
                    if (Comm.IsOpen)
                    {
                        Comm.Write(DAT_Global.CM.STOP);
                    }
                }
            }
        }
        /// <summary>
        /// Governs the reactivation of the system post-pause and initiates specific sequences based on hardware and settings.
        /// This restart routine is tailored to handle different hardware interfaces or configurations.
        /// </summary>
        public void SysRestart()
        {
            // A restart cancels any auto-rotation in progress. The stopwatch is stopped, not
            // reset, and the rotation flags keep their values until StopTimers or the next
            // rotation start clears them.
            this.AutoRotStopwatch.Stop();
            this.AutoRotationTimer.Stop();
            // A 1700 Hz, 600 ms beep on a background thread marks the restart without blocking the
            // caller.
            new System.Threading.Thread(() =>
            {
                Thread.CurrentThread.IsBackground = true;
                ////Beep
                Console.Beep(1700, 600);
                ////
            }).Start();
            // Serial hardware gets the MOTOR command on every open port. EasyLap has no command,
            // so its clock is restarted from zero instead. BART receives the same MOTOR string
            // over BLE.
            if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.Ezlap.ToString())
                {
                foreach (SerialPort Comm in GlobalCOM)
                {
                    if (Comm.IsOpen)
                    {
                        Comm.Write(DAT_Global.CM.MOTOR);
                    }
                }
            }
            else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString())
            {
                foreach (SerialPort Comm in GlobalCOM)
                {
                    if (Comm.IsOpen)
                    {
                        Comm.Write(DAT_Global.CM.MOTOR);
                    }
                }
            }
            else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.EasyLap.ToString())
            {
                this.EzLaptimer.Start();
                this.EzLapStopwatch.Restart();

            }
            else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.BART.ToString())
            {
                // SendData returns without sending when no BLE characteristic has been set up.
                SendData(DAT_Global.CM.MOTOR);
            }
        }

        /// <summary>
        /// Sends ENDMOTOR to every open port for Ezlap or NORRELIX. Other interfaces get nothing.
        /// </summary>
        public void SysRestartRace()
        {

            if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.Ezlap.ToString())
            {
                foreach (SerialPort Comm in GlobalCOM)
                {
                    if (Comm.IsOpen)
                    {
                        Comm.Write(DAT_Global.CM.ENDMOTOR);
                    }
                }
            }
            else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString())
            {
                foreach (SerialPort Comm in GlobalCOM)
                {
                    if (Comm.IsOpen)
                    {
                        Comm.Write(DAT_Global.CM.ENDMOTOR);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the other senders, this returns after the first open port, so only one unit
        /// receives HWCONFIG.
        /// </summary>
        public void SysSRSHWcfg()
        {

            if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.Ezlap.ToString())
            {
                foreach (SerialPort Comm in GlobalCOM)
                {
                    if (Comm.IsOpen)
                    {
                        Comm.Write(DAT_Global.CM.HWCONFIG);
                        return;
                    }
                }
            }
            else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString())
            {
                foreach (SerialPort Comm in GlobalCOM)
                {
                    if (Comm.IsOpen)
                    {
                        Comm.Write(DAT_Global.CM.HWCONFIG);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Ends the session on the hardware. Serial units get ENDMOTOR on every open port, EasyLap
        /// only has its local clock stopped, and BART gets ENDMOTOR over BLE.
        /// </summary>
        public void SysStop()
        {
            if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.Ezlap.ToString())
            {
                foreach (SerialPort Comm in GlobalCOM)
                {
                    if (Comm.IsOpen)
                    {
                        Comm.Write(DAT_Global.CM.ENDMOTOR);
                    }
                }
            }
            else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString())
            {
                foreach (SerialPort Comm in GlobalCOM)
                {
                    if (Comm.IsOpen)
                    {
                        Comm.Write(DAT_Global.CM.ENDMOTOR);
                    }
                }
            }
            else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.EasyLap.ToString())
            {
                EzLaptimer.Stop();
                EzLapStopwatch.Stop();
            }
            else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.BART.ToString())
            {
                SendData(DAT_Global.CM.ENDMOTOR);
            }
        }

        /// <summary>
        /// Interprets the received data to perform specific operations based on the state and configuration.
        /// </summary>
        /// <param name="tmpRx">The received data packet.</param>
        /// <param name="Best">The best time recorded.</param>
        /// <param name="SyntName">The name associated with the synthesized voice.</param>
        /// <param name="UIState">The current UI state.</param>
        /// <param name="thisRace">The current race instance.</param>
        public void Interpreter(Datatransporter tmpRx, DateTime Best, String SyntName, Datatransporter.RxStates UIState, ENG_Race thisRace)
        {
            // The incoming state is first turned into a session-specific state, then handled by
            // the switch below. Changes made to tmpRx are seen by the caller, because it is a
            // reference. Those changes are RxState set to NONE, a replaced RxTime, decremented
            // RxLaps and RxBest.
            Datatransporter.RxStates currentState = tmpRx.RxState;
            // A clock tick carries no state of its own, so it takes the UI state. In practice this
            // gives TIMEPRA, which is how the duration check below is reached.
            if (currentState == Datatransporter.RxStates.TIME)
            {
                currentState = UIState;
            }

            // Generic LAPS becomes LAPSPRA, LAPSQUAL, LAPWAP or LAPSRACE according to the session
            // type shown in the UI. A LAPS received in any other UI state reaches the default
            // branch.
            if (UIState == Datatransporter.RxStates.TIMEPRA)
            {
                if (currentState == Datatransporter.RxStates.LAPS)
                {
                    currentState = Datatransporter.RxStates.LAPSPRA;
                }
            }
            else if (UIState == Datatransporter.RxStates.TIMEQUAL)
            {
                if (currentState == Datatransporter.RxStates.LAPS)
                {
                    currentState = Datatransporter.RxStates.LAPSQUAL;
                }
            }
            else if (UIState == Datatransporter.RxStates.TIMEWAP)
            {
                if (currentState == Datatransporter.RxStates.LAPS)
                {
                    currentState = Datatransporter.RxStates.LAPWAP;
                }
            }
            else if (UIState == Datatransporter.RxStates.TIMERACE)
            {
                if (currentState == Datatransporter.RxStates.LAPS)
                {
                    // Hardware lanes are numbered from 1 and heat lanes from 0, hence RxLane - 1.
                    // Find must return an entry for the reporting lane. A driver ID of -1 marks a
                    // lane with no driver, and such lanes skip StartBeforeCheck.
                    if (thisRace.ThisRaceHeat.Find(x => x.Lane == tmpRx.RxLane - 1).Driver.ID_Driver != -1)
                    {
                        // In the first manche with StartBefore set, StartBeforeCheck may turn this
                        // crossing into REACTION. That is why the state is checked again on the
                        // next line.
                        currentState = StartBeforeCheck(tmpRx, DAT_Global.CurrentSetting.RaceTrack.StartBefore, thisRace.ThisRaceHeat.Find(x => x.Lane == tmpRx.RxLane - 1).Driver.CurrentManches);
                    }
                    if (currentState == Datatransporter.RxStates.LAPS) // Must be checked again because of StartBeforeCheck
                    {
                        currentState = Datatransporter.RxStates.LAPSRACE;
                    }
                }
            }

            // States produced above, or sent directly by the hardware, select the handling. Any
            // state not listed below is logged by the default branch.
            switch (currentState)
            {
                case Datatransporter.RxStates.GO:
                    // For DSx00 a GO starts the once-a-second tick. The stopwatch either resumes
                    // or starts from zero, depending on DS_wasPaused.
                    if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.DSx00.ToString())
                    {
                        this.DSx00timer.Start();
                        // ENDPAUSE sets DS_wasPaused, so this GO calls Start and the clock
                        // continues. A clock paused at 02:10 then resumes from 02:10. The flag is
                        // cleared here, so the next GO after a normal end calls Restart and begins
                        // at zero.
                        if (DAT_Global.CurrentSetting.DS_wasPaused)
                        {
                            this.DSx00Stopwatch.Start();
                            DAT_Global.CurrentSetting.DS_wasPaused = false;
                        }
                        else
                        {
                            this.DSx00Stopwatch.Restart();
                        }
                        DAT_Global.Log.LogWrite(DateTime.Now.ToString() + DAT_Global.For_CPX6_CB);
                    }
                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.Ezlap.ToString())
                    {
                        // For Ezlap a GO stops both local clocks instead of starting them, and is
                        // logged as a restart.
                        this.DSx00timer.Stop();
                        this.DSx00Stopwatch.Stop();
                        this.EzLaptimer.Stop();
                        this.EzLapStopwatch.Stop();
                        DAT_Global.Log.LogWrite(DateTime.Now.ToString() + "RESTART - EzLap");
                    }
                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString())
                    {
                        // The NORRELIX clock runs locally only in SRSAUXraw mode.
                        if (DAT_Global.CurrentSetting.SRSAUXraw)
                        {
                            this.DSx00timer.Start();
                            if (DAT_Global.CurrentSetting.DS_wasPaused)
                            {
                                this.DSx00Stopwatch.Start();
                                DAT_Global.CurrentSetting.DS_wasPaused = false;
                            }
                            else
                            {
                                this.DSx00Stopwatch.Restart();
                            }
                        }
                        DAT_Global.Log.LogWrite(DateTime.Now.ToString() + DAT_Global.For_CPX6_CB);
                        if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString())
                        {
                            // During NORRELIX practice a GO is reported back to the caller as NONE.
                            if (DAT_Global.PracticeRunning)
                            {
                                // Changing the caller's datagram to NONE tells the caller to
                                // ignore this GO while practice is already running.
                                tmpRx.RxState = Datatransporter.RxStates.NONE;
                            }
                        }
                    }
                    break;

                // The local clock stops for DSx00, and for NORRELIX only in SRSAUXraw mode.
                // PracticeRunning is cleared for every interface.
                case Datatransporter.RxStates.END:
                    if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.DSx00.ToString())
                    {
                        this.DSx00timer.Stop();
                        this.DSx00Stopwatch.Stop();
                    }
                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString())
                    {
                        if (DAT_Global.CurrentSetting.SRSAUXraw)
                        {
                            this.DSx00timer.Stop();
                            this.DSx00Stopwatch.Stop();
                        }
                    }
                    DAT_Global.PracticeRunning = false;
                    DAT_Global.Log.LogWrite("SERIAL END STATE - NON PAZZO SU MANDA SEG ENDMOTOR");
                    break;
                // Ends a timed practice. PracticeDur of 0 means no time limit.
                case Datatransporter.RxStates.TIMEPRA:
                    if (DAT_Global.CurrentSetting.PracticeDur != 0)
                    {
                        // For example, PracticeDur 300 with a tick of 00:05:00 gives 300 >= 300
                        // and ends the session. Because PracticeRunning is cleared below, later
                        // ticks do not repeat this block.
                        if (tmpRx.RxTime.TimeOfDay.TotalSeconds >= DAT_Global.CurrentSetting.PracticeDur && DAT_Global.PracticeRunning)
                        {
                            try
                            {
                                if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.Ezlap.ToString())
                                {
                                    // ComWrite sends to every open port.
                                    ComWrite(DAT_Global.CM.ENDMOTOR);
                                }
                                else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString())
                                {
                                    if (DAT_Global.PracticeRunning)
                                    {
                                        ComWrite(DAT_Global.CM.ENDMOTOR);
                                    }
                                }
                                else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.DSx00.ToString())
                                {
                                    this.DSx00timer.Stop();
                                    this.DSx00Stopwatch.Stop();
                                }
                                else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.EasyLap.ToString())
                                {
                                    this.EzLaptimer.Stop();
                                    this.EzLapStopwatch.Stop();
                                }
                            }
                            catch { }

                            // A long 300 Hz, 1000 ms beep signals the end of the session.
                            new System.Threading.Thread(() =>
                            {
                                Thread.CurrentThread.IsBackground = true;
                                Console.Beep(300, 1000);
                            }).Start();
                            DAT_Global.PracticeRunning = false;
                            // The local clock stops unless SRSAUXconv is set and SRSAUXraw is not.
                            // With SRSAUXconv clear it stops here, and with SRSAUXconv set it
                            // stops only if SRSAUXraw is also set.
                            if (!DAT_Global.CurrentSetting.SRSAUXconv)
                            {
                                this.DSx00timer.Stop();
                                this.DSx00Stopwatch.Stop();
                            }
                            else if (DAT_Global.CurrentSetting.SRSAUXraw)
                            {
                                this.DSx00timer.Stop();
                                this.DSx00Stopwatch.Stop();
                            }
                            // When auto-rotation is configured, the end of practice starts a fresh
                            // rotation cycle from zero. The three stage flags are cleared so that
                            // every stage can fire.
                            if (DAT_Global.CurrentSetting.AutoRotationTime != 0)
                            {
                                this.AutoRotationTimer.Start();
                                this.AutoRotStopwatch.Restart();
                                this.isRotated = false;
                                this.isEndRotated = false;
                                this.isDriversChanged = false;
                            }
                            DAT_Global.Log.LogWrite("Practice time over at turn: " + DAT_Global.PractTurns.ToString() + " - stop");
                        }
                    }
                    break;
                // Same end-of-session logic as practice, driven by QualDur, but no auto-rotation
                // follows.
                case Datatransporter.RxStates.TIMEQUAL:
                    if (DAT_Global.CurrentSetting.QualDur != 0)
                    {
                        if (tmpRx.RxTime.TimeOfDay.TotalSeconds >= DAT_Global.CurrentSetting.QualDur && DAT_Global.PracticeRunning)
                        {
                            try
                            {
                                if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.Ezlap.ToString())
                                {
                                    ComWrite(DAT_Global.CM.ENDMOTOR);
                                }
                                else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString())
                                {
                                    if (DAT_Global.PracticeRunning)
                                    {
                                        ComWrite(DAT_Global.CM.ENDMOTOR);
                                    }
                                }
                                else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.DSx00.ToString())
                                {
                                    this.DSx00timer.Stop();
                                    this.DSx00Stopwatch.Stop();
                                }
                            }
                            catch { }

                            new System.Threading.Thread(() =>
                            {
                                Thread.CurrentThread.IsBackground = true;
                                Console.Beep(300, 1000);
                            }).Start();
                            Console.WriteLine("Qualification time over");
                            DAT_Global.PracticeRunning = false;
                            if (!DAT_Global.CurrentSetting.SRSAUXconv)
                            {
                                this.DSx00timer.Stop();
                                this.DSx00Stopwatch.Stop();
                            }
                            else if (DAT_Global.CurrentSetting.SRSAUXraw)
                            {
                                this.DSx00timer.Stop();
                                this.DSx00Stopwatch.Stop();
                            }
                        }
                    }
                    break;
                // Lap handling in practice only applies while PracticeRunning is set. Laps that
                // arrive after the session has ended produce no sound and no changes.
                case Datatransporter.RxStates.LAPSPRA:
                    if (DAT_Global.PracticeRunning)
                    {
                        // From the second lap on, a lap not already marked best is compared with
                        // Best by time of day. For example, a lap of 00:00:04.8 against a best of
                        // 00:00:05.1 sets RxBest.
                        if (tmpRx.RxLaps > 1 && !tmpRx.RxBest) /////Here do not check time if is the first lap (Laps - 0, RaceConfig.RaceTrack.StartBefore)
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
                        else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.DSx00.ToString())
                        {
                            // This branch runs for a first lap that is not marked best: the
                            // hardware time is replaced by the local clock's elapsed time, on
                            // whichever interface keeps its own clock.
                            if (!tmpRx.RxBest)
                            {
                                tmpRx.RxTime = DateTime.Parse(this.DSx00Stopwatch.Elapsed.ToString());
                            }
                        }
                        else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString() && DAT_Global.CurrentSetting.SRSAUXraw)
                        {
                            if (!tmpRx.RxBest)
                            {
                                tmpRx.RxTime = DateTime.Parse(this.DSx00Stopwatch.Elapsed.ToString());
                            }
                        }
                        else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.EasyLap.ToString())
                        {
                            if (!tmpRx.RxBest)
                            {
                                tmpRx.RxTime = DateTime.Parse(this.EzLapStopwatch.Elapsed.ToString());
                            }
                        }

                        // A best lap gets a high beep of BestBeepDuration × 120 ms at 1500 Hz, so
                        // 5 gives 600 ms. Any other lap gets a low beep of LapBeepDuration × 80 ms
                        // at 600 Hz, so 5 gives 400 ms. A duration of 0 turns the beep off.
                        if (tmpRx.RxBest)
                        {
                            if (DAT_Global.CurrentSetting.BestBeepDuration != 0)
                            {
                                new System.Threading.Thread(() =>
                                {
                                    Thread.CurrentThread.IsBackground = true;
                                    Console.Beep(1500, DAT_Global.CurrentSetting.BestBeepDuration * 120);
                                }).Start();
                            }
                            if (DAT_Global.CurrentSetting.VoiceSel != 0)
                            {
                                new System.Threading.Thread(() =>
                                {
                                    Thread.CurrentThread.IsBackground = true;
                                    // SyntName and the lap time, formatted as hours, minutes and
                                    // seconds, are passed to Syntet on a background thread.
                                    DAT_Global.General.Syntet(SyntName, tmpRx.RxTime.TimeOfDay.ToString(@"h\:mm\:ss"));
                                }).Start();
                            }
                        }
                        else if (!tmpRx.RxBest)
                        {
                            if (DAT_Global.CurrentSetting.LapBeepDuration != 0)
                            {
                                new System.Threading.Thread(() =>
                                {
                                    Thread.CurrentThread.IsBackground = true;
                                    Console.Beep(600, DAT_Global.CurrentSetting.LapBeepDuration * 80);
                                }).Start();

                            }
                        }
                    }
                    break;
                // Only the lane under qualification counts, and only while the session runs.
                // Crossings on any other lane are turned into NONE below, so the caller drops
                // them.
                case Datatransporter.RxStates.LAPSQUAL:
                    if (tmpRx.RxLane == DAT_Global.LaneForQual && DAT_Global.PracticeRunning)
                    {
                        if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.DSx00.ToString())
                        {
                            // BestAndFirst receives the datagram, the current best and the local
                            // clock's elapsed time. RxBest is read after it returns.
                            thisRace.BestAndFirst(tmpRx, Best, DateTime.Parse(this.DSx00Stopwatch.Elapsed.ToString()));
                        }
                        else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString() && DAT_Global.CurrentSetting.SRSAUXraw)
                        {
                            thisRace.BestAndFirst(tmpRx, Best, DateTime.Parse(this.DSx00Stopwatch.Elapsed.ToString()));
                        }

                        if (tmpRx.RxBest)
                        {
                            if (DAT_Global.CurrentSetting.BestBeepDuration != 0)
                            {
                                new System.Threading.Thread(() =>
                                {
                                    Thread.CurrentThread.IsBackground = true;
                                    Console.Beep(1500, DAT_Global.CurrentSetting.BestBeepDuration * 120);
                                    // The spoken time shares this thread with the beep, so in
                                    // qualifying it depends on BestBeepDuration being non-zero
                                    // rather than on VoiceSel.
                                    DAT_Global.General.Syntet(DAT_Global.dict[NORRELIX_Message.QUAL_NOW.ToString()], tmpRx.RxTime.TimeOfDay.ToString(@"h\:mm\:ss"));
                                }).Start();
                            }

                        }
                        else if (!tmpRx.RxBest)
                        {
                            if (DAT_Global.CurrentSetting.LapBeepDuration != 0)
                            {
                                new System.Threading.Thread(() =>
                                {
                                    Thread.CurrentThread.IsBackground = true;
                                    Console.Beep(600, DAT_Global.CurrentSetting.LapBeepDuration * 80);
                                }).Start();
                            }
                        }
                    }
                    else
                    {
                        // NONE marks the crossing as not belonging to the qualifying run.
                        tmpRx.RxState = Datatransporter.RxStates.NONE;
                    }
                    break;
                // Laps in this mode only produce a fixed 600 Hz, 500 ms beep.
                case Datatransporter.RxStates.LAPWAP:
                    new System.Threading.Thread(() =>
                    {
                        Thread.CurrentThread.IsBackground = true;
                        Console.Beep(600, 500);
                    }).Start();
                    break;
                // Race laps are counted only for lanes that have a driver. Best-lap detection goes
                // through BestAndFirst with the local clock time, as in qualifying.
                case Datatransporter.RxStates.LAPSRACE:
                    if (thisRace.ThisRaceHeat.Find(x => x.Lane == tmpRx.RxLane - 1).Driver.ID_Driver != -1)
                    {
                        if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.DSx00.ToString())
                        {
                            thisRace.BestAndFirst(tmpRx, Best, DateTime.Parse(this.DSx00Stopwatch.Elapsed.ToString()));
                        }
                        else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString() && DAT_Global.CurrentSetting.SRSAUXraw)
                        {
                            thisRace.BestAndFirst(tmpRx, Best, DateTime.Parse(this.DSx00Stopwatch.Elapsed.ToString()));
                        }

                        if (tmpRx.RxBest)
                        {
                            if (DAT_Global.CurrentSetting.BestBeepDuration != 0)
                            {
                                new System.Threading.Thread(() =>
                                {
                                    Thread.CurrentThread.IsBackground = true;
                                    Console.Beep(1500, DAT_Global.CurrentSetting.BestBeepDuration * 120);
                                }).Start();
                            }
                            if (DAT_Global.CurrentSetting.VoiceSel != 0)
                            {
                                new System.Threading.Thread(() =>
                                {
                                    Thread.CurrentThread.IsBackground = true;
                                    // The driver's Family value and the lap time are passed to
                                    // Syntet.
                                    DAT_Global.General.Syntet(thisRace.ThisRaceHeat.Find(x => x.Lane == tmpRx.RxLane - 1).Driver.Family, tmpRx.RxTime.TimeOfDay.ToString(@"h\:mm\:ss"));
                                }).Start();
                            }
                        }
                        else if (!tmpRx.RxBest)
                        {
                            if (DAT_Global.CurrentSetting.LapBeepDuration != 0)
                            {
                                new System.Threading.Thread(() =>
                                {
                                    Thread.CurrentThread.IsBackground = true;
                                    Console.Beep(600, DAT_Global.CurrentSetting.LapBeepDuration * 80);
                                }).Start();
                            }
                        }
                    }
                    break;
                // The reaction time is taken from the local session clock for DSx00, or for
                // NORRELIX in SRSAUXraw mode, and stored for the lane's driver through
                // UpdateReact.
                case Datatransporter.RxStates.REACTION:
                    if (thisRace.ThisRaceHeat.Find(x => x.Lane == tmpRx.RxLane - 1).Driver.ID_Driver != -1)
                    {
                        if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.DSx00.ToString())
                        {
                            tmpRx.RxTime = DateTime.Parse(this.DSx00Stopwatch.Elapsed.ToString());
                        }
                        else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString()
                            && DAT_Global.CurrentSetting.SRSAUXraw)
                        {
                            tmpRx.RxTime = DateTime.Parse(this.DSx00Stopwatch.Elapsed.ToString());
                        }
                        thisRace.UpdateReact(thisRace.ThisRaceHeat.Find(x => x.Lane == tmpRx.RxLane - 1).Driver.ID_Driver, tmpRx.RxTime);
                        tmpRx.RxState = Datatransporter.RxStates.REACTION;
                    }
                    break;
                // A pause from the hardware stops the DSx00 clock. For NORRELIX it stops under the
                // same SRSAUXconv and SRSAUXraw rule as the end of practice, and for Ezlap it is
                // only logged.
                case Datatransporter.RxStates.PAUSE:
                    if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.DSx00.ToString())
                    {
                        this.DSx00timer.Stop();
                        this.DSx00Stopwatch.Stop();
                        DAT_Global.Log.LogWrite(DateTime.Now.ToString() + "PAUSE- PilotHW");
                    }
                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString())
                    {
                        if (!DAT_Global.CurrentSetting.SRSAUXconv)
                        {
                            this.DSx00timer.Stop();
                            this.DSx00Stopwatch.Stop();
                        }
                        else if (DAT_Global.CurrentSetting.SRSAUXraw)
                        {
                            this.DSx00timer.Stop();
                            this.DSx00Stopwatch.Stop();
                        }
                        DAT_Global.Log.LogWrite(DateTime.Now.ToString() + "PAUSE- PilotHW");
                    }
                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.Ezlap.ToString())
                    {
                        DAT_Global.Log.LogWrite(DateTime.Now.ToString() + "PAUSE - EzLap");
                    }
                    break;
                // The clock is not restarted here. DS_wasPaused is only marked, so that the GO
                // which follows resumes the stopwatch instead of zeroing it.
                case Datatransporter.RxStates.ENDPAUSE:
                    if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.DSx00.ToString())
                    {
                        DAT_Global.CurrentSetting.DS_wasPaused = true;
                        DAT_Global.Log.LogWrite(DateTime.Now.ToString() + "END PAUSE- PilotHW");
                    }
                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString())
                    {
                        if (DAT_Global.CurrentSetting.SRSAUXraw)
                        {
                            DAT_Global.CurrentSetting.DS_wasPaused = true;
                        }
                        else if (!DAT_Global.CurrentSetting.SRSAUXconv)
                        {
                            DAT_Global.CurrentSetting.DS_wasPaused = true;
                        }
                        DAT_Global.Log.LogWrite(DateTime.Now.ToString() + "END PAUSE- PilotHW");
                    }
                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.Ezlap.ToString())
                    {
                        DAT_Global.Log.LogWrite(DateTime.Now.ToString() + "END PAUSE - EzLap");
                    }
                    break;
                // An abort stops the local clock of the selected interface and clears
                // PracticeRunning, like END, but also covers EasyLap.
                case Datatransporter.RxStates.ABORT:
                    if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.DSx00.ToString())
                    {
                        this.DSx00timer.Stop();
                        this.DSx00Stopwatch.Stop();
                    }
                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString())
                    {
                        if (DAT_Global.CurrentSetting.SRSAUXraw)
                        {
                            this.DSx00timer.Stop();
                            this.DSx00Stopwatch.Stop();
                        }
                    }

                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.EasyLap.ToString())
                    {
                        EzLaptimer.Stop();
                        EzLapStopwatch.Stop();
                    }
                    DAT_Global.PracticeRunning = false;
                    DAT_Global.Log.LogWrite("SERIAL ABORT STATE");
                    break;
                // These states need no action from this class.
                case Datatransporter.RxStates.READY:
                case Datatransporter.RxStates.COUNTDOWN:
                case Datatransporter.RxStates.TIMERACE:
                case Datatransporter.RxStates.TIMEWAP:
                    break;
                // Anything else is written to the console along with its RxMessage.
                default:
                    Console.WriteLine("Dichiarazione non attesa" + tmpRx.RxMessage);
                    break;
            }
        }
        /// <summary>
        /// true switches track power on and false switches it off. On NORRELIX the command is sent only
        /// while a session is running.
        /// </summary>
        public void TogglePower(bool Ptoggle) //ON - OFF
        {
            // Ezlap uses STMOTOR and ENDTMOTOR, while NORRELIX uses MOTOR and ENDMOTOR, and other
            // interfaces get no command.
            if (Ptoggle)
            {
                if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.Ezlap.ToString())
                {
                    ComWrite(DAT_Global.CM.STMOTOR);
                }
                else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString())
                {
                    if (DAT_Global.PracticeRunning)
                    {
                        ComWrite(DAT_Global.CM.MOTOR);
                    }
                }
            }
            else
            {
                if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.Ezlap.ToString())
                {
                    ComWrite(DAT_Global.CM.ENDTMOTOR);
                }
                else if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString())
                {
                    if (DAT_Global.PracticeRunning)
                    {
                        ComWrite(DAT_Global.CM.ENDMOTOR);
                    }
                }
            }
        }
        /// <summary>
        /// Returns the datagram's own state unless StartBefore is set and this is manche 1. In that
        /// case the lap count is shifted down by one and a count of 0 becomes REACTION.
        /// </summary>
        public Datatransporter.RxStates StartBeforeCheck(Datatransporter datTr, bool StartBefore, int manche)
        {
            Datatransporter.RxStates OutRxState = datTr.RxState;
            if (StartBefore && manche == 1)
            {
                // The caller's RxLaps is decremented in place. For example, a reported 1 becomes 0
                // and is treated as a reaction, and a reported 4 becomes 3 and stays LAPS.
                datTr.RxLaps -= 1;
                if (datTr.RxLaps == 0)
                {
                    OutRxState = Datatransporter.RxStates.REACTION;
                }
            }
            return OutRxState;
        }
        /// <summary>
        /// Opens the serial slots for serial interfaces, or hands off to ConnectEzLap or
        /// ConnectBARTAsync. Returns true only if at least one port was opened by this call.
        /// Returns false when a listed port is absent or fails to open, when every slot is
        /// GlobalNone, or when all the listed ports were already open.
        /// </summary>
        public bool InitCom()
        {
            bool retVal = false;
            List<string> COM_LIST = new List<string>();
            string tmpBaud;

            switch (DAT_Global.CurrentSetting.SelectedHwInterface)
            {
                // The switch value itself is ignored. Each case is a guard that compares the
                // interface setting with an enum name, and the first guard that matches wins.
                case var _ when DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.Ezlap.ToString():
                case var _ when DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.DSx00.ToString():
                case var _ when DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString():
                    COM_LIST = DAT_Global.CurrentSetting.COM_LIST;
                    tmpBaud = DAT_Global.CurrentSetting.COM_BAUD;
                    break;
                case var _ when DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.EasyLap.ToString():
                    tmpBaud = DAT_Global.CurrentSetting.EZ_Baud;
                    // EasyLap uses a HID device rather than COM ports, so the serial setup below
                    // is skipped.
                    return ConnectEzLap();
                case var _ when DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.BART.ToString():
                    tmpBaud = DAT_Global.CM.BART_BaudRate;
                    // The BLE connect is awaited on the thread pool and then waited on
                    // synchronously. This blocks the caller for up to the 4000 ms scan plus the
                    // service setup. Because the awaits inside don't resume on the waiting thread,
                    // the wait does not deadlock a UI caller.
                    Task<bool> task = Task.Run(async () => { return await ConnectBARTAsync(); });
                    return task.Result;
                default:
                    COM_LIST = DAT_Global.CurrentSetting.COM_LIST;
                    tmpBaud = DAT_Global.LaptPP.StdBaudRate;
                    break;
            }

            string[] PortNames = SerialPort.GetPortNames();
            // COM_LIST is indexed 0 to 6 here, so it must hold at least seven entries.
            for (int i = 0; i < 7; i++)
            {
                if (COM_LIST[i] != DAT_Global.GlobalNone)
                {
                    if (!PortNames.Contains(COM_LIST[i]))
                    {
                        // The method stops at the first listed port that Windows doesn't report.
                        // Ports opened in earlier slots stay open.
                        return false;
                    }
                    GlobalCOM[i].PortName = COM_LIST[i];
                    GlobalCOM[i].BaudRate = int.Parse(tmpBaud);
                    GlobalCOM[i].ReadBufferSize = 32768;
                    GlobalCOM[i].Parity = System.IO.Ports.Parity.None;
                    GlobalCOM[i].StopBits = System.IO.Ports.StopBits.One;
                    GlobalCOM[i].Handshake = System.IO.Ports.Handshake.None;
                    // DTR and RTS are raised for the open and dropped 200 ms later, then 300 ms
                    // pass before any use. Each newly opened port therefore costs about half a
                    // second.
                    GlobalCOM[i].DtrEnable = true;
                    GlobalCOM[i].RtsEnable = true;
                    if (!GlobalCOM[i].IsOpen)
                    {
                        try
                        {
                            GlobalCOM[i].Open();
                            Thread.Sleep(200);

                            // Turn off DTR and RTS to clear any lines controlling the receiving terminal.
                            GlobalCOM[i].DtrEnable = false;
                            GlobalCOM[i].RtsEnable = false;

                            // Give the serial device time to reboot or it might miss the commands
                            // sent below.  This delay can cause UI to hang so make sure you call
                            // COM.Open earlier.
                            Thread.Sleep(300);
                            Console.WriteLine(DateTime.Now.ToString() + " Open");
                            // The handler is attached only when this call opens the port. A port
                            // that was already open keeps the handlers it had, so calling InitCom
                            // again doesn't attach GlobalDataR a second time.
                            GlobalCOM[i].DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(GlobalDataR);
                            retVal = true;
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e);
                            return false;
                        }
                    }
                    else
                    {
                        // An already open port doesn't set retVal, so this branch alone can't make
                        // InitCom return true.
                        Console.WriteLine(DateTime.Now.ToString() + " Already open");
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Opens a single port to probe a unit and sends HWCONFIG. The unit's answer arrives later
        /// through GlobalDataR and DataReady. True only means that the open and the write
        /// succeeded; false means the port is missing, already open or failed.
        /// </summary>
        public bool TestCom(String CommName)
        {
            SerialPort COM = new SerialPort();
            string[] PortNames = SerialPort.GetPortNames();
            string tmpBaud;
            COM.PortName = CommName;

            switch (DAT_Global.CurrentSetting.SelectedHwInterface)
            {
                case var _ when DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.Ezlap.ToString():
                case var _ when DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.DSx00.ToString():
                case var _ when DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString():
                    tmpBaud = DAT_Global.CurrentSetting.COM_BAUD;
                    break;
                case var _ when DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.EasyLap.ToString():
                    // For EasyLap the probe is simply a full device connect, whatever port name
                    // was given.
                    return ConnectEzLap();
                default:
                    tmpBaud = DAT_Global.LaptPP.StdBaudRate;
                    break;
            }
            // The port name is checked against the ports Windows currently reports before anything
            // is opened.
            if (!PortNames.Contains(COM.PortName))
            {
                return false;
            }

            COM.BaudRate = int.Parse(tmpBaud);
            COM.ReadBufferSize = 32768;
            COM.Parity = System.IO.Ports.Parity.None;
            COM.StopBits = System.IO.Ports.StopBits.One;
            COM.Handshake = System.IO.Ports.Handshake.None;

            // The previous test's port is released, so the same port can be tested again.
            TestedCom?.Dispose();
            TestedCom = COM;

            if (!COM.IsOpen)
            {
                try
                {
                    // If the open or the write throws, false is returned. The port stays in
                    // TestedCom and is released by the next test.
                    COM.Open();
                    Console.WriteLine(DateTime.Now.ToString() + " Open");
                    COM.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(GlobalDataR);
                    COM.Write(DAT_Global.CM.HWCONFIG);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e);
                    return false;
                }
            }
            else
            {
                Console.WriteLine(DateTime.Now.ToString() + " Already open"); return false;
            }
            return true;
        }
        #region BART_EASYRACE

        /// <summary>
        /// This one UUID is used twice: to filter advertisements during the scan and to fetch the
        /// GATT service once connected.
        /// </summary>
        static readonly Guid NUS_SERVICE_UUID = Guid.Parse("6e400001-b5a3-f393-e0a9-e50e24dcca9e");

        /// <summary>
        /// Scans for the BART unit by name, fetches its service, picks the two characteristics and
        /// turns on notifications. Returns true once the service is found, even if notifications
        /// could not be started. Returns false if the device isn't found within 4000 ms or the
        /// service request fails.
        /// </summary>
        public async Task<bool> ConnectBARTAsync()
        {
            GattDeviceServicesResult serviceResult;
            GattCommunicationStatus status;
            int retry;

            bleDevice = await ScanAndConnectByName(DAT_Global.CM.BART_Name, 4000);

            if (bleDevice != null)
            {
                // Using agnostic services
                serviceResult = await bleDevice.GetGattServicesForUuidAsync(NUS_SERVICE_UUID);

                if (serviceResult.Status == GattCommunicationStatus.Success)
                {
                    // Only the first returned service is used. GetGattServicesForUuidAsync was
                    // already limited to this one UUID.
                    GattCharacteristicsResult characteristicResult = await serviceResult.Services[0].GetCharacteristicsAsync();

                    // Every service can have multiple characteristics 
                    foreach (GattCharacteristic c in characteristicResult.Characteristics)
                    {
                        // The characteristic matching the TX UUID is the one subscribed for
                        // incoming data. The one matching the RX UUID is the one SendData writes
                        // to.
                        if (c.Uuid == Guid.Parse(DAT_Global.CM.BART_NUS_TX_CHARACTERISTIC_UUID))
                        {
                            txCharacteristic = c;
                        }
                        else if (c.Uuid == Guid.Parse(DAT_Global.CM.BART_NUS_RX_CHARACTERISTIC_UUID))
                        {
                            rxCharacteristic = c;
                        }
                    }
                    // The handler is attached before notifications are enabled, so no early
                    // notification is missed.
                    txCharacteristic.ValueChanged += RxCharacteristic_ValueChanged;
                    // try to enable notification for the selected characteristic.
                    await Task.Delay(100);

                    status = GattCommunicationStatus.Unreachable;

                    // Enabling notifications is tried at most twice with a 100 ms pause.
                    // Exceptions are caught per attempt, so a failure on the first try still
                    // allows the second.
                    for (retry = 1; retry <= 2; retry++)
                    {
                        try
                        {
                            status = await txCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                                GattClientCharacteristicConfigurationDescriptorValue.Notify);

                            if (status == GattCommunicationStatus.Success)
                            {
                                Console.WriteLine($"Retry {retry}: Notifications started successfully!");
                                break; // Exit the retry loop if successful
                            }
                            else
                            {
                                Console.WriteLine($"Retry {retry}: Failed to start notifications. Status: {status}");
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Retry {retry}: Error during WriteClientCharacteristicConfigurationDescriptorAsync: {ex.Message}");
                        }

                        Console.WriteLine($"Connection status: {bleDevice.ConnectionStatus}");
                        await Task.Delay(100);
                    }

                    if (status != GattCommunicationStatus.Success)
                    {
                        Console.WriteLine("Max retries reached. Unable to start notifications.");
                    }
                    // Reached after both tries even if status is not Success. The BART link then
                    // sends but receives no notifications.
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Runs on the BLE notification thread for each value the TX characteristic sends.
        /// DataReady is raised only when Dataread reports that BartCommand holds a complete
        /// command.
        /// </summary>
        private void RxCharacteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            // Just handle with the received stream of data 
            BART_interface BartRx = new BART_interface();

            DataReader reader = DataReader.FromBuffer(args.CharacteristicValue);

            if (BartRx.Dataread(reader, BartCommand))
            {
                // The same bytes are logged both as hex pairs and as UTF-8 text.
                DAT_Global.Log.LogWrite("RX BART    *    Raw: " + String.Join(" ", BartCommand.Select(x => x.ToString("X2"))));
                DAT_Global.Log.LogWrite("RX BART    *    Raw: " + Encoding.UTF8.GetString(BartCommand.Select(i => (byte)i).ToArray()));
                BartRx.RxTranslate(BartCommand.ToArray(), 0);
                // Clearing after translation starts the next command from an empty list. Bytes
                // from a partial command stay for the next notification.
                BartCommand.Clear();
                SysEventArgs ev = new SysEventArgs(BartRx.rxData, ButtonEquivalent.SERIAL);
                DataReady?.Invoke(sender, ev);
            }
        }

        /// <summary>
        /// Attempts to connect to a Bluetooth LE device by its name.
        /// </summary>
        /// <param name="targetName">
        /// The exact advertised device name to look for. On embedded peripherals 
        /// this is set by your firmware—ensure it matches exactly.
        /// </param>
        /// <param name="timeoutMs">
        /// Maximum time in milliseconds to wait for the device to be discovered.
        /// If the device isn’t found within this period, the method returns <c>null</c>.
        /// </param>
        /// <returns>
        /// A <see cref="BluetoothLEDevice"/> instance connected to the specified device,
        /// or <c>null</c> if no matching device was found before the timeout expired
        /// or if a connection error occurred.
        /// </returns>
        /// <remarks>
        /// <para>
        /// <b>Important:</b> Because the signalled argument here is the device name,
        /// your firmware must include the Complete Local Name field in its
        /// Advertising or Scan Response packet.
        /// </para>
        /// </remarks>
        private static async Task<BluetoothLEDevice> ScanAndConnectByName(string targetName, int timeoutMs = 5000)
        {
            // Bridges the event-driven watcher to an awaitable result. TrySet is used because more
            // than one advertisement may arrive before the watcher stops.
            var deviceFoundTcs = new TaskCompletionSource<BluetoothLEDevice>();
            // Active scanning requests scan responses, where a peripheral may place its name.
            var watcher = new BluetoothLEAdvertisementWatcher
            {
                ScanningMode = BluetoothLEScanningMode.Active
            };

            // An async void local handler can't return errors, so every exception is placed on the
            // completion source instead, and surfaces at the await below.
            async void Watcher_Received(BluetoothLEAdvertisementWatcher w, BluetoothLEAdvertisementReceivedEventArgs btAdv)
            {
                try
                {
                    string deviceName = btAdv.Advertisement.LocalName;
                    // Advertisements without a name are skipped. Matching needs both the exact
                    // name and the service UUID in the same advertisement.
                    if (!string.IsNullOrEmpty(deviceName))
                    {
                        if (deviceName != targetName)
                        {
                            return;
                        }
                        if (!btAdv.Advertisement.ServiceUuids.Contains(NUS_SERVICE_UUID))
                        {
                            return; // Not a match, continue scanning
                        }
                        Console.WriteLine($"Device found: {deviceName} {btAdv.BluetoothAddress}");
                        // Scanning stops as soon as a match is seen, before connecting, so no
                        // further matches start a second connection.
                        watcher.Stop();
                        var device = await BluetoothLEDevice
                            .FromBluetoothAddressAsync(btAdv.BluetoothAddress)
                            .AsTask()
                            .ConfigureAwait(false);
                        deviceFoundTcs.TrySetResult(device);
                    }
                }
                catch (Exception ex)
                {
                    deviceFoundTcs.TrySetException(ex);
                }
            }

            // Subscribe to the Received event
            watcher.Received += Watcher_Received;
            watcher.Start();
            Console.WriteLine("Scanning for device: " + targetName + "...");

            // Wait until either the device is found or the timeout is reached.
            var completedTask = await Task.WhenAny(deviceFoundTcs.Task, Task.Delay(timeoutMs));
            // This Stop covers the timeout case, where the handler never stopped the watcher. Any
            // exception it throws is ignored.
            try
            {
                watcher.Stop();
            }
            catch { }

            if (completedTask == deviceFoundTcs.Task)
            {
                // If the handler recorded an exception, awaiting the task rethrows it here instead
                // of returning null.
                return await deviceFoundTcs.Task;
            }
            else
            {
                return null; // Device not found by the timeout.
            }
        }

        /// <summary>
        /// Sends a UTF-8 string to the BART unit. The write runs on the thread pool without a
        /// response, so the method returns before the write completes, and a failure only reaches
        /// the console.
        /// </summary>
        public void SendData(string text)
        {
            if (rxCharacteristic == null)
            {
                return;
            }

            byte[] inputData = Encoding.UTF8.GetBytes(text);
            DataWriter writer = new DataWriter();
            writer.WriteBytes(inputData);

            Task.Run(async () =>
            {
                try
                {
                    var status = await rxCharacteristic.WriteValueAsync(writer.DetachBuffer(), GattWriteOption.WriteWithoutResponse);
                    Console.WriteLine("SendData");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Error in Write Notification RX: " + ex.Message);
                }
            });
        }
        #endregion

        #region EASYLAP

        /// <summary>
        /// Finds the HID-to-UART device by its fixed VID and PID, opens it, stores the handle in
        /// EzLapPtr and configures it. Each step runs only if the previous one returned 0, and any
        /// non-zero result gives false.
        /// </summary>
        public bool ConnectEzLap()
        {
            const int HID_UART_SUCCESS = 0;
            uint iNumDevs = 0;

            int ret;
            int ret_val = HID_UART_SUCCESS;

            ushort VID = 0x10C4;
            ushort PID = 0x86B9;
            System.Text.StringBuilder DevStr = new System.Text.StringBuilder("", 260);

            // Counts the attached devices with this VID and PID. Each index is then opened in
            // turn.
            ret = SLABHIDTOUART_DLL.SLABHIDTOUART.HidUart_GetNumDevices(ref iNumDevs, VID, PID);
            if (ret == HID_UART_SUCCESS)
            {
                IntPtr dev = IntPtr.Zero;
                for (uint i = 0; i < iNumDevs; ++i)
                {
                    ret = SLABHIDTOUART_DLL.SLABHIDTOUART.HidUart_GetString(i, VID, PID, DevStr, 4);

                    if (ret == HID_UART_SUCCESS)
                    {
                        ret_val = SLABHIDTOUART_DLL.SLABHIDTOUART.HidUart_Open(ref dev, i, VID, PID);
                        // EzLapPtr is overwritten on each opened device, so with several units
                        // attached the last one opened is the one used.
                        DAT_Global.CurrentSetting.EzLapPtr = dev;
                    }
                }
                if (ret_val != HID_UART_SUCCESS)
                {
                    return false;
                }
            }

            // Each later call runs only while ret_val is still 0, so the first failure skips the
            // rest and ends in false.
            if (ret_val == HID_UART_SUCCESS)
            {
                byte partNum = 0, deviceVersion = 0;
                ret_val = SLABHIDTOUART_DLL.SLABHIDTOUART.HidUart_GetPartNumber(DAT_Global.CurrentSetting.EzLapPtr, ref partNum, ref deviceVersion);
            }


            if (ret_val == HID_UART_SUCCESS)
            {
                // The UART settings and the timeouts below are fixed values applied to the stored
                // handle.
                ret_val = SLABHIDTOUART_DLL.SLABHIDTOUART.HidUart_SetUartConfig(DAT_Global.CurrentSetting.EzLapPtr, 38400, 3, 0, 1, 0);
            }

            if (ret_val == HID_UART_SUCCESS)
            {
                ret_val = SLABHIDTOUART_DLL.SLABHIDTOUART.HidUart_SetTimeouts(DAT_Global.CurrentSetting.EzLapPtr, 1, 2000);
            }

            if (ret_val == HID_UART_SUCCESS)
            {
                return true;
            }
            return false;
        }

        #endregion

        /// <summary>
        /// Serial receive handler shared by every opened slot and by TestCom's port. The port's
        /// index in COM_LIST selects its lane through ModuleLanes, and its OldDSx00Data slot. Any
        /// exception is swallowed by the catch at the end, so a bad read drops only that batch.
        /// </summary>
        private void GlobalDataR(object sender, System.IO.Ports.SerialDataReceivedEventArgs e)
        {
            int Lane = 0;
            int indLane = 0;

            try
            {
                SerialPort sp = (SerialPort)sender;
                // IndexOf gives -1 for a port that isn't in COM_LIST. ModuleLanes[-1] then throws,
                // and the catch below drops the data.
                indLane = DAT_Global.CurrentSetting.COM_LIST.IndexOf(sp.PortName);

                switch (DAT_Global.CurrentSetting.SelectedHwInterface)
                {
                    case var _ when DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.Ezlap.ToString():
                        // ModuleLanes holds one-based lane numbers, and the interface classes
                        // receive them zero-based.
                        Lane = DAT_Global.CurrentSetting.ModuleLanes[indLane] - 1;
                        NORRELIX_interface NorrelixCarRXa = new NORRELIX_interface();
                        // RxTranslate runs inside the log call, because its return value is the
                        // logged text. Removing the log line would also skip parsing. ReadLine
                        // blocks the receive thread until a newline arrives or ReadTimeout passes.
                        DAT_Global.Log.LogWrite("NORRELIX Lane: " + sp.PortName.ToString() + " *  RAW: " + NorrelixCarRXa.RxTranslate(sp.ReadLine(), Lane, indLane));
                        SysEventArgs evNorrelix = new SysEventArgs(NorrelixCarRXa.rxData, ButtonEquivalent.SERIAL);
                        DataReady?.Invoke(sender, evNorrelix);
                        break;

                    case var _ when DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.DSx00.ToString():
                    case var _ when DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString():
                        // NORRELIX in SRSAUXconv mode sends text lines. Otherwise the binary DSx00
                        // frame reader is tried first.
                        if (DAT_Global.CurrentSetting.SRSAUXconv && DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Global.hwE.NORRELIX.ToString())
                        {
                            // Same text-line path as Ezlap. The lane is computed in the same way
                            // on both paths.
                            Lane = DAT_Global.CurrentSetting.ModuleLanes[indLane] - 1;
                            NORRELIX_interface NorrelixCarAux = new NORRELIX_interface();
                            DAT_Global.Log.LogWrite("NORRELIX Lane: " + sp.PortName.ToString() + " *  RAW: " + NorrelixCarAux.RxTranslate(sp.ReadLine(), Lane, indLane));
                            SysEventArgs evAux = new SysEventArgs(NorrelixCarAux.rxData, ButtonEquivalent.SERIAL);
                            DataReady?.Invoke(sender, evAux);
                        }
                        else
                        {
                            Lane = DAT_Global.CurrentSetting.ModuleLanes[indLane] - 1;
                            DSx00_interface DSx00Rx = new DSx00_interface();
                            // Dataread tries to read binary frames into Ds300List. When it returns
                            // false, the data is handled as a text line below.
                            if (DSx00Rx.Dataread(sp))
                            {
                                foreach (var item in DSx00Rx.rxData.Ds300List)
                                {
                                    DAT_Global.Log.LogWrite("NORRELIX Lane: " + sp.PortName.ToString() + " *  RAW: " + String.Join(" ", item.Select(x => x.ToString("X2"))));
                                    // Each frame is compared with the previous frame from the same
                                    // port, so that RxTranslate can report what changed.
                                    // DSmodLanes is passed along with the lane and port index.
                                    DSx00Rx.RxTranslate(item, OldDSx00Data[indLane], Lane, indLane, DAT_Global.CurrentSetting.DSmodLanes);
                                    // The frame object itself becomes the stored previous frame
                                    // for this port.
                                    OldDSx00Data[indLane] = item;
                                    SysEventArgs evDS = new SysEventArgs(DSx00Rx.rxData, ButtonEquivalent.SERIAL);
                                    DataReady?.Invoke(sender, evDS);
                                }
                            }
                            else
                            {
                                // Only lines containing "+RSM:" are parsed, and all others are
                                // logged as not recognized.
                                string txt = sp.ReadLine();
                                // A line containing "+RSM:" is given the "D1" prefix so
                                // NORRELIX_interface can parse it as a normal NORRELIX message.
                                if (txt.Contains("+RSM:"))
                                {
                                    txt = "D1" + txt;
                                    NORRELIX_interface NorrelixCarRX = new NORRELIX_interface();
                                    DAT_Global.Log.LogWrite("NORRELIX Lane: " + sp.PortName.ToString() + " *  RAW: " + NorrelixCarRX.RxTranslate(txt, Lane, indLane));
                                    SysEventArgs evG2 = new SysEventArgs(NorrelixCarRX.rxData, ButtonEquivalent.SERIAL);
                                    DataReady?.Invoke(sender, evG2);
                                }
                                else
                                {
                                    DAT_Global.Log.LogWrite("not recognized...");
                                }
                            }
                        }
                        break;
                }

            }
            catch
            {
                // no-op
            }
        }

        /// <summary>
        /// Writes to every open slot. A write failure throws to the caller and skips the remaining
        /// ports.
        /// </summary>
        public void ComWrite(string Str)
        {
            foreach (SerialPort Comm in GlobalCOM)
            {
                if (Comm.IsOpen) { Comm.Write(Str); };
            }
        }
        /// <summary>
        /// Drops any unread input and unsent output on every open slot, for example so that stale
        /// frames aren't translated after a restart.
        /// </summary>
        public void ComClear()
        {
            foreach (SerialPort Comm in GlobalCOM)
            {
                if (Comm.IsOpen)
                {
                    Comm.DiscardInBuffer();
                    Comm.DiscardOutBuffer();
                }
            }
        }
        /// <summary>
        /// Closes and disposes all seven slots, open or not. SysInit builds a fresh list if the
        /// ports are needed again.
        /// </summary>
        public void ComRelease()
        {
            foreach (SerialPort Comm in GlobalCOM)
            {
                Comm.Close();
                Comm.Dispose();
            }
        }

        /// <summary>
        /// Replaces the content of a DockPanel with a single element. Showing the home panel also
        /// shows the title and stops RaceDaemon.
        /// </summary>
        public void ChangePanel(DockPanel DockP, UIElement UiAdd, Object ToClean)
        {
            DockP.Children.Clear();
            // This is a reference comparison, so only the exact P_Home instance triggers the home
            // handling.
            if (UiAdd == DAT_Global.P_Home)
            {
                DAT_Global.NORRELIXTitle.Visibility = Visibility.Visible;
                DAT_Global.RaceDaemon.Stop();
            }
            DockP.Children.Add(UiAdd);
            if (ToClean != null)
            {
                // ToClean is only tested for null. Any non-null value forces a full collection and
                // waits for finalizers, which blocks the calling thread while they run.
                GC.Collect();
                GC.WaitForPendingFinalizers();
            }
        }
    }
}

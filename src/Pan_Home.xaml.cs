/*
 * Home panel that starts detecting the timing hardware on the selected interface, and then opens
 * every other section in its own Frm_PanOut window. For the CAN and auxiliary-CAN interfaces, the
 * constructor subscribes LocalDatareceived to DAT_Global.SRSsys.DataReady. It also starts a 500 ms
 * timer that repeats the configuration request until a reply sets cfgReceived. LocalDatareceived
 * parses the reply into DAT_Global.CurrentSetting and, once detection is finished, calls
 * StopHomeVerification and colours the connection icon. The setup, settings and practice handlers
 * also call StopHomeVerification before opening their windows, so detection ends there even
 * without a reply.
 */
using static NORRELIX.Datatransporter;
using NORRELIX.ENG;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per Pan_Home.xaml
    /// </summary>
    public partial class Pan_Home : UserControl
    {
        /// <summary>
        /// Parent dock passed in by the caller; only the practice panel receives it, while the
        /// other sections are built into their own form's dock.
        /// </summary>
        private DockPanel Par;
        /// <summary>
        /// Stays null unless a CAN or auxiliary-CAN interface is selected, which is why every stop
        /// uses the null-conditional call.
        /// </summary>
        private DispatcherTimer? hwPollTimer;
        /// <summary>
        /// Set by LocalDatareceived on the first CFG reply; the timer checks it on each tick and
        /// stops itself once it is true.
        /// </summary>
        private bool cfgReceived;

        
        public Pan_Home(ref DockPanel Parent_Dock)
        {
            InitializeComponent();

            DAT_Global.NORRELIXTitle.Visibility = Visibility.Visible;

            Par = Parent_Dock;

            // Hidden rather than Collapsed, so the data button's grid keeps its space in the
            // right-hand column when the product is not registered.
            if (DAT_Global.RegData.Registered)
            {
                grdData.Visibility = Visibility.Visible;
            }
            else
            {
                grdData.Visibility = Visibility.Hidden;
            }

            // Both version fields start at SRSHW and are reset to it on each retry, until a CFG
            // reply is parsed by GetHwCfg or GetAuxCfg.
            DAT_Global.CurrentSetting.HwVersion = NORRELIXConst.SRSHW;
            DAT_Global.CurrentSetting.HwVerAux = NORRELIXConst.SRSHW;

            if (DAT_Global.CurrentSetting.SelectedHwInterface == NORRELIXConst.InterfCan ||
                DAT_Global.CurrentSetting.SelectedHwInterface == NORRELIXConst.InterfAuxCan)
            {
                DAT_Global.SRSsys.DataReady += LocalDatareceived;

                hwPollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
                hwPollTimer.Tick += (s, args) =>
                {
                    if (!cfgReceived)
                    {
                        DAT_Global.SRSsys.SysSRSHWcfg();
                    }
                    else
                    {
                        hwPollTimer.Stop();
                    }
                };
                hwPollTimer.Start();
            }

            // An immediate request, so detection does not wait for the first tick; the timer then
            // repeats it at 0.5 s, 1 s, 1.5 s and so on until cfgReceived is true.
            if (DAT_Global.CurrentSetting.SelectedHwInterface == NORRELIXConst.InterfCan)
            {
                DAT_Global.SRSsys.SysSRSHWcfg();
            }

            if (DAT_Global.CurrentSetting.SelectedHwInterface == NORRELIXConst.InterfAuxCan)
            {
                DAT_Global.SRSsys.SysSRSHWcfg();
            }

            DAT_Global.Log.LogWrite(LangResources.Gen_InitPage2dot0);
        }

        /// <summary>
        /// Can be called repeatedly: the timer may already be stopped, and removing a handler that
        /// is not attached does nothing. Once it runs, later DataReady traffic from other windows
        /// no longer reaches this panel.
        /// </summary>
        private void StopHomeVerification()
        {
            hwPollTimer?.Stop();
            DAT_Global.SRSsys.DataReady -= LocalDatareceived;
        }

        /// <summary>
        /// Runs for every DataReady event and branches on the selected interface and the received
        /// state. errorFlag marks that detection is finished, either by a parsed CFG reply on CAN
        /// or by END or ABORT; it is never cleared within a call.
        /// </summary>
        private void LocalDatareceived(object? sender, ENG_System.SysEventArgs e)
        {
            bool errorFlag = false;

            try
            {
                if (DAT_Global.CurrentSetting.SelectedHwInterface == NORRELIXConst.InterfCan)
                {
                    if (e.RxData.RxState == RxStates.CFG)
                    {
                        DAT_Global.CurrentSetting.GetHwCfg(e.RxData.RxMessage);
                        cfgReceived = true;
                        hwPollTimer?.Stop();
                        errorFlag = true;
                    }
                    else if (!cfgReceived && e.RxData.RxState != RxStates.SKIP)
                    {
                        DAT_Global.SRSsys.SysSRSHWcfg();
                        DAT_Global.CurrentSetting.HwVersion = NORRELIXConst.SRSHW;
                    }
                }
                else if (DAT_Global.CurrentSetting.SelectedHwInterface == NORRELIXConst.InterfChr)
                {
                    if (e.RxData.RxState == RxStates.END || e.RxData.RxState == RxStates.ABORT)
                    {
                        errorFlag = true;
                    }
                    else if (e.RxData.RxState == RxStates.GO)
                    {
                        // On GO the character interface is asked for its log with CMDcharGetLog.
                        DAT_Global.SRSsys.ComWrite(NORRELIXConst.CMDcharGetLog);
                    }
                }
                else if (DAT_Global.CurrentSetting.SelectedHwInterface == NORRELIXConst.InterfAuxCan)
                {
                    if (e.RxData.RxState == RxStates.CFG)
                    {
                        // Only the first CFG reply is parsed and duplicates are ignored. Unlike
                        // the CAN branch, this does not finish detection: it requests the log, and
                        // detection ends later on END or ABORT.
                        if (!cfgReceived)
                        {
                            cfgReceived = true;
                            hwPollTimer?.Stop();
                            DAT_Global.CurrentSetting.GetAuxCfg(e.RxData.RxMessage);
                            DAT_Global.SRSsys.ComWrite(NORRELIXConst.CMDcharGetLog);
                        }
                    }
                    else if (e.RxData.RxState == RxStates.END || e.RxData.RxState == RxStates.ABORT)
                    {
                        errorFlag = true;
                    }
                    else if (e.RxData.RxState == RxStates.GO)
                    {
                        // Waits 500 ms on the thread that raised the event before requesting the
                        // log.
                        System.Threading.Thread.Sleep(500);
                        DAT_Global.SRSsys.ComWrite(NORRELIXConst.CMDcharGetLog);
                    }
                    else if (e.RxData.RxState == RxStates.INITCOUNTDOWN || e.RxData.RxState == RxStates.COUNTDOWN)
                    {
                        // Countdown states only pause for 100 ms and send nothing.
                        System.Threading.Thread.Sleep(100);
                    }
                    else if (!cfgReceived && e.RxData.RxState != RxStates.SKIP)
                    {
                        DAT_Global.SRSsys.SysSRSHWcfg();
                        DAT_Global.CurrentSetting.HwVerAux = NORRELIXConst.SRSHW;
                    }
                }

                // Dispatcher.Invoke runs the brush change on the control's UI thread, whichever
                // thread raised DataReady. The icon turns blue for auxiliary CAN, green for CAN
                // and orange for any other interface.
                if (errorFlag)
                {
                    StopHomeVerification();
                    DAT_Global.Log.LogWrite(LangResources.Gen_ErrorReceivedOn + e.RxData.RxMessage);

                    if (DAT_Global.CurrentSetting.SelectedHwInterface == NORRELIXConst.InterfAuxCan)
                    {
                        Dispatcher.Invoke(() => { return (DAT_Global.ConnIco.Foreground = new SolidColorBrush(Colors.Blue)); }, DispatcherPriority.Normal);
                    }
                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == NORRELIXConst.InterfCan)
                    {
                        Dispatcher.Invoke(() => { return (DAT_Global.ConnIco.Foreground = new SolidColorBrush(Colors.Green)); }, DispatcherPriority.Normal);
                    }
                    else
                    {
                        Dispatcher.Invoke(() => { return (DAT_Global.ConnIco.Foreground = new SolidColorBrush(Colors.Orange)); }, DispatcherPriority.Normal);
                    }
                }
            }
            catch (Exception ex)
            {
                DAT_Global.Log.LogWrite(ex.Message);
            }
        }

        /// <summary>
        /// Like the track, car and championship handlers, this opens a non-modal window whose panel
        /// is built inside the form's own Dock_Main, and it leaves hardware detection running.
        /// </summary>
        private void BTN_Driver_Section_Click(object sender, RoutedEventArgs e)
        {
            DAT_Global.Log.LogWrite(LangResources.Gen_RequestPage2dot0_0);

            Frm_PanOut Form = new();
            Pan_V2_DriversTeams Pan = new(ref Form.Dock_Main);
            Form.Init(LangResources.Gen_RequestPage2dot0_1, Pan);
            Form.Closed += Form_Close;
            Form.Show();
        }

        /// <summary>
        /// Shared by BTN_ReloadRace and BTN_Setup, with the Tag choosing the mode. A Tag equal to
        /// Gen_RaceTag opens Pan_V2_Start as Race; any other Tag, such as "Btn_ReloadRace", opens it as
        /// Relo.
        /// </summary>
        private void BTN_Setup_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button b) return;
            StopHomeVerification();
            DAT_Global.Log.LogWrite(LangResources.Gen_UserCommand_0050);

            Frm_PanOut Form = new();

            // The session and manche counters and the race duration are zeroed before the start
            // panel is built, so it begins from an empty race state.
            DAT_Global.CurrentSession = 0;
            DAT_Global.currManche = 0;
            DAT_Global.totManches = 0;
            DAT_Global.totSession = 0;
            DAT_Global.raceduration = new DateTime(0);

            switch (DAT_Global.Race)
            {
                case DAT_Global.RaceType.Slot:
                    Pan_V2_Start Pan = new(ref Form.Dock_Main, b.Tag.ToString() == LangResources.Gen_RaceTag ? Pan_V2_Start.PanelSet.Race : Pan_V2_Start.PanelSet.Relo);
                    Form.Init(LangResources.Gen_RequestPage2dot0_1, Pan);
                    break;
                case DAT_Global.RaceType.Rc:
                    break;
            }
            Form.Closed += Form_Close;
            Form.Show();

        }

        private void BTN_Data_Section_Click(object sender, RoutedEventArgs e)
        {
            DAT_Global.Log.LogWrite(LangResources.Gen_OpenPage2dot0_3);

            Frm_PanOut Form = new();
            Pan_Data_Cat Pan = new(ref Form.Dock_Main);
            Form.Init(LangResources.Gen_OpenPage2dot0_2, Pan);
            Form.Closed += Form_Close;
            Form.Show();
        }

        private void BTN_Setting_Section_Click(object sender, RoutedEventArgs e)
        {
            // Detection is stopped before settings open, so the settings window's hardware traffic
            // is not handled here.
            StopHomeVerification();

            Frm_PanOut Form = new();
            Pan_Sett Pan = new(ref Form.Dock_Main);
            Form.Init(LangResources.Gen_OpenPage2dot0_2, Pan);
            Form.Closed += Form_Close;
            Form.Show();
        }

        private void BTN_Practice_Section_form_Click(object sender, RoutedEventArgs e)
        {
            StopHomeVerification();
            // PractTurns is zeroed here and again by Form_Close when the window closes.
            DAT_Global.PractTurns = 0;

            Frm_PanOut Form = new();

            switch (DAT_Global.Race)
            {
                case DAT_Global.RaceType.Slot:
                    // Pan_V2_Pract receives this panel's parent dock Par and the form itself
                    // rather than the form's Dock_Main; both race types build it the same way.
                    Pan_V2_Pract Pan = new(ref Par, Form);
                    Form.Init(LangResources.Gen_UserCommand_0100, Pan);
                    break;
                case DAT_Global.RaceType.Rc:
                    Pan = new Pan_V2_Pract(ref Par, Form);
                    Form.Init(LangResources.Gen_UserCommand_0100, Pan);
                    break;
            }
            Form.Closed += Form_Close;
            Form.Show();
        }

        /// <summary>
        /// Attached to every window opened from this panel, so closing any of them zeroes
        /// PractTurns.
        /// </summary>
        private void Form_Close(object? sender, EventArgs e)
        {
            DAT_Global.PractTurns = 0;
        }

        private void BTN_Tra_Section_Click(object sender, RoutedEventArgs e)
        {
            DAT_Global.Log.LogWrite(LangResources.Gen_RequestPage2dot0_4);

            Frm_PanOut Form = new();
            Pan_V2_Track Pan = new(ref Form.Dock_Main);
            Form.Init(LangResources.Gen_RequestPage2dot0_5, Pan);
            Form.Closed += Form_Close;
            Form.Show();
        }

        private void BTN_Car_Section_Click(object sender, RoutedEventArgs e)
        {
            DAT_Global.Log.LogWrite(LangResources.Gen_RequestPage2dot0_6);

            Frm_PanOut Form = new();
            Pan_Car Pan = new(ref Form.Dock_Main);
            Form.Init(LangResources.Gen_RequestPage2dot0_7, Pan);
            Form.Closed += Form_Close;
            Form.Show();
        }

        private void BTN_Cat_Section_Click(object sender, RoutedEventArgs e)
        {
            DAT_Global.Log.LogWrite(LangResources.Gen_RequestPage2dot0_8);

            Frm_PanOut Form = new();
            Pan_V2_Champ Pan = new(ref Form.Dock_Main);
            Form.Init(LangResources.Gen_RequestPage2dot0_9, Pan);
            Form.Closed += Form_Close;
            Form.Show();
        }
    }
}

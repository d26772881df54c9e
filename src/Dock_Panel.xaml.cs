/*
 * Shows the home panel and starts a hardware handshake over the serial event source when the
 * selected interface is one of two kinds, then reacts to each received packet until a final state
 * arrives. The constructor subscribes LocalDatareceived to DataReady and requests the hardware
 * configuration. The handler stores configuration replies, answers or retries, and finally
 * unsubscribes itself, logs the last message and colours the connection icon. Each button opens a
 * new Frm_PanOut hosting one section panel, and every such frame shares Form_Close, which clears
 * the global practice-turn counter.
 */
using ia;
using System.Windows.Media;

namespace NORRELIX
{
    public partial class Pan_Home : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Parent DockPanel from the constructor; only the practice panel receives it, while the
        /// other sections get their frame's own Dock_Main.
        /// </summary>
        System.Windows.Controls.DockPanel Par;

        /// <summary>
        /// Custom constructor
        /// </summary>
        /// <param name="Parent_Dock">Reference to the DockPanel parent (used to set the DockPanel contents)</param>
        public Pan_Home(ref System.Windows.Controls.DockPanel Parent_Dock)
        {
            // InitializeComponent
            InitializeComponent();

            DAT_Global.NORRELIXTitle.Visibility = System.Windows.Visibility.Visible;

            // Reference to the DockPanel parent
            Par = Parent_Dock;

            // Check Registration        
            if (DAT_Global.RegData.Registered)
            {
                // The data grid is shown only when the registration flag is set and collapsed
                // otherwise.
                grdData.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                grdData.Visibility = System.Windows.Visibility.Collapsed;
            }

            // Set exted wiimote firmware version
            DAT_Global.CurrentSetting.HwVersion = DAT_Global.strings.GH();
            // Both version fields get the same value before the request. The handler later
            // overwrites them from a configuration reply or resets them again when it retries.
            DAT_Global.CurrentSetting.HwVerAux = DAT_Global.strings.GH();

            // Check HW interface
            if (DAT_Global.CurrentSetting.SelectedHwInterface == strings.s3nsWii() || DAT_Global.CurrentSetting.SelectedHwInterface == strings.s3nsRemotes())
            {
                // Set Handlers for data received from serial port
                DAT_Global.SRSsys.DataReady += LocalDatareceived;
            }

            // Check HW interface WiI
            if (DAT_Global.CurrentSetting.SelectedHwInterface == strings.s3nsWii())
            {
                // Request Hw configuration by the system
                DAT_Global.SRSsys.SysSRSHWcfg();
            }

            // Check HW interface Remote
            if (DAT_Global.CurrentSetting.SelectedHwInterface == strings.s3nsRemotes())
            {
                // Request Hw configuration by the system
                DAT_Global.SRSsys.SysSRSHWcfg();
            }

            // Logged after the handshake is requested; the reply arrives later through
            // LocalDatareceived.
            DAT_Global.Log.LogWrite(strings.s4ctrlHWconnecting());
        }

        /// <summary>
        /// Runs for each DataReady event and branches first on the selected interface, then on the
        /// packet's receive state. It uses Cmdchange to mark the end of the exchange; only then is
        /// the handler detached, so other states keep it listening.
        /// </summary>
        private void LocalDatareceived(object sender, ENG_System.SysEventArgs e)
        {
            // Set by the branches and checked once after them, so unsubscribing, logging and icon
            // colouring happen in one place for every interface.
            bool Cmdchange = false;

            // Any exception is only logged, so a failure before the unsubscribe step leaves the
            // handler attached for the next packet.
            try
            {
                // Check interface
                if (DAT_Global.CurrentSetting.SelectedHwInterface == strings.s3nsWii())
                {
                    // Wii: a CFG packet stores the configuration and ends the exchange, and SKIP
                    // is ignored. Any other state re-sends the request and resets the version, so
                    // retries continue until a CFG packet arrives.
                    if (e.RxData.RxState == Datatransporter.RxStates.CFG)
                    {
                        // Assign System Variable | Firmware version
                        DAT_Global.CurrentSetting.GetHwCfg(e.RxData.RxMessage);

                        // Remove Handler
                        Cmdchange = true;
                    }
                    else if (
                            (e.RxData.RxState == Datatransporter.RxStates.SKIP)
                        )
                    {
                        // do nothing
                    }
                    else
                    {
                        // Retry path: a new configuration request, with the version field set back
                        // to its initial value.
                        DAT_Global.SRSsys.SysSRSHWcfg();
                        DAT_Global.CurrentSetting.HwVersion = DAT_Global.strings.GH();
                    }
                }
                else if (DAT_Global.CurrentSetting.SelectedHwInterface == strings.s3nsRemote())
                {
                    // Check received packet
                    if (e.RxData.RxState == Datatransporter.RxStates.END || e.RxData.RxState == Datatransporter.RxStates.ABORT)
                    {
                        // Signal to change handler
                        Cmdchange = true;
                    }
                    else if (e.RxData.RxState == Datatransporter.RxStates.GO)
                    {
                        // A GO packet is answered by writing to the port and does not end the
                        // exchange.
                        DAT_Global.SRSsys.ComWrite(DAT_Global.strings.V());
                    }
                }
                else if (DAT_Global.CurrentSetting.SelectedHwInterface == strings.s3nsRemotes())
                {
                    // Check received packet
                    if (e.RxData.RxState == Datatransporter.RxStates.CFG)
                    {
                        // Remotes: a CFG reply fills the auxiliary configuration and is followed
                        // by a write. Unlike the Wii path, it does not end the exchange; only END
                        // or ABORT does.
                        DAT_Global.CurrentSetting.GetAuxCfg(e.RxData.RxMessage);

                        DAT_Global.SRSsys.ComWrite(DAT_Global.strings.V());
                    }
                    else if (e.RxData.RxState == Datatransporter.RxStates.END || e.RxData.RxState == Datatransporter.RxStates.ABORT)
                    {
                        // Signal to change handler
                        Cmdchange = true;
                    }
                    else if (e.RxData.RxState == Datatransporter.RxStates.GO)
                    {
                        // Wait 
                        System.Threading.Thread.Sleep(500);

                        // GO is answered after a 500 ms pause. The sleep blocks whichever thread
                        // raised the event.
                        DAT_Global.SRSsys.ComWrite(DAT_Global.strings.V());
                    }
                    else if (e.RxData.RxState == Datatransporter.RxStates.INITCOUNTDOWN || e.RxData.RxState == Datatransporter.RxStates.COUNTDOWN)
                    {
                        // Wait
                        System.Threading.Thread.Sleep(100);
                    }
                    else if (e.RxData.RxState == Datatransporter.RxStates.SKIP)
                    {
                        // do nothing
                    }
                    else
                    {
                        // Unrecognised states re-send the configuration request and reset the
                        // auxiliary version.
                        DAT_Global.SRSsys.SysSRSHWcfg();
                        DAT_Global.CurrentSetting.HwVerAux = DAT_Global.strings.GH();
                    }
                }

                // Check if transfert is completed
                if (Cmdchange)
                {
                    // Reset Handler
                    DAT_Global.SRSsys.DataReady -= LocalDatareceived;

                    // write to log
                    DAT_Global.Log.LogWrite(DAT_Global.strings.S4_3_PanHome() + e.RxData.RxMessage);

                    // Icon colour by interface once the exchange ends: Remotes gives blue, Wii
                    // gives green, and anything else gives orange.
                    if (DAT_Global.CurrentSetting.SelectedHwInterface == strings.s3nsRemotes())
                    {
                        // The handler may run off the UI thread, so the brush is set through the
                        // dispatcher. Invoke waits until the UI thread has run the change.
                        this.Dispatcher.Invoke(() =>
                        {
                            DAT_Global.ConnIco.Foreground = new SolidColorBrush(Colors.Blue);
                        }, System.Windows.Threading.DispatcherPriority.Normal);
                    }
                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == strings.s3nsWii())
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            DAT_Global.ConnIco.Foreground = new SolidColorBrush(Colors.Green);
                        }, System.Windows.Threading.DispatcherPriority.Normal);
                    }
                    else
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            DAT_Global.ConnIco.Foreground = new SolidColorBrush(Colors.Orange);
                        }, System.Windows.Threading.DispatcherPriority.Normal);
                    }
                }

            }
            catch (System.Exception ex)
            {
                // Only the message text is logged; the stack trace is dropped.
                DAT_Global.Log.LogWrite(ex.Message);
            }
        }



        /// <summary>
        /// Opens the drivers and teams section in its own frame.
        /// </summary>
        private void BTN_Driver_Section_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DAT_Global.Log.LogWrite(strings.s5evDriversSectionopen());

            // Each click creates a separate window, so several can be open at once.
            Frm_PanOut FrmDr = new()
            {
            };

            Pan_V2_DriversTeams D_P = new(ref FrmDr.Dock_Main);
            FrmDr.Init(strings.s4DriversTitle(), D_P);
            FrmDr.Closed += Form_Close;
            FrmDr.Show();
        }

        private void BTN_Setup_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Returns before logging or resetting anything when the sender is not a Button,
            // because the button's Tag is needed below.
            System.Windows.Controls.Button Bt = sender as System.Windows.Controls.Button;
            if (Bt == null) return;
            DAT_Global.Log.LogWrite(strings.s5evRaceSetupopen());

            // Class to handle the frame content options
            Frm_PanOut FrmSt = new()
            { };

            // Session, heat and duration counters are cleared on every click, before the race type
            // is checked.
            DAT_Global.CurrentSession = 0;
            DAT_Global.currManche = 0;
            DAT_Global.totManches = 0;
            DAT_Global.totSession = 0;
            DAT_Global.raceduration = new System.DateTime(0);



            // For the Rc race type nothing is built and Init is not called, yet the frame is still
            // shown.
            switch (DAT_Global.Race)
            {
                case DAT_Global.RaceType.Slot:
                    // The Tag text picks the panel mode: a Tag equal to Btn_ReloadRace gives
                    // PanelSet 1, and any other Tag gives 2.
                    Pan_V2_Start RaceSetup = new(ref FrmSt.Dock_Main, (Pan_V2_Start.PanelSet)((Bt.Tag.ToString() == strings.Btn_ReloadRace()) ? 1 : 2)); // Content to show
                    FrmSt.Init(strings.s4DriversTitle(), RaceSetup);
                    break;

                case DAT_Global.RaceType.Rc:
                    break;
            }

            // Closing the setup frame also clears PractTurns through the shared handler.
            FrmSt.Closed += Form_Close;
            FrmSt.Show();
        }

        /// <summary>
        /// Opens the data section in its own frame.
        /// </summary>
        private void BTN_Data_Section_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DAT_Global.Log.LogWrite(strings.s5evDataopen());

            // Class to handle the frame content options
            Frm_PanOut FrmDt = new()
            { };

            Pan_Data_Cat Dt = new(ref FrmDt.Dock_Main);
            FrmDt.Init(strings.s5Process(), Dt);
            FrmDt.Closed += Form_Close;
            FrmDt.Show();
        }

        /// <summary>
        /// Opens the settings panel; unlike the other sections, nothing is logged first.
        /// </summary>
        private void BTN_Setting_Section_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Class to handle the frame content options
            Frm_PanOut FrmSt = new()
            { };

            Pan_Sett Pan_Settings = new(ref FrmSt.Dock_Main);
            FrmSt.Init(strings.s5Process(), Pan_Settings);
            FrmSt.Closed += Form_Close;
            FrmSt.Show();
        }

        /// <summary>
        /// Shared Closed handler for every frame opened here; any of them closing resets the
        /// practice-turn counter to 0.
        /// </summary>
        private void Form_Close(object sender, System.EventArgs e)
        {
            DAT_Global.PractTurns = 0;
        }

        private void BTN_Practice_Section_form_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Cleared both before opening and on close, so a practice frame always starts and ends
            // at 0.
            DAT_Global.PractTurns = 0;

            // Class to handle the frame content options
            Frm_PanOut FrmSt = new();
            // Slot and Rc both build the same practice panel. For any other race type, Init is
            // skipped and an empty frame is shown.
            switch (DAT_Global.Race)
            {
                case DAT_Global.RaceType.Slot:
                    // The practice panel gets this panel's parent dock plus the frame itself,
                    // rather than the frame's Dock_Main.
                    Pan_V2_Pract Pan_Pract = new(ref Par, FrmSt);
                    FrmSt.Init(strings.s5Practice(), Pan_Pract);
                    break;

                case DAT_Global.RaceType.Rc:
                    Pan_V2_Pract Pan_PractRC = new(ref Par, FrmSt);
                    FrmSt.Init(strings.s5Practice(), Pan_PractRC);
                    break;
            }
            FrmSt.Closed += Form_Close;
            FrmSt.Show();
        }

        /// <summary>
        /// Opens the track section in its own frame.
        /// </summary>
        private void BTN_Tra_Section_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DAT_Global.Log.LogWrite(strings.s4panelListTra());

            // Class to handle the frame content options
            Frm_PanOut FrmTr = new()
            { };

            Pan_V2_Track Tr = new(ref FrmTr.Dock_Main);
            FrmTr.Init(strings.s5Track(), Tr);
            FrmTr.Closed += Form_Close;
            FrmTr.Show();
        }

        /// <summary>
        /// Opens the car section in its own frame.
        /// </summary>
        private void BTN_Car_Section_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DAT_Global.Log.LogWrite(strings.s4panelListCar());

            // Class to handle the frame content options
            Frm_PanOut FrmC = new()
            { };

            Pan_Car C = new(ref FrmC.Dock_Main);
            FrmC.Init(strings.s5Car(), C);
            FrmC.Closed += Form_Close;
            FrmC.Show();
        }

        /// <summary>
        /// Opens the championship section in its own frame.
        /// </summary>
        private void BTN_Cat_Section_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DAT_Global.Log.LogWrite(strings.s4panelListCat());

            // Class to handle the frame content options
            Frm_PanOut FrmCh = new()
            { };

            Pan_V2_Champ Ch = new(ref FrmCh.Dock_Main);
            FrmCh.Init(strings.s5Champ(), Ch);
            FrmCh.Closed += Form_Close;
            FrmCh.Show();
        }
    }
}

/*
 * Drives the settings panel. The constructor fills the combo boxes, toggles and labels from
 * DAT_Global.CurrentSetting, loads the track list and the logo, builds a race-view preview and
 * subscribes to DAT_Global.SRSsys.DataReady. CurrentSetting is also the DataContext for the XAML
 * bindings, so most handlers write straight into it, and the save button serializes the whole
 * object to XML. Hardware traffic goes out through SRSsys. Configuration replies come back through
 * LocalDatareceived, which parses them into CurrentSetting and echoes them into the console box of
 * the selected interface. ReleaseListener must run before the panel is discarded, or the global
 * system keeps calling into it.
 */
using System;
using System.IO.Ports;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Text.RegularExpressions;
using System.Windows.Input;
using System.Collections.Generic;
using Ookii.Dialogs.Wpf;
using System.Threading;
using System.Globalization;
using System.Diagnostics;
using System.Windows.Threading;
using ColorPicker;
using System.Windows.Media;
using System.Threading.Tasks;
using System.Linq;
using System.Reflection;
using NORRELIX.Interfaces;
using System.Windows;
using System.Windows.Documents;
using ArduinoUploader;
using ArduinoUploader.Hardware;
using Microsoft.Win32;


namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per Pan_Sett.xaml
    /// </summary>
    public partial class Pan_Sett : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Kept from the constructor's ref argument; nothing else in this class reads it.
        /// </summary>
        private DockPanel Reference_Dock;

        private readonly ENG_Serialization Serialize = new ENG_Serialization();

        
        /// <summary>
        /// The order here is the order shown in CBX_HW_Sel. CBX_HW_SelChanged and the other
        /// interface checks compare against these same it.rr values.
        /// </summary>
        private readonly List<string> SupportedHW = new List<string>() { it.rr.u(), it.rr.bT(), it.rr.bS(), it.rr.bt(),  it.rr.bY() };


        #region TRACK LIST
        /// <summary>
        /// Tracks and TracksList are parallel lists kept in the same order. The combo shows only
        /// the names, and the handlers map a selected name back to its DAT_Track by searching
        /// Tracks.
        /// </summary>
        private List<DAT_Track> Tracks = new List<DAT_Track>();
        private List<string> TracksList = new List<string>();
        #endregion

        /// <summary>
        /// Everything that reads settings or hardware state sits inside one try block, so a failure
        /// at any step skips only the rest of that block. The DataContext, the race preview and the
        /// logo below it still run.
        /// </summary>
        public Pan_Sett(ref DockPanel Parent_Dock)
        {
            
            // Must come first, because every named control used below is created by
            // InitializeComponent.
            InitializeComponent();
           

            try
            {
                Reference_Dock = Parent_Dock;

                // From here on, the global system holds a delegate to this panel. ReleaseListener
                // removes it again.
                DAT_Global.SRSsys.DataReady += LocalDatareceived;


                CBX_HW_Sel.ItemsSource = SupportedHW;
                // Fires CBX_HW_SelChanged, which shows only the saved interface's tab.
                CBX_HW_Sel.SelectedItem = DAT_Global.CurrentSetting.SelectedHwInterface;


                CBX_SYS_Lang.ItemsSource = DAT_Global.availableLang;
                CBX_SYS_Voice.ItemsSource = DAT_Global.availableVoice;

                // Each of the three WrapPanels declares exactly seven UC_V2_AddCom children in
                // XAML. A panel with fewer would throw ArgumentOutOfRangeException here and skip
                // the rest of the try block.
                for (int d = 0; d < 7; d++)
                {
                    if (NorrelixComStack.Children[d] is UC_V2_AddCom childNorrelix)
                        childNorrelix.Init();

                    if (AuxComStack.Children[d] is UC_V2_AddCom childAux)
                        childAux.Init();

                    if (DsComStack.Children[d] is UC_V2_AddCom childDs)
                        childDs.Init();
                }
               

                // The checkbox is the inverse of SemaforeLables. Setting IsChecked fires
                // SoloSemaforo_Checked or _Unchecked, which write the same inverted value back.
                SoloSemaforo.IsChecked = !DAT_Global.CurrentSetting.SemaforeLables;

                // Only the first open port in GlobalCOM decides how the firmware labels and
                // buttons are set up. The loop breaks right after it.
                bool hwVerIsOpen = false;
                foreach (SerialPort com in DAT_Global.SRSsys.GlobalCOM)
                {
                    if (com.IsOpen)
                    {
                        // With either of these two interfaces selected, the direct-send, read and
                        // config buttons stay disabled even though a port is open. HwVersion is
                        // reset to the it.rr.Db() value that the upload code treats as "not read
                        // yet".
                        if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS() || DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bT())
                        {
                            BTN_Direct_Send.IsEnabled = false;
                            BTN_Read_HW.IsEnabled = false;
                            BTN_Cfg_Send.IsEnabled = false;
                            LB_FW.Content = it.rr.Ea();
                            DAT_Global.CurrentSetting.HwVersion = it.rr.Db();
                        }


                        if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.u())
                            LB_FW.Content = it.rr.EB() + DAT_Global.CurrentSetting.FwVersion + it.rr.Eb() + DAT_Global.CurrentSetting.HwVersion;

                        if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS())
                            LB_FwAux.Content = it.rr.EB() + DAT_Global.CurrentSetting.FwVerAux + it.rr.Eb() + DAT_Global.CurrentSetting.HwVerAux;

                        hwVerIsOpen = true;
                        break;
                    }
                }
                // No open port at all gives the same disabled state and the same reset of
                // HwVersion as the branch above.
                if (!hwVerIsOpen)
                {
                    BTN_Direct_Send.IsEnabled = false;
                    BTN_Read_HW.IsEnabled = false;
                    BTN_Cfg_Send.IsEnabled = false;
                    LB_FW.Content = it.rr.Ea();
                    DAT_Global.CurrentSetting.HwVersion = it.rr.Db();
                }

                TB_uniqueID.Text = DAT_Global.RegData.SystemID;
                TB_Name.Text = DAT_Global.RegData.User;

                // A WebExpDate equal to new DateTime(0), that is zero ticks, shows a dictionary
                // text instead of a date. Any other value is shown by date only, so the time of
                // day is dropped.
                if (DAT_Global.RegData.Registered)
                {
                    // Portiamo WebExpDate alla mezzanotte per ignorare l'ora
                    TB_Exp.Text = ((DAT_Global.RegData.WebExpDate == new DateTime(0L)) ? DAT_Global.dict[it.rr.Ec()].ToString() : DAT_Global.RegData.WebExpDate.Date.ToString(it.rr.EC()));
                    
                }


                // The registration group box is collapsed in XAML and is only made visible here
                // for a registered copy.
                if(DAT_Global.RegData.Registered)
                    GRP_ftp.Visibility = Visibility.Visible;


                LBL_standard.Content = DAT_Global.dict[it.rr.ED()] + it.rr.V() + DAT_Global.StdFolder;

                // FindIndex returns -1 when no entry contains the saved culture. Assigning the
                // index fires CBX_SYS_Lang_Changed, which reloads the culture and the dictionary.
                // With -1, the list indexer in that handler throws and its empty catch ignores it.
                CBX_SYS_Lang.SelectedIndex = DAT_Global.availableLang.FindIndex(str => str.Contains(DAT_Global.CurrentSetting.Culture));


                

                #region TRACKS
                // Both lists are cleared before loading, so constructing the panel again never
                // duplicates entries.
                Tracks.Clear();
                TracksList.Clear();

                List<DAT_Track> loadedTracks = DAT_Track.Load(DAT_Global.CurrentSetting.DriverFolder + it.rr.aG());

                foreach (var track in loadedTracks)
                {
                    Tracks.Add(track);
                    TracksList.Add(track.TrackName);
                }

                CBX_Track.ItemsSource = TracksList;

          

                // The saved track is matched by TrackID here. CBX_Track_Changed matches by name
                // instead.
                var selectedTrack = Tracks.FirstOrDefault(t => t.TrackID == DAT_Global.CurrentSetting.RaceTrack.TrackID);
                if (selectedTrack != null)
                {
                    // Setting SelectedItem fires CBX_Track_Changed, which assigns the same
                    // DAT_Track back to RaceTrack.
                    CBX_Track.SelectedItem = selectedTrack.TrackName;
                }
                #endregion


                // This assignment overwrites whatever the port loop above wrote into LB_FW,
                // dropping the hardware-version part.
                LB_FW.Content = it.rr.EB() + DAT_Global.CurrentSetting.FwVersion;
                // The toggles show the last saved hardware configuration. BTN_Send_Cfg_Click later
                // reads them back through Toggled1.
                SW_rele.Init(DAT_Global.CurrentSetting.ReleSettings);
                SW_sensor.Init(DAT_Global.CurrentSetting.SensorLevel);
                SW_buzzer.Init(DAT_Global.CurrentSetting.BuzzerOnOff);
                SW_Aux_rel.Init(DAT_Global.CurrentSetting.AuxNoNc);
                CBX_BAUD_NORRELIX.SelectedIndex = DAT_Global.CurrentSetting.BausNORRELIXAux;

                // The three layout flags are checked in this order. If more than one is true, only
                // the first one gets its radio button checked, and that fires ChangeRaceGraphic.
                if (DAT_Global.CurrentSetting.NORRELIX2RaceOriz)
                {
                    NORRELIX2RaceOriz.IsChecked = true;
                }
                else if (DAT_Global.CurrentSetting.NORRELIX2RaceVert)
                {
                    NORRELIX2RaceVert.IsChecked = true;
                }
                else if (DAT_Global.CurrentSetting.NORRELIX2RaceX)
                {
                    NORRELIX2RaceX.IsChecked = true;
                }
            }
            catch
            {
                Console.WriteLine(it.rr.Ed());
            }



            // Set outside the try so that the XAML bindings (VoiceSel, VoiceRate, PracticeDur,
            // RootDirCategory and others) bind to CurrentSetting even when the try block above failed.
            this.DataContext = DAT_Global.CurrentSetting;

            // Builds the same preview as ChangeRaceGraphic. Each layout gets its own fixed design
            // size, and the Viewbox below scales it.
            UC_V2_Race_IF ss;
            if (DAT_Global.CurrentSetting.NORRELIX2RaceOriz)
            {
                ss = new UC_V2_Race_4(1, DAT_Global.CurrentSetting.RaceTrack.Color_Lane[1]);
                ((UserControl)ss).Width = 1420;
                ((UserControl)ss).Height = 300;
            }
            else if (DAT_Global.CurrentSetting.NORRELIX2RaceVert)
            {
                ss = new UC_V2_Race_Vert(1, DAT_Global.CurrentSetting.RaceTrack.Color_Lane[1]);
                ((UserControl)ss).Width = 300;
                ((UserControl)ss).Height = 450;
            }
            else if (DAT_Global.CurrentSetting.NORRELIX2RaceX)
            {
                ss = new UC_V2_Race_X(1, DAT_Global.CurrentSetting.RaceTrack.Color_Lane[1]);
                ((UserControl)ss).Width = 250;
                ((UserControl)ss).Height = 85;
            }
            else
            {
                ss = null;
            }


            // When no layout flag is set, ss stays null and ShowRaceView is left empty.
            if (ss != null)
            {
                // Uniform stretch keeps the aspect ratio, and MaxHeight caps the height. For
                // example, the vertical view at 300×450 is limited to a height of 350, a scale of
                // 350/450 ≈ 0.78, which gives about 233 px of width.
                var viewbox = new Viewbox
                {
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    MaxHeight = 350,
                    Child = (UIElement)ss
                };

                this.ShowRaceView.Children.Add(viewbox);
                Grid.SetColumn(viewbox, 0);
            }


            // The logo is looked for with a file pattern, so a copy saved under any image
            // extension is found. The extension of the last match is reused to build the full
            // path.
            if (Directory.GetFiles(DAT_Global.StdFolder + it.rr.ai(), it.rr.cU()).Length != 0)
            {
                DirectoryInfo dir = new DirectoryInfo(DAT_Global.StdFolder + it.rr.ae());
                string extension = Path.GetExtension(dir.GetFiles(it.rr.cU()).Last().FullName);

               
                // Caricamento immagine dal file
                BitmapImage logoImage = new BitmapImage();
                logoImage.BeginInit();
                logoImage.CacheOption = BitmapCacheOption.OnLoad; // per non bloccare il file
                // IgnoreImageCache makes WPF re-read the file even when a different logo was saved
                // earlier under the same path. Otherwise the old cached image would appear.
                logoImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                logoImage.UriSource = new Uri(DAT_Global.StdFolder + it.rr.cu() + extension, UriKind.Absolute);
                logoImage.EndInit();
                logoImage.Freeze(); // Opzionale: migliora performance

                // Assegna la nuova immagine al control
                SOLRADEX_Logo.Source = logoImage;
               
            }


            // Resets the console box of the fourth interface when the panel opens.
            outTbBart.Text = it.rr.h();
        }

      


        
        /// <summary>
        /// Parses a colour string and copies only its red, green and blue channels into the picker;
        /// alpha is ignored. For example, "#FF8000" sets R=255, G=128, B=0. A string ColorConverter
        /// cannot parse throws to the caller.
        /// </summary>
        private void UpdateColorLane(PortableColorPicker CP, string colors)
        {
            Color c = (Color)ColorConverter.ConvertFromString(colors);
            CP.Color.RGB_R = c.R;   // Rosso
            CP.Color.RGB_G = c.G;   // Verde
            CP.Color.RGB_B = c.B;   // Blu
        }


        /// <summary>
        /// Stamps the running assembly version into SwRev before saving, so the stored file records
        /// which build wrote it. A failed save is only written to the console; the user sees
        /// nothing.
        /// </summary>
        private void BTN_SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            DAT_Global.CurrentSetting.SwRev = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

            try
            {
                Serialize.SaveXML(DAT_Global.StdFolder + it.rr.aF(), DAT_Global.CurrentSetting);
                Console.WriteLine(DateTime.Now.ToString() + it.rr.EE());
                DAT_Global.Log.LogWrite(DateTime.Now.ToString() + it.rr.EE());
            }
            catch
            {
                Console.WriteLine(DateTime.Now.ToString() + it.rr.Ee());
            }

        }

        private void BTN_Sett_Repo_Main_Browse_Click(object sender, RoutedEventArgs e)
        {
            SelectFolder(ref TB_Sett_Repo_Main);
        }
        /// <summary>
        /// Writes the chosen path into the given box. The box's Text is bound in XAML to a settings
        /// property such as DriverFolder or RootDirCategory. A cancelled dialog leaves the text
        /// unchanged.
        /// </summary>
        private void SelectFolder(ref System.Windows.Controls.TextBox TB)
        {

            VistaFolderBrowserDialog FB = new VistaFolderBrowserDialog();
            // The trailing separator gives the folder the form of StdFolder, to which the loaders
            // append file names (ENG_Initialization.Init_Drivers).
            if (FB.ShowDialog() == true)
                TB.Text = FB.SelectedPath + "\\";
        }

        /// <summary>
        /// These handlers are empty, so pressing the toggle controls runs no code here. Their state
        /// is read later from Toggled1.
        /// </summary>
        private void Bu_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {}

        private void SW_rele_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {}

        private void SW_sensor_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {}

        private void SW_Buzzer_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {}


        /// <summary>
        /// Runs for every DataReady event from SRSsys. The parse step runs on the raising thread,
        /// and only the text append is posted to the UI thread, so this works whichever thread
        /// raises the event.
        /// </summary>
        private void LocalDatareceived(object? sender, ENG_System.SysEventArgs e)
        {
            try
            {
                // Only CFG replies are parsed into settings. The u() interface goes through the
                // main parser and every other interface through the aux parser. Every message, of
                // any state, is still echoed below.
                if (e.RxData.RxState == Datatransporter.RxStates.CFG)
                {
                    if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.u())
                        Update_Fields(e.RxData.RxMessage);
                    else
                        Update_Fields_Aux(e.RxData.RxMessage);
                    Console.WriteLine(it.rr.EF());
                }

               
                // The echo target follows the interface selected when the posted action runs: u()
                // goes to outTbox, bY() to outTbBart, and everything else to outTboxAux.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.u())
                        outTbox.AppendText(e.RxData.RxMessage);
                    else if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bY())
                        outTbBart.AppendText(e.RxData.RxMessage);
                    else
                        outTboxAux.AppendText(e.RxData.RxMessage);
                }));
            }
            catch
            {
                Console.WriteLine(it.rr.Ef());
            }

        }

        /// <summary>
        /// Has to be called before the panel is dropped. Otherwise the global SRSsys keeps both
        /// this instance alive and its handler running. BTN_Close_Click calls it.
        /// </summary>
        public void ReleaseListener()
        {
            DAT_Global.SRSsys.DataReady -= LocalDatareceived;
        }


        /// <summary>
        /// Parses the reply into CurrentSetting first, on the caller's thread, and only then posts
        /// the control refresh. Because of this, code on the UI thread that is polling HwVersion
        /// (as the firmware upload does) can see the new value while it sleeps.
        /// </summary>
        public void Update_Fields(string status)
        {
            DAT_Global.CurrentSetting.GetHwCfg(status);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SW_rele.Init(DAT_Global.CurrentSetting.ReleSettings);
                SW_sensor.Init(DAT_Global.CurrentSetting.SensorLevel);
                SW_buzzer.Init(DAT_Global.CurrentSetting.BuzzerOnOff);
                LB_FW.Content = it.rr.EB() + DAT_Global.CurrentSetting.FwVersion + it.rr.Eb() + DAT_Global.CurrentSetting.HwVersion;
            }));
          
        }
        /// <summary>
        /// Same split as Update_Fields, but for the aux unit: GetAuxCfg fills AuxNoNc, FwVerAux,
        /// HwVerAux and BausNORRELIXAux, and the refresh then shows them.
        /// </summary>
        public void Update_Fields_Aux(string status)
        {
            DAT_Global.CurrentSetting.GetAuxCfg(status);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                SW_Aux_rel.Init(DAT_Global.CurrentSetting.AuxNoNc);
                LB_FwAux.Content = it.rr.EB() + DAT_Global.CurrentSetting.FwVerAux + it.rr.Eb() + DAT_Global.CurrentSetting.HwVerAux;
                CBX_BAUD_NORRELIX.SelectedIndex = DAT_Global.CurrentSetting.BausNORRELIXAux;
            }));

          
        }



        /// <summary>
        /// Both Read buttons, for the main and the aux unit, call this same request. The reply
        /// arrives later through LocalDatareceived.
        /// </summary>
        private void BTN_Read_HW_Click(object sender, RoutedEventArgs e)
        {
            DAT_Global.SRSsys.SysSRSHWcfg();
        }

        private void BTN_Direct_Send_Click(object sender, RoutedEventArgs e)
        {
            // Sends the typed text as-is with the it.rr.Cz() terminator appended. An empty box
            // still sends the terminator alone.
            string cmd = TB_Direct_Command.Text + it.rr.Cz();
            DAT_Global.SRSsys.ComWrite(cmd);
        }
        /// <summary>
        /// The fourth interface uses SendData rather than ComWrite, so its command goes through a
        /// different path in SRSsys.
        /// </summary>
        private void BTN_Bart_Send_Click(object sender, RoutedEventArgs e)
        {
            string cmd = TB_Bart_Command.Text + it.rr.Cz();
            DAT_Global.SRSsys.SendData(cmd);
        }

        private void BTN_Close_Click(object sender, RoutedEventArgs e)
        {
            // The listener is detached before the window closes, so no reply can reach a closed
            // panel.
            ReleaseListener();
            Window win = Window.GetWindow(this); win.Close();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Toggles between maximized and normal on the hosting window. Any state other than
        /// maximized, including minimized, goes to maximized.
        /// </summary>
        private void Window_resize(object sender, RoutedEventArgs e)
        {
            Window win = Window.GetWindow(this);
            if (win.WindowState == WindowState.Maximized)
                win.WindowState = WindowState.Normal;
            else
                win.WindowState = WindowState.Maximized;
        }

        private void Window_Iconize_Click(object sender, RoutedEventArgs e)
        {
            Window win = Window.GetWindow(this);
            win.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Copies the three toggles into CurrentSetting first, so the command and later saves use
        /// the same values.
        /// </summary>
        private void BTN_Send_Cfg_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DAT_Global.CurrentSetting.ReleSettings = SW_rele.Toggled1;
                DAT_Global.CurrentSetting.SensorLevel = SW_sensor.Toggled1;
                DAT_Global.CurrentSetting.BuzzerOnOff = SW_buzzer.Toggled1;

                // Field order is Duration, Debounce, sensor, relay, buzzer, Penalty, TimeOut,
                // separated by it.rr.EH() and terminated by it.rr.Cz(). The booleans become
                // it.rr.O() when true and it.rr.k() when false. Duration, Debounce and Penalty
                // share one number format; TimeOut has its own.
                string cmd = it.rr.EG() + DAT_Global.CurrentSetting.Duration.ToString(it.rr.Eg()) + it.rr.EH()
                    + DAT_Global.CurrentSetting.Debounce.ToString(it.rr.Eg()) + it.rr.EH()
                    + (DAT_Global.CurrentSetting.SensorLevel ? it.rr.O() : it.rr.k()) + it.rr.EH()
                    + (DAT_Global.CurrentSetting.ReleSettings ? it.rr.O() : it.rr.k()) + it.rr.EH()
                    + (DAT_Global.CurrentSetting.BuzzerOnOff ? it.rr.O() : it.rr.k()) + it.rr.EH()
                    + DAT_Global.CurrentSetting.Penalty.ToString(it.rr.Eg()) + it.rr.EH()
                    + DAT_Global.CurrentSetting.TimeOut.ToString(it.rr.Eh()) + it.rr.Cz();

                DAT_Global.SRSsys.ComWrite(cmd);
                // Blocks the calling (UI) thread for 500 ms, so the follow-up command is written
                // half a second after the configuration line.
                Thread.Sleep(500);
                DAT_Global.SRSsys.ComWrite(it.rr.bZ());
            }
            catch
            {
                Console.WriteLine(it.rr.EI());
            }
        }

        private void BTN_SdAuxCmd_Click(object sender, RoutedEventArgs e)
        {
            DAT_Global.SRSsys.ComWrite(TB_Aux_Cmd.Text + it.rr.Cz());
        }

        /// <summary>
        /// Builds the aux configuration line and writes it only when the selected interface is
        /// bS(). For any other interface the string is built and discarded.
        /// </summary>
        private void BTN_SdAuxCfg_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DAT_Global.CurrentSetting.AuxNoNc = SW_Aux_rel.Toggled1;

                // The bridge mode comes from the two radio flags with RAW taking priority: RAW
                // gives 1, CONV only gives 2, and neither gives 0.
                int mode = 0;
       
                if(DAT_Global.CurrentSetting.SRSAUXraw)
                {
                    mode = 1;
                }else if(DAT_Global.CurrentSetting.SRSAUXconv)
                {
                    mode = 2;

                }
                

                // SelectedIndex is sent as is, so an empty selection sends -1. The relay flag
                // picks between two prefixes before the mode digit.
                string cfg = it.rr.EG() + (DAT_Global.CurrentSetting.AuxNoNc ? it.rr.EJ() : it.rr.Ei()) + mode.ToString(it.rr.Ej()) + it.rr.EH()
                    + DAT_Global.CurrentSetting.AuxBridgeBaud.ToString(it.rr.EK()) + it.rr.EH()
                    + CBX_BAUD_NORRELIX.SelectedIndex.ToString(it.rr.Ej())+it.rr.Ek();

                if (DAT_Global.CurrentSetting.SelectedHwInterface == it.rr.bS())
                {

                    DAT_Global.SRSsys.ComWrite(cfg);
                    Thread.Sleep(500);
                    DAT_Global.SRSsys.ComWrite(it.rr.bZ());
                }

             
            }
            catch
            {
                Console.WriteLine(it.rr.EL());
            }
        }

        private void BTN_CatFolderBrows_Click(object sender, RoutedEventArgs e)
        {
            SelectFolder(ref TB_catFolder);
        }
        /// <summary>
        /// Rejects a typed character when it matches the pattern. Handled=true stops the text from
        /// reaching the box, so the pattern describes what is forbidden.
        /// </summary>
        private void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex(it.rr.@do());
            e.Handled = regex.IsMatch(e.Text);

        }
        /// <summary>
        /// The reverse of PreviewTextInput: a character is accepted only when it matches the
        /// pattern.
        /// </summary>
        private void PrevModIdInput(object sender, TextCompositionEventArgs e)
        {
            if (Regex.IsMatch(e.Text, it.rr.El()))  //Validate Pressed key(not push) against Regex and e.Handled = true;
                e.Handled = false;
            else
                e.Handled = true;
        }
        /// <summary>
        /// Same rejection rule as PreviewTextInput, with a different pattern.
        /// </summary>
        private void PreviewRank(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex(it.rr.DN());
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Keeps the speech rate within -10..10. For example, typing "15" replaces the text with
        /// the upper-limit string and "-12" with the lower-limit one. Non-numeric text, including
        /// an empty box or a lone "-", is replaced by a fixed string.
        /// </summary>
        private void TB_Rate_TextInput(object sender, TextChangedEventArgs e)
        {
            if (int.TryParse(TB_Rate.Text, out int value))
            {
                if (value < -10)
                    TB_Rate.Text = it.rr.EM();
                else if (value > 10)
                    TB_Rate.Text = it.rr.Em();
            }
            else
            {
                TB_Rate.Text = it.rr.EN();
            }

        }

        /// <summary>
        /// Shows only the tab for the chosen hardware and records the choice in
        /// SelectedHwInterface. Other code reads that value to route replies and to enable buttons.
        /// A value matching none of the five leaves everything unchanged.
        /// </summary>
        private void CBX_HW_SelChanged(object sender, SelectionChangedEventArgs e)
        {
            string text = CBX_HW_Sel.SelectedValue as string;
            if (text != null)
            {
                if (text == it.rr.u())
                {
                    norrelixTab.Visibility = Visibility.Visible;
                    DSx00tab.Visibility = Visibility.Collapsed;
                    EzLapTab.Visibility = Visibility.Collapsed;
                    NORRELIXAuxTab.Visibility = Visibility.Collapsed;
                    BARTab.Visibility = Visibility.Collapsed;

                    DAT_Global.CurrentSetting.SelectedHwInterface = it.rr.u();
                }
                else if (text == it.rr.bT())
                {
                    DSx00tab.Visibility = Visibility.Visible;
                    norrelixTab.Visibility = Visibility.Collapsed;
                    EzLapTab.Visibility = Visibility.Collapsed;
                    NORRELIXAuxTab.Visibility = Visibility.Collapsed;
                    BARTab.Visibility = Visibility.Collapsed;

                    DAT_Global.CurrentSetting.SelectedHwInterface = it.rr.bT();
                }
                else if (text == it.rr.bt())
                {
                    DSx00tab.Visibility = Visibility.Collapsed;
                    norrelixTab.Visibility = Visibility.Collapsed;
                    EzLapTab.Visibility = Visibility.Visible;
                    NORRELIXAuxTab.Visibility = Visibility.Collapsed;
                    BARTab.Visibility = Visibility.Collapsed;

                    DAT_Global.CurrentSetting.SelectedHwInterface = it.rr.bt();
                }
                else if (text == it.rr.bS())
                {
                    DSx00tab.Visibility = Visibility.Collapsed;
                    norrelixTab.Visibility = Visibility.Collapsed;
                    EzLapTab.Visibility = Visibility.Collapsed;
                    NORRELIXAuxTab.Visibility = Visibility.Visible;
                    BARTab.Visibility = Visibility.Collapsed;

                    DAT_Global.CurrentSetting.SelectedHwInterface = it.rr.bS();
                }
                else if (text == it.rr.bY())
                {
                    DSx00tab.Visibility = Visibility.Collapsed;
                    norrelixTab.Visibility = Visibility.Collapsed;
                    EzLapTab.Visibility = Visibility.Collapsed;
                    NORRELIXAuxTab.Visibility = Visibility.Collapsed;
                    BARTab.Visibility = Visibility.Visible;

                    DAT_Global.CurrentSetting.SelectedHwInterface = it.rr.bY();
                }
            }

        }

        /// <summary>
        /// The IsLoaded guard skips the ValueChanged events raised while the binding first sets the
        /// value during load. Only user moves are written back. Values are whole numbers 0..10,
        /// because snapping to ticks is on.
        /// </summary>
        private void LapBeep_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (LapSlide.IsLoaded)
                DAT_Global.CurrentSetting.LapBeepDuration = (int)LapSlide.Value;
        }

        private void BestBeep_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (BestLapSlide.IsLoaded)
                DAT_Global.CurrentSetting.BestBeepDuration = (int)BestLapSlide.Value;

        }

        private void CountBeep_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (CountdownSlide.IsLoaded)
                DAT_Global.CurrentSetting.CountdownBeepDuration = (int)CountdownSlide.Value;
        }

        /// <summary>
        /// A license file is accepted only after ENG_License.CheckLicense passes. Only then is it
        /// copied into StdFolder and the registration fields refreshed.
        /// </summary>
        private void BTN_Register_Click(object sender, RoutedEventArgs e)
        {

            OpenFileDialog dlg = new OpenFileDialog
            {
                Filter = it.rr.En()
            };

            if (dlg.ShowDialog() == true)
            {
                if (ENG_License.CheckLicense(dlg.FileName))
                {
                    try
                    {
                        // Comparison ignores case, as Windows paths do. Copying a file onto itself
                        // would throw, so picking the installed license again skips the copy.
                        string dest = Path.Combine(DAT_Global.StdFolder, it.rr.Bl());
                        // Copia solo se il file sorgente non è lo stesso percorso di destinazione
                        if (!string.Equals(dlg.FileName, dest, StringComparison.OrdinalIgnoreCase))
                        {
                            File.Copy(dlg.FileName, dest, overwrite: true);
                        }
                        // The user name and expiry are read from DAT_Global.RegData. This assumes
                        // CheckLicense has already filled them in.
                        TB_Name.Text = DAT_Global.RegData.User;
                        // se non è la data “zero” la mostriamo così com’è (senza ora), 
                        // altrimenti prendiamo la stringa dal dict
                        TB_Exp.Text = DAT_Global.RegData.WebExpDate != new DateTime(0)
                            ? DAT_Global.RegData.WebExpDate.Date.ToString(it.rr.EC())
                            : DAT_Global.dict[it.rr.Ec()].ToString();
                        // Registered is set only after the copy succeeds. An exception in the copy
                        // leaves the flag unchanged and shows the error text.
                        DAT_Global.RegData.Registered = true;
                        System.Windows.MessageBox.Show(DAT_Global.dict[it.rr.EO()].ToString(), it.rr.u(),
                                    MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show(it.rr.Eo() + ex.Message, it.rr.u(),
                                     MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                else
                {

                   
                        System.Windows.MessageBox.Show(DAT_Global.dict[it.rr.EP()].ToString(), it.rr.u(), MessageBoxButton.OK, MessageBoxImage.Error);



                }
            }
        }

        /// <summary>
        /// Rebuilds the UI language. It extracts the culture code from the selected entry, applies
        /// it to the current thread and swaps the application's merged dictionaries. Any exception,
        /// including a -1 selection, is silently ignored.
        /// </summary>
        private void CBX_SYS_Lang_Changed(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                ENG_Initialization init = new ENG_Initialization();

                // Text is taken from two characters after the first it.rr.Ep() marker, then cut
                // just before it.rr.Bc(). If the marker is missing, IndexOf gives -1, so the cut
                // starts at index 1.
                string tmp = DAT_Global.availableLang[CBX_SYS_Lang.SelectedIndex].Substring(DAT_Global.availableLang[CBX_SYS_Lang.SelectedIndex].IndexOf(it.rr.Ep()) + 2);
                DAT_Global.CurrentSetting.Culture = tmp.Substring(0, tmp.IndexOf(it.rr.Bc()));

                // Imposta la lingua
                Thread.CurrentThread.CurrentCulture = new CultureInfo(DAT_Global.CurrentSetting.Culture);
                // Only the UI thread's cultures change. Other threads keep their own cultures.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(DAT_Global.CurrentSetting.Culture);

                // Ricarica il dizionario della lingua
                init.SetLanguageDictionary(DAT_Global.dict);

                // Rimuove il vecchio dizionario
                System.Windows.Application.Current.Resources.MergedDictionaries.Clear();
                // Aggiunge il nuovo dizionario
                System.Windows.Application.Current.Resources.MergedDictionaries.Add(DAT_Global.dict);

            }
            catch { }
        }

        /// <summary>
        /// Replaces the club logo. All earlier logo files matching the pattern are deleted, the
        /// chosen file is copied under the fixed base name with its own extension, and it is
        /// reloaded into the image.
        /// </summary>
        private void BTN_Logo_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Filter = it.rr.EQ() 
            };

            if (dialog.ShowDialog() == true)
            {
              
                FileInfo fi = new FileInfo(dialog.FileName);
                // Clears the displayed image before the earlier files are deleted. The OnLoad
                // cache already holds the old image in memory.
                SOLRADEX_Logo.Source = null;

                string[] files = Directory.GetFiles(DAT_Global.StdFolder + it.rr.ai(), it.rr.cU());
                foreach (string s in files)
                {
                    File.Delete(s);
                }

                // overwrite:true lets a logo with the same extension replace the earlier one in a
                // single step.
                File.Copy(dialog.FileName, DAT_Global.StdFolder + it.rr.cu() + fi.Extension,true);

                // Caricamento immagine dal file
                BitmapImage logoImage = new BitmapImage();
                logoImage.BeginInit();
                logoImage.CacheOption = BitmapCacheOption.OnLoad; // per non bloccare il file
                logoImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                logoImage.UriSource = new Uri(DAT_Global.StdFolder + it.rr.cu() + fi.Extension, UriKind.Absolute);
                logoImage.EndInit();
                logoImage.Freeze(); // Opzionale: migliora performance

                // Assegna la nuova immagine al control
                SOLRADEX_Logo.Source = logoImage;
            }
        }

        /// <summary>
        /// Speaks the test text through the shared speech helper, using it.rr.V() as the second
        /// argument.
        /// </summary>
        private void BTN_Test_Click(object sender, RoutedEventArgs e)
        {

            DAT_Global.General.Syntet(TB_TestVoice.Text, it.rr.V());
        }
        /// <summary>
        /// Both flags are re-read from both radio buttons on every check, so they can never be true
        /// together. With neither checked, BTN_SdAuxCfg_Click sends mode 0.
        /// </summary>
        private void RdB_SRSAUX_check(object sender, RoutedEventArgs e)
        {
            DAT_Global.CurrentSetting.SRSAUXraw = NORRELIXAuxMode2.IsChecked.GetValueOrDefault();
            DAT_Global.CurrentSetting.SRSAUXconv = NORRELIXAuxMode3.IsChecked.GetValueOrDefault();
        }

        /// <summary>
        /// Shared by both Upload buttons; the sender's Name selects the main or the aux unit.
        /// Flashing always uses the first COM_LIST entry.
        /// </summary>
        private void BTN_Upload_FW_Click(object sender, RoutedEventArgs e)
        {
            Button btnUpload = sender as Button;
            // it.rr.Db() marks a hardware version that has not been read. The polls below wait for
            // a reply to replace it.
            string tmpCom = it.rr.h(), Hwver = it.rr.Db();

            tmpCom = DAT_Global.CurrentSetting.COM_LIST[0];
            if (btnUpload != null && btnUpload.Name == BTN_Upload_FW.Name)
            {
                Hwver = DAT_Global.CurrentSetting.HwVersion;
            }
            else if (btnUpload != null && btnUpload.Name == BTN_Upload_FwAux.Name)
            {
                Hwver = DAT_Global.CurrentSetting.HwVerAux;
            }

            // 1. Selezione file
            OpenFileDialog ofd = new OpenFileDialog
            {
                Filter = it.rr.Eq()
            };

            if (ofd.ShowDialog() == true)
            {

                if (btnUpload != null && btnUpload.Name == BTN_Upload_FW.Name)
                {
                    // Resets HwVersion to the "not read" value and requests the configuration.
                    // Update_Fields then overwrites it from the DataReady handler while this loop
                    // waits.
                    DAT_Global.CurrentSetting.HwVersion = it.rr.Db();
                    DAT_Global.SRSsys.SysSRSHWcfg();

                    // Waits at most 50 × 100 ms = 5 s for the version to change. The sleeps run on
                    // the UI thread, which only works because the version is parsed on the raising
                    // thread.
                    for (int i = 50; i > 0; --i)
                    {
                        if (DAT_Global.CurrentSetting.HwVersion != it.rr.Db())
                            break;
                        Thread.Sleep(100);
                    }
                    Hwver = DAT_Global.CurrentSetting.HwVersion;
                }
                else if (btnUpload != null && btnUpload.Name == BTN_Upload_FwAux.Name)
                {
                    // The aux unit gets a longer wait: 80 × 100 ms = 8 s for HwVerAux.
                    DAT_Global.CurrentSetting.HwVerAux = it.rr.Db();
                    DAT_Global.SRSsys.SysSRSHWcfg();

                    for (int i = 80; i > 0; --i)
                    {
                        if (DAT_Global.CurrentSetting.HwVerAux != it.rr.Db())
                            break;
                        Thread.Sleep(100);
                    }

                    Hwver = DAT_Global.CurrentSetting.HwVerAux;
                }

                bool fw_ok = true;

                // A file is treated as matching when its path contains the hardware version
                // followed by it.rr.ER(). A match asks for a plain confirmation; anything else,
                // including an unread version, shows the mismatch warning.
                if (Hwver != it.rr.Db() && ofd.FileName.Contains(Hwver + it.rr.ER()))
                {
                    // La versione è presente nel nome del file: conferma semplice
                    if (MessageBox.Show(it.rr.Er() + ofd.FileName + it.rr.ES(),
                        it.rr.u(),
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                    {
                        fw_ok = false;

                        return;
                    }

                }
                else
                {
                    string mismatchMsg = btnUpload != null && btnUpload.Name == BTN_Upload_FW.Name
                        ? it.rr.ET() + Hwver + it.rr.Bc()
                        : it.rr.Es() + Hwver + it.rr.Bc();


                    if (MessageBox.Show(it.rr.Et() + ofd.FileName + it.rr.EU() + mismatchMsg + it.rr.Eu(),
                        it.rr.u(),
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                    {
                        fw_ok = false;

                        return;
                    }
                    
                }

                if (fw_ok)
                {
                    
                    // Even after the operator confirms, nothing is flashed while the version is
                    // still unknown, so the model below can never be chosen from an unread value.
                    if (Hwver == it.rr.Db())
                        return;
                    // 2. Verifica licenza
                    if (!DAT_Global.RegData.Registered)
                    {
                        MessageBox.Show(it.rr.EV(),
                            it.rr.Ev(), MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // 3. Lettura e decifratura
                    string encryptedText = File.ReadAllText(ofd.FileName);
                    // The whole file is read as text and decrypted in memory. A decryption failure
                    // shows the exception message and stops before any port is touched.
                    ENG_Cripto cripto = new ENG_Cripto();
                    byte[] decryptedBuffer;

                    try
                    {
                        decryptedBuffer = cripto.DecryptFirmwareBytes(encryptedText);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(it.rr.EW() + ex.Message,
                            it.rr.Ew(), MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    // 4. Avvio Upload in un thread separato per non bloccare la UI
                    // Prepariamo i parametri
                    btnUpload.IsEnabled = false;
                    // The progress bar and status text are chosen by the same button test as
                    // above, so the worker reports to the tab that started it.
                    var pb = (btnUpload.Name == BTN_Upload_FW.Name)?PB_FW_Upload:PB_FwAux_Upload;
                    var txtStatus = (btnUpload.Name == BTN_Upload_FW.Name)?TXT_FW_Status:TXT_FwAux_Status;

                    // The upload blocks until flashing ends, so it runs on its own thread. The
                    // lambda captures the decrypted buffer and the version read above.
                    Thread uploadThread = new Thread(() =>
                    {
                        UploadFirmwareNative(decryptedBuffer, Hwver, tmpCom, pb, txtStatus, btnUpload);
                    });

                    // The first global port is closed before the thread starts, so the uploader
                    // can open the same serial port itself.
                    if(btnUpload != null && btnUpload.Name == BTN_Upload_FW.Name)
                        DAT_Global.SRSsys.GlobalCOM[0].Close();
                    else if (btnUpload != null && btnUpload.Name == BTN_Upload_FwAux.Name)
                        DAT_Global.SRSsys.GlobalCOM[0].Close();


                    uploadThread.Start();
                }
            }
            else
            {

                // Reached only when the file dialog is cancelled.
                MessageBox.Show(it.rr.eB(),
                                it.rr.u(),
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);

            }
        }

        /// <summary>
        /// Runs on the worker thread. Every control change is wrapped in Dispatcher.Invoke, which
        /// waits for the UI thread, so updates arrive in order.
        /// </summary>
        private void UploadFirmwareNative(byte[] firmwareBuffer, string hwVer, string comPort, System.Windows.Controls.ProgressBar pb, TextBlock txtStatus, System.Windows.Controls.Button btnUpload)
        {
            // Aggiorna la UI in modo sicuro (Thread-Safety)
            Dispatcher.Invoke(() => {
                pb.Value = 0;
                pb.Visibility = Visibility.Visible;
                txtStatus.Text = it.rr.Ig();
                txtStatus.Foreground = System.Windows.Media.Brushes.White;
            });

            // Starts empty so the finally block can tell whether a temporary file was ever
            // created.
            string tempFile = string.Empty;
            
            try
            {
                // 1. Determina il Modello Arduino corretto
                ArduinoModel targetModel = ArduinoModel.Mega2560;

                // Maps the hardware version to a board model. A version matching none of the three
                // known values keeps the Mega2560 default.
                if (hwVer == it.rr.EX())
                {
                    targetModel = ArduinoModel.Mega2560;
                }
                else if (hwVer == it.rr.eA())
                {
                    targetModel = ArduinoModel.UnoR3;
                }
                else if (hwVer == it.rr.Ey())
                {
                    targetModel = ArduinoModel.NanoR2;
                }

                // 2. Scrivi i byte in un file temporaneo
                // ArduinoSketchUploader library richiede un percorso file
                tempFile = Path.GetTempFileName(); // Crea file .tmp
                // The uploader library takes a file path, so the decrypted bytes are written to a
                // temporary file.
                File.WriteAllBytes(tempFile, firmwareBuffer);

                // Zeroes the in-memory copy once it is on disk. The temporary file is deleted in
                // finally on both success and failure.
                Array.Clear(firmwareBuffer, 0, firmwareBuffer.Length);

                // 3. Configura l'Uploader
                var options = new ArduinoSketchUploaderOptions
                {
                    FileName = tempFile,
                    PortName = comPort,
                    ArduinoModel = targetModel
                };

                // Logger vuoto
                var logger = new DummyLogger();

                // 4. Gestione Progress Bar dalla libreria verso WPF
                // La libreria si aspetta un IProgress<double>
                var progressHandler = new Progress<double>(p => {
                    // p è tra 0.0 e 1.0
                    Dispatcher.Invoke(() => {
                        // Progress<double> was created on this worker thread, which has no
                        // synchronization context, so its callback does not run on the UI thread;
                        // hence the Invoke. A report of 0.42 shows 42 on the bar and in the text.
                        pb.Value = p * 100;
                        txtStatus.Text = $"{it.rr.II()}{(int)(p * 100)}{it.rr.Ii()}";
                    });
                });

                // 5. Esecuzione Blocking (Eseguito in background, quindi OK)
                var uploader = new ArduinoSketchUploader(options, logger, progressHandler);

                // Blocks until flashing finishes or throws. Any exception goes to the catch, which
                // shows the message and re-enables the button.
                uploader.UploadSketch();

                // Successo
                Dispatcher.Invoke(() => {
                    pb.Value = 100;
                    txtStatus.Text = it.rr.IH();
                    txtStatus.Foreground = System.Windows.Media.Brushes.LightGreen;
                    btnUpload.IsEnabled = true;
                    MessageBox.Show(it.rr.Ih(), it.rr.u(), MessageBoxButton.OK, MessageBoxImage.Information);
                });

            }
            catch (Exception ex)
            {
                // Errore
                Dispatcher.Invoke(() => {
                    txtStatus.Text = it.rr.IJ() + ex.Message;
                    txtStatus.Foreground = System.Windows.Media.Brushes.Red;
                    btnUpload.IsEnabled = true;
                    MessageBox.Show(it.rr.Ij() + ex.Message + it.rr.IK(), it.rr.u(), MessageBoxButton.OK, MessageBoxImage.Error);
                });
            }
            finally
            {
                // Pulizia file temp
                if (!string.IsNullOrEmpty(tempFile) && File.Exists(tempFile))
                {
                    // Delete errors are swallowed, so a locked temporary file never hides the
                    // upload result.
                    try { File.Delete(tempFile); } catch { }
                }

                
            }
        }

        // Logger vuoto per la libreria
        private class DummyLogger : IArduinoUploaderLogger
        {
            /// <summary>
            /// Every level discards its message and exception. Only an exception thrown by
            /// UploadSketch reaches the status text.
            /// </summary>
            public void Error(string message, Exception exception) { }
            public void Warn(string message) { }
            public void Info(string message) { }
            public void Debug(string message) { }
            public void Trace(string message) { }
        }


        /// <summary>
        /// Selects all the text of the sending box. A sender that is not a TextBox is ignored.
        /// </summary>
        private void SelectAllOnFocus(object sender, RoutedEventArgs e)
        {
            (sender as System.Windows.Controls.TextBox)?.SelectAll();
           

        }




        /// <summary>
        /// Adds an operator account as one line: the name, the it.rr.cB() separator and the
        /// password hash. Empty name or password, or two passwords that differ, stop it with a
        /// warning.
        /// </summary>
        private void BTN_Add_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(TB_LogUser.Text)
            || string.IsNullOrWhiteSpace(TB_LogPwd.Password))
            {


                MessageBox.Show(it.rr.Ew(), it.rr.eb(),
                       MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (TB_LogPwd2.Password == TB_LogPwd.Password)
            {
                string fileUser = DAT_Global.StdFolder + it.rr.ah();
                try
                {
                    // A missing user file counts as empty; AppendAllText below creates it with the
                    // first account.
                    var lines = File.Exists(fileUser) ? File.ReadAllLines(fileUser).ToList() : new List<string>();
                    // verifica che non esista già lo stesso utente
                    if (lines.FindIndex(s => s.StartsWith(TB_LogUser.Text + it.rr.cB())) == -1)
                    {

                        ENG_Cripto Cripto = new ENG_Cripto();
                        // Only the hash is stored, and BTN_Sub_Click compares it against a fresh
                        // ComputeHash of the typed password. Both sides must use the same hashing
                        // for removal to work.
                        string hashP = Cripto.ComputeHash(TB_LogPwd.Password);
                        string testo = TB_LogUser.Text + it.rr.cB() + hashP;
                        File.AppendAllText(fileUser, testo + Environment.NewLine);

                        TB_LogUser.Clear();
                        TB_LogPwd.Clear();
                        TB_LogPwd2.Clear();

                    }
                    else
                    {
                        // utente già esistente
                        MessageBox.Show(it.rr.eC(), it.rr.cW(),
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(it.rr.dB() + ex.Message, it.rr.cW(),
                    MessageBoxButton.OK, MessageBoxImage.Error);
                }

            }
            else
            {
                MessageBox.Show(it.rr.ec(), it.rr.cW(),
                     MessageBoxButton.OK, MessageBoxImage.Warning);
            }

        }

      
        // Sottrazione utenti dal file utenti
        private void BTN_Sub_Click(object sender, RoutedEventArgs e)
        {
            // Removes an account only when both the name and the hash of the typed password match
            // its line. Both password boxes must agree first.
            string fileUser   = DAT_Global.StdFolder + it.rr.ah();


            // verifica che le password coincidano
            if (TB_LogPwd2.Password != TB_LogPwd.Password)
            {
                MessageBox.Show(it.rr.ec(), it.rr.cW(),
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

           

            try
            {
                // carica tutte le righe
                var lines = File.ReadAllLines(fileUser).ToList();
                // Stays false unless a line was actually removed. Any other outcome ends with the
                // "wrong user or password" warning.
                bool removed = false;

                // cerca la riga in cui sta il nostro utente
                int idx = lines.FindIndex(s => s.Split(':')[0] == TB_LogUser.Text);
                // Only the first line whose name field matches is examined. A later duplicate is
                // never checked.
                if (idx > -1)
                {
                    // estrarre username e hash salvato
                    string[] parts = lines[idx].Split(':');
                    // Lines are split on ':' here and must give exactly two fields. A line with a
                    // different field count is never removed.
                    if (parts.Length == 2 && parts[0] == TB_LogUser.Text)
                    {

                        // calcola l'hash della password digitata
                        ENG_Cripto Cripto = new ENG_Cripto();
                        string hashP = Cripto.ComputeHash(TB_LogPwd.Password);

                        // confronto username + password hashata
                        if (parts[1] == hashP)
                        {
                            // rimuovi la riga
                            lines.RemoveAt(idx);
                            removed = true;
                        }
                    }
                }

                // When nothing matched, the file is left untouched. On a match, the whole file is
                // rewritten without that line.
                if (!removed)
                {
                    // nessuna riga corrisponde: username o password errati
                    MessageBox.Show(it.rr.eD(), it.rr.cW(),
                                    MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // sovrascrive il file senza la riga rimossa
                File.WriteAllLines(fileUser, lines);

                // reset campi
                TB_LogUser.Clear();
                TB_LogPwd.Clear();
                TB_LogPwd2.Clear();
            }
            catch (Exception ex)
            {
                MessageBox.Show(it.rr.ed()+ ex.Message,
                                it.rr.cW(),
                                MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        // Aggiorna la modalità grafica di gara e la sua anteprima
        private void ChangeRaceGraphic(object sender, RoutedEventArgs e)
        {
            // Keeps the three layout flags mutually exclusive. When neither the first nor the
            // second radio is checked, the cross layout is chosen, including when the caller is
            // one of the checkboxes with no radio checked.
            if (NORRELIX2RaceOriz.IsChecked == true)
            {
                DAT_Global.CurrentSetting.NORRELIX2RaceOriz = true;
                DAT_Global.CurrentSetting.NORRELIX2RaceVert = false;
                DAT_Global.CurrentSetting.NORRELIX2RaceX = false;

            }
            else if (NORRELIX2RaceVert.IsChecked == true)
            {
                DAT_Global.CurrentSetting.NORRELIX2RaceVert = true;
                DAT_Global.CurrentSetting.NORRELIX2RaceOriz = false;
                DAT_Global.CurrentSetting.NORRELIX2RaceX = false;
            }
            else
            {
                DAT_Global.CurrentSetting.NORRELIX2RaceX = true;
                DAT_Global.CurrentSetting.NORRELIX2RaceOriz = false;
                DAT_Global.CurrentSetting.NORRELIX2RaceVert = false;
            }

            // The old preview is removed before a new one is built, so only one Viewbox is ever in
            // ShowRaceView.
            ShowRaceView.Children.Clear();

            // The sizes here must match the constructor's preview, so the preview looks the same
            // after a change as after opening the panel.
            UC_V2_Race_IF ss;
            if (DAT_Global.CurrentSetting.NORRELIX2RaceOriz)
            {
                ss = new UC_V2_Race_4(1, DAT_Global.CurrentSetting.RaceTrack.Color_Lane[1]);
                ((UserControl)ss).Width = 1420;
                ((UserControl)ss).Height = 300;
            }
            else if (DAT_Global.CurrentSetting.NORRELIX2RaceVert)
            {
                ss = new UC_V2_Race_Vert(1, DAT_Global.CurrentSetting.RaceTrack.Color_Lane[1]);
                ((UserControl)ss).Width = 300;
                ((UserControl)ss).Height = 450;
            }
            else if (DAT_Global.CurrentSetting.NORRELIX2RaceX)
            {
                ss = new UC_V2_Race_X(1, DAT_Global.CurrentSetting.RaceTrack.Color_Lane[1]);
                ((UserControl)ss).Width = 250;
                ((UserControl)ss).Height = 85;
            }
            else
            {
                ss = null;
            }


            if (ss != null)
            {
                var viewbox = new Viewbox
                {
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    MaxHeight = 350,
                    Child = (UIElement)ss
                };

                this.ShowRaceView.Children.Add(viewbox);
                Grid.SetColumn(viewbox, 0);
            }

        }

        /// <summary>
        /// Opens the standard folder with it.rr.eE() as the program and the folder as its argument.
        /// A missing folder shows a warning instead.
        /// </summary>
        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            if (Directory.Exists(DAT_Global.StdFolder))
            {
                Process.Start(it.rr.eE(), DAT_Global.StdFolder);
            }
            else
            {
                MessageBox.Show(it.rr.ee(), it.rr.eF(), MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Marks the hyperlink click as handled so it is not routed further.
            e.Handled = true;
        }




        private void ViewGauge_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

        }

        /// <summary>
        /// Sends one fixed string through the shared UDP sender.
        /// </summary>
        private void BTN_TUDP_Click(object sender, RoutedEventArgs e)
        {
            DAT_Global.udp.SendString(it.rr.ef());
        }
        /// <summary>
        /// Maps the selected name back to its DAT_Track, ignoring case and surrounding spaces, and
        /// stores it in RaceTrack. An unknown name gets a new track with default colours.
        /// </summary>
        private void CBX_Track_Changed(object sender, SelectionChangedEventArgs e)
        {
            // A null selection occurs when ReloadTracks_DropDwnOpened clears ItemsSource;
            // returning keeps the current RaceTrack.
            if (CBX_Track.SelectedItem == null)
                return;

            // Recupera il track selezionato
            var selectedTrack = Tracks.FirstOrDefault(t => t.TrackName.ToUpper().Trim() == CBX_Track.SelectedItem.ToString().ToUpper().Trim());

            // Aggiorna la variabile globale corrente
            if (selectedTrack != null)
            {
                DAT_Global.CurrentSetting.RaceTrack = selectedTrack;
            }
            else
            {
                DAT_Global.CurrentSetting.RaceTrack = new DAT_Track();
                DAT_Global.CurrentSetting.RaceTrack.InitDefaultColors();
            }

           

        }

        /// <summary>
        /// Reloads the tracks each time the drop-down opens. The file read runs on a worker thread,
        /// and the lists are refilled after the await, back on the UI thread.
        /// </summary>
        private async void ReloadTracks_DropDwnOpened(object sender, EventArgs e)
        {
            var loadedTracks = await Task.Run(() => DAT_Track.Load(DAT_Global.CurrentSetting.DriverFolder + it.rr.aG()));

            TracksList.Clear();
            Tracks.Clear();
            foreach (var track in loadedTracks)
            {
                Tracks.Add(track);
                TracksList.Add(track.TrackName);
            }

            // TracksList raises no change notifications, so ItemsSource is set to null and back to
            // force the combo to re-read it. The null step clears the selection, which the Changed
            // handler ignores.
            CBX_Track.ItemsSource = null;
            CBX_Track.ItemsSource = TracksList;
        }

        /// <summary>
        /// The mode number comes from the radio button's Tag. A Tag that is not an integer throws
        /// FormatException.
        /// </summary>
        private void ChangeMode(object sender, RoutedEventArgs e)
        {
            DAT_Global.CurrentSetting.DefCreationMode = int.Parse(((RadioButton)sender).Tag.ToString());
        }

        /// <summary>
        /// Checked means labels off, which is the inverse of SemaforeLables.
        /// </summary>
        private void SoloSemaforo_Checked(object sender, RoutedEventArgs e)
        {
            DAT_Global.CurrentSetting.SemaforeLables = false;
        }

        private void SoloSemaforo_Unchecked(object sender, RoutedEventArgs e)
        {
            DAT_Global.CurrentSetting.SemaforeLables = true;
        }

        /// <summary>
        /// The null checks matter because this can fire while InitializeComponent is still building
        /// the tree, before the later elements are assigned. The manual field is enabled only when
        /// automatic division is off, and the preview is rebuilt.
        /// </summary>
        private void CB_LanesAutoDiv_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (SP_LanesDivManual != null && CB_LanesAutoDiv != null)
            {
                SP_LanesDivManual.IsEnabled = !CB_LanesAutoDiv.IsChecked.GetValueOrDefault();
                ChangeRaceGraphic(sender, e);
            }
        }

        /// <summary>
        /// Practice follows the same rule, but the race preview is not rebuilt.
        /// </summary>
        private void CB_PractLanesAutoDiv_CheckedChanged(object sender, RoutedEventArgs e)
        {
            if (SP_PractLanesDivManual != null && CB_PractLanesAutoDiv != null)
            {
                SP_PractLanesDivManual.IsEnabled = !CB_PractLanesAutoDiv.IsChecked.GetValueOrDefault();
            }
        }
    }
}

/*
 * Main window whose constructor runs the whole startup, guarded by a named mutex so only one
 * instance runs. In order, it sets up the settings folder and log, loads settings and language,
 * handles an upgrade to a new assembly version, prepares the data folders and the driver, team and
 * car data, fills in the title bar icons and logo, and shows the intro panel. Hardware setup is
 * queued on the dispatcher at idle priority, and the licence check runs on a worker task whose
 * completion ends the intro and applies the licence limits. Shared state lives in the static
 * DAT_Global. Closing the window releases the ports and UDP and exits the process.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Speech.Synthesis;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;

namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly ENG_Initialization Init = new ENG_Initialization();
        /// <summary>
        /// Named system-wide mutex that allows a single instance. Because it is created with
        /// initiallyOwned true, the first instance's UI thread already owns it.
        /// </summary>
        private static readonly Mutex mutex = new Mutex(true, "{7231E7E7-E40F-4016-998A-3A5669F1DBC3}");

        public MainWindow()
        {
            // The zero-timeout wait returns at once. In the first instance it adds a second
            // recursive hold, so the single ReleaseMutex below leaves one hold and the mutex stays
            // owned while the process runs. A later instance fails the wait and goes to the
            // warning branch.
            if (mutex.WaitOne(TimeSpan.Zero, true))
            {
                // start it all if only instance

                InitializeComponent();
                this.WindowStartupLocation = WindowStartupLocation.Manual;
                this.Top = 10;
                this.Left = 10;

                // Personal is the user's Documents folder. StdFolder ends with a backslash, and
                // the file and folder names appended below rely on that.
                DAT_Global.StdFolder = Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + "\\NORRELIX\\";
                // The result is kept because it later decides whether a version change refreshes
                // the user folders and offers the shipped settings.
                bool execsetup = Init.CheckAppFolders(DAT_Global.StdFolder);
                DAT_Global.Log.Init(DAT_Global.StdFolder + "LogFile.txt", false);
                DAT_Global.Log.LogWrite("Start CalvinexTime V:");
                DAT_Global.Log.LogWrite("Starting folder: " + Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location));
                DAT_Global.Log.LogWrite("Execution folder: " + DAT_Global.StdFolder);

                // INIZIALIZATION
                DAT_Global.CurrentSetting.Init();


                //control for DAT_Setting.cs

                if (Init.Get_Init_Settings(DAT_Global.StdFolder))
                {
                    DAT_Global.Log.LogWrite("...SetSettings done");
                }
                else
                {
                    DAT_Global.Log.LogWrite("...ERROR: SetSettings");
                }
                DAT_Global.Log.LogWrite("CalvinexRacing Folder     : " + DAT_Global.FolderRace);
                DAT_Global.Log.LogWrite("Driver Folder     : " + DAT_Global.CurrentSetting.DriverFolder);

                DAT_Global.dict = new ResourceDictionary();
                // Culture is set on the thread before SetLanguageDictionary fills dict, and the
                // filled dictionary is then merged into the application resources.
                Thread.CurrentThread.CurrentCulture = new CultureInfo(DAT_Global.CurrentSetting.Culture);
                Thread.CurrentThread.CurrentUICulture = new CultureInfo(DAT_Global.CurrentSetting.Culture);
                Init.SetLanguageDictionary(DAT_Global.dict);
                Application.Current.Resources.MergedDictionaries.Add(DAT_Global.dict);
                DAT_Global.Log.LogWrite("Language setting done");

                if (DAT_Global.CurrentSetting.SwRev != System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString())
                {

                    if (execsetup)
                    {
                        Init.UpdateUserFolders(DAT_Global.StdFolder);

                        Thread.CurrentThread.CurrentCulture = new CultureInfo(DAT_Global.CurrentSetting.Culture);
                        Thread.CurrentThread.CurrentUICulture = new CultureInfo(DAT_Global.CurrentSetting.Culture);
                        Init.SetLanguageDictionary(DAT_Global.dict);
                        // Clearing the merged dictionaries before adding dict again keeps a single
                        // copy of it in the application resources.
                        Application.Current.Resources.MergedDictionaries.Clear();
                        Application.Current.Resources.MergedDictionaries.Add(DAT_Global.dict);
                        DAT_Global.Log.LogWrite("Localization updates done");

                        MessageBoxResult mb = System.Windows.MessageBox.Show(DAT_Global.dict["MB_NewRevision"].ToString(), DAT_Global.msgCaption, MessageBoxButton.YesNo, MessageBoxImage.Warning);
                        if (mb == MessageBoxResult.Yes)
                        {
                            // On Yes, the Setting.xml next to the executable overwrites the user's
                            // copy and settings are reloaded from it. ASD is saved first and
                            // written back afterwards, so that value survives the reset.
                            File.Copy(Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\Setting.xml", DAT_Global.StdFolder + "\\Setting.xml", true);

                            string asdtmp = DAT_Global.CurrentSetting.ASD;
                            DAT_Global.CurrentSetting.Init();
                            if (Init.Get_Init_Settings(DAT_Global.StdFolder))
                            {
                                DAT_Global.Log.LogWrite("...SetSettings done");
                            }
                            else
                            {
                                DAT_Global.Log.LogWrite("...ERROR: SetSettings");
                            }
                            DAT_Global.CurrentSetting.ASD = asdtmp;

                            DAT_Global.CurrentSetting.ASD = asdtmp;
                        }
                    }

                    // The new version is recorded and saved. Any exception from saving is
                    // swallowed, so startup continues with the updated settings held only in
                    // memory.
                    DAT_Global.CurrentSetting.SwRev = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
                    ENG_Serialization serialization = new ENG_Serialization();

                    try
                    {
                        serialization.SaveXML(DAT_Global.StdFolder + "\\Setting.xml", DAT_Global.CurrentSetting);

                    }
                    catch
                    {
                    }
                }

                DAT_Global.CurrentSetting.SwRev = DAT_Global.CurrentSetting.SwRev.Substring(0, DAT_Global.CurrentSetting.SwRev.IndexOf('.', 3));

                // An unset or missing driver folder falls back to StdFolder. An existing one gets
                // a copy from StdFolder of any of the five data files it lacks.
                if (DAT_Global.CurrentSetting.DriverFolder == null || !Directory.Exists(DAT_Global.CurrentSetting.DriverFolder))
                {
                    DAT_Global.CurrentSetting.DriverFolder = DAT_Global.StdFolder;
                }
                else
                {
                    if (!File.Exists(DAT_Global.CurrentSetting.DriverFolder + "\\Cars.xml")) File.Copy(DAT_Global.StdFolder + "\\Cars.xml", DAT_Global.CurrentSetting.DriverFolder + "\\Cars.xml", true);
                    if (!File.Exists(DAT_Global.CurrentSetting.DriverFolder + "\\GroupInt.xml")) File.Copy(DAT_Global.StdFolder + "\\GroupInt.xml", DAT_Global.CurrentSetting.DriverFolder + "\\GroupInt.xml", true);
                    if (!File.Exists(DAT_Global.CurrentSetting.DriverFolder + "\\Teams.xml")) File.Copy(DAT_Global.StdFolder + "\\Teams.xml", DAT_Global.CurrentSetting.DriverFolder + "\\Teams.xml", true);
                    if (!File.Exists(DAT_Global.CurrentSetting.DriverFolder + "\\DriversData.xml")) File.Copy(DAT_Global.StdFolder + "\\DriversData.xml", DAT_Global.CurrentSetting.DriverFolder + "\\DriversData.xml", true);
                    if (!File.Exists(DAT_Global.CurrentSetting.DriverFolder + "\\Users.xml")) File.Copy(DAT_Global.StdFolder + "\\Users.xml", DAT_Global.CurrentSetting.DriverFolder + "\\Users.xml", true);
                }

                if (Init.Init_Drivers()) DAT_Global.Log.LogWrite("Drivers setted");

                if (Init.Init_Teams())
                    DAT_Global.Log.LogWrite("Teams setted");
                if (Init.Init_Cars())
                    DAT_Global.Log.LogWrite("Cars setted");


                // AUTO DirCategory
                if (DAT_Global.CurrentSetting.RootDirCategory == null ||
                    DAT_Global.CurrentSetting.RootDirCategory == "")
                {
                    // An empty category root defaults to Categorie under StdFolder. A configured
                    // but missing folder is first reported, with its path in place of the <Folder
                    // Name> placeholder, and then gets the same default.
                    DAT_Global.CurrentSetting.RootDirCategory = DAT_Global.StdFolder + "Categorie\\";
                }
                else if (!Directory.Exists(DAT_Global.CurrentSetting.RootDirCategory))
                {
                    MessageBox.Show(DAT_Global.dict["MB_TextMissDir1"].ToString().Replace("<Folder Name>", DAT_Global.CurrentSetting.RootDirCategory), DAT_Global.msgCaption, MessageBoxButton.OK, MessageBoxImage.Error);
                    DAT_Global.CurrentSetting.RootDirCategory = DAT_Global.StdFolder + "Categorie\\";
                }

                // Exactly one existing child is removed so the intro panel added below is alone in
                // Dock; any other count leaves Dock as it is.
                if (Dock.Children.Count == 1) Dock.Children.Clear();

                // The title and both icons are published through DAT_Global so code outside this
                // window can change them.
                DAT_Global.NORRELIXTitle = NORRELIX_Title;
                DAT_Global.NORRELIXTitle.Visibility = Visibility.Collapsed;
                DAT_Global.ConnIco = commIco;
                DAT_Global.NumIco = numIco;

                TB_Version.Text = "v. " + DAT_Global.CurrentSetting.SwRev;
                TB_ASD.Text = DAT_Global.CurrentSetting.TitleASD;
                // When a logo exists, the extension of the last match returned by GetFiles builds
                // its path. OnLoad reads the image fully at EndInit so the file is not held open,
                // and Freeze makes the bitmap read-only.
                if (Directory.GetFiles(DAT_Global.StdFolder + "Logos\\", "ASDLogo.*").Length > 0)
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(DAT_Global.StdFolder + "Logos\\");
                    string type = Path.GetExtension(directoryInfo.GetFiles("ASDLogo.*").Last().FullName);
                    BitmapImage bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.UriSource = new Uri(DAT_Global.StdFolder + @"Logos\ASDLogo" + type, UriKind.Absolute);
                    bitmapImage.EndInit();
                    bitmapImage.Freeze();
                    ASD_Logo.Source = bitmapImage;
                }

                Pan_Intro panLogo = new Pan_Intro(ref Dock, CloseFromIntro);
                this.Dock.Children.Add(panLogo);
                Dock.UpdateLayout();


                // HARDWARE INIT
                this.Dispatcher.BeginInvoke
                    (new Action(() =>
                    {
                        // Queued at ApplicationIdle priority, this block runs only after the
                        // constructor has returned and higher-priority dispatcher work such as
                        // layout and rendering is done, so the window is on screen before the
                        // hardware is opened.
                        DAT_Global.SRSsys = new ENG_System();
                        DAT_Global.SRSsys.SysInit();
                        bool condit = DAT_Global.SRSsys.InitCom();
                        // If InitCom fails, the user is warned and HwVersion becomes "NO DEVICE".
                        // If it succeeds, the two named receiver interfaces turn the connection
                        // icon green, and any other interface leaves the colour as it was.
                        if (!condit)
                        {
                            System.Windows.MessageBox.Show(DAT_Global.dict["MB_TextHW_Fail"].ToString(),
                                DAT_Global.msgCaption,
                                MessageBoxButton.OK, MessageBoxImage.Warning);
                            DAT_Global.Log.LogWrite("HW N/A");
                            DAT_Global.CurrentSetting.HwVersion = "NO DEVICE";
                        }
                        else if (DAT_Global.CurrentSetting.SelectedHwInterface == "TMT1RXOld")
                        {
                            commIco.Foreground = new SolidColorBrush(Colors.Green);
                        }
                        else if (DAT_Global.CurrentSetting.SelectedHwInterface == "NORRELIX1RXNew")
                        {
                            commIco.Foreground = new SolidColorBrush(Colors.Green);
                        }


                        // Open ports are counted in sp, and each one turns the icon orange,
                        // replacing the green set above. The loop runs even when InitCom failed.
                        int sp = 0;
                        foreach (SerialPort port in DAT_Global.SRSsys.GlobalCOM)
                        {
                            if (port.IsOpen)
                            {
                                sp++;
                                DAT_Global.Log.LogWrite("Port Listener:" + port.PortName + " Done.");
                                commIco.Foreground = new SolidColorBrush(Colors.Orange);
                            }
                        }

                        // With no open port, the count icon shows a green zero only for the two
                        // receiver interfaces when InitCom succeeded; every other case shows
                        // NumericOff.
                        if (sp == 0)
                        {
                            if (DAT_Global.CurrentSetting.SelectedHwInterface == "TMT1RXOld" ||
                                DAT_Global.CurrentSetting.SelectedHwInterface == "NORRELIX1RXNew")
                            {
                                if (condit)
                                {
                                    numIco.Kind = PackIconKind.Numeric0CircleOutline;
                                    numIco.Foreground = new SolidColorBrush(Colors.Green);
                                }
                                else
                                {
                                    numIco.Kind = PackIconKind.NumericOff;
                                }
                            }
                            else
                            {
                                numIco.Kind = PackIconKind.NumericOff;
                            }
                        }
                        else
                        {
                            // TMT1RXOld always shows one. Otherwise the enum name is built from
                            // the count, so two open ports give "Numeric2CircleOutline", and a
                            // name with no matching PackIconKind member falls back to NumericOff.
                            if (DAT_Global.CurrentSetting.SelectedHwInterface == "TMT1RXOld") sp = 1;
                            if (Enum.TryParse("Numeric" + sp + "CircleOutline", out PackIconKind result))
                            {
                                numIco.Kind = result;
                                numIco.Foreground = new SolidColorBrush(Colors.Green);
                            }
                            else
                            {
                                numIco.Kind = PackIconKind.NumericOff;
                            }
                        }
                    }), DispatcherPriority.ApplicationIdle);

                // CheckReg runs on a worker thread. The continuation is scheduled on the UI
                // thread's synchronization context, so Dispatcher.Invoke runs the completion
                // directly on that thread. With no continuation options, it runs whether CheckReg
                // finished or faulted.
                Task.Run(() => CheckReg())
                    .ContinueWith(t =>
                    {
                        this.Dispatcher.Invoke(() =>
                        {
                            OnRegistrationCheckCompleted(panLogo);
                        });
                    }, TaskScheduler.FromCurrentSynchronizationContext());

                // The voice name from the language dictionary is added to the list before
                // Init.Syntet receives it.
                DAT_Global.availableVoice.Add(DAT_Global.dict["SpeechEng"].ToString());
                Init.Syntet(DAT_Global.availableVoice);

                mutex.ReleaseMutex();
                // Closing the window runs ReleaseAll, which ends the process.
                this.Closed += ReleaseAll;
            }
            else
            {
                // A second instance shows this warning and shuts the application down without
                // building the window content.
                MessageBox.Show("Application is already running.\nBefore open it, close current instance!",
                    "Error: Application already running", MessageBoxButton.OK, MessageBoxImage.Warning);
                Application.Current.Shutdown();
            }
        }


        /// <summary>
        /// Runs on a worker thread, so it only fills DAT_Global.RegData and writes the log and
        /// never touches controls. SystemID comes from the hardware info requested as
        /// "StorageSerialNumber", and Registered from ENG_License.CheckLicense.
        /// </summary>
        private void CheckReg()
        {
            DAT_Global.RegData = new DAT_Registration();
            DAT_Global.RegData.Init();
            DAT_Global.RegData.SystemID = Init.GenerateNewUIDHardwareInfo("StorageSerialNumber");
            
            DAT_Global.RegData.Registered = (NORRELIX.ENG_License.CheckLicense(null));

            if (!DAT_Global.RegData.Registered)
            {
                DAT_Global.Log.LogWrite("License Check ERROR");
            }
            else
            {
                DAT_Global.Log.LogWrite("License Check done");
            }
        }

        /// <summary>
        /// Releases the serial ports and stops UDP. Environment.Exit then ends the process,
        /// including any other threads still running.
        /// </summary>
        private void ReleaseAll(object sender, EventArgs e)
        {
            DAT_Global.SRSsys.ComRelease();
            DAT_Global.udp.Stop();
            Environment.Exit(0);
        }


        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void Window_Close_Click(object sender, RoutedEventArgs e)
        {
            // With ConfirmClose set, answering No cancels. Otherwise Close raises Closed, and
            // ReleaseAll runs.
            if (DAT_Global.CurrentSetting.ConfirmClose)
            {
                if (System.Windows.MessageBox.Show(DAT_Global.dict["MB_QuitApp"].ToString(), DAT_Global.msgCaption, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                    return;
            }
            this.Close();
        }

        private void Window_resize(object sender, RoutedEventArgs e)
        {
            // Switches between Maximized and Normal; a Minimized window goes to Maximized.
            if (this.WindowState == WindowState.Maximized)
                this.WindowState = WindowState.Normal;
            else
                this.WindowState = WindowState.Maximized;
        }

        private void Window_Iconize_Click(object sender, RoutedEventArgs e)
        {
            this.WindowState = WindowState.Minimized;
        }

       

        /// <summary>
        /// Animation and registration result check
        /// </summary>
        /// <param name="pan"></param>
        private void OnRegistrationCheckCompleted(Pan_Intro pan)
        {
            // Passing a null timeline removes the running opacity animation, which would otherwise
            // override the local value of 1. Anim_completed is then called directly to finish the
            // intro as if the animation had ended.
            pan.grdMain.BeginAnimation(UIElement.OpacityProperty, null);
            pan.grdMain.Opacity = 1;
            pan.Anim_completed(null, null);

            if (DAT_Global.RegData.Registered)
            {
                DAT_Global.Log.LogWrite("SW execute with full licence");
            }
            else
            {
                // Without a licence, the user is warned and the three NORRELIX2Race display
                // options are switched off in the current settings.
                DAT_Global.Log.LogWrite("SW execute with Free Licence");
                MessageBox.Show(DAT_Global.dict["FreeLic_MsgBox"].ToString(), DAT_Global.msgCaption, MessageBoxButton.OK, MessageBoxImage.Warning);
                DAT_Global.CurrentSetting.NORRELIX2RaceOriz = false;
                DAT_Global.CurrentSetting.NORRELIX2RaceVert = false;
                DAT_Global.CurrentSetting.NORRELIX2RaceX = false;
            }

            // On or after WebExpDate, the user is warned and the date is reset to DateTime(0),
            // which keeps UDP from starting below. Within the 15 days before it, for example ten
            // days before expiry, only an informational warning is shown.
            if (System.DateTime.Now >= DAT_Global.RegData.WebExpDate)
            {
                MessageBox.Show(DAT_Global.dict["MB_DateWarning"].ToString() + DAT_Global.RegData.WebExpDate.Date.ToString("dd/MM/yyyy"), DAT_Global.msgCaption, MessageBoxButton.OK, MessageBoxImage.Warning);
                DAT_Global.RegData.WebExpDate = new DateTime(0);
            }
            else if (System.DateTime.Now > DAT_Global.RegData.WebExpDate.AddDays(-15))
            {
                MessageBox.Show(DAT_Global.dict["MB_DateWarning"].ToString() + DAT_Global.RegData.WebExpDate.Date.ToString("dd/MM/yyyy"), DAT_Global.msgCaption, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }


            // UDP starts only when UseUDP is set and the expiry date was not reset above.
            if (DAT_Global.RegData.WebExpDate != new DateTime(0) && DAT_Global.CurrentSetting.UseUDP)
            {
                DAT_Global.udp.Start();
            }
        }

    }//fine classe
}

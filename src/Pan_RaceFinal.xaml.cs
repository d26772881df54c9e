/*
 * Shows a race's final standings and saves, prints and uploads them. The constructor builds one
 * coloured header per lane, sorts the drivers passed in with RankOrder, can assign points from the
 * category's dash-separated list, stops RaceDaemon and writes a first XML log if none exists.
 * Update_FinalStanding then adds one UC_finalRank row per driver, and ApplyDriverEdit re-sorts,
 * recomputes best laps and rebuilds those rows. Save writes the files locally and, after
 * confirmation, uploads the XML over FTP and to a web service on a background task. The
 * showLocalSaveMessage flag, set by a save and cleared by an edit, decides whether closing the
 * window asks first.
 */
using FluentFTP;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per Pan_RaceFinal.xaml
    /// </summary>
    public partial class Pan_RaceFinal : UserControl
    {
        private DockPanel Reference_Dock;
        private readonly List<System.Windows.Controls.Label> lblLapList = [];
        private readonly List<System.Windows.Controls.Label> lblBestList = [];
        /// <summary>
        /// True after a local save and false again after an edit; while it is false, closing the
        /// host window asks for confirmation.
        /// </summary>
        private bool showLocalSaveMessage = false;
        private List<DAT_Driver_in_Race> EditDrvList = [];
        /// <summary>
        /// The ranked drivers on screen. ApplyDriverEdit replaces this list with a new one, so
        /// references taken earlier keep the old list.
        /// </summary>
        public List<DAT_Driver_in_Race> LocalraceDrv = [];
        /// <summary>
        /// The first-ranked driver, used as the DataContext.
        /// </summary>
        private DAT_Driver_in_Race Selected = new();
        private const string AWS_UPLOAD_URL = "https://races-upload.example/races/upload";
        private const string AWS_RELAY_TOKEN = "YOUR_RELAY_TOKEN";
        /// <summary>
        /// A single static client shared by every instance, so all web uploads use the same
        /// 15-second timeout.
        /// </summary>
        private static readonly HttpClient awsHttpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        /// <summary>
        /// Needs at least one driver in existingDrivers, because the first one is read as Selected
        /// further down.
        /// </summary>
        public Pan_RaceFinal(ref DockPanel Parent_Dock, bool reloadRankPoints, List<DAT_Driver_in_Race> existingDrivers)
        {
            InitializeComponent();

            Loaded += UserControl_Loaded;
            SP_LaneHeaders.Children.Clear();
            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
            {
                // Header corsia
                var laneHeader = new Label
                {
                    Content = DAT_Global.dict[Keys.LANE] + (i + 1).ToString(),
                    Width = 45,
                    Margin = new Thickness(2, 0, 2, 0),
                    Padding = new Thickness(0),
                    BorderThickness = new Thickness(1),
                    HorizontalContentAlignment = HorizontalAlignment.Center
                };

                // Colore dalla lista Color_Lane
                if (DAT_Global.CurrentSetting.RaceTrack.Color_Lane != null && DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count > 0)
                {
                    // Colours repeat through the modulo. With 4 lanes and 3 colours, lane 4 (i =
                    // 3) uses colour index 0 again.
                    var colorHex = DAT_Global.CurrentSetting.RaceTrack.Color_Lane[i % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count];
                    // This is integer arithmetic at 80% of the Gradient setting. A Gradient of 7
                    // gives 56 / 10 = 5.
                    LinearGradientBrush gradient = DAT_Global.General.ChangeColor(colorHex, DAT_Global.CurrentSetting.Gradient * 8 / 10);
                    laneHeader.Background = gradient;

                    // Foreground contrastante
                    try
                    {
                        // If the string cannot be parsed as a colour, the empty catch leaves the
                        // gradient background in place with the default foreground.
                        Color baseColor = (Color)ColorConverter.ConvertFromString(colorHex);
                        laneHeader.Foreground = DAT_Global.General.ContrastColor(baseColor);
                    }
                    catch { }
                }
                SP_LaneHeaders.Children.Add(laneHeader);
            }
            Reference_Dock = Parent_Dock;

            LocalraceDrv = existingDrivers;
            // The last argument is Duration × LaneNumber × 1000. With a Duration of 3 and 4 lanes
            // that is 12000.
            LocalraceDrv = DAT_Global.General.RankOrder(LocalraceDrv, DAT_Global.CurrentSetting.RaceTrack.FinishLane,0, /*max */ DAT_Global.CurrentSetting.Duration * DAT_Global.CurrentSetting.RaceTrack.LaneNumber * 1000);
            // Points are assigned by list index, so this must run after the sort above.
            if (reloadRankPoints) ReloadRank();

            DAT_Global.RaceDaemon.Stop();

            var FileName = DAT_Global.CurrentSetting.RootDirCategory + @"/" + DAT_Global.CurrentSetting.RaceCat.Category.Replace("/", "@") + @"/" + DAT_Global.FolderRace + @"/";
            var OutLog = @"log_" + DAT_Global.LogName + @".xml";
            // The log is written only when the file is missing, so opening this panel again does
            // not overwrite an existing one.
            if (!File.Exists(FileName + OutLog))
            {
                DAT_Global.Log.Save_Race_Status(FileName, OutLog, LocalraceDrv, false);
            }

            Selected = LocalraceDrv[0];
            DataContext = Selected;

        }
        /// <summary>
        /// This method only appends rows and never clears Stack_Rank, so a second call needs the
        /// stack cleared first, as ApplyDriverEdit does. Passing false collapses Save, and nothing
        /// in this method shows it again.
        /// </summary>
        public void Update_FinalStanding(bool ButtonVisible)
        {
            if (!ButtonVisible)
            {
                BTN_Save.Visibility = Visibility.Collapsed;
                BTN_Save.Height = 0;
            }

            // True only when there is at least one driver and every Car is empty. The car column
            // is then hidden in the header and in each row.
            bool NoCar = LocalraceDrv.Count > 0 && LocalraceDrv.All(d => d.Car == "");
            if (NoCar) InternalGrid.ColumnDefinitions[2].Width = new GridLength(0);

            int i = 1;
            foreach (var driver in LocalraceDrv)
            {
                UC_finalRank finalRank = new UC_finalRank();
                if (NoCar) finalRank.InternalGrid.ColumnDefinitions[2].Width = new GridLength(0);
                // RankPos is overwritten with the position in the list, counted from 1.
                driver.RankPos = i;
                finalRank.LoadData(driver);
                Stack_Rank.Children.Add(finalRank);
                i++;
            }
        }
        /// <summary>
        /// Splits RankPoints on '-' and gives drivers points in list order. Drivers beyond the list
        /// get the last value: "25-18-15" with 5 drivers gives 25, 18, 15, 15, 15. Each part must
        /// parse as a 16-bit integer, or Convert.ToInt16 throws.
        /// </summary>
        private void ReloadRank()
        {
            string[] Rank = DAT_Global.CurrentSetting.RaceCat.RankPoints.Split('-');
            for (int i = 0; i < LocalraceDrv.Count; i++)
            {
                if (i < Rank.Length)
                {
                    LocalraceDrv[i].FinalRankPoints = Convert.ToInt16(Rank[i].ToString());
                }
                else
                {
                    LocalraceDrv[i].FinalRankPoints = Convert.ToInt16(Rank.Last().ToString());
                }
            }

        }
        /// <summary>
        /// Copies the log to a .rcar file in the race folder.
        /// </summary>
        private void Export_log()
        {
            var dirInfo = DAT_Global.CurrentSetting.RootDirCategory + @"/" + DAT_Global.CurrentSetting.RaceCat.Category.Replace("/", "@") + @"/" + DAT_Global.FolderRace + @"\log_" + DAT_Global.LogName + ".rcar";
            DAT_Global.Log.Copy(dirInfo);
        }

        /// <summary>
        /// When WebExpDate is not the zero DateTime, an .xlsm workbook is created too. The final
        /// flag passed to Save_Race_Status is then true, so the upload copy is written; otherwise
        /// it is false.
        /// </summary>
        private void Export_XML()
        {
            string outLog = "log_" + DAT_Global.LogName;
            var FileName = DAT_Global.CurrentSetting.RootDirCategory + @"/" + DAT_Global.CurrentSetting.RaceCat.Category.Replace("/", "@") + @"/" + DAT_Global.FolderRace + @"/";
            bool saveXML = false;
            if (DAT_Global.RegData.WebExpDate != new DateTime(0))
            {
                DAT_Global.Log.CreateExcel(FileName + outLog+ ".xlsm", LocalraceDrv);
                saveXML = true;
            }
            DAT_Global.Log.Save_Race_Status(FileName, outLog + ".xml", LocalraceDrv, saveXML);
        }
        private async Task<bool> SaveFtpAsync()
        {
            bool transferComplete = false;
            var fileXML = DAT_Global.CurrentSetting.RootDirCategory + @"/" + DAT_Global.CurrentSetting.RaceCat.Category.Replace("/", "@") + @"/" + DAT_Global.FolderRace + @"\xml_" + DAT_Global.LogName + ".xml";
            return await Task.Run(() =>
            {
                // The folder year is the current year at upload time.
                string Asd = DateTime.Now.ToString("yyyy");
                string FtpHost = "";
                string FtpRootPath = "";
                int FtpPort = 0;
                if (Uri.TryCreate(DAT_Global.RegData.FtpHost, UriKind.Absolute, out Uri ftpUri))
                {
                    // Scheme ftp rilevato
                    FtpHost = ftpUri.Host;
                    if (ftpUri.Port > 0 && !ftpUri.IsDefaultPort)
                        FtpPort = ftpUri.Port;
                    if (ftpUri.Segments.Length > 1)
                        FtpRootPath = string.Concat(ftpUri.Segments.Skip(1)).Trim('/');
                }
                else
                {
                    // Non è un dominio con scheme, usa così com'è
                    FtpHost = DAT_Global.RegData.FtpHost;
                }
                FtpClient? ftpClient = new FtpClient(FtpHost, DAT_Global.RegData.FtpRealUser, DAT_Global.RegData.FtpRealPwd, FtpPort);
                try
                {
                    // Connetti al server FTP
                    ftpClient.Connect();
                    string FtpPath = FtpRootPath;
                    if (!string.IsNullOrEmpty(FtpPath) && !ftpClient.DirectoryExists(FtpPath)) ftpClient.CreateDirectory(FtpPath);
                    if (!string.IsNullOrEmpty(DAT_Global.RegData.FtpPath))
                    {
                        FtpPath += (string.IsNullOrEmpty(FtpPath) ? "" : "/") + DAT_Global.RegData.FtpPath;
                        if (!ftpClient.DirectoryExists(FtpPath)) ftpClient.CreateDirectory(FtpPath);
                    }
                    FtpPath += @"/Log/";
                    if (!ftpClient.DirectoryExists(FtpPath)) ftpClient.CreateDirectory(FtpPath);
                    FtpPath += "/" + DAT_Global.CurrentSetting.ASD;
                    if (!ftpClient.DirectoryExists(FtpPath)) ftpClient.CreateDirectory(FtpPath);
                    FtpPath += "/" + Asd;
                    if (!ftpClient.DirectoryExists(FtpPath)) ftpClient.CreateDirectory(FtpPath);
                    FtpPath += "/" + DAT_Global.CurrentSetting.RaceCat.Category.ToString().Replace("/", "@");
                    if (!ftpClient.DirectoryExists(FtpPath)) ftpClient.CreateDirectory(FtpPath);
                    FtpPath += "/" + DAT_Global.FolderRace;
                    if (!ftpClient.DirectoryExists(FtpPath)) ftpClient.CreateDirectory(FtpPath);


                    var ToRemote = FtpPath + @"/xml_" + DAT_Global.LogName + ".xml";

                    // The upload overwrites any remote copy. When the local file does not exist,
                    // no upload is made and the result still becomes true once the folder steps
                    // have succeeded.
                    if (File.Exists(fileXML))
                    {
                        // Trasferisci il file sul server FTP
                        ftpClient.UploadFile(fileXML, ToRemote, FtpRemoteExists.Overwrite, true);
                    }
                    transferComplete = true;
                }
                catch
                {
                    // Any exception while connecting, creating folders or uploading ends in false.
                    transferComplete = false;
                }

                // Disconnetti dal server FTP
                ftpClient.Disconnect();
                return transferComplete;
            });
        }

        /// <summary>
        /// Reads the file as text and POSTs it as a UTF-8 JSON body with the X-App-Token header.
        /// Returns true only for a success status code. A missing file or any exception is logged
        /// and gives false.
        /// </summary>
        private async Task<bool> SaveAwsAsync(string fileXML)
        {
            try
            {
                if (!File.Exists(fileXML)) { DAT_Global.Log?.LogWrite("[SaveAwsAsync] File JSON non trovato: " + fileXML); return false; }

                var json = await File.ReadAllTextAsync(fileXML);
                using var request = new HttpRequestMessage(HttpMethod.Post, AWS_UPLOAD_URL);
                request.Headers.Add("X-App-Token", AWS_RELAY_TOKEN);

                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                
                // ConfigureAwait(false) lets the rest of the method continue on any thread; the
                // caller already runs on the thread pool.
                var response = await awsHttpClient.SendAsync(request).ConfigureAwait(false);
                DAT_Global.Log?.LogWrite($"[SaveAwsAsync] Response: {(int)response.StatusCode}, {response.ReasonPhrase}");
                return response.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                DAT_Global.Log?.LogWrite("[SaveAwsAsync] Errore: " + ex.Message);
                return false;
            }
        }
        
        private void TestPng()
        {
            var outPng = DAT_Global.CurrentSetting.RootDirCategory + @"/" + DAT_Global.CurrentSetting.RaceCat.Category.Replace("/", "@") + @"/" + DAT_Global.FolderRace + @"/" + DAT_Global.FolderRace + @".png";
            if (!Directory.Exists(outPng)) Directory.CreateDirectory(outPng);
        }
        #region Event
        /// <summary>
        /// Loaded can fire more than once when the control is re-added to a window. Removing the
        /// handler before adding it keeps a single Closing handler.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                window.Closing -= Window_Closing; // evita di aggiungerlo più volte
                window.Closing += Window_Closing;
            }
        }
        /// <summary>
        /// Asks only when the standings have not been saved since the last edit. Answering No
        /// cancels the close.
        /// </summary>
        private void Window_Closing(object? sender, CancelEventArgs e)
        {
            if (!showLocalSaveMessage)
            {
                var result = MessageBox.Show(DAT_Global.dict[Keys.FINISH_QUIT_MESSAGE].ToString(), DAT_Global.dict[Keys.A_APP_NAME].ToString(), MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.No)
                    e.Cancel = true;
            }
        }

        private void BTN_Close_Click(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(this);
            if (window != null)
            {
                window.Close();
            }
        }
        /// <summary>
        /// Switches between maximized and normal.
        /// </summary>
        private void Window_resize(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(this);
            if (window.WindowState == WindowState.Maximized)
                window.WindowState = WindowState.Normal;
            else
                window.WindowState = WindowState.Maximized;
        }

        private void Window_Iconize_Click(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(this);
            window.WindowState = WindowState.Minimized;
        }
        /// <summary>
        /// Local files are written first. The PNG captures whatever the grid shows at that moment.
        /// Uploading is offered only when the product is registered and WebExpDate is not the zero
        /// DateTime.
        /// </summary>
        private void BTN_Save_Click(object sender, RoutedEventArgs e)
        {
            Export_XML();
            Export_RankTablePNG();
            showLocalSaveMessage = true;
            MessageBox.Show(DAT_Global.dict[Keys.SAVED_AND_SENT].ToString(), DAT_Global.dict[Keys.LOCAL].ToString(), MessageBoxButton.OK, MessageBoxImage.Information);

            if (DAT_Global.RegData.Registered && DAT_Global.RegData.WebExpDate != new DateTime(0))
            {
                var result = MessageBox.Show(DAT_Global.dict[Keys.ASK_UPLOAD].ToString(), DAT_Global.dict[Keys.A_APP_NAME].ToString(), MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (result == MessageBoxResult.Yes)
                {
                    // The upload flow is intentionally launched only after explicit confirmation.
                    UploadingWindow? loadingWindow = null;
                    ManualResetEventSlim windowReady = new ManualResetEventSlim(false);
                    {
                        // The position is read here on the UI thread, because the window thread
                        // below cannot touch this control's window.
                        double top = Window.GetWindow(this).Top - 10;
                        double left = Window.GetWindow(this).Left + 5;
                        // Thread per la finestra → STA obbligatorio per WPF
                        var windowThread = new Thread(() =>
                        {
                            loadingWindow = new()
                            {
                                WindowStartupLocation = WindowStartupLocation.Manual,
                                Left = left,
                                Top = top,                                
                            };
                            loadingWindow.Show();
                            windowReady.Set();
                            System.Windows.Threading.Dispatcher.Run(); // mantiene la finestra viva
                        });
                        windowThread.SetApartmentState(ApartmentState.STA);
                        windowThread.IsBackground = true;
                        windowThread.Start();
                    }
                    // The task is started and not awaited. The FTP and web uploads run one after
                    // the other, and a failure in one appends error text without skipping the
                    // other.
                    Task.Run(async () =>
                    {
                        string ReturnMessage = DAT_Global.dict[Keys.MESSAGE_RETURN].ToString();
                        try
                        {
                            var resultFtp = await SaveFtpAsync().ConfigureAwait(false);
                            ReturnMessage += resultFtp ? DAT_Global.dict[Keys.SUCCESS] : DAT_Global.dict[Keys.ERROR];
                        }
                        catch (Exception fex) { ReturnMessage += DAT_Global.dict[Keys.ERROR]; DAT_Global.Log?.LogWrite($"[Save FTP] exc={fex.Message}"); }

                        // Same local XML path that SaveFtpAsync uploads.
                        var fileXML = DAT_Global.CurrentSetting.RootDirCategory + @"/" + DAT_Global.CurrentSetting.RaceCat.Category.Replace("/", "@") + @"/" + DAT_Global.FolderRace + @"\xml_" + DAT_Global.LogName + ".xml";
                        try
                        {
                            var resultAws = await SaveAwsAsync(fileXML).ConfigureAwait(false);
                            ReturnMessage += resultAws ? DAT_Global.dict[Keys.SUCCESS1] : DAT_Global.dict[Keys.ERROR1];
                        }
                        catch (Exception awsEx) { ReturnMessage += DAT_Global.dict[Keys.ERROR1]; DAT_Global.Log?.LogWrite($"[Save AWS] exc={awsEx.Message}"); }

                        // The result link: the LOG_FTP_3 address, the remote folder
                        // (ASD\year\category\FolderRace) and the log name, which ShowEnd makes a Uri
                        // of, once the window thread has created and shown the window.
                        string tmp = DAT_Global.dict[Keys.LOG_FTP_3] + DAT_Global.CurrentSetting.ASD + @"\" + DateTime.Now.ToString("yyyy") + @"\" + DAT_Global.CurrentSetting.RaceCat.Category.ToString().Replace("/", "@") + @"\" + DAT_Global.FolderRace + DAT_Global.dict[Keys.LOG_FTP_1] + DAT_Global.LogName;
                        // Aggiorna UI
                        windowReady.Wait();
                        loadingWindow?.Dispatcher.Invoke(() => loadingWindow.ShowEnd(ReturnMessage, tmp));

                    });
                }
            }            
        }


        /// <summary>
        /// Renders Grid_List_Step at 96 DPI into xml_&lt;LogName&gt;.png in the race folder. It is
        /// skipped while the grid has no laid-out size, and exceptions are logged rather than
        /// thrown.
        /// </summary>
        private void Export_RankTablePNG()
        {
            try
            {
                var outPng = DAT_Global.CurrentSetting.RootDirCategory + @"/" + DAT_Global.CurrentSetting.RaceCat.Category.Replace("/", "@") + @"/" + DAT_Global.FolderRace + @"/xml_" + DAT_Global.LogName + ".png";

                if (Grid_List_Step.ActualWidth > 0 && Grid_List_Step.ActualHeight > 0)
                {
                    var rtb = new RenderTargetBitmap((int)Grid_List_Step.ActualWidth, (int)Grid_List_Step.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                    rtb.Render(Grid_List_Step);

                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(rtb));

                    using (var fs = new FileStream(outPng, FileMode.Create))
                    {
                        encoder.Save(fs);
                    }
                }
            }
            catch (Exception ex) { DAT_Global.Log.LogWrite($"[Export_RankTablePNG] exc={ex.Message}"); }
        }
        /// <summary>
        /// Takes the same grid snapshot without the size check. It then opens two Frm_GetPng
        /// windows, the second sized 650 × 450, which produce the standings image and the car
        /// image.
        /// </summary>
        private void GetPNG()
        {
            var outPng = DAT_Global.CurrentSetting.RootDirCategory + @"/" + DAT_Global.CurrentSetting.RaceCat.Category.Replace("/", "@") + @"/" + DAT_Global.FolderRace + @"/xml_" + DAT_Global.LogName + ".png";
            {
                // Crea una bitmap dell'intera griglia
                RenderTargetBitmap rtb = new RenderTargetBitmap((int)Grid_List_Step.ActualWidth, // Larghezza desiderata
                (int)Grid_List_Step.ActualHeight, // Altezza desiderata
                96, 96,
                PixelFormats.Pbgra32);
                rtb.Render(Grid_List_Step);

                PngBitmapEncoder png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(rtb));
                using (FileStream fs = new FileStream(outPng, FileMode.Create))
                {
                    png.Save(fs);
                }
            }

            //Get PNG
            Frm_GetPng formPng = new Frm_GetPng();
            formPng.Closed += PngForm_Closed;
            formPng.Show();
            formPng.SavePng(LocalraceDrv);
            Frm_GetPng formPngCar = new Frm_GetPng();
            formPngCar.Closed += PngForm_Closed;
            formPngCar.Height = 450;
            formPngCar.Width = 650;
            formPngCar.Show();
            formPngCar.SaveCarPng(LocalraceDrv);
        }
        private void PngForm_Closed(object? sender, EventArgs e)
        {
        }

        #endregion
        #region Function
        /// <summary>
        /// Re-sorts the drivers, recomputes each lane's best lap and the overall fastest lap,
        /// reassigns points and rebuilds the rows, in that order. Clearing showLocalSaveMessage
        /// makes closing ask for confirmation again.
        /// </summary>
        public void ApplyDriverEdit()
        {
            DAT_Global.Log.LogWrite(DAT_Global.dict[Keys.RETRIVE_STANDING_MANUAL]);
            showLocalSaveMessage = false;
            LocalraceDrv = new(DAT_Global.General.RankOrder(LocalraceDrv, DAT_Global.CurrentSetting.RaceTrack.FinishLane, 0, /*max */ DAT_Global.CurrentSetting.Duration * DAT_Global.CurrentSetting.RaceTrack.LaneNumber * 1000));

            // Debounce is in seconds. A setting of 2 gives 2000 ms, so lap times of 2 s or less
            // are ignored below.
            int debounceMs = DAT_Global.CurrentSetting.Debounce * 1000;

            foreach (var driver in LocalraceDrv)
            {
                // One or two leading entries per lane are skipped. A lane needs more entries than
                // that before its best lap is recomputed. With skip 1 and times [a, b, c], only b
                // and c are considered.
                int skip = DAT_Global.CurrentSetting.ExcludeFirstLapBest ? 2 : 1;
                for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
                {
                    if (driver.newLapTimes[i].Count > skip)
                    {
                        var filteredMinTime = driver.newLapTimes[i]
                            .Skip(skip)
                            .Where(t => t.TimeOfDay.TotalMilliseconds > debounceMs)
                            .DefaultIfEmpty(DateTime.MaxValue)
                            .Min();

                        // When no time passes the filter, the lane's previous best lap is kept.
                        if (filteredMinTime != DateTime.MaxValue)
                        {
                            driver.Best_Laps[i] = filteredMinTime;
                        }
                    }
                }
            }
            // Minimum best lap over the drivers that have any. With no best laps at all it stays
            // DateTime.MaxValue.
            DAT_Global.TheFastest = LocalraceDrv
               .Where(d => d.Best_Laps.Any())
               .Select(d => d.Best_Laps.Min())
               .DefaultIfEmpty(DateTime.MaxValue)
               .Min();


            // Update_FinalStanding appends rows, so the old ones are removed first. ReloadRank
            // then follows the new order.
            Stack_Rank.Children.Clear();
            ReloadRank();

            Update_FinalStanding(true);
        }
        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            // Printing happens only when WebExpDate is not the zero DateTime; otherwise the click
            // does nothing.
            if (DAT_Global.RegData.WebExpDate != new DateTime(0))
            {
                DAT_Global.Log.PrintRank(LocalraceDrv, DAT_Global.LogName, DAT_Global.CurrentSetting.TitleASD, DAT_Global.CurrentSetting.ShowDetails);
            }
        }

        #endregion
        #region Function
        private void UpdateTqual(object sender, TextChangedEventArgs e)
        {
        }
        /// <summary>
        /// Blocks typed text when it matches the CleanName pattern.
        /// </summary>
        private void PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            var regex = new Regex(DAT_Global.General.CleanName());
            e.Handled = regex.IsMatch(e.Text);
        }
        private void PreviewTime(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Matches when the text ends in one or more characters other than digits, ':' and '/'.
            // Such input is blocked, so "a" is rejected and "5" is accepted.
            var regex = new Regex(@"[^0-9:/]+$"); // solo numeri
            e.Handled = regex.IsMatch(e.Text);
        }
        #endregion

        private void BTN_Config_Click(object sender, RoutedEventArgs e)
        {

        }
        /// <summary>
        /// The header panel and each row's lane panel each flip their own state. They stay in step
        /// only if they started in the same state.
        /// </summary>
        private void BTN_ToggleLanes_Click(object sender, RoutedEventArgs e)
        {
            SP_LaneHeaders.Visibility = (SP_LaneHeaders.Visibility == Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible;

            foreach (var child in Stack_Rank.Children)
            {
                if (child is UC_finalRank row)
                {
                    row.SP_Lanes.Visibility = (row.SP_Lanes.Visibility == Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible;
                }
            }
        }

    }
}

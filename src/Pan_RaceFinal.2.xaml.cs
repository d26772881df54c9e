/*
 * Shows and saves the final standing of a race. The constructor builds one coloured header label
 * per lane, puts the drivers passed in into rank order, can assign rank points, stops the race
 * daemon and writes a status XML if none exists yet. The rows appear only when
 * Update_FinalStanding runs, which adds one UC_finalRank per driver to Stack_Rank. Saving writes
 * the XML (or an Excel file) and a PNG of Grid_List_Step. If the user confirms, it also uploads
 * the XML by FTP on a worker thread while a progress window runs on its own STA thread. The
 * showLocalSaveMessage flag ties saving to the close prompt, and ApplyDriverEdit recomputes best
 * laps and rebuilds the rows.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Windows.Media.Imaging;

namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per Pan_RaceFinal.xaml
    /// </summary>
    public partial class Pan_RaceFinal : UserControl
    {
        private readonly List<Label> lblLapList = new List<Label>();
        private readonly List<Label> lblBestList = new List<Label>();

        private DockPanel Reference_Dock;
        /// <summary>
        /// Set to true by a local save and back to false by ApplyDriverEdit; while it is false,
        /// closing the window asks for confirmation.
        /// </summary>
        private bool showLocalSaveMessage = false;

        private List<DAT_Driver_in_Race> EditDrvList = new List<DAT_Driver_in_Race>();

        /// <summary>
        /// The order of this list is the displayed rank: Update_FinalStanding numbers RankPos from
        /// it and ReloadRank picks points by index into it.
        /// </summary>
        public List<DAT_Driver_in_Race> LocalraceDrv = new List<DAT_Driver_in_Race>();
        /// <summary>
        /// Becomes the first driver after ordering and serves as the control's DataContext.
        /// </summary>
        private DAT_Driver_in_Race Selected = new DAT_Driver_in_Race();
        
        public Pan_RaceFinal(ref DockPanel Parent_Dock, bool reloadRankPoints, List<DAT_Driver_in_Race> existingDrivers)
        {

            InitializeComponent();

            this.Loaded += UserControl_Loaded;

            // per QF ho sempre 1 atleta per colonna,
            // mi costruisco la riga dei colori so fissi sull'header delle colonne
            SP_LaneHeaders.Children.Clear();

            // One header label per configured lane, captioned by its 1-based index; for example,
            // lane index 0 gets "red.1".
            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
            {
                Label myLabel = new Label
                {
                    Content = "red." + (i + 1),
                    Width = 45,
                    Margin = new Thickness(2, 0, 2, 0),
                    Padding = new Thickness(0),
                    BorderThickness = new Thickness(1),
                    HorizontalContentAlignment = HorizontalAlignment.Center

                };

                // Background e Foreground
                if (DAT_Global.CurrentSetting.RaceTrack.Color_Lane != null
                    && DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count > 0)
                {
                    
                    // The modulo reuses colours when there are fewer colours than lanes; with 3
                    // colours, lane index 3 takes colour 0 again.
                    string myColor = DAT_Global.CurrentSetting.RaceTrack.Color_Lane[i % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count];
                    // Background gradient effect
                    System.Windows.Media.LinearGradientBrush gradientBrush = DAT_Global.General.ChangeColor(myColor, DAT_Global.CurrentSetting.Gradient * 80 / 100);
                    // The gradient strength is 80% of the Gradient setting in integer arithmetic;
                    // for example, Gradient 50 gives 50 * 80 / 100 = 40.
                    myLabel.Background = gradientBrush;

                    // Foreground contrast
                    try
                    {
                        // ConvertFromString throws on text that is not a colour; the empty catch
                        // then keeps the default foreground while the gradient background stays
                        // applied.
                        System.Windows.Media.Color mediaColor = (System.Windows.Media.Color)ColorConverter.ConvertFromString(myColor);
                        myLabel.Foreground = DAT_Global.General.ContrastColor(mediaColor);
                    }
                    catch { }
                }

                // Add to panel
                SP_LaneHeaders.Children.Add(myLabel);
            }

            // Save the passed values
            Reference_Dock = Parent_Dock;
            // The ordering call that follows passes Duration * LaneNumber * 1000 as its last
            // argument; for example, Duration 2 with 4 lanes gives 8000.
            LocalraceDrv = existingDrivers;

            // assicuro l'ordine
            LocalraceDrv = DAT_Global.General.RankOrder(LocalraceDrv, DAT_Global.CurrentSetting.RaceTrack.FinishLane,0, DAT_Global.CurrentSetting.Duration * DAT_Global.CurrentSetting.RaceTrack.LaneNumber * 1000);

            // Points are assigned after ordering because ReloadRank gives them by list position.
            if (reloadRankPoints) {
                ReloadRank();
            }

            // Ferma li esecuzione nel server X
            DAT_Global.RaceDaemon.Stop();

            // Every path in this class uses the same folder layout,
            // RootDirCategory\Category\FolderRace\, with spaces in the category replaced by
            // underscores; "Open A" becomes "Open_A".
            string xmlDir = DAT_Global.CurrentSetting.RootDirCategory + @"\" + DAT_Global.CurrentSetting.RaceCat.Category.Replace(" ", "_") + @"\" + DAT_Global.FolderRace + @"\";
            string xmlFile = "status_" + DAT_Global.LogName + ".xml";

            // The status XML is only created when it is missing, so reopening the standing does
            // not overwrite an earlier file.
            if (!File.Exists(xmlDir + xmlFile))
            {
                DAT_Global.Log.Save_Race_Status(xmlDir, xmlFile, LocalraceDrv, false);
            }

            // Needs at least one driver; an empty list throws ArgumentOutOfRangeException here.
            Selected = LocalraceDrv[0];
            this.DataContext = Selected;

        }

        /// <summary>
        /// Appends rows and does not clear Stack_Rank itself, so a caller that refreshes the rows
        /// must clear Stack_Rank first, as ApplyDriverEdit does.
        /// </summary>
        public void Update_FinalStanding(Boolean ButtonVisible)
        {

            // Hiding the button also sets its height to 0 so it takes no space.
            if (ButtonVisible == false) {
                BTN_Save.Visibility = Visibility.Collapsed;
                BTN_Save.Height = 0;
            }

            // Check if we are lanes at all
            bool noLanes = LocalraceDrv.Count > 0 && 
                            LocalraceDrv.All(d => d.Car == "0");

            // 6. Hide entire lane column on header and in each UC_finalRank
            // Columns structure: 0 = Rank, 1 = Info, 2 = Lanes
            if (noLanes)
            {
                // The lane column is hidden only when the list is non-empty and every driver's Car
                // is "0"; an empty list keeps the column. Column 2 must also be zeroed in each row
                // below so the rows line up with the header.
                InternalGrid.ColumnDefinitions[2].Width = new GridLength(0);
            }

            // RankPos is overwritten from list order starting at 1, replacing any earlier value,
            // so the list must already be ranked.
            int i = 1;
            foreach (DAT_Driver_in_Race driver in LocalraceDrv)
            {
                UC_finalRank uc = new UC_finalRank();
                if (noLanes)
                {
                    uc.InternalGrid.ColumnDefinitions[2].Width = new GridLength(0);
                }

                driver.RankPos = i;
                // RankPos is set before LoadData so the row shows the new position.
                uc.LoadData(driver);
                Stack_Rank.Children.Add(uc);
                i += 1;
            }
        }

        /// <summary>
        /// Splits the category's RankPoints on '-'. For "10-8-6", drivers 1 to 3 get 10, 8 and 6,
        /// and the fourth and later drivers repeat the last value, 6. Convert.ToInt16 throws on a
        /// non-numeric entry or one above 32767.
        /// </summary>
        private void ReloadRank()
        {
            // punteggi Rank x Qualify
            string[] rankP = DAT_Global.CurrentSetting.RaceCat.RankPoints.Split('-');
            for (int si = 0; si < LocalraceDrv.Count; si++)
            {
                if (si < rankP.Length)
                {
                    LocalraceDrv[si].FinalRankPoints = Convert.ToInt16(rankP[si].ToString());
                }
                else
                {
                    LocalraceDrv[si].FinalRankPoints = Convert.ToInt16(rankP.Last().ToString());
                }
            }
        }

        private void Export_log()
        {
            //Creao il path Dir  dove mi copio il file di Log e cambio estensione dati

            string fileIN = DAT_Global.CurrentSetting.RootDirCategory + @"\" + DAT_Global.CurrentSetting.RaceCat.Category.Replace(" ", "_") + @"\" + DAT_Global.FolderRace + @"\" + DAT_Global.LogName + ".log";

            DAT_Global.Log.Copy(fileIN);
        }

        /// <summary>
        /// The XML is written in both cases. When WebExpDate differs from the zero-tick DateTime,
        /// an .xlsx file is also created and Save_Race_Status receives false instead of true.
        /// </summary>
        private void Export_XML()
        {
            string fileXML = @"status_" + DAT_Global.LogName;

            string xmlDir = DAT_Global.CurrentSetting.RootDirCategory + @"\" + DAT_Global.CurrentSetting.RaceCat.Category.Replace(" ", "_") + @"\" + DAT_Global.FolderRace + @"\";

            bool saveFile = true;

            if (DAT_Global.RegData.WebExpDate != new DateTime(0) ) {
                DAT_Global.Log.CreateExcel(xmlDir + fileXML + ".xlsx", LocalraceDrv);
                saveFile = false;
            } 

            DAT_Global.Log.Save_Race_Status(xmlDir, fileXML + ".xml", LocalraceDrv, saveFile);

        }

        /// <summary>
        /// Runs the whole transfer on a thread-pool thread and returns true only when no exception
        /// occurs between Connect and the upload.
        /// </summary>
        private async Task<bool> SaveFtpAsync()
        {
            bool transferComplete = false;
            //Local XML
            string fileXML = DAT_Global.CurrentSetting.RootDirCategory + @"\" + DAT_Global.CurrentSetting.RaceCat.Category.Replace(" ", "_") + @"\" + DAT_Global.FolderRace + @"\" + "status_" + DAT_Global.LogName + ".xml";


            return await Task.Run(() =>
            {
                // The day folder name is year, month and day joined by underscores.
                string DateFormat = DateTime.Now.ToString("yyyy_MM_dd");
                string ftpHost = "";
                string ftpPath = "";
                int ftpPort = 0;

                Uri uri;
                // For an absolute URL, the host is kept and a non-default port is passed on. Path
                // segments after the root "/" are joined and trimmed, so segments "/", "a/", "b/"
                // give ftpPath "a/b". A default port, or a string that is not an absolute URL,
                // leaves the port at 0.
                if (Uri.TryCreate(DAT_Global.RegData.FtpHost, UriKind.Absolute, out uri))
                {
                    ftpHost = uri.Host;
                    if (uri.Port > 0 && !uri.IsDefaultPort)
                    {
                        ftpPort = uri.Port;
                    }

                    // Se c'è un percorso personalizzato nella URL, lo aggiungiamo al basePath
                    if (uri.Segments.Length > 1)  // la prima è "/" stessa
                    {
                        ftpPath = string.Concat(uri.Segments.Skip(1)).Trim('/');
                    }
                }
                else
                {
                    // Fallback se non è un URL completo, magari solo il dominio
                    ftpHost = DAT_Global.RegData.FtpHost;
                }

                // Credentials come from RegData's FtpRealUser and FtpRealPwd.
                FluentFTP.FtpClient client = new FluentFTP.FtpClient(ftpHost, DAT_Global.RegData.FtpRealUser, DAT_Global.RegData.FtpRealPwd, ftpPort);

                try
                {

                    // A failed connect throws and lands in the catch below, which makes the result
                    // false.
                    client.Connect();

                    // The remote tree is built one level at a time, creating each folder if
                    // missing: URL path, FtpPath, results, ASD, day, category, race. When the URL
                    // path and FtpPath are both empty, basePath becomes "/results", which is
                    // rooted at the server root.
                    string basePath = ftpPath;  
                    if (!string.IsNullOrEmpty(basePath) && !client.DirectoryExists(basePath))
                    {
                        client.CreateDirectory(basePath);
                    }

                    if (!string.IsNullOrEmpty(DAT_Global.RegData.FtpPath))
                    {
                        basePath = basePath + (string.IsNullOrEmpty(basePath) ? "" : "/") + DAT_Global.RegData.FtpPath;
                        if (!client.DirectoryExists(basePath))
                        {
                            client.CreateDirectory(basePath);
                        }
                    }

                    // results directory
                    basePath = basePath + "/results";
                    if (!client.DirectoryExists(basePath))
                    {
                        client.CreateDirectory(basePath);
                    }

                    // event directory
                    basePath = basePath + "/" + DAT_Global.CurrentSetting.ASD;
                    if (!client.DirectoryExists(basePath))
                    {
                        client.CreateDirectory(basePath);
                    }

                    // data directory
                    basePath = basePath + "/" + DateFormat;
                    if (!client.DirectoryExists(basePath))
                    {
                        client.CreateDirectory(basePath);
                    }

                    // Category directory
                    basePath = basePath + "/" + DAT_Global.CurrentSetting.RaceCat.Category.ToString().Replace(" ", "_");
                    if (!client.DirectoryExists(basePath))
                    {
                        client.CreateDirectory(basePath);
                    }

                    // Race directory
                    basePath = basePath + "/" + DAT_Global.FolderRace;
                    if (!client.DirectoryExists(basePath))
                    {
                        client.CreateDirectory(basePath);
                    }

                    // result XML
                    string extXML = ".xml";
                    string ftpResultXML = basePath + "/" + "status_" + DAT_Global.LogName + extXML;

                    if (File.Exists(fileXML))
                    {
                        // Overwrite replaces an existing remote file, and true lets the client
                        // create the remote folder. When the local XML is missing, the upload is
                        // skipped and the method still reports success.
                        client.UploadFile(fileXML, ftpResultXML, FluentFTP.FtpRemoteExists.Overwrite, true);
                    }

                    transferComplete = true;
                }
                catch
                {
                    transferComplete = false;
                }
                client.Disconnect();

                return transferComplete;

            });
        }

        private void TestPng()
        {
            //Creao il path Dir  dove mi copio il file di Log e cambio estensione dati
            string file_dir = DAT_Global.CurrentSetting.RootDirCategory + @"\"
                              + DAT_Global.CurrentSetting.RaceCat.Category.Replace(" ", "_") + @"\"
                              + DAT_Global.FolderRace + @"\" + DAT_Global.FolderRace + @"_img";


            if (!System.IO.Directory.Exists(file_dir))
            {
                System.IO.Directory.CreateDirectory(file_dir);
            }
        }


        #region Window events

        // agisco cosi per poter attraceare il WidowClose
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // La UserControl è stata inserita in una Window, quindi possiamo agganciare i eventi
            Window parentWindow = Window.GetWindow(this);
            // Loaded can fire more than once if the control is re-added to a window, so removing
            // the handler before adding it keeps exactly one Closing subscription.
            if (parentWindow != null)
            {
                // Unsubscribe and re-subscribe to ensure only one handler
                parentWindow.Closing -= Window_Closing;
                parentWindow.Closing += Window_Closing;
            }
        }

        /// <summary>
        /// Closing is cancelled only when nothing has been saved since opening or since the last
        /// edit and the user answers No.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!showLocalSaveMessage)
            {
                if (MessageBoxResult.No == MessageBox.Show(DAT_Global.dict["15"].ToString(), "Final standing", MessageBoxButton.YesNo, MessageBoxImage.Warning))
                {
                    e.Cancel = true;
                }
            }
        }

        /// <summary>
        /// Closing the window this way raises Closing, so the unsaved-changes prompt still applies.
        /// </summary>
        private void BTN_Close_Click(object sender, RoutedEventArgs e)
        {
            // Get the parent window and call Close()
            Window parentWindow = Window.GetWindow(this);
            if (parentWindow != null)
            {
                parentWindow.Close();
            }

        }

        private void Window_resize(object sender, RoutedEventArgs e)
        {
            Window parentWindow = Window.GetWindow(this);
            // Toggles between maximised and normal; any other state is treated as not maximised
            // and becomes maximised.
            if (parentWindow.WindowState == System.Windows.WindowState.Maximized)
            {
                parentWindow.WindowState = System.Windows.WindowState.Normal;
            }
            else
            {
                parentWindow.WindowState = System.Windows.WindowState.Maximized;
            }
        }

        private void Window_Iconize_Click(object sender, RoutedEventArgs e)
        {
            Window parentWindow = Window.GetWindow(this);
            parentWindow.WindowState = System.Windows.WindowState.Minimized;

        }
        #endregion

        /// <summary>
        /// Order matters: the XML and PNG are written first, then the flag stops the close prompt,
        /// and only then can the remote upload be offered.
        /// </summary>
        private void BTN_Save_Click(object sender, RoutedEventArgs e)
        {
            UploadingWindow loadingWindow = null;

            Export_XML();
            Export_RankTablePNG();

            showLocalSaveMessage = true;

            MessageBox.Show(DAT_Global.dict["17"].ToString(), DAT_Global.dict["Save result on race directory"].ToString(), MessageBoxButton.OK, MessageBoxImage.Information);

            // Upload is offered only to a registered installation whose WebExpDate is not the
            // zero-tick DateTime.
            if (DAT_Global.RegData.Registered && DAT_Global.RegData.WebExpDate != new DateTime(0))
            {
                if (MessageBoxResult.Yes == MessageBox.Show(DAT_Global.dict["22"].ToString(), "Final standing", MessageBoxButton.YesNo, MessageBoxImage.Warning))
                {
                    // Create the second window on its own thread
                    double windowTop = Window.GetWindow(this).Top - 10;
                    // The position is read here on the UI thread, because a WPF window's
                    // properties cannot be read from the loading thread; the values are passed
                    // into it as plain doubles.
                    double windowLeft = Window.GetWindow(this).Left + 5;

                    // Set once loadingWindow has been assigned and shown, so the worker below
                    // never calls it before it exists.
                    ManualResetEventSlim windowReady = new ManualResetEventSlim(false);
                    // The progress window gets its own thread and dispatcher so it keeps
                    // responding while this control's thread continues.
                    Thread loadingThread = new Thread(() =>
                    {
                        loadingWindow = new UploadingWindow();
                        loadingWindow.WindowStartupLocation = WindowStartupLocation.Manual;
                        loadingWindow.Left = windowLeft;
                        loadingWindow.Top = windowTop;
                        loadingWindow.Show();
                        windowReady.Set();

                        // Runs the message loop that keeps the window alive; the thread stays in
                        // this call until its dispatcher shuts down.
                        System.Windows.Threading.Dispatcher.Run(); // Keep this window's thread alive
                    });

                    // WPF windows must be created on an STA thread, and IsBackground lets the
                    // process exit without waiting for this thread.
                    loadingThread.SetApartmentState(ApartmentState.STA);
                    loadingThread.IsBackground = true; // So it closes if the app exits
                    loadingThread.Start();

                    // Let this thread handle the heavy work asynchronously
                    _ = Task.Run(async () =>
                    {
                        // Any exception from the transfer is turned into the failure message with
                        // its text appended, so the end window is always updated.
                        bool isOk = false;
                        string ReturnMessage = "";
                        try
                        {
                            // No UI context is needed after the await, because the window is
                            // reached only through its own Dispatcher.
                            isOk = await SaveFtpAsync().ConfigureAwait(false);
                            ReturnMessage = "Result Remote storage: " + (isOk ? DAT_Global.dict["33"].ToString() : DAT_Global.dict["12"].ToString());
                        }
                        catch (Exception ex)
                        {
                            ReturnMessage = "Result Remote storage: " + DAT_Global.dict["12"].ToString() + " " + ex.Message;
                        }
                        // The remote location shown to the user is a single folder name joining
                        // ASD, day, category and race with underscores; for example, ASD "X",
                        // category "Open A" and race "R1" give
                        // /Results/X_{day}_Open_A_R1/status_{LogName}.
                        string tmp = "/Results/" + DAT_Global.CurrentSetting.ASD + "_" + DateTime.Now.ToString("yyyy_MM_dd") + "_" + DAT_Global.CurrentSetting.RaceCat.Category.Replace(" ", "_") + "_" + DAT_Global.FolderRace + "/status_" + DAT_Global.LogName;

                        // Wait until the loading thread has created and shown the window.
                        windowReady.Wait();
                        // Invoke runs ShowEnd on the loading window's thread, which owns the
                        // window.
                        loadingWindow?.Dispatcher.Invoke(() =>
                        {
                            loadingWindow.ShowEnd(ReturnMessage, tmp);
                        });
                    });

                }
            }
        }

        /// <summary>
        /// Writes Grid_List_Step as a 96 DPI PNG next to the status XML. Any error is logged rather
        /// than thrown, so the save that calls it carries on.
        /// </summary>
        private void Export_RankTablePNG()
        {
            try
            {
                // Creiamo il path Dir dove salvare il file PNG
                string fileDir = DAT_Global.CurrentSetting.RootDirCategory + @"\"
                                 + DAT_Global.CurrentSetting.RaceCat.Category.Replace(" ", "_") + @"\"
                                 + DAT_Global.FolderRace + @"\" + "status_" + DAT_Global.LogName + @".png";

                // A grid that has not been laid out has zero size and cannot be rendered, so no
                // file is written then.
                if (Grid_List_Step.ActualWidth > 0 && Grid_List_Step.ActualHeight > 0)
                {
                    // ActualWidth and ActualHeight are truncated to whole pixels; for example,
                    // 812.6 wide gives an 812-pixel image.
                    var bitmap = new RenderTargetBitmap(
                        (int)Grid_List_Step.ActualWidth,
                        (int)Grid_List_Step.ActualHeight,
                        96,
                        96,
                        PixelFormats.Pbgra32);

                    bitmap.Render(Grid_List_Step);

                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));

                    // FileMode.Create replaces a PNG left by an earlier save.
                    using (FileStream fs = new FileStream(fileDir, FileMode.Create))
                    {
                        encoder.Save(fs);
                    }
                }
            }
            catch (Exception ex)
            {
                DAT_Global.Log.LogWrite("Error saving rank table PNG: " + ex.Message);
            }
        }


        private void GetPNG()
        {
            //Creao il path Dir  dove mi copio il file di Log e cambio estensione dati
            string file_dir = DAT_Global.CurrentSetting.RootDirCategory + @"\"
                              + DAT_Global.CurrentSetting.RaceCat.Category.Replace(" ", "_") + @"\"
                              + DAT_Global.FolderRace + @"\" + "status_" + DAT_Global.LogName + @".png";


            var bitmap = new RenderTargetBitmap((int)Grid_List_Step.ActualWidth, (int)Grid_List_Step.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(Grid_List_Step);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            System.IO.FileStream fs = new System.IO.FileStream(file_dir, System.IO.FileMode.Create);
            encoder.Save(fs);
            fs.Close();
           

            Frm_GetPng objPng = new Frm_GetPng();

            objPng.Closed += PngForm_Closed;
            objPng.Show();
            objPng.SavePng(LocalraceDrv);
          

            Frm_GetPng objCarPng = new Frm_GetPng();

            objCarPng.Closed += PngForm_Closed;
            objCarPng.Height = 450;
            objCarPng.Width = 650;
            objCarPng.Show();
            objCarPng.SaveCarPng(LocalraceDrv);
        }

        private void PngForm_Closed(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Re-ranks after the drivers have been edited and re-checks best laps. It then sets
        /// TheFastest to the smallest Best_Laps value of any driver, skipping drivers with no
        /// Best_Laps entries and falling back to DateTime.MaxValue. Finally it rebuilds rank points
        /// and rows.
        /// </summary>
        public void ApplyDriverEdit()
        {
            DAT_Global.Log.LogWrite("Start doing a driver edit");
            // An edit makes the standing unsaved again, so closing asks for confirmation once
            // more.
            showLocalSaveMessage = false;

            // Wraps the ordered result in a new list, so rows and points are rebuilt from that
            // list.
            LocalraceDrv = new List<DAT_Driver_in_Race>(DAT_Global.General.RankOrder(LocalraceDrv, DAT_Global.CurrentSetting.RaceTrack.FinishLane,0, DAT_Global.CurrentSetting.Duration * DAT_Global.CurrentSetting.RaceTrack.LaneNumber * 1000));

            // assicuro la validità dei tempi rivediamo tutti i dati
            int debounceMs = DAT_Global.CurrentSetting.Debounce * 1000;
            // Each driver needs a newLapTimes and a Best_Laps entry for every lane index up to
            // LaneNumber.
            foreach (DAT_Driver_in_Race d in LocalraceDrv)
            {
                // Check lane per lane
                for (int lane = 0; lane < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; lane++)
                {
                    // Only lanes with more than two entries are checked. The first two are
                    // skipped, and an entry counts only if its time of day exceeds Debounce
                    // seconds in milliseconds. With Debounce 2 (2000 ms) and remaining entries 1.5
                    // s, 4.2 s and 3.9 s, 1.5 s is dropped and 3.9 s becomes the best.
                    if (d.newLapTimes[lane].Count > 2)
                    {
                        // Take all lap times, skip first two, filter by debounce, get min
                        DateTime best = d.newLapTimes[lane].Skip(2)
                                            .Where(t => t.TimeOfDay.TotalMilliseconds > debounceMs)
                                            .DefaultIfEmpty(DateTime.MaxValue)
                                            .Min();

                        // Assign only if valid (not MaxValue)
                        if (best != DateTime.MaxValue)
                        {
                            // When no entry passes the filter, the earlier best lap for that lane
                            // is kept.
                            d.Best_Laps[lane] = best;
                        }
                    }
                }
            }

            // ReCalcolo gli oggetti globali
            DAT_Global.TheFastest = LocalraceDrv
                                        .Where(d => d.Best_Laps.Any())                  // only drivers with laps
                                        .Select(d => d.Best_Laps.Min())   // min per driver
                                        .DefaultIfEmpty(DateTime.MaxValue)         // fallback if none
                                        .Min();                                    // global fastest time

            // reload grid result
            Stack_Rank.Children.Clear();
            // Stack_Rank was cleared just above so the rebuild does not append to the old rows,
            // and points are reassigned to match the new positions.
            ReloadRank();

            Update_FinalStanding(true);
        }

        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            // Printing happens only when WebExpDate is not the zero-tick DateTime; otherwise the
            // click does nothing.
            if (DAT_Global.RegData.WebExpDate != new DateTime(0))
            {
                DAT_Global.Log.PrintRank(LocalraceDrv, DAT_Global.LogName, DAT_Global.CurrentSetting.TitleASD, DAT_Global.CurrentSetting.ShowDetails);
            }
        }

        private void UpdateTqual(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            
        }

        private void PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            Regex objTest = new Regex("[^0-9]+"); //regex that matches disallowed text
            // Marking the event handled blocks the typed text; anything other than digits is
            // rejected, so "12" passes and "1a" does not.
            e.Handled = objTest.IsMatch(e.Text);
        }
        private void PreviewTime(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            Regex objTest = new Regex("[^0-9:]+");
            // Same as above but also allows ':' for times; "1:05" passes, while "1.05" is
            // rejected.
            e.Handled = objTest.IsMatch(e.Text);
        }

        private void BTN_Config_Click(object sender, RoutedEventArgs e)
        {
               
        }

        private void BTN_ToggleLanes_Click(object sender, RoutedEventArgs e)
        {
            // The header and each row flip their own visibility, so the rows stay in step with the
            // header only if all of them started in the same state.
            SP_LaneHeaders.Visibility = SP_LaneHeaders.Visibility == Visibility.Visible
            ? Visibility.Collapsed
            : Visibility.Visible;

            // Toggle Center panel (drivers)
            foreach (var child in Stack_Rank.Children)
            {
                if (child is UC_finalRank uc)
                {
                    uc.SP_Lanes.Visibility = uc.SP_Lanes.Visibility == Visibility.Visible
                        ? Visibility.Collapsed
                        : Visibility.Visible;
                }
            }
        }
    }
}

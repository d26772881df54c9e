/*
 * Acts as a switchboard panel whose buttons swap which view fills the shared grid row, by setting
 * the visibility of the import group, link group, standings grid and practice view together.
 * Opening a saved race and importing a CSV both end the same way: they build a list of
 * DAT_Driver_in_Race, rewrite race settings in DAT_Global, make the category and race folders, and
 * add a Pan_RaceFinal to the parent dock. The category view reads every race file under a chosen
 * folder, totals each driver's points with the lowest results dropped, shows the table and writes
 * it out as text. The practice view loads one saved session into a read-only UC_V2_Pract and its
 * plot.
 */
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using it;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.ComponentModel;
using System.Speech;

namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per Pan_Data_Cat.xaml
    /// </summary>
    public partial class Pan_Data_Cat : UserControl
    {
        /// <summary>
        /// The dock passed in by the parent; race views are added to it, and when it holds exactly
        /// one child that child is removed first so the new view replaces it.
        /// </summary>
        DockPanel Internal_Dock;
        /// <summary>
        /// The last ranked driver list handed to Pan_RaceFinal; each race load or CSV import
        /// replaces it.
        /// </summary>
        List<DAT_Driver_in_Race> Localdrivers = new List<DAT_Driver_in_Race>();


        /// <summary>
        /// The import, link and standings groups share one grid row, so every view handler sets all
        /// of their visibilities together. The control starts on the link group, with the import
        /// and practice views hidden.
        /// </summary>
        public Pan_Data_Cat(ref DockPanel Parent_Dock)
        {
            InitializeComponent();
            Internal_Dock = Parent_Dock;

            ImportParam.Visibility = Visibility.Hidden;
            WebLinks.Visibility = Visibility.Visible;
            PractView.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Closes the whole window that hosts this control, not just the control itself.
        /// </summary>
        private void BTN_Close_Click(object sender, RoutedEventArgs e)
        {
            Window win = Window.GetWindow(this);
            win.Close();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Any state other than Maximized, including Minimized, goes to Maximized; Maximized goes
        /// back to Normal.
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
        /// Loads a saved race, copies its settings into DAT_Global, re-ranks its drivers, ensures
        /// its output folders exist and shows the result in a new Pan_RaceFinal.
        /// </summary>
        private void BTN_ViewRace_Click(object sender, RoutedEventArgs e)
        {
            List<DAT_Driver_in_Race> tmpDrv = new List<DAT_Driver_in_Race>();

            OpenFileDialog openFileDlg = new OpenFileDialog();
            openFileDlg.Filter = rr.Dg();
            // ShowDialog returns a nullable bool, so cancel (false) and null both count as no file
            // chosen.
            bool result = openFileDlg.ShowDialog() == true;

            if (result == true)
            {
                ENG_Serialization ser_SaveLoad = new ENG_Serialization();
                try
                {
                    DAT_Race tmp = ser_SaveLoad.LoadXML<DAT_Race>(openFileDlg.FileName);

                    // A null load returns before any global is touched, so the current settings
                    // stay as they were.
                    if (tmp == null)
                    {
                        MessageBox.Show(rr.DH(), rr.aj(), MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }

                    List<DAT_Driver_in_Race> ListaAppoggio = tmp.Driver_Data;

                    // These globals drive the ranking call and the output paths below, so they
                    // must be set before either of them.
                    DAT_Global.CurrentSetting.RaceCat = tmp.RaceCat;
                    DAT_Global.CurrentSetting.RaceTrack = tmp.RaceTrack;
                    DAT_Global.FolderRace = tmp.RaceFolder;
                    // A default DateTime means the file stored no race day, so the current global
                    // day is kept.
                    if (tmp.RaceDay != new DateTime())
                        DAT_Global.RaceDay = tmp.RaceDay;
                    DAT_Global.TheFastest = tmp.TheFastest;
                    DAT_Global.LaneForQual = tmp.SelectedQual;

                    // Every driver is kept. An ID that is not in ElencoDriver, or that maps to ID
                    // -1, is first passed to MissingDriver, and both branches call Check before
                    // adding.
                    foreach (DAT_Driver_in_Race tmpDriver in ListaAppoggio)
                    {
                        DAT_Driver existDriver = DAT_Global.ElencoDriver.Find(x => x.ID == tmpDriver.ID_Driver);
                        if (existDriver != null && existDriver.ID != -1)
                        {
                            tmpDriver.Check();
                            tmpDrv.Add(tmpDriver);
                        }
                        else
                        {
                            DAT_Global.General.MissingDriver(tmpDriver, rr.Dh());
                            tmpDriver.Check();
                            tmpDrv.Add(tmpDriver);
                        }
                    }

                    // The last argument is Duration × LaneNumber × 1000; for example, a duration
                    // of 3 on a 4-lane track gives 12000.
                    Localdrivers = DAT_Global.General.RankOrder(tmpDrv, DAT_Global.CurrentSetting.RaceTrack.FinishLane, 0, DAT_Global.CurrentSetting.Duration * DAT_Global.CurrentSetting.RaceTrack.LaneNumber * 1000);

                    // The file's parent folder name replaces the RaceFolder just read from the
                    // file, and the grandparent folder name fills an empty category. For example,
                    // …\GT\Round1\race.xml gives FolderRace "Round1" and category "GT".
                    String[] tmpLogName = openFileDlg.FileName.Split('\\');
                    DAT_Global.FolderRace = tmpLogName[tmpLogName.Length - 2];
                    if (DAT_Global.CurrentSetting.RaceCat.Category == String.Empty)
                        DAT_Global.CurrentSetting.RaceCat.Category = tmpLogName[tmpLogName.Length - 3];

                    // The output path is RootDirCategory, then the category with rr.V() replaced
                    // by rr.By(), then FolderRace. The category folder and then the race folder
                    // are created if missing.
                    String subDir = DAT_Global.CurrentSetting.RootDirCategory;
                    DAT_Global.LogName = tmp.RaceFileName;
                    if (!Directory.Exists(subDir + rr.BY() + DAT_Global.CurrentSetting.RaceCat.Category.Replace(rr.V(), rr.By())))
                        Directory.CreateDirectory(subDir + rr.BY() + DAT_Global.CurrentSetting.RaceCat.Category.Replace(rr.V(), rr.By()));

                    subDir = subDir + rr.BY() + DAT_Global.CurrentSetting.RaceCat.Category.Replace(rr.V(), rr.By()) + rr.BY() + DAT_Global.FolderRace + rr.BY();
                    if (!Directory.Exists(subDir))
                        Directory.CreateDirectory(subDir);

                    // Passes false where the CSV import passes true.
                    Pan_RaceFinal RACE = new Pan_RaceFinal(ref Internal_Dock, false, Localdrivers);
                    RACE.Update_FinalStanding(true);

                    // With more than one child in the dock, nothing is removed and the new view is
                    // appended.
                    if (Internal_Dock.Children.Count == 1)
                        Internal_Dock.Children.Clear();

                    Internal_Dock.Children.Add(RACE);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(rr.DI() + ex.ToString(), rr.aj(), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Builds championship standings from every race file found under a chosen folder. Each
        /// table column is one race, each row one driver, and the total and best-total columns come
        /// last.
        /// </summary>
        private void BTN_ViewCategory_Click(object sender, RoutedEventArgs e)
        {
            ImportParam.Visibility = Visibility.Hidden; RowForUC.Height = GridLength.Auto;
            WebLinks.Visibility = Visibility.Hidden;
            DG_Final_Standing.Visibility = Visibility.Visible;
            PractView.Visibility = Visibility.Hidden;

            List<DAT_Driver_in_Race> tmpDrv = new List<DAT_Driver_in_Race>();
            List<DAT_Classification> localClassifica = new List<DAT_Classification>();
            // The index of the current race inside each driver's RacePoints. It advances even when
            // a file fails to load, so the points stay aligned with the race columns.
            Int32 columnCount = 0;

            VistaFolderBrowserDialog folderBrowserDialog = new VistaFolderBrowserDialog();
            bool result = folderBrowserDialog.ShowDialog() == true;

            if (result == true)
            {
                String selectedFolder = folderBrowserDialog.SelectedPath;
                DirectoryInfo dirInfo = new DirectoryInfo(selectedFolder);

                DataTable tab = new DataTable();
                tab.Clear();
                // Column 0 holds the driver name; the race columns start at index 1.
                tab.Columns.Add(rr.Di());

                // Searches the chosen folder and all its subfolders for the rr.DJ() pattern; each
                // matching file becomes one race column.
                FileInfo[] Files = dirInfo.GetFiles(rr.DJ(), SearchOption.AllDirectories);

                foreach (FileInfo file in Files)
                {
                    // The column is named after the folder that holds the file, not after the file
                    // itself; a folder name already used gets the race number appended.
                    string colName = file.DirectoryName.Substring(file.DirectoryName.LastIndexOf('\\') + 1);
                    if (tab.Columns.Contains(colName))
                        colName += DAT_Global.General.BlankStr() + (columnCount + 1).ToString();
                    tab.Columns.Add(colName);

                    ENG_Serialization ser_SaveLoad = new ENG_Serialization();
                    try
                    {
                        DAT_Race tmp = ser_SaveLoad.LoadXML<DAT_Race>(file.FullName.ToString());

                        if (tmp == null)
                        {
                            MessageBox.Show(rr.Dj(), rr.aj(), MessageBoxButton.OK, MessageBoxImage.Error);
                            // A null load skips this race; the others are still ranked.
                            columnCount++;
                            continue;
                        }

                        List<DAT_Driver_in_Race> ListaAppoggio = tmp.Driver_Data;
                        // RaceCat is replaced for every file, so the RacesToScrap read below comes
                        // from the last race loaded.
                        tmpDrv = DAT_Global.General.RankOrder(ListaAppoggio, DAT_Global.CurrentSetting.RaceTrack.FinishLane, 0, DAT_Global.CurrentSetting.Duration * DAT_Global.CurrentSetting.RaceTrack.LaneNumber * 1000);
                        DAT_Global.CurrentSetting.RaceCat = new DAT_Category(tmp.RaceCat);
                        DAT_Global.FolderRace = tmp.RaceFolder;

                        for (Int32 i = 0; i < tmpDrv.Count; i++)
                        {
                            // The array is sized to the total file count, so every race slot
                            // starts at 0. A driver missing from a race scores 0 in that race.
                            DAT_Classification driver = new DAT_Classification()
                            {
                                Name = tmpDrv[i].Name + rr.V() + tmpDrv[i].Family,
                                RacePoints = new int[Files.Length],
                                ID_Driver = tmpDrv[i].ID_Driver,
                            };
                            // Drivers are matched by ID_Driver, so a driver's row keeps the name
                            // from the first race they appear in.
                            if (localClassifica.FindIndex(x => x.ID_Driver == driver.ID_Driver) < 0)
                                localClassifica.Add(driver);

                            Int32 indexOfDriver = localClassifica.FindIndex(x => x.ID_Driver == driver.ID_Driver);
                            // A race's score is FinalRankPoints plus ExtraPoints.
                            localClassifica[indexOfDriver].RacePoints[columnCount] = (tmpDrv[i].FinalRankPoints + tmpDrv[i].ExtraPoints);
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(rr.DI() + ex.ToString(), rr.aj(), MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    columnCount++;
                }

                // The two summary columns are added after all race columns, so the race columns
                // keep indexes 1 to Files.Length.
                tab.Columns.Add(rr.DK());
                tab.Columns.Add(rr.Dk());

                // Sorts a copy of the points in ascending order. Total adds all of them, while
                // TotalBest skips the first RacesToScrap values, which are the lowest. For
                // example, points {10,0,25,18} sort to {0,10,18,25}, giving a Total of 53; with
                // RacesToScrap 1, TotalBest is 53, and with 2 it is 43.
                foreach (DAT_Classification driver in localClassifica)
                {
                    Int32[] src = driver.RacePoints.ToArray();
                    Array.Sort(src);

                    for (Int32 i = 0; i < driver.RacePoints.Length; i++)
                    {
                        driver.Total += src[i];

                        if (i >= DAT_Global.CurrentSetting.RaceCat.RacesToScrap)
                            driver.TotalBest += src[i];
                    }
                    // When every result is dropped, for example 2 races with RacesToScrap 2,
                    // TotalBest would be 0, so it falls back to Total.
                    if (driver.TotalBest == 0)
                    {
                        driver.TotalBest = driver.Total;
                    }
                }
                // OrderByDescending is a stable sort, so drivers tied on TotalBest keep the order
                // they were first seen in.
                foreach (DAT_Classification driver in localClassifica.OrderByDescending(order => order.TotalBest).ToList())
                {
                    DataRow tmpRow = tab.NewRow();
                    tmpRow[0] = driver.Name;

                    for (Int32 i = 0; i < driver.RacePoints.Length; i++)
                    {
                        // Shifted by one because column 0 is the name.
                        tmpRow[i + 1] = driver.RacePoints[i];
                    }

                    tmpRow[rr.DK()] = driver.Total.ToString();
                    tmpRow[rr.Dk()] = driver.TotalBest.ToString();

                    tab.Rows.Add(tmpRow);
                }
                // Sorting by column is turned off so the grid keeps the standings order.
                DG_Final_Standing.ColumnWidth = DataGridLength.Auto;
                DG_Final_Standing.CanUserSortColumns = false;
                DG_Final_Standing.IsReadOnly = true;
                DG_Final_Standing.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch;
                DG_Final_Standing.ItemsSource = tab.AsDataView();

                // Writes a header line of column names and then one line per row, joined with
                // rr.DL(). File.WriteAllText overwrites any existing file at selectedFolder +
                // rr.Dl().
                var sb = new StringBuilder();

                var headers = tab.Columns.Cast<DataColumn>();
                sb.AppendLine(string.Join(rr.DL(), headers.Select(column => column.ColumnName)));

                foreach (DataRow row in tab.Rows)
                {
                    var fields = row.ItemArray.Select(field => field.ToString());
                    sb.AppendLine(string.Join(rr.DL(), fields));
                }
                File.WriteAllText(selectedFolder + rr.Dl(), sb.ToString());
            }
        }

        /// <summary>
        /// Imports a results CSV into a new race list, using the Points and Category boxes. It then
        /// prepares the folders and shows the race the same way a saved race is opened, but with
        /// the import flag set.
        /// </summary>
        private void BTN_convert_Click(object sender, RoutedEventArgs e)
        {
            List<DAT_Driver_in_Race> tmpDrv = new List<DAT_Driver_in_Race>();

            ENG_Serialization ser_SaveLoad = new ENG_Serialization();

            OpenFileDialog openFileDlg = new OpenFileDialog();
            bool result = openFileDlg.ShowDialog() == true;
            if (result == true)
            {
                try
                {
                    // Rows with a single field, or whose first field is not an integer (such as a
                    // header), are skipped.
                    foreach (string line in ser_SaveLoad.GetCSVfromObject(openFileDlg.FileName))
                    {
                        string[] RiderInfo = line.Split(';');
                        if (RiderInfo.Count() > 1)
                        {
                            Int32 tmpint;
                            bool Up_Lane = int.TryParse(RiderInfo[0], out tmpint);
                            if (Up_Lane == true)
                            {
                                DAT_Driver_in_Race n = new DAT_Driver_in_Race();
                                n.Init();

                                n.RankPos = tmpint;
                                // The second field holds the family name, a space and then the
                                // first name. For example, "Rossi Mario" gives Family "Rossi" and
                                // Name "Mario".
                                n.Name = RiderInfo[1].Split(' ')[1];
                                n.Family = RiderInfo[1].Split(' ')[0];
                                // AddMissingDriver returns the driver's ID; a negative ID keeps
                                // the row out of the list.
                                n.ID_Driver = DAT_Global.General.AddMissingDriver(n.Name, n.Family, rr.H(), false);
                                // The field is "seconds,thousandths"; for example, "12,345" gives
                                // 12 × 1000 + 345 = 12345. Convert.ToInt16 limits each part to
                                // 32767.
                                tmpint = Convert.ToInt16(RiderInfo[2].Split(',')[0]) * 1000 + Convert.ToInt16(RiderInfo[2].Split(',')[1]);
                                n.Tqual = tmpint;
                                n.Starting_Session = Convert.ToInt16(RiderInfo[3]);

                                // For example, "25,3" gives 25 laps and 3 sectors.
                                n.Total_Laps = Convert.ToInt16(RiderInfo[4].Split(',')[0]);
                                n.Total_Sectors = Convert.ToInt16(RiderInfo[4].Split(',')[1]);

                                // Uses parts 0, 1 and 2 after splitting on ':'. For example,
                                // "00:01:23,456" gives 1 × 60000 + 23 × 1000 + 456 = 83456.
                                tmpint = Convert.ToInt16(RiderInfo[13].Split(':')[0]) * 3600000 +
                                       Convert.ToInt16(RiderInfo[13].Split(':')[1]) * 60000 +
                                       Convert.ToInt16(RiderInfo[13].Split(':')[2].Split(',')[0]) * 1000 +
                                       Convert.ToInt16(RiderInfo[13].Split(':')[2].Split(',')[1]);
                                // The time goes through TimeSpan text into a DateTime, and its
                                // TimeOfDay ticks are divided by Total_Laps. The new DateTime
                                // built from that tick count alone has the average lap as its
                                // time; 83456 ms over 25 laps gives 3338.24 ms.
                                TimeSpan lapMan = TimeSpan.FromMilliseconds(tmpint);
                                n.averageTime = DateTime.Parse(lapMan.ToString());
                                Double tmpDouble = (Double)n.averageTime.TimeOfDay.Ticks / n.Total_Laps;
                                if (n.Total_Laps != 0)
                                    n.averageTime = new DateTime((Int64)tmpDouble);

                                // Four heats. Fields 5–8 give each heat's lap count, and each lap
                                // is stored as the average time. Fields 23–26 give each heat's
                                // best lap as "seconds,thousandths".
                                for (int i = 0; i < 4; i++)
                                {
                                    for (int j = 0; j < Convert.ToInt16(RiderInfo[5 + i]); j++)
                                    {
                                        n.MancheLaps[i]++;
                                        n.newLapTimes[i].Add(n.averageTime);
                                    }

                                    tmpint = Convert.ToInt16(RiderInfo[23 + i].Split(',')[0]) * 1000 + Convert.ToInt16(RiderInfo[23 + i].Split(',')[1]);
                                    lapMan = TimeSpan.FromMilliseconds(tmpint);
                                    n.Best_Laps[i] = DateTime.Parse(lapMan.ToString());
                                }

                                if (n.ID_Driver >= 0)
                                    tmpDrv.Add(n);
                            }
                        }
                    }

                    // The final order is by laps, then by sectors, both descending; the RankPos
                    // read from the file does not affect it.
                    Localdrivers = tmpDrv.OrderByDescending(order => order.Total_Laps).ThenByDescending(order => order.Total_Sectors).ToList();
                    // The Points box text is stored as RankPoints. An empty Category box falls
                    // back to the grandparent folder name below.
                    DAT_Global.CurrentSetting.RaceCat.RankPoints = TB_Pos_1.Text.ToString();
                    DAT_Global.CurrentSetting.RaceCat.Category = Categ.Text.ToString();

                    if (Internal_Dock.Children.Count == 1)
                        Internal_Dock.Children.Clear();

                    String[] tmpLogName = openFileDlg.FileName.Split('\\');
                    DAT_Global.FolderRace = tmpLogName[tmpLogName.Length - 2];
                    if (DAT_Global.CurrentSetting.RaceCat.Category == String.Empty)
                        DAT_Global.CurrentSetting.RaceCat.Category = tmpLogName[tmpLogName.Length - 3];

                    String subDir = DAT_Global.CurrentSetting.RootDirCategory;
                    // The log name is the adjusted category, then rr.By(), then the current time
                    // formatted with rr.DM(), then rr.Dm().
                    DAT_Global.LogName = DAT_Global.CurrentSetting.RaceCat.Category.ToString().Replace(rr.V(), rr.By()) + rr.By() + DateTime.Now.ToString(rr.DM()) + rr.Dm();
                    if (!Directory.Exists(subDir + rr.BY() + DAT_Global.CurrentSetting.RaceCat.Category.Replace(rr.V(), rr.By())))
                        Directory.CreateDirectory(subDir + rr.BY() + DAT_Global.CurrentSetting.RaceCat.Category.Replace(rr.V(), rr.By()));

                    subDir = subDir + rr.BY() + DAT_Global.CurrentSetting.RaceCat.Category.Replace(rr.V(), rr.By()) + rr.BY() + DAT_Global.FolderRace + rr.BY();
                    if (!Directory.Exists(subDir))
                        Directory.CreateDirectory(subDir);

                    Pan_RaceFinal RACE = new Pan_RaceFinal(ref Internal_Dock, true, Localdrivers);
                    RACE.Update_FinalStanding(true);
                    Internal_Dock.Children.Add(RACE);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(rr.DI() + ex.ToString(), rr.aj(), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Toggles the import group. Closing it brings back the standings grid, and both branches
        /// collapse the top row that the practice view may have stretched.
        /// </summary>
        private void BTN_conv_Click(object sender, RoutedEventArgs e)
        {
            if (ImportParam.Visibility == Visibility.Hidden)
            {
                ImportParam.Visibility = Visibility.Visible; RowForUC.Height = GridLength.Auto;
                WebLinks.Visibility = Visibility.Hidden;
                DG_Final_Standing.Visibility = Visibility.Hidden;
                PractView.Visibility = Visibility.Hidden;
            }
            else
            {
                ImportParam.Visibility = Visibility.Hidden; RowForUC.Height = GridLength.Auto;
                WebLinks.Visibility = Visibility.Hidden;
                DG_Final_Standing.Visibility = Visibility.Visible;
                PractView.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Keystrokes whose text matches rr.DN() are marked handled, so they never reach the box.
        /// </summary>
        private void PreviewRank(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex(rr.DN());
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// The previous practice view is cleared before the dialog opens, so cancelling leaves the
        /// area empty.
        /// </summary>
        private void BTN_Pract_Click(object sender, RoutedEventArgs e)
        {
            ImportParam.Visibility = Visibility.Hidden;
            WebLinks.Visibility = Visibility.Hidden;
            DG_Final_Standing.Visibility = Visibility.Hidden;
            PractView.Visibility = Visibility.Visible;

            DriverUC.Children.Clear();
            PlottingW.Children.Clear();


            OpenFileDialog openFileDlg = new OpenFileDialog();
            openFileDlg.Filter = rr.Dg();
            bool result = openFileDlg.ShowDialog() == true;

            if (result == true)
            {
                ENG_Serialization ser_SaveLoad = new ENG_Serialization();
                try
                {
                    DAT_Practice_Turn tmp = ser_SaveLoad.LoadXML<DAT_Practice_Turn>(openFileDlg.FileName);

                    if (tmp == null)
                    {
                        MessageBox.Show(rr.Dn(), rr.aj(), MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }


                    // The top row switches from Auto to star so the practice view fills the
                    // remaining height.
                    RowForUC.Height = new GridLength(1, GridUnitType.Star);
                    UC_V2_Pract pract = new UC_V2_Pract();
                    // The lane label is 1-based, and the colour index wraps with modulo. For
                    // example, lane 5 with 4 colours shows "6" in colour 1.
                    pract.ChangeBG(tmp.Lane + 1, DAT_Global.CurrentSetting.RaceTrack.Color_Lane[tmp.Lane % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count]);
                    pract.ProgrTime = tmp.ProgrTime;
                    pract.Tag = tmp.Tag;

                    // A lap is flagged best when its milliseconds equal Best's, so laps that tie
                    // the best are all flagged.
                    foreach (DateTime time in tmp.TLaps)
                    {
                        pract.Update(time, (time.TimeOfDay.TotalMilliseconds == tmp.Best.TimeOfDay.TotalMilliseconds));
                    }

                    // The replayed session is view-only, so clearing and clicking are switched
                    // off.
                    pract.BTN_Clear.IsEnabled = false;
                    pract.DisableClick();
                    DriverUC.Children.Add(pract);

                    // This method does not show the FloatingWindow; it sets the window's position
                    // and moves its Content into a ContentControl inside PlottingW.
                    FloatingWindow fs = new FloatingWindow(pract);
                    Window win = Window.GetWindow(this);
                    fs.Left = win.Left + 300;
                    fs.Top = win.Top + 300;
                    fs.BTN_Cls.Visibility = Visibility.Collapsed;
                    var container = new ContentControl();
                    container.Content = fs.Content;
                    PlottingW.Children.Add(container);


                }
                catch (Exception ex)
                {
                    MessageBox.Show(rr.DI() + ex.ToString(), rr.aj(), MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Opening through the shell lets the system's default browser handle the link. Marking the
        /// event handled stops the hyperlink from trying to navigate itself.
        /// </summary>
        private void WebLinkHyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        /// <summary>
        /// Shows the link group and hides the import, standings and practice views.
        /// </summary>
        private void BTN_Web_Click(object sender, RoutedEventArgs e)
        {
            ImportParam.Visibility = Visibility.Hidden;
            DG_Final_Standing.Visibility = Visibility.Hidden;
            PractView.Visibility = Visibility.Hidden;
            WebLinks.Visibility = Visibility.Visible;
        }

    }
}

/*
 * A WPF panel for reviewing saved results: it reopens a race file and hands the re-ranked drivers
 * to a Pan_RaceFinal panel in the parent DockPanel, builds a category standing from every race
 * file under a chosen folder, converts a semicolon-separated export into race drivers, and replays
 * a saved practice turn. Buttons switch which of the import parameters, web links, standings grid
 * and practice view is visible. Most state is shared through DAT_Global: loading a race or
 * converting an export overwrites CurrentSetting's category and track, FolderRace and LogName, and
 * the standing and race ranking read the track and duration last stored there. Localdrivers keeps
 * the driver list from the last successful view or conversion.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Navigation;
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;

namespace NORRELIX
{
    /// <summary>
    /// Interaction logic for Pan_Data_Cat.xaml
    /// </summary>
    public partial class Pan_Data_Cat : UserControl
    {
        #region VAR for CAT UserControl
        /// <summary>
        /// Parent dock that receives the result panels; the view and convert actions add a
        /// Pan_RaceFinal to it.
        /// </summary>
        private DockPanel Internal_Dock;
        /// <summary>
        /// Replaced with the ranked or sorted driver list each time a race is viewed or an export
        /// is converted.
        /// </summary>
        List<DAT_Driver_in_Race> Localdrivers = new List<DAT_Driver_in_Race>();
        #endregion

        /// <summary>
        /// Keeps the parent dock and starts with only the web links shown among the panels it
        /// toggles; the standings grid keeps its XAML visibility.
        /// </summary>
        public Pan_Data_Cat(ref DockPanel Parent_Dock)
        {
            InitializeComponent();
            this.Internal_Dock = Parent_Dock;
            //Panel hide
            ImportParam.Visibility = Visibility.Collapsed;
            WebLinks.Visibility = Visibility.Visible;
            PractView.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Closes whichever window hosts this control.
        /// </summary>
        private void BTN_Close_Click(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(this);
            window.Close();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Any state other than Maximized, including Minimized, switches to Maximized.
        /// </summary>
        private void Window_resize(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(this);
            if (window.WindowState == WindowState.Maximized)
            {
                window.WindowState = WindowState.Normal;
            }
            else
            {
                window.WindowState = WindowState.Maximized;
            }
        }

        private void Window_Iconize_Click(object sender, RoutedEventArgs e)
        {
            Window window = Window.GetWindow(this);
            window.WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Deserializes a .XMLR race and copies its category, track, folder, fastest value and
        /// qualification lane into DAT_Global. It re-ranks all drivers and makes sure the category
        /// and race folders exist. It then shows a new final standing panel. Any exception in these
        /// steps is reported with the Wrong_File message and leaves the dock as it was.
        /// </summary>
        private void BTN_ViewRace_Click(object sender, RoutedEventArgs e)
        {
            List<DAT_Driver_in_Race> drivers = new List<DAT_Driver_in_Race>();
            List<DAT_Driver_in_Race> tmp = new List<DAT_Driver_in_Race>();
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = Properties.Resources.NORRELIX_File + " |*.XMLR";
            if (dialog.ShowDialog() == true)
            {
                var serial = new ENG_Serialization();
                try
                {
                    DAT_Race race = serial.LoadXML<DAT_Race>(dialog.FileName);
                    if (race == null)
                    {
                        MessageBox.Show(Properties.Resources.No_File, Properties.Resources.Error_M, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    // tmp is the race's own list, so Check() below changes the same driver objects
                    // that end up in drivers.
                    tmp = race.Driver_Data;
                    DAT_Global.CurrentSetting.RaceCat = race.RaceCat;
                    DAT_Global.CurrentSetting.RaceTrack = race.RaceTrack;
                    DAT_Global.FolderRace = race.RaceFolder;
                    DAT_Global.TheFastest = race.TheFastest;
                    DAT_Global.LaneForQual = race.SelectedQual;
                    foreach (var tmpDrv in tmp)
                    {
                        DAT_Driver testDriver = DAT_Global.ElencoDriver.Find(x => x.ID == tmpDrv.ID_Driver);
                        // A registry entry with ID -1 counts as missing, the same as no entry;
                        // both paths still keep the driver.
                        if (testDriver != null && testDriver.ID != -1)
                        {
                            tmpDrv.Check();
                            drivers.Add(tmpDrv);
                        }
                        else
                        {
                            DAT_Global.General.MissingDriver(tmpDrv, Properties.Resources.DNF);
                            tmpDrv.Check();
                            drivers.Add(tmpDrv);
                        }
                    }
                    // The last argument is the current Duration times the track's lane count times
                    // 1000. For example, a duration of 3 on a 4-lane track gives 12000. Duration
                    // comes from the current settings, not from the file, while RaceTrack was just
                    // taken from the race.
                    Localdrivers = DAT_Global.General.RankOrder(drivers, DAT_Global.CurrentSetting.RaceTrack.FinishLane, 0, (DAT_Global.CurrentSetting.Duration * DAT_Global.CurrentSetting.RaceTrack.LaneNumber * 1000));
                    // For a path ending in ...\Cat\Race\file.XMLR, index Length-2 is "Race" and
                    // Length-3 is "Cat". This replaces the RaceFolder value read from the file a
                    // few lines above.
                    string[] folderraceSplit = dialog.FileName.Split('\\');
                    DAT_Global.FolderRace = folderraceSplit[folderraceSplit.Length - 2];
                    // If the category saved is empty read the folder
                    if (DAT_Global.CurrentSetting.RaceCat.Category == string.Empty)
                    {
                        // The category falls back to the grandparent folder name. If the path is
                        // too short for that index, the exception is caught below.
                        DAT_Global.CurrentSetting.RaceCat.Category = folderraceSplit[folderraceSplit.Length - 3];
                    }
                    // Spaces in the category are replaced so that the name can serve as a folder
                    // under RootDirCategory.
                    string racedir = DAT_Global.CurrentSetting.RootDirCategory;
                    //Setting important event name and point
                    DAT_Global.LogName = race.RaceFileName;
                    //Create category and race folder if not exist
                    if (!Directory.Exists(racedir + Properties.Resources.Slash + DAT_Global.CurrentSetting.RaceCat.Category.Replace(Properties.Resources.White_Space, Properties.Resources.Underscore)))
                    {
                        Directory.CreateDirectory(racedir + Properties.Resources.Slash + DAT_Global.CurrentSetting.RaceCat.Category.Replace(Properties.Resources.White_Space, Properties.Resources.Underscore));
                    }
                    // racedir becomes root, category and race joined by Slash with a trailing
                    // Slash, and the race folder is created if it is missing.
                    racedir = racedir + Properties.Resources.Slash + DAT_Global.CurrentSetting.RaceCat.Category.Replace(Properties.Resources.White_Space, Properties.Resources.Underscore) + Properties.Resources.Slash + DAT_Global.FolderRace + Properties.Resources.Slash;
                    if (!Directory.Exists(racedir))
                    {
                        Directory.CreateDirectory(racedir);
                    }
                    //Set the new Final Standing
                    Pan_RaceFinal pan_final = new(ref Internal_Dock, false, Localdrivers);
                    pan_final.Update_FinalStanding(true);
                    // The dock is emptied only when it holds exactly one child. With more
                    // children, the new panel is added next to them.
                    if (Internal_Dock.Children.Count == 1) { Internal_Dock.Children.Clear(); }
                    Internal_Dock.Children.Add(pan_final);
                }
                catch (Exception ex)
                {
                    //Show message if something wrong
                    _ = MessageBox.Show(Properties.Resources.Wrong_File + ex.ToString(), Properties.Resources.Error_M, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Shows the grid and asks for a category folder. Each file under it that matches
        /// File_Filter, at any depth, becomes one race column. Per-driver points are gathered and
        /// totalled, the lowest RacesToScrap scores are dropped for the best total, and the rows
        /// are sorted by that total. The table is shown in the grid and saved as CSV.
        /// </summary>
        private void BTN_ViewCategory_Click(object sender, RoutedEventArgs e)
        {
            ImportParam.Visibility = Visibility.Collapsed;
            WebLinks.Visibility = Visibility.Collapsed;
            DG_Final_Standing.Visibility = Visibility.Visible;
            PractView.Visibility = Visibility.Collapsed;
            RowForUC.Height = GridLength.Auto;
            List<DAT_Classification> tmp = new List<DAT_Classification>();
            // Index of the current race in every driver's RacePoints. It advances once per file,
            // even when the file is null or fails to load, so columns and points stay aligned.
            int countRace = 0;
            VistaFolderBrowserDialog dialog = new VistaFolderBrowserDialog();
            if (dialog.ShowDialog() == true)
            {
                string cat_dir = dialog.SelectedPath;
                DirectoryInfo directory = new DirectoryInfo(cat_dir);
                DataTable data = new DataTable();
                data.Clear();
                data.Columns.Add(Properties.Resources.Rank);
                // Searches subfolders too, so races nested at any depth below the chosen folder
                // are all counted.
                FileInfo[] races = directory.GetFiles(Properties.Resources.File_Filter,SearchOption.AllDirectories);
                foreach (FileInfo f in races)
                {
                    // A column is added per file, named after the folder that holds it. A folder
                    // name already used gets the race number appended.
                    string colName = f.DirectoryName.Substring(f.DirectoryName.LastIndexOf('\\') + 1);
                    // The column is added before the file is read. A file that fails still gets a
                    // column, and every driver shows 0 in it.
                    data.Columns.Add(data.Columns.Contains(colName) ? colName + Properties.Resources.White_Space + (countRace + 1) : colName);
                    var serial = new ENG_Serialization();
                    try
                    {
                        DAT_Race race = serial.LoadXML<DAT_Race>(f.FullName.ToString());
                        if (race == null)
                        {
                            MessageBox.Show(Properties.Resources.No_Race, Properties.Resources.Error_M, MessageBoxButton.OK, MessageBoxImage.Error);
                            countRace++;
                            continue;
                        }
                        // Ranking uses the global track and duration, not values from this race
                        // file.
                        List<DAT_Driver_in_Race> drivers = DAT_Global.General.RankOrder(race.Driver_Data, DAT_Global.CurrentSetting.RaceTrack.FinishLane, 0, (DAT_Global.CurrentSetting.Duration * DAT_Global.CurrentSetting.RaceTrack.LaneNumber * 1000));
                        // RaceCat is replaced for each race that loads, so RacesToScrap below
                        // comes from the last race that loaded successfully.
                        DAT_Global.CurrentSetting.RaceCat = new DAT_Category(race.RaceCat);
                        DAT_Global.FolderRace = race.RaceFolder;
                        for (int i = 0; i < drivers.Count; i++)
                        {
                            // RacePoints is sized to the total file count, so races a driver is
                            // absent from stay 0.
                            DAT_Classification temp = new DAT_Classification
                            {
                                Name = drivers[i].Name + Properties.Resources.White_Space + drivers[i].Family,
                                RacePoints = new int[races.Length],
                                ID_Driver = drivers[i].ID_Driver
                            };
                            // A driver gets one entry, named as in the first race that lists them;
                            // later races only fill their slot.
                            if (tmp.FindIndex(x => x.ID_Driver == temp.ID_Driver) < 0)
                            {
                                tmp.Add(temp);
                            }
                            int index = tmp.FindIndex(x => x.ID_Driver == temp.ID_Driver);
                            // The race score is FinalRankPoints plus ExtraPoints. If a driver
                            // appears twice in one race, the later entry overwrites the slot.
                            tmp[index].RacePoints[countRace] = drivers[i].FinalRankPoints + drivers[i].ExtraPoints;
                        }
                    }
                    catch (Exception ex)
                    {
                        _ = MessageBox.Show(Properties.Resources.Wrong_File + ex.ToString(), Properties.Resources.Error_M, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    countRace++;
                }
                data.Columns.Add(Properties.Resources.Total);
                data.Columns.Add(Properties.Resources.Total_Best);
                foreach (DAT_Classification item in tmp)
                {
                    // An ascending sorted copy puts the worst scores first, so they are the ones
                    // left out of TotalBest. For example, points {10,4,6,8} with RacesToScrap 1
                    // sort to {4,6,8,10}, giving Total 28 and TotalBest 24.
                    int[] ary = item.RacePoints.ToArray();
                    Array.Sort(ary);
                    for (int i = 0; i < item.RacePoints.Length; i++)
                    {
                        item.Total += ary[i];
                        if (i >= DAT_Global.CurrentSetting.RaceCat.RacesToScrap)
                        {
                            item.TotalBest += ary[i];
                        }
                    }
                    // A zero best total, such as when RacesToScrap is at least the number of
                    // races, falls back to the plain total.
                    if (item.TotalBest == 0)
                    {
                        item.TotalBest = item.Total;
                    }
                }
                // Rows are ordered by TotalBest, highest first. The first column, headed Rank,
                // holds the driver's name.
                foreach (DAT_Classification item in tmp.OrderByDescending(order => order.TotalBest).ToList())
                {
                    DataRow myRow = data.NewRow();
                    myRow[0] = item.Name;
                    for (int i = 0; i < item.RacePoints.Length; i++)
                    {
                        // The offset of one skips the Rank column, so race i lands in the column
                        // added for file i.
                        myRow[i + 1] = item.RacePoints[i];
                    }
                    myRow[Properties.Resources.Total] = item.Total.ToString();
                    myRow[Properties.Resources.Total_Best] = item.TotalBest.ToString();
                    data.Rows.Add(myRow);
                }
                DG_Final_Standing.ColumnWidth = DataGridLength.Auto;
                DG_Final_Standing.CanUserSortColumns = false;
                DG_Final_Standing.IsReadOnly = true;
                DG_Final_Standing.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                DG_Final_Standing.ItemsSource = data.AsDataView();
                // The CSV repeats the grid: a header of column names, then one line per row, with
                // fields joined by the Comma resource.
                StringBuilder sb = new ();
                IEnumerable<string> columnNames = data.Columns.Cast<DataColumn>().Select(column => column.ColumnName);
                sb.AppendLine(string.Join(Properties.Resources.Comma, columnNames));
                foreach (DataRow row in data.Rows)
                {
                    IEnumerable<string> fields = row.ItemArray.Select(field => field.ToString());
                    sb.AppendLine(string.Join(Properties.Resources.Comma, fields));
                }
                // The file path is the selected folder path with the CSV resource appended, and
                // any existing file there is overwritten.
                File.WriteAllText(cat_dir + Properties.Resources.CSV, sb.ToString());
            }
        }

        /// <summary>
        /// Reads the chosen file as lines through GetCSVfromObject and splits each line on ';'.
        /// Each row that begins with an integer rank becomes a DAT_Driver_in_Race with
        /// qualification, laps, sectors, per-manche laps and best laps. The drivers are then sorted
        /// and shown like a viewed race. Any parse error aborts the whole import and shows
        /// Wrong_File.
        /// </summary>
        private void BTN_convert_Click(object sender, RoutedEventArgs e)
        {
            List<DAT_Driver_in_Race> localDrivers = new List<DAT_Driver_in_Race>();
            ENG_Serialization serial = new ENG_Serialization();
            OpenFileDialog dialog = new OpenFileDialog();
            if (dialog.ShowDialog() == true)
            {
                try
                {
                    foreach (string line in serial.GetCSVfromObject(dialog.FileName))
                    {
                        string[] value = line.Split(';');
                        // Lines with a single field or a non-numeric first field, such as headers,
                        // are skipped.
                        if (value.Count() > 1 && int.TryParse(value[0], out int n))
                        {
                            DAT_Driver_in_Race driver = new DAT_Driver_in_Race();
                            driver.Init();
                            driver.RankPos = n;
                            // Field 1 is read as "Family Name": the first word is the family and
                            // the second is the name. Further words are ignored, and a single word
                            // throws.
                            driver.Name = value[1].Split(' ')[1];
                            driver.Family = value[1].Split(' ')[0];
                            // The returned ID decides inclusion: only IDs of 0 or more are added
                            // to the list at the end of the row.
                            driver.ID_Driver = DAT_Global.General.AddMissingDriver(driver.Name, driver.Family, Properties.Resources.Zero, false);
                            // The qualification time is "s,mmm", so "7,250" gives 7*1000+250 =
                            // 7250 ms. Each part must fit in Int16.
                            n = Convert.ToInt16(value[2].Split(',')[0]) * 1000 + Convert.ToInt16(value[2].Split(',')[1]);
                            driver.Tqual = n;
                            driver.Starting_Session = Convert.ToInt16(value[3]);
                            // Field 4 holds "laps,sectors".
                            driver.Total_Laps = Convert.ToInt16(value[4].Split(',')[0]);
                            driver.Total_Sectors = Convert.ToInt16(value[4].Split(',')[1]);
                            // The field is read as h:mm:ss,mmm. For example "0:02:05,500" gives
                            // 0*3600000+2*60000+5*1000+500 = 125500 ms.
                            n = Convert.ToInt16(value[13].Split(':')[0]) * 3600000 + Convert.ToInt16(value[13].Split(':')[1]) * 60000 + Convert.ToInt16(value[13].Split(':')[2].Split(',')[0]) * 1000 + Convert.ToInt16(value[13].Split(':')[2].Split(',')[1]);
                            // The total time becomes a DateTime by formatting the TimeSpan and
                            // parsing it back, so only its time of day carries the value.
                            TimeSpan ts = TimeSpan.FromMilliseconds(n);
                            driver.averageTime = DateTime.Parse(ts.ToString());
                            // The average per lap is total ticks divided by Total_Laps; with zero
                            // laps the total time is kept.
                            double avg = (double)driver.averageTime.TimeOfDay.Ticks / (double)driver.Total_Laps;
                            // For example, 125500 ms over 10 laps gives 12550 ms, stored as the
                            // time of day 00:00:12.550 on DateTime's earliest date.
                            if (driver.Total_Laps != 0)
                                driver.averageTime = new DateTime((long)avg);
                            // Four manches: fields 5 to 8 hold each manche's lap count, and every
                            // lap is filled with the average time. Fields 23 to 26 hold each best
                            // lap as "s,mmm".
                            for (int i = 0; i < 4; i++)
                            {
                                for (int j = 0; j < Convert.ToInt16(value[5 + i]); j++)
                                {
                                    driver.MancheLaps[i]++;
                                    driver.newLapTimes[i].Add(driver.averageTime);
                                }
                                n = Convert.ToInt16(value[23 + i].Split(',')[0]) * 1000 + Convert.ToInt16(value[23 + i].Split(',')[1]);
                                ts = TimeSpan.FromMilliseconds(n);
                                driver.Best_Laps[i] = DateTime.Parse(ts.ToString());
                            }
                            if (driver.ID_Driver >= 0)
                            {
                                localDrivers.Add(driver);
                            }
                        }
                    }
                    // Order is decided by laps, then sectors, highest first. The RankPos read from
                    // the file is kept but not used for sorting here.
                    Localdrivers = localDrivers.OrderByDescending(order => order.Total_Laps).ThenByDescending(order => order.Total_Sectors).ToList();
                    //Update the category variables
                    DAT_Global.CurrentSetting.RaceCat.RankPoints = TB_Pos_1.Text.ToString();
                    // RankPoints is taken from TB_Pos_1 and the category from Categ. An empty
                    // Categ lets the folder fallback below apply.
                    DAT_Global.CurrentSetting.RaceCat.Category = Categ.Text.ToString();
                    //Clear UC war
                    if (Internal_Dock.Children.Count == 1) { Internal_Dock.Children.Clear(); }
                    //Sets the Final Standing
                    string[] folderraceSplit = dialog.FileName.Split('\\');
                    // The race folder is the file's parent folder, as in the race view.
                    DAT_Global.FolderRace = folderraceSplit[folderraceSplit.Length - 2];
                    // If the category saved is empty read the folder
                    if (DAT_Global.CurrentSetting.RaceCat.Category == string.Empty)
                    {
                        DAT_Global.CurrentSetting.RaceCat.Category = folderraceSplit[folderraceSplit.Length - 3];
                    }
                    // The log name is built from the category with underscores and a timestamp in
                    // Date_Format, not from the file.
                    string racedir = DAT_Global.CurrentSetting.RootDirCategory;
                    // Set the log name for the import
                    DAT_Global.LogName = DAT_Global.CurrentSetting.RaceCat.Category.ToString().Replace(Properties.Resources.White_Space, Properties.Resources.Underscore) + Properties.Resources.Underscore + DateTime.Now.ToString(Properties.Resources.Date_Format) + Properties.Resources.LOG;
                    // Create Category folder if not exist
                    if (!Directory.Exists(racedir + Properties.Resources.Slash + DAT_Global.CurrentSetting.RaceCat.Category.Replace(Properties.Resources.White_Space, Properties.Resources.Underscore)))
                    {
                        Directory.CreateDirectory(racedir + Properties.Resources.Slash + DAT_Global.CurrentSetting.RaceCat.Category.Replace(Properties.Resources.White_Space, Properties.Resources.Underscore));
                    }
                    // Create the race folder if not exist
                    racedir = racedir + Properties.Resources.Slash + DAT_Global.CurrentSetting.RaceCat.Category.Replace(Properties.Resources.White_Space, Properties.Resources.Underscore) + Properties.Resources.Slash + DAT_Global.FolderRace + Properties.Resources.Slash;
                    if (!Directory.Exists(racedir))
                    {
                        Directory.CreateDirectory(racedir);
                    }
                    //Set the new Final Standing
                    Pan_RaceFinal pan_final = new(ref Internal_Dock, true, Localdrivers);
                    pan_final.Update_FinalStanding(true);
                    // The dock was already emptied, if it held one child, before the folders were
                    // created.
                    Internal_Dock.Children.Add(pan_final);
                }
                catch (Exception ex)
                {
                    //Show message if something wrong
                    _ = MessageBox.Show(Properties.Resources.Wrong_File + ex.ToString(), Properties.Resources.Error_M, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Toggles between the import parameters and the standings grid, hiding the other panels
        /// either way.
        /// </summary>
        private void BTN_conv_Click(object sender, RoutedEventArgs e)
        {
            if (ImportParam.Visibility == Visibility.Collapsed)
            {
                ImportParam.Visibility = Visibility.Visible;
                WebLinks.Visibility = Visibility.Collapsed;
                DG_Final_Standing.Visibility = Visibility.Collapsed;
                PractView.Visibility = Visibility.Collapsed;
                RowForUC.Height = GridLength.Auto;
            }
            else
            {
                ImportParam.Visibility = Visibility.Collapsed;
                WebLinks.Visibility = Visibility.Collapsed;
                DG_Final_Standing.Visibility = Visibility.Visible;
                PractView.Visibility = Visibility.Collapsed;
                RowForUC.Height = GridLength.Auto;
            }
        }

        /// <summary>
        /// Setting Handled cancels typed text that matches the Space_Validation pattern, so that
        /// text never reaches the box.
        /// </summary>
        private void PreviewRank(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new(Properties.Resources.Space_Validation);
            e.Handled = regex.IsMatch(e.Text);
        }

        /// <summary>
        /// Shows the practice view and clears its previous content before the dialog opens, so
        /// cancelling leaves it empty. A loaded .XMLP turn is replayed into a read-only practice
        /// control.
        /// </summary>
        private void BTN_Pract_Click(object sender, RoutedEventArgs e)
        {
            ImportParam.Visibility = Visibility.Collapsed;
            WebLinks.Visibility = Visibility.Collapsed;
            DG_Final_Standing.Visibility = Visibility.Collapsed;
            PractView.Visibility = Visibility.Visible;
            DriverUC.Children.Clear();
            PlottingW.Children.Clear();
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = Properties.Resources.NORRELIX_File + " |*.XMLP";
            if (dialog.ShowDialog() == true)
            {
                var serial = new ENG_Serialization();
                try
                {
                    DAT_Practice_Turn pract = serial.LoadXML<DAT_Practice_Turn>(dialog.FileName);
                    if (pract == null)
                    {
                        MessageBox.Show(Properties.Resources.No_Race, Properties.Resources.Error_M, MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                    // A star height lets the practice row take the remaining space; the other
                    // actions reset it to Auto.
                    RowForUC.Height = new GridLength(1, GridUnitType.Star);
                    UC_V2_Pract pract_uc = new UC_V2_Pract();
                    // Lane is zero-based and displayed plus one. Its color wraps around the
                    // track's color list, so lane 5 with 4 colors uses color 1.
                    pract_uc.ChangeBG(pract.Lane + 1, DAT_Global.CurrentSetting.RaceTrack.Color_Lane[pract.Lane % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count]);
                    pract_uc.ProgrTime = pract.ProgrTime;
                    pract_uc.Tag = pract.Tag;
                    foreach (DateTime lap in pract.TLaps)
                    {
                        // A lap is flagged when its milliseconds equal the best lap's
                        // milliseconds, so tied laps are all flagged.
                        pract_uc.Update(lap, lap.TimeOfDay.TotalMilliseconds == pract.Best.TimeOfDay.TotalMilliseconds);
                    }
                    // Clearing and clicks are disabled because the control shows saved data only.
                    pract_uc.BTN_Clear.IsEnabled = false;
                    pract_uc.DisableClick();
                    DriverUC.Children.Add(pract_uc);
                    // A FloatingWindow is built around the practice control, and only its Content
                    // is placed into PlottingW inside a ContentControl. The window itself is not
                    // shown by this method.
                    PlottingW.Children.Add(new ContentControl { Content = (new FloatingWindow(pract_uc) { Left = Window.GetWindow(this).Left + 300, Top = Window.GetWindow(this).Top + 300, BTN_Cls = { Visibility = Visibility.Hidden } }).Content });
                }
                catch (Exception ex)
                {
                    _ = MessageBox.Show(Properties.Resources.Wrong_File + ex.ToString(), Properties.Resources.Error_M, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Opens the link's absolute URI through the shell, and marks the event handled so the
        /// Hyperlink does not also navigate.
        /// </summary>
        private void WebLinkHyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;
        }

        /// <summary>
        /// Shows only the web links panel.
        /// </summary>
        private void BTN_Web_Click(object sender, RoutedEventArgs e)
        {
            ImportParam.Visibility = Visibility.Collapsed;
            DG_Final_Standing.Visibility = Visibility.Collapsed;
            PractView.Visibility = Visibility.Collapsed;
            WebLinks.Visibility = Visibility.Visible;
        }
    }
}

/*
 * Edits the drivers of a race, heat by heat. At opening, the window keeps a DeepClone of each
 * driver in UnEditDrvList and works on the caller's own list. Choosing a heat fills the heat grid
 * with one row per lane, using placeholders for empty lanes. Clicking a row selects that driver
 * and rebuilds the detail view: name, ID, qualifying time, lane colour, one lap editor per lane
 * and a plot. Any edit sets Changed. If Changed is set when the window closes, the pre-edit list
 * is written to a timestamped file.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;                         //color SolidColorBrush
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections.Generic;
using System.Text.RegularExpressions;


namespace NORRELIX
{
    public partial class Win_V2_DriverEdit : Window
    {
        #region Var
        /// <summary>
        /// The list passed to the constructor, not a copy, so every edit made here changes the
        /// caller's drivers.
        /// </summary>
        private List<DAT_Driver_in_Race> Drivs;
        private List<DAT_Driver_in_Race> UnEditDrvList = new List<DAT_Driver_in_Race>();
        private DAT_Driver_in_Race Selected = new DAT_Driver_in_Race();
        /// <summary>
        /// Set by lap-editor changes and by any edit of the qualifying-time box; it decides whether
        /// closing saves UnEditDrvList.
        /// </summary>
        public bool Changed = false;
        #endregion
        public Win_V2_DriverEdit(List<DAT_Driver_in_Race> Drivers, int CurrentHeat)
        {
            InitializeComponent();
            Drivs = Drivers;
            foreach (DAT_Driver_in_Race driver in Drivs) { UnEditDrvList.Add(driver.DeepClone(driver)); }

            // The highest Starting_Session, or 0 when there are no drivers. Sessions 1, 2 and 3
            // give three list entries, "heat 1" to "heat 3", using the localised prompt.
            int Last_Heat = Drivers.Select(d => d.Starting_Session).DefaultIfEmpty(0).Max();

            for (int x = 1; x <= Last_Heat; x++)
                this.LBX_Heats.Items.Add(DAT_Global.dict["prompt_heat"].ToString() + " " + x.ToString());
            // A CurrentHeat of 0, or one beyond the last heat, leaves no heat selected.
            if (Last_Heat >= CurrentHeat)
                this.LBX_Heats.SelectedIndex = CurrentHeat - 1;

            ViewHeat.BTN_CloseHeat.Visibility = System.Windows.Visibility.Collapsed;
            ViewHeat.NotifyDriverIndex += (s, index) =>
            {
                // Title holds the heat number and index the lane, so the lookup matches on both.
                Selected = Drivs.Find(x => x.Starting_Session == ViewHeat.Title && x.Starting_Lane == index);
                DataContext = Selected;
                // index is the row in the heat grid; PrepareView takes the driver's place in Drivs.
                PrepareView(Drivs.IndexOf(Selected));
            };
            ViewHeat.ExecuteAction += Manche_ExecuteAction;

            int firstIndex = -1;
            // The first driver is looked for only when the grid already has rows: lane 0 of
            // CurrentHeat. Otherwise the initialised placeholder is shown with index -1, which
            // gives a white lane and no laps.
            if (ViewHeat.DrvItems.Count > 0)
                firstIndex = Drivers.FindIndex(x => x.Starting_Session == CurrentHeat && x.Starting_Lane == 0);
            if (firstIndex >= 0)
                Selected = Drivers[firstIndex];
            else
                Selected.Init();
            
            DataContext = Selected;
            PrepareView(firstIndex);
        }

        #region Window
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();
        #region Resize
        private void ResizeTopLeft(object sender, DragDeltaEventArgs e)
        {
            ResizeTop(sender, e);
            ResizeLeft(sender, e);
        }
        private void ResizeTopRight(object sender, DragDeltaEventArgs e)
        {
            ResizeTop(sender, e);
            ResizeRight(sender, e);
        }
        private void ResizeBottomLeft(object sender, DragDeltaEventArgs e)
        {
            ResizeBottom(sender, e);
            ResizeLeft(sender, e);
        }
        private void ResizeBottomRight(object sender, DragDeltaEventArgs e)
        {
            ResizeBottom(sender, e);
            ResizeRight(sender, e);
        }
        private void ResizeLeft(object sender, DragDeltaEventArgs e)
        {
            // Dragging the left edge moves Left by the same amount the width changes, so the right
            // edge stays put. For example, a width of 500 dragged by -20 becomes 520 and Left
            // moves 20 to the left. A drag that would go below MinWidth is ignored as a whole.
            double xadjust = Width - e.HorizontalChange;
            if (xadjust >= MinWidth)
            {
                Left += e.HorizontalChange;
                Width = xadjust;
            }
        }
        private void ResizeRight(object sender, DragDeltaEventArgs e)
        {
            double xadjust = Width + e.HorizontalChange;
            if (xadjust >= MinWidth)
            {
                Width = xadjust;
            }
        }
        private void ResizeTop(object sender, DragDeltaEventArgs e)
        {
            // As with the left edge, Top moves with the change so the bottom edge stays fixed;
            // nothing happens below MinHeight.
            double yadjust = Height - e.VerticalChange;
            if (yadjust >= MinHeight)
            {
                Top += e.VerticalChange;
                Height = yadjust;
            }
        }
        private void ResizeBottom(object sender, DragDeltaEventArgs e)
        {
            double yadjust = Height + e.VerticalChange;
            if (yadjust >= MinHeight)
            {
                Height = yadjust;
            }
        }
        #endregion
        private void BTN_Close_Click(object sender, RoutedEventArgs e)
        {
            if (Changed)
            {
                DAT_Global.Log.LogWrite("DRIVER'S SETTING CHANGE");
                // The target folder is RootDirCategory\Category\FolderRace\RaceStatus, with spaces
                // in the category replaced by underscores. The file name carries a timestamp to
                // the millisecond, and what is written is the list taken before editing.
                DAT_Global.Log.Save_Race_Status(DAT_Global.CurrentSetting.RootDirCategory + "\\" + DAT_Global.CurrentSetting.RaceCat.Category.Replace(" ", "_") + "\\" + DAT_Global.FolderRace + "\\RaceStatus", "Driver_Settings_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + ".bktl", UnEditDrvList, false);
            }
            Window.GetWindow(this).Close(); 
        }
        private void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("^\\d.*$");
            // Drops any typed text that starts with a digit.
            e.Handled = regex.IsMatch(e.Text);
        }
        private void PreviewRank(object sender, TextCompositionEventArgs e)
        {
            // Drops any text containing a character outside 1 to 9, so 0 and every non-digit are
            // rejected.
            Regex regex = new Regex("[^1-9]");
            e.Handled = regex.IsMatch(e.Text);
        }
        #endregion
        private void Clicked_Heat_View(object sender, SelectionChangedEventArgs e)
        {
            // Heat numbers start at 1, and list indices start at 0.
            ViewHeat.Title = LBX_Heats.SelectedIndex + 1;
            ViewHeat.DrvItems.Clear();
            AddDriversInManche(ViewHeat);
        }
        private void AddDriversInManche(UC_V2_MancheGrid manche)
        {
            // Rows run over LaneRotationSequence.Count, which can exceed LaneNumber. Rows past
            // LaneNumber are drawn white.
            for (int lane = 0; lane < DAT_Global.CurrentSetting.RaceTrack.LaneRotationSequence.Count; lane++)
            {
                // Starting_Session - 1 == Title - 1 amounts to Starting_Session == Title.
                DAT_Driver_in_Race driver = Drivs.Find(x => x.Starting_Session - 1 == manche.Title - 1 && x.Starting_Lane == lane);
                if (driver != null)
                {
                    LbxDireverItem itemLb = new LbxDireverItem(Brushes.Transparent)
                    {
                        TheDriver = driver,
                    };
                    // The colour index wraps: with 4 colours, lane 5 uses colour 1.
                    if (lane < DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
                        itemLb.LaneColor = DAT_Global.General.ChangeColor(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[lane % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count], DAT_Global.CurrentSetting.Gradient);
                    else
                        itemLb.LaneColor = DAT_Global.General.ChangeColor("#FFFFFF", DAT_Global.CurrentSetting.Gradient);

                    manche.DrvItems.Add(itemLb);
                }
                else
                {
                    // An empty lane still gets a row, holding an initialised driver with only its
                    // lane set, so the grid keeps one row per lane.
                    DAT_Driver_in_Race dummyDriver = new DAT_Driver_in_Race();
                    dummyDriver.Init();
                    dummyDriver.Starting_Lane = lane;
                    LbxDireverItem itemLb = new LbxDireverItem(Brushes.Transparent)
                    {
                        TheDriver = dummyDriver
                    };
                    if (lane < DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
                        itemLb.LaneColor = DAT_Global.General.ChangeColor(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[lane % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count], DAT_Global.CurrentSetting.Gradient);
                    else
                        itemLb.LaneColor = DAT_Global.General.ChangeColor("#FFFFFF", DAT_Global.CurrentSetting.Gradient);

                    manche.DrvItems.Add(itemLb);
                }
            }
        }
        public void PrepareView(int Index)
        {
            LB_Drv.Content = Selected.Family + " " + Selected.Name;
            TB_ID.Text = Selected.ID_Driver.ToString();

            // Index is the driver's position in Drivs, not its grid row; -1 marks a driver who is
            // not in the list.
            int lane = Index >= 0 ? Drivs[Index].Starting_Lane : -1;

            // Shows 83500 ms as "00:01:23:500". That is the shape the regex in UpdateTqual accepts
            // back.
            TB_Tqual.Text = TimeSpan.FromMilliseconds(Selected.Tqual).ToString(@"hh\:mm\:ss\:fff");

            if (lane == -1)
                RCT_LaneColor.Fill = DAT_Global.General.ChangeColor("#FFFFFF", DAT_Global.CurrentSetting.Gradient);
            else if (lane < DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
                RCT_LaneColor.Fill = DAT_Global.General.ChangeColor(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[lane % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count], DAT_Global.CurrentSetting.Gradient);
            else
                RCT_LaneColor.Fill = DAT_Global.General.ChangeColor("#FFFFFF", DAT_Global.CurrentSetting.Gradient);

            Stack_Laps.Children.Clear();
            Plotting.Children.Clear();
            // A placeholder that is not in Drivs has no laps to edit or plot.
            if (Index < 0)
                return;
            // One lap editor per lane. Each gets the whole list plus the driver's ID and the lane,
            // and raises ChangeDone, which leads to Refresh.
            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
            {
                UC_V2_EditLap uC_editLap = new UC_V2_EditLap();
                uC_editLap.LocalList = Drivs;
                uC_editLap.Init(Selected.ID_Driver, i);
                uC_editLap.ChangeDone += new EventHandler(Refresh);
                Stack_Laps.Children.Add(uC_editLap);
            }

            UC_DataPlotting uC_dataplot = new UC_DataPlotting(Selected.ID_Driver, Drivs);
            Plotting.Children.Add(uC_dataplot);
        }
        private void Refresh(object sender, EventArgs e)
        {
            Changed = true;

            Stack_Laps.Children.Clear();
            // The driver is found again by ID, then the view is rebuilt with its current place in
            // the list.
            int i = Drivs.FindIndex(x => x.ID_Driver == Selected.ID_Driver);
            PrepareView(i);

        }
        private void Manche_ExecuteAction(object sender, UC_V2_MancheGrid.DriverListEventArgs e)
        {
            // Any other action from the grid is ignored.
            if (e.Action == "Manager:EditDrw")
            {
                // Toggles the car popup: a second edit click closes it.
                if (CarSet.Children.Count > 0) CarSet.Children.Clear();
                else
                {
                    UC_CarPopup carInfo = new UC_CarPopup(Drivs.Find(x => x.ID_Driver == e.DriverID), true);
                    CarSet.Children.Add(carInfo);
                }
            }
        }
        #region Driver
        private void PreviewTime(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("^[^0-9:'\"]+$");
            e.Handled = regex.IsMatch(e.Text);
            // Any accepted keystroke turns the time red. It stays red until UpdateTqual finds a
            // complete time.
            TB_Tqual.Foreground = new SolidColorBrush(Color.FromRgb(255, 0, 0));//Red
        }
        private void UpdateTqual(object sender, TextChangedEventArgs e)
        {
            // Drivs is still null while InitializeComponent runs, before the constructor assigns
            // it.
            if (Drivs == null) { return; }

            // Set on every text change, even when the text is not yet a valid time.
            Changed = true;

            // Two digits, a colon or apostrophe, two digits, a colon or apostrophe, two digits,
            // then a colon and three digits. Both "00:01:23:500" and "00'01'23:500" match.
            Regex regex = new Regex(@"[0-9]{2}[:'][0-9]{2}[:'][0-9]{2}:[0-9]{3}");
            if (regex.IsMatch(TB_Tqual.Text))
            {
                // The driver is identified by the ID shown in TB_ID, which PrepareView filled from
                // the selected driver.
                int i = Drivs.FindIndex(x => x.ID_Driver == int.Parse(TB_ID.Text));
                // The text is read as ENG_Logger reads a printed time; text around the matched
                // time leaves Tqual as it was.
                if (i >= 0)
                    Drivs[i].Tqual = DAT_Global.Log.ConvertToMilliseconds(TB_Tqual.Text) ?? Drivs[i].Tqual;

                TB_Tqual.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));//White
            }
        }
        #endregion
    }
}

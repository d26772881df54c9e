/*
 * Lets staff pick a heat, view its lanes, and correct the selected driver's qualifying time and
 * laps directly in the driver list passed in. The constructor first stores a clone of every
 * driver. On close, if anything changed, those clones are saved as a backup race status. Selecting
 * a heat fills the heat grid with one item per rotation lane, using placeholder drivers for empty
 * lanes. Clicking a lane selects a driver, and PrepareView rebuilds the detail panel, lap editors
 * and plot. Lap editors and the qualifying box write into the shared list and set Changed.
 */
using it;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NORRELIX
{
    public partial class Win_V2_DriverEdit
    {
        /// <summary>
        /// This is the caller's list itself, so every edit made in this window changes the caller's
        /// drivers.
        /// </summary>
        List<DAT_Driver_in_Race> Drivs;
        /// <summary>
        /// Set by lap edits and qualifying text changes. It is read on close to decide whether a
        /// backup is written.
        /// </summary>
        public bool Changed;
        /// <summary>
        /// Snapshot taken on opening. This list, not the edited one, is what gets saved on close.
        /// </summary>
        List<DAT_Driver_in_Race> UnEditDrvList = new List<DAT_Driver_in_Race>();

        /// <summary>
        /// Driver shown in the detail panel and used as DataContext. It starts as a fresh object
        /// until a real driver is found.
        /// </summary>
        DAT_Driver_in_Race Selected = new DAT_Driver_in_Race();

        public Win_V2_DriverEdit(List<DAT_Driver_in_Race> Drivers, int CurrentHeat)
        {
            InitializeComponent();
            Drivs = Drivers;
            foreach (var item in Drivs)
            {
                // The clones are taken before any handler is wired, so they come before this
                // window edits anything.
                UnEditDrvList.Add(item.DeepClone(item));
            }
            // The highest starting session gives the number of heat entries. An empty list gives
            // 0, so no entries are added.
            int Heat = Drivers.Select(d => d.Starting_Session).DefaultIfEmpty(0).Max();
            for (int i = 1; i <= Heat; i++)
            {
                // Heat labels are numbered from 1, matching Starting_Session values.
                this.LBX_Heats.Items.Add(DAT_Global.dict[rr.Hi()].ToString() + rr.V() + i);
            }

            // Setting SelectedIndex raises SelectionChanged, which fills the grid through
            // Clicked_Heat_View. A CurrentHeat above the highest session leaves nothing selected.
            if (Heat >= CurrentHeat)
            {
                this.LBX_Heats.SelectedIndex = CurrentHeat - 1;
            }
            ViewHeat.BTN_CloseHeat.Visibility = Visibility.Hidden;
            // The grid reports a lane index. The driver is looked up by the displayed heat number
            // and that starting lane, then shown.
            ViewHeat.NotifyDriverIndex += (s, index) =>
            {
                this.Selected = Drivs.Find(x => x.Starting_Session == ViewHeat.Title && x.Starting_Lane == index);
                this.DataContext = Selected;
                PrepareView(Drivs.IndexOf(Selected));
            };
            ViewHeat.ExecuteAction += Manche_ExecuteAction;

            int DriverIndex = -1;
            // The grid has items only if the selection above filled it. In that case the driver on
            // lane 0 of CurrentHeat is looked for.
            if (ViewHeat.DrvItems.Count > 0)
            {
                DriverIndex = Drivs.FindIndex(x => x.Starting_Session == CurrentHeat && x.Starting_Lane == 0);
            }
            if (DriverIndex >= 0)
            {
                Selected = Drivs[DriverIndex];
            }
            else
            {
                Selected.Init();
            }

            this.DataContext = Selected;
            PrepareView(DriverIndex);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The native resize needs the window handle, which first exists in OnSourceInitialized
            // rather than in the constructor.
            NativeResizeHelper.EnableNativeResize(this, 6);
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.DragMove();
        }

        private void BTN_Close_Click(object sender, RoutedEventArgs e)
        {
            if (Changed)
            {
                // Log checking
                DAT_Global.Log.LogWrite(rr.dz());

                // Saves the opening snapshot under the category and race folder, with a file name
                // containing the current time, so each close with changes writes its own backup.
                DAT_Global.Log.Save_Race_Status(DAT_Global.CurrentSetting.RootDirCategory + rr.BY() + DAT_Global.CurrentSetting.RaceCat.Category.Replace(rr.V(), rr.By()) + rr.BY() + DAT_Global.FolderRace + rr.ds(), rr.HJ() + DateTime.Now.ToString(rr.FP()) + rr.Bx(), UnEditDrvList, false);
            }
            // The window closes whether or not a backup was written.
            Window.GetWindow(this).Close();
        }

        private void PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Text matching the pattern is rejected by marking the event handled, so the TextBox
            // never receives it.
            var regex = new Regex(rr.@do()); //regex that matches disallowed text
            e.Handled = regex.IsMatch(e.Text);
        }

        private void PreviewRank(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            var regex = new Regex(rr.DN()); //regex that matches disallowed text
            e.Handled = regex.IsMatch(e.Text);
        }

        private void Clicked_Heat_View(object sender, SelectionChangedEventArgs e)
        {
            // Title holds the 1-based heat number that AddDriversInManche compares with
            // Starting_Session.
            ViewHeat.Title = LBX_Heats.SelectedIndex + 1;
            // Items are cleared first so that switching heats does not append to the previous
            // heat's lanes.
            ViewHeat.DrvItems.Clear();
            AddDriversInManche(ViewHeat);
        }

        private void AddDriversInManche(UC_V2_MancheGrid manche)
        {
            // One grid item is added per entry in the lane rotation sequence, for lanes 0 to Count
            // - 1.
            for (int j = 0; j < DAT_Global.CurrentSetting.RaceTrack.LaneRotationSequence.Count; j++)
            {
                var TempDriver = Drivs.Find(x => x.Starting_Session - 1 == manche.Title - 1 && x.Starting_Lane == j);

                if (TempDriver != null)
                {
                    LbxDireverItem temp = new LbxDireverItem(System.Windows.Media.Brushes.Transparent)
                    {
                        TheDriver = TempDriver
                    };

                    // Lanes below LaneNumber take a track colour, cycling with % when there are
                    // fewer colours than lanes. For example, lane 5 with 4 colours uses colour 1.
                    // Other lanes get a fallback colour.
                    if (j < DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
                    {
                        temp.LaneColor = DAT_Global.General.ChangeColor(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[j % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count], DAT_Global.CurrentSetting.Gradient);
                    }
                    else
                    {
                        temp.LaneColor = DAT_Global.General.ChangeColor(rr.Fw(), DAT_Global.CurrentSetting.Gradient);
                    }

                    manche.DrvItems.Add(temp);
                }
                else
                {
                    // Empty lanes get an initialised placeholder that is not in Drivs, so the grid
                    // still shows every rotation lane.
                    DAT_Driver_in_Race driver = new DAT_Driver_in_Race();
                    driver.Init();
                    driver.Starting_Lane = j;
                    LbxDireverItem temp = new LbxDireverItem(System.Windows.Media.Brushes.Transparent)
                    {
                        TheDriver = driver
                    };
                    if (j < DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
                    {
                        temp.LaneColor = DAT_Global.General.ChangeColor(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[j % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count], DAT_Global.CurrentSetting.Gradient);
                    }
                    else
                    {
                        temp.LaneColor = DAT_Global.General.ChangeColor(rr.Fw(), DAT_Global.CurrentSetting.Gradient);
                    }
                    manche.DrvItems.Add(temp);
                }
            }
        }

        public void PrepareView(int Index)
        {
            LB_Drv.Content = Selected.Family + rr.V() + Selected.Name;
            TB_ID.Text = Selected.ID_Driver.ToString();
            // Index is treated as a position in Drivs. An out-of-range value, including -1, gives
            // no lane and the fallback colour.
            int lane = Index >= 0 && Index < Drivs.Count ? Drivs[Index].Starting_Lane : -1;
            // Tqual is in milliseconds: 83500 becomes 1 minute 23.5 seconds before formatting.
            TB_Tqual.Text = TimeSpan.FromMilliseconds(Selected.Tqual).ToString(rr.Bv());
            if (lane == -1)
            {
                RCT_LaneColor.Fill = DAT_Global.General.ChangeColor(rr.Fw(), DAT_Global.CurrentSetting.Gradient);
            }
            else if (lane < DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
            {
                RCT_LaneColor.Fill = DAT_Global.General.ChangeColor(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[lane % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count], DAT_Global.CurrentSetting.Gradient);
            }
            else
            {
                RCT_LaneColor.Fill = DAT_Global.General.ChangeColor(rr.Fw(), DAT_Global.CurrentSetting.Gradient);
            }

            // Delete All laps
            Stack_Laps.Children.Clear();
            Plotting.Children.Clear();
            // A placeholder that is not in Drivs has no laps to edit or plot.
            if (Index < 0)
            {
                return;
            }

            // One lap editor is added per track lane. Each gets the shared list, the driver's ID
            // and the lane index, and its ChangeDone triggers Refresh.
            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
            {
                UC_V2_EditLap edLap = new UC_V2_EditLap
                {
                    LocalList = Drivs
                };
                edLap.Init(Selected.ID_Driver, i);
                edLap.ChangeDone += Refresh;
                Stack_Laps.Children.Add(edLap);
            }

            UC_DataPlotting dtplot = new UC_DataPlotting(Selected.ID_Driver, Drivs);
            Plotting.Children.Add(dtplot);
        }

        private void Refresh(object sender, EventArgs e)
        {
            // Any lap change sets Changed, then the view is rebuilt for the same driver, found
            // again by ID. If the ID is not found, FindIndex gives -1.
            Changed = true;
            Stack_Laps.Children.Clear();
            int i = Drivs.FindIndex(x => x.ID_Driver == Selected.ID_Driver);
            PrepareView(i);
        }

        private void Manche_ExecuteAction(object sender, UC_V2_MancheGrid.DriverListEventArgs e)
        {
            // Only one action kind is handled, and it toggles: when a car popup is already shown,
            // the request clears it instead of adding another.
            if (e.Action == rr.Ft())
            {
                if (CarSet.Children.Count > 0)
                {
                    CarSet.Children.Clear();
                    return;
                }
                UC_CarPopup car = new UC_CarPopup(Drivs.Find(x => x.ID_Driver == e.DriverID), true);
                ((DockPanel)CarSet).Children.Add(car);
            }
        }

        private void PreviewTime(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            var regex = new Regex(rr.dR()); //regex that matches disallowed text
            e.Handled = regex.IsMatch(e.Text);
            // Each keystroke marks the text red as not yet accepted. UpdateTqual sets it back to
            // white once the text matches.
            TB_Tqual.Foreground = new SolidColorBrush(Color.FromRgb(255, 0, 0));
        }

        private void UpdateTqual(object sender, TextChangedEventArgs e)
        {
            // Returns early while Drivs is not yet assigned.
            if (Drivs == null) return;
            Changed = true;
            Regex regex = new Regex(rr.Ga());
            if (regex.IsMatch(TB_Tqual.Text))
            {
                // The driver is found through the ID shown in TB_ID, not through Selected.
                int row = Drivs.FindIndex(x => x.ID_Driver == int.Parse(TB_ID.Text));
                // The text is prefixed with a constant, parsed as a date, and its time of day is
                // stored in milliseconds. For example, 1:23.500 stores 83500.
                if (row >= 0)
                {
                    Drivs[row].Tqual = (int)((DateTime)Convert.ToDateTime(rr.GB() + TB_Tqual.Text)).TimeOfDay.TotalMilliseconds;
                }
                TB_Tqual.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
            }
        }
    }
}

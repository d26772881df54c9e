/*
 * An editing panel for one driver entered in a race shows and edits the qualifying time, sector
 * count, car, tag and starting lane, and writes accepted values back into the LocalList entry with
 * the same driver ID. The host must set LocalList before calling InitDrv. InitDrv binds the panel
 * to the driver, builds the car popup for the matching entry and defers lane colouring until the
 * UI is idle. The car and tag combo boxes add or remove an entry on Enter and save the car list or
 * the global driver list to XML under the driver folder. The constructor's mode chooses which
 * controls are shown or editable.
 */
using ArduinoUploader.Hardware;
using Hardware.Info;
using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Serialization;
using System.Windows.Threading;
using System.Linq;
using static NORRELIX.ENG_General;

namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per UC_DriverEdit.xaml
    /// </summary>
    public partial class UC_DriverEdit : UserControl
    {
        /// <summary>
        /// Shared race entries, looked up here by ID_Driver; the driver being edited must be
        /// present, because the index found is used directly.
        /// </summary>
        public List<DAT_Driver_in_Race> LocalList;
        /// <summary>
        /// Created in InitDrv; its ChangeDone event is wired to ClosePopup.
        /// </summary>
        private UC_CarPopup CarPopup;
        public DAT_Driver_in_Race LocDrv;

        /// <summary>
        /// Raised by the delete button; what deletion means is left to the subscriber.
        /// </summary>
        public event EventHandler DelDriver = null;
        /// <summary>
        /// The parameterless form uses mode 0, the admin layout.
        /// </summary>
        public UC_DriverEdit() : this(0) { }

        public UC_DriverEdit(int mode)
        {
            this.InitializeComponent();
            // Adds one item per entry in the lane rotation sequence; entries at or beyond
            // LaneNumber become pit items (see CreateItem).
            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneRotationSequence.Count; i++)
            {
                CBX_Lane.Items.Add(CreateItem(i));
            }
            CBX_Lane.SelectedIndex = 0;

            // Starts with the first lane colour until InitDrv or a session number recolours it.
            InternalGrid.Background = DAT_Global.General.ChangeColor(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[0], DAT_Global.CurrentSetting.Gradient);

            // Mode 1 locks the time and session and shows the end lane; modes 2 and 3 set up the
            // same layout, keeping the lap controls and hiding the lane picker.
            switch (mode)
            {
                case 0://admin
                    SectorGrid.Visibility = Visibility.Collapsed;
                    BTN_SaveLap.Visibility = Visibility.Collapsed;
                    LapGrid.Visibility = Visibility.Collapsed;
                    TB_EndLane.Visibility = Visibility.Collapsed;
                    break;
                case 1://replay, quali
                    BTN_Delete.IsEnabled = false;
                    TB_Session.IsEnabled = false;
                    TB_Tqual.IsEnabled = false;
                    CBX_Lane.Visibility = Visibility.Collapsed;
                    BTN_SaveLap.Visibility = Visibility.Collapsed;
                    TB_EndLane.Visibility = Visibility.Visible;
                    break;
                case 2://race
                    BTN_Delete.Visibility = Visibility.Collapsed;
                    TB_Session.IsEnabled = false;
                    // Unhooking the handler means session text no longer tints the background or
                    // resets to "0" in this mode.
                    TB_Session.TextChanged -= TB_Session_TextChanged;
                    CBX_Lane.Visibility = Visibility.Collapsed;
                    PrevLaps.Visibility = Visibility.Collapsed;
                    TB_EndLane.Visibility = Visibility.Collapsed;
                    break;
                case 3://test modify
                    BTN_Delete.Visibility = Visibility.Collapsed;
                    TB_Session.IsEnabled = false;
                    TB_Session.TextChanged -= TB_Session_TextChanged;
                    CBX_Lane.Visibility = Visibility.Collapsed;
                    PrevLaps.Visibility = Visibility.Collapsed;
                    TB_EndLane.Visibility = Visibility.Collapsed;
                    break;
            }

            TB_Offset.Text = "0";
        }

        public void InitDrv(DAT_Driver_in_Race drv, int lane, bool RCtrue)
        {
            LocDrv = drv;
            if (RCtrue)
            {
                CB_Tag.Visibility = Visibility.Visible;
                CB_Tag.Width = 90;
            }
            else
            {
                CB_Tag.Visibility = Visibility.Hidden;
                CB_Tag.Width = 0;
            }

            CB_Car.ItemsSource = DAT_Global.ElencoCar.Cars;
            // Yields -1 if no entry has this driver's ID.
            int index = LocalList.FindIndex(x => x.ID_Driver == LocDrv.ID_Driver);
            CarPopup = new UC_CarPopup(LocalList[index], false);
            CarPopup.ChangeDone += new EventHandler(ClosePopup);
            PopupGrid.Children.Add(CarPopup);

            // Bindings in the XAML read from the driver set here.
            DataContext = LocDrv;
            // Queued at ApplicationIdle, so it runs after pending dispatcher work of higher
            // priority, such as binding and rendering.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // For example, a Tqual of 83456 ms shows as "1:23.456".
                TB_Tqual.Text = TimeSpan.FromMilliseconds(LocDrv.Tqual).ToString("m\\:ss\\.fff");

                // A lane of -1 greys both the panel and the colour swatch and hides the end-lane
                // box.
                if (lane == -1)
                {
                    InternalGrid.Background = DAT_Global.General.ChangeColor("LightGray", DAT_Global.CurrentSetting.Gradient);
                    RCT_LaneColor.Fill = DAT_Global.General.ChangeColor("LightGray", DAT_Global.CurrentSetting.Gradient);
                    TB_EndLane.Visibility = Visibility.Collapsed;
                }
                else if (lane < DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
                {
                    // For example, lane 1 with four lane colours uses Color_Lane[1] and shows end
                    // lane "2". The selection comes from Starting_Lane, not from the lane
                    // argument.
                    RCT_LaneColor.Fill = DAT_Global.General.ChangeColor(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[lane % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count], DAT_Global.CurrentSetting.Gradient);
                    TB_EndLane.Text = (lane + 1).ToString();
                    CBX_Lane.SelectedIndex = LocDrv.Starting_Lane;
                }
                else
                {
                    // A lane at or past LaneNumber is a pit: it is drawn grey but its 1-based
                    // number is still shown.
                    RCT_LaneColor.Fill = DAT_Global.General.ChangeColor("LightGray", DAT_Global.CurrentSetting.Gradient);
                    TB_EndLane.Text = (lane + 1).ToString();
                }
            }), DispatcherPriority.ApplicationIdle);
        }

        private void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Blocks any typed text that contains a non-digit, so "7" passes and "a" is refused.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);

            // Red marks the sector count as not yet saved; VerifyAndSave turns it black again.
            if (((TextBox)sender).Name == TB_sector.Name)
            {
                TB_sector.Foreground = new SolidColorBrush(Color.FromRgb(255, 0, 0));
            }
        }

        private void PreviewTime(object sender, TextCompositionEventArgs e)
        {
            // Letters are refused while digits, ':' and '.' pass. The box turns red to mark the
            // time as unsaved.
            Regex regex = new Regex("[^0-5[:.0-9]+");
            e.Handled = regex.IsMatch(e.Text);

            TB_Tqual.Foreground = new SolidColorBrush(Color.FromRgb(255, 0, 0));
        }

        /// <summary>
        /// Each keystroke refreshes and opens the drop-down. Enter toggles the typed name: an
        /// existing car is removed after confirmation, a new one is added, and then the car list is
        /// saved.
        /// </summary>
        private void ConfirmEnterCar(object sender, TextCompositionEventArgs e)
        {
            CB_Car.Items.Refresh();
            CB_Car.IsDropDownOpen = true;
            if (e.Text.EndsWith("\r"))
            {
                if (CB_Car.Items.Contains(CB_Car.Text))
                {
                    if (System.Windows.MessageBoxResult.Yes == System.Windows.MessageBox.Show(DAT_Global.dict["CarDelete"].ToString() + "\n" + CB_Car.Text, "NORRELIX", MessageBoxButton.YesNo, MessageBoxImage.Warning))
                    {
                        DAT_Global.ElencoCar.Cars.Remove(CB_Car.Text);
                    }
                }
                else
                    DAT_Global.ElencoCar.Cars.Add(CB_Car.Text);

                CB_Car.Items.Refresh();
                // After a removal, IndexOf gives -1, which clears the selection.
                CB_Car.SelectedIndex = CB_Car.Items.IndexOf(CB_Car.Text);
                SaveCar();
            }
        }

        private void SaveCar()
        {
            ENG_Serialization s = new ENG_Serialization();
            try
            {
                // The file name comes from entry 8 of the Data settings; a failure is only logged
                // as "S_01".
                s.SaveXML<DAT_Car>(Path.Combine(DAT_Global.CurrentSetting.DriverFolder, DAT_Global.CurrentSetting.Data[8].Name + ".xml"), DAT_Global.ElencoCar);
                DAT_Global.Log.LogWrite("Car List Saved");
            }
            catch { DAT_Global.Log.LogWrite("S_01"); }
        }

        private void ConfirmEnterTag(object sender, TextCompositionEventArgs e)
        {
            // Uses the same digits-only filter as PreviewTextInput; tags live only in this combo's
            // items until UpdateAndSave copies them.
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);


            if (e.Text.EndsWith("\r"))
            {
                if (CB_Tag.Items.Contains(CB_Tag.Text))
                {
                    if (System.Windows.MessageBoxResult.Yes == System.Windows.MessageBox.Show(DAT_Global.dict["CarDelete"].ToString() + CB_Tag.Text, "NORRELIX", MessageBoxButton.YesNo, MessageBoxImage.Warning))
                    {
                        CB_Tag.Items.Remove(CB_Tag.Text);
                    }
                }
                else
                {
                    // "None" is seeded first, so it is always offered once tags exist.
                    if (CB_Tag.Items.Count == 0)
                        CB_Tag.Items.Add("None");
                    CB_Tag.Items.Add(CB_Tag.Text);
                }

                CB_Tag.Text = "None";
                // TB_ID must parse as a 16-bit integer, or Convert throws here.
                UpdateAndSave(Convert.ToInt16(TB_ID.Text));
            }
        }

        /// <summary>
        /// Replaces the tags of the first global driver with this ID by the combo's non-empty
        /// items, dropping duplicates. The whole driver list is then saved, even when no driver
        /// matched.
        /// </summary>
        private void UpdateAndSave(int ID)
        {
            foreach (DAT_Driver item in DAT_Global.ElencoDriver)
            {
                if (item.ID == ID)
                {
                    item.Tag.Clear();
                    foreach (string tmp in CB_Tag.Items)
                    {
                        if (tmp != String.Empty)
                        {
                            if (!item.Tag.Contains(tmp))
                                item.Tag.Add(tmp);
                        }
                    }
                    break;
                }
            }

            ENG_Serialization s = new ENG_Serialization();
            try
            {
                // Entry 12 of the Data settings names the file; a failure is only logged as
                // "S_02".
                s.SaveXML<List<DAT_Driver>>(Path.Combine(DAT_Global.CurrentSetting.DriverFolder, DAT_Global.CurrentSetting.Data[12].Name + ".xml"), DAT_Global.ElencoDriver);
                DAT_Global.Log.LogWrite("Driver List Saved");
            }
            catch { DAT_Global.Log.LogWrite("S_02"); }
        }

        private void BTN_Save_Click(object sender, RoutedEventArgs e)
        {
            VerifyAndSave();
        }

        /// <summary>
        /// Nothing is written back unless the time is valid; otherwise a warning is shown and the
        /// list is left unchanged.
        /// </summary>
        public void VerifyAndSave()
        {
            // The match is anchored and the dot is literal, so only a whole time passes. One or
            // two minute digits are accepted, so a time loaded in the m:ss.fff format can be
            // saved without editing.
            Regex regex = new Regex(@"^[0-5]?\d:[0-5]\d\.\d{3}$");
            if (regex.IsMatch(TB_Tqual.Text))
            {
                int index = LocalList.FindIndex(x => x.ID_Driver == int.Parse(TB_ID.Text));
                // The "00:" prefix reads the text as hours:minutes:seconds, so "1:23.456" becomes
                // 0 h 1 min 23.456 s, which is 83456 ms.
                LocalList[index].Tqual = (int)Convert.ToDateTime("00:" + TB_Tqual.Text).TimeOfDay.TotalMilliseconds;
                TB_Tqual.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
                // An empty sector box is treated as 0, so int.Parse gets a number.
                if (TB_sector.Text == string.Empty)
                    TB_sector.Text = "0";
                LocalList[index].Total_Sectors = int.Parse(TB_sector.Text);
                TB_sector.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));
                LocalList[index].Car = CB_Car.SelectedItem == null ? "None" : CB_Car.SelectedItem.ToString();
                // Only the selected tag is stored on the race entry, or "None" when nothing is
                // selected.
                LocalList[index].Tag = CB_Tag.SelectedItem == null ? "None" : CB_Tag.SelectedItem.ToString();
            }
            else
                System.Windows.MessageBox.Show(DAT_Global.dict["SaveErr"].ToString() + "\n" + this.TB_Name?.ToString(), "NORRELIX", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Re-enables the Config button, which stays disabled while the popup is open so the popup
        /// cannot be opened again on top of itself.
        /// </summary>
        private void ClosePopup(object sender, EventArgs e)
        {
            myPopup.IsOpen = false;
            BTN_Config.IsEnabled = true;
        }

        private void BTN_Config_Click(object sender, RoutedEventArgs e)
        {
            int index = LocalList.FindIndex(x => x.ID_Driver == int.Parse(TB_ID.Text));
            // With no car chosen, the first car is selected so that SelectedItem is not null when
            // it is read below. If the car list is empty, "None" is used.
            if (CB_Car.SelectedItem == null)
                CB_Car.SelectedIndex = 0;
            LocalList[index].Car = CB_Car.SelectedItem == null ? "None" : CB_Car.SelectedItem.ToString();

            // The popup is reloaded with the entry just updated, so it shows the current car.
            CarPopup.ReloadDriver(LocalList[index]);
            myPopup.IsOpen = true;
            BTN_Config.IsEnabled = false;
        }

        private void BTN_Delete_Click(object sender, RoutedEventArgs e)
        {
            DelDriver?.Invoke(this, e);
        }

        private void CBX_Lane_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // -1 occurs while CB_LaneReload clears the items.
            if (CBX_Lane.SelectedIndex < 0)
                return;
            if (CBX_Lane.SelectedIndex < DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
            {
                RCT_LaneColor.Fill = DAT_Global.General.ChangeColor(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[CBX_Lane.SelectedIndex % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count], DAT_Global.CurrentSetting.Gradient);
            }
            else
            {
                RCT_LaneColor.Fill = DAT_Global.General.ChangeColor("LightGray", DAT_Global.CurrentSetting.Gradient);
            }
        }

        /// <summary>
        /// Rebuilds the lane items from the current settings and restores the previous index. The
        /// selection is cleared first so the colour handler returns early during the rebuild.
        /// </summary>
        private void CB_LaneReload(object sender, EventArgs e)
        {
            int Idx = CBX_Lane.SelectedIndex;
            CBX_Lane.SelectedIndex = -1;
            CBX_Lane.Items.Clear();
            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneRotationSequence.Count; i++)
            {
                CBX_Lane.Items.Add(CreateItem(i));
            }
            CBX_Lane.SelectedIndex = Idx;
        }

        /// <summary>
        /// The brush in Tag is the item's colour. Lanes are 0-based but shown 1-based: with
        /// LaneNumber 4, index 0 becomes "Lane 1" and index 4 becomes a grey "Pit 5".
        /// </summary>
        public ComboBoxItem CreateItem(int lane)
        {
            ComboBoxItem cbi = new ComboBoxItem();
            SolidColorBrush tmp = new SolidColorBrush();

            if (lane < DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
            {
                tmp = new SolidColorBrush((Color)ColorConverter.ConvertFromString(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[lane % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count]));
                cbi.Content = "Lane " + (lane + 1).ToString();
            }
            else
            {
                tmp.Color = Color.FromRgb(100, 100, 100);
                cbi.Content = "Pit " + (lane + 1).ToString();
            }
            cbi.Tag = tmp;
            return cbi;
        }

        /// <summary>
        /// Tints the panel with three sine waves a third of a cycle apart at alpha 80. For session
        /// 0 this gives red 128, green 237 and blue 237. Non-numeric text resets the box to "0",
        /// which raises this handler again.
        /// </summary>
        private void TB_Session_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                int aux = Convert.ToInt32(TB_Session.Text);

                SolidColorBrush tmp = new SolidColorBrush();
                tmp.Color = Color.FromArgb(80,
                    (byte)((Math.Sin(aux * .8) * 127) + 128),
                    (byte)((Math.Sin((aux * .8) + Math.PI / 3) * 127) + 128),
                    (byte)((Math.Sin((aux * .8) + 2 * Math.PI / 3) * 127) + 128));

                InternalGrid.Background = tmp;
            }
            catch
            {
                TB_Session.Text = "0";
            }
        }

        /// <summary>
        /// Selecting on focus lets typing replace the whole value.
        /// </summary>
        private void SelectAllOnFocus(object sender, RoutedEventArgs e)
        {
            ((TextBox)sender).SelectAll();
        }

        public void Set_Order(int Ord)
        {
            // For example, Ord 3 names the button "Del3".
            this.BTN_Delete.Name = "Del" + Ord.ToString();
        }
    }
}

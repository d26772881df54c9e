/*
 * Edits one driver's row in a race list and writes the edits back to the shared LocalList entry
 * whose ID_Driver matches the row. The constructor fills the lane combo and shows or hides
 * controls by mode. InitDrv must then be called, after LocalList holds the driver, to bind the
 * row, build the car popup and, at idle priority, paint the lane colours. VerifyAndSave copies
 * time, sectors, car and tag into LocalList. Typing Enter in the car or tag combo adds or removes
 * an entry and saves CarList.xml or DriverList.xml in the driver folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per UC_DriverEdit.xaml
    /// </summary>
    public partial class UC_DriverEdit : UserControl
    {
        /// <summary>
        /// Every lookup by driver ID (InitDrv, VerifyAndSave, BTN_Config_Click) indexes this list
        /// directly, so the driver must be in it first; a missing ID gives index -1 and the indexer
        /// throws.
        /// </summary>
        public List<DAT_Driver_in_Race> LocalList = new List<DAT_Driver_in_Race>();

        /// <summary>
        /// Created once per InitDrv call and hosted in PopupGrid; its ChangeDone event closes the
        /// popup.
        /// </summary>
        UC_CarPopup CarPopup;
        /// <summary>
        /// Set by InitDrv and used as DataContext, so TB_ID and TB_sector bind to its ID_Driver and
        /// Total_Sectors.
        /// </summary>
        public DAT_Driver_in_Race LocDrv;

        /// <summary>
        /// Raised by the delete button with this control as sender, so the owner knows which row to
        /// drop.
        /// </summary>
        public event EventHandler DelDriver;

        public UC_DriverEdit() : this(0)
        {
        }

        /// <summary>
        /// Modes 2 and 3 hide the same controls and also detach the session handler, so session
        /// text no longer recolours the row; any other mode value leaves every control visible.
        /// </summary>
        public UC_DriverEdit(int mode)
        {
            InitializeComponent();

            //Inizializza CBX_Lane
            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneRotationSequence.Count; i++)
            {
                // One item per LaneRotationSequence entry; indices at or above LaneNumber become
                // grey no-lane items.
                CBX_Lane.Items.Add(CreateItem(i));
            }
            CBX_Lane.SelectedIndex = 0;

            // The first lane colour is only the starting background; InitDrv or a session change
            // can replace it.
            InternalGrid.Background = DAT_Global.General.ChangeColor(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[0], DAT_Global.CurrentSetting.Gradient);

            switch (mode)
            {
                case 0: //Storico
                    SectorGrid.Visibility = Visibility.Collapsed;
                    BTN_SaveLap.Visibility = Visibility.Collapsed;
                    LapGrid.Visibility = Visibility.Collapsed;
                    TB_EndLane.Visibility = Visibility.Collapsed;
                    break;

                case 1: //Centro Qualifiche
                    BTN_Delete.IsEnabled = false;
                    TB_Session.IsEnabled = false;
                    TB_Tqual.IsEnabled = false;
                    CBX_Lane.Visibility = Visibility.Collapsed;
                    BTN_SaveLap.Visibility = Visibility.Collapsed;
                    TB_EndLane.Visibility = Visibility.Visible;
                    break;

                case 2: //Simulazione Centro qualifiche
                    BTN_Delete.Visibility = Visibility.Collapsed;
                    TB_Session.IsEnabled = false;
                    TB_Session.TextChanged -= new TextChangedEventHandler(TB_Session_TextChanged);
                    CBX_Lane.Visibility = Visibility.Collapsed;
                    PrevLaps.Visibility = Visibility.Collapsed;
                    TB_EndLane.Visibility = Visibility.Collapsed;
                    break;

                case 3:
                    BTN_Delete.Visibility = Visibility.Collapsed;
                    TB_Session.IsEnabled = false;
                    TB_Session.TextChanged -= new TextChangedEventHandler(TB_Session_TextChanged);
                    CBX_Lane.Visibility = Visibility.Collapsed;
                    PrevLaps.Visibility = Visibility.Collapsed;
                    TB_EndLane.Visibility = Visibility.Collapsed;
                    break;
            }

            TB_Offset.Text = "0";
        }

        /// <summary>
        /// lane -1 means no lane, a lane below LaneNumber gets its lane colour, and anything else
        /// gets the no-data colour; RCtrue decides whether the tag combo is shown.
        /// </summary>
        public void InitDrv(DAT_Driver_in_Race drv, int lane, Boolean RCtrue)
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
                // Hidden still reserves layout space in the horizontal panel, so the width is also
                // set to zero to close the gap.
                CB_Tag.Width = 0;
            }

            CB_Car.ItemsSource = DAT_Global.ElencoCar.Cars;

            int SaveIndex = LocalList.FindIndex(x => x.ID_Driver == LocDrv.ID_Driver);
            CarPopup = new UC_CarPopup(LocalList[SaveIndex], false);
            CarPopup.ChangeDone += ClosePopup;
            PopupGrid.Children.Add(CarPopup);

            this.DataContext = LocDrv;

            // Queued at ApplicationIdle so it runs after pending bindings and layout, and its
            // values replace anything set before then.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Tqual is in milliseconds: 83450 gives "01:23.45"; mm is only the minutes
                // component, so hours are dropped.
                TB_Tqual.Text = (TimeSpan.FromMilliseconds((long)LocDrv.Tqual)).ToString(@"mm\:ss\.ff");
                switch (lane)
                {
                    case -1:
                        {
                            InternalGrid.Background = DAT_Global.General.ChangeColor(DAT_Global.INT_GLNodata, DAT_Global.CurrentSetting.Gradient);
                            RCT_LaneColor.Fill = DAT_Global.General.ChangeColor(DAT_Global.INT_GLNodata, DAT_Global.CurrentSetting.Gradient);
                            TB_EndLane.Visibility = Visibility.Collapsed;
                            break;
                        }


                    // Matches any lane below LaneNumber; the modulo reuses colours, so with 4
                    // colours lane 5 takes colour 1.
                    case var _ when lane < DAT_Global.CurrentSetting.RaceTrack.LaneNumber:
                        {
                            /* APPLICO COLORE CORSIA */
                            RCT_LaneColor.Fill = DAT_Global.General.ChangeColor(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[lane % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count], DAT_Global.CurrentSetting.Gradient);

                            TB_EndLane.Text = (lane + 1).ToString();

                            /* IMPOSTO SELEZIONE DELLA LANE PORT */
                            CBX_Lane.SelectedIndex = LocDrv.Starting_Lane;

                            break;
                        }
                    default:
                        {
                            RCT_LaneColor.Fill = DAT_Global.General.ChangeColor(DAT_Global.INT_GLNodata, DAT_Global.CurrentSetting.Gradient);
                            TB_EndLane.Text = (lane + 1).ToString();
                            break;
                        }
                }
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

        }

        /// <summary>
        /// Rejects any input holding a non-digit; TB_sector turns red on every keystroke, even a
        /// rejected one, until VerifyAndSave turns it black.
        /// </summary>
        private void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex(@"[^\d]+");
            // Set Handle property of KeyEventArgs to true
            // to mark the event as handled.
            e.Handled = regex.IsMatch(e.Text);

            if (((TextBox)sender).Name == "TB_sector")
                TB_sector.Foreground = new SolidColorBrush(Color.FromRgb(255, 0, 0));
        }

        /// <summary>
        /// Only characters are filtered here; the mm:ss.ff shape is checked in VerifyAndSave.
        /// </summary>
        private void PreviewTime(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex(@"[^\d\:\.]+");
            // Set Handle property of KeyEventArgs to true
            // to mark the event as handled.
            e.Handled = regex.IsMatch(e.Text);

            TB_Tqual.Foreground = new SolidColorBrush(Color.FromRgb(255, 0, 0));
        }

        /// <summary>
        /// Each keystroke re-reads the car list and opens the drop-down; input ending in
        /// Environment.NewLine toggles the typed name in ElencoCar.Cars and saves.
        /// </summary>
        private void ConfirmEnterCar(object sender, TextCompositionEventArgs e)
        {
            // Items.Refresh re-reads ItemsSource, so changes made directly to ElencoCar.Cars show
            // up.
            CB_Car.Items.Refresh();
            CB_Car.IsDropDownOpen = true;

            if (e.Text.EndsWith(Environment.NewLine))
            {

                // An exact match with an existing car leads to removal after confirmation;
                // otherwise the name is added, so duplicates are never added here.
                if (CB_Car.Items.Contains(CB_Car.Text))
                {
                    //Cancella
                    if (MessageBoxResult.Yes == MessageBox.Show(DAT_Global.dict[DAT_Global.COR_ConfirmRemove].ToString() + " - " + CB_Car.Text, DAT_Global.INT_Attention, MessageBoxButton.YesNo, MessageBoxImage.Warning))
                    {
                        DAT_Global.ElencoCar.Cars.Remove(CB_Car.Text);
                    }
                }
                else
                {
                    //Aggiungi
                    DAT_Global.ElencoCar.Cars.Add(CB_Car.Text);
                }

                //Aggiorna e salva
                CB_Car.Items.Refresh();
                // After a removal IndexOf returns -1 and nothing stays selected.
                CB_Car.SelectedIndex = CB_Car.Items.IndexOf(CB_Car.Text);
                SaveCar();
            }
        }

        /// <summary>
        /// Writes the whole ElencoCar to CarList.xml; a failure is only logged and the in-memory list
        /// keeps the change.
        /// </summary>
        private void SaveCar()
        {
            ENG_Serialization Save = new ENG_Serialization();
            try
            {
                Save.SaveXML<DAT_Car>(Path.Combine(DAT_Global.CurrentSetting.DriverFolder, "CarList.xml"), DAT_Global.ElencoCar);
                DAT_Global.Log.LogWrite("Car saved");
            }
            catch
            {
                DAT_Global.Log.LogWrite("Car not saved");
            }
        }

        /// <summary>
        /// Same digits-only filter as other fields; Enter toggles the typed tag in CB_Tag's own
        /// Items, then copies them to the driver record.
        /// </summary>
        private void ConfirmEnterTag(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex(@"[^\d]+");
            // Set Handle property of KeyEventArgs to true
            // to mark the event as handled.
            e.Handled = regex.IsMatch(e.Text);
            if (e.Text.EndsWith(Environment.NewLine))
            {
                if (CB_Tag.Items.Contains(CB_Tag.Text))
                {
                    //Cancella
                    if (MessageBoxResult.Yes == MessageBox.Show(DAT_Global.dict[DAT_Global.COR_ConfirmRemove].ToString() + CB_Tag.Text, DAT_Global.INT_Attention, MessageBoxButton.YesNo, MessageBoxImage.Warning))
                    {
                        CB_Tag.Items.Remove(CB_Tag.Text);
                    }
                }
                else
                {
                    //Aggiungi
                    if (CB_Tag.Items.Count == 0) //Se non ci sono tag inserisco l'empty di default
                    {
                        // The first real tag is preceded by EmptyConst so an empty choice stays
                        // selectable.
                        CB_Tag.Items.Add(DAT_Global.EmptyConst);
                    }
                    CB_Tag.Items.Add(CB_Tag.Text);

                }
                CB_Tag.Text = DAT_Global.EmptyConst;
                // The ID is read from the bound TB_ID text; Convert.ToInt16 limits it to the short
                // range.
                UpdateAndSave(Convert.ToInt16(TB_ID.Text));
            }
        }

        /// <summary>
        /// Replaces the Tag list of the first ElencoDriver entry with this ID by CB_Tag's items,
        /// skipping empty strings and duplicates, then saves the whole list; with no match the list
        /// is saved unchanged.
        /// </summary>
        private void UpdateAndSave(int ID)
        {
            foreach (DAT_Driver drv in DAT_Global.ElencoDriver)
            {
                if (drv.ID == ID)
                {
                    drv.Tag.Clear();
                    foreach (string tag in CB_Tag.Items)
                    {
                        if (tag != string.Empty && !drv.Tag.Contains(tag)) //Salva tutti i tag eccetto eventuali nulli
                        {
                            drv.Tag.Add(tag);
                        }
                    }
                    break;
                }
            }

            ENG_Serialization Save = new ENG_Serialization();
            try
            {
                Save.SaveXML<List<DAT_Driver>>(Path.Combine(DAT_Global.CurrentSetting.DriverFolder, "DriverList.xml"), DAT_Global.ElencoDriver);
                DAT_Global.Log.LogWrite("Driver saved");
            }
            catch
            {
                DAT_Global.Log.LogWrite("Driver not saved");
            }
        }

        private void BTN_Save_Click(object sender, RoutedEventArgs e)
        {
            VerifyAndSave();
        }

        /// <summary>
        /// Runs only when TB_Tqual starts with two-digit mm:ss.ff; otherwise a warning naming the
        /// driver is shown and nothing is written.
        /// </summary>
        public void VerifyAndSave()
        {
            Regex Time = new Regex(@"^[0-9]{2}\:[0-9]{2}\.[0-9]{2}");
            if (Time.IsMatch(TB_Tqual.Text))
            {
                int SaveIndex = LocalList.FindIndex(x => x.ID_Driver == int.Parse(TB_ID.Text));
                // Stores the parsed time of day as whole milliseconds, the unit InitDrv formats
                // back.
                LocalList[SaveIndex].Tqual = (int)TimeSpan.ParseExact(TB_Tqual.Text.Substring(0, 8), @"mm\:ss\.ff", CultureInfo.InvariantCulture).TotalMilliseconds;
                TB_Tqual.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));

                // An empty sector box becomes 0 so int.Parse cannot fail on it.
                if (TB_sector.Text == String.Empty)
                {
                    TB_sector.Text = "0";
                }
                LocalList[SaveIndex].Total_Sectors = int.Parse(TB_sector.Text);
                TB_sector.Foreground = new SolidColorBrush(Color.FromRgb(0, 0, 0));

                // Only a selected item is stored; typed text not in the list, or no selection,
                // stores EmptyConst.
                LocalList[SaveIndex].Car = CB_Car.SelectedItem == null ? DAT_Global.EmptyConst : CB_Car.SelectedItem.ToString(); ;
                LocalList[SaveIndex].Tag = CB_Tag.SelectedItem == null ? DAT_Global.EmptyConst : CB_Tag.SelectedItem.ToString();
            }
            else
            {
                MessageBox.Show(DAT_Global.dict[DAT_Global.COR_Time].ToString() + " " + TB_Name?.Text, DAT_Global.INT_Attention, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Handler for the popup's ChangeDone; re-enables the button that was disabled while the
        /// popup was open.
        /// </summary>
        void ClosePopup(object sender, EventArgs e)
        {
            myPopup.IsOpen = false;
            BTN_Config.IsEnabled = true;
        }

        /// <summary>
        /// Defaults to the first car when none is selected, stores it in LocalList, and reloads the
        /// popup with that entry before opening it.
        /// </summary>
        private void BTN_Config_Click(object sender, RoutedEventArgs e)
        {
            int SaveIndex = LocalList.FindIndex(x => x.ID_Driver == int.Parse(TB_ID.Text));

            if (CB_Car.SelectedItem == null)
            {
                CB_Car.SelectedIndex = 0;
            }
            LocalList[SaveIndex].Car = CB_Car.SelectedItem == null ? DAT_Global.EmptyConst : CB_Car.SelectedItem.ToString();

            CarPopup.ReloadDriver(LocalList[SaveIndex]);

            myPopup.IsOpen = true;
            BTN_Config.IsEnabled = false;
        }

        private void BTN_Delete_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            DelDriver?.Invoke(this, e);
        }

        /// <summary>
        /// SelectedIndex is -1 while CB_LaneReload clears the items, so that case is ignored.
        /// </summary>
        private void CBX_Lane_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CBX_Lane.SelectedIndex < 0)
                return;

            if (CBX_Lane.SelectedIndex < DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
                RCT_LaneColor.Fill = DAT_Global.General.ChangeColor(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[CBX_Lane.SelectedIndex % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count], DAT_Global.CurrentSetting.Gradient);
            else
                RCT_LaneColor.Fill = DAT_Global.General.ChangeColor(DAT_Global.INT_GLNodata, DAT_Global.CurrentSetting.Gradient);
        }

        /// <summary>
        /// Rebuilds the items each time the drop-down opens so changes to lanes or colours show,
        /// then restores the previous index; setting -1 first keeps the selection from pointing at
        /// cleared items.
        /// </summary>
        private void CB_LaneReload(object sender, EventArgs e)
        {
            int SelIDX = CBX_Lane.SelectedIndex;
            CBX_Lane.SelectedIndex = -1;
            //Refresh comboBox
            CBX_Lane.Items.Clear();
            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneRotationSequence.Count; i++)
            {
                CBX_Lane.Items.Add(CreateItem(i));
            }

            CBX_Lane.SelectedIndex = SelIDX;
        }
        /// <summary>
        /// With LaneNumber 4, lane 2 becomes Start plus "3" with colour Color_Lane[2 % count], and
        /// lane 5 becomes MnoLane plus "6" in grey; the brush is kept in Tag.
        /// </summary>
        public ComboBoxItem CreateItem(int lane)
        {
            ComboBoxItem CBX_I = new ComboBoxItem();
            SolidColorBrush SCB_I = new SolidColorBrush();
            if (lane < DAT_Global.CurrentSetting.RaceTrack.LaneNumber)
            {
                // ColorConverter parses the stored colour string and throws if it cannot be
                // parsed.
                SCB_I = new SolidColorBrush((Color)ColorConverter.ConvertFromString(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[lane % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count]));
                CBX_I.Content = DAT_Global.Start + ((lane) + 1).ToString();
            }
            else
            {
                SCB_I.Color = Color.FromRgb(100, 100, 100);
                CBX_I.Content = DAT_Global.MnoLane + (lane + 1).ToString();
            }
            CBX_I.Tag = SCB_I;

            return CBX_I;
        }

        /// <summary>
        /// Maps the session number to a colour with three sine waves offset by 0, π/3 and 2π/3, at
        /// 0.8 radians per session, so neighbouring sessions differ; each channel is sin*127+128
        /// cast to byte, with alpha 80. Session 0 gives ARGB(80,128,237,237).
        /// </summary>
        private void TB_Session_TextChanged(object sender, TextChangedEventArgs e)
        {
            /* COLORIAMO CORSIA */
            try
            {
                int tbsess = Convert.ToInt32(TB_Session.Text);
                SolidColorBrush SCB_Prev = new SolidColorBrush();
                SCB_Prev.Color = Color.FromArgb(80, (byte)((Math.Sin(tbsess * .8) * 127) + 128), (byte)((Math.Sin((tbsess * .8) + Math.PI / 3) * 127) + 128), (byte)((Math.Sin((tbsess * .8) + 2 * Math.PI / 3) * 127) + 128));
                InternalGrid.Background = SCB_Prev;
            }
            catch
            {
                // Non-numeric or out-of-range text is replaced by DAT_Global.SES, which raises
                // this handler again.
                TB_Session.Text = DAT_Global.SES;
            }
        }

        /// <summary>
        /// Bound to PreviewMouseUp on TB_sector, so a click selects the whole value and typing
        /// replaces it.
        /// </summary>
        private void SelectAllOnFocus(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).SelectAll();
        }

        /// <summary>
        /// Order 3 names the delete button DeleteDriver plus "3".
        /// </summary>
        public void Set_Order(int Ord)
        {
            BTN_Delete.Name = DAT_Global.DeleteDriver + Ord.ToString();
        }
    }
}

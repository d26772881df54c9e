/*
 * Edits a driver's car setup by binding the panel to a DAT_Driver_in_Race, and maintains the
 * shared maker, motor and mount lists in DAT_Global.ElencoCar. The constructor attaches those
 * lists to the combos, fills defaults for a driver with no car, then binds. Each combo's handler
 * adds or removes the typed entry and saves all lists through SaveCar. The car model is chosen in
 * an UpdateCar dialog placed beside its button.
 */
namespace NORRELIX
{
    public partial class UC_CarPopup
    {
        /// <summary>
        /// Also the DataContext, so the two-way bound fields write straight into this driver.
        /// </summary>
        private DAT_Driver_in_Race ThisPanelDrv;
        public event System.EventHandler ChangeDone;

        /// <summary>
        /// A driver with a null Car gets the first entry of each shared list, so each list needs at
        /// least one entry. Crown starts at 30 and Pignon at 10, written into the caller's drv
        /// itself.
        /// </summary>
        public UC_CarPopup(DAT_Driver_in_Race drv, bool HideOK)
        {
            InitializeComponent();
            ThisPanelDrv = drv;
            CB_Maker.ItemsSource = DAT_Global.ElencoCar.CarMakers;
            CB_Motor.ItemsSource = DAT_Global.ElencoCar.Motor;
            CB_Mount.ItemsSource = DAT_Global.ElencoCar.Motormount;
            if (drv.Car == null)
            {
                drv.Car = DAT_Global.ElencoCar.Cars[0];
                drv.CarMaker = DAT_Global.ElencoCar.CarMakers[0];
                drv.Motor = DAT_Global.ElencoCar.Motor[0];
                drv.MotorMount = DAT_Global.ElencoCar.Motormount[0];
                drv.Axel = it.rr.BL();
                drv.Crown = 30;
                drv.Pickup = it.rr.l();
                drv.Pignon = 10;
                drv.AntWheels = it.rr.fX();
                drv.PostWheels = it.rr.fx();
            }
            if (HideOK)
            {
                // Hidden keeps the OK cell's space in the grid.
                BTN_Cls.Visibility = System.Windows.Visibility.Hidden;
            }
            // Set last so the bindings first read the driver after the defaults.
            DataContext = ThisPanelDrv;
        }

        /// <summary>
        /// Applies no defaults, so a driver with a null Car is shown as it is.
        /// </summary>
        public void ReloadDriver(DAT_Driver_in_Race drv)
        {
            ThisPanelDrv = drv;
            DataContext = ThisPanelDrv;
        }

        private void BTN_Cls_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The local copy guards against a handler being removed between the check and the
            // call.
            var ev = ChangeDone;
            if (ev is not null)
            {
                ev(this, e);
            }
        }
        
        /// <summary>
        /// PreviewTextInput runs before the key reaches the box, so CB_Maker.Text lacks the
        /// character just typed. Input ending with the it.rr.dP() string commits. For example, with
        /// makers A and B, committing "C" adds C, while committing "B" removes B only after Yes.
        /// </summary>
        private void ConfirmEnterMaker(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            CB_Maker.Items.Refresh();
            CB_Maker.IsDropDownOpen = true;
            if (e.Text.EndsWith(it.rr.dP()))
            {
                // The entry is matched exactly, so an existing entry is offered for removal rather
                // than added twice.
                if (CB_Maker.Items.Contains(CB_Maker.Text))
                {
                    if (System.Windows.MessageBox.Show(DAT_Global.dict[it.rr.dp()].ToString() + it.rr.V() + CB_Maker.Text, it.rr.u(), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes)
                    {
                        DAT_Global.ElencoCar.CarMakers.Remove(CB_Maker.Text);
                    }
                }
                else
                {
                    DAT_Global.ElencoCar.CarMakers.Add(CB_Maker.Text);
                }
                CB_Maker.Items.Refresh();
                // After a removal IndexOf gives -1, which clears the selection.
                CB_Maker.SelectedIndex = CB_Maker.Items.IndexOf(CB_Maker.Text);
                // Runs after either branch, even when the removal was declined.
                SaveCar();
            }
        }

        /// <summary>
        /// Same steps as ConfirmEnterMaker, for CB_Motor and the Motor list.
        /// </summary>
        private void ConfirmEnterMotor(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            CB_Motor.Items.Refresh();
            CB_Motor.IsDropDownOpen = true;
            if (e.Text.EndsWith(it.rr.dP()))
            {
                if (CB_Motor.Items.Contains(CB_Motor.Text))
                {
                    if (System.Windows.MessageBox.Show(DAT_Global.dict[it.rr.dp()].ToString() + it.rr.V() + CB_Motor.Text, it.rr.u(), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes)
                    {
                        DAT_Global.ElencoCar.Motor.Remove(CB_Motor.Text);
                    }
                }
                else
                {
                    DAT_Global.ElencoCar.Motor.Add(CB_Motor.Text);
                }
                CB_Motor.Items.Refresh();
                CB_Motor.SelectedIndex = CB_Motor.Items.IndexOf(CB_Motor.Text);
                SaveCar();
            }
        }

        /// <summary>
        /// Same steps as ConfirmEnterMaker, for CB_Mount and the Motormount list.
        /// </summary>
        private void ConfirmEnterMount(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            CB_Mount.Items.Refresh();
            CB_Mount.IsDropDownOpen = true;
            if (e.Text.EndsWith(it.rr.dP()))
            {
                if (CB_Mount.Items.Contains(CB_Mount.Text))
                {
                    if (System.Windows.MessageBox.Show(DAT_Global.dict[it.rr.dp()].ToString() + it.rr.V() + CB_Mount.Text, it.rr.u(), System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) == System.Windows.MessageBoxResult.Yes)
                    {
                        DAT_Global.ElencoCar.Motormount.Remove(CB_Mount.Text);
                    }
                }
                else
                {
                    DAT_Global.ElencoCar.Motormount.Add(CB_Mount.Text);
                }
                CB_Mount.Items.Refresh();
                CB_Mount.SelectedIndex = CB_Mount.Items.IndexOf(CB_Mount.Text);
                SaveCar();
            }
        }

        /// <summary>
        /// Writes the whole ElencoCar object to the driver folder. Any exception is caught and only
        /// logged.
        /// </summary>
        private void SaveCar()
        {
            ENG_Serialization ser = new ENG_Serialization();
            try
            {
                ser.SaveXML<DAT_Car>(System.IO.Path.Combine(DAT_Global.CurrentSetting.DriverFolder, it.rr.DE()), DAT_Global.ElencoCar);
                DAT_Global.Log.LogWrite(it.rr.De());
            }
            catch
            {
                DAT_Global.Log.LogWrite(it.rr.DF());
            }
        }

        private void PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            System.Text.RegularExpressions.Regex Costrain = new System.Text.RegularExpressions.Regex(it.rr.@do());
            // Input matching the pattern is marked handled and never reaches the pinion or crown
            // box.
            e.Handled = Costrain.IsMatch(e.Text);
        }

        private void Edit_Car_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            System.Windows.Controls.Button b = sender as System.Windows.Controls.Button;
            if (b is null) return;
            var upd = new UpdateCar(ThisPanelDrv)
            {
                Owner = System.Windows.Window.GetWindow(this),
                WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
                SizeToContent = System.Windows.SizeToContent.WidthAndHeight,
                ResizeMode = System.Windows.ResizeMode.NoResize,
                WindowStyle = System.Windows.WindowStyle.None
            };
            var ptScreen = b.PointToScreen(new System.Windows.Point(0, 0));
            var dpi = System.Windows.Media.VisualTreeHelper.GetDpi(b);
            double dpiX = dpi.DpiScaleX, dpiY = dpi.DpiScaleY;
            // Laid out before showing, so the window already has its size when it is positioned.
            upd.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
            upd.Arrange(new System.Windows.Rect(upd.DesiredSize));
            upd.UpdateLayout();
            // PointToScreen gives device pixels, and Left and Top use device-independent units. At
            // 150% scaling, a button at (300, 200) puts the dialog at Left 205 and Top about 113.
            upd.Left = ptScreen.X / dpiX + 5;
            upd.Top = ptScreen.Y / dpiY - 20;
            bool? result = upd.ShowDialog();
            // Only true refreshes the box; false or null leaves it unchanged.
            if (result == true)
            {
                TB_Car.Text = ThisPanelDrv.Car;
            }
        }
    }
}

/*
 * Lets the user choose a car for one driver in the race, either from the shared car list or by
 * typing a new name. The constructor fills the list box from DAT_Global.ElencoCar.Cars and puts
 * the driver's current car in the text box. Typing filters the list. The OK button, a click in the
 * list and a typed SR.F marker all lead to CheckAndCLose, which writes Driver.Car, saves any new
 * name to the shared list and closes with DialogResult true.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace NORRELIX
{
    public partial class UpdateCar : Window
    {
        /// <summary>
        /// Driver.Car is the dialog's only output besides DialogResult.
        /// </summary>
        private DAT_Driver_in_Race Driver { get; set; }

        public UpdateCar() : this(new DAT_Driver_in_Race()) { }

        public UpdateCar(DAT_Driver_in_Race drv)
        {
            InitializeComponent();
            Driver = drv;
            DataContext = Driver;

            foreach (string s in DAT_Global.ElencoCar.Cars)
            {
                LsB_Elenco.Items.Add(s);
            }

            TB_T.Text = Driver.Car;

            // Focus waits until Loaded and then until Input priority, so the window can take input
            // first; the whole text is then selected and typing replaces the current car.
            Loaded += (_, __) =>
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                {
                    TB_T.Focus();
                    TB_T.SelectAll();
                }));
            };
        }
        private void CheckAndCLose()
        {
            // Blank input does not close the dialog: the box is refilled with SR.H and stays open.
            if (string.IsNullOrWhiteSpace(TB_T.Text))
            {
                TB_T.Text = SR.H;
                return;
            }

            // A name already in the list only updates the driver, and nothing is written to disk.
            if (DAT_Global.ElencoCar.Cars.Contains(TB_T.Text))
            {
                Driver.Car = TB_T.Text;
            }
            else
            {
                ENG_Serialization Tool = new ENG_Serialization();
                // The new name goes into the shared list before SaveXML runs, so the file written
                // under DriverFolder includes it.
                DAT_Global.ElencoCar.Cars.Add(TB_T.Text);
                Driver.Car = TB_T.Text;
                Tool.SaveXML<DAT_Car>(Path.Combine(DAT_Global.CurrentSetting.DriverFolder, SR.DE), DAT_Global.ElencoCar);
                DAT_Global.Log.LogWrite(SR.De);
            }

            // Setting DialogResult closes a window shown with ShowDialog and returns true to the
            // caller.
            DialogResult = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            CheckAndCLose();
        }

        private void VerifyEnter(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // Guards against the handler running before the list box exists.
            if (LsB_Elenco == null) return;
            if (LsB_Elenco.Items == null) return;

            // Text ending in SR.F acts as a confirm key: the marker is replaced with SR.h and the
            // dialog completes with the remaining text.
            if (TB_T.Text.EndsWith(SR.F))
            {
                TB_T.Text = TB_T.Text.Replace(SR.F, SR.h);
                CheckAndCLose();
            }

            // The filter trims the typed text and ignores case: typing " FER " keeps every car
            // whose lower-cased name contains "fer".
            if (!string.IsNullOrWhiteSpace(TB_T.Text))
            {
                LsB_Elenco.Items.Clear();
                foreach (string l in DAT_Global.ElencoCar.Cars)
                {
                    if (l.ToLower().Contains(TB_T.Text.Trim().ToLower()))
                    {
                        LsB_Elenco.Items.Add(l);
                    }
                }
            }
            else if (string.IsNullOrWhiteSpace(TB_T.Text))
            {
                LsB_Elenco.Items.Clear();
                foreach (string l in DAT_Global.ElencoCar.Cars)
                {
                    LsB_Elenco.Items.Add(l);
                }
            }
        }

        /// <summary>
        /// This handler is wired to MouseLeftButtonUp, so releasing a single click picks the car;
        /// with nothing selected the text becomes null, which CheckAndCLose treats as blank.
        /// </summary>
        private void LV_Car_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            TB_T.Text = LsB_Elenco.SelectedItem as string;
            CheckAndCLose();
        }
    }
}

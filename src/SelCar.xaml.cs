/*
 * Lets the user choose or type a car name for one driver in a race and writes it back to that
 * driver when the choice is confirmed. The text box filters the car list as the user types. A
 * trailing separator, a double-click on the list or the close button all lead to one confirm
 * routine. That routine stores an unknown name in the shared car list, saves the whole list to XML
 * and then closes the dialog.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static NORRELIX.DAT_Global;
using ColorPicker.Models;
using static NORRELIX.ENG_Serialization;

namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per SelCar.xaml
    /// </summary>
    public partial class UpdateCar : Window
    {
        /// <summary>
        /// Driver entry being edited; its Car is changed only when a name is confirmed, so
        /// cancelling leaves the previous value.
        /// </summary>
        private DAT_Driver_in_Race Driver { get; set; }
        /// <summary>
        /// Opens the dialog on a fresh driver entry, so the confirmed name goes nowhere outside the
        /// window.
        /// </summary>
        public UpdateCar() :
            this(new DAT_Driver_in_Race())
        {
        }

        public UpdateCar(DAT_Driver_in_Race drv)
        {
            this.InitializeComponent();
            Driver = drv;
            
            this.DataContext = Driver;

            // Fills the list with every known car before any filter is applied.
            foreach (string car in DAT_Global.ElencoCar.Cars)
            {
                LsB_Elenco.Items.Add(car);
            };

            TB_T.Text = Driver.Car;

            // Focus and select-all are queued at Input priority after Loaded, so the text box is
            // ready to take them; typing then replaces the current car name at once.
            this.Loaded += (_,__) => this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() => {
                TB_T.Focus();
                TB_T.SelectAll();
            }));
        }

        /// <summary>
        /// Confirms the typed name. On blank text it only puts in the default name and keeps the
        /// window open, so a second confirm is needed to accept it.
        /// </summary>
        private void CheckAndCLose()
        {
            // Se il testo è vuoto, non chiudiamo la finestra e proponiamo il nome predefinito.
            if (string.IsNullOrWhiteSpace(TB_T.Text))
            {
                TB_T.Text = DAT_Global.CurrentSetting.EmptyCarNameDefault;
                return;
            }

            if(DAT_Global.ElencoCar.Cars.Contains(TB_T.Text))
            {
                Driver.Car = TB_T.Text;
            }
            else
            {
                ENG_Serialization ser = new ENG_Serialization();
                DAT_Global.ElencoCar.Cars.Add(TB_T.Text);
                Driver.Car = TB_T.Text;
                // The whole shared car list is written to disk, not only the new name, so the file
                // always mirrors the in-memory list.
                ser.SaveXML<DAT_Car>(Path.Combine(DAT_Global.CurrentSetting.DriverFolder, Ssi.Xml), DAT_Global.ElencoCar);
                DAT_Global.Log.LogWrite(Ssi.Sal);
            }


            // Setting DialogResult closes a window opened with ShowDialog and reports acceptance
            // to the caller.
            this.DialogResult = true;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            CheckAndCLose();
        }

        private void VerifyEnter(object sender, TextChangedEventArgs e)
        {
            // The handler can run while the window is still being built, before the list is
            // available, so it leaves early then.
            if(LsB_Elenco == null)
            {
                return;
            }

            if(LsB_Elenco.Items == null)
            {
                return;
            }

            if(TB_T.Text.EndsWith(Ssi.Virgola))
            {
                // Setting Text here raises this handler again with the cleaned text before
                // confirming. For example, typing "Ferrari" followed by the separator confirms
                // "Ferrari".
                TB_T.Text = TB_T.Text.Replace(Ssi.Virgola, Ssi.Vuoto);
                CheckAndCLose();
            }

            if (!string.IsNullOrWhiteSpace(TB_T.Text))
            {
                // Carichiamo le auto che contengono la stringa di ricerca
                LsB_Elenco.Items.Clear();
                foreach (string car in DAT_Global.ElencoCar.Cars)
                {
                    // Case-insensitive substring match on the trimmed input; for example " fer "
                    // matches "Ferrari".
                    if(car.ToLower().Contains(TB_T.Text.Trim().ToLower()))
                    {
                       LsB_Elenco.Items.Add(car);
                    }
                };
            }
            else if(string.IsNullOrWhiteSpace(TB_T.Text))
            {
                // Carichiamo tutte le auto
                LsB_Elenco.Items.Clear();
                foreach (string car in DAT_Global.ElencoCar.Cars)
                {
                    LsB_Elenco.Items.Add(car);
                };
            }
            
        }

        /// <summary>
        /// Copying the selection into the text box also refilters the list through the TextChanged
        /// handler before the name is confirmed.
        /// </summary>
        private void LV_Car_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Usiamo l'auto selezionata nell'elenco
            TB_T.Text = (LsB_Elenco.SelectedItem as string);
            CheckAndCLose();
        }
    }
    

}

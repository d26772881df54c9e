/*
 * Lets the user pick a serial port and a lane number for one timing module, and writes both
 * straight into the shared settings. The module's slot in COM_LIST and ModuleLanes comes from the
 * number after the last '_' in the control's Name (DRONE_n, AUX_n, PMeter_n, NORRELIX_n, DS_n), and
 * it stays 0 when that parse fails. Init fills the port list first and then selects the saved
 * values. Those assignments raise the selection and text handlers, which write the values back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using FluentFTP.Helpers;

namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per UC_V2_AddCom.xaml
    /// </summary>
    public partial class UC_V2_AddCom : UserControl
    {
        public UC_V2_AddCom()
        {
            InitializeComponent();
        }

        public void Init()
        {

            Dispatcher.Invoke(() =>
            {
                // The list must be filled before the Contains check below, or the saved port could
                // never be found.
                CB_Com_drop(this, null);
            }, System.Windows.Threading.DispatcherPriority.Normal);

            Int16 index;

            // Selezione COM
            if (this.Name.Contains("DRONE_"))
            {
                Int16.TryParse(Name.RemovePrefix("DRONE_"), out index);
            }
            else if (this.Name.Contains("AUX_"))
            {
                Int16.TryParse(Name.RemovePrefix("AUX_"), out index);
            }
            else
            {
                Int16.TryParse(Name.Substring(Name.LastIndexOf('_') + 1), out index);
            }

            if (CBX_COM_Port.Items.Contains(DAT_Global.CurrentSetting.COM_LIST[index]))
            {
                CBX_COM_Port.SelectedItem = DAT_Global.CurrentSetting.COM_LIST[index];
            }
            else
            {
                // A saved port that is no longer present falls back to the leading no-port entry,
                // and the selection handler then stores it.rr.l() in COM_LIST.
                CBX_COM_Port.SelectedIndex = 0;
            }
            TB_LANE.Text = DAT_Global.CurrentSetting.ModuleLanes[index].ToString();
        }

        /// <summary>
        /// Verifica la comunicazione con il modulo sulla COM selezionata
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BTN_Test_Click(object sender, RoutedEventArgs e)
        {
            // Sends a test to the module on the selected port and shows an error only when TestCom
            // returns false.
            if (!DAT_Global.SRSsys.TestCom(CBX_COM_Port.SelectedItem.ToString()))
            {
                MessageBox.Show("Comando di test non raggiungibile. Verifica il funzionamento del Modulo e che sia collegato alla porta correta", "Errore", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CB_Com_drop(object sender, EventArgs e)
        {            
            List<string> ports = new List<string>();
            // The first entry, the it.rr.l() marker that InitCom skips, stands for no port and is the
            // fallback selection in Init.
            ports.Add(it.rr.l());
            ports.AddRange(System.IO.Ports.SerialPort.GetPortNames());         

            CBX_COM_Port.ItemsSource = ports;
        }

        private void CB_Com_Chenge(object sender, SelectionChangedEventArgs e)
        {
            ComboBox cb = sender as ComboBox;

            Int16 index;
            // Selezione COM
            if (this.Name.Contains("DRONE_"))
            {
                Int16.TryParse(Name.RemovePrefix("DRONE_"), out index);
            }
            else if (this.Name.Contains("AUX_"))
            {
                Int16.TryParse(Name.RemovePrefix("AUX_"), out index);
            }
            else
            {
                Int16.TryParse(Name.Substring(Name.LastIndexOf('_') + 1), out index);
            }

            if (cb.SelectedValue == null)
            {
                return;
            }
            DAT_Global.CurrentSetting.COM_LIST[index] = cb.SelectedValue.ToString();
        }

        private void Module_tChanged(object sender, TextChangedEventArgs e)
        {
            Int16 index;
            // Selezione COM
            if (this.Name.Contains("DRONE_"))
            {
                Int16.TryParse(Name.RemovePrefix("DRONE_"), out index);
            }
            else if (this.Name.Contains("AUX_"))
            {
                Int16.TryParse(Name.RemovePrefix("AUX_"), out index);
            }
            else
            {
                Int16.TryParse(Name.Substring(Name.LastIndexOf('_') + 1), out index);
            }

            // Text that does not parse, such as an empty box, leaves the stored lane unchanged.
            if (Int16.TryParse(TB_LANE.Text, out Int16 lane))
            {
                DAT_Global.CurrentSetting.ModuleLanes[index] = lane;
            }
        }

        private void SelectAllOnFocus(object sender, MouseButtonEventArgs e)
        {
            (sender as TextBox).SelectAll();
        }

        /// <summary>
        /// Rejects any typed input that contains a non-digit, so "7" is accepted and "a" or "-" is
        /// discarded.
        /// </summary>
        private void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }
    }
}

/*
 * Lets the user pick a serial port and a lane count for one numbered slot in the shared settings
 * (CurrentSetting.COM_LIST and CurrentSetting.ModuleLanes). The slot number comes from the
 * control's own Name after removing the ADDCOM_SUB_C, ADDCOM_BAC_C or ADDCOM_C prefix, so
 * ADDCOM_SUB_C2 maps to slot 2. Init must run first: it fills the port list, then shows the stored
 * values. The change handlers write each new choice straight back into the shared arrays.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using FluentFTP.Helpers;
using static NORRELIX.DAT_Global;

namespace NORRELIX
{
    /// <summary>
    /// Interaction logic for UC_V2_AddCom.xaml
    /// </summary>
    public partial class UC_V2_AddCom : UserControl
    {
        public UC_V2_AddCom()
        {
            InitializeComponent();
        }
        public void Init()
        {
            // Dispatcher.Invoke runs the refresh synchronously, so ItemsSource is filled before
            // the stored port is looked up below.
            this.Dispatcher.Invoke(() =>
            {
                CB_Com_drop(this, null);
            },System.Windows.Threading.DispatcherPriority.Normal);
          
            short index;
            // "SUB" is tested before "BAC". If parsing fails, TryParse leaves index at 0, so a
            // badly named control reads and writes slot 0.
            if (this.Name.Contains("SUB"))
            {
                short.TryParse(this.Name.RemovePrefix("ADDCOM_SUB_C"), out index);
            }
            else if (this.Name.Contains("BAC"))
            {
                short.TryParse(this.Name.RemovePrefix("ADDCOM_BAC_C"), out index);
            }
            else
            {
                short.TryParse(this.Name.RemovePrefix("ADDCOM_C"), out index);
            }
            if(CBX_COM_Port.Items.Contains(DAT_Global.CurrentSetting.COM_LIST[index]))
            {
                CBX_COM_Port.SelectedItem = DAT_Global.CurrentSetting.COM_LIST[index];
            }
            else
            {
                // Index 0 is always the NIL entry added by CB_Com_drop, so a port that is no
                // longer present shows as NIL.
                CBX_COM_Port.SelectedIndex = 0;
            }
            TB_LANE.Text = CurrentSetting.ModuleLanes[index].ToString();
        }

        private void BTN_Test_Click(object sender, RoutedEventArgs e)
        {
            // The selected item's text, such as a port name from GetPortNames, is passed to
            // TestCom. A false result only shows an error box and changes no setting.
            if (!DAT_Global.SRSsys.TestCom(CBX_COM_Port.SelectedItem.ToString()))
            {
                MessageBox.Show(StringTable.CONNECTION_FAIL, StringTable.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CB_Com_drop(object sender, EventArgs e)
        {
            // The list is rebuilt on every call, with NIL first and then the ports present right
            // now.
            List<string> cbxitem = new List<string>();
            cbxitem.Add(StringTable.NIL);    
            cbxitem.AddRange(SerialPort.GetPortNames());
            CBX_COM_Port.ItemsSource = cbxitem;
        }
        private void CB_Com_Chenge(object sender, SelectionChangedEventArgs e)
        {
            var combo = sender as ComboBox;
            short index;
            if (this.Name.Contains("SUB"))
            {
                short.TryParse(this.Name.RemovePrefix("ADDCOM_SUB_C"), out index);
            }
            else if (this.Name.Contains("BAC"))
            {
                short.TryParse(this.Name.RemovePrefix("ADDCOM_BAC_C"), out index);
            }
            else
            {
                short.TryParse(this.Name.RemovePrefix("ADDCOM_C"), out index);
            }
            // A null selection, which can happen while ItemsSource is replaced, is ignored and
            // leaves the stored port as it was.
            if (combo.SelectedValue == null)
                return;
            CurrentSetting.COM_LIST[index] = combo.SelectedValue.ToString();
        }
        private void Module_tChanged(object sender, TextChangedEventArgs e)
        {

            short index;
            if (this.Name.Contains("SUB"))
            {
                short.TryParse(this.Name.RemovePrefix("ADDCOM_SUB_C"), out index);
            }
            else if (this.Name.Contains("BAC"))
            {
                short.TryParse(this.Name.RemovePrefix("ADDCOM_BAC_C"), out index);
            }
            else
            {
                short.TryParse(this.Name.RemovePrefix("ADDCOM_C"), out index);
            }
            // Empty text or a value above 32767 fails to parse, so the last valid lane count is
            // kept.
            if (short.TryParse(TB_LANE.Text, out short lanes))
            {
                CurrentSetting.ModuleLanes[index] = lanes;
            }
        }

        private void SelectAllOnFocus(object sender, MouseButtonEventArgs e)
        {
            var text = sender as TextBox;
            text.SelectAll();
        }
        private void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typed text that contains any non-digit is rejected whole, so "5" passes but "5a" is
            // dropped.
            var regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }
    }
}

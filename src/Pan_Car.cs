/*
 * Edits four string lists of the shared catalogue in DAT_Global.ElencoCar: car names, makers,
 * motors and motor mounts. Each list has a search box, a ListBox bound to a private copy, add and
 * remove buttons, and a double-click that copies the selected entry into the box. Typing filters
 * the copy by trimmed, case-insensitive substring. Add and remove change the catalogue list itself
 * and then rebuild the copy through the same filter handler. Closing writes the whole catalogue to
 * one file under the driver folder before the window closes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Ookii.Dialogs.Wpf;

namespace NORRELIX
{
    public partial class Pan_Car : System.Windows.Controls.UserControl
    {
        private DockPanel Reference_Dock;
        /// <summary>
        /// Display copies of the catalogue lists, one per ListBox. The filter handlers clear and
        /// refill these copies, so the lists in DAT_Global.ElencoCar are never emptied by
        /// filtering.
        /// </summary>
        private List<string> Filtered = new List<string>();
        private List<string> FilterMan = new List<string>();
        private List<string> FilterMot = new List<string>();
        private List<string> FilterMount = new List<string>();

        public Pan_Car(ref DockPanel Parent_Dock)
        {
            InitializeComponent();
            Reference_Dock = Parent_Dock;

            // Each catalogue list is copied here instead of being bound directly. This is what
            // lets the later Clear calls touch only the view.
            foreach (string nm in DAT_Global.ElencoCar.Cars)
            {
                Filtered.Add(nm);
            }
            LsB_Elenco.ItemsSource = Filtered;

            foreach (string man in DAT_Global.ElencoCar.CarMakers)
            {
                FilterMan.Add(man);
            }
            LsB_Man_list.ItemsSource = FilterMan;

            foreach (string mot in DAT_Global.ElencoCar.Motor)
            {
                FilterMot.Add(mot);
            }
            LsB_Mot_list.ItemsSource = FilterMot;

            foreach (string mnt in DAT_Global.ElencoCar.Motormount)
            {
                FilterMount.Add(mnt);
            }
            LsB_Mount_list.ItemsSource = FilterMount;
        }

        /// <summary>
        /// Saves the whole catalogue (cars, makers, motors, mounts) in one file. If saving fails,
        /// the failure is logged and shown, and the window still closes.
        /// </summary>
        private void BTN_Close_Click(object sender, RoutedEventArgs e)
        {
            ENG_Serialization Serial = new ENG_Serialization();
            try
            {
                // The path joins DriverFolder with the value of ia.qr.BK(). The same DAT_Car
                // instance the panel edits is written, so every add and remove made since the
                // panel opened reaches the file only at this point.
                Serial.SaveXML<DAT_Car>(Path.Combine(DAT_Global.CurrentSetting.DriverFolder,ia.qr.BK()) , DAT_Global.ElencoCar);
                DAT_Global.Log.LogWrite(ia.qr.Bk());
            }
            catch
            {
                DAT_Global.Log.LogWrite(ia.qr.BL());
                MessageBox.Show(ia.qr.BL(), ia.qr.f(), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            Window.GetWindow(this).Close();
            GC.SuppressFinalize(this);
        }

        private void Window_resize(object sender, RoutedEventArgs e)
        {
            Window win = Window.GetWindow(this);
            // Toggles between maximized and normal. A minimized window does not count as
            // maximized, so it becomes maximized.
            if (win.WindowState == WindowState.Maximized)
            {
                win.WindowState = WindowState.Normal;
            }
            else
            {
                win.WindowState = WindowState.Maximized;
            }
        }

        private void Window_Iconize_Click(object sender, RoutedEventArgs e)
        {
            Window win = Window.GetWindow(this);
            win.WindowState = WindowState.Minimized;
        }

        private void TxtNameSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(txtNameSearch.Text))
            {
                // The list is rebuilt from the full catalogue on every change, so the result never
                // depends on the previous query.
                Filtered.Clear();
                foreach (string nm in DAT_Global.ElencoCar.Cars)
                {
                    // Both sides are trimmed and lower-cased, and the query may appear anywhere in
                    // the name. For example, the query " pun " matches "Fiat Punto".
                    if (nm.Trim().ToLower().Contains(txtNameSearch.Text.Trim().ToLower()))
                    {
                        Filtered.Add(nm);
                    }
                }
            }
            else if (string.IsNullOrWhiteSpace(txtNameSearch.Text))
            {
                // An empty or whitespace-only query restores every catalogue entry in stored
                // order.
                Filtered.Clear();
                foreach (string nm in DAT_Global.ElencoCar.Cars)
                {
                    Filtered.Add(nm);
                }
            }
            // This refresh is needed because the bound List<string> raises no change
            // notifications. Without it, the ListBox keeps showing the previous items.
            LsB_Elenco.Items.Refresh();
        }

        public string Format_date(string current)
        {
            // Only a one-character value gets the ia.qr.m() value put in front of it. Values of
            // two or more characters, and empty strings, come back unchanged. A null input throws
            // at Length.
            if (current.Length == 1)
            {
                current = ia.qr.m() + current;
            }

            return current;
        }

        private void LV_Car_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (LsB_Elenco.SelectedItem == null) return;
            // Copying the selection into the search box also raises TextChanged. That narrows the
            // list to the entries that contain the selected name.
            txtNameSearch.Text = LsB_Elenco.SelectedItem.ToString();
        }

        private void BTN_Add_Click(object sender, RoutedEventArgs e)
        {
            bool IsNew = true;
            if (txtNameSearch.Text.Length > 0)
            {
                foreach (string nm in DAT_Global.ElencoCar.Cars)
                {
                    // An entry counts as already present when any stored name contains the typed
                    // text, trimmed and case-insensitive. For example, with "Fiat Punto" stored,
                    // typing "punto" adds nothing, while "Panda" is added exactly as typed, spaces
                    // included.
                    if (nm.Trim().ToLower().Contains(txtNameSearch.Text.Trim().ToLower()))
                    {
                        IsNew = false;
                    }
                }

                if (IsNew == true)
                {
                    DAT_Global.ElencoCar.Cars.Add(txtNameSearch.Text);
                }

                // Invoke called from the UI thread runs the delegate at once. The filter handler
                // never reads its event arguments, so passing null is harmless here. The list then
                // shows the new entry under the current query.
                Dispatcher.Invoke(() =>
                {
                    TxtNameSearch_TextChanged(this, null);
                },
            DispatcherPriority.Normal);
            } else
            {
                MessageBox.Show(ia.qr.cR(), ia.qr.f(), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BTN_Sub_Click(object sender, RoutedEventArgs e)
        {
            // Removal needs an exact, case-sensitive match of the whole text, unlike the substring
            // rule used for adding. Only the first matching occurrence is removed.
            if (DAT_Global.ElencoCar.Cars.IndexOf(txtNameSearch.Text) >= 0)
            {
                DAT_Global.ElencoCar.Cars.RemoveAt(DAT_Global.ElencoCar.Cars.IndexOf(txtNameSearch.Text));
                // Assigning Text raises TextChanged when the value differs. That rebuilds the
                // filtered list without the removed entry.
                txtNameSearch.Text = ia.qr.b();
            }
        }

        /// <summary>
        /// This is the car-name filter applied to CarMakers and FilterMan: trimmed, lower-case
        /// substring match, or the full list on a blank query.
        /// </summary>
        private void txtManSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(txtManSearch.Text))
            {
                FilterMan.Clear();
                foreach (string nm in DAT_Global.ElencoCar.CarMakers)
                {
                    if (nm.Trim().ToLower().Contains(txtManSearch.Text.Trim().ToLower()))
                    {
                        FilterMan.Add(nm);
                    }
                }
            }
            else if (string.IsNullOrWhiteSpace(txtManSearch.Text))
            {
                FilterMan.Clear();
                foreach (string nm in DAT_Global.ElencoCar.CarMakers)
                {
                    FilterMan.Add(nm);
                }
            }
            LsB_Man_list.Items.Refresh();
        }

        private void BTN_Add_Man_Click(object sender, RoutedEventArgs e)
        {
            bool IsNew = true;
            if (txtManSearch.Text.Length > 0)
            {
                foreach (string nm in DAT_Global.ElencoCar.CarMakers)
                {
                    // Same substring presence rule as for car names. A typed maker that occurs
                    // inside any stored maker is not added.
                    if (nm.Trim().ToLower().Contains(txtManSearch.Text.Trim().ToLower()))
                    {
                        IsNew = false;
                    }
                }

                if (IsNew == true)
                {
                    DAT_Global.ElencoCar.CarMakers.Add(txtManSearch.Text);
                }

                Dispatcher.Invoke(() =>
                {
                    txtManSearch_TextChanged(this, null);
                },
            DispatcherPriority.Normal);
            }
            else
            {
                MessageBox.Show(ia.qr.cR(), ia.qr.f(), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BTN_Sub_Man_Click(object sender, RoutedEventArgs e)
        {
            // This is an exact-match removal of the first equal maker. Clearing the box afterwards
            // refreshes the maker list through TextChanged.
            if (DAT_Global.ElencoCar.CarMakers.IndexOf(txtManSearch.Text) >= 0)
            {
                DAT_Global.ElencoCar.CarMakers.RemoveAt(DAT_Global.ElencoCar.CarMakers.IndexOf(txtManSearch.Text));
                txtManSearch.Text = ia.qr.b();
            }
        }

        private void LV_Man_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (LsB_Man_list.SelectedItem == null) return;
            txtManSearch.Text = LsB_Man_list.SelectedItem.ToString();
        }

        /// <summary>
        /// This is the car-name filter applied to the Motor list and FilterMot.
        /// </summary>
        private void txtMotSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(txtMotSearch.Text))
            {
                FilterMot.Clear();
                foreach (string nm in DAT_Global.ElencoCar.Motor)
                {
                    if (nm.Trim().ToLower().Contains(txtMotSearch.Text.Trim().ToLower()))
                    {
                        FilterMot.Add(nm);
                    }
                }
            }
            else if (string.IsNullOrWhiteSpace(txtMotSearch.Text))
            {
                FilterMot.Clear();
                foreach (string nm in DAT_Global.ElencoCar.Motor)
                {
                    FilterMot.Add(nm);
                }
            }
            LsB_Mot_list.Items.Refresh();
        }

        private void BTN_Add_Mot_Click(object sender, RoutedEventArgs e)
        {
            bool IsNew = true;
            if (txtMotSearch.Text.Length > 0)
            {
                foreach (string nm in DAT_Global.ElencoCar.Motor)
                {
                    // A motor is skipped when the typed text occurs inside any stored motor name,
                    // compared trimmed and case-insensitive.
                    if (nm.Trim().ToLower().Contains(txtMotSearch.Text.Trim().ToLower()))
                    {
                        IsNew = false;
                    }
                }

                if (IsNew == true)
                {
                    DAT_Global.ElencoCar.Motor.Add(txtMotSearch.Text);
                }

                Dispatcher.Invoke(() =>
                {
                    txtMotSearch_TextChanged(this, null);
                },
            DispatcherPriority.Normal);
            }
            else
            {
                MessageBox.Show(ia.qr.cR(), ia.qr.f(), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BTN_Sub_Mot_Click(object sender, RoutedEventArgs e)
        {
            // An exact, case-sensitive match is required before the first equal motor is removed.
            if (DAT_Global.ElencoCar.Motor.IndexOf(txtMotSearch.Text) >= 0)
            {
                DAT_Global.ElencoCar.Motor.RemoveAt(DAT_Global.ElencoCar.Motor.IndexOf(txtMotSearch.Text));
                txtMotSearch.Text = ia.qr.b();
            }
        }

        private void LV_Mot_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (LsB_Mot_list.SelectedItem == null) return;
            txtMotSearch.Text = LsB_Mot_list.SelectedItem.ToString();
        }

        /// <summary>
        /// This is the car-name filter applied to the Motormount list and FilterMount.
        /// </summary>
        private void txtMountSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(txtMountSearch.Text))
            {
                FilterMount.Clear();
                foreach (string nm in DAT_Global.ElencoCar.Motormount)
                {
                    if (nm.Trim().ToLower().Contains(txtMountSearch.Text.Trim().ToLower()))
                    {
                        FilterMount.Add(nm);
                    }
                }
            }
            else if (string.IsNullOrWhiteSpace(txtMountSearch.Text))
            {
                FilterMount.Clear();
                foreach (string nm in DAT_Global.ElencoCar.Motormount)
                {
                    FilterMount.Add(nm);
                }
            }
            LsB_Mount_list.Items.Refresh();
        }

        private void BTN_Add_Mount_Click(object sender, RoutedEventArgs e)
        {
            bool IsNew = true;
            if (txtMountSearch.Text.Length > 0)
            {
                foreach (string nm in DAT_Global.ElencoCar.Motormount)
                {
                    // A mount is added only when no stored mount contains the typed text as a
                    // substring, compared trimmed and case-insensitive.
                    if (nm.Trim().ToLower().Contains(txtMountSearch.Text.Trim().ToLower()))
                    {
                        IsNew = false;
                    }
                }

                if (IsNew == true)
                {
                    DAT_Global.ElencoCar.Motormount.Add(txtMountSearch.Text);
                }

                Dispatcher.Invoke(() =>
                {
                    txtMountSearch_TextChanged(this, null);
                },
            DispatcherPriority.Normal);
            }
            else
            {
                MessageBox.Show(ia.qr.cR(), ia.qr.f(), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BTN_Sub_Mount_Click(object sender, RoutedEventArgs e)
        {
            // An exact match is required, and only the first equal mount is removed. Clearing the
            // box then restores the filtered view.
            if (DAT_Global.ElencoCar.Motormount.IndexOf(txtMountSearch.Text) >= 0)
            {
                DAT_Global.ElencoCar.Motormount.RemoveAt(DAT_Global.ElencoCar.Motormount.IndexOf(txtMountSearch.Text));
                txtMountSearch.Text = ia.qr.b();
            }
        }

        private void LV_Mount_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (LsB_Mount_list.SelectedItem == null) return;
            // Copying the selection into the box narrows the mount list to entries containing it.
            txtMountSearch.Text = LsB_Mount_list.SelectedItem.ToString();
        }
    }
}

/*
 * Edits the championship category list held in the driver's settings folder. The constructor loads
 * the saved categories into Categories and sets the control as its own DataContext, so the list
 * box binds to Categories and the edit fields bind to SelectedCat. SelectedCat is a working object
 * separate from the list entries. Add, Remove and Close write the whole collection back to the
 * same file path.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NORRELIX
{
    /// <summary>
    /// Interaction logic for Settings_Car_Award.xaml
    /// </summary>
    public partial class Pan_V2_Champ : UserControl, INotifyPropertyChanged
    {
        private DockPanel Reference_Dock;
        /// <summary>
        /// Parent_Dock is only stored; nothing else in this class reads it.
        /// </summary>
        public Pan_V2_Champ(ref System.Windows.Controls.DockPanel Parent_Dock)
        {
            InitializeComponent();
            Reference_Dock = Parent_Dock;
            this.DataContext = this;
            List<DAT_Category> lstCat = DAT_Category.Load(DAT_Global.CurrentSetting.DriverFolder + Properties.Resources.Sett_Category_File);
            Categories.Clear();
            foreach (DAT_Category cat_item in lstCat)
            {
                Categories.Add(cat_item);
            }
            // Starts the form on a fresh object, so typing before a pick never alters an existing
            // list entry.
            SelectedCat = new DAT_Category();
        }
        private DAT_Category _SelectedCat;
        public DAT_Category SelectedCat
        {
            get { return _SelectedCat; }
            // Raises the notification under the resource-held name so the name and ID boxes reread
            // the new object.
            set { _SelectedCat = value; NotifyPropertyChanged(Properties.Resources.Global_1); }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        public ObservableCollection<DAT_Category> Categories { get; } = new ObservableCollection<DAT_Category>();
        private void BTN_Close_Click(object sender, RoutedEventArgs e)
        {
            // The window closes whether or not the save succeeds; only the logged message differs.
            if (DAT_Category.Save(DAT_Global.CurrentSetting.DriverFolder + Properties.Resources.Sett_Category_File, System.Linq.Enumerable.ToList(Categories)))
            {
                DAT_Global.Log.LogWrite(Properties.Resources.Global_12);
            }
            else
            {
                DAT_Global.Log.LogWrite(Properties.Resources.Global_13);
            }
            Window.GetWindow(this).Close();
        }

        private void Window_resize(object sender, RoutedEventArgs e)
        {
            Window application_Window = Window.GetWindow(this);
            // Toggles between maximized and normal, so a minimized window goes to maximized.
            if (application_Window.WindowState == WindowState.Maximized) { application_Window.WindowState = WindowState.Normal; }
            else { application_Window.WindowState = WindowState.Maximized; }
        }

        private void Window_Iconize_Click(object sender, RoutedEventArgs e) { Window application_Window = Window.GetWindow(this); application_Window.WindowState = WindowState.Minimized; }

        private void Clicked_Track_View(object sender, MouseButtonEventArgs e)
        {
            DAT_Category item = (DAT_Category)LBX_Available.SelectedItem;
            if (item != null)
            {
                // A new DAT_Category is built from the selected item, so edits go to a distinct
                // object until Add applies them.
                SelectedCat = new DAT_Category(item);

            }
            else
            {
                SelectedCat = new DAT_Category();
            }
        }

        private void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex(Properties.Resources.AllowNumbers);
            // Handled is true when the typed text matches the pattern, which keeps matching input
            // out of the box.
            e.Handled = regex.IsMatch(e.Text);
        }
        private void PreviewRank(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex(Properties.Resources.AllowNegNumbers);
            e.Handled = regex.IsMatch(e.Text);
        }

        private void BTN_Remove_Click(object sender, RoutedEventArgs e)
        {
            // Matching is by ID rather than by reference, because SelectedCat is never the list
            // object itself.
            DAT_Category temp = Categories.FirstOrDefault(t => t.ID == SelectedCat.ID);
            if (temp != null)
            {
                Categories.Remove(temp);
                DAT_Category.Save(DAT_Global.CurrentSetting.DriverFolder + Properties.Resources.Sett_Category_File, Enumerable.ToList<DAT_Category>(Categories));
            }
            else
            {
                System.Windows.MessageBox.Show(Properties.Resources.Sett_CopRsc_4, Properties.Resources.Sett_Compound_3, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BTN_Add_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(SelectedCat.Category))
            {
                System.Windows.MessageBox.Show(Properties.Resources.Sett_Car_2, Properties.Resources.Sett_Compound_3, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            // Names match ignoring case and surrounding spaces, so " gt3" updates an existing
            // "GT3" through CopyCat instead of adding a duplicate; only new entries are logged.
            DAT_Category temp = Categories.FirstOrDefault(t => t.Category.ToUpper().Trim() == SelectedCat.Category.ToUpper().Trim());
            if (temp != null)
            {
                temp.CopyCat(SelectedCat);
            }
            else
            {
                // The new ID is one above the current highest: IDs 1, 2 and 5 give 6, and an empty
                // list gives 1.
                SelectedCat.ID = Categories.Any() ? Categories.Max(t => t.ID) + 1 : 1;
                SelectedCat.Category = SelectedCat.Category.Trim();
                Categories.Add(SelectedCat);
                DAT_Global.Log.LogWrite(Properties.Resources.Sett_CatLog + SelectedCat.Category);
            }

            DAT_Category.Save(DAT_Global.CurrentSetting.DriverFolder + Properties.Resources.Sett_Category_File, Enumerable.ToList<DAT_Category>(Categories));
            // Once added, SelectedCat is the list entry itself, so it is replaced to stop later
            // typing from editing that entry directly.
            SelectedCat = new DAT_Category();
        }

        private void TxtNameSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Uses the same name rule as Add. The read-only ID box then previews the ID that Add
            // would keep or assign. For example, typing "gt3" with "GT3" stored as ID 2 shows 2.
            // Raising the notification is needed because the ID change alone is not announced.
            DAT_Category temp = Categories.FirstOrDefault(t => t.Category.ToUpper().Trim() == TB_Name.Text.ToUpper().Trim());
            if (temp == null)
            {
                SelectedCat.ID = Categories.Any() ? Categories.Max(t => t.ID) + 1 : 1;
            }
            else
            {
                SelectedCat.ID = temp.ID;
            }
            NotifyPropertyChanged(Properties.Resources.Global_1);
        }

        private void TB_rankPoints_TxtChanged(object sender, TextChangedEventArgs e)
        {

        }

        private void BTN_Clear_Click(object sender, RoutedEventArgs e)
        {
            SelectedCat = new DAT_Category();
        }
    }
}

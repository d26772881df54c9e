/*
 * Lists the championship categories and lets the user pick one, edit it in a side form, and add,
 * update or remove it. The control is its own DataContext, so the list binds to Categories and the
 * form binds to SelectedCat. Typing a name sets SelectedCat's ID to the matching category's ID or
 * to the next free one, and Remove then uses that ID to find its target. Add and Remove rewrite
 * the categories file at once, and closing saves it again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.RegularExpressions;

namespace NORRELIX {
    /// <summary>
    /// Interaction logic for Pan_V2_Champ.xaml
    /// </summary>
    public partial class Pan_V2_Champ : UserControl, INotifyPropertyChanged {
        public ObservableCollection<DAT_Category> Categories { get; } = new ObservableCollection<DAT_Category>();
        private DockPanel Reference_Dock;

        public Pan_V2_Champ(ref DockPanel Parent_Dock) {
            this.InitializeComponent();

            // Insert code required on object creation below this point.
            Reference_Dock = Parent_Dock;
            DataContext = this;
            // read file from drivers folder
            var tmpCat = DAT_Category.Load(DAT_Global.CurrentSetting.DriverFolder + "/Categories.cat");
            Categories.Clear();
            foreach (var item in tmpCat) {
                Categories.Add(item);
            };
            SelectedCat = new DAT_Category();// insert blank record
        }

        #region PROP DELEARATIONS
        private DAT_Category _SelectedCat;
        public DAT_Category SelectedCat {
            get { return _SelectedCat; }
            // Raises the change on every assignment, even of the same object; the name search
            // relies on this to make the ID box read SelectedCat.ID again.
            set { _SelectedCat = value; NotifyPropertyChanged("SelectedCat"); }
        }
        #endregion

        #region NOTIFYPROPERTYCHANGED

        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(String propertyName) {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region LOCAL CONTROLS
        private void BTN_Close_Click(object sender, RoutedEventArgs e) {
            System.Windows.Window parentWindow = System.Windows.Window.GetWindow(this);
            
            // Saves before closing and logs whether the write worked; the window closes either
            // way.
            if (DAT_Category.Save(DAT_Global.CurrentSetting.DriverFolder + "/Categories.cat", Categories.ToList())){
                DAT_Global.Log.LogWrite("SAVED - Cat File saved to Driver folder");
            } else {
                DAT_Global.Log.LogWrite("FAILED - Cat File FAILED to save to Driver folder");
            };
            parentWindow.Close();
        }
        private void Window_resize(object sender, RoutedEventArgs e) {
            System.Windows.Window parentWindow = System.Windows.Window.GetWindow(this);
            if (parentWindow.WindowState == WindowState.Maximized) {
                parentWindow.WindowState = WindowState.Normal;
            } else {
                parentWindow.WindowState = WindowState.Maximized;
            }
        }
        private void Window_Iconize_Click(object sender, RoutedEventArgs e) {
            System.Windows.Window parentWindow = System.Windows.Window.GetWindow(this);
            parentWindow.WindowState = WindowState.Minimized;
        }
        #endregion
        private void Clicked_Track_View(object sender, MouseButtonEventArgs e) {
            var entry = (DAT_Category)LBX_Available.SelectedItem;
            if (entry != null) {
                // Edits a new DAT_Category made from the picked item, not the listed object
                // itself; Add later copies it back onto the name match with CopyCat.
                SelectedCat = new DAT_Category(entry);
            } else { 
                SelectedCat = new DAT_Category(); // insert blank record
            }
        }

        private void PreviewTextInput(object sender, TextCompositionEventArgs e) {
            // Cancels typed text that holds any character other than a digit, dot or minus, so '3'
            // or '-' gets through and 'a' is blocked.
            var regex = new Regex("[^0-9.-]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void PreviewRank(object sender, TextCompositionEventArgs e) {
            // Same check for the ranking points, which allow only digits and the '-' that
            // Pan_RaceFinal.ReloadRank splits on, as in '10-8-6'.
            var regex = new Regex("[^0-9-]+");
            e.Handled = regex.IsMatch(e.Text);
        }
       

        private void BTN_Remove_Click(object sender, RoutedEventArgs e) {
            // Matches by ID, not by name; the name search sets that ID, so a typed name that
            // matches no category carries the next free ID and finds nothing here.
            var entry = Categories.FirstOrDefault(t => t.ID == SelectedCat.ID);
            if (entry != null) {
                Categories.Remove(entry);

                DAT_Category.Save(DAT_Global.CurrentSetting.DriverFolder + "/Categories.cat", Categories.ToList());
            }else {
                System.Windows.MessageBox.Show("\nNO match for category provided.", "Warning", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void BTN_Add_Click(object sender, RoutedEventArgs e) {
            if (string.IsNullOrWhiteSpace(SelectedCat.Category)) {
                System.Windows.MessageBox.Show("\nNo category provided.", "Warning", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }              
               

            // Names match ignoring case and outer spaces, so ' gt3 ' updates an existing 'GT3'
            // instead of adding a second one.
            var entry = Categories.FirstOrDefault(t => t.Category.ToUpper().Trim() == SelectedCat.Category.ToUpper().Trim());
            if (entry != null) {
                entry.CopyCat(SelectedCat);
                // UPDATE
            } else {
                // The next ID is one past the highest ID, not the count: with IDs 1, 2 and 5 the
                // new entry gets 6, and an empty list starts at 1.
                SelectedCat.ID = Categories.Any() ? Categories.Max(t => t.ID) + 1 :1; 
                SelectedCat.Category = SelectedCat.Category.Trim();
                // NEW
                Categories.Add(SelectedCat);
                DAT_Global.Log.LogWrite("Ranking Category added to Categories.cat : " + SelectedCat.Category);
            }
            // write changes file
            
            DAT_Category.Save(DAT_Global.CurrentSetting.DriverFolder + "/Categories.cat", Categories.ToList());
            // Replaced after the save because the added object is SelectedCat itself; keeping it
            // would let the text boxes go on editing the listed entry.
            SelectedCat = new DAT_Category();
        }

        private void TxtNameSearch_TextChanged(object sender, TextChangedEventArgs e) {
            // try to find if entry exists then change the ID to match
            var entry = Categories.FirstOrDefault(t => t.Category.ToUpper().Trim() == TB_Name.Text.ToUpper().Trim());
            if (entry == null) // if not set the ID to NEW
            {
                SelectedCat.ID = Categories.Any() ? Categories.Max(t => t.ID) + 1 : 1; ; //  new record
            } else
            {
                SelectedCat.ID = entry.ID; // modified record
            }
            NotifyPropertyChanged("SelectedCat");
        }

        private void TB_rankPoints_TxtChanged(object sender, TextChangedEventArgs e) {
        }

        private void BTN_Clear_Click(object sender, RoutedEventArgs e) {
            //clear all the fields so the yu can eneter nothing
            SelectedCat = new DAT_Category();
        }
    }
}

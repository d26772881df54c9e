/*
 * Shows the four shared lists in DAT_Global.ElencoCar (Cars, CarMakers, Motor, Motormount) side by
 * side, each through its own filter list bound to a ListBox. Typing in a column's search box
 * rebuilds that filter list by case-insensitive substring match. Double-clicking an entry copies
 * it into the box, where the minus button removes an exact match and the plus button appends the
 * typed text only if no existing entry contains it. Every add and remove changes the shared lists
 * directly, and the close button writes the whole ElencoCar object to XML before closing the host
 * window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace NORRELIX
{
   /// <summary>
   /// Interaction logic for Pan_Car.xaml
   /// </summary>
   public partial class Pan_Car : UserControl
   {
      DockPanel Reference_Dock;
      /// <summary>
      /// Each filter list is a separate copy bound as ItemsSource, so the shared lists are never
      /// bound directly; List&lt;T&gt; raises no change notifications, so every rebuild must be
      /// followed by Items.Refresh on the matching ListBox.
      /// </summary>
      private readonly List<string> Filtered = new();
      private readonly List<string> FilterMan = new();
      private readonly List<string> FilterMot = new();
      private readonly List<string> FilterMount = new();

      /// <summary>
      /// Fills every filter list with a full copy of its source before binding, so each column
      /// opens unfiltered.
      /// </summary>
      public Pan_Car(ref DockPanel Parent_Dock)
      {
         this.InitializeComponent();
         this.Reference_Dock = Parent_Dock;

         foreach (string item in DAT_Global.ElencoCar.Cars)
         {
            Filtered.Add(item);
         }
         LsB_Elenco.ItemsSource = Filtered;

         foreach (string item in DAT_Global.ElencoCar.CarMakers)
         {
            FilterMan.Add(item);
         }
         LsB_Man_list.ItemsSource = FilterMan;

         foreach (string item in DAT_Global.ElencoCar.Motor)
         {
            FilterMot.Add(item);
         }
         LsB_Mot_list.ItemsSource = FilterMot;

         foreach (string item in DAT_Global.ElencoCar.Motormount)
         {
            FilterMount.Add(item);
         }
         LsB_Mount_list.ItemsSource = FilterMount;
      }

      #region click

      private void BTN_Close_Click(object sender, RoutedEventArgs e)
      {
         ENG_Serialization Ser = new();
         try
         {
            // Saves the shared ElencoCar object, including every add and remove made in this
            // panel, to a path that combines the driver folder with it.rr.DE().
            Ser.SaveXML(System.IO.Path.Combine(DAT_Global.CurrentSetting.DriverFolder, it.rr.DE()), DAT_Global.ElencoCar);
            DAT_Global.Log.LogWrite(it.rr.De());
         }
         catch
         {
            // A failed save is logged and shown; the window still closes, and the list stays in
            // memory.
            DAT_Global.Log.LogWrite(it.rr.DF());
            MessageBox.Show(it.rr.DF(), it.rr.u(), MessageBoxButton.OK, MessageBoxImage.Error);
         }

         Window CloseMe = Window.GetWindow(this);
         CloseMe.Close();
         GC.SuppressFinalize(this);
      }
      /// <summary>
      /// Toggles between maximized and normal; a minimized window counts as not maximized and is
      /// therefore maximized.
      /// </summary>
      private void Window_resize(object sender, RoutedEventArgs e)
      {
         Window CloseMe = Window.GetWindow(this);
         if (CloseMe.WindowState == WindowState.Maximized) { CloseMe.WindowState = WindowState.Normal; }
         else { CloseMe.WindowState = WindowState.Maximized; };
      }
      private void Window_Iconize_Click(object sender, RoutedEventArgs e)
      {
         Window iconizeme = Window.GetWindow(this);
         iconizeme.WindowState = WindowState.Minimized;
      }

      #endregion

      #region Car

      /// <summary>
      /// Rebuilds Filtered from Cars on every keystroke. Both sides are trimmed and lowercased
      /// before the Contains test, so typing " FER" matches "Ferrari 312". The event argument is
      /// never read, which is why the add handler can call this with null.
      /// </summary>
      private void TxtNameSearch_TextChanged(object sender, TextChangedEventArgs e)
      {
         if (!string.IsNullOrWhiteSpace(txtNameSearch.Text))
         {
            Filtered.Clear();
            foreach (string item in DAT_Global.ElencoCar.Cars)
            {
               if (item.Trim().ToLower().Contains(txtNameSearch.Text.Trim().ToLower()))
               {
                  Filtered.Add(item);
               }
            }
         }
         else if (string.IsNullOrWhiteSpace(txtNameSearch.Text))
         {
            Filtered.Clear();
            foreach (string item in DAT_Global.ElencoCar.Cars)
            {
               Filtered.Add(item);
            }
         }
         LsB_Elenco.Items.Refresh();
      }
      /// <summary>
      /// Prefixes a one-character string with it.rr.k(); a string of any other length is returned
      /// unchanged.
      /// </summary>
      public string Format_date(string current)
      {
         if (current.Length == 1) { current = it.rr.k() + current; }
         return current;
      }
      private void LV_Car_MouseDoubleClick(object sender, MouseButtonEventArgs e)
      {
         // Copies the clicked entry verbatim into the search box, which refilters the column and
         // gives the minus button the exact text it matches on.
         if (LsB_Elenco.SelectedItem != null) { txtNameSearch.Text = LsB_Elenco.SelectedItem.ToString(); }
      }
      /// <summary>
      /// The duplicate test is a substring test rather than equality: with "Ferrari 312" in Cars,
      /// typing "ferrari" or "312" adds nothing, and only the filter is refreshed. Accepted text is
      /// stored as typed, without trimming.
      /// </summary>
      private void BTN_Add_Click(object sender, RoutedEventArgs e)
      {
         bool good = true;
         // Whitespace-only text passes this check but trims to an empty string, which every entry
         // contains, so it is added only when Cars is empty.
         if (txtNameSearch.Text.Length > 0)
         {
            foreach (string item in DAT_Global.ElencoCar.Cars)
            {
               if (item.Trim().ToLower().Contains(txtNameSearch.Text.Trim().ToLower()))
               {
                  good = false;
               }
            }
            if (good)
            {
               DAT_Global.ElencoCar.Cars.Add(txtNameSearch.Text);
            }
            // Called from the UI thread, Invoke runs the refilter at once; a newly added entry
            // contains the search text, so it appears in the list.
            Dispatcher.Invoke(() => TxtNameSearch_TextChanged(this, null), System.Windows.Threading.DispatcherPriority.Normal);
         }
         else
         {
            // Reached only when the search box is empty.
            MessageBox.Show(it.rr.Df(), it.rr.u(), MessageBoxButton.OK, MessageBoxImage.Warning);
         }
      }
      /// <summary>
      /// Removal needs an exact, case-sensitive match of the whole box text, unlike search and add;
      /// IndexOf finds the first occurrence, so one click removes one copy of a repeated entry.
      /// </summary>
      private void BTN_Sub_Click(object sender, RoutedEventArgs e)
      {
         if (DAT_Global.ElencoCar.Cars.IndexOf(txtNameSearch.Text) >= 0)
         {
            DAT_Global.ElencoCar.Cars.RemoveAt(DAT_Global.ElencoCar.Cars.IndexOf(txtNameSearch.Text));
            // Setting Text raises TextChanged when the value differs, which rebuilds Filtered so
            // the removed entry leaves the list.
            txtNameSearch.Text = it.rr.h();
         }
      }

      #endregion

      #region Man
      /// <summary>
      /// Same trimmed, lowercased substring filter as the car column, reading CarMakers and writing
      /// FilterMan.
      /// </summary>
      private void txtManSearch_TextChanged(object sender, TextChangedEventArgs e)
      {
         if (!string.IsNullOrWhiteSpace(txtManSearch.Text))
         {
            FilterMan.Clear();
            foreach (string item in DAT_Global.ElencoCar.CarMakers)
            {
               if (item.Trim().ToLower().Contains(txtManSearch.Text.Trim().ToLower()))
               {
                  FilterMan.Add(item);
               }
            }
         }
         else if (string.IsNullOrWhiteSpace(txtManSearch.Text))
         {
            FilterMan.Clear();
            foreach (string item in DAT_Global.ElencoCar.CarMakers)
            {
               FilterMan.Add(item);
            }
         }
         LsB_Man_list.Items.Refresh();
      }
      /// <summary>
      /// Same substring-based duplicate rule as the car add: any maker that contains the typed text
      /// blocks the add.
      /// </summary>
      private void BTN_Add_Man_Click(object sender, RoutedEventArgs e)
      {
         bool good = true;
         if (txtManSearch.Text.Length > 0)
         {
            foreach (string item in DAT_Global.ElencoCar.CarMakers)
            {
               if (item.Trim().ToLower().Contains(txtManSearch.Text.Trim().ToLower()))
               {
                  good = false;
               }
            }
            if (good)
            {
               DAT_Global.ElencoCar.CarMakers.Add(txtManSearch.Text);
            }
            // Refilters at once so the new maker shows under the current search text.
            Dispatcher.Invoke(() => txtManSearch_TextChanged(this, null), System.Windows.Threading.DispatcherPriority.Normal);
         }
         else
         {
            _ = MessageBox.Show(it.rr.Df(),
            it.rr.u(), MessageBoxButton.OK, MessageBoxImage.Warning);
         }
      }
      /// <summary>
      /// Exact-match removal of the first occurrence, as in the car column.
      /// </summary>
      private void BTN_Sub_Man_Click(object sender, RoutedEventArgs e)
      {
         if (DAT_Global.ElencoCar.CarMakers.IndexOf(txtManSearch.Text) >= 0)
         {
            DAT_Global.ElencoCar.CarMakers.RemoveAt(DAT_Global.ElencoCar.CarMakers.IndexOf(txtManSearch.Text));
            txtManSearch.Text = it.rr.h();
         }
      }
      private void LV_Man_MouseDoubleClick(object sender, MouseButtonEventArgs e)
      {
         // Fills the box with the exact entry text that the minus button needs.
         if (LsB_Man_list.SelectedItem != null) { txtManSearch.Text = LsB_Man_list.SelectedItem.ToString(); }
      }

      #endregion

      #region Motor
      /// <summary>
      /// Same filter as the other columns, reading Motor and writing FilterMot.
      /// </summary>
      private void txtMotSearch_TextChanged(object sender, TextChangedEventArgs e)
      {
         if (!string.IsNullOrWhiteSpace(txtMotSearch.Text))
         {
            FilterMot.Clear();
            foreach (string item in DAT_Global.ElencoCar.Motor)
            {
               if (item.Trim().ToLower().Contains(txtMotSearch.Text.Trim().ToLower()))
               {
                  FilterMot.Add(item);
               }
            }
         }
         else if (string.IsNullOrWhiteSpace(txtMotSearch.Text))
         {
            FilterMot.Clear();
            foreach (string item in DAT_Global.ElencoCar.Motor)
            {
               FilterMot.Add(item);
            }
         }
         LsB_Mot_list.Items.Refresh();
      }
      /// <summary>
      /// A motor is appended only when no existing motor contains the typed text after trimming and
      /// lowercasing.
      /// </summary>
      private void BTN_Add_Mot_Click(object sender, RoutedEventArgs e)
      {
         bool good = true;
         if (txtMotSearch.Text.Length > 0)
         {
            foreach (string item in DAT_Global.ElencoCar.Motor)
            {
               if (item.Trim().ToLower().Contains(txtMotSearch.Text.Trim().ToLower()))
               {
                  good = false;
               }
            }
            if (good)
            {
               DAT_Global.ElencoCar.Motor.Add(txtMotSearch.Text);
            }
            Dispatcher.Invoke(() => txtMotSearch_TextChanged(this, null), System.Windows.Threading.DispatcherPriority.Normal);
         }
         else
         {
            _ = MessageBox.Show(it.rr.Df(), it.rr.u(), MessageBoxButton.OK, MessageBoxImage.Warning);
         }
      }
      /// <summary>
      /// Exact, case-sensitive match on the box text; resetting the box afterwards refilters the
      /// list.
      /// </summary>
      private void BTN_Sub_Mot_Click(object sender, RoutedEventArgs e)
      {
         if (DAT_Global.ElencoCar.Motor.IndexOf(txtMotSearch.Text) >= 0)
         {
            DAT_Global.ElencoCar.Motor.RemoveAt(DAT_Global.ElencoCar.Motor.IndexOf(txtMotSearch.Text));
            txtMotSearch.Text = it.rr.h();
         }
      }
      private void LV_Mot_MouseDoubleClick(object sender, MouseButtonEventArgs e)
      {
         if (LsB_Mot_list.SelectedItem != null) { txtMotSearch.Text = LsB_Mot_list.SelectedItem.ToString(); }
      }

      #endregion

      #region Mount
      /// <summary>
      /// Same filter as the other columns, reading Motormount and writing FilterMount.
      /// </summary>
      private void txtMountSearch_TextChanged(object sender, TextChangedEventArgs e)
      {
         if (!string.IsNullOrWhiteSpace(txtMountSearch.Text))
         {
            FilterMount.Clear();
            foreach (string item in DAT_Global.ElencoCar.Motormount)
            {
               if (item.Trim().ToLower().Contains(txtMountSearch.Text.Trim().ToLower()))
               {
                  FilterMount.Add(item);
               }
            }
         }
         else if (string.IsNullOrWhiteSpace(txtMountSearch.Text))
         {
            FilterMount.Clear();
            foreach (string item in DAT_Global.ElencoCar.Motormount)
            {
               FilterMount.Add(item);
            }
         }
         LsB_Mount_list.Items.Refresh();
      }
      /// <summary>
      /// A mount is appended only when no existing mount contains the typed text after trimming and
      /// lowercasing.
      /// </summary>
      private void BTN_Add_Mount_Click(object sender, RoutedEventArgs e)
      {
         bool good = true;
         if (txtMountSearch.Text.Length > 0)
         {
            foreach (string item in DAT_Global.ElencoCar.Motormount)
            {
               if (item.Trim().ToLower().Contains(txtMountSearch.Text.Trim().ToLower()))
               {
                  good = false;
               }
            }
            if (good)
            {
               DAT_Global.ElencoCar.Motormount.Add(txtMountSearch.Text);
            }
            Dispatcher.Invoke(() => txtMountSearch_TextChanged(this, null), System.Windows.Threading.DispatcherPriority.Normal);
         }
         else
         {
            _ = MessageBox.Show(it.rr.Df(), it.rr.u(), MessageBoxButton.OK, MessageBoxImage.Warning);
         }
      }
      /// <summary>
      /// Exact, case-sensitive match on the box text; resetting the box afterwards refilters the
      /// list.
      /// </summary>
      private void BTN_Sub_Mount_Click(object sender, RoutedEventArgs e)
      {
         if (DAT_Global.ElencoCar.Motormount.IndexOf(txtMountSearch.Text) >= 0)
         {
            DAT_Global.ElencoCar.Motormount.RemoveAt(DAT_Global.ElencoCar.Motormount.IndexOf(txtMountSearch.Text));
            txtMountSearch.Text = it.rr.h();
         }
      }
      private void LV_Mount_MouseDoubleClick(object sender, MouseButtonEventArgs e)
      {
         // Fills the box with the exact entry text that the minus button needs.
         if (LsB_Mount_list.SelectedItem != null) { txtMountSearch.Text = LsB_Mount_list.SelectedItem.ToString(); }
      }

      #endregion


   }
}

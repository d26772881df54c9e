/*
 * Edits two stored lists, drivers and teams, inside one user control. The visibility of the
 * TeamInfo panel is the mode flag every handler reads: Collapsed means driver mode, anything else
 * means team mode. The form binds to mainBind's TmpDriver and TmpTeam. Picking a list entry makes
 * that entry itself the temporary object, so bound edits change the stored item in place, while
 * ClearForm swaps in a fresh object with the next free ID. Add, Remove and edits end in SaveEntry,
 * which writes the current mode's whole list to XML, and per-ID PNG pictures are shown through
 * LoadDriverImage.
 */
using LiveChartsCore.SkiaSharpView.Painting;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using FluentFTP.Helpers;
using ScottPlot.DataSources;
using System.Windows.Input;
using Microsoft.Win32;
using ColorPicker;
using System.CodeDom;
using System.Runtime.Versioning;
using Drawing = System.Drawing;
using Imaging = System.Drawing.Imaging;

namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per Pan_V2_DriversTeams.xaml
    /// </summary>

    public partial class Pan_V2_DriversTeams : System.Windows.Controls.UserControl
    {
        #region "Dichiarazioni"
        /// <summary>
        /// Kept from the constructor's ref argument; no method in this class reads it afterwards.
        /// </summary>
        private System.Windows.Controls.DockPanel Reference_Dock;
        /// <summary>
        /// Single binding source for the whole control; TmpDriver and TmpTeam are replaced rather
        /// than mutated whenever the form is cleared or a list entry is picked.
        /// </summary>
        private MainBind mainBind = new MainBind();
        #endregion

        public Pan_V2_DriversTeams(ref System.Windows.Controls.DockPanel Parent_Dock)
        {
            // The DataContext is set before InitializeComponent so the XAML bindings to TmpDriver
            // and TmpTeam resolve against mainBind from the start, once Init has filled them.
            DataContext = mainBind;
            // Init runs on both temporary objects before any binding or ID assignment, so their
            // inner collections exist when handlers such as BTN_AddTag_Click or Lsb_Drv_Insert add
            // to them.
            mainBind.TmpDriver.Init();
            mainBind.TmpTeam.Init();
            InitializeComponent();
            Reference_Dock = Parent_Dock;
            // IDs are assigned after InitializeComponent because the result is also written into
            // TB_ID, which exists only once the XAML is loaded.
            mainBind.TmpDriver.ID = Get_Latest_ID();
            TB_ID.Text = mainBind.TmpDriver.ID.ToString();
            mainBind.TmpTeam.ID = Get_Latest_TeamID();
            TB_TeamID.Text = mainBind.TmpTeam.ID.ToString();
            // Both list boxes show the global lists themselves, not copies, so RemoveAt and Add on
            // those lists only need a refresh to appear.
            LsB_Elenco.ItemsSource = DAT_Global.ElencoDriver;
            LsB_ElencoT.ItemsSource = DAT_Global.TeamList;
            // Selecting the first tab raises TabC_SelChanged, which puts the control into driver
            // mode.
            DriverTeam.SelectedIndex = 0;
        }

        private int Get_Latest_ID()
        {
            // Next free ID is the highest existing ID plus one; IDs 3, 7 and 5 give 8, and an
            // empty or null list gives 1. Gaps left by removals are not reused.
            return (DAT_Global.ElencoDriver?.Select(d => d.ID).DefaultIfEmpty(0).Max() ?? 0) + 1;
        }

        private int Get_Latest_TeamID()
        {
            return (DAT_Global.TeamList?.Select(d => d.ID).DefaultIfEmpty(0).Max() ?? 0) + 1;
        }

        private void BTN_Close_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The control does not own a window, so close, maximize and minimize all act on
            // whatever window hosts it.
            Window win = Window.GetWindow(this);
            win.Close();
        }

        private void Window_resize(object sender, System.Windows.RoutedEventArgs e)
        {
            Window win = Window.GetWindow(this);
            // Toggles between maximized and normal; a minimized window is maximized.
            if (win.WindowState == WindowState.Maximized)
            {
                win.WindowState = WindowState.Normal;
            }
            else
            {
                win.WindowState = WindowState.Maximized;
            }
        }

        private void Window_Iconize_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Window win = Window.GetWindow(this);
            win.WindowState = WindowState.Minimized;
        }

        private void PreviewTextInput(Object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex(ia.qr.Bh());
            // Setting Handled to true discards the typed text, so characters that match the
            // pattern are blocked from the box.
            e.Handled = regex.IsMatch(e.Text);
        }

        private void PreviewRank(Object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex(ia.qr.bz());
            e.Handled = regex.IsMatch(e.Text);
        }

        private void BTN_Remove_Click(object sender, RoutedEventArgs e)
        {
            // The entry to remove is found by the ID shown in the ID box, not by list selection;
            // Convert.ToInt16 throws on text that is not a number in the 16-bit range.
            int j = -1;
            if (TeamInfo.Visibility == System.Windows.Visibility.Collapsed)
            {
                j = DAT_Global.ElencoDriver.FindIndex(x => x.ID == Convert.ToInt16(TB_ID.Text));
            }
            else
            {
                j = DAT_Global.TeamList.FindIndex(x => x.ID == Convert.ToInt16(TB_TeamID.Text));
            }
            if (j != -1)
            {
                if (TeamInfo.Visibility == System.Windows.Visibility.Collapsed)
                {
                    DAT_Global.ElencoDriver.RemoveAt(j);
                }
                else
                {
                    DAT_Global.TeamList.RemoveAt(j);
                }
                // Clearing ItemsSource before reassigning the same list forces both list boxes to
                // rebuild their items, which also drops any filtered list set by TbFilter or
                // TbInsertionNewCheck.
                LsB_Elenco.ItemsSource = null;
                LsB_Elenco.ItemsSource = DAT_Global.ElencoDriver;
                LsB_ElencoT.ItemsSource = null;
                LsB_ElencoT.ItemsSource = DAT_Global.TeamList;
                // Only the list for the current mode is written; see SaveEntry.
                SaveEntry();
            }
            else
            {
                System.Windows.MessageBox.Show(ia.qr.Cd(), ia.qr.Cg(), MessageBoxButton.OK, MessageBoxImage.Error);
            }
            // Runs on both outcomes, so the form always returns to a blank entry with a fresh ID.
            ClearForm();
        }

        private void BTN_Add_Click(object sender, RoutedEventArgs e)
        {
            if (TeamInfo.Visibility == System.Windows.Visibility.Collapsed)
            {
                // A match on the ID means the shown driver is an existing list entry already
                // edited in place through bindings, so nothing is added and the code goes straight
                // to saving.
                int j = DAT_Global.ElencoDriver.FindIndex(x => x.ID == Convert.ToInt16(TB_ID.Text));
                if (j == -1)
                { //Non presente la riga
                    if (!string.IsNullOrWhiteSpace(mainBind.TmpDriver.Family_Name) && !string.IsNullOrWhiteSpace(mainBind.TmpDriver.First_Name))
                    {
                        // Duplicate check uses substring matching, not equality: typing "an" as
                        // first name matches a stored "Daniel", and an empty filter matches
                        // everything, so a new name that is part of an existing one is refused.
                        string firstFilter = TB_Name.Text.Trim().ToLower();
                        string familyFilter = TB_Family.Text.Trim().ToLower();

                        var matches = DAT_Global.ElencoDriver.Where(x =>
                            (string.IsNullOrWhiteSpace(firstFilter) || x.First_Name.IndexOf(firstFilter, StringComparison.OrdinalIgnoreCase) >= 0) &&
                            (string.IsNullOrWhiteSpace(familyFilter) || x.Family_Name.IndexOf(familyFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                        ).ToList();

                        if (matches.Count > 0)
                        {
                            System.Windows.MessageBox.Show(
                                mainBind.TmpDriver.Family_Name + ia.qr.i() + mainBind.TmpDriver.First_Name + ia.qr.CH(),
                                ia.qr.f(),
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                            // Returning here leaves the form as typed so the user can correct it.
                            return; // ⬅️ exit cleanly, no duplication
                        }                        
                        
                        // The bound object itself is added, which is why ClearForm must create a
                        // new TmpDriver afterwards instead of reusing it.
                        DAT_Global.ElencoDriver.Add(mainBind.TmpDriver);
                        DAT_Global.Log.LogWrite(ia.qr.Ch() + mainBind.TmpDriver.First_Name + ia.qr.i() + mainBind.TmpDriver.Family_Name + ia.qr.CI());                        
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(ia.qr.Ci(), ia.qr.Cg(), MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                // Reassigning the global list also replaces any filtered result left by
                // TbInsertionNewCheck.
                LsB_Elenco.ItemsSource = DAT_Global.ElencoDriver;
                LsB_Elenco.Items.Refresh();
                SaveEntry();
                ClearForm();
            }
            else 
            {
                // Same flow as driver mode: an existing ID means an in-place edit that only needs
                // saving.
                int j = DAT_Global.TeamList.FindIndex(x => x.ID == Convert.ToInt16(TB_TeamID.Text));
                if (j == -1)
                { //Non presente la riga
                    if (!string.IsNullOrWhiteSpace(mainBind.TmpTeam.TeamName))
                    {

                        string firstFilter = TB_TeamName.Text.Trim().ToLower();
                        // Same substring rule as for drivers, applied to the team name only.
                        List<DAT_Team> matches = DAT_Global.TeamList.Where(x =>
                            string.IsNullOrWhiteSpace(firstFilter) || x.TeamName.IndexOf(firstFilter, StringComparison.OrdinalIgnoreCase) >= 0
                        ).ToList();

                        if (matches.Count > 0)
                        {
                            System.Windows.MessageBox.Show(
                                mainBind.TmpTeam.TeamName + ia.qr.CH(),
                                ia.qr.f(), 
                                MessageBoxButton.OK,   
                                MessageBoxImage.Error);
                            return; // ⬅️ exit cleanly, no duplication
                        }

                        // 🔎 Check if at least one driver is inserted
                        if (mainBind.TmpTeam.Drivers.Count == 0)
                        {
                            System.Windows.MessageBox.Show(
                                ia.qr.CJ(),
                                ia.qr.f(),
                                MessageBoxButton.OK,
                                MessageBoxImage.Error
                            );

                            return; // ⬅️ exit cleanly, no duplication
                        }

                        DAT_Global.TeamList.Add(mainBind.TmpTeam);
                        DAT_Global.Log.LogWrite(ia.qr.Cj() + mainBind.TmpTeam.TeamName + ia.qr.CK());
                    }
                    else
                    {
                        System.Windows.MessageBox.Show(ia.qr.Ck(), ia.qr.f(), MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
                LsB_ElencoT.ItemsSource = DAT_Global.TeamList;
                LsB_ElencoT.Items.Refresh();
                SaveEntry();
                ClearForm();
            }
        }

        private void ClearForm()
        {
            // Records which picture box LoadDriverImage must reset to the standard picture.
            char team = 'D';
            if (TeamInfo.Visibility == System.Windows.Visibility.Collapsed)
            {
                mainBind.TmpDriver = new DAT_Driver();
                // Init must run before the ID is set and before the rebinding below, so the bound
                // collections already exist.
                mainBind.TmpDriver.Init();
                mainBind.TmpDriver.ID = Get_Latest_ID();
                TB_ID.Text = mainBind.TmpDriver.ID.ToString();
                team = 'D';
                // Dropping the selection unties the list from the old object, so the next
                // selection change loads a driver again.
                LsB_Elenco.SelectedItem = null;
            }
            else
            {
                mainBind.TmpTeam = new DAT_Team();
                mainBind.TmpTeam.Init();
                mainBind.TmpTeam.ID = Get_Latest_TeamID();
                TB_TeamID.Text = mainBind.TmpTeam.ID.ToString();
                team = 'T';
                LsB_ElencoT.SelectedItem = null;
                // Refreshes the team's driver list so it reflects the new, empty TmpTeam.
                Lsb_Drivers.Items.Refresh();
            }
            // The new object was announced before Init filled it, so the bindings read it again
            // (its tags and manches).
            DataContext = null;
            DataContext = mainBind;
            LoadDriverImage(DAT_Global.StdFolder + ia.qr.CL(), team);
            // Buttons stay disabled until the user types into an entry field, which re-enables
            // them in TbInsertionNewCheck.
            BTN_Add.IsEnabled = false;
            BTN_Remove.IsEnabled = false;
            TB_Filter.Text = string.Empty;
        }

        private void SaveEntry()
        {
            // The whole list is serialized on every call, so each save replaces the file rather
            // than appending one record.
            ENG_Serialization engSer = new ENG_Serialization();
            try
            {
                if (TeamInfo.Visibility == System.Windows.Visibility.Collapsed)
                {
                    // Drivers and teams go to two different files in the same DriverFolder.
                    engSer.SaveXML(Path.Combine(DAT_Global.CurrentSetting.DriverFolder, ia.qr.Bl()), DAT_Global.ElencoDriver);
                    DAT_Global.Log.LogWrite(ia.qr.k());
                }
                else
                {
                    engSer.SaveXML(Path.Combine(DAT_Global.CurrentSetting.DriverFolder, ia.qr.Cl()), DAT_Global.TeamList);
                    DAT_Global.Log.LogWrite(ia.qr.CM());
                }
            }
            catch
            {
                DAT_Global.Log.LogWrite(ia.qr.Cm());
                System.Windows.MessageBox.Show(ia.qr.Cm(), ia.qr.Cg(), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Fires on selection change; the null check covers selections cleared by ClearForm,
        /// TbFilter or ItemsSource resets.
        /// </summary>
        private void LV_Driver_MouseClick(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (LsB_Elenco.SelectedItem == null)
            {
                return;
            }
            // In team mode this list is only a pick list for Lsb_Drv_Insert, so selection must not
            // replace the driver form there.
            if (TeamInfo.Visibility != System.Windows.Visibility.Visible)
            {
                DAT_Driver d = LsB_Elenco.SelectedItem as DAT_Driver;
                // The selected entry becomes the bound object by reference, so later edits in the
                // form change the stored driver directly.
                mainBind.TmpDriver = d;
                var imagesDir = System.IO.Path.Combine(DAT_Global.CurrentSetting.DriverFolder, ia.qr.bT());
                // Picture path is DriverFolder, then the driver picture subfolder, then the ID
                // with the image extension, matching the name SaveAsPng writes.
                var imagePath = System.IO.Path.Combine(imagesDir, mainBind.TmpDriver.ID.ToString() + ia.qr.bN());
                LoadDriverImage(imagePath,'D');
                TB_Filter.Text = string.Empty;
            }
        }

        private void Lsb_Drv_Insert(object sender, MouseButtonEventArgs e)
        {
            // Only in team mode does a mouse action on the driver list add that driver to the team
            // being edited.
            if (TeamInfo.Visibility != System.Windows.Visibility.Collapsed)
            {
                var d = LsB_Elenco.SelectedItem as DAT_Driver;
                if (d == null)
                    return;
                mainBind.TmpDriver = d;
                var imagesDir = System.IO.Path.Combine(DAT_Global.CurrentSetting.DriverFolder, ia.qr.bT());
                var imagePath = System.IO.Path.Combine(imagesDir, mainBind.TmpDriver.ID.ToString() + ia.qr.bN());
                LoadDriverImage(imagePath, 'D');
                TB_Filter.Text = string.Empty;
                // The same driver object is stored in the team, so the team holds references to
                // the global driver entries.
                mainBind.TmpTeam.Drivers.Add(mainBind.TmpDriver);
                if (mainBind.TmpTeam.Drivers.Count == 1)
                {
                    // On the first addition the ItemsSource binding is re-read, after which
                    // Items.Refresh is enough to show further additions.
                    Lsb_Drivers.GetBindingExpression(ItemsControl.ItemsSourceProperty)?.UpdateTarget();
                }
                Lsb_Drivers.Items.Refresh();
            }
        }


        private void LV_Team_MouseClick(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            if (LsB_ElencoT.SelectedItem == null)
            {
                return;
            }
            DAT_Team d = LsB_ElencoT.SelectedItem as DAT_Team;
            // As with drivers, the selected team is edited in place through the bindings.
            mainBind.TmpTeam = d;
            var imagesDir = System.IO.Path.Combine(DAT_Global.CurrentSetting.DriverFolder, ia.qr.CN());
            var imagePath = System.IO.Path.Combine(imagesDir, mainBind.TmpTeam.ID.ToString() + ia.qr.bN());
            LoadDriverImage(imagePath, 'T');                
        }
        /// <summary>
        /// Live narrowing while typing a new entry: each non-empty field must be a case-insensitive
        /// substring of the matching property. With name "ma" and family empty, every driver whose
        /// first name contains "ma" is listed.
        /// </summary>
        private void TbInsertionNewCheck(object sender, TextChangedEventArgs e)
        {
            if (TeamInfo.Visibility == System.Windows.Visibility.Collapsed)
            {
                string firstFilter = TB_Name.Text.Trim().ToLower();
                string familyFilter = TB_Family.Text.Trim().ToLower();
                string teamFilter = TB_ASD.Text.Trim().ToLower();
                List<DAT_Driver> ret = DAT_Global.ElencoDriver
                .Where(x =>
                    (string.IsNullOrWhiteSpace(firstFilter) || x.First_Name.IndexOf(firstFilter, StringComparison.OrdinalIgnoreCase) >= 0) &&
                    (string.IsNullOrWhiteSpace(familyFilter) || x.Family_Name.IndexOf(familyFilter, StringComparison.OrdinalIgnoreCase) >= 0) &&
                    (string.IsNullOrWhiteSpace(teamFilter) || x.Team.IndexOf(teamFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                )
                .ToList();
                // The list box now shows a copy of matching entries; Add, Remove and ClearForm put
                // the global list back.
                LsB_Elenco.ItemsSource = ret;
                LsB_Elenco.Items.Refresh();
                // Typing is what enables Add and Remove, which ClearForm disables.
                BTN_Add.IsEnabled = true;
                BTN_Remove.IsEnabled = true;
            }
            else
            {
                string firstFilter = TB_TeamName.Text.Trim().ToLower();
                string secondFilter = TB_Group.Text.Trim().ToLower();
                List<DAT_Team> ret = DAT_Global.TeamList
                .Where(x =>
                    (string.IsNullOrWhiteSpace(firstFilter) || x.TeamName.IndexOf(firstFilter, StringComparison.OrdinalIgnoreCase) >= 0) &&
                    (string.IsNullOrWhiteSpace(secondFilter) || x.Group.IndexOf(secondFilter, StringComparison.OrdinalIgnoreCase) >= 0)
                )
                .ToList();
                LsB_ElencoT.ItemsSource = ret;
                LsB_ElencoT.Items.Refresh();
                BTN_Add.IsEnabled = true;
                BTN_Remove.IsEnabled = true;
            }
        }

        /// <summary>
        /// Quick search that matches the text against either first or family name; an entry with a
        /// null name part is matched only on the other part.
        /// </summary>
        private void TbFilter(object sender, TextChangedEventArgs e)
        {
            if (DAT_Global.ElencoDriver == null)
                return;

            string filter = TB_Filter.Text.Trim();

            List<DAT_Driver> ret = DAT_Global.ElencoDriver
                .Where(x =>
                    string.IsNullOrWhiteSpace(filter) ||
                    x.First_Name?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    x.Family_Name?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0
                )
                .ToList();
            // Selection is cleared before the source changes so LV_Driver_MouseClick sees a null
            // selection and leaves the current form alone.
            LsB_Elenco.SelectedItem = null;
            LsB_Elenco.ItemsSource = ret;            
        }

        private void BTN_Clear_Click(object sender, RoutedEventArgs e)
        {
            ClearForm();
        }

        private void ImgDriver_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The event is marked handled on every click, not only double clicks, so no parent
            // control reacts to it.
            e.Handled = true; // prevent bubbling so nothing else (e.g., expander) steals the event

            // Only a double click opens the file dialog.
            if (e.ClickCount != 2)
                return;
            // Ask user to choose an image
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = ia.qr.Cn()
            };

            if (dlg.ShowDialog() != true)
                return;

            // Get driver or team images folder path
            var imagesDir = System.IO.Path.Combine(DAT_Global.CurrentSetting.DriverFolder,
                (TeamInfo.Visibility == System.Windows.Visibility.Collapsed) ? ia.qr.bT() : ia.qr.CN());
            // Mode decides both the subfolder and whose ID names the file.
            var team = (TeamInfo.Visibility == System.Windows.Visibility.Collapsed) ? 'D' : 'T';

            // The picture subfolder is created on first use.
            if (!System.IO.Directory.Exists(imagesDir))
                System.IO.Directory.CreateDirectory(imagesDir);

            // Always name it after the driver or team ID
            var targetPath = System.IO.Path.Combine(imagesDir, string.Format(ia.qr.CO(), (team == 'D') ? mainBind.TmpDriver.ID : mainBind.TmpTeam.ID));

            // Convert chosen file to PNG and save over existing
            SaveAsPng(dlg.FileName, targetPath);

            // Refresh preview
            LoadDriverImage(targetPath, team);
        }
        private void SaveAsPng(string sourcePath, string targetPath)
        {
            // The chosen image is decoded and only this single frame is re-encoded as PNG.
            var img = new BitmapImage(new Uri(sourcePath));
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(img));
            // FileMode.Create overwrites any earlier picture for the same ID, so each driver or
            // team keeps one picture.
            using (var stream = new FileStream(targetPath, FileMode.Create))
                encoder.Save(stream);
        }
        private void LoadDriverImage(string path, char TeamOrDriver)
        {
            // With no file on disk the standard picture is shown, which stays clickable.
            if (!System.IO.File.Exists(path))
            {
                // Falls back to the standard picture once; comparing against that path stops the
                // recursion if the standard file is also missing, in which case the shown picture
                // stays unchanged.
                if (path != DAT_Global.StdFolder + ia.qr.CL())
                    LoadDriverImage(DAT_Global.StdFolder + ia.qr.CL(), TeamOrDriver);
                return;
            }

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit and releases it, which lets SaveAsPng
            // overwrite the same file later.
            bitmap.CacheOption = BitmapCacheOption.OnLoad; // load instantly
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            // A frozen bitmap cannot change and can be shared across threads.
            bitmap.Freeze(); // makes it thread safe

            // Case-insensitive, so 'd' also targets the driver picture; any other character
            // targets the team picture.
            if (char.ToUpperInvariant(TeamOrDriver) == 'D')
            {
                ImgDriver.Source = bitmap;
            } else
            {
                ImgTeam.Source = bitmap;
            }
        }

        private void LsB_Remove(object sender, MouseButtonEventArgs e)
        {
            if (TeamInfo.Visibility == System.Windows.Visibility.Collapsed)
            {
                // Removes the selected tag from the bound object's Tag list; with nothing selected
                // the list is only refreshed.
                if (LsB_Tags.SelectedIndex >= 0)
                    mainBind.TmpDriver.Tag.RemoveAt(LsB_Tags.SelectedIndex);
                LsB_Tags.Items.Refresh();
            }
            else
            {
                if (LsB_TeamTags.SelectedIndex >= 0)
                    mainBind.TmpTeam.Tag.RemoveAt(LsB_TeamTags.SelectedIndex);
                LsB_TeamTags.Items.Refresh();
            }
        }

        private void Lsb_Drv_Remove(object sender, MouseButtonEventArgs e)
        {
            // Removing from Drivers only detaches the driver from the team being edited; the
            // global driver list is untouched.
            if (Lsb_Drivers.SelectedIndex >= 0)
            {
               mainBind.TmpTeam.Drivers.RemoveAt(Lsb_Drivers.SelectedIndex);
               Lsb_Drivers.Items.Refresh();
            }
        }

        private void BTN_AddTag_Click(object sender, RoutedEventArgs e)
        {
            var newTag = (TeamInfo.Visibility == System.Windows.Visibility.Collapsed) ? TB_AddTag.Text.Trim() : TB_AddTeamTag.Text.Trim();

            // Blank input is ignored.
            if (string.IsNullOrWhiteSpace(newTag))
                return;

            if (TeamInfo.Visibility == System.Windows.Visibility.Collapsed)
            {
                // Tags are unique ignoring case, so "Fast" is refused when "fast" exists; a
                // refused tag stays in the text box.
                if (!mainBind.TmpDriver.Tag.Any(t =>
                    string.Equals(t, newTag, StringComparison.OrdinalIgnoreCase)))
                {
                    mainBind.TmpDriver.Tag.Add(newTag);
                    LsB_Tags.Items.Refresh();
                    TB_AddTag.Text = string.Empty;
                }
            }
            else
            {
                if (!mainBind.TmpTeam.Tag.Any(t =>
                string.Equals(t, newTag, StringComparison.OrdinalIgnoreCase)))
                {
                    mainBind.TmpTeam.Tag.Add(newTag);
                    LsB_TeamTags.Items.Refresh();
                    TB_AddTeamTag.Text = string.Empty;
                }
            }
        }
        private void TabC_SelChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged from inner list boxes bubbles up to this handler; their Source is
            // not a TabControl, so they are skipped here.
            var tabControl = e.Source as System.Windows.Controls.TabControl;
            if (tabControl != null)
            {
                var selectedTab = tabControl.SelectedItem as System.Windows.Controls.TabItem;
                // Switching to the driver tab only changes the mode flag and keeps the current
                // driver form as it was.
                if (selectedTab.Tag.ToString() == ia.qr.aO())
                {
                    // Driver info
                    TeamInfo.Visibility = System.Windows.Visibility.Collapsed;
                    return;
                }
                if (selectedTab.Tag.ToString() == ia.qr.Co())
                { //Teams Info
                    // ClearForm runs while TeamInfo is still Collapsed, so it resets the driver
                    // form; the panel becomes visible, and team mode starts, only afterwards.
                    ClearForm();
                    TeamInfo.Visibility = System.Windows.Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// Selecting a driver in the team's driver list finds the same ID in the global list and
        /// selects, scrolls to and focuses it there.
        /// </summary>
        private void Insert_Click(object sender, SelectionChangedEventArgs e)
        {
            var d = Lsb_Drivers.SelectedItem as DAT_Driver;
            if (d == null)
                return;

            // find driver in the main ElencoDriver list
            var match = DAT_Global.ElencoDriver.FirstOrDefault(x => x.ID == d.ID);

            // In team mode that selection does not reload the driver form, because
            // LV_Driver_MouseClick acts only in driver mode.
            if (match != null)
            {
                // select the item in the ListBox
                LsB_Elenco.SelectedItem = match;

                // scroll into view
                LsB_Elenco.ScrollIntoView(match);

                // focus the list
                LsB_Elenco.Focus();
            }
        }
    }
}

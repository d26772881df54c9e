/*
 * Shows a list of drivers found by their full names, with details and a photo for the highlighted
 * driver. The names passed in are looked up in the global driver list. The found drivers back both
 * the list and the bound details. Changing the selection rebinds the details and reloads the photo
 * from the driver folder. A double-click raises DriverSelected with the index in the shown list
 * and closes the window.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using static NORRELIX.DAT_Global;
using ColorPicker.Models;
using static NORRELIX.ENG_Serialization;

namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per UpdateDriver.xaml
    /// </summary>
    public partial class ViewDriver : Window
    {
        /// <summary>
        /// Carries the index of the chosen driver in this window's list, not in the list of names
        /// passed in.
        /// </summary>
        public event EventHandler<int>? DriverSelected;

        /// <summary>
        /// Drivers actually shown; list indices and DataContext lookups use this list.
        /// </summary>
        private List<DAT_Driver> Drivers = new();
        
        public ViewDriver(List<string> TheDrivers, int selected)
        {
            InitializeComponent();
            
            var duplicateGroups = DAT_Global.ElencoDriver
                .GroupBy(d => d.Family_Name + " " + d.First_Name, StringComparer.OrdinalIgnoreCase)
                .Where(g => g.Count() > 1)
                .Select(g => new { Key = g.Key, Count = g.Count() })
                .ToList();

            // Mappa veloce (Dizionario) dal nome completo al primo pilota con quel nome
            var flaggedDrivers = DAT_Global.ElencoDriver
                .GroupBy(d => d.Family_Name + " " + d.First_Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);


            Drivers = new List<DAT_Driver>();
            // Names are matched as "Family_Name First_Name" ignoring case. A name with no match is
            // skipped, so this list can be shorter than the one passed in. When two drivers share
            // a full name, both names resolve to the first of them.
            foreach(string driver in TheDrivers)
            {
                if (flaggedDrivers.TryGetValue(driver, out DAT_Driver found))
                {
                    Drivers.Add(found);
                }
            }

            LsB_Elenco.ItemsSource = Drivers;
            // selected indexes the resolved list and must be inside it, or the constructor throws
            // ArgumentOutOfRangeException.
            this.DataContext = Drivers[selected];

            
            // Carica l'immagine del pilota
            string DomainJpg = Path.Combine(DAT_Global.CurrentSetting.DriverFolder, Ssi.Jpg);
            // The photo is the driver's ID with the image extension, found in an image subfolder
            // of the driver folder.
            string TheDriver = Path.Combine(DomainJpg, Drivers[selected].ID.ToString() + Ssi.Png);
            
            LoadDriverImage(TheDriver);
        }

        private void Lsb_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // SelectedIndex is -1 when nothing is selected, so a double-click on empty space does
            // nothing.
            if (LsB_Elenco.SelectedIndex >= 0)
            {
                this.DriverSelected?.Invoke(this, LsB_Elenco.SelectedIndex);
                this.Close();
            }
        }

        private void ShowDriver(object sender, SelectionChangedEventArgs e)
        {
            if (LsB_Elenco.SelectedIndex < 0)
            {
                return;
            }

            // Rebinding the DataContext updates every details field bound to the driver in one
            // step.
            this.DataContext = Drivers[LsB_Elenco.SelectedIndex];            

            // Carica l'immagine del pilota
            string DomainJpg = Path.Combine(DAT_Global.CurrentSetting.DriverFolder, Ssi.Jpg);
            string TheDriver = Path.Combine(DomainJpg, Drivers[LsB_Elenco.SelectedIndex].ID.ToString() + Ssi.Png);
            
            LoadDriverImage(TheDriver);
        }

        private void LoadDriverImage(string path)
        {
            // A missing photo clears the image, so the previous driver's picture does not stay on
            // screen.
            if (!File.Exists(path))
            {
                ImgDriver.ClearValue(Image.SourceProperty);
                return;
            }
            
            // With OnLoad the pixels are read during EndInit, so the file is not held open and the
            // frozen bitmap can be shared across threads.
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.CacheOption = BitmapCacheOption.OnLoad; // file unlocked
            bi.UriSource = new Uri(path, UriKind.Absolute);
            bi.EndInit();
            bi.Freeze(); // file unlocked
            
            ImgDriver.Source = bi;
        }
        
    }
    

}

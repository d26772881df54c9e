/*
 * Shows a list of drivers and the profile of the selected one, with a photo loaded from the driver
 * folder. The constructor matches the caller's name strings against DAT_Global.ElencoDriver. Each
 * selection change swaps the DataContext and the photo, and a double-click raises DriverSelected
 * with the list index and closes the window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace NORRELIX
{
    /// <summary>Interaction logic for View_Driver.xaml</summary>
    public partial class ViewDriver : Window
    {
        /// <summary>
        /// The index is a position in the matched list shown in the box, which differs from a
        /// position in TheDrivers when some names were not found.
        /// </summary>
        public event EventHandler<int>? DriverSelected;

        private List<DAT_Driver> Drivers = new List<DAT_Driver>();

        public ViewDriver(List<string> TheDrivers, int selected)
        {
            InitializeComponent();

            // Keys are Family_Name, SR.V and First_Name, compared without regard to case; grouping
            // first makes duplicate names keep the first driver instead of making ToDictionary
            // throw.
            var driversDict = DAT_Global.ElencoDriver
                .GroupBy(d => d.Family_Name + SR.V + d.First_Name, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            Drivers = new List<DAT_Driver>();
            foreach (string D in TheDrivers)
            {
                // Names with no match are skipped, so Drivers can be shorter than TheDrivers.
                if (driversDict.TryGetValue(D, out DAT_Driver? driver))
                {
                    Drivers.Add(driver);
                }
            }

            LsB_Elenco.ItemsSource = Drivers;
            // selected is an index into Drivers and must be within its range.
            DataContext = Drivers[selected];

            // The photo path is DriverFolder, then the SR.er subfolder, then the driver ID
            // followed by SR.dy.
            string Pth = Path.Combine(Path.Combine(DAT_Global.CurrentSetting.DriverFolder, SR.er), Drivers[selected].ID.ToString() + SR.dy);
            LoadDriverImage(Pth);
        }

        private void Lsb_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (LsB_Elenco.SelectedIndex >= 0)
            {
                DriverSelected?.Invoke(this, LsB_Elenco.SelectedIndex);
                this.Close();
            }
        }

        private void ShowDriver(object sender, SelectionChangedEventArgs e)
        {
            // Drivers is the ItemsSource in the same order, so SelectedIndex indexes it directly.
            DataContext = Drivers[LsB_Elenco.SelectedIndex];
            string Pth = Path.Combine(Path.Combine(DAT_Global.CurrentSetting.DriverFolder, SR.er), Drivers[LsB_Elenco.SelectedIndex].ID.ToString() + SR.dy);
            LoadDriverImage(Pth);
        }

        private void LoadDriverImage(string path)
        {
            // A missing photo clears the image so the previous driver's picture does not stay on
            // screen.
            if (!File.Exists(path))
            {
                ImgDriver.ClearValue(Image.SourceProperty);
                return;
            }

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not kept open afterwards;
            // Freeze makes the bitmap read-only.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(path, UriKind.Absolute);
            bitmap.EndInit();
            bitmap.Freeze();
            ImgDriver.Source = bitmap;
        }
    }
}

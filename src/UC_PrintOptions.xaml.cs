/*
 * Holds the print options panel, which only loads its markup, and a list item that wraps one race
 * driver for binding. Setting the driver through SetDriver or TheDriver raises change notices, so
 * bound ID and Name refresh. Each read-only property has a fallback value for when no driver is
 * set.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NORRELIX
{
	/// <summary>
	/// Logica di interazione per UC_PrintOptions.xaml
	/// </summary>
	public partial class UC_PrintOptions : UserControl
    {
        public UC_PrintOptions()
        {
            InitializeComponent();
        }
    }
    //----------------------------------------------------------------------------
    public class LbxDireverItem
        : INotifyPropertyChanged
    {
        private DAT_Driver_in_Race _driver;

        public event PropertyChangedEventHandler PropertyChanged;

        public Brush LaneColor { get; set; }

        public DAT_Driver_in_Race TheDriver
        {
            get { return _driver; }
            set
            {
                _driver = value;
                // LaneColor gets no notice here, so its bindings keep their old values
                // after the driver changes.
                OnPropertyChanged("TheDriver");
                OnPropertyChanged("ID");
                OnPropertyChanged("Name");
                OnPropertyChanged("Number");
            }
        }
        public int ID
        {
            // -1 stands for no driver.
            get { return TheDriver?.ID_Driver ?? -1; }
        }

        public string Name
        {
            // With no driver both parts are null, and the result is a single space.
            get { return TheDriver?.Family + " " + TheDriver?.Name; }
        }

        public int Number
        {
            get
            {
                // Starting_Lane is zero-based, so lane 0 shows as 1; with no driver the result is
                // 0.
                return TheDriver?.Starting_Lane + 1 ?? 0;
            }
        }

        public LbxDireverItem(Brush laneColor)
        {
            LaneColor = laneColor;
        }

        public void SetDriver(DAT_Driver_in_Race driver)
        {
            TheDriver = driver;
        }

        public override string ToString()
        {
            // A list that shows this item without a template displays the driver's name.
            return Name;
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

/*
 * Wraps a driver record so a list can show its ID, full name and one-based starting lane, with a
 * fixed lane brush. Assigning TheDriver, directly or through SetDriver, raises PropertyChanged
 * three times with names taken from it.rr, so bound views re-read the derived properties.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Xml.Serialization;

namespace NORRELIX
{
    #region Driver List box item
    
    public class LbxDireverItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        public Brush LaneColor { get; set; }
        private DAT_Driver_in_Race _driver;
        public DAT_Driver_in_Race TheDriver
        {
            get { return _driver; }
            set
            {
                _driver = value;
                OnPropertyChanged(it.rr.ap());
                OnPropertyChanged(it.rr.dM());
                OnPropertyChanged(it.rr.DD());
                OnPropertyChanged(nameof(Number));
            }
        }
        public int ID => TheDriver?.ID_Driver ?? -1;
        /// <summary>
        /// Without a driver the null parts concatenate as empty strings, leaving only the
        /// separator.
        /// </summary>
        public string Name => TheDriver?.Family + it.rr.V() + TheDriver?.Name;
        /// <summary>
        /// Starting_Lane is zero-based, so lane 0 shows as 1; without a driver the value is 0 and
        /// ID is -1.
        /// </summary>
        public int Number => TheDriver?.Starting_Lane + 1 ?? 0;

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
            return Name;
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

    }

    #endregion Driver List box item
}

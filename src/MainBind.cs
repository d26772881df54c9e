/*
 * Holds one driver and one team for the UI to bind to while they are being edited. Each starts as
 * a new empty object, and each setter raises PropertyChanged under its resource-held name.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace NORRELIX
{
    public class MainBind : INotifyPropertyChanged
    {
        private DAT_Driver _tmpDriver = new DAT_Driver();
        public DAT_Driver TmpDriver
        {
            get => _tmpDriver;
            set
            {
                // The reference check means that assigning the same object again raises no
                // notification.
                if (_tmpDriver != value)
                {
                    _tmpDriver = value;
                    OnPropertyChanged(Properties.Resources.Global_5);
                }
            }
        }

        private DAT_Team _tmpTeam = new DAT_Team();
        public DAT_Team TmpTeam
        {
            get => _tmpTeam;
            set
            {
                if (_tmpTeam != value)
                {
                    _tmpTeam = value;
                    OnPropertyChanged(Properties.Resources.Global_3);
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}

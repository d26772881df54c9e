/*
 * Holds the driver and team being worked on, each starting as a new instance, and raises
 * PropertyChanged when either is replaced so that bindings refresh.
 */
using System.ComponentModel;



namespace NORRELIX {
  public class MainBind : INotifyPropertyChanged {

    private DAT_Driver _tmpDriver = new DAT_Driver();
    public DAT_Driver TmpDriver {
      get { return _tmpDriver; }
      // Only a different reference raises the change; changes inside the same object are not
      // announced here.
      set { if (_tmpDriver != value) { _tmpDriver = value; OnPropertyChanged("TmpDriver"); } }
    }

    private DAT_Team _tmpTeam = new DAT_Team();
    public DAT_Team TmpTeam {
      get { return _tmpTeam; }
      set { if (_tmpTeam != value) { _tmpTeam = value; OnPropertyChanged("TmpTeam"); } }
    }

    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged(string name) {
      if (PropertyChanged != null) {
        PropertyChanged(this, new PropertyChangedEventArgs(name));
      }
    }
  }
}

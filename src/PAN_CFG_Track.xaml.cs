/*
 * Loads the track list from a file under the driver folder into Tracks, which the ListBox shows,
 * and edits a working track held in SelectedTrack. Clicking a list entry rebuilds SelectedTrack,
 * one LaneColorItem per lane, the rotation radio buttons and the rotation text. Changes to lane
 * count, rotation mode and rotation text keep LaneColorItems and LaneRotationSequence in step with
 * the track. Add writes the chosen colours back, then either updates a track with the same name or
 * appends a new one, and saves. Remove and Close also save the list.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NORRELIX {
    public partial class Pan_V2_Track : UserControl, INotifyPropertyChanged {
        private DockPanel Reference_Dock;

        public ObservableCollection<DAT_Track> Tracks { get; } = new();

        private DAT_Track _SelectedTrack;
        public DAT_Track SelectedTrack {
            get => _SelectedTrack;
            set {
                _SelectedTrack = value;
                NotifyPropertyChanged(nameof(SelectedTrack));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public ObservableCollection<LaneColorItem> LaneColorItems { get; } = new ObservableCollection<LaneColorItem>();

        public Pan_V2_Track(ref DockPanel Parent_Dock) {
            InitializeComponent();
            Reference_Dock = Parent_Dock;
            DataContext = this;

            var LS_T = DAT_Track.Load(DAT_Global.CurrentSetting.DriverFolder + CONST.L3);

            Tracks.Clear();
            foreach (var t in LS_T) {
                Tracks.Add(t);
            }

            // The panel opens on a blank track, so nothing is selected until a list entry is
            // clicked.
            SelectedTrack = new DAT_Track();

            // The stored sequence is zero-based and is shown one-based, so [0,2,1] displays as
            // lanes 1, 3 and 2 joined by CONST.D_T. The handler is attached only after this first
            // fill, so the text set here is not parsed back.
            TB_LaneRotation.Text = string.Join(CONST.D_T, SelectedTrack.LaneRotationSequence.Select(x => (x + 1).ToString()));
            TB_LaneRotation.TextChanged += TB_LaneRotationChanged;
        }

        private void BTN_Close_Click(object sender, RoutedEventArgs e) {
            // Save's result only chooses which log message is written. The window closes either
            // way.
            if (DAT_Track.Save(DAT_Global.CurrentSetting.DriverFolder + CONST.L3, Tracks.ToList()))
                DAT_Global.Log.LogWrite(CONST.LOG_SEtting);
            else
                DAT_Global.Log.LogWrite(CONST.LOGE_Setting);
            Window w = Window.GetWindow(this);
            w.Close();
        }

        private void Window_resize(object sender, RoutedEventArgs e) {
            Window w = Window.GetWindow(this);
            if (w.WindowState == WindowState.Maximized)
                w.WindowState = WindowState.Normal;
            else
                w.WindowState = WindowState.Maximized;
        }

        private void Window_Iconize_Click(object sender, RoutedEventArgs e) {
            Window w = Window.GetWindow(this);
            w.WindowState = WindowState.Minimized;
        }

        private void Clicked_Track_View(object sender, MouseButtonEventArgs e) {
            DAT_Track? tracl = (DAT_Track)LBX_AvailableTrack.SelectedItem;
            if (tracl != null) {
                // SelectedTrack is a new DAT_Track built from the listed one, so edits go to that
                // object and not to the listed instance until Add runs.
                SelectedTrack = new DAT_Track(tracl);
            } else {
                SelectedTrack = new DAT_Track();
                SelectedTrack.InitDefaultColors();
            }

            LaneColorItems.Clear();
            for (int i = 0; i < SelectedTrack.LaneNumber; i++) {
                // A lane uses its stored colour when one exists and is not blank, and
                // CONST.ENT_COLOR otherwise. For example, with 4 lanes and 2 stored colours, lanes
                // 3 and 4 get ENT_COLOR.
                System.Windows.Media.Color c = (System.Windows.Media.Color)ColorConverter.ConvertFromString((SelectedTrack.Color_Lane.Count > i && !string.IsNullOrWhiteSpace(SelectedTrack.Color_Lane[i])) ? SelectedTrack.Color_Lane[i] : CONST.ENT_COLOR);
                LaneColorItems.Add(new LaneColorItem { Index = i, LaneLabel = CONST.LANE + (i + 1).ToString(), LaneColor = c });
            }

            var storedSequence = SelectedTrack.LaneRotationSequence.ToList();

            // LinAltCust is 0 for Linear, 1 for Alternate and any other value for Custom. Checking
            // a radio button fires ChangeRotation, which regenerates the rotation text.
            if (SelectedTrack.LinAltCust == 0) {
                LinRot.IsChecked = true;
            } else if (SelectedTrack.LinAltCust == 1) {
                AltRot.IsChecked = true;
            } else {
                CusRot.IsChecked = true;
            }

            // This runs after the radio buttons are set, so the track's stored sequence replaces
            // the text that ChangeRotation just generated.
            TB_LaneRotation.Text = string.Join(CONST.D_T, storedSequence.Select(x => (x + 1).ToString()));
        }

        private void PreviewTextInput(object sender, TextCompositionEventArgs e) {
            Regex regex = new Regex(CONST.PREG_INT);
            // Handled is true when the typed text matches, so matching input is rejected rather
            // than accepted.
            e.Handled = regex.IsMatch(e.Text);
        }

        private void PreviewRank(object sender, TextCompositionEventArgs e) {
            Regex regex = new Regex(CONST.PREG_RANK);
            e.Handled = regex.IsMatch(e.Text);
        }

        private void TB_Lane_Changed(object sender, TextChangedEventArgs e) {
            // Lane count is clamped before the colour rows are resized: 0 becomes 1, and above 3
            // becomes 3 when not registered.
            if (SelectedTrack.LaneNumber == 0)
                SelectedTrack.LaneNumber = 1;
            else if (SelectedTrack.LaneNumber > 3 && !DAT_Global.RegData.Registered)
                SelectedTrack.LaneNumber = 3;

            int loopCount = LaneColorItems.Count;

            // Rows are added or removed only at the end, so each item's Index keeps matching its
            // lane. For example, with 2 rows and LaneNumber 5, rows 2, 3 and 4 are appended.
            if (SelectedTrack.LaneNumber > loopCount) {
                for (int i = loopCount; i < SelectedTrack.LaneNumber; i++) {
                    System.Windows.Media.Color c = (System.Windows.Media.Color)ColorConverter.ConvertFromString((SelectedTrack.Color_Lane.Count > i && !string.IsNullOrWhiteSpace(SelectedTrack.Color_Lane[i])) ? SelectedTrack.Color_Lane[i] : CONST.ENT_COLOR);
                    LaneColorItems.Add(new LaneColorItem { Index = i, LaneLabel = CONST.LANE + (i + 1).ToString(), LaneColor = c });
                }
            } else if (SelectedTrack.LaneNumber < loopCount) {
                for (int i = loopCount - 1; i >= SelectedTrack.LaneNumber; i--) {
                    LaneColorItems.RemoveAt(i);
                }
            }
            // The rotation text is regenerated whenever the lane count changes, which also
            // rewrites LaneRotationSequence through TB_LaneRotationChanged.
            TB_LaneRotation.Text = DAT_Global.General.GenerateSequence(TB_LaneRotation.Text, SelectedTrack.LaneNumber, SelectedTrack.LinAltCust);
        }

        private void BTN_Remove_Click(object sender, RoutedEventArgs e) {
            // Remove matches by TrackID, not by name. TxtNameSearch_TextChanged sets the ID when
            // the typed name matches a listed track, so the typed name decides which entry goes.
            var c = Tracks.FirstOrDefault(t => t.TrackID == SelectedTrack.TrackID);
            if (c != null) {
                Tracks.Remove(c);
                DAT_Track.Save(DAT_Global.CurrentSetting.DriverFolder + CONST.L3, Tracks.ToList());
            } else {
                System.Windows.MessageBox.Show(CONST.ENT_SET_COUNTRY_RM, CONST.WARNING, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BTN_Add_Click(object sender, RoutedEventArgs e) {
            if (string.IsNullOrWhiteSpace(SelectedTrack.TrackName)) {
                System.Windows.MessageBox.Show(CONST.ENT_SET_INDIV_EMPTY, CONST.WARNING, MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            List<string> LS = new List<string>();
            for (int i = 0; i < LaneColorItems.Count; i++)
                LS.Add($"#{LaneColorItems[i].LaneColor.R:X2}{LaneColorItems[i].LaneColor.G:X2}{LaneColorItems[i].LaneColor.B:X2}");
            // The list ends one entry past LaneNumber, with ENT_COLOR at index LaneNumber. For
            // example, 3 lanes give 4 entries, and index 3 holds ENT_COLOR.
            while (LS.Count <= SelectedTrack.LaneNumber)
                LS.Add(CONST.ENT_COLOR);
            LS[SelectedTrack.LaneNumber] = CONST.ENT_COLOR;

            SelectedTrack.Color_Lane = LS;

            // Names are compared after upper-casing and trimming, so " Monza" and "monza" count as
            // the same track and the existing entry is overwritten in place.
            DAT_Track? existing = Tracks.FirstOrDefault(t => t.TrackName.ToUpper().Trim() == SelectedTrack.TrackName.ToUpper().Trim());
            if (existing != null) {
                existing.CopyTrack(SelectedTrack);
                // When the edited track is the current race track, that copy is updated too, so
                // the active setting picks up the changes.
                if (DAT_Global.CurrentSetting.RaceTrack != null && DAT_Global.CurrentSetting.RaceTrack.TrackID == existing.TrackID) {
                    DAT_Global.CurrentSetting.RaceTrack.CopyTrack(existing);
                }
            } else {
                // auto-assign a new ID
                SelectedTrack.TrackID = Tracks.Any() ? Tracks.Max(t => t.TrackID) + 1 : 1;
                // New IDs are the highest ID plus one. For example, IDs 1 and 4 give 5, and an
                // empty list gives 1.
                SelectedTrack.TrackName = SelectedTrack.TrackName.Trim();
                Tracks.Add(SelectedTrack);
                DAT_Global.Log.LogWrite(CONST.LOG_Add + SelectedTrack.TrackName);
            }

            DAT_Track.Save(DAT_Global.CurrentSetting.DriverFolder + CONST.L3, Tracks.ToList());

            // A fresh track replaces the working one, because the just-added SelectedTrack object
            // now lives in Tracks and later edits would change it.
            SelectedTrack = new DAT_Track();
        }

        private void TxtNameSearch_TextChanged(object sender, TextChangedEventArgs e) {
            DAT_Track? existing = Tracks.FirstOrDefault(t => t.TrackName.ToUpper().Trim() == TB_Name.Text.ToUpper().Trim());
            if (existing == null) {
                SelectedTrack.TrackID = Tracks.Any() ? Tracks.Max(t => t.TrackID) + 1 : 1;
            } else {
                SelectedTrack.TrackID = existing.TrackID;
            }
            // The property is raised again so bindings through SelectedTrack, including the
            // read-only ID box, read the new ID.
            NotifyPropertyChanged(nameof(SelectedTrack));
        }

        private void TB_LaneRotationChanged(object sender, TextChangedEventArgs e) {
            SelectedTrack.LaneRotationSequence?.Clear();
            // The trailing dash is trimmed so a separator typed last adds no empty part. For
            // example, "1-3-2" becomes [0,2,1]. A single number with no dash leaves the sequence
            // empty.
            string[] splitText = TB_LaneRotation.Text.TrimEnd('-').Split('-');

            if (splitText.Length > 1) {
                int value = 0;
                foreach (string sN in splitText) {
                    // When parsing fails, TryParse sets value to 0, and that 0 is added without
                    // the decrement.
                    if (int.TryParse(sN, out value))
                        value -= 1;
                    SelectedTrack.LaneRotationSequence.Add(value);
                }
            }
        }

        private void ChangeRotation(object sender, RoutedEventArgs e) {
            if (LinRot.IsChecked ?? false) {
                SelectedTrack.LinAltCust = 0;
            } else if (AltRot.IsChecked ?? false) {
                SelectedTrack.LinAltCust = 1;
            } else {
                SelectedTrack.LinAltCust = 2;
            }

            // The sequence is regenerated from the current text, lane count and mode, and
            // assigning it reparses it into LaneRotationSequence.
            TB_LaneRotation.Text = DAT_Global.General.GenerateSequence(TB_LaneRotation.Text, SelectedTrack.LaneNumber, SelectedTrack.LinAltCust);
        }

        private void RdB_StartMode_check(object sender, RoutedEventArgs e) {
            // The three start-mode buttons are bound OneWay, so this handler is the only path that
            // writes them back to the track. They share one group, so at most one is true.
            SelectedTrack.FalseStart = ChkFalseStart.IsChecked ?? false;
            SelectedTrack.StartBefore = StartBefore.IsChecked ?? false;
            SelectedTrack.StartAfter = StartAfter.IsChecked ?? false;
        }

        private void BTN_Clear_Click(object sender, RoutedEventArgs e) {
            SelectedTrack = new DAT_Track();
        }
    }

    /// <summary>
    /// One row per lane in the colour list. LaneColor raises change notification so the picker's
    /// two-way binding and BTN_Add_Click see the same colour.
    /// </summary>
    public class LaneColorItem : INotifyPropertyChanged {
        public string LaneLabel { get; set; }
        public int Index { get; set; }

        private Color _laneColor;
        public Color LaneColor {
            get => _laneColor;
            set {
                _laneColor = value;
                NotifyPropertyChanged(nameof(LaneColor));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(string propertyName) {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

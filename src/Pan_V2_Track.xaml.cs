/*
 * Keeps the list of tracks from the driver folder's track data file, plus a working object,
 * SelectedTrack, that the form's boxes bind to. Clicking a list entry puts a new DAT_Track built
 * from that entry into SelectedTrack, then rebuilds the lane colour rows and the rotation text.
 * Save writes the colours into SelectedTrack and then does one of two things. If a track with the
 * same trimmed, case-insensitive name exists, it is updated; otherwise the new track is appended
 * with the next ID. Save, Remove and Close each rewrite the whole file from Tracks.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per Pan_V2_Track.xaml
    /// </summary>
    public partial class Pan_V2_Track : UserControl, INotifyPropertyChanged
    {
        private DockPanel Reference_Dock;
        private DAT_Track _SelectedTrack;

        // 👉 property con cui fare il binding per i colori delle corsie
        public ObservableCollection<LaneColorItem> LaneColorItems { get; } = new ObservableCollection<LaneColorItem>();

        /// <summary>
        /// Assigning a new object raises PropertyChanged, so every SelectedTrack.* binding in the
        /// XAML reads the new object.
        /// </summary>
        public DAT_Track SelectedTrack
        {
            get { return _SelectedTrack; }
            set
            {
                _SelectedTrack = value;
                NotifyPropertyChanged("SelectedTrack");
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Source of the list box; every save writes this whole collection, in this order.
        /// </summary>
        public ObservableCollection<DAT_Track> Tracks { get; } = new ObservableCollection<DAT_Track>();

        /// <summary>
        /// DataContext is this control, so the XAML binding paths (Tracks, SelectedTrack.*,
        /// LaneColorItems) resolve against its own properties.
        /// </summary>
        public Pan_V2_Track(ref DockPanel Parent_Dock)
        {
            InitializeComponent();

            Reference_Dock = Parent_Dock;

            // Binding al DataContext
            this.DataContext = this;

            // The same driver-folder path is used by Close, Remove and Save.
            List<DAT_Track> tracks = DAT_Track.Load(DAT_Global.CurrentSetting.DriverFolder + "/_TRACK_DAT.dat");

            Tracks.Clear();
            foreach (DAT_Track tr in tracks) Tracks.Add(tr);

            SelectedTrack = new DAT_Track();

            // mostra la sequenza corrente come testo (separata da '-')
            TB_LaneRotation.Text = string.Join("-", SelectedTrack.LaneRotationSequence.Select(x => (x + 1).ToString()));
            // The handler is attached only after the first text is set, so the initial fill does
            // not clear or re-parse the new track's sequence.
            TB_LaneRotation.TextChanged += TB_LaneRotationChanged;
        }

        /// <summary>
        /// The save result is only logged; the hosting window closes whether or not the write
        /// succeeded.
        /// </summary>
        private void BTN_Close_Click(object sender, RoutedEventArgs e)
        {
            // close
            if (DAT_Track.Save(DAT_Global.CurrentSetting.DriverFolder + "/_TRACK_DAT.dat", Tracks.ToList()))
            {
                DAT_Global.Log.LogWrite("Track FILE saved");
            }
            else 
            {
                DAT_Global.Log.LogWrite("Error on track FILE save");
            }
            Window.GetWindow(this).Close();
        }

        #region switch window mode (maximize minimize)

        /// <summary>
        /// Toggles between maximized and normal, so a second click restores the window.
        /// </summary>
        private void Window_resize(object sender, RoutedEventArgs e)
        {
            var win = Window.GetWindow(this);
            if (win.WindowState == WindowState.Maximized) win.WindowState = WindowState.Normal;
            else win.WindowState = WindowState.Maximized;
        }

        private void Window_Iconize_Click(object sender, RoutedEventArgs e)
        {
            var win = Window.GetWindow(this);
            win.WindowState = WindowState.Minimized;
        }

        #endregion

        /// <summary>
        /// Runs on mouse-up over the list; a click that leaves nothing selected starts a new track
        /// with default colours instead.
        /// </summary>
        private void Clicked_Track_View(object sender, MouseButtonEventArgs e)
        {
            if (LBX_AvailableTrack.SelectedItem is DAT_Track trk)
                SelectedTrack = new DAT_Track(trk);
            else
            {
                SelectedTrack = new DAT_Track();
                SelectedTrack.InitDefaultColors();
            }

            // 👉 ricostruisci la lista colori in base alle corsie
            LaneColorItems.Clear();
            // One row per lane; Color_Lane entries at or beyond LaneNumber are not shown. Example:
            // LaneNumber 4 with two stored colours gives rows 3 and 4 the fallback "#2980B9". A
            // stored string that ColorConverter cannot parse throws here.
            for (int i = 0; i < SelectedTrack.LaneNumber; i++)
            {
                // Prova a leggere il colore se disponibile, altrimenti default #2980B9
                Color initial = (Color)ColorConverter.ConvertFromString(
                    (SelectedTrack.Color_Lane.Count > i && !string.IsNullOrWhiteSpace(SelectedTrack.Color_Lane[i]))
                        ? SelectedTrack.Color_Lane[i]
                        : "#2980B9"
                );

                LaneColorItems.Add(new LaneColorItem
                {
                    Index = i,
                    LaneLabel = "Lane " + (i + 1),
                    LaneColor = initial
                });
            }

            #region select RadioButton

            // LinAltCust 0 is linear, 1 is alternate and any other value is custom. Checking a
            // radio that was not already checked fires ChangeRotation, which regenerates the
            // rotation text. The text is then set again from the stored sequence, so the saved
            // order wins. Values are stored zero-based and shown one-based, joined with the '-' that
            // TB_LaneRotationChanged splits on: [0,2,1] appears as "1-3-2".
            var storedSequence = SelectedTrack.LaneRotationSequence.ToList();
            if (SelectedTrack.LinAltCust == 0)
            {
                LinRot.IsChecked = true;
            }
            else if (SelectedTrack.LinAltCust == 1)
            {
                AltRot.IsChecked = true;
            }
            else
            {
                CusRot.IsChecked = true;
            }

            // mostra la sequenza corrente come testo (separata da '-')
            TB_LaneRotation.Text = string.Join("-", storedSequence.Select(x => (x + 1).ToString()));

            #endregion

        }

        #region DATA VALIDATION
        /// <summary>
        /// The pattern is anchored at the end, so typed text is rejected when it ends in anything
        /// other than digits or a dot: "7" passes, "a" is blocked.
        /// </summary>
        private void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9.]+$");
            e.Handled = regex.IsMatch(e.Text);
        }
        /// <summary>
        /// Same check, but it allows '-' instead of '.', because the rotation box uses '-' between
        /// lanes.
        /// </summary>
        private void PreviewRank(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex("[^0-9-]+$");
            e.Handled = regex.IsMatch(e.Text);
        }

        #endregion

        /// <summary>
        /// Runs on every change of the lane box. It clamps LaneNumber to at least 1, and to at most
        /// 3 when not registered. Then it grows or shrinks the colour rows without touching the
        /// rows that stay. Finally it passes the rotation text through GenerateSequence with the
        /// new count and mode.
        /// </summary>
        private void TB_Lane_Changed(object sender, TextChangedEventArgs e)
        {
            #region Max Lane in Free MOD
            if (SelectedTrack.LaneNumber == 0) SelectedTrack.LaneNumber = 1;
            if (SelectedTrack.LaneNumber > 3 && !DAT_Global.RegData.Registered) SelectedTrack.LaneNumber = 3;
            #endregion


            int currentCount = LaneColorItems.Count;

            // Aggiungi elementi se servono
            if (SelectedTrack.LaneNumber > currentCount)
            {
                // Example: 2 rows and LaneNumber 4 adds "Lane 3" and "Lane 4", taking colours from
                // Color_Lane[2] and [3] when present.
                for (int i = currentCount; i < SelectedTrack.LaneNumber; i++)
                {
                    Color initial = (Color)ColorConverter.ConvertFromString(
                        (SelectedTrack.Color_Lane.Count > i && !string.IsNullOrWhiteSpace(SelectedTrack.Color_Lane[i]))
                            ? SelectedTrack.Color_Lane[i]
                            : "#2980B9"
                    );

                    LaneColorItems.Add(new LaneColorItem
                    {
                        Index = i,
                        LaneLabel = "Lane " + (i + 1),
                        LaneColor = initial
                    });
                }
            }
            // Rimuovi elementi se sono troppi
            else if (SelectedTrack.LaneNumber < currentCount)
            {
                // Rows are removed from the end, so the indexes still to be removed stay valid:
                // going from 4 rows to 1 removes indexes 3, 2, then 1.
                for (int i = currentCount - 1; i >= SelectedTrack.LaneNumber; i--)
                {
                    LaneColorItems.RemoveAt(i);
                }
            }

            // Rigenera la sequenza coerente col numero corsie
            TB_LaneRotation.Text = DAT_Global.General.GenerateSequence(
                TB_LaneRotation.Text,
                SelectedTrack.LaneNumber,
                SelectedTrack.LinAltCust
            );
        }

        /// <summary>
        /// Matches by TrackID, because SelectedTrack is never the list object itself. Typing an
        /// existing name gives the form that track's ID (see TxtNameSearch_TextChanged), so Remove
        /// then finds it. The file is rewritten at once; the form keeps its contents.
        /// </summary>
        private void BTN_Remove_Click(object sender, RoutedEventArgs e)
        {
            // Trova l'elemento equivalente nella collection osservata
            var orig = Tracks.FirstOrDefault(t => t.TrackID == SelectedTrack.TrackID);
            if (orig != null)
            {
                Tracks.Remove(orig);
               DAT_Track.Save(DAT_Global.CurrentSetting.DriverFolder + "/_TRACK_DAT.dat", Tracks.ToList());
            }
            else
            {
                MessageBox.Show("This track has yet to be saved", "Tracks", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }

        private void BTN_Add_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(SelectedTrack.TrackName))
            {
                MessageBox.Show("The Track Name can not be blank","Tracks", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Alpha is dropped: each picker colour becomes "#RRGGBB".
            List<string> colorsHex = new List<string>();
            for (int i = 0; i < LaneColorItems.Count; i++)
            {
                var c = LaneColorItems[i].LaneColor;
                colorsHex.Add(string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B)); // "#RRGGBB"
            }

            // Assicura almeno un elemento in più per la pit
            while (colorsHex.Count <= SelectedTrack.LaneNumber) colorsHex.Add("#2980B9");
            // The list is padded so index LaneNumber exists, and that slot always holds the pit
            // colour. Example: 3 lanes gives 3 lane colours plus the pit colour at index 3.
            colorsHex[SelectedTrack.LaneNumber] = "#2980B9"; // default pit
            SelectedTrack.Color_Lane = colorsHex;

            // salva
            // Search track by name in memory
            DAT_Track existingTrack = Tracks.FirstOrDefault(t => t.TrackName.ToUpper().Trim() == SelectedTrack.TrackName.ToUpper().Trim());

            // Names match after trimming and upper-casing, so " Monza" and "MONZA " count as the
            // same track.
            if (existingTrack != null)
            {
                // Track with same name found → update existing
                    existingTrack.CopyTrack(SelectedTrack);
                // When the updated track is the current race track, the copy in CurrentSetting is
                // refreshed as well, so the current race settings see the edit.
                if (DAT_Global.CurrentSetting.RaceTrack != null && DAT_Global.CurrentSetting.RaceTrack.TrackID == existingTrack.TrackID)
                {
                    DAT_Global.CurrentSetting.RaceTrack.CopyTrack(existingTrack);
                }
            }
            else
            {
                // New track name → assign the next free ID
                SelectedTrack.TrackID = Tracks.Any() ? Tracks.Max(t => t.TrackID) + 1 : 1;
                // New IDs are the maximum plus one, or 1 for an empty list: IDs 1, 2, 5 give 6.
                // The form object itself goes into the list.
                SelectedTrack.TrackName = SelectedTrack.TrackName.Trim();
                Tracks.Add(SelectedTrack); // Set new object
                DAT_Global.Log.LogWrite("New Track Added!! " + SelectedTrack.TrackName);

            }

            // save all listed track
            DAT_Track.Save(DAT_Global.CurrentSetting.DriverFolder + "/_TRACK_DAT.dat", Tracks.ToList());
            // A fresh object replaces the form, so later edits do not change the entry that was
            // just added.
            SelectedTrack = new DAT_Track(); // reset form
            // The rotation text stays on screen, so the new form holds the sequence it shows.
            TB_LaneRotationChanged(null, null);
        }

        /// <summary>
        /// On each keystroke this shows the ID that Save would use: the matching track's ID, or the
        /// next free one.
        /// </summary>
        private void TxtNameSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            var existing = Tracks.FirstOrDefault(t => t.TrackName.ToUpper().Trim() == TB_Name.Text.ToUpper().Trim());
            if (existing == null)
            {
                // Trova il prossimo ID disponibile
                SelectedTrack.TrackID = Tracks.Any() ? Tracks.Max(t => t.TrackID) + 1 : 1;
            }
            else
            {
                SelectedTrack.TrackID = existing.TrackID;
            }

            // The ID box is one-way bound, so SelectedTrack is re-announced to make it read the
            // new TrackID.
            NotifyPropertyChanged(nameof(SelectedTrack));
        }
        private void TB_LaneRotationChanged(object sender, TextChangedEventArgs e)
        {
            SelectedTrack.LaneRotationSequence?.Clear();

            // A trailing '-' is dropped, and parts are read one-based and stored zero-based:
            // "1-3-2-" gives [0,2,1]. Text with no '-' leaves the sequence empty. A part that
            // fails to parse adds 0, so "1--2" gives [0,0,1].
            string[] parts = TB_LaneRotation.Text.TrimEnd('-').Split('-');
            if (parts.Length > 1)
            {
                int val = 0;
                foreach (string v in parts)
                {
                    if (int.TryParse(v, out val)){ val--; };
                    SelectedTrack.LaneRotationSequence.Add(val);
                }
            }
        }
        /// <summary>
        /// Also fires when Clicked_Track_View checks a radio. It maps the choice to 0, 1 or 2
        /// before regenerating the text, because GenerateSequence takes the mode as an argument.
        /// </summary>
        private void ChangeRotation(object sender, RoutedEventArgs e)
        {
            if (LinRot.IsChecked.GetValueOrDefault()){
                SelectedTrack.LinAltCust = 0;
            }
            else if (AltRot.IsChecked.GetValueOrDefault()){
                SelectedTrack.LinAltCust = 1;
            }
            else
            {
                SelectedTrack.LinAltCust = 2;
            }
            TB_LaneRotation.Text = DAT_Global.General.GenerateSequence(TB_LaneRotation.Text, SelectedTrack.LaneNumber, SelectedTrack.LinAltCust);
        }
        /// <summary>
        /// All three radios are read on any Checked event; they share one group, so after a check
        /// exactly one flag is true.
        /// </summary>
        private void RdB_StartMode_check(object sender, RoutedEventArgs e)
        {
            SelectedTrack.FalseStart = ChkFalseStart.IsChecked.GetValueOrDefault();
            SelectedTrack.StartBefore = StartBefore.IsChecked.GetValueOrDefault();
            SelectedTrack.StartAfter = StartAfter.IsChecked.GetValueOrDefault();
        }

        /// <summary>
        /// Only SelectedTrack is replaced. The colour rows and rotation text keep their contents
        /// until a track is clicked or the lane count changes; the new track takes the rotation shown.
        /// </summary>
        private void BTN_Clear_Click(object sender, RoutedEventArgs e)
        {
            SelectedTrack = new DAT_Track();
            TB_LaneRotationChanged(null, null);
        }
    }

    /// <summary>
    /// One row of the lane colour template. Only LaneColor raises change notifications, since the
    /// picker writes it through a two-way binding; the label and index are set once, when the row
    /// is created.
    /// </summary>
    public class LaneColorItem : INotifyPropertyChanged
    {
        public string LaneLabel { get; set; }
        public int Index { get; set; }

        private Color _laneColor;
        public Color LaneColor
        {
            get { return _laneColor; }
            set { _laneColor = value; NotifyPropertyChanged(nameof(LaneColor)); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

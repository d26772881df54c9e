/*
 * Runs a warm-up phase for a multi-lane track and shows it as one LaneCountdown item per lane,
 * bound to IC_Lanes, each with a remaining count, a progress bar and a car marker. Data from
 * DAT_Global.SRSsys arrives through the DataReady and DSx00_tick events and is passed to
 * Interpreter. UIupdate then branches on its RxState: READY starts the warm-up, LAPS advances one
 * lane through ProcessLap, and END stops it. In time mode a one-second DispatcherTimer counts down
 * a shared _remainingTime, while in lap mode each lap lowers that lane's own RemainingValue. The
 * settings panel writes straight into DAT_Global.CurrentSetting and ignores edits while a warm-up
 * is active.
 */
using ia;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace NORRELIX
{
    public partial class Win_WarmUp : Window
    {
        /// <summary>
        /// Created once in the constructor and started only by StartWarmUp in time mode; it is
        /// stopped by StopWarmUp or when the countdown reaches zero.
        /// </summary>
        private DispatcherTimer _warmUpTimer;
        /// <summary>
        /// One countdown shared by all lanes in time mode. Setup and UpdateUIAfterSettingChange
        /// reset it from WarmUpDuration, WarmUpTimer_Tick lowers it, and ProcessLap reads it to
        /// derive each lane's progress.
        /// </summary>
        private TimeSpan _remainingTime;

        // Definition eines visuellen Elements für Wettbewerbsfahrzeuge auf unterschiedlichen Bahnen
        public class LaneCountdown : INotifyPropertyChanged
        {
            /// <summary>
            /// Backing fields for the bound properties. The RemainingValue setter raises no
            /// notification, so the text shown always comes from Remaining, which callers set
            /// alongside it.
            /// </summary>
            private string _laneName; private string _driverName; private string _remaining; private int _remainingValue; private Brush _colorBrush;
            private double _progressPercent; private double _carVerticalOffset;
            public int LaneIndex { get; set; }
            public string LaneName { get => _laneName; set { _laneName = value; OnPropertyChanged(qr.HH()); } }
            public string DriverName { get => _driverName; set { _driverName = value; OnPropertyChanged(qr.Hh()); } }
            public string Remaining { get => _remaining; set { _remaining = value; OnPropertyChanged(qr.HI()); } }
            public int RemainingValue { get => _remainingValue; set => _remainingValue = value; } // Zählwert Runden
            public Brush ColorBrush { get => _colorBrush; set { _colorBrush = value; OnPropertyChanged(qr.Hi()); } }
            /// <summary>
            /// Values above 100 are clamped and lower values are not. The setter raises three
            /// notifications, because bindings on values computed from this field must refresh with
            /// it.
            /// </summary>
            public double ProgressPercent
            {
                get => _progressPercent;
                set 
                { 
                    _progressPercent = value; 
                    if (_progressPercent > 100) _progressPercent = 100; // Clamp
                    OnPropertyChanged(qr.HJ()); 
                    OnPropertyChanged(qr.Hj()); 
                    OnPropertyChanged(qr.HK()); 
                }
            }
            /// <summary>
            /// Also raises a notification that ProgressPercent raises too, since CarMargin is
            /// computed from both fields.
            /// </summary>
            public double CarVerticalOffset { get => _carVerticalOffset; set { _carVerticalOffset = value; OnPropertyChanged(qr.Hk()); OnPropertyChanged(qr.Hj()); } }
            /// <summary>
            /// The left margin scales progress onto a 560-unit track, so 50 % gives 280 and 100 %
            /// gives 560; the top margin is the lane's vertical offset.
            /// </summary>
            public Thickness CarMargin => new Thickness((_progressPercent / 100.0) * 560, _carVerticalOffset, 0, 0);
            /// <summary>
            /// Uses the same scaling plus 20, so 0 % gives a width of 20 and 100 % gives 580.
            /// </summary>
            public double ProgressWidth => ((_progressPercent / 100.0) * 560) + 20; // Mindestens 20 breit
            private double _opacity = 1.0;
            public double Opacity { get => _opacity; set { _opacity = value; OnPropertyChanged(qr.HL()); } }
            /// <summary>
            /// Set when a lane runs out of laps or time, after which ProcessLap ignores further
            /// laps on it; StartWarmUp clears it again.
            /// </summary>
            public bool IsFinished { get; set; }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// Bound as the ItemsSource of IC_Lanes and rebuilt by Setup. Lookups by lane number go
        /// through LaneIndex, not through the position in this collection.
        /// </summary>
        public ObservableCollection<LaneCountdown> ActiveLanes { get; set; } = new ObservableCollection<LaneCountdown>();
        /// <summary>
        /// Gates lap processing, READY handling, settings edits and what the Stop button does.
        /// </summary>
        public bool IsWarmUpActive { get; private set; }

        /// <summary>
        /// laneColors and driverNames may be null or shorter than numLanes; Setup fills any missing
        /// entries with defaults.
        /// </summary>
        public Win_WarmUp(int numLanes, Brush[] laneColors = null, string[] driverNames = null)
        {
            InitializeComponent();
            // Binding before Setup fills the collection works because ObservableCollection reports
            // each add to the control.
            IC_Lanes.ItemsSource = ActiveLanes;

            _warmUpTimer = new DispatcherTimer();
            _warmUpTimer.Interval = TimeSpan.FromSeconds(1);
            _warmUpTimer.Tick += WarmUpTimer_Tick;

            Setup(numLanes, laneColors, driverNames);
        }

        // Installieren aktiver Segment-Empfangsbereitschaft 
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Subscribed on load and removed in OnClosed; without the removal, the global system
            // object would keep calling into the closed window.
            DAT_Global.SRSsys.DataReady  += LocalDatareceived;
            DAT_Global.SRSsys.DSx00_tick += DSx00Tick;
        }

        // Demontieren der Segment-Empfangsbereitschaft
        protected override void OnClosed(EventArgs e)
        {
            DAT_Global.SRSsys.DataReady  -= LocalDatareceived;
            DAT_Global.SRSsys.DSx00_tick -= DSx00Tick;
            base.OnClosed(e);
        }

        // Ereignisverarbeitung des Segment-Empfangs (COM- Interface; LAP-Impulse)
        private void LocalDatareceived(object sender, ENG_System.SysEventArgs e)
        {
            // Any exception from interpreting or updating is swallowed, so a bad message is
            // dropped without notice.
            try
            {
                DAT_Global.SRSsys.Interpreter(e.RxData, new DateTime(), qr.b(), Datatransporter.RxStates.TIMEWAP, null);
                UIupdate(e.RxData);
            }
            catch { }
        }

        // Ereignisverarbeitung der anstehenden DS100 Hardware-Ticks 
        private void DSx00Tick(object sender, ENG_System.SysEventArgs e)
        {
            try
            {
                // Hardware ticks follow exactly the same path as received data.
                DAT_Global.SRSsys.Interpreter(e.RxData, new DateTime(), qr.b(), Datatransporter.RxStates.TIMEWAP, null);
                UIupdate(e.RxData);
            }
            catch { }
        }

        // Anzeigedaten innerhalb des WarmUp- Fensters aktualisieren
        public void UIupdate(Datatransporter tmpRx)
        {
            // Every UI change is passed through Dispatcher.Invoke, which runs it on the window's
            // thread and blocks the calling event thread until it has finished.
            if (tmpRx.RxState == Datatransporter.RxStates.READY)
            {
                // A READY that arrives while a warm-up is running is ignored, so the running
                // counters are not reset.
                if (!IsWarmUpActive)
                {
                    this.Dispatcher.Invoke(() => StartWarmUp());
                }
                return;
            }

            if (tmpRx.RxState == Datatransporter.RxStates.LAPS)
            {
                // Laps that arrive before the start are dropped.
                if (IsWarmUpActive)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        ProcessLap(tmpRx.RxLane);
                    });
                }
                return;
            }

            // END stops the warm-up whatever its state; any other RxState falls through with no
            // effect.
            if (tmpRx.RxState == Datatransporter.RxStates.END)
            {
                this.Dispatcher.Invoke(() =>
                {
                    StopWarmUp();
                });
                return;
            }
        }

        // Setup- Anzeige erzeugen
        private void Setup(int numLanes, Brush[] laneColors, string[] driverNames)
        {
            IsWarmUpActive = false;

            PAN_Settings.Visibility = Visibility.Visible;
            if (DAT_Global.CurrentSetting.WarmUpIsTimeMode)
            {
                RB_ModeTime.IsChecked = true;
            }
            else
            {
                RB_ModeLaps.IsChecked = true;
            }
            TB_SetTime.Text = DAT_Global.CurrentSetting.WarmUpDuration.ToString();
            TB_SetLaps.Text = DAT_Global.CurrentSetting.WarmUpLaps.ToString();
            
            // For this interface selection the Start button and settings panel are hidden, so a
            // warm-up can begin only through a READY event.
            if (DAT_Global.CurrentSetting.SelectedHwInterface == qr.v())
            {
                BTN_Start.Visibility = Visibility.Collapsed;
                BTN_Stop.Content = qr.BQ();
                TXT_DS_Info.Visibility = Visibility.Visible;
                PAN_Settings.Visibility = Visibility.Collapsed;
            }
            else
            {
                BTN_Start.Visibility = Visibility.Visible;
                BTN_Stop.Content = qr.Bq();
                TXT_DS_Info.Visibility = Visibility.Collapsed;
            }

            ActiveLanes.Clear();

            // Erstellt Items für die Controller
            for (int i = 0; i < numLanes; i++)
            {
                double offset = 0;
                if (numLanes > 1)
                {
                    // Spreads the car markers evenly from -25 to +25. With 3 lanes the step is
                    // 50/2 = 25, giving -25, 0 and 25; a single lane stays at 0.
                    offset = -25 + (50.0 / (numLanes - 1)) * i;
                }

                // A missing color falls back to white, and a missing driver name to a default text
                // plus the 1-based lane number.
                Brush bcolor = (laneColors != null && i < laneColors.Length) ? laneColors[i] : Brushes.White;
                string driverName = (driverNames != null && i < driverNames.Length) ? driverNames[i] : qr.BO() + (i + 1);

                // LaneIndex is 1-based, and ProcessLap matches it against the lane number it
                // receives.
                ActiveLanes.Add(new LaneCountdown
                {
                    LaneIndex = (i + 1),
                    LaneName = qr.Bg() + (i + 1),
                    DriverName = driverName,
                    CarVerticalOffset = offset,
                    Remaining = DAT_Global.CurrentSetting.WarmUpIsTimeMode ? qr.N() : DAT_Global.CurrentSetting.WarmUpLaps.ToString(), // Laps- bzw. Zeitwert 
                    RemainingValue = DAT_Global.CurrentSetting.WarmUpIsTimeMode ? 0 : DAT_Global.CurrentSetting.WarmUpLaps,
                    ProgressPercent = 0,
                    ColorBrush = bcolor,
                    IsFinished = false
                }); 
            }

            if (DAT_Global.CurrentSetting.WarmUpIsTimeMode)
            {
                _remainingTime = TimeSpan.FromSeconds(DAT_Global.CurrentSetting.WarmUpDuration);
                TXT_MainCounter.Text = _remainingTime.ToString(qr.BR());
            }
            else
            {
                TXT_MainCounter.Text = DAT_Global.CurrentSetting.WarmUpLaps + qr.Br();
            }
        }

        // Program starten in Hardwaremodus
        private void BTN_Start_Click(object sender, RoutedEventArgs e)
        {
            // This click only restarts the system. StartWarmUp is reached later, through UIupdate
            // on READY.
            if (!IsWarmUpActive)
            {
                DAT_Global.SRSsys.SysRestart();
            }
        }

        // Im Dialog angezeigtes Programm (Aufwärmphase, Rennen, Hardwareansteuerung) beenden 
        private void BTN_Stop_Click(object sender, RoutedEventArgs e)
        {
            // A running warm-up is stopped and the race restarted before closing; the window
            // closes in every case.
            if (IsWarmUpActive)
            {
                StopWarmUp();
                DAT_Global.SRSsys.SysRestartRace();
            }
            Close();
        }

        // Programm starten in Aufwärmmodus
        public void StartWarmUp()
        {
            // Resets the counters from the current settings and undoes the dimming of finished
            // lanes before the warm-up becomes active.
            UpdateUIAfterSettingChange();
            foreach (var lane in ActiveLanes)
            {
                lane.IsFinished = false;
                lane.Opacity = 1.0;
            }
            IsWarmUpActive = true;
            BTN_Start.Visibility = Visibility.Collapsed;
            BTN_Stop.Content = qr.BS();
            PAN_Settings.Visibility = Visibility.Collapsed;
            // Lap mode needs no timer, because its progress is driven only by LAPS events.
            if (DAT_Global.CurrentSetting.WarmUpIsTimeMode)
            {
                _warmUpTimer.Start();
            }
        }

        // Programm stoppen Aufwärmmodus 
        public void StopWarmUp()
        {
            // Leaves all lane values and the main counter as they are.
            IsWarmUpActive = false;
            _warmUpTimer.Stop();
        }

        // Countdown im Zeitmodus
        private void WarmUpTimer_Tick(object sender, EventArgs e)
        {
            // The guard makes ticks after zero do nothing. With 90 s the counter shows 89 after
            // the first tick and reaches 0 on the 90th.
            if (_remainingTime.TotalSeconds > 0)
            {
                _remainingTime = _remainingTime.Subtract(TimeSpan.FromSeconds(1));
                TXT_MainCounter.Text = _remainingTime.ToString(qr.BR());

                // No lane is marked finished here. Each lane finishes in ProcessLap on its next
                // reported lap after time runs out.
                if (_remainingTime.TotalSeconds <= 0)
                {
                    _warmUpTimer.Stop();
                    if (DAT_Global.CurrentSetting.SelectedHwInterface == qr.v())
                    {
                        TXT_MainCounter.Text = qr.Bs();
                        TXT_MainCounter.Foreground = Brushes.Red;
                    }
                    else
                    {
                        TXT_MainCounter.Text = qr.BT();
                        TXT_MainCounter.Foreground = Brushes.Orange;
                    }
                }
            }
        }

        // Logik letzte Warmup- Runden
        public void ProcessLap(int laneIndex)
        {
            // Laps for unknown or finished lanes are ignored.
            if (!IsWarmUpActive) return;

            var lane = ActiveLanes.FirstOrDefault(l => l.LaneIndex == laneIndex);
            if (lane == null || lane.IsFinished) return;

            if (DAT_Global.CurrentSetting.WarmUpIsTimeMode)
            {
                // Zeitmodus: Der Fortschritt basiert auf der globalen Zeit; nur den Pfeil (Bahn)/Balken- Fortschritt aktualisieren
                double elapsed = DAT_Global.CurrentSetting.WarmUpDuration - _remainingTime.TotalSeconds;
                // Example: a duration of 120 s with 30 s remaining gives 90 s elapsed and 75 %
                // progress. The settings editor accepts only positive durations.
                lane.ProgressPercent = (elapsed / DAT_Global.CurrentSetting.WarmUpDuration) * 100.0;

                // Wenn Zeit abgelaufen, diese Bahn stoppen
                if (_remainingTime.TotalSeconds <= 0)
                {
                    lane.IsFinished = true;
                    lane.Opacity = 0.3;
                    lane.Remaining = qr.Bt();
                    lane.ProgressPercent = 100;

                    // STOP Signal an Controller
                    if (DAT_Global.CurrentSetting.SelectedHwInterface == qr.f())
                    {
                        // Builds one token per track lane up to RaceTrack.LaneNumber: qr.aO() for
                        // a lane still running, qr.m() otherwise. A lane missing from ActiveLanes
                        // counts as not running.
                        var _bufferGO = qr.b();
                        for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
                        {
                            // Wir prüfen den globalen Status dieser Bahn
                            var otherLane = ActiveLanes.FirstOrDefault(x => x.LaneIndex == i + 1);
                            _bufferGO += (otherLane != null && !otherLane.IsFinished) ? qr.aO() : qr.m();
                        }
                        DAT_Global.SRSsys.ComWrite(qr.BU() + _bufferGO + qr.ar());
                    }
                }
            }
            else
            {
                // Runden- Modus: Jede Runde verringert den Zähler. Wenn 0 erreicht ist, diese Bahn stoppen.
                lane.RemainingValue--;
                
                // Fortschritt- Balken basierend auf Runde aktualisieren
                double completedLaps = DAT_Global.CurrentSetting.WarmUpLaps - lane.RemainingValue;
                lane.ProgressPercent = (completedLaps / DAT_Global.CurrentSetting.WarmUpLaps) * 100.0;

                if (lane.RemainingValue <= 0)
                {
                    // Clamps at zero, so the main counter below never goes negative.
                    lane.RemainingValue = 0;
                    lane.IsFinished = true;
                    lane.Opacity = 0.3;
                    lane.Remaining = qr.m();
                    lane.ProgressPercent = 100;

                    if (DAT_Global.CurrentSetting.SelectedHwInterface == qr.f()) // Nur im HW- Modus 
                    {
                        string bufferGO = qr.b();
                        for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
                        {
                            var otherLane = ActiveLanes.FirstOrDefault(x => x.LaneIndex == i + 1);
                            bufferGO += (otherLane != null && !otherLane.IsFinished) ? qr.aO() : qr.m();
                        }
                        DAT_Global.SRSsys.ComWrite(qr.BU() + bufferGO + qr.ar());
                    }
                }
                else
                {
                    lane.Remaining = lane.RemainingValue.ToString();
                }

                // Hauptzähler folgt dem maximalen verbleibenden Wert
                int maxRem = ActiveLanes.Max(l => l.RemainingValue);
                TXT_MainCounter.Text = maxRem + qr.Br();
            }

            // Prüfung ob Programm (Alle Bahnen) beenden
            if (ActiveLanes.All(l => l.IsFinished))
            {
                StopWarmUp();
                TXT_MainCounter.Text = qr.Bu();
                TXT_MainCounter.Foreground = Brushes.Red;
                if (DAT_Global.CurrentSetting.SelectedHwInterface == qr.f())
                {
                    DAT_Global.SRSsys.ComWrite(qr.Y());  // STOP Signal an Controller
                }
            }
        }

        // Fenster- Settings anpassen Mode:TIME
        private void RB_ModeTime_Checked(object sender, RoutedEventArgs e)
        {
            // Setup assigns these controls from the constructor, before the window is loaded; the
            // IsLoaded check keeps those assignments from being treated as user edits.
            if (IsWarmUpActive || !this.IsLoaded) return;
            DAT_Global.CurrentSetting.WarmUpIsTimeMode = true;
            UpdateUIAfterSettingChange();
        }

        // Fenster- Settings anpassen Mode:LAPS
        private void RB_ModeLaps_Checked(object sender, RoutedEventArgs e)
        {
            if (IsWarmUpActive || !this.IsLoaded) return;
            DAT_Global.CurrentSetting.WarmUpIsTimeMode = false;
            UpdateUIAfterSettingChange();
        }

        // Fenster- Settings anpassen Mode:TIME 
        private void TB_SetTime_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (IsWarmUpActive || !this.IsLoaded) return;
            // Input that is not a number, or not positive, is ignored and the last valid value
            // stays. This keeps the duration used as a divisor in ProcessLap positive.
            if (int.TryParse(TB_SetTime.Text, out int val) && val > 0)
            {
                DAT_Global.CurrentSetting.WarmUpDuration = val;
                // The display is refreshed only when the edited value belongs to the active mode.
                if (DAT_Global.CurrentSetting.WarmUpIsTimeMode)
                {
                    UpdateUIAfterSettingChange();
                }
            }
        }

        // Fenster- Settings anpassen Mode:LAPS 
        private void TB_SetLaps_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (IsWarmUpActive || !this.IsLoaded) return;
            if (int.TryParse(TB_SetLaps.Text, out int val) && val > 0)
            {
                DAT_Global.CurrentSetting.WarmUpLaps = val;
                if (!DAT_Global.CurrentSetting.WarmUpIsTimeMode)
                {
                    UpdateUIAfterSettingChange();
                }
            }
        }

        // Fenstersetup Update nach Änderung der Settings
        private void UpdateUIAfterSettingChange()
        {
            // Resets every lane to the start of the chosen mode with zero progress. IsFinished and
            // Opacity are left for StartWarmUp to reset.
            if (DAT_Global.CurrentSetting.WarmUpIsTimeMode)
            {
                _remainingTime = TimeSpan.FromSeconds(DAT_Global.CurrentSetting.WarmUpDuration);
                TXT_MainCounter.Text = _remainingTime.ToString(qr.BR());
                foreach (var lane in ActiveLanes)
                {
                    lane.Remaining = qr.N();
                    lane.RemainingValue = 0; 
                    lane.ProgressPercent = 0;
                }
            }
            else
            {
                TXT_MainCounter.Text = DAT_Global.CurrentSetting.WarmUpLaps + qr.Br();
                foreach (var lane in ActiveLanes)
                {
                    lane.Remaining = DAT_Global.CurrentSetting.WarmUpLaps.ToString();
                    lane.RemainingValue = DAT_Global.CurrentSetting.WarmUpLaps; 
                    lane.ProgressPercent = 0;
                }
            }
        }
    }
}

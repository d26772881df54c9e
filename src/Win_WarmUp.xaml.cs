/*
 * Runs a pre-race warm-up in which every lane counts down either one shared time or its own number
 * of laps, driven by hardware messages arriving through DAT_Global.SRSsys. Window_Loaded
 * subscribes DataReady and DSx00_tick, whose handlers run each message through Interpreter and
 * then UIupdate. UIupdate starts the warm-up on READY or GO, counts a lap on LAPS and stops on END
 * or ABORT. ProcessLap updates the bound LaneCountdown rows and calls FinishWarmUp once every lane
 * with passages is done. EnsureHardwareStopped is reached from Stop, finish and close, and uses
 * _hwNeedsStandby so SysRestartRace goes out at most once per started cycle.
 */
using it;
using System;
using System.Collections.ObjectModel;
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
        /// Ticks once a second on the UI thread, and only StartWarmUp starts it, in time mode.
        /// </summary>
        private DispatcherTimer _warmUpTimer;
        /// <summary>
        /// Time left for all lanes together: loaded from WarmUpDuration, lowered by each tick, and
        /// read by ProcessLap to place cars and decide when lanes finish.
        /// </summary>
        private TimeSpan _remainingTime;

        /// <summary>
        /// Set by the Start click and StartWarmUp, and cleared by EnsureHardwareStopped, an
        /// END/ABORT message or Setup.
        /// </summary>
        private bool _hwNeedsStandby = false;   // één keer SysRestartRace per cyclus
        public bool IsWarmUpActive { get; private set; }
        /// <summary>
        /// Only Setup resets this, so after the window closes it still tells the owner whether a
        /// start was requested.
        /// </summary>
        public bool WasHardwareTriggered { get; private set; } = false;

        /// <summary>
        /// One row of the lane list; the setters for bound values raise PropertyChanged so the
        /// name, bar, car and counter redraw, while LaneIndex, RemainingValue, IsFinished and the
        /// flags raise nothing.
        /// </summary>
        public class LaneCountdown : System.ComponentModel.INotifyPropertyChanged
        {
            private string _laneName;
            private string _driverName;
            private string _remaining;
            private int _remainingValue;
            private System.Windows.Media.Brush _colorBrush;
            private double _opacity = 1.0;
            private double _progressPercent;
            private double _carVerticalOffset;

            public int LaneIndex { get; set; }
            public string LaneName { get => _laneName; set { _laneName = value; OnPropertyChanged(rr.iE()); } }
            public string DriverName { get => _driverName; set { _driverName = value; OnPropertyChanged(rr.ie()); } }
            public string Remaining { get => _remaining; set { _remaining = value; OnPropertyChanged(rr.iF()); } }
            /// <summary>
            /// Laps left in lap mode and 0 in time mode; the template shows only the Remaining
            /// text.
            /// </summary>
            public int RemainingValue { get => _remainingValue; set { _remainingValue = value; } }
            public System.Windows.Media.Brush ColorBrush { get => _colorBrush; set { _colorBrush = value; OnPropertyChanged(rr.@if()); } }
            /// <summary>
            /// Clamps values above 100 but not below; CarMargin and ProgressWidth have no setters
            /// and are re-read only through the notifications raised here.
            /// </summary>
            public double ProgressPercent
            {
                get => _progressPercent;
                set
                {
                    _progressPercent = value;
                    if (_progressPercent > 100) _progressPercent = 100;
                    OnPropertyChanged(rr.iG());
                    OnPropertyChanged(rr.ig());
                    OnPropertyChanged(rr.iH());
                }
            }
            public double CarVerticalOffset { get => _carVerticalOffset; set { _carVerticalOffset = value; OnPropertyChanged(rr.ih()); OnPropertyChanged(rr.ig()); } }

            /// <summary>
            /// Left edge is the percentage of 560 px of track, top is the lane's offset; e.g. 50%
            /// gives left 280, and 100% puts the 20 px car at 560–580 inside the 600 px column.
            /// </summary>
            public System.Windows.Thickness CarMargin
            {
                get { return new System.Windows.Thickness((this._progressPercent / 100.0 * 560.0), _carVerticalOffset, 0, 0); }
            }
            /// <summary>
            /// Uses the same scale plus the car's 20 px so the bar reaches under the car: 0% gives
            /// 20, 100% gives 580.
            /// </summary>
            public double ProgressWidth
            {
                get { return (this._progressPercent / 100.0 * 560.0) + 20; }
            }
            public double Opacity
            {
                get => _opacity;
                set { _opacity = value; OnPropertyChanged(rr.iI()); }
            }
            /// <summary>
            /// Once true, ProcessLap ignores the lane and UpdateHardwareLanes reports it as done.
            /// </summary>
            public bool IsFinished { get; set; } = false;

            public bool HasDriver { get; set; } = true;
            /// <summary>
            /// Becomes true on the first passage; only lanes with passages count for the main lap
            /// counter and for the automatic finish.
            /// </summary>
            public bool HasPassages { get; set; } = false;

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        public ObservableCollection<LaneCountdown> ActiveLanes { get; set; } = new ObservableCollection<LaneCountdown>();

        /// <summary>
        /// Setup runs before the window is loaded, so the Checked and TextChanged handlers it
        /// triggers return early and write nothing back to the settings.
        /// </summary>
        public Win_WarmUp(int numLanes, System.Windows.Media.Brush[] laneColors = null, string[] driverNames = null, bool[] activeDrivers = null)
        {
            this.InitializeComponent();
            IC_Lanes.ItemsSource = this.ActiveLanes;

            _warmUpTimer = new DispatcherTimer();
            _warmUpTimer.Interval = TimeSpan.FromSeconds(1);
            _warmUpTimer.Tick += WarmUpTimer_Tick;

            Setup(numLanes, laneColors, driverNames, activeDrivers);
        }

        /// <summary>
        /// Detaching before attaching keeps a second Loaded from doubling the handlers, which would
        /// process every message twice.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DAT_Global.SRSsys.DataReady -= LocalDatareceived;
            DAT_Global.SRSsys.DSx00_tick -= DSx00Tick;
            DAT_Global.SRSsys.DataReady += LocalDatareceived;
            DAT_Global.SRSsys.DSx00_tick += DSx00Tick;
        }

        /// <summary>
        /// Hardware is stopped first, then the handlers are detached so a closed window gets no
        /// further messages.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            EnsureHardwareStopped();
            DAT_Global.SRSsys.DataReady -= LocalDatareceived;
            DAT_Global.SRSsys.DSx00_tick -= DSx00Tick;
            base.OnClosed(e);
        }

        /// <summary>
        /// Passes the message to Interpreter with a zero DateTime and the TIMEWAP state before
        /// UIupdate reads its RxState; DSx00Tick does the same for the other event.
        /// </summary>
        private void LocalDatareceived(object sender, ENG_System.SysEventArgs e)
        {
            try
            {
                DAT_Global.SRSsys.Interpreter(e.RxData, new DateTime(0), rr.h(), Datatransporter.RxStates.TIMEWAP, null);
                UIupdate(e.RxData);
            }
            catch { }
        }
        private void DSx00Tick(object sender, ENG_System.SysEventArgs e)
        {
            try
            {
                DAT_Global.SRSsys.Interpreter(e.RxData, new DateTime(0), rr.h(), Datatransporter.RxStates.TIMEWAP, null);
                UIupdate(e.RxData);
            }
            catch { }
        }

        /// <summary>
        /// Every branch runs its UI work through Dispatcher.Invoke, which waits for the UI thread;
        /// a repeated READY or GO starts the warm-up only once, and LAPS is ignored while inactive.
        /// </summary>
        public void UIupdate(Datatransporter tmpRx)
        {
            if (tmpRx.RxState == Datatransporter.RxStates.READY || tmpRx.RxState == Datatransporter.RxStates.GO)
            {
                if (!IsWarmUpActive)
                {
                    Dispatcher.Invoke(new Action(() => { StartWarmUp(); }));
                }
            }
            else if (tmpRx.RxState == Datatransporter.RxStates.LAPS)
            {
                if (IsWarmUpActive)
                {
                    Dispatcher.Invoke(new Action(() =>
                    {
                        ProcessLap(tmpRx.RxLane);
                    }));
                }
            }
            else if (tmpRx.RxState == Datatransporter.RxStates.END || tmpRx.RxState == Datatransporter.RxStates.ABORT)
            {
                // Cleared before StopWarmUp so a later close or Stop does not send SysRestartRace
                // again.
                _hwNeedsStandby = false; // systeem meldt zelf al einde
                Dispatcher.Invoke(new Action(() =>
                {
                    StopWarmUp();
                    // Relabels Stop only if it still shows the running label from StartWarmUp.
                    if ((BTN_Stop.Content)?.ToString() == rr.HM()) BTN_Stop.Content = rr.HK();
                }));
            }
        }

        /// <summary>
        /// Resets the cycle flags, loads the saved settings into the controls, picks the layout for
        /// the hardware interface and rebuilds the lanes.
        /// </summary>
        private void Setup(int numLanes, System.Windows.Media.Brush[] laneColors, string[] driverNames, bool[] activeDrivers = null)
        {
            IsWarmUpActive = false;
            WasHardwareTriggered = false;
            _hwNeedsStandby = false;

            this.PAN_Settings.Visibility = Visibility.Visible;

            if (DAT_Global.CurrentSetting.WarmUpIsTimeMode)
                RB_ModeTime.IsChecked = true;
            else
                RB_ModeLaps.IsChecked = true;

            TB_SetTime.Text = DAT_Global.CurrentSetting.WarmUpDuration.ToString();
            TB_SetLaps.Text = DAT_Global.CurrentSetting.WarmUpLaps.ToString();

            // With this interface the user cannot start from here: Start and the settings panel
            // are hidden, and the warm-up begins only when the hardware sends READY or GO.
            if (DAT_Global.CurrentSetting.SelectedHwInterface == rr.bT())
            {
                BTN_Start.Visibility = Visibility.Collapsed;
                BTN_Stop.Content = rr.HK();
                this.TXT_DS_Info.Visibility = Visibility.Visible;
                this.PAN_Settings.Visibility = Visibility.Collapsed;
            }
            else
            {
                BTN_Start.Visibility = Visibility.Visible;
                BTN_Stop.Content = rr.Hk();
                this.TXT_DS_Info.Visibility = Visibility.Collapsed;
            }

            ActiveLanes.Clear();
            // When activeDrivers is null or all false, every lane gets HasDriver true.
            bool activeDriversProvided = activeDrivers != null && activeDrivers.Any(a => a);
            for (int i = 0; i < numLanes; i++)
            {
                double offset = 0;
                if (numLanes > 1)
                {
                    // Spreads the cars evenly from -25 to +25 px; e.g. 3 lanes give -25, 0, 25 and
                    // 5 lanes give -25, -12.5, 0, 12.5, 25; a single lane stays at 0, which also
                    // avoids dividing by zero.
                    offset = -25 + (50.0 / (numLanes - 1)) * i;
                }

                // Missing colour or name entries fall back to white and to a generated name ending
                // in the lane number.
                var color = (laneColors != null && i < laneColors.Length) ? laneColors[i] : System.Windows.Media.Brushes.White;
                var driver = (driverNames != null && i < driverNames.Length) ? driverNames[i] : rr.cF() + (i + 1);
                bool hasDriver = !activeDriversProvided || (i < activeDrivers.Length && activeDrivers[i]);
                ActiveLanes.Add(new LaneCountdown
                {
                    LaneIndex = i + 1,
                    LaneName = rr.cd() + (i + 1),
                    DriverName = driver,
                    CarVerticalOffset = offset,
                    Remaining = DAT_Global.CurrentSetting.WarmUpIsTimeMode ? rr.l() : DAT_Global.CurrentSetting.WarmUpLaps.ToString(),
                    RemainingValue = DAT_Global.CurrentSetting.WarmUpIsTimeMode ? 0 : DAT_Global.CurrentSetting.WarmUpLaps,
                    ProgressPercent = 0,
                    ColorBrush = color,
                    IsFinished = false,
                    HasDriver = hasDriver,
                    HasPassages = false
                });
            }

            if (DAT_Global.CurrentSetting.WarmUpIsTimeMode)
            {
                _remainingTime = TimeSpan.FromSeconds(DAT_Global.CurrentSetting.WarmUpDuration);
                TXT_MainCounter.Text = _remainingTime.ToString(rr.He());
            }
            else
            {
                TXT_MainCounter.Text = DAT_Global.CurrentSetting.WarmUpLaps.ToString() + rr.HL();
            }
        }

        /// <summary>
        /// Does not set IsWarmUpActive; it sends SysRestart and waits for READY or GO to reach
        /// StartWarmUp, and setting _hwNeedsStandby now means a close before that still sends
        /// SysRestartRace.
        /// </summary>
        private void BTN_Start_Click(object sender, RoutedEventArgs e)
        {
            if (!IsWarmUpActive)
            {
                WasHardwareTriggered = true;
                _hwNeedsStandby = true;
                DAT_Global.SRSsys.SysRestart();
            }
        }
        private void BTN_Stop_Click(object sender, RoutedEventArgs e)
        {
            EnsureHardwareStopped();
            this.Close();
        }

        /// <summary>
        /// The flags are read before StopWarmUp clears IsWarmUpActive; e.g. after END or ABORT,
        /// with the warm-up already stopped and the flag cleared, nothing is sent.
        /// </summary>
        private void EnsureHardwareStopped()
        {
            bool wasActiveWarmUp = IsWarmUpActive || _hwNeedsStandby;
            StopWarmUp();

            if (wasActiveWarmUp)
            {
                _hwNeedsStandby = false;
                DAT_Global.SRSsys.SysRestartRace();
            }
        }

        /// <summary>
        /// Stops the hardware but leaves the window open showing the end text in red.
        /// </summary>
        private void FinishWarmUp()
        {
            EnsureHardwareStopped();
            TXT_MainCounter.Text = rr.Hl();
            TXT_MainCounter.Foreground = System.Windows.Media.Brushes.Red;
            BTN_Stop.Content = rr.HK();
        }

        /// <summary>
        /// Lap mode needs no timer, because its progress comes only from ProcessLap.
        /// </summary>
        public void StartWarmUp()
        {
            UpdateUIAfterSettingChange();
            IsWarmUpActive = true;
            WasHardwareTriggered = true;
            _hwNeedsStandby = true;

            BTN_Start.Visibility = Visibility.Collapsed;
            BTN_Stop.Content = rr.HM();
            this.PAN_Settings.Visibility = Visibility.Collapsed;

            if (DAT_Global.CurrentSetting.WarmUpIsTimeMode == true) _warmUpTimer.Start();
        }

        /// <summary>
        /// Touches neither the hardware nor _hwNeedsStandby; EnsureHardwareStopped handles those.
        /// </summary>
        public void StopWarmUp()
        {
            IsWarmUpActive = false;
            _warmUpTimer.Stop();
        }

        /// <summary>
        /// At zero the timer stops but IsWarmUpActive stays true; with no passages the warm-up ends
        /// at once, otherwise each lane finishes on its next passage in ProcessLap while the
        /// counter shows a message that depends on the interface.
        /// </summary>
        private void WarmUpTimer_Tick(object sender, EventArgs e)
        {
            if (_remainingTime.TotalSeconds > 0)
            {
                _remainingTime = _remainingTime.Subtract(TimeSpan.FromSeconds(1));
                this.TXT_MainCounter.Text = _remainingTime.ToString(rr.He());

                if (_remainingTime.TotalSeconds <= 0)
                {
                    _warmUpTimer.Stop();

                    bool anyPass = ActiveLanes.Any(l => l.HasPassages);
                    if (!anyPass)
                    {
                        FinishWarmUp();
                    }
                    else
                    {
                        if (DAT_Global.CurrentSetting.SelectedHwInterface == rr.bT())
                        {
                            this.TXT_MainCounter.Text = rr.Hm();
                            this.TXT_MainCounter.Foreground = System.Windows.Media.Brushes.Red;
                        }
                        else
                        {
                            this.TXT_MainCounter.Text = rr.HN();
                            this.TXT_MainCounter.Foreground = System.Windows.Media.Brushes.Orange;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only for the rr.u() interface: builds one character per lane from 1 to at least 8, using
        /// rr.O() for a lane still running and rr.k() for one finished or absent, e.g. LaneNumber 4
        /// still gives 8 characters, with lanes 5 to 8 as rr.k().
        /// </summary>
        private void UpdateHardwareLanes()
        {
            if (DAT_Global.CurrentSetting.SelectedHwInterface == rr.u())
            {
                int nl = Math.Max(8, DAT_Global.CurrentSetting.RaceTrack.LaneNumber);
                string lns = rr.h();
                for (int i = 1; i <= nl; i++)
                {
                    var la = ActiveLanes.FirstOrDefault(x => x.LaneIndex == i);
                    lns += (la != null && !la.IsFinished) ? rr.O() : rr.k();
                }
                DAT_Global.SRSsys.ComWrite(rr.Hn() + lns + rr.Cz());
            }
        }

        /// <summary>
        /// Handles one passage for the lane with this 1-based LaneIndex; unknown or finished lanes
        /// are ignored.
        /// </summary>
        public void ProcessLap(int laneIndex)
        {
            if (!IsWarmUpActive) return;
            var lane = ActiveLanes.FirstOrDefault(l => l.LaneIndex == laneIndex);
            if (lane == null || lane.IsFinished) return; // negeer verdere passages na finish

            lane.HasPassages = true;
            bool laneJustFinished = false;

            if (DAT_Global.CurrentSetting.WarmUpIsTimeMode)
            {
                // Time mode places the car by the share of the shared time already used, e.g.
                // duration 300 with 120 left gives 180/300 = 60%; a lane finishes only on a
                // passage after time has reached zero.
                double elapsed = DAT_Global.CurrentSetting.WarmUpDuration - _remainingTime.TotalSeconds;
                lane.ProgressPercent = (elapsed / DAT_Global.CurrentSetting.WarmUpDuration) * 100.0;

                if (_remainingTime.TotalSeconds <= 0)
                {
                    lane.IsFinished = true;
                    lane.Opacity = 0.3;
                    lane.Remaining = rr.HO();
                    lane.ProgressPercent = 100;
                    laneJustFinished = true;
                }
            }
            else
            {
                // E.g. with WarmUpLaps 10, the third passage leaves 7, so compLaps is 3 and
                // progress is 30%.
                lane.RemainingValue--;
                double compLaps = DAT_Global.CurrentSetting.WarmUpLaps - lane.RemainingValue;
                lane.ProgressPercent = (compLaps / DAT_Global.CurrentSetting.WarmUpLaps) * 100.0;

                if (lane.RemainingValue <= 0)
                {
                    lane.RemainingValue = 0;
                    lane.IsFinished = true;
                    lane.Opacity = 0.3;
                    lane.Remaining = rr.k();
                    lane.ProgressPercent = 100;
                    laneJustFinished = true;
                }
                else
                {
                    lane.Remaining = lane.RemainingValue.ToString();
                }

                // Shows the most laps left among lanes with passages, or among all lanes before
                // any passage; e.g. lanes at 7 and 4 plus an idle lane at 10 show 7.
                var activeWithPasses = ActiveLanes.Where(l => l.HasPassages).ToList();
                int maxRem = (activeWithPasses.Count > 0 ? activeWithPasses : ActiveLanes.ToList())
                                .Max(l => l.RemainingValue);
                this.TXT_MainCounter.Text = maxRem.ToString() + rr.HL();
            }

            // Auto-stop wanneer werkelijk alle lanes met passages gefinished zijn
            var activeOnes = ActiveLanes.Where(l => l.HasPassages).ToList();
            // Lanes that never drove cannot hold the warm-up open; the return skips
            // UpdateHardwareLanes because FinishWarmUp has already stopped the hardware.
            if (activeOnes.Count > 0 && activeOnes.All(l => l.IsFinished))
            {
                FinishWarmUp();
                return;
            }

            // Hardware: toon één lane minder zodra deze is klaar
            if (laneJustFinished)
            {
                UpdateHardwareLanes();
            }
        }

        /// <summary>
        /// Writes straight into the shared CurrentSetting, and is ignored while running or before
        /// Loaded, when Setup is still setting IsChecked.
        /// </summary>
        private void RB_ModeTime_Checked(object sender, RoutedEventArgs e)
        {
            if (IsWarmUpActive || !this.IsLoaded) return;
            DAT_Global.CurrentSetting.WarmUpIsTimeMode = true;
            UpdateUIAfterSettingChange();
        }

        private void RB_ModeLaps_Checked(object sender, RoutedEventArgs e)
        {
            if (IsWarmUpActive || !this.IsLoaded) return;
            DAT_Global.CurrentSetting.WarmUpIsTimeMode = false;
            UpdateUIAfterSettingChange();
        }

        /// <summary>
        /// Only positive integers are stored; other text leaves the setting as it was, and the
        /// lanes are reset only when time mode is selected.
        /// </summary>
        private void TB_SetTime_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (IsWarmUpActive || !this.IsLoaded) return;
            if (int.TryParse(TB_SetTime.Text, out int val) && val > 0)
            {
                DAT_Global.CurrentSetting.WarmUpDuration = val;
                if (DAT_Global.CurrentSetting.WarmUpIsTimeMode) UpdateUIAfterSettingChange();
            }
        }

        private void TB_SetLaps_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (IsWarmUpActive || !this.IsLoaded) return;
            if (int.TryParse(TB_SetLaps.Text, out int val) && val > 0)
            {
                DAT_Global.CurrentSetting.WarmUpLaps = val;
                if (!DAT_Global.CurrentSetting.WarmUpIsTimeMode) UpdateUIAfterSettingChange();
            }
        }

        /// <summary>
        /// Puts every lane back to its start state for the current mode and clears HasPassages and
        /// IsFinished, so the next start begins from zero.
        /// </summary>
        private void UpdateUIAfterSettingChange()
        {
            if (DAT_Global.CurrentSetting.WarmUpIsTimeMode)
            {
                _remainingTime = TimeSpan.FromSeconds(DAT_Global.CurrentSetting.WarmUpDuration);
                this.TXT_MainCounter.Text = _remainingTime.ToString(rr.He());
                foreach (var lane in ActiveLanes)
                {
                    lane.Remaining = rr.l();
                    lane.RemainingValue = 0;
                    lane.ProgressPercent = 0;
                    lane.HasPassages = false;
                    lane.IsFinished = false;
                    lane.Opacity = 1;
                }
            }
            else
            {
                this.TXT_MainCounter.Text = DAT_Global.CurrentSetting.WarmUpLaps.ToString() + rr.HL();
                foreach (var lane in ActiveLanes)
                {
                    lane.Remaining = DAT_Global.CurrentSetting.WarmUpLaps.ToString();
                    lane.RemainingValue = DAT_Global.CurrentSetting.WarmUpLaps;
                    lane.ProgressPercent = 0;
                    lane.HasPassages = false;
                    lane.IsFinished = false;
                    lane.Opacity = 1;
                }
            }
        }
    }
} 

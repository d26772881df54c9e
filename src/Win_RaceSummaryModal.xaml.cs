/*
 * Shows a modal summary of the current race's settings before it starts and returns the user's
 * choice through DialogResult. The constructor stores the drivers, name and category, and
 * PopulateFields fills every text block from them and from the global current setting. On load,
 * when the selected hardware interface matches one of two values and the system object exists, the
 * window subscribes to DataReady and requests the hardware configuration. A CFG reply is applied
 * to the global setting on the UI thread and refreshes duration and penalty. Closing unsubscribes,
 * so the global system object stops calling into a closed dialog.
 */
using it;
using MaterialDesignThemes.Wpf;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NORRELIX
{
    public partial class Win_RaceSummaryModal : Window
    {
        private readonly System.Collections.Generic.List<DAT_Driver_in_Race> raceDrivers;
        private readonly System.Collections.Generic.List<Heat> raceHeats;
        private readonly string raceName;
        private readonly string raceCategory;

        /// <summary>
        /// Empty name or category arguments defer to the global log name and to the current
        /// setting's category in PopulateFields.
        /// </summary>
        public Win_RaceSummaryModal(
            System.Collections.Generic.List<DAT_Driver_in_Race> drivers,
            System.Collections.Generic.List<Heat> heats,
            string raceName = "",
            string category = "")
        {
            InitializeComponent();
            // A null list is replaced with an empty one, so the driver and heat counts in
            // PopulateFields work on empty input instead of throwing.
            raceDrivers  = drivers  ?? new System.Collections.Generic.List<DAT_Driver_in_Race>();
            raceHeats    = heats    ?? new System.Collections.Generic.List<Heat>();
            this.raceName     = raceName;
            this.raceCategory = category;
            // Fields are filled once here, before Loaded. Hardware data can later overwrite only
            // the duration and penalty texts.
            PopulateFields();
        }

        /* ═══════════════════════════════════════════════════════════════
           DRAG + DATA LIFECYCLE
        ═══════════════════════════════════════════════════════════════ */
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down, so the check keeps it from
            // being called in any other state.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Only the two interface kinds matched here get a configuration request. For any other
            // interface the summary keeps the values read from the current setting.
            if ((DAT_Global.CurrentSetting.SelectedHwInterface == rr.u()
                || DAT_Global.CurrentSetting.SelectedHwInterface == rr.bS())
                && DAT_Global.SRSsys != null)
            {
                // The handler is attached before the request is sent, so a reply cannot arrive
                // before anything is listening.
                DAT_Global.SRSsys.DataReady += OnHardwareDataReceived;
                DAT_Global.SRSsys.SysSRSHWcfg();
            }
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            // Removing a handler that was never added does nothing in C#, so the interface check
            // from Window_Loaded is not repeated here.
            if (DAT_Global.SRSsys != null)
                DAT_Global.SRSsys.DataReady -= OnHardwareDataReceived;
        }

        /// <summary>
        /// Only CFG replies are handled; all other receive states are ignored.
        /// </summary>
        private void OnHardwareDataReceived(object sender, ENG_System.SysEventArgs e)
        {
            if (e.RxData.RxState == Datatransporter.RxStates.CFG)
            {
                // Dispatcher.Invoke runs the block synchronously on the UI thread, because the
                // text blocks may only be touched there.
                Dispatcher.Invoke(() =>
                {
                    // The message is parsed into the global setting first, so the texts below show
                    // the new Duration and Penalty.
                    DAT_Global.CurrentSetting.GetHwCfg(e.RxData.RxMessage);
                    // Duration is taken as seconds: 150 gives a TimeSpan of 2 minutes 30 seconds,
                    // which is formatted next to the raw second count.
                    TimeSpan raceDuration = TimeSpan.FromSeconds(DAT_Global.CurrentSetting.Duration);
                    TB_Duration.Text = $"{DAT_Global.CurrentSetting.Duration}{rr.HE()}{raceDuration.ToString(rr.He())}{rr.HF()}";
                    TB_Penalty.Text  = $"{DAT_Global.CurrentSetting.Penalty}{rr.Hf()}";
                });
            }
        }

        /* ═══════════════════════════════════════════════════════════════
           FIELD POPULATION
        ═══════════════════════════════════════════════════════════════ */
        private void PopulateFields()
        {
            var setting = DAT_Global.CurrentSetting;
            var track   = setting.RaceTrack;

            // Race name — priority: constructor value → DAT_Global.LogName → fallback "—"
            string resolvedName = !string.IsNullOrWhiteSpace(raceName) ? raceName
                                : !string.IsNullOrWhiteSpace(DAT_Global.LogName) ? DAT_Global.LogName
                                : rr.FJ();
            TB_RaceName.Text = resolvedName;

            // Category — priority: constructor value → DAT_Global.CurrentSetting.RaceCat?.Category → "—"
            string resolvedCat = !string.IsNullOrWhiteSpace(raceCategory) ? raceCategory
                               : setting.RaceCat?.Category ?? rr.l();
            // An empty category string from the setting is not replaced by ??, so this second
            // check sends blank values to the same placeholder.
            TB_Category.Text = string.IsNullOrWhiteSpace(resolvedCat) ? rr.l() : resolvedCat;

            RenderLaneRotations(WP_Rotations, track);

            // The first matching flag wins: FalseStart beats StartBefore, which beats StartAfter.
            // With none set, the last label is used. Each label comes from application resources,
            // with a literal fallback.
            TB_StartType.Text = track?.FalseStart == true   ? TryGetResource(rr.Ha(), rr.HB())
                               : track?.StartBefore == true  ? TryGetResource(rr.Hb(), rr.HC())
                               : track?.StartAfter == true   ? TryGetResource(rr.Hc(), rr.HD())
                               : TryGetResource(rr.cV(), rr.Hd());

            TimeSpan raceDuration = TimeSpan.FromSeconds(setting.Duration);
            TB_Duration.Text = $"{setting.Duration}{rr.HE()}{raceDuration.ToString(rr.He())}{rr.HF()}";
            // Entries with ID_Driver -1 are skipped, so only assigned drivers are counted.
            int driversCount = raceDrivers.Count(d => d.ID_Driver != -1);
            TB_Drivers.Text = driversCount.ToString();
            // Heats are the distinct positive Starting_Session values. For example, sessions 1, 1,
            // 2, 3 give 3. Zero or negative sessions are ignored.
            int heatsCount = raceDrivers.Where(d => d.Starting_Session > 0).Select(d => d.Starting_Session).Distinct().Count();
            // When no driver has a session yet, heats are estimated as drivers divided by lanes,
            // rounded up. For example, 10 drivers on 4 lanes give (10 + 3) / 4 = 3.
            if (heatsCount == 0 && driversCount > 0)
            {
                // A missing track, or a lane count of zero or less, counts as one lane. This keeps
                // the division above from dividing by zero.
                int lanes = track?.LaneNumber > 0 ? track.LaneNumber : 1;
                heatsCount = (driversCount + lanes - 1) / lanes;
            }
            // Zero heats, as with no drivers at all, shows the placeholder instead of 0.
            TB_Manches.Text = heatsCount > 0 ? heatsCount.ToString() : rr.l();
            TB_Penalty.Text  = $"{setting.Penalty}{rr.Hf()}";
            TB_RaceType.Text = setting.IsEndurance ? TryGetResource(rr.HH(), rr.Hh()) : TryGetResource(rr.HG(), rr.Hg());
        }

        /* ═══════════════════════════════════════════════════════════════
           LANE ROTATION RENDERER
           Draws each lane as a colour-ringed numbered badge,
           with a rotation arrow icon between them.
        ═══════════════════════════════════════════════════════════════ */
        private void RenderLaneRotations(WrapPanel panel, DAT_Track track)
        {
            // Clearing first means repeated calls do not double the badges. With no sequence, the
            // panel stays empty.
            panel.Children.Clear();

            var sequence   = track?.LaneRotationSequence;
            var laneColors = track?.Color_Lane;

            // If a rotation sequence is defined, show it
            if (sequence != null && sequence.Count > 0)
            {
                for (int i = 0; i < sequence.Count; i++)
                {
                    // Sequence entries are zero-based lane indexes, which is why the badge text
                    // adds one.
                    int laneIndex = sequence[i];
                    // A lane index with no matching colour entry uses a fallback colour string.
                    string hexColor = (laneColors != null && laneIndex < laneColors.Count)
                                      ? laneColors[laneIndex]
                                      : rr.Fq();

                    Color laneColor;
                    // ConvertFromString throws on a string it cannot parse. The catch draws the
                    // ring gray instead of failing the whole dialog.
                    try { laneColor = (Color)ColorConverter.ConvertFromString(hexColor); }
                    catch { laneColor = Colors.Gray; }

                    // Lane badge — coloured ring with lane number
                    var badge = new Border
                    {
                        Width           = 28,
                        Height          = 28,
                        BorderBrush     = new SolidColorBrush(laneColor),
                        BorderThickness = new Thickness(2),
                        Background      = Brushes.Transparent,
                        CornerRadius    = new CornerRadius(14),
                        Margin          = new Thickness(0, 2, 6, 2),
                        Child = new TextBlock
                        {
                            Text                = (laneIndex + 1).ToString(),
                            Foreground          = Brushes.White,
                            FontFamily          = new FontFamily(rr.FR()),
                            FontSize            = 12,
                            FontWeight          = FontWeights.Bold,
                            HorizontalAlignment = HorizontalAlignment.Center,
                            VerticalAlignment   = VerticalAlignment.Center,
                        }
                    };
                    panel.Children.Add(badge);

                    // Rotation arrow between lanes
                    if (i < sequence.Count - 1)
                    {
                        // Arrows go only between badges, so a sequence of n lanes gives n badges
                        // and n - 1 arrows.
                        var arrow = new PackIcon
                        {
                            Kind              = PackIconKind.ArrowRight,
                            Width             = 14,
                            Height            = 14,
                            Foreground        = Brushes.Orange,
                            VerticalAlignment = VerticalAlignment.Center,
                            Margin            = new Thickness(0, 0, 6, 0),
                        };
                        panel.Children.Add(arrow);
                    }
                }
            }
        }

        /* ═══════════════════════════════════════════════════════════════
           HELPERS
        ═══════════════════════════════════════════════════════════════ */
        private string TryGetResource(string key, string fallback)
            => Application.Current?.Resources.Contains(key) == true
               ? Application.Current.Resources[key]?.ToString() ?? fallback
               : fallback;

        /* ═══════════════════════════════════════════════════════════════
           BUTTON EVENTS
        ═══════════════════════════════════════════════════════════════ */
        private void BTN_Proceed_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog returns this true to whoever opened the window.
            DialogResult = true;
            Close();
        }

        private void BTN_Cancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel makes ShowDialog return false to the caller.
            DialogResult = false;
            Close();
        }
    }
}

/*
 * Shows a five-lamp start signal over its parent window, driven entirely by Update_Lamps, which
 * can be called from any thread because it marshals onto the dispatcher. Each status code sets the
 * lamp colours, the background and the status label, then picks a beep pitch and length. The beep
 * plays on a background thread, which may hide the overlay once it ends. While the hold state is
 * showing, a mouse handler on the parent window fades the lamps whenever the pointer is over them.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace NORRELIX
{
    public partial class UC_SemaphoreOverlay : UserControl
    {
        /// <summary>
        /// Kept from Loaded so that Unloaded can detach the same handler from the same window.
        /// </summary>
        private Window _parentWindow;
        /// <summary>
        /// Set only by Update_Lamps (true for status 6) and read by the mouse handler to decide
        /// whether hover fading applies.
        /// </summary>
        private bool _isPaused = false;
        private int _updateVersion = 0;

        public UC_SemaphoreOverlay()
        {
            InitializeComponent();
            // Window.GetWindow is null until the control sits in a window's tree, so subscribing
            // to the window has to wait for Loaded.
            this.Loaded += UC_SemaphoreOverlay_Loaded;
            this.Unloaded += UC_SemaphoreOverlay_Unloaded;
        }

        private void UC_SemaphoreOverlay_Loaded(object sender, RoutedEventArgs e)
        {
            _parentWindow = Window.GetWindow(this);
            if (_parentWindow != null)
            {
                _parentWindow.PreviewMouseMove += ParentWindow_PreviewMouseMove;
            }
        }

        /// <summary>
        /// Detaching stops the window from calling into this control after it has been removed.
        /// </summary>
        private void UC_SemaphoreOverlay_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_parentWindow != null)
            {
                _parentWindow.PreviewMouseMove -= ParentWindow_PreviewMouseMove;
            }
        }

        /// <summary>
        /// Outside the hold state this resets the opacity, so no fade carried over from a hold
        /// remains.
        /// </summary>
        private void ParentWindow_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (this.IsVisible && _isPaused)
            {
                try
                {
                    System.Windows.Point position = e.GetPosition(SemaphoreViewbox);
                    // The position is relative to the viewbox, so a point from 0,0 up to its
                    // actual size is over the lamps, and it fades to 0.1 so content underneath
                    // stays visible.
                    if (position.X >= 0 && position.X <= SemaphoreViewbox.ActualWidth &&
                        position.Y >= 0 && position.Y <= SemaphoreViewbox.ActualHeight)
                    {
                        SemaphoreViewbox.Opacity = 0.1;
                    }
                    else
                    {
                        SemaphoreViewbox.Opacity = 1.0;
                    }
                }
                catch { }
            }
            else if (this.IsVisible)
            {
                SemaphoreViewbox.Opacity = 1.0;
            }
        }

        /// <summary>
        /// The glow takes the fill colour so a lit lamp halos in its own colour, and opacity 0
        /// hides the halo on unlit lamps.
        /// </summary>
        private void SetLed(Ellipse led, SolidColorBrush brush, bool glow)
        {
            led.Fill = brush;
            if (led.Effect is System.Windows.Media.Effects.DropShadowEffect effect)
            {
                if (glow) { effect.Color = brush.Color; effect.Opacity = 1; }
                else { effect.Opacity = 0; }
            }
        }

        /// <summary>
        /// Status 5 down to 1 lights one to five red lamps from the right, 0 resets or gives the
        /// green go, 6 is hold, and 7 and 8 are false starts. Any other value leaves the lamps as
        /// they were and still plays the default beep.
        /// </summary>
        public void Update_Lamps(int status, string statusStr)
        {
            this.Dispatcher.Invoke(() =>
            {
                SolidColorBrush offBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 40, 40));
                SolidColorBrush blinkBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 40, 20)); // Red
                SolidColorBrush wtarBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 220, 20)); // Yellow
                SolidColorBrush goBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(40, 255, 40)); // Green

                int freq = 1200; // Absolute High frequency
                // Beep length in milliseconds, for example a setting of 5 gives 5 * 80 + 1 = 401.
                int dur = (DAT_Global.CurrentSetting.CountdownBeepDuration * 80) + 1;

                // Shown first for every status, and hidden again below when the status plays no
                // sound.
                this.Visibility = Visibility.Visible;
                bool playSound = true;
                bool autoHideOnGo = false;
                int version = ++_updateVersion;

                // Check if it's a Pause/Hold state and force transparency immediately
                _isPaused = (status == 6);
                // Hold clears the dark backdrop so whatever lies under the overlay can be seen.
                if (_isPaused)
                {
                    OverlayBackground.Background = System.Windows.Media.Brushes.Transparent;
                }
                else
                {
                    OverlayBackground.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0xD8, 0x00, 0x00, 0x00));
                    SemaphoreViewbox.Opacity = 1.0;
                }

                switch (status)
                {
                    case 0: // Reset (Black)
                        SetLed(LED_1, offBrush, false); SetLed(LED_2, offBrush, false); SetLed(LED_3, offBrush, false); SetLed(LED_4, offBrush, false); SetLed(LED_5, offBrush, false);

                        // Without false-start detection a reset is treated as the go: 2100 Hz for
                        // dur + 1100 ms, for example 401 + 1100 = 1501.
                        if (!DAT_Global.CurrentSetting.RaceTrack.FalseStart)
                        {
                            // TRIGGER GO ON MANUAL START!
                            freq = 2100; // Super High Pitch
                            dur += 1100; // Longer duration for the GO beep

                            SetLed(LED_1, goBrush, true);
                            SetLed(LED_2, goBrush, true);
                            SetLed(LED_3, goBrush, true);
                            SetLed(LED_4, goBrush, true);
                            SetLed(LED_5, goBrush, true);
                            autoHideOnGo = true; // Hide the semaphore after the GO
                        }
                        else
                        {
                            // With false-start detection a reset is silent, so the overlay is
                            // hidden below.
                            dur = 0; // Turn off standard countdown from being the reset!
                            playSound = false;
                        }
                        break;
                    case 5: // 1 Light ON
                        SetLed(LED_1, offBrush, false); SetLed(LED_2, offBrush, false); SetLed(LED_3, offBrush, false); SetLed(LED_4, offBrush, false); SetLed(LED_5, blinkBrush, true);
                        break;
                    case 4: // 2 Lights ON
                        SetLed(LED_1, offBrush, false); SetLed(LED_2, offBrush, false); SetLed(LED_3, offBrush, false); SetLed(LED_4, blinkBrush, true); SetLed(LED_5, blinkBrush, true);
                        break;
                    case 3: // 3 Lights ON
                        SetLed(LED_1, offBrush, false); SetLed(LED_2, offBrush, false); SetLed(LED_3, blinkBrush, true); SetLed(LED_4, blinkBrush, true); SetLed(LED_5, blinkBrush, true);
                        break;
                    case 2: // 4 Lights ON
                        SetLed(LED_1, offBrush, false); SetLed(LED_2, blinkBrush, true); SetLed(LED_3, blinkBrush, true); SetLed(LED_4, blinkBrush, true); SetLed(LED_5, blinkBrush, true);
                        break;
                    case 1: // 5 Lights ON
                        SetLed(LED_1, blinkBrush, true); SetLed(LED_2, blinkBrush, true); SetLed(LED_3, blinkBrush, true); SetLed(LED_4, blinkBrush, true); SetLed(LED_5, blinkBrush, true);
                        break;
                    // Hold uses a fixed 300 Hz, 1000 ms tone whatever the countdown setting.
                    case 6: // Hold: alternating yellow and red lights - Low Pitch
                        SetLed(LED_1, wtarBrush, true); SetLed(LED_2, blinkBrush, true); SetLed(LED_3, wtarBrush, true); SetLed(LED_4, blinkBrush, true); SetLed(LED_5, wtarBrush, true);
                        freq = 300;
                        dur = 1000;
                        break;
                    // This state plays no sound, so the check below hides the overlay.
                    case 7: // FALSE START! 5 Red Lights solid
                        SetLed(LED_1, blinkBrush, true); SetLed(LED_2, blinkBrush, true); SetLed(LED_3, blinkBrush, true); SetLed(LED_4, blinkBrush, true); SetLed(LED_5, blinkBrush, true);
                        dur = 0; // No sound
                        playSound = false;
                        break;
                    // Unlike case 7, this case plays a 900 ms low tone and then hides the overlay
                    // once the tone ends.
                    case 8: // UFALSE START! 5 Red Lights solid
                        SetLed(LED_1, blinkBrush, true); SetLed(LED_2, blinkBrush, true); SetLed(LED_3, blinkBrush, true); SetLed(LED_4, blinkBrush, true); SetLed(LED_5, blinkBrush, true);
                        freq = 300;
                        dur = 900;
                        autoHideOnGo = true;
                        break;
                }

                // playSound being false means the overlay is hidden, so the label text is only
                // updated when it stays visible.
                if (!playSound)
                {
                    this.Visibility = Visibility.Hidden;
                }
                else
                {
                    LBL_Status_value.Content = statusStr;

                    if (DAT_Global.CurrentSetting.SemaforeLables)
                    {
                        LBL_Status_value.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        LBL_Status_value.Visibility = Visibility.Hidden;
                    }
                }

                if (dur > 0)
                {
                    // Console.Beep blocks for the whole duration, so it runs on a background
                    // thread to keep the UI responsive and to let the app exit during a beep.
                    System.Threading.Thread t = new System.Threading.Thread(() =>
                    {
                        System.Threading.Thread.CurrentThread.IsBackground = true;
                        Console.Beep(freq, dur);
                        // The hide runs 200 ms after the tone ends and has to go through the
                        // dispatcher, because this thread does not own the control.
                        if (autoHideOnGo)
                        {
                            System.Threading.Thread.Sleep(200);
                            this.Dispatcher.Invoke(() => { if (version == _updateVersion) this.Visibility = Visibility.Hidden; });
                        }
                    });
                    t.Start();
                }
                else
                {
                    // Reached only when dur is 0; autoHideOnGo is never set on those paths, so
                    // this hide is a fallback.
                    if (autoHideOnGo) this.Visibility = Visibility.Hidden;
                }
            });
        }
    }
}

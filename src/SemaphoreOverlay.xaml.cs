/*
 * Shows a five-lamp start light as an overlay and sounds a beep for each state it receives. The
 * control listens to its host window's mouse moves while it is loaded. Update_Lamps runs its work
 * on the UI thread, so it can be called from any thread. It sets the lamps and the label, then
 * plays the tone on a separate thread so the UI keeps running during the beep. A generation
 * counter makes sure a delayed auto-hide only takes effect if no newer update has arrived since
 * that beep started.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using static NORRELIX.DAT_Global;

namespace NORRELIX
{
    /// <summary>
    /// Logica di interazione per SemaphoreOverlay.xaml
    /// </summary>
    public partial class UC_SemaphoreOverlay : UserControl
    {

        /// <summary>
        /// Window the mouse handler is attached to, kept so the same window can be detached on
        /// unload.
        /// </summary>
        private Window? _parentWindow;
        /// <summary>
        /// True while the last status was 6 (pause); this enables fading the lamps under the mouse
        /// pointer.
        /// </summary>
        private bool _isPaused = false;
        /// <summary>
        /// Incremented on each update; a beep thread compares its captured value with this one
        /// before hiding the overlay.
        /// </summary>
        private int _lampsGeneration = 0;

        /// <summary>
        /// Inizializza il componente e registra i gestori di caricamento e scaricamento
        /// </summary>
        public UC_SemaphoreOverlay()
        {
            InitializeComponent();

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
        /// Detaches from the window so it stops calling into this control once the control leaves
        /// the visual tree.
        /// </summary>
        private void UC_SemaphoreOverlay_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_parentWindow != null)
            {
                _parentWindow.PreviewMouseMove -= ParentWindow_PreviewMouseMove;
            }
        }

        private void ParentWindow_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (this.IsVisible && _isPaused)
            {
                try
                {
                    var pos = e.GetPosition(SemaphoreViewbox);

                    // The pointer position is relative to the viewbox, so it lies inside when both
                    // coordinates fall between zero and the actual size. The lamps then fade to
                    // 0.1 so whatever is beneath them can be seen.
                    if (pos.X >= 0 && pos.X <= SemaphoreViewbox.ActualWidth && pos.Y >= 0 && pos.Y <= SemaphoreViewbox.ActualHeight)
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
                // Outside pause, full opacity is restored in case a fade was left over from a
                // pause.
                SemaphoreViewbox.Opacity = 1.0;
            }
        }

        /// <summary>
        /// Lights one lamp; the glow only changes when the lamp has a DropShadowEffect, which is
        /// tinted to the fill colour or hidden.
        /// </summary>
        private void SetLed(Ellipse led, SolidColorBrush brush, bool glow)
        {
            led.Fill = brush;
            if (led.Effect is DropShadowEffect effect)
            {
                if (glow)
                {
                    effect.Color = brush.Color;
                    effect.Opacity = 1.0;
                }
                else
                {
                    effect.Opacity = 0.0;
                }
            }
        }


        /// <summary>
        /// Aggiorna i LED del semaforo in base allo stato ricevuto
        /// </summary>
        /// <param name="status">Codice numerico dello stato</param>
        /// <param name="statusStr">Stringa descrittiva dello stato</param>
        public void Update_Lamps(int status, string statusStr)
        {
            // Invoke runs the block synchronously on the UI thread, so callers on serial or timer
            // threads block until the lamps are set.
            Dispatcher.Invoke(() =>
            {
                SolidColorBrush offBrush = new SolidColorBrush(Color.FromRgb(40, 40, 40));
                SolidColorBrush redBrush = new SolidColorBrush(Color.FromRgb(255, 40, 20));
                SolidColorBrush yellowBrush = new SolidColorBrush(Color.FromRgb(255, 220, 20));
                SolidColorBrush greenBrush = new SolidColorBrush(Color.FromRgb(40, 255, 40));

                int freq = 1200;
                // Base beep length in milliseconds; for example a setting of 2 gives 2*80+1 = 161
                // ms, and the +1 keeps it above zero when the setting is 0.
                int dur = (CurrentSetting.CountdownBeepDuration * 80 + 1);

                this.Visibility = Visibility.Visible;

                bool isValid = true;
                bool autoHideOnGo = false;
                // Captured for this call so the beep thread can tell later whether a newer update
                // has come in.
                int generation = ++_lampsGeneration;

                // In pause the background stays transparent and opacity is not reset here; the
                // mouse handler controls the fade instead.
                _isPaused = (status == 6);
                if (_isPaused)
                {
                    OverlayBackground.Background = Brushes.Transparent;
                    
                    SetLed(LED_1, yellowBrush, true);
                    SetLed(LED_2, redBrush, true);
                    SetLed(LED_3, yellowBrush, true);
                    SetLed(LED_4, redBrush, true);
                    SetLed(LED_5, yellowBrush, true);
                    
                    freq = 300;
                    dur = 1000;
                }
                else
                {
                    // Semi-transparent black backdrop (alpha 0xD8) for every state except pause.
                    OverlayBackground.Background = new SolidColorBrush(Color.FromArgb(0xD8, 0, 0, 0));
                    SemaphoreViewbox.Opacity = 1.0;

                    switch (status)
                    {
                        // Lamps go dark first. Without a false start they all turn green with a
                        // high tone lasting 1100 ms longer than the base beep, for example
                        // 161+1100 = 1261 ms, and the overlay then hides itself.
                        case 0: // Reset
                            SetLed(LED_1, offBrush, false);
                            SetLed(LED_2, offBrush, false);
                            SetLed(LED_3, offBrush, false);
                            SetLed(LED_4, offBrush, false);
                            SetLed(LED_5, offBrush, false);

                            if (!CurrentSetting.RaceTrack.FalseStart)
                            {
                                freq = 2100;
                                dur += 1100;
                                SetLed(LED_1, greenBrush, true);
                                SetLed(LED_2, greenBrush, true);
                                SetLed(LED_3, greenBrush, true);
                                SetLed(LED_4, greenBrush, true);
                                SetLed(LED_5, greenBrush, true);
                                autoHideOnGo = true;
                            }
                            else
                            {
                                // With a false start flagged on the track, this state hides the
                                // overlay and plays no sound.
                                dur = 0;
                                isValid = false;
                            }
                            break;

                        // The countdown states light red lamps from LED_5 leftward: status 5
                        // lights one lamp and status 1 lights all five, each with the base beep.
                        case 5: // goL1
                            SetLed(LED_1, offBrush, false);
                            SetLed(LED_2, offBrush, false);
                            SetLed(LED_3, offBrush, false);
                            SetLed(LED_4, offBrush, false);
                            SetLed(LED_5, redBrush, true);
                            break;

                        case 4: // goL2
                            SetLed(LED_1, offBrush, false);
                            SetLed(LED_2, offBrush, false);
                            SetLed(LED_3, offBrush, false);
                            SetLed(LED_4, redBrush, true);
                            SetLed(LED_5, redBrush, true);
                            break;

                        case 3: // goL3
                            SetLed(LED_1, offBrush, false);
                            SetLed(LED_2, offBrush, false);
                            SetLed(LED_3, redBrush, true);
                            SetLed(LED_4, redBrush, true);
                            SetLed(LED_5, redBrush, true);
                            break;

                        case 2: // goL4
                            SetLed(LED_1, offBrush, false);
                            SetLed(LED_2, redBrush, true);
                            SetLed(LED_3, redBrush, true);
                            SetLed(LED_4, redBrush, true);
                            SetLed(LED_5, redBrush, true);
                            break;

                        case 1: // goL5
                            SetLed(LED_1, redBrush, true);
                            SetLed(LED_2, redBrush, true);
                            SetLed(LED_3, redBrush, true);
                            SetLed(LED_4, redBrush, true);
                            SetLed(LED_5, redBrush, true);
                            break;

                        // The lamps are set, but the isValid check below collapses the overlay at
                        // once, so no sound plays and no lamps stay on screen.
                        case 7: // Errore Sensori
                            SetLed(LED_1, redBrush, true);
                            SetLed(LED_2, redBrush, true);
                            SetLed(LED_3, redBrush, true);
                            SetLed(LED_4, redBrush, true);
                            SetLed(LED_5, redBrush, true);
                            dur = 0;
                            isValid = false;
                            break;

                        // All red with a low 900 ms tone, then the overlay hides itself like the
                        // green start.
                        case 8: // falseStart
                            SetLed(LED_1, redBrush, true);
                            SetLed(LED_2, redBrush, true);
                            SetLed(LED_3, redBrush, true);
                            SetLed(LED_4, redBrush, true);
                            SetLed(LED_5, redBrush, true);
                            freq = 300;
                            dur = 900;
                            autoHideOnGo = true;
                            break;
                    }
                }

                // A status not handled by the switch, such as 9, keeps the lamps as they were but
                // still shows the overlay and beeps at the base settings.
                if (!isValid)
                {
                    this.Visibility = Visibility.Collapsed;
                    return;
                }

                LBL_Status_value.Content = statusStr;
                if (CurrentSetting.SemaforeLables)
                {
                    LBL_Status_value.Visibility = Visibility.Visible;
                }
                else
                {
                    LBL_Status_value.Visibility = Visibility.Collapsed;
                }

                // Beep asincrono
                if (dur > 0)
                {
                    // Console.Beep blocks for the whole tone, so it runs on its own thread; values
                    // are captured so later calls cannot change this beep.
                    new System.Threading.Thread(() =>
                    {
                        // As a background thread it does not keep the process alive if the
                        // application exits during a tone.
                        System.Threading.Thread.CurrentThread.IsBackground = true;
                        Console.Beep(freq, dur);

                        if (autoHideOnGo)
                        {
                            // The overlay stays up 200 ms after the tone ends before the hide is
                            // tried.
                            System.Threading.Thread.Sleep(200);
                            this.Dispatcher.Invoke(() =>
                            {
                                // Hides only if no newer update has come in during the tone;
                                // otherwise the newer state stays visible.
                                if (generation == _lampsGeneration)
                                {
                                    this.Visibility = Visibility.Collapsed;
                                }
                            });
                        }
                    }).Start();
                }
                else
                {
                    // With no beep the auto-hide happens at once; none of the states above reach
                    // this case.
                    if (autoHideOnGo)
                    {
                        this.Visibility = Visibility.Collapsed;
                    }
                }
            });
        }
    }
}

/*
 * Shows one lane's practice laps. Update takes each lap time and stores it in TLaps. It puts a new
 * row at the top of StringLaps, which LBX_Data shows, and refreshes the last, best and
 * rolling-average labels on the UI thread. Reset clears all of this and bumps two counters, so lap
 * callbacks and border timers queued before it do nothing. LoadName caches the rider name so
 * GetName never reads the labels, and ChangeBG sets the lane number and colour. The lane button
 * opens a popup to confirm a clear, save the lane or cancel, and a double-click on the list opens
 * one floating window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading.Tasks;

namespace NORRELIX
{
    /// <summary>
    /// Lógica de interacción para UC_V2_Pract.xaml
    /// </summary>
    public partial class UC_V2_Pract : UserControl
    {
        #region Atributos

        /// <summary>
        /// Zero-based lane set by ChangeBG as Lane - 1, so lane 3 gives 2.
        /// </summary>
        public int LaneIndex { get; private set; }

        /// <summary>
        /// Atributo para linkar con data grid y mostrar las vueltas del kart
        /// </summary>
        public List<DAT_Global.LbxItem> StringLaps;

        /// <summary>
        /// Estructura que almacena el tiempo de la mejor vuelta
        /// </summary>
        public DateTime Best;

        /// <summary>
        /// Best average over the last AveLaps laps. A zero time of day means none yet, and Update
        /// swaps it for MaxValue before comparing.
        /// </summary>
        public DateTime AveBest;

        public DateTime ProgrTime;

        /// <summary>
        /// Variable para salvar los datetime de cada vuelta
        /// </summary>
        public List<DateTime> TLaps;


        /// <summary>
        /// Raised only after the user confirms a clear in BTN_Y_Click, once Reset has run; the
        /// sender is this panel.
        /// </summary>
        public event EventHandler CallRefresh;

        /// <summary>
        /// Ventana flotante para mostrar los resultados del carril
        /// </summary>
        private FloatingWindow FlWindow;

        //Static Brushes, Reused on Colors
        private static readonly SolidColorBrush BrushYellow =
            CreateFrozenBrush(System.Windows.Media.Colors.Yellow);
        private static readonly SolidColorBrush BrushBlack =
            CreateFrozenBrush(System.Windows.Media.Colors.Black);
        private static readonly SolidColorBrush BrushRed =
            CreateFrozenBrush(System.Windows.Media.Colors.Red);
        private static readonly SolidColorBrush BrushDarkGray =
            CreateFrozenBrush(System.Windows.Media.Colors.DarkGray);
        /// <summary>
        /// A frozen brush is read-only, so the static instances can be shared by every panel and
        /// touched from any thread.
        /// </summary>
        private static SolidColorBrush CreateFrozenBrush(System.Windows.Media.Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// last lap read from the timing loop; records the time of last received lap
        /// </summary>
        public DateTime EzLapLastLapTime;

        /// <summary>
        /// Cached family name, never null or empty
        /// Avoids reading the family name from the LBL_Family control in GetName
        /// </summary>
        public string CachedFamilyName { get; private set; } = it.rr.l();

        /// <summary>
        /// Cached first name, never null or empty
        /// Avoids reading the first name from the LBL_Name control
        /// </summary>
        public string CachedFirstName { get; private set; } = it.rr.l();

        /// <summary>
        /// Monotonically increasing counter used to cancel stale border-flash timers.
        /// Each new lap increments this; the timer only resets the border if it
        /// still holds the value it was created with.
        /// </summary>
        private int borderFlashVersion;

        /// <summary>
        /// Monotonic reset tracker; a mismatch after an await means Reset() ran and all pending lap-event tasks must abort immediately.
        /// </summary>
        private int resetGeneration;

        #endregion

        /// <summary>
        /// Starts with empty lists and zero times, binds LBX_Data to StringLaps, and sets the
        /// labels to the same starting text that Reset puts back.
        /// </summary>
        public UC_V2_Pract()
        {
            InitializeComponent();

            this.StringLaps = new List<DAT_Global.LbxItem>();
            this.TLaps = new List<DateTime>();

            this.Best = new DateTime();
            this.AveBest = new DateTime();
            this.EzLapLastLapTime = new DateTime(0);
            this.LBX_Data.ItemsSource = null;
            this.LBX_Data.ItemsSource = StringLaps;
            this.TotalLaps.Content = it.rr.k();
            this.LBL_lapOfBest.Content = it.rr.l();
            this.LBL_BesttLap.Content = it.rr.l();
            this.LBL_Last.Content = it.rr.l();
            this.LBL_Name.Content = it.rr.l();
            this.LBL_Family.Content = it.rr.l();

        }

        /// <summary>
        /// This field hides the inherited FrameworkElement.Tag, so code that reads Tag through a
        /// UserControl or FrameworkElement reference gets the inherited property, not this value.
        /// </summary>
        public string Tag = it.rr.h();

        /// <summary>
        /// returns DateTime of best lap of the rider in this lane, as a MaxValue if no best has been recorded
        /// also translates DateTime(0) to MaxValue
        /// </summary>
        /// <returns></returns>
        public DateTime getTime()
        {
            var BestDateTime = this.Best;
            // Only the time of day is tested, so an unset Best and a best of exactly midnight both
            // become MaxValue, which compares greater than any recorded lap.
            if (BestDateTime.TimeOfDay.TotalMilliseconds == 0)
            {
                BestDateTime = DateTime.MaxValue;
            }
            return BestDateTime;
        }

        /// <summary>
        /// Metodo para pintar del color correspondiente el label de cada panel segun el kart primario
        /// </summary>
        /// <param name="Lane">Carril</param>
        /// <param name="ID_Color">ID HTML</param>
        public void ChangeBG(int Lane, string ID_Color)
        {
            // Set at once on the calling thread; only the visual changes below go through the
            // dispatcher.
            LaneIndex = Lane - 1;
            Action act = () =>
            {
                this.BTN_Clear.Background = DAT_Global.General.ChangeColor(
                    ID_Color, DAT_Global.CurrentSetting.Gradient);
                this.LaneNum.Content = Lane.ToString();

                System.Windows.Media.Color c;
                // A string that ConvertFromString rejects falls back to black, so the lane number
                // gets the contrast colour for black.
                try
                {
                    c = (System.Windows.Media.Color)
                        System.Windows.Media.ColorConverter.ConvertFromString(ID_Color);
                }
                catch { c = System.Windows.Media.Colors.Black; }
                this.LaneNum.Foreground = DAT_Global.General.ContrastColor(c);
            };
            // Runs inline on the UI thread; otherwise Invoke blocks the caller until the UI work
            // is done.
            if (this.Dispatcher.CheckAccess()) act();
            else this.Dispatcher.Invoke(act);
        }

        /// <summary>
        /// Dibuja en el panel las vueltas que realiza e identifica el kart que es dinamico
        /// </summary>
        /// <param name="last">Vuelta Detectada</param>
        /// <param name="best">Para pintar la nueva vuelta</param>
        public void Update(DateTime last, bool best)
        {
            // Set on the calling thread at once while practice runs, so getTime sees the new best
            // before the queued UI work runs; the queued block sets it again.
            if (best && DAT_Global.PracticeRunning) Best = last;

            // Increment resets the timer for this update;
            // only the latest press leaves the border red.
            int flashVer = System.Threading.Interlocked.Increment(ref borderFlashVersion);

            // Snapshot the reset-generation before entering the async region.
            // If Reset() runs while we are suspended, Volatile.Read on the other side will see the bump and bail out cleanly.
            int capturedGen = System.Threading.Volatile.Read(in resetGeneration);

            // On the UI thread (Pan_Data_Cat's replay of a saved turn, outside practice) the lap
            // is drawn at once, so the lap analysis opened next reads every lap in TLaps.
            bool replay = Dispatcher.CheckAccess();

            // From another thread it is queued without waiting, so lists and labels are changed
            // only on the UI thread and the caller is not blocked.
            Action draw = () =>
            {
                // Abort if a reset happened while we were queued, or if the practice has already ended (PracticeRunning flipped false).
                if (capturedGen != System.Threading.Volatile.Read(in resetGeneration)
                    || (!DAT_Global.PracticeRunning && !replay)) return;

                TLaps.Add(last);
                // Column1 holds the lap number, formatted and given a suffix; Column2 holds the
                // printed lap time.
                var progLap = new DAT_Global.LbxItem()
                {
                    Column1 = TLaps.Count.ToString(it.rr.Eh()) + it.rr.gn(),
                    Column2 = DAT_Global.Log.PrintDatetime(last)
                };

                if (best)
                {
                    Best = last;
                    LBL_BesttLap.Content = DAT_Global.Log.PrintDatetime(last);
                    LBL_lapOfBest.Content = TLaps.Count.ToString();

                    LBL_Last.Background = BrushYellow;
                    LBL_Last.Foreground = BrushBlack;
                }
                else
                {
                    LBL_Last.Background = BrushBlack;
                    LBL_Last.Foreground = BrushYellow;
                }

                LBL_Last.Content = DAT_Global.Log.PrintDatetime(last);

                // Worked case: AveLaps = 3 and four laps stored. The loop adds the time-of-day
                // milliseconds of the last three entries and divides by 3. The count must be
                // strictly greater than AveLaps, so the first average appears on lap AveLaps + 1,
                // and AveLaps = 0 turns it off.
                double Ave = 0;
                if (TLaps.Count > DAT_Global.CurrentSetting.AveLaps
                    && DAT_Global.CurrentSetting.AveLaps > 0)
                {
                    for (int i = 1; i <= DAT_Global.CurrentSetting.AveLaps; i++)
                        Ave += TLaps[TLaps.Count - i].TimeOfDay.TotalMilliseconds;

                    Ave /= DAT_Global.CurrentSetting.AveLaps;

                    // MaxValue's time of day is just under midnight, so the first computed average
                    // always replaces it.
                    if (AveBest.TimeOfDay.TotalMilliseconds == 0)
                        AveBest = DateTime.MaxValue;

                    // The average goes through TimeSpan text and is parsed back as a DateTime;
                    // 41250 ms gives a time of day of 41.25 seconds. Only TimeOfDay is used
                    // afterwards, so the parsed date part does not matter.
                    var newAveBest = DateTime.Parse(TimeSpan.FromMilliseconds(Ave).ToString());

                    if (newAveBest.TimeOfDay < AveBest.TimeOfDay)
                    {
                        AveBest = newAveBest;
                        // A new best average adds a marker suffix to this lap's row.
                        progLap.Column1 += it.rr.gj();
                    }
                }

                // Newest lap first.
                StringLaps.Insert(0, progLap);
                TotalLaps.Content = TLaps.Count.ToString();
                // ItemsSource is set again because Reset leaves it null. List<T> sends no change
                // notifications, so Items.Refresh is what shows the inserted row.
                LBX_Data.ItemsSource = StringLaps;
                LBX_Data.Items.Refresh();

                // Arm the red border under the same guard so a late-arriving Dispatcher callback cannot flash red after Reset() already restored the color
                Rect_Background.Stroke = BrushRed;
            };
            if (replay) draw();
            else Dispatcher.BeginInvoke(draw);

            // After 3 s the grey border comes back only if no later lap or reset changed the
            // version. With laps at t=0 s and t=2 s, the first timer sees version 2, not 1, and
            // does nothing; the second restores grey at t=5 s.
            Task.Run(async () =>
            {
                await Task.Delay(3000);

                // Only reset if no newer update or reset has happened.
                if (borderFlashVersion == flashVer)
                {
                    _ = Dispatcher.BeginInvoke((Action)(() =>
                            Rect_Background.Stroke = BrushDarkGray));
                }
            });
        }

        /// <summary>
        /// Both counters are bumped before anything else, so Update callbacks and border timers
        /// queued earlier see a mismatch and stop. The times are cleared on the calling thread,
        /// then lists and labels are cleared on the UI thread, and Invoke blocks until that
        /// finishes.
        /// </summary>
        public void Reset()
        {
            // Invalidate any pending lap-update callbacks before touching UI to prevent stale pre-reset data.
            System.Threading.Interlocked.Increment(ref resetGeneration);
            //Cancel any pending border flash
            System.Threading.Interlocked.Increment(ref borderFlashVersion);
            Best = new DateTime(0);
            AveBest = new DateTime(0);
            ProgrTime = new DateTime(0);
            EzLapLastLapTime = new DateTime(0);
            CachedFirstName = it.rr.l();
            CachedFamilyName = it.rr.l();

            Action reset = () =>
            {
                // Detached before the list is cleared; the next Update binds it again.
                this.LBX_Data.ItemsSource = null;
                this.StringLaps.Clear();
                this.TLaps.Clear();
                this.Best = new DateTime(0);
                this.AveBest = new DateTime(0);
                this.ProgrTime = new DateTime(0);
                this.EzLapLastLapTime = new DateTime(0);
                LBL_lapOfBest.Content = it.rr.l();
                LBL_BesttLap.Content = it.rr.l();
                LBL_Last.Content = it.rr.l();
                TotalLaps.Content = it.rr.k();
                LBL_Last.Background = BrushBlack;
                LBL_Last.Foreground = BrushYellow;
                this.Rect_Background.Stroke = BrushDarkGray;
                LBL_Name.Content = it.rr.l();
                LBL_Family.Content = it.rr.l();
            };

            if (this.Dispatcher.CheckAccess())
            {
                reset();
                return;
            }
            this.Dispatcher.Invoke(reset);
        }

        /// <summary>
        /// Method to load the rider name
        /// The labels are updated on the dispatcher thread
        /// </summary>
        /// <param name="Name">Kart Rider Name</param>
        /// <param name="Family">Kart Rider Family</param>
        public void LoadName(string Name, string Family)
        {

            // Null or whitespace input is replaced by the default text, so the cached names are
            // never null or empty.
            string safeName = string.IsNullOrWhiteSpace(Name) ? it.rr.l() : Name;
            string safeFamily = string.IsNullOrWhiteSpace(Family) ? it.rr.l() : Family;

            CachedFirstName = safeName;
            CachedFamilyName = safeFamily;

            Action act = () =>
            {
                LBL_Name.Content = safeName;
                LBL_Family.Content = safeFamily;
            };
            if (Dispatcher.CheckAccess())
            {
                act();

            }
            else
            {
                Dispatcher.Invoke(act);
            }
        }

        /// <summary>
        /// Metodo para sacar el nombre; si no existe se genera a partir del codigo guardado y el carril.
        /// </summary>
        /// <param name="Lane">Carril</param>
        /// <returns>Nombre</returns>
        public string GetName(int Lane)
        {

            // The cached family name is returned only if it differs from the default text and is
            // longer than one character. Otherwise the name is built from a DAT_Global.dict entry,
            // a separator and the lane number; lane 2 ends in "2".
            var Surname = CachedFamilyName;

            if (!string.IsNullOrEmpty(Surname)
                && Surname != it.rr.l()
                && Surname.Length > 1)
            {
                return Surname;
            }

            // SURNAME EMPTY: auto-generate from the stored code and the lane
            return DAT_Global.dict[it.rr.et()].ToString() + it.rr.V() + Lane.ToString();
        }

        #region MouseOver

        /// <summary>
        /// Opens the confirm popup in the lane button's colour; a click while it is already open
        /// does nothing.
        /// </summary>
        private void BTN_Clear_Click(object sender, RoutedEventArgs e)
        {
            Button btnGrid = (Button)sender;

            if (!BtnPopup.IsOpen)
            {
                PopupGrid.Background = btnGrid.Background;
                BtnPopup.IsOpen = true;
            }
        }

        private void BTN_N_Click(object sender, RoutedEventArgs e)
        {
            BtnPopup.IsOpen = false;
        }

        /// <summary>
        /// Salva los datos del carril
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BTN_save_Click(object sender, RoutedEventArgs e)
        {
            // Saves only when DAT_Global.RegData.Registered is set, and passes the whole panel to
            // the logger.
            if (DAT_Global.RegData.Registered)
                DAT_Global.Log.Save_Pract_Lane(this);
        }

        /// <summary>
        /// Borra la carrera del panel
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BTN_Y_Click(object sender, RoutedEventArgs e)
        {
            // Acts only while the popup is open, so a clear always needs the popup step first.
            if (this.BtnPopup.IsOpen)
            {
                this.Reset();
                this.BtnPopup.IsOpen = false;
                if (CallRefresh != null)
                    CallRefresh(this, e);
            }
        }

        /// <summary>
        /// Keeps at most one floating window per panel, opened only when registered and placed 300
        /// px right of and below the main window. Closed clears the field so the next double-click
        /// creates a new one.
        /// </summary>
        private void ResultsView(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (DAT_Global.RegData.Registered)
            {
                if (FlWindow == null)
                {

                    FlWindow = new FloatingWindow(this)
                    {
                        Owner = Window.GetWindow(this)
                    };

                    Window MainWin = Window.GetWindow(this);
                    FlWindow.Left = MainWin.Left + 300;
                    FlWindow.Top = MainWin.Top + 300;

                    FlWindow.Closed += (sender, e) =>
                    {
                        FlWindow = null;
                    };

                    FlWindow.Show();
                }
            }
        }

        /// <summary>
        /// Detaches the XAML double-click handler so the list no longer opens the floating window;
        /// removing a handler that is already gone does nothing.
        /// </summary>
        public void DisableClick()
        {
            this.LBX_Data.MouseDoubleClick -= ResultsView;
        }

        #endregion




    }
}

/*
 * Runs the qualifying screen: drivers are picked from the global driver list, a loaded XML list or
 * the standings grid into Preselect, which can be shuffled and refilled one by one by RandomTimer,
 * and a double-click makes one of them drv_to_insert, the driver on the track. Frames from the
 * global SRSsys arrive through LocalDatareceived and DSx00Tick, go to Interpreter together with
 * the Qualif engine, and UIupdate then acts on the resulting RxState. Restart starts a timed run,
 * and "Use" moves the driver into Qualif.ThisRaceDrivers through RankUpdate, which sorts by Tqual,
 * assigns heat and lane, rebuilds the visible ranking and saves the list. Race unhooks the serial
 * listeners and hands the drivers to Pan_V2_Start, and Ranking builds season standings from saved
 * race XML files.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DocumentFormat.OpenXml;

using Microsoft.Win32;
using Ookii.Dialogs.Wpf;

namespace NORRELIX {
    /// <summary>
    /// Interaction logic for Pan_Qual.xaml
    /// </summary>
    public partial class Pan_Qual : UserControl {
        /// <summary>
        /// Host dock, kept so BTN_Race_Click can pass it to Pan_V2_Start and ChangePanel when the
        /// race panel replaces this one.
        /// </summary>
        private DockPanel ParentDock;

        /// <summary>
        /// Created once in the constructor and placed in PopupGrid; BTN_Config_Click reloads it
        /// with the current driver each time the popup opens.
        /// </summary>
        private readonly UC_CarPopup CarPopup;

        /// <summary>
        /// Ticks every 50 ms and moves one shuffled driver from TmpList back into Preselect per
        /// tick, so the new order appears one entry at a time.
        /// </summary>
        readonly DispatcherTimer RandomTimer;


        /// <summary>
        /// Bound to List_Grid; holds the drivers still waiting to qualify, and its count is shown
        /// in LBL_waiting after every change.
        /// </summary>
        public ObservableCollection<DAT_Driver_in_Race> Preselect { get; private set; }

        /// <summary>
        /// Driver currently on the qualifying lane; AddDriver assigns the Preselect entry itself,
        /// so Tqual, Car and Tag changes made here show in that entry too, and the GO frame
        /// restarts a run only while ID_Driver is not -1.
        /// </summary>
        private DAT_Driver_in_Race drv_to_insert = new DAT_Driver_in_Race();

        private readonly Random rnd = new();

        /// <summary>
        /// Shuffle buffer filled by Random_Click and drained by RandTimer_Tick; it is empty again
        /// by the time BTN_Random is re-enabled.
        /// </summary>
        readonly List<DAT_Driver_in_Race> TmpList = new();

        /// <summary>
        /// Engine object passed to Interpreter on every frame; ThisRaceDrivers is the list of
        /// drivers who have used their time, and it is re-sorted and reassigned by several
        /// handlers.
        /// </summary>
        private ENG_Race Qualif;

        /// <summary>
        /// Rows behind LBX_Data; this is a plain List, so every rebuild in RankUpdate must be
        /// followed by Items.Refresh for the ListBox to redraw.
        /// </summary>
        readonly List<LiTem> RankDrivers = new();

        /// <summary>
        /// Chains to the main constructor with an empty list, so Preselect starts empty.
        /// </summary>
        public Pan_Qual(ref DockPanel Parent_Dock)
        : this(ref Parent_Dock, new List<DAT_Driver_in_Race>()) { }

        /// <summary>
        /// Subscribes to the global SRSsys events first; ReleaseListenerAndTimer must detach them
        /// on close or when moving to the race, or SRSsys keeps calling this panel.
        /// </summary>
        public Pan_Qual(ref DockPanel Parent_Dock, List<DAT_Driver_in_Race> existingDriver) {
            InitializeComponent();
            DataContext = this;
            DAT_Global.SRSsys.DSx00_tick += DSx00Tick;
            DAT_Global.SRSsys.DataReady += LocalDatareceived;

            // Init runs before CarPopup is built, because the popup receives this same object.
            drv_to_insert.Init();

            ParentDock = Parent_Dock;

            // 1) crea il popup
            CarPopup = new UC_CarPopup(drv_to_insert, false);
            // 2) agganci l'evento

            CarPopup.ChangeDone += ClosePopup;
            // 3) lo aggiungi nella finestra popup (es. un Popup o ContentControl)
            PopupGrid.Children.Add(CarPopup);

            Qualif = new ENG_Race {
                ThisRaceDrivers = [],
                ThisRaceHeat = [],
            };

            // 1) crea la collezione
            // existingDriver contiene i drivers già pre-selezionati passati dal main window
            // (dopo system reset o ritorno dalla gara - nomi e tag già correttamente impostati)
            if (existingDriver != null) {
                // esistono dei drivers da riutilizzare
                Preselect = new ObservableCollection<DAT_Driver_in_Race>(existingDriver);
            } else {
                // A null list from the caller gives an empty Preselect rather than a null binding
                // source.
                Preselect = [];
            }

            // With PracticeRunning false, LAPS frames are ignored until BTN_Restart_Click sets it.
            DAT_Global.stato = DAT_Global.RaceStatus.Connected;

            DAT_Global.PracticeRunning = false;

            foreach (DAT_Driver drv in DAT_Global.ElencoDriver) {
                LsB_Elenco.Items.Add(drv);
            }

            // Starts on lane 1 with the first lane colour, matching SelectedIndex 0 set just
            // below.
            DrvInQual.ChangeBG(1, DAT_Global.CurrentSetting.RaceTrack.Color_Lane[0]);

            // One combo item per track lane; only non-negative indexes reach CreateItem here.
            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++) {
                CBX_Qual_Lane.Items.Add(CreateItem(i));
            }

            CBX_Qual_Lane.SelectedIndex = 0;
            // Combo index 0 corresponds to lane number 1, the same +1 mapping
            // CBX_Qual_Lane_Changed uses.
            DAT_Global.LaneForQual = 1;

            // Restart stays disabled until AddDriver loads a driver.
            ToggleEnableButton(BTN_Restart, false);

            SW_Power.Init(false);

            // Resets the global race duration and shows a zero clock against QualDur before any
            // TIME frame arrives.
            DAT_Global.raceduration = new DateTime(0);
            Stat.Update_Time(TimeSpan.FromSeconds(0), DAT_Global.CurrentSetting.QualDur, DAT_Global.CurrentSetting.AlertLastSec);

            // Ranking and Race are shown only when RegData.Registered is true.
            if (DAT_Global.RegData.Registered) {
                BTN_Rank.Visibility = Visibility.Visible;
                BTN_Race.Visibility = Visibility.Visible;
            } else { 
                BTN_Rank.Visibility = Visibility.Hidden;
                BTN_Race.Visibility = Visibility.Hidden;
            }

            RandomTimer = new DispatcherTimer {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            RandomTimer.Tick += RandTimer_Tick;

            TB_Car.Text = DAT_Global.General.NoCar();

            DAT_Global.SRSsys.SysRestartRace();

            // RankDrivers is empty at this point; binding it now lets RankUpdate fill it later
            // without rebinding.
            LBX_Data.ItemsSource = RankDrivers;
            LBX_Data.Items.Refresh();

            // The label text is the dictionary's wait string followed by the waiting count; the ?.
            // keeps a null dictionary value from throwing.
            LBL_waiting.Content = DAT_Global.dict[DAT_Global.General.WaitStr()]?.ToString() + Preselect.Count.ToString();

        }

        /// <summary>
        /// Builds a lane entry whose brush is stored in Tag. For lane &gt;= 0 the colour wraps with
        /// a modulo, so with 4 colours index 5 uses colour 1, and the text shows lane + 1. A
        /// negative lane gets a grey brush and the NotInQual text followed by LaneNumber + 1.
        /// </summary>
        public ComboBoxItem CreateItem(int lane) {
            ComboBoxItem item = new();
            SolidColorBrush br = new();

            if (lane >= 0) {
                string color = DAT_Global.CurrentSetting.RaceTrack.Color_Lane[lane % (DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count)];
                br = new SolidColorBrush((Color)(ColorConverter.ConvertFromString(color)));
                item.Content = DAT_Global.General.LaneForQualStr() + (lane + 1).ToString();
            } else {
                br.Color = Color.FromRgb(100, 100, 100);
                item.Content = DAT_Global.General.NotInQualStr() + (DAT_Global.CurrentSetting.RaceTrack.LaneNumber + 1).ToString();
            }
            item.Tag = br;
            return item;
        }

        /// <summary>
        /// Timer-driven frames are interpreted with a zero time and the no-tag string, because no
        /// lap crossing is involved, and then go through the same UIupdate path.
        /// </summary>
        private void DSx00Tick(object? sender, ENG_System.SysEventArgs e) {
            DAT_Global.SRSsys.Interpreter(e.RxData, new DateTime(0),
                                           DAT_Global.General.NoTagStr(), Datatransporter.RxStates.TIMEQUAL, Qualif);
            UIupdate(e.RxData);
        }

        /// <summary>
        /// Call before leaving the panel: it detaches both SRSsys handlers and stops its timers, so
        /// no frames are routed to a panel that is closed or replaced.
        /// </summary>
        public void ReleaseListenerAndTimer() {
            // ferma tutti i timer utilizzati e sgancia l'ascoltatore della seriale
            DAT_Global.SRSsys.DataReady -= LocalDatareceived;
            DAT_Global.SRSsys.StopTimers();
            DAT_Global.SRSsys.DSx00_tick -= DSx00Tick;
        }

        /// <summary>
        /// Serial frames carry the lap clock and tag from DrvInQual into Interpreter. Any exception
        /// thrown while interpreting or updating is written to the log, so that frame is dropped and
        /// the handler stays attached.
        /// </summary>
        private void LocalDatareceived(object? sender, ENG_System.SysEventArgs e) {
            // only for update race time and lap
            try {
                DAT_Global.SRSsys.Interpreter(e.RxData, DrvInQual.getTime(), DrvInQual.Tag, Datatransporter.RxStates.TIMEQUAL, Qualif);
                UIupdate(e.RxData);
            }
            catch (Exception exc) {
                _ = DAT_Global.Log.LogWrite(exc.ToString());
            }
        }

        /// <summary>
        /// Acts on the state that Interpreter just set in tmpRx. Except for LAPS, branches that
        /// touch controls go through Dispatcher.Invoke.
        /// </summary>
        public void UIupdate(Datatransporter tmpRx) {
            switch (tmpRx.RxState) {
                case Datatransporter.RxStates.LAPS:
                    // aggiornamento  scrive nome driver e giri nel rettangolino
                    if (DAT_Global.PracticeRunning) {
                        DrvInQual.Update(tmpRx.RxTime, tmpRx.RxBest);
                        if (tmpRx.RxBest) {
                            // migliora il tempo sul giro, salva il tempo in Tqual
                            drv_to_insert.Tqual = (int)tmpRx.RxTime.TimeOfDay.TotalMilliseconds;
                            // aggiorna posizione e informa vocalmente
                            int NewPos = UpdatePos();
                            // The spoken position runs on a background thread so the speech does
                            // not block frame handling, and only when BestBeepDuration is
                            // non-zero.
                            if (DAT_Global.CurrentSetting.BestBeepDuration != 0) {
                                Thread thr1 = new(() => {
                                    Thread.CurrentThread.IsBackground = true;
                                    DAT_Global.General.Syntet(DAT_Global.dict[DAT_Global.General.PositionStr()].ToString(), NewPos.ToString());
                                });
                                thr1.Start();
                            }
                        }
                    }
                    break;
                case Datatransporter.RxStates.GO:
                    // A GO frame restarts the run automatically once a driver is loaded; Send
                    // priority makes Invoke run the restart at once.
                    if (drv_to_insert.ID_Driver != -1) {
                        // resetta power button and automatically restart the qualy practice
                        Dispatcher.Invoke(() => BTN_Restart_Click(this, null), DispatcherPriority.Send);
                    }
                    break;
                // End of the run: the power switch that Restart disabled is re-enabled and the
                // clock returns to zero.
                case Datatransporter.RxStates.END:
                    Dispatcher.Invoke(() => {
                        // resetta power button
                        SW_Power.IsEnabled = true;
                        Stat.Update_Time(TimeSpan.FromSeconds(0), DAT_Global.CurrentSetting.QualDur, DAT_Global.CurrentSetting.AlertLastSec);
                    });
                    break;
                case Datatransporter.RxStates.TIME:
                    // prende il tempo di gara arrotondato al decimo vedi clock TIMEQUAL in ENG_Config
                    if (DAT_Global.PracticeRunning)
                        DAT_Global.raceduration = tmpRx.RxTime;
                    Dispatcher.Invoke(() => {
                        Stat.Update_Time(tmpRx.RxTime.TimeOfDay, DAT_Global.CurrentSetting.QualDur, DAT_Global.CurrentSetting.AlertLastSec);
                    });
                    break;
                case Datatransporter.RxStates.ABORT:
                    // resetta power button
                    Dispatcher.Invoke(() => { SW_Power.IsEnabled = true; });
                    break;
            }
        }

        /// <summary>
        /// Provisional position of the driver on track: the qualified drivers plus drv_to_insert,
        /// sorted by Tqual ascending, and the first index whose ID matches, plus one. With
        /// qualified times 5100, 5300 and 5600 and a new best of 5250, the position is 2.
        /// </summary>
        private int UpdatePos() {

            // recupera l'ordine delle qualifiche e inserisce una posizione vuota per il nuovo tempo
            List<DAT_Driver_in_Race> tmpdrv = [.. Qualif.ThisRaceDrivers.OrderBy(c => c.Tqual)];
            tmpdrv.Add(drv_to_insert);
            // ordina per tempo migliore
            tmpdrv = [.. tmpdrv.OrderBy(c => c.Tqual)];

            int NewPos = tmpdrv.FindIndex(x => x.ID_Driver == drv_to_insert.ID_Driver) + 1;

            // aggiorna la lista nella label
            Dispatcher.BeginInvoke((System.Action)(() => { LBL_currDrvPos.Content = NewPos.ToString(); }));
            return NewPos;
        }

        private void SW_Power_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            DAT_Global.SRSsys.TogglePower(SW_Power.Toggled1);
        }

        /// <summary>
        /// Stops the timers and, when anyone has qualified, saves ThisRaceDrivers sorted by Tqual
        /// descending (the same order Use and Race save) before detaching the listeners and closing
        /// the host window.
        /// </summary>
        private void BTN_Close_Click(object sender, RoutedEventArgs e) {
            DAT_Global.SRSsys.StopTimers();
            if (Qualif.ThisRaceDrivers.Count > 0) {
                // recupera la qualifica definitiva ordinata per tempi e salva su disco
                List<DAT_Driver_in_Race> finale = [.. Qualif.ThisRaceDrivers.OrderByDescending(c => c.Tqual)];
                Qualif.ThisRaceDrivers = finale;
                DAT_Global.Log.Save_Drv_List(DAT_Global.General.QualyFileSubFolderStr() + DAT_Global.LogName, Qualif.ThisRaceDrivers);
            }

            ReleaseListenerAndTimer();
            Window.GetWindow(this).Close();
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Switches the host window between maximized and normal.
        /// </summary>
        void Window_resize(object sender, RoutedEventArgs e) {
            Window win = Window.GetWindow(this);
            if (win.WindowState == WindowState.Maximized) {
                win.WindowState = WindowState.Normal;
            } else {
                win.WindowState = WindowState.Maximized;
            }
        }

        private void Window_Iconize_Click(object sender, RoutedEventArgs e) {
            Window.GetWindow(this).WindowState = WindowState.Minimized;
        }

        /// <summary>
        /// Starts or restarts a timed run for drv_to_insert: LAPS frames are accepted again, the
        /// stopwatch clears but keeps its best time, Use becomes available, and the power switch is
        /// locked until END or ABORT re-enables it.
        /// </summary>
        private void BTN_Restart_Click(object sender, RoutedEventArgs e) {
            DAT_Global.SRSsys.SysRestart();
            DAT_Global.PracticeRunning = true;
            DrvInQual.Reset(); // azzera valori cronometro driver in finestra qualifiche ma non il best time
            DrvInQual.LoadName(drv_to_insert.Name.ToString(), drv_to_insert.Family.ToString());
            // abilita il pulsante di uso dati qualifica
            ToggleEnableButton(BTN_Use, true);
            // disabilita il power button
            SW_Power.IsEnabled = false;
        }

        /// <summary>
        /// Combo index is 0-based while LaneForQual is 1-based; the lane colour wraps with the same
        /// modulo as in CreateItem.
        /// </summary>
        private void CBX_Qual_Lane_Changed(object sender, SelectionChangedEventArgs e) {
            DAT_Global.LaneForQual = CBX_Qual_Lane.SelectedIndex + 1;
            DrvInQual.ChangeBG(CBX_Qual_Lane.SelectedIndex + 1, DAT_Global.CurrentSetting.RaceTrack.Color_Lane[CBX_Qual_Lane.SelectedIndex % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count]);
        }

        /// <summary>
        /// Case-insensitive substring match on "first name + blank + family name" against the
        /// trimmed search text, so "ros" matches any name containing it; blank text lists every
        /// driver again.
        /// </summary>
        private void TxtNameSearch_TextChanged(object sender, TextChangedEventArgs e) {
            if (!String.IsNullOrWhiteSpace(txtNameSearch.Text)) {
                LsB_Elenco.Items.Clear();
                foreach (DAT_Driver item in DAT_Global.ElencoDriver) {
                    if ((item.First_Name + DAT_Global.General.BlankStr() + item.Family_Name).ToLower().Contains(txtNameSearch.Text.Trim().ToLower())) {
                        LsB_Elenco.Items.Add(item);
                    }
                }
            } else if (String.IsNullOrWhiteSpace(txtNameSearch.Text)) {
                //if search search tb is empty, it will show all the contents
                LsB_Elenco.Items.Clear();
                foreach (DAT_Driver item in DAT_Global.ElencoDriver) {
                    LsB_Elenco.Items.Add(item);
                }
            }
        }

        /// <summary>
        /// Adds the selected database driver to Preselect as a new entry with session -1 and lane
        /// 0. A driver whose ID is already waiting is silently skipped. With no selection,
        /// selectedOne is null, the property access throws and the catch shows the no-selection
        /// message.
        /// </summary>
        private void LV_Driver_MouseDoubleClick(object sender, MouseButtonEventArgs e) {
            try {
                //  aggiunge da elenco
                DAT_Driver selectedOne = LsB_Elenco.SelectedItem as DAT_Driver;
                DAT_Driver_in_Race selected = new();
                selected.Init();
                selected.Starting_Session = -1;
                selected.ID_Driver = selectedOne.ID;
                selected.Starting_Lane = 0;
                selected.Name = selectedOne.First_Name;
                selected.Family = selectedOne.Family_Name;

                foreach (DAT_Driver_in_Race temp in Preselect) {
                    if (temp.ID_Driver == selected.ID_Driver) {
                        // esiste già è un tentativo inserimento doppio
                        return;
                    }
                }

                Preselect.Add(selected);
                LBL_waiting.Content = DAT_Global.dict[DAT_Global.General.WaitStr()]?.ToString() + Preselect.Count.ToString();
                BTN_Random.IsEnabled = true;
            }
            catch {
                _ = MessageBox.Show(DAT_Global.General.NoSelectionStr(), DAT_Global.General.ErrorStr(), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// A double-click on a waiting driver tries to put them on track. AddDriver returns false
        /// only when the driver was loaded, and only then is the entry removed from Preselect and
        /// the race duration zeroed; a driver already qualified, a cancelled confirmation or no
        /// selection leave Preselect as it is.
        /// </summary>
        private void Insert_Click(object sender, RoutedEventArgs e) {
            try {
                if (!AddDriver(List_Grid.SelectedItem as DAT_Driver_in_Race)) {
                    DAT_Global.raceduration = new DateTime(0);
                    Preselect.Remove(List_Grid.SelectedItem as DAT_Driver_in_Race);
                    LBL_waiting.Content = DAT_Global.dict[DAT_Global.General.WaitStr()]?.ToString() + Preselect.Count.ToString();
                    if (Preselect.Count == 0) BTN_Random.IsEnabled = false;
                }
            }
            catch {
                _ = MessageBox.Show(DAT_Global.General.NoLaneSelectedStr(), DAT_Global.General.ErrorStr(), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Right-click removes the selected waiting driver; with nothing selected Remove receives
        /// null, nothing is removed and only the label is refreshed.
        /// </summary>
        private void LV_Grid_Remove(object sender, MouseButtonEventArgs e) {
            // rimuove il driver dell'assegnazione corsie
            Preselect.Remove(List_Grid.SelectedItem as DAT_Driver_in_Race);
            LBL_waiting.Content = DAT_Global.dict[DAT_Global.General.WaitStr()]?.ToString() + Preselect.Count.ToString();
        }

        /// <summary>
        /// Returns true when the driver cannot be loaded: already in ThisRaceDrivers by ID (a
        /// warning is shown), the user declines to drop an unused run, or selId is null. Returns
        /// false after loading the driver, clearing the stopwatch, reloading the tag list, car text
        /// and popup, and enabling Restart while disabling Use.
        /// </summary>
        private bool AddDriver(DAT_Driver_in_Race selId) {
            bool ret = false;
            try {
                if (selId != null) {
                    foreach (DAT_Driver_in_Race htemp in Qualif.ThisRaceDrivers) {
                        if (htemp.ID_Driver == selId.ID_Driver) {
                            ret = true;
                        }
                    }
                }

                if (!ret) {
                    //richiesta di change pannello solo dopo Uso Tempo Qualifiche
                    MessageBoxResult open = MessageBoxResult.Yes;
                    // An enabled Use button means the current run has times that were never used,
                    // so switching drivers first asks for confirmation.
                    if (BTN_Use.IsEnabled) {
                        open = MessageBox.Show(DAT_Global.General.WarnDataStr(), DAT_Global.General.PleaseConfirmStr(), MessageBoxButton.YesNo, MessageBoxImage.Warning);
                    }

                    if (open == MessageBoxResult.Yes) {
                        if (selId != null) {
                            // Reference assignment: drv_to_insert and the Preselect entry become
                            // the same object.
                            drv_to_insert = selId;
                            DrvInQual.Reset();
                            DrvInQual.LoadName(drv_to_insert.Name.ToString(), drv_to_insert.Family.ToString());

                            // The tag combo restarts with only this driver's tag; ConfirmEnterTag
                            // edits it from there.
                            CB_Tag.Items.Clear();
                            CB_Tag.Items.Add(drv_to_insert.Tag);
                            CarPopup.ReloadDriver(drv_to_insert);
                            TB_Car.Text = drv_to_insert.Car;
                            // abilita il pulsante di reset e disabilita uso tempi
                            ToggleEnableButton(BTN_Restart, true);
                            ToggleEnableButton(BTN_Use, false);
                        } else
                            ret = true;
                    } else
                        ret = true;
                } else {
                    _ = MessageBox.Show(DAT_Global.General.DriverAlreadyRaceStr(), DAT_Global.General.WarningStr(), MessageBoxButton.OK);
                }
            }
            catch {
                _ = MessageBox.Show(DAT_Global.General.AddDriverErrorStr(), DAT_Global.General.ErrorStr(), MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return ret;
        }

        /// <summary>
        /// Stops the track with StopGo, ends the run and moves to the state where only Race is
        /// offered. A driver already present in ThisRaceDrivers by ID is not added again.
        /// </summary>
        private void BTN_Use_Click(object sender, RoutedEventArgs e) {
            DAT_Global.SRSsys.ComWrite(DAT_Global.General.StopGo());
            DAT_Global.PracticeRunning = false;
            ToggleEnableButton(BTN_Use, false);
            ToggleEnableButton(BTN_Restart, false);
            ToggleEnableButton(BTN_Race, true);
            if (Qualif.ThisRaceDrivers.FindIndex(x => x.ID_Driver == drv_to_insert.ID_Driver) < 0) {
                RankUpdate(drv_to_insert);

                // RankUpdate built the visible rows from the ascending order; the stored list is
                // then re-sorted slowest first before saving, the order Close and Race also save.
                List<DAT_Driver_in_Race> finale = [.. Qualif.ThisRaceDrivers.OrderByDescending(c => c.Tqual)];
                Qualif.ThisRaceDrivers = finale;
                DAT_Global.Log.Save_Drv_List(DAT_Global.General.QualyFileSubFolderStr() + DAT_Global.LogName, Qualif.ThisRaceDrivers);
            }
        }

        /// <summary>
        /// Optionally appends a driver, sorts ThisRaceDrivers by Tqual ascending and assigns heats
        /// from the slowest up. With 5 drivers and 4 lanes, session = (5-1-i)/4+1 gives 2 for the
        /// fastest (i=0) and 1 for the other four. Lanes restart at 0 whenever the session changes
        /// from the previous row, so the lanes are 0, 0, 1, 2, 3. The rows in LBX_Data are then
        /// rebuilt.
        /// </summary>
        private void RankUpdate(DAT_Driver_in_Race? drv_to_insert) {
            if (drv_to_insert != null) {
                Qualif.ThisRaceDrivers.Add(drv_to_insert);
            }

            List<DAT_Driver_in_Race> tmpdrv = [.. Qualif.ThisRaceDrivers.OrderBy(c => c.Tqual)];
            Qualif.ThisRaceDrivers = tmpdrv;

            RankDrivers.Clear();

            for (int i = 0; i < Qualif.ThisRaceDrivers.Count; i++) {
                // sets heat and lane
                // Heat and lane are reverse sorted cause they will be assigned backwards
                LiTem data = new();
                // Integer division groups the slowest drivers into session 1; the fastest
                // LaneNumber drivers, or fewer, land in the highest session.
                Qualif.ThisRaceDrivers[i].Starting_Session = ((Qualif.ThisRaceDrivers.Count - 1 - i) / DAT_Global.CurrentSetting.RaceTrack.LaneNumber) + 1;
                // Lane is 0-based: each row takes the previous lane + 1 inside the same session,
                // and the first row of a new session takes 0.
                if (i == 0) {
                    Qualif.ThisRaceDrivers[i].Starting_Lane = 0;
                } else {
                    if (Qualif.ThisRaceDrivers[i - 1].Starting_Session == Qualif.ThisRaceDrivers[i].Starting_Session) {
                        Qualif.ThisRaceDrivers[i].Starting_Lane = Qualif.ThisRaceDrivers[i - 1].Starting_Lane + 1;
                    } else {
                        Qualif.ThisRaceDrivers[i].Starting_Lane = 0;
                    }
                }

                data.Pos = (i + 1).ToString();
                data.Name = Qualif.ThisRaceDrivers[i].Family + DAT_Global.General.BlankStr() + Qualif.ThisRaceDrivers[i].Name;
                // Falls back to black if the BlueLight brush cannot be resolved.
                data.RowBrush = DAT_Global.GetBrushSafe(DAT_Global.General.BlueLight(), Brushes.Black);

                // Tqual milliseconds are turned into a DateTime from tick 0 so PrintDatetime can
                // format them: 5432 ms becomes 5.432 seconds.
                TimeSpan t = TimeSpan.FromMilliseconds(Qualif.ThisRaceDrivers[i].Tqual);
                data.Time = DAT_Global.Log.PrintDatetime(new DateTime(0) + t);

                data.DrvID = Qualif.ThisRaceDrivers[i].ID_Driver;
                // Enables the row's Save and Remove buttons.
                data.CanClick = true;

                RankDrivers.Add(data);
            }
            LBX_Data.Items.Refresh();
        }

        /// <summary>
        /// Queues the IsEnabled change on the dispatcher, so the button changes state only after
        /// the current handler has returned.
        /// </summary>
        private void ToggleEnableButton(Button butName, bool use) {
            Dispatcher.BeginInvoke((System.Action)(() => { butName.IsEnabled = use; }));
        }

        /// <summary>
        /// Creates a database driver from the search text split on spaces. One word passes NoCar()
        /// as the second and third arguments, two or more words use only the first two words, and
        /// text made only of spaces yields zero words and a warning. The list is then reloaded in
        /// full, whatever the filter text.
        /// </summary>
        private void BTN_Missing_Click(object sender, RoutedEventArgs e) {
            if (txtNameSearch.Text.Length > 0) {
                string[] newdrv = txtNameSearch.Text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

                switch (newdrv.Length) {
                    case 0:
                        _ = MessageBox.Show(DAT_Global.General.NoDriverSelectedStr(), DAT_Global.General.AttentionStr(), MessageBoxButton.OK, MessageBoxImage.Warning);
                        break;
                    case 1:
                        DAT_Global.General.AddMissingDriver(newdrv[0], DAT_Global.General.NoCar(), DAT_Global.General.NoCar(), true);
                        break;
                    case 2:
                        DAT_Global.General.AddMissingDriver(newdrv[0], newdrv[1], DAT_Global.General.NoCar(), true);
                        break;
                    default:  // 3 or more, only considers the first two 
                        DAT_Global.General.AddMissingDriver(newdrv[0], newdrv[1], DAT_Global.General.NoCar(), true);
                        break;
                }

                // update the UI
                LsB_Elenco.Items.Clear();
                foreach (DAT_Driver item in DAT_Global.ElencoDriver) {
                    LsB_Elenco.Items.Add(item);
                }
            } else {
                _ = MessageBox.Show(DAT_Global.General.NoTextEntryStr(), DAT_Global.General.WarningStr(), MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Builds season standings from every XML file below the chosen folder, searched
        /// recursively. Each file adds a column named after its own directory and fills slot count
        /// of every driver's RacePoints with final-rank points plus extra points. Total sums all
        /// races, and TotalBest drops the lowest RacesToScrap results.
        /// </summary>
        private void BTN_Rank_Click(object sender, RoutedEventArgs e) {
            List<DAT_Classification> finalRank = [];
            int count = 0;

            VistaFolderBrowserDialog dialog = new();
            if (dialog.ShowDialog() == true) {
                DirectoryInfo d = new(dialog.SelectedPath);

                DataTable table = new();
                table.Clear();
                _ = table.Columns.Add(DAT_Global.General.StandingsDriverStr());

                FileInfo[] Files = d.GetFiles(DAT_Global.General.AllFilesXMLStr(), SearchOption.AllDirectories);

                foreach (FileInfo foundFile in Files) {
                    string colName = foundFile.DirectoryName.Substring(foundFile.DirectoryName.LastIndexOf('\\') + 1);
                    if (table.Columns.Contains(colName)) {
                        colName += DAT_Global.General.BlankStr() + (count + 1).ToString();
                    }
                    _ = table.Columns.Add(colName);
                    ENG_Serialization ser = new();           // legge il file xml con posizione e tempi
                    try {
                        DAT_Race tmp_race = ser.LoadXML<DAT_Race>(foundFile.FullName.ToString());
                        if (tmp_race == null) {
                            _ = MessageBox.Show(foundFile.Name.ToString() + DAT_Global.General.NotValidRaceStr(), DAT_Global.General.ReadErrorStr(), MessageBoxButton.OK, MessageBoxImage.Error);
                            // A file that does not load as a race is skipped; the other races are
                            // still ranked.
                            count++;
                            continue;
                        }
                        // ranka i driver
                        List<DAT_Driver_in_Race> tmpdrv = DAT_Global.General.RankOrder(tmp_race.Driver_Data, DAT_Global.CurrentSetting.RaceTrack.FinishLane, 0, DAT_Global.CurrentSetting.Duration * DAT_Global.CurrentSetting.RaceTrack.LaneNumber * 1000);
                        // The category comes from each race file in turn, so the one read last
                        // sets RacesToScrap for the totals below.
                        DAT_Global.CurrentSetting.RaceCat = new DAT_Category(tmp_race.RaceCat);
                        DAT_Global.FolderRace = tmp_race.RaceFolder;

                        for (int i = 0; i < tmpdrv.Count; i++) {
                            DAT_Classification tmp = new() {
                                Name = tmpdrv[i].Name + DAT_Global.General.BlankStr() + tmpdrv[i].Family,
                                RacePoints = new int[Files.Length],
                                ID_Driver = tmpdrv[i].ID_Driver
                            };

                            // se non esiste aggiunge al byname
                            if (finalRank.FindIndex(x => x.ID_Driver == tmp.ID_Driver) < 0) {
                                finalRank.Add(tmp);
                            }

                            int index = finalRank.FindIndex(x => x.ID_Driver == tmp.ID_Driver);

                            finalRank[index].RacePoints[count] = tmpdrv[i].FinalRankPoints + tmpdrv[i].ExtraPoints;
                        }
                    }
                    catch (Exception exc) {
                        _ = MessageBox.Show(DAT_Global.General.RankingErrorStr() + exc.ToString(), DAT_Global.General.ReadErrorStr(), MessageBoxButton.OK, MessageBoxImage.Error);

                    }
                    // count advances even when a file throws, so point slots stay aligned with the
                    // column added for that file.
                    count++;
                }
                _ = table.Columns.Add(DAT_Global.General.TotalStr());
                _ = table.Columns.Add(DAT_Global.General.TotalBestStr());
                _ = table.Columns.Add(DAT_Global.General.ID());  // column for driver ID

                // Ordina e calcola il totale in base alle regole della categoria
                foreach (DAT_Classification driver in finalRank) {
                    // A sorted copy is used so RacePoints keeps file order for the columns. With
                    // points [10, 2, 7, 4] and RacesToScrap 1, the sorted copy is [2, 4, 7, 10],
                    // Total is 23 and TotalBest is 4+7+10 = 21.
                    int[] reverso = (int[])driver.RacePoints.Clone();
                    Array.Sort(reverso);  // ordine crescente
                    for (int j = 0; j < driver.RacePoints.Length; j++) {
                        driver.Total += reverso[j];
                        if (j >= DAT_Global.CurrentSetting.RaceCat.RacesToScrap) {
                            driver.TotalBest += reverso[j];
                        }
                    }
                    // se total best è ancora zero perchè non ha disputato nessuna gara o non ci sono gare da scartare, mette total best = total
                    if (driver.TotalBest == 0) {
                        driver.TotalBest = driver.Total;
                    }
                }

                // Rows are ordered by TotalBest descending; column 0 is the name and columns 1..n
                // follow the file order of RacePoints, then Total, TotalBest and the ID.
                foreach (DAT_Classification item in finalRank.OrderByDescending(order => order.TotalBest).ToList()) {
                    DataRow dr = table.NewRow();
                    dr[0] = item.Name;
                    for (int i = 0; i < item.RacePoints.Length; i++) {
                        dr[i + 1] = item.RacePoints[i];
                    }
                    dr[DAT_Global.General.TotalStr()] = item.Total.ToString();
                    dr[DAT_Global.General.TotalBestStr()] = item.TotalBest.ToString();
                    dr[DAT_Global.General.ID()] = item.ID_Driver.ToString();
                    table.Rows.Add(dr);
                }

                DG_Final_Standing.ColumnWidth = DataGridLength.Auto;
                DG_Final_Standing.CanUserSortColumns = false;
                DG_Final_Standing.IsReadOnly = true;
                DG_Final_Standing.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                DG_Final_Standing.ItemsSource = table.AsDataView();
                // The ID column is added last and hidden; Row_DoubleClick reads it back as the
                // last item of the row.
                DG_Final_Standing.Columns[DG_Final_Standing.Columns.Count - 1].Visibility = Visibility.Hidden;  //invisible id column
                DG_Final_Standing.Visibility = Visibility.Visible;
                DG_Final_Standing.RowDetailsVisibilityMode = DataGridRowDetailsVisibilityMode.Collapsed;
            }
        }
        /// <summary>
        /// A double-click on a standings row adds that driver to Preselect, looking them up in
        /// ElencoDriver by the hidden ID and skipping a duplicate. With no row selected, the grid
        /// instead switches between a 30-pixel strip and automatic height (NaN).
        /// </summary>
        private void Row_DoubleClick(object sender, MouseButtonEventArgs e) {
            if (DG_Final_Standing.SelectedItem != null) {
                DataRowView row_selected = (DataRowView)DG_Final_Standing.SelectedItem;
                int IdDriver = Convert.ToInt16(row_selected.Row.ItemArray[row_selected.Row.ItemArray.Count() - 1].ToString());
                try {
                    DAT_Driver selectedOne = DAT_Global.ElencoDriver.Find(x => x.ID == IdDriver);
                    DAT_Driver_in_Race selected = new();
                    selected.Init();
                    selected.Starting_Session = -1;
                    selected.ID_Driver = selectedOne.ID;
                    selected.Starting_Lane = 0;
                    selected.Name = selectedOne.First_Name;
                    selected.Family = selectedOne.Family_Name;

                    foreach (DAT_Driver_in_Race temp in Preselect) {
                        if (temp.ID_Driver == selected.ID_Driver) {// esiste già è un tentativo inserimento doppio
                            return;
                        }
                    }
                    Preselect.Add(selected);
                    LBL_waiting.Content = DAT_Global.dict[DAT_Global.General.WaitStr()]?.ToString() + Preselect.Count.ToString();
                    BTN_Random.IsEnabled = true;
                } catch {
                    _ = MessageBox.Show(DAT_Global.General.NoDriverFoundStr(), DAT_Global.General.ErrorStr(), MessageBoxButton.OK, MessageBoxImage.Information);
                }
                DG_Final_Standing.UnselectAll();
            } else {
                // Only an actual height of exactly 30 counts as collapsed; any other height
                // collapses the grid.
                if (DG_Final_Standing.ActualHeight == 30) {
                    DG_Final_Standing.Height = double.NaN;
                }
                else { 
                    DG_Final_Standing.Height = 30;
                }
            }
        }

        /// <summary>
        /// Saves the qualifying order slowest first, detaches the listeners before the next panel
        /// takes over the shared SRSsys, and passes the drivers and the heat list from Qualif to
        /// the start panel.
        /// </summary>
        private void BTN_Race_Click(object sender, RoutedEventArgs e) {
            List<DAT_Driver_in_Race> finale = [.. Qualif.ThisRaceDrivers.OrderByDescending(c => c.Tqual)];
            Qualif.ThisRaceDrivers = finale;
            DAT_Global.Log.Save_Drv_List(DAT_Global.General.QualyFileSubFolderStr() + DAT_Global.LogName, Qualif.ThisRaceDrivers);
            ReleaseListenerAndTimer();
            Pan_V2_Start V2_start = new(ref ParentDock, Pan_V2_Start.PanelSet.FromQual, Qualif.ThisRaceDrivers, Qualif.ThisRaceHeat);
            DAT_Global.SRSsys.ChangePanel(ParentDock, V2_start, this);
        }

        /// <summary>
        /// Loads a saved driver list into Preselect. Drivers whose ID is not in ElencoDriver are
        /// reported and skipped, IDs already waiting are skipped, and each added entry is reset
        /// with Reset(true) first; a file that does not load as a list shows an error and adds
        /// nothing.
        /// </summary>
        private void BTN_List_Click(object sender, RoutedEventArgs e) {
            // Create OpenFileDialog
            OpenFileDialog dlg = new() {
                Filter = DAT_Global.General.OpenDriverListFilter()
            };

            if(Directory.Exists(DAT_Global.CurrentSetting.RootDirCategory)) {
                dlg.InitialDirectory = DAT_Global.CurrentSetting.RootDirCategory;
            }

            // Display OpenFileDialog by calling ShowDialog method  
            dlg.RestoreDirectory = true;

            bool? result = dlg.ShowDialog();
            if (result == true) {
                ENG_Serialization ser = new();
                List<DAT_Driver_in_Race>? lista = ser.LoadXML<List<DAT_Driver_in_Race>>(dlg.FileName);
                if (lista == null) {
                    _ = MessageBox.Show(DAT_Global.General.ErrorInDriverListStr(), DAT_Global.General.ReadErrorStr(), MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                foreach (DAT_Driver_in_Race tmpDrv in lista) {
                    if (DAT_Global.ElencoDriver.Find(x => x.ID == tmpDrv.ID_Driver) != null) {
                        bool found = false;
                        foreach (DAT_Driver_in_Race temp in Preselect) {
                            if (temp.ID_Driver == tmpDrv.ID_Driver) {
                                found = true;
                            }
                        }
                        if (!found) {
                            tmpDrv.Reset(true);
                            Preselect.Add(tmpDrv);
                        }
                    } else {
                        _ = MessageBox.Show(DAT_Global.General.DriverStr() + tmpDrv.Name + DAT_Global.General.BlankStr() + tmpDrv.Family + DAT_Global.General.NotInDBStr(), DAT_Global.General.AttentionStr(), MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                if (Preselect.Count > 0) {
                    LBL_waiting.Content = DAT_Global.dict[DAT_Global.General.WaitStr()]?.ToString() + Preselect.Count.ToString();
                    BTN_Random.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Characters matching the TextEntry pattern are blocked (Handled true rejects them). Enter
        /// arrives as '\r': an existing tag can then be removed after confirmation, while a new tag
        /// is added, with the no-tag entry added first when the list is empty. Either way the tag
        /// list is written to the driver database.
        /// </summary>
        private void ConfirmEnterTag(object sender, TextCompositionEventArgs e) {
            Regex r = new(DAT_Global.General.TextEntry());
            e.Handled = r.IsMatch(e.Text);
            if (e.Text.EndsWith('\r')) {
                if (CB_Tag.Items.Contains(CB_Tag.Text)) {
                    if (MessageBoxResult.Yes == MessageBox.Show(((DAT_Global.dict[DAT_Global.General.AskStr()]).ToString()) + CB_Tag.Text, DAT_Global.General.WarningStr(), MessageBoxButton.YesNo, MessageBoxImage.Warning)) {
                        CB_Tag.Items.Remove(CB_Tag.Text);
                    }
                } else {
                    if (CB_Tag.Items.Count == 0) {
                        _ = CB_Tag.Items.Add(DAT_Global.General.NoTagStr());
                    }

                    _ = CB_Tag.Items.Add(CB_Tag.Text);
                }

                CB_Tag.Text = DAT_Global.General.NoTagStr();

                UpdateAndSave(drv_to_insert.ID_Driver);
            }
        }

        /// <summary>
        /// Replaces the Tag list of the database driver with this ID by the combo items, skipping
        /// empty and repeated values, then writes the whole driver list to the driver XML and logs
        /// whether it was saved.
        /// </summary>
        private void UpdateAndSave(int ID) {
            // adds new tag
            foreach (DAT_Driver drv in DAT_Global.ElencoDriver) {
                if (drv.ID == ID) {
                    drv.Tag.Clear();
                    foreach (string tag in CB_Tag.Items) {
                        if (tag != string.Empty && !drv.Tag.Contains(tag)) {
                            drv.Tag.Add(tag);
                        }
                    }
                    break;
                }
            }
            // Save new Driver Letter
            ENG_Serialization serdrv = new();
            try {
                _ = serdrv.SaveXML(System.IO.Path.Combine(DAT_Global.CurrentSetting.DriverFolder, DAT_Global.General.DriverXMLFile()), DAT_Global.ElencoDriver);
                _ = DAT_Global.Log.LogWrite(DAT_Global.General.DbChangedStr());
            }
            catch {
                _ = DAT_Global.Log.LogWrite(DAT_Global.General.NoDbChangeStr());
            }
        }
        /// <summary>
        /// Shuffles Preselect by drawing a random index from the remaining drivers: rnd.Next(0, 99)
        /// gives 0..98, so with 3 left a draw of 47 picks index 47 % 3 = 2. Preselect is cleared at
        /// once and refilled by RandomTimer, with the button disabled until the refill ends; an
        /// empty Preselect just starts and stops the timer.
        /// </summary>
        private void Random_Click(object sender, RoutedEventArgs e) {
            try {
                List<DAT_Driver_in_Race> not_arranged_drv = [];
                foreach (DAT_Driver_in_Race drv in Preselect) {
                    not_arranged_drv.Add(drv);
                }
                Preselect.Clear();

                while (not_arranged_drv.Count > 0) {
                    int ind = (rnd.Next(0, 99)) % (not_arranged_drv.Count);
                    TmpList.Add(not_arranged_drv[ind]);
                    not_arranged_drv.RemoveAt(ind);
                }
                BTN_Random.IsEnabled = false;
                RandomTimer.Start();
            }
            catch {
                _ = MessageBox.Show(DAT_Global.General.NoDriverForRandomStr(), DAT_Global.General.ErrorStr(), MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Moves the head of TmpList into Preselect on each tick; the first tick that finds TmpList
        /// empty stops the timer and re-enables Random.
        /// </summary>
        private void RandTimer_Tick(object? sender, EventArgs e) {
            if (TmpList.Count > 0) {
                Preselect.Add(TmpList[0]);
                TmpList.RemoveAt(0);
            } else {
                RandomTimer.Stop();
                BTN_Random.IsEnabled = true;
            }
        }

        /// <summary>
        /// Raised by CarPopup.ChangeDone; closes the popup and re-enables the button that opened
        /// it.
        /// </summary>
        private void ClosePopup(object? sender, EventArgs e) {
            myPopup.IsOpen = false;
            BTN_Config.IsEnabled = true;
        }
        /// <summary>
        /// The popup always shows the current driver, since drv_to_insert can change between
        /// openings; the button stays disabled until ClosePopup runs.
        /// </summary>
        private void BTN_Config_Click(object sender, RoutedEventArgs e) {
            myPopup.IsOpen = true;
            BTN_Config.IsEnabled = false;
            CarPopup.ReloadDriver(drv_to_insert);
        }
        private void SaveCar() {
            ENG_Serialization serdrv = new();
            try {
                _ = serdrv.SaveXML(System.IO.Path.Combine(DAT_Global.CurrentSetting.DriverFolder, DAT_Global.General.CarXMLFile()), DAT_Global.ElencoCar);
                _ = DAT_Global.Log.LogWrite(DAT_Global.General.CarChangedStr());
            }
            catch {
                _ = DAT_Global.Log.LogWrite(DAT_Global.General.NoCarChangeStr());
            }
        }

        private void PreviewTextInput(object sender, TextCompositionEventArgs e) {
            Regex r = new(DAT_Global.General.TextEntry());
            e.Handled = r.IsMatch(e.Text);
        }


        /// <summary>
        /// Prints the qualified drivers fastest first with the configured title.
        /// </summary>
        private void PrintButton_Click(object sender, RoutedEventArgs e) {
            // Recupera la lista dei driver e crea la stampa
            // il risultato dei driver
            List<DAT_Driver_in_Race> finale = [.. Qualif.ThisRaceDrivers.OrderBy(c => c.Tqual)];
            DAT_Global.Log.PrintGrid(finale, DAT_Global.CurrentSetting.TitleASD);
        }


        /// <summary>
        /// Finds the row's driver by DrvID and parses the edited time into milliseconds; a text
        /// that does not convert leaves Tqual as it is. RankUpdate then re-sorts and reassigns
        /// heats and lanes, without writing the list to disk.
        /// </summary>
        private void BTN_Save_Click(object sender, RoutedEventArgs e) {
            // Save the best lap in the final grid 
            if (sender is FrameworkElement fe && fe.DataContext is LiTem item) {
                int myIndex = Qualif.ThisRaceDrivers.FindIndex(x => x.ID_Driver == item.DrvID);
                int? bestLap = DAT_Global.Log.ConvertToMilliseconds(item.Time);
                if(bestLap!=null) Qualif.ThisRaceDrivers[myIndex].Tqual = (int)bestLap;
                RankUpdate(null);
            }
        }

        /// <summary>
        /// Removes every entry with the row's driver ID, saves the list in its current order and
        /// rebuilds the ranking, which renumbers the heats and lanes.
        /// </summary>
        private void BTN_Remove_Click(object sender, RoutedEventArgs e) {
            // Rimuove il pilota dalla qualifica in corso
            if (sender is FrameworkElement fe && fe.DataContext is LiTem item) {
                _ = Qualif.ThisRaceDrivers.RemoveAll(x => x.ID_Driver == item.DrvID);
                DAT_Global.Log.Save_Drv_List(DAT_Global.General.QualyFileSubFolderStr() + DAT_Global.LogName, Qualif.ThisRaceDrivers);
                RankUpdate(null);
            }
        }

        /// <summary>
        /// Characters matching the BlankNumberOnly pattern are blocked in the time box.
        /// </summary>
        private void PreviewTime(object sender, TextCompositionEventArgs e) {
            Regex r = new(DAT_Global.General.BlankNumberOnly());
            e.Handled = r.IsMatch(e.Text);
        }

        /// <summary>
        /// Marks in red the TextBox in the same row Grid whose Name equals CalculateFinalStr(), if
        /// the row has one.
        /// </summary>
        private void FinalChange(object sender, TextChangedEventArgs e) {
            // Warning on change time in the final grid
            if (sender is not TextBox thistb) return;
            if (thistb.Parent is not Grid parentGrid) return;

            TextBox? tbx = parentGrid.Children
                .OfType<TextBox>()
                .FirstOrDefault(b => b.Name == DAT_Global.General.CalculateFinalStr());
            if (tbx != null)
                tbx.Foreground = Brushes.Red;
        }

        /// <summary>
        /// Opens the car editor for drv_to_insert beside the Car button. PointToScreen returns
        /// device pixels, so dividing by the DPI scale turns them into WPF units for Left and Top,
        /// and measuring first makes the window's size known before it is shown. When the dialog
        /// returns true, the car text is refreshed.
        /// </summary>
        private void Edit_Car_Click(object sender, RoutedEventArgs e) {
            if (sender is not Button thisbtn) return;
            UpdateCar TxBox = new(drv_to_insert) {
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.Manual,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None
            };
            // Posizione sopra il bottone
            Point screenPos = thisbtn.PointToScreen(new Point(0, 0));

            // Se hai DPI scaling, correggi la posizione
            DpiScale dpi = VisualTreeHelper.GetDpi(thisbtn);
            double dpiX = dpi.DpiScaleX;
            double dpiY = dpi.DpiScaleY;

            TxBox.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            TxBox.Arrange(new Rect(TxBox.DesiredSize));
            TxBox.UpdateLayout();

            TxBox.Left = screenPos.X / dpiX + 5; // leggero offset verso destra
            TxBox.Top = (screenPos.Y / dpiY) - 20;

            // se l'utente conferma le modifiche, aggiorna il testo dell'auto
            if (TxBox.ShowDialog() == true) {
                TB_Car.Text = drv_to_insert.Car;
            }
        }

        /// <summary>
        /// Row model for LBX_Data: Pos is the 1-based rank as text, Time is the editable formatted
        /// lap, and DrvID links the row back to ThisRaceDrivers. The properties raise no change
        /// notification, so RankUpdate rebuilds and refreshes the rows instead.
        /// </summary>
        public class LiTem {
            public string? Pos { get; set; }
            public string? Time { get; set; }
            public string? Name { get; set; }
            public Brush? RowBrush { get; set; }
            public bool CanClick { get; set; }
            public int DrvID { get; set; }
        }
    }
}

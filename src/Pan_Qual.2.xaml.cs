/*
 * Runs a qualifying session: the user queues drivers from the driver list, puts one driver on
 * track, times their laps through the shared timing system, and commits their best lap to a
 * qualifying grid. Timing data arrives through two SRSsys events. Both go through the system's
 * Interpreter and then UIupdate, which marshals display changes to the UI thread and keeps the
 * current driver's best time and live position. Committed drivers live in Qualif.ThisRaceDrivers,
 * which RankUpdate sorts and splits into sessions and lanes. Both exits, closing and moving on to
 * the race panel, save that list and call ReleaseListenerAndTimer to detach the events.
 */
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace NORRELIX
{
    public partial class Pan_Qual : UserControl
    {
        #region----Varibili-------------------------------------------------
        /// <summary>
        /// Dock that hosts this panel; kept so BTN_Race_Click can hand the same dock to the next
        /// panel.
        /// </summary>
        private DockPanel ParentDock;
        /// <summary>
        /// Car-settings control hosted inside myPopup; its ChangeDone event closes the popup again.
        /// </summary>
        private readonly UC_CarPopup CarPopup;
        /// <summary>
        /// Drives the animated refill of Preselect after a shuffle, adding one driver every 50 ms.
        /// </summary>
        private readonly DispatcherTimer RandomTimer;
        private readonly Random rnd = new Random();
        /// <summary>
        /// Driver currently on track; lap updates write Tqual here, and BTN_Use_Click commits this
        /// object to the grid.
        /// </summary>
        private DAT_Driver_in_Race drv_to_insert = new DAT_Driver_in_Race();
        /// <summary>
        /// Holds the committed qualifying drivers and an empty heat list, both passed on to the
        /// race panel.
        /// </summary>
        ENG_Race Qualif;
        /// <summary>
        /// Drivers waiting to qualify; an ObservableCollection so the bound grid updates as drivers
        /// are added, removed or shuffled.
        /// </summary>
        public ObservableCollection<DAT_Driver_in_Race> Preselect { get; private set; }
        /// <summary>
        /// Queue of shuffled drivers that RandTimer_Tick moves back into Preselect one per tick.
        /// </summary>
        private readonly List<DAT_Driver_in_Race> TmpList = new List<DAT_Driver_in_Race>();
        /// <summary>
        /// Display rows for LBX_Data, rebuilt from Qualif.ThisRaceDrivers by RankUpdate.
        /// </summary>
        private readonly List<LiTem> RankDrivers = new List<LiTem>();
        #endregion ----Varibili-------------------------------------------------

        /// <summary>
        /// Chains to the main constructor with an empty list, so the waiting list starts empty.
        /// </summary>
        public Pan_Qual(ref DockPanel Parent_Dock) : this(ref Parent_Dock, new List<DAT_Driver_in_Race>())
        { }

        //costruttore da qualifica per creare griglia
        public Pan_Qual(ref DockPanel Parent_Dock, List<DAT_Driver_in_Race> existingDriver)
        {
            InitializeComponent();
            // Makes this control the binding source, so XAML bindings can reach Preselect.
            DataContext = this;

            // These subscriptions stay active until ReleaseListenerAndTimer removes them, so every
            // exit path must call it.
            DAT_Global.SRSsys.DSx00_tick += DSx00Tick;
            DAT_Global.SRSsys.DataReady += LocalDatareceived;
            drv_to_insert.Init();

            ParentDock = Parent_Dock;

            CarPopup = new UC_CarPopup(drv_to_insert, false);
            CarPopup.ChangeDone += ClosePopup;
            PopupGrid.Children.Add(CarPopup);

            Qualif = new ENG_Race
            {
                ThisRaceDrivers = new List<DAT_Driver_in_Race>(),
                ThisRaceHeat = new List<Heat>()
            };
            // A null list is treated the same as an empty one.
            if (existingDriver != null)
            {
                // Wraps the given list in a new collection, so adding to or removing from
                // Preselect does not change the caller's list.
                Preselect = new ObservableCollection<DAT_Driver_in_Race>(existingDriver);
            }
            else
            {
                Preselect = new ObservableCollection<DAT_Driver_in_Race>();
            }
            DAT_Global.stato = DAT_Global.RaceStatus.Connected;

            DAT_Global.PracticeRunning = false;
            foreach (DAT_Driver tmpDrv in DAT_Global.ElencoDriver)
                LsB_Elenco.Items.Add(tmpDrv);

            // Lane 1 and colour index 0 match the combo selection of index 0 set just below.
            DrvInQual.ChangeBG(1, DAT_Global.CurrentSetting.RaceTrack.Color_Lane[0]);
            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
            {
                CBX_Qual_Lane.Items.Add(CreateItem(i));
            }
            CBX_Qual_Lane.SelectedIndex = 0;
            // LaneForQual is 1-based, while the combo index is 0-based.
            DAT_Global.LaneForQual = 1;

            // Restart stays disabled until AddDriver loads a driver onto the track.
            ToggleEnableButton(BTN_Restart, false);

            SW_Power.Init(false);
            // A zero DateTime means no time has been recorded yet; Insert_Click sets the same
            // value when a new driver is loaded.
            DAT_Global.raceduration = new DateTime(0);
            Stat.Update_Time(TimeSpan.FromSeconds(0), DAT_Global.CurrentSetting.QualDur, DAT_Global.CurrentSetting.AlertLastSec);
            // The ranking and race buttons are shown only when registration data is present.
            if (DAT_Global.RegData.Registered)
            {
                BTN_Rank.Visibility = System.Windows.Visibility.Visible;
                BTN_Race.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                BTN_Rank.Visibility = System.Windows.Visibility.Hidden;
                BTN_Race.Visibility = System.Windows.Visibility.Hidden;
            }
            RandomTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            RandomTimer.Tick += RandTimer_Tick;

            TB_Car.Text = DAT_Global.InternalData.c;
            DAT_Global.SRSsys.SysRestartRace();

            // RankDrivers is a plain List, so each change needs the explicit Items.Refresh that
            // RankUpdate also calls.
            LBX_Data.ItemsSource = RankDrivers;
            LBX_Data.Items.Refresh();

            LBL_waiting.Content = $"{DAT_Global.dict[DAT_Global.InternalData.Dx]}{Preselect.Count}";
        }
        //crea il colore della riga da mostrare in griglia
        public ComboBoxItem CreateItem(int lane)
        {
            ComboBoxItem item = new ComboBoxItem();
            SolidColorBrush sclTmp = new SolidColorBrush();
            if (lane >= 0)
            {
                sclTmp = new SolidColorBrush((Color)ColorConverter.ConvertFromString(DAT_Global.CurrentSetting.RaceTrack.Color_Lane[lane % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count]));
                item.Content = $"{DAT_Global.InternalData.BO}{lane + 1}";
            }
            else
            {
                sclTmp.Color = Color.FromRgb(100, 100, 100);
                item.Content = $"{DAT_Global.InternalData.Bo}{DAT_Global.CurrentSetting.RaceTrack.LaneNumber + 1}";
            }

            item.Tag = sclTmp;
            return item;
        }

        #region--------Laptimer in  main window receive date ----------------
        /// <summary>
        /// Periodic tick from the system. Unlike LocalDatareceived, it passes a zero time and a
        /// fixed tag instead of the on-track display's time and tag.
        /// </summary>
        private void DSx00Tick(object sender, ENG_System.SysEventArgs e)
        {
            DAT_Global.SRSsys.Interpreter(e.RxData, new DateTime(0), DAT_Global.InternalData.b, Datatransporter.RxStates.TIMEQUAL, Qualif);
            UIupdate(e.RxData);
        }
        public void ReleaseListenerAndTimer()
        {
            // Detaches both handlers and stops the system timers, so this panel no longer receives
            // timing data after it is left.
            DAT_Global.SRSsys.DataReady -= LocalDatareceived;
            DAT_Global.SRSsys.StopTimers();
            DAT_Global.SRSsys.DSx00_tick -= DSx00Tick;

        }
        /// <summary>
        /// Interprets incoming data against the on-track display's current time and tag, in
        /// qualifying mode. Any exception is logged and swallowed, so the event source never sees
        /// it.
        /// </summary>
        private void LocalDatareceived(object sender, ENG_System.SysEventArgs e)
        {
            try
            {
                DAT_Global.SRSsys.Interpreter(e.RxData, DrvInQual.getTime(), DrvInQual.Tag, Datatransporter.RxStates.TIMEQUAL, Qualif);
                UIupdate(e.RxData);
            }
            catch (Exception exc) { DAT_Global.Log.LogWrite(exc.ToString()); }
        }
        /// <summary>
        /// Acts on the state the Interpreter left in tmpRx. UI work goes through Dispatcher.Invoke,
        /// which blocks the calling thread until the UI thread has run it.
        /// </summary>
        public void UIupdate(Datatransporter tmpRx)
        {
            switch (tmpRx.RxState)
            {
                case Datatransporter.RxStates.GO:
                    // A start signal restarts timing only when drv_to_insert holds a real driver
                    // ID, meaning one has been loaded by AddDriver.
                    if (drv_to_insert.ID_Driver != -1)
                        this.Dispatcher.Invoke(() => { BTN_Restart_Click(this, null); }, DispatcherPriority.Normal);//solo se ho un pilota 
                    break;

                case Datatransporter.RxStates.END:
                    {
                        // End of a run re-enables the power switch that BTN_Restart_Click disabled
                        // and resets the clock display to zero.
                        this.Dispatcher.Invoke(() => { SW_Power.IsEnabled = true;
                            Stat.Update_Time(TimeSpan.FromSeconds(0), DAT_Global.CurrentSetting.QualDur, DAT_Global.CurrentSetting.AlertLastSec); });
                        break;
                    }
                case Datatransporter.RxStates.TIME:
                    // The elapsed time is stored only while a practice run is active, but the
                    // clock display is updated in every case.
                    if (DAT_Global.PracticeRunning)
                    {
                        DAT_Global.raceduration = tmpRx.RxTime;
                    }
                    this.Dispatcher.Invoke(() => { Stat.Update_Time(tmpRx.RxTime.TimeOfDay, DAT_Global.CurrentSetting.QualDur, DAT_Global.CurrentSetting.AlertLastSec); });
                    break;

                case Datatransporter.RxStates.LAPS:
                    // Laps are ignored unless a run was started with BTN_Restart_Click.
                    if (DAT_Global.PracticeRunning)
                    {
                        DrvInQual.Update(tmpRx.RxTime, tmpRx.RxBest);
                        if (tmpRx.RxBest)
                        {
                            // The best lap is kept in whole milliseconds; for example, a lap of
                            // 0:12.345 is stored as 12345.
                            drv_to_insert.Tqual = (int)tmpRx.RxTime.TimeOfDay.TotalMilliseconds;
                            int NewPos = UpdatePos();
                            // When the best-lap beep duration is 0, the announcement is skipped.
                            if (DAT_Global.CurrentSetting.BestBeepDuration != 0)
                            {
                                //suona il giro migliore ----------------------
                                Thread speak = new Thread(() =>
                                {
                                    // Marked as a background thread, so an announcement still
                                    // running does not keep the process alive.
                                    Thread.CurrentThread.IsBackground = true;
                                    DAT_Global.General.Syntet(DAT_Global.dict[DAT_Global.InternalData.Hz].ToString(), NewPos.ToString());
                                });
                                speak.Start();
                            }
                        }
                    }
                    break;

                case Datatransporter.RxStates.ABORT:
                    this.Dispatcher.Invoke(() => { SW_Power.IsEnabled = true; });
                    break;
            }
        }
        //aggiorna la posizione
        private int UpdatePos()
        {
            List<DAT_Driver_in_Race> tmpList = (from c in Qualif.ThisRaceDrivers orderby c.Tqual select c).ToList();
            // The current driver is added only to this temporary copy; Qualif is not changed.
            tmpList.Add(drv_to_insert);
            tmpList = (from c in tmpList orderby c.Tqual select c).ToList();
            // If this driver is already committed, FindIndex returns the first entry with that ID
            // after sorting.
            int NewPos = tmpList.FindIndex(x => x.ID_Driver == drv_to_insert.ID_Driver) + 1;
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                LBL_currDrvPos.Content = NewPos.ToString();
            }));
            return NewPos;
        }
        #endregion------------Laptimer in  main window receive date ----------------

        #region---------Control Button------------------------------------

        private void SW_Power_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Passes the switch's current toggle state to the system.
            DAT_Global.SRSsys.TogglePower(SW_Power.Toggled1);
        }
        /// <summary>
        /// Saves the grid slowest-first when at least one driver is committed, detaches the
        /// listeners and closes the host window.
        /// </summary>
        private void BTN_Close_Click(object sender, RoutedEventArgs e)
        {
            DAT_Global.SRSsys.StopTimers();
            if (Qualif.ThisRaceDrivers.Count > 0)
            {
                // salva griglia qaulifica
                List<DAT_Driver_in_Race> tmpList = (from c in Qualif.ThisRaceDrivers orderby c.Tqual descending select c).ToList();
                Qualif.ThisRaceDrivers = tmpList;
                DAT_Global.Log.Save_Drv_List($"{DAT_Global.InternalData.DY}{DAT_Global.LogName}", Qualif.ThisRaceDrivers);
            }
            ReleaseListenerAndTimer();
            Window.GetWindow(this).Close();
            GC.SuppressFinalize(this);
        }
        private void Window_resize(object sender, RoutedEventArgs e)
        {
            Window tmpForm = Window.GetWindow(this);
            if (tmpForm.WindowState == WindowState.Maximized)
                tmpForm.WindowState = WindowState.Normal;
            else
                tmpForm.WindowState = WindowState.Maximized;
        }
        private void Window_Iconize_Click(object sender, RoutedEventArgs e)
        {
            Window tmpForm = Window.GetWindow(this);
            tmpForm.WindowState = WindowState.Minimized;
        }
        /// <summary>
        /// Starts a fresh timed run for the loaded driver: the system is reset, lap handling is
        /// switched on, and the display shows the driver's name.
        /// </summary>
        private void BTN_Restart_Click(object sender, RoutedEventArgs e)
        {
            DAT_Global.SRSsys.SysRestart();
            DAT_Global.PracticeRunning = true;
            DrvInQual.Reset();
            DrvInQual.LoadName(drv_to_insert.Name.ToString(), drv_to_insert.Family.ToString());
            // Use becomes available, so the run can be committed and so AddDriver asks for
            // confirmation before a new driver replaces this one.
            ToggleEnableButton(BTN_Use, true);

            // The power switch stays locked until an END or ABORT state re-enables it in UIupdate.
            SW_Power.IsEnabled = false;//blocca power
        }
        private void CBX_Qual_Lane_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Stores the lane as 1-based and recolours the display with the palette colour,
            // wrapped by the palette size.
            DAT_Global.LaneForQual = (CBX_Qual_Lane.SelectedIndex + 1);
            DrvInQual.ChangeBG(CBX_Qual_Lane.SelectedIndex + 1, DAT_Global.CurrentSetting.RaceTrack.Color_Lane[CBX_Qual_Lane.SelectedIndex % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count]);
        }
        #endregion---------Control Button------------------------------------

        #region------------Add Remove driver from Qualif -----------------------
        /// <summary>
        /// Rebuilds the driver list on every keystroke. A driver matches when the trimmed,
        /// lower-cased search text appears anywhere in their first name, separator and family name,
        /// also lower-cased. Blank text restores the full list.
        /// </summary>
        private void TxtNameSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (!string.IsNullOrWhiteSpace(txtNameSearch.Text))
            {
                LsB_Elenco.Items.Clear();
                foreach (DAT_Driver filter in DAT_Global.ElencoDriver)
                {
                    if ((filter.First_Name + DAT_Global.InternalData.i + filter.Family_Name).ToLower().Contains(txtNameSearch.Text.Trim().ToLower()))
                    {
                        LsB_Elenco.Items.Add(filter);
                    }
                }
            }
            else if (string.IsNullOrWhiteSpace(txtNameSearch.Text))
            {
                // Ripristina la lista completa se la casella di ricerca è vuota
                LsB_Elenco.Items.Clear();
                foreach (DAT_Driver filter in DAT_Global.ElencoDriver)
                {
                    LsB_Elenco.Items.Add(filter);
                }
            }
        }
        /// <summary>
        /// Queues the driver selected in the list. Without a selection, drvTmp is null and the
        /// resulting exception shows the information message. A driver whose ID is already queued
        /// is ignored without a message.
        /// </summary>
        private void LV_Driver_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var drvTmp = LsB_Elenco.SelectedItem as DAT_Driver;
                DAT_Driver_in_Race tmpDrv = new DAT_Driver_in_Race();
                tmpDrv.Init();
                // Session -1 marks the entry as not yet placed in any session.
                tmpDrv.Starting_Session = -1; // libera per inserimento
                tmpDrv.ID_Driver = drvTmp.ID;
                tmpDrv.Starting_Lane = 0;
                tmpDrv.Name = drvTmp.First_Name;
                tmpDrv.Family = drvTmp.Family_Name;
                foreach (DAT_Driver_in_Race tmpPre in Preselect)
                {
                    if (tmpPre.ID_Driver == tmpDrv.ID_Driver)
                        return;
                }
                Preselect.Add(tmpDrv);
                LBL_waiting.Content = $"{DAT_Global.dict[DAT_Global.InternalData.Dx]}{Preselect.Count}";
                // A non-empty queue can be shuffled.
                BTN_Random.IsEnabled = true;
            }
            catch
            {
                MessageBox.Show(DAT_Global.InternalData.Dy, DAT_Global.InternalData.cw, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        /// <summary>
        /// Loads the selected queued driver onto the track through AddDriver. Only when that
        /// succeeds (AddDriver returns false) is the driver taken off the queue and the stored time
        /// cleared.
        /// </summary>
        private void Insert_Click(object sender, RoutedEventArgs e)
        {
            // aggiunge pilota 
            try
            {
                // AddDriver returns true when it fails or is cancelled, so the negated result
                // means the driver was loaded.
                if (!AddDriver(List_Grid.SelectedItem as DAT_Driver_in_Race))
                {
                    DAT_Global.raceduration = new DateTime(0);
                    Preselect.Remove(List_Grid.SelectedItem as DAT_Driver_in_Race);
                    LBL_waiting.Content = $"{DAT_Global.dict[DAT_Global.InternalData.Dx]}{Preselect.Count}";
                    // An empty queue has nothing to shuffle, so the Random button is disabled.
                    if (Preselect.Count == 0)
                        BTN_Random.IsEnabled = false;
                }
            }
            catch
            {
                MessageBox.Show(DAT_Global.InternalData.DZ, DAT_Global.InternalData.cw, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
        /// <summary>
        /// Takes the selected driver off the queue; without a selection, nothing is removed and
        /// only the label is refreshed.
        /// </summary>
        private void LV_Grid_Remove(object sender, MouseButtonEventArgs e)
        {
            Preselect.Remove(List_Grid.SelectedItem as DAT_Driver_in_Race);
            LBL_waiting.Content = $"{DAT_Global.dict[DAT_Global.InternalData.Dx]}{Preselect.Count}";
        }
        /// <summary>
        /// Tries to make Selected the driver on track and returns true (ko) when it does not. That
        /// happens when the driver is already in the qualifying grid, when Selected is null, or
        /// when the user declines to replace a run not yet committed. If an exception is thrown, ko
        /// keeps the value it had at that moment.
        /// </summary>
        private bool AddDriver(DAT_Driver_in_Race Selected)
        {
            bool ko = false;
            try
            {
                if (Selected != null)
                {
                    // The whole grid is scanned even after a match; any match sets ko.
                    foreach (DAT_Driver_in_Race itemDrv in Qualif.ThisRaceDrivers)
                    {
                        if (itemDrv.ID_Driver == Selected.ID_Driver)
                            ko = true; // pilota trovato
                    }
                }
                if (!ko)
                {
                    //porta il pilota price in gara solo se la spia e accesa, devi usare bottone use prima di cambiare il pilota 
                    MessageBoxResult result_msg = MessageBoxResult.Yes;
                    // An enabled Use button means the current run has not been committed, so the
                    // user must confirm before losing it.
                    if (BTN_Use.IsEnabled) { result_msg = MessageBox.Show(DAT_Global.InternalData.Dz, DAT_Global.InternalData.dA, MessageBoxButton.YesNo, MessageBoxImage.Warning); }
                    if (result_msg == MessageBoxResult.Yes)
                    {
                        if (Selected != null)
                        {
                            // The queue entry itself becomes the on-track driver, so later Tqual
                            // writes change that same object.
                            drv_to_insert = Selected;
                            DrvInQual.Reset();
                            DrvInQual.LoadName(drv_to_insert.Name.ToString(), drv_to_insert.Family.ToString());
                            // The tag box is reset to just this driver's tags, which
                            // ConfirmEnterTag edits and UpdateAndSave persists.
                            CB_Tag.Items.Clear(); CB_Tag.Items.Add(drv_to_insert.Tag);
                            CarPopup.ReloadDriver(drv_to_insert);
                            TB_Car.Text = $"{drv_to_insert.Car}";
                            // Restart is enabled to begin a run; Use stays off until a run is
                            // started.
                            ToggleEnableButton(BTN_Restart, true);
                            ToggleEnableButton(BTN_Use, false);
                        }
                        else
                        { ko = true; }
                    }
                    else
                    { ko = true; }
                }
                else { MessageBox.Show(DAT_Global.InternalData.da, DAT_Global.InternalData.f, MessageBoxButton.OK); }
            }
            catch
            {
                MessageBox.Show(DAT_Global.InternalData.dB, DAT_Global.InternalData.cw, MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return ko;
        }
        /// <summary>
        /// Commits the current run: sends a command over the system's COM channel and stops lap
        /// handling. The driver joins the grid only if their ID is not already present, so
        /// committing the same driver twice has no further effect on the grid.
        /// </summary>
        private void BTN_Use_Click(object sender, RoutedEventArgs e)
        {
            // aggiunge pilota in griglia qualifica
            DAT_Global.SRSsys.ComWrite(DAT_Global.InternalData.Y);
            DAT_Global.PracticeRunning = false;
            ToggleEnableButton(BTN_Use, false);
            ToggleEnableButton(BTN_Restart, false);
            // The race button becomes available once a run has been committed.
            ToggleEnableButton(BTN_Race, true);
            if (Qualif.ThisRaceDrivers.FindIndex(x => x.ID_Driver == drv_to_insert.ID_Driver) < 0)
            {
                RankUpdate(drv_to_insert);
                // RankUpdate leaves the list fastest-first; it is re-sorted slowest-first here
                // before saving, which is the same order BTN_Close_Click and BTN_Race_Click save
                // in.
                List<DAT_Driver_in_Race> tmpList = (from c in Qualif.ThisRaceDrivers orderby c.Tqual descending select c).ToList();
                Qualif.ThisRaceDrivers = tmpList;
                DAT_Global.Log.Save_Drv_List($"{DAT_Global.InternalData.DY}{DAT_Global.LogName}", Qualif.ThisRaceDrivers);
            }
        }
        #endregion


        #region-----------------Grid Qualifica -------------------------
        //aggiorna la gliglia di qualifica
        private void RankUpdate(DAT_Driver_in_Race drv_to_insert)
        {
            if (drv_to_insert != null)
                Qualif.ThisRaceDrivers.Add(drv_to_insert);

            //ordine in base ai tempi di qualifica
            List<DAT_Driver_in_Race> tmpList = (from c in Qualif.ThisRaceDrivers orderby c.Tqual select c).ToList();
            Qualif.ThisRaceDrivers = tmpList;

            //riempie lo starting lane della sessione
            RankDrivers.Clear();
            for (int i = 0; i < Qualif.ThisRaceDrivers.Count; i++)
            {
                LiTem iTem = new LiTem();
                // Sessions are counted from the end of the list. With 6 drivers and 4 lanes,
                // indexes 0 and 1 get (5/4)+1 = 2 and (4/4)+1 = 2, while indexes 2 to 5 get
                // session 1. The fastest drivers therefore fill the highest session number, and
                // that session takes any remainder.
                Qualif.ThisRaceDrivers[i].Starting_Session = ((Qualif.ThisRaceDrivers.Count - 1 - i) / DAT_Global.CurrentSetting.RaceTrack.LaneNumber) + 1; // calcola la sessione 1 a seguire
                // Lanes count up from 0 within each session and restart at 0 when the session
                // number changes. In the 6-driver example, the lanes are 0,1 and then 0,1,2,3.
                if (i == 0)
                    Qualif.ThisRaceDrivers[i].Starting_Lane = 0;
                else
                  if (Qualif.ThisRaceDrivers[i - 1].Starting_Session == Qualif.ThisRaceDrivers[i].Starting_Session)
                    Qualif.ThisRaceDrivers[i].Starting_Lane = Qualif.ThisRaceDrivers[i - 1].Starting_Lane + 1;
                else
                    Qualif.ThisRaceDrivers[i].Starting_Lane = 0;

                iTem.Pos = $"{i + 1}";
                iTem.Name = $"{Qualif.ThisRaceDrivers[i].Family}{DAT_Global.InternalData.i}{Qualif.ThisRaceDrivers[i].Name}";
                iTem.RowBrush = DAT_Global.GetBrushSafe(DAT_Global.InternalData.db, Brushes.Black);
                // Tqual in milliseconds is turned into a time of day on a zero DateTime for
                // formatting.
                TimeSpan result = TimeSpan.FromMilliseconds(Qualif.ThisRaceDrivers[i].Tqual);
                iTem.Time = DAT_Global.Log.PrintDatetime(new DateTime(0) + result);
                iTem.DrvID = Qualif.ThisRaceDrivers[i].ID_Driver;
                // CanClick lets the row's edit and remove buttons be used.
                iTem.CanClick = true;
                RankDrivers.Add(iTem);
            }
            LBX_Data.Items.Refresh();
        }
        /// <summary>
        /// Queues the enable change with BeginInvoke, so it is safe to call from any thread but
        /// takes effect only after the current UI work finishes.
        /// </summary>
        private void ToggleEnableButton(Button butName, bool use)
        {
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                butName.IsEnabled = use;
            }));
        }
        #endregion-----------------Grid Qualifica -------------------------

        #region-----Missing All--------------------------------------------
        /// <summary>
        /// Adds a driver typed into the search box who is not yet in the driver list, then reloads
        /// the full list, which drops any active filter.
        /// </summary>
        private void BTN_Missing_Click(object sender, RoutedEventArgs e)
        {
            if (txtNameSearch.Text.Length > 0)
            {
                // Splitting on spaces with empty entries removed means text made only of spaces
                // gives zero words and the warning below.
                string[] words = txtNameSearch.Text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                switch (words.Length)
                {
                    case 0:
                        MessageBox.Show(DAT_Global.InternalData.cq, DAT_Global.InternalData.cJ, MessageBoxButton.OK, MessageBoxImage.Warning);
                        break;
                    // With one word, that word is used as the first name and a fixed placeholder
                    // fills the other two fields.
                    case 1:
                        DAT_Global.General.AddMissingDriver(words[0], DAT_Global.InternalData.c, DAT_Global.InternalData.c, true);
                        break;
                    case 2:
                        DAT_Global.General.AddMissingDriver(words[0], words[1], DAT_Global.InternalData.c, true);
                        break;
                    // With more than two words, only the first two are used.
                    default:
                        DAT_Global.General.AddMissingDriver(words[0], words[1], DAT_Global.InternalData.c, true);
                        break;
                }

                LsB_Elenco.Items.Clear();
                foreach (DAT_Driver tmpDrv in DAT_Global.ElencoDriver)
                    LsB_Elenco.Items.Add(tmpDrv);
            }
            else
            {
                MessageBox.Show(DAT_Global.InternalData.cR, DAT_Global.InternalData.f, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        #endregion------Missing --------------------

        #region---------Ranking-----------------------
        /// <summary>
        /// Builds a championship table from every race file of a fixed pattern found under a folder
        /// the user picks, subfolders included. Each file becomes one column named after its
        /// folder. A driver's value in a column is that race's final rank points plus extra points.
        /// Drivers are ordered by their total after the worst results are dropped. The hidden last
        /// column holds the driver ID, which Row_DoubleClick reads.
        /// </summary>
        private void BTN_Rank_Click(object sender, RoutedEventArgs e)
        {
            var RankResults = new List<DAT_Classification>();
            // FolderCount is the index of the current file and rises exactly once per file, so it
            // lines up with both the column order and each driver's RacePoints array.
            int FolderCount = 0;

            var dialog = new VistaFolderBrowserDialog();
            if (dialog.ShowDialog() == true)
            {
                var path = dialog.SelectedPath;
                var d = new DirectoryInfo(path);
                DataTable dtRace = new DataTable();

                //Datatable to show on Datagrid
                dtRace.Clear();
                dtRace.Columns.Add(DAT_Global.InternalData.ce); //la prima è la colonna driver 

                FileInfo[] Files = d.GetFiles(DAT_Global.InternalData.dC, SearchOption.AllDirectories);
                foreach (FileInfo file in Files)
                {
                    string raceCol = file.DirectoryName.Substring(file.DirectoryName.LastIndexOf('\\') + 1);
                    // A repeated folder name gets the separator and the 1-based file number
                    // appended, so column names stay unique; for example, a second "Round" seen as
                    // the fourth file becomes Round plus separator plus 4.
                    dtRace.Columns.Add(dtRace.Columns.Contains(raceCol) ? raceCol + DAT_Global.InternalData.i + (FolderCount + 1) : raceCol); //aggiunge le colonne al datatable con i nomi delle gare
                    ENG_Serialization Serial = new ENG_Serialization();
                    try
                    {
                        //Deserialize RaceFile from NORRELIX
                        var objSer = Serial.LoadXML<DAT_Race>(file.FullName);
                        if (objSer == null)
                        {
                            System.Windows.MessageBox.Show($"{file.Name}{DAT_Global.InternalData.dc}", DAT_Global.InternalData.cg, MessageBoxButton.OK, MessageBoxImage.Error);
                            // A file that cannot be read is skipped; the other races are ranked.
                            FolderCount++;
                            continue;
                        }
                        //sort order players by total points, total gap
                        var RacePoints = DAT_Global.General.RankOrder(objSer.Driver_Data, DAT_Global.CurrentSetting.RaceTrack.FinishLane, 0, DAT_Global.CurrentSetting.Duration * DAT_Global.CurrentSetting.RaceTrack.LaneNumber * 1000); //order by ranking points and submit points

                        // Loads the RaceCat for the next race.
                        DAT_Global.CurrentSetting.RaceCat = new DAT_Category(objSer.RaceCat);
                        DAT_Global.FolderRace = objSer.RaceFolder;
                        for (int i = 0; i < RacePoints.Count; i++)
                        {
                            DAT_Classification DrvResult = new DAT_Classification
                            {
                                Name = $"{RacePoints[i].Name}{DAT_Global.InternalData.i}{RacePoints[i].Family}",
                                RacePoints = new int[Files.Length], // lunghezza array = nr. file gare da analizzare
                                ID_Driver = RacePoints[i].ID_Driver
                            };

                            // NEW DRIVER
                            if (RankResults.FindIndex(x => x.ID_Driver == DrvResult.ID_Driver) < 0)  // cerca la posizione del driver
                                RankResults.Add(DrvResult); // se non trova il driver lo aggiunge
                            // aggiorna i punteggi inserendoli nella posizione prevista all'interno dell'array (ogni valore corrisponde a una gara)
                            int n = RankResults.FindIndex(x => x.ID_Driver == DrvResult.ID_Driver);
                            // The index n is looked up again after a possible Add, so it is valid
                            // for new and existing drivers alike.
                            RankResults[n].RacePoints[FolderCount] = RacePoints[i].FinalRankPoints + RacePoints[i].ExtraPoints;
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Windows.MessageBox.Show($"{DAT_Global.InternalData.dD}{ex}", DAT_Global.InternalData.cg, MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    // An exception inside the try still reaches this increment, keeping later
                    // files in their own columns.
                    FolderCount++;
                }
                // colonne datagrid add Total and TotalBest
                dtRace.Columns.Add(DAT_Global.InternalData.dd);
                dtRace.Columns.Add(DAT_Global.InternalData.dE);
                dtRace.Columns.Add(DAT_Global.InternalData.de);
                //adjust total cut worst result
                foreach (DAT_Classification TmpClass in RankResults)
                {
                    int[] tempSort = TmpClass.RacePoints.ToArray();
                    Array.Sort(tempSort);
                    for (int i = 0; i < TmpClass.RacePoints.Length; i++)
                    {
                        TmpClass.Total += tempSort[i];
                        if (i >= DAT_Global.CurrentSetting.RaceCat.RacesToScrap) TmpClass.TotalBest += tempSort[i];
                    }
                    // A TotalBest of 0, for instance when RacesToScrap is at least the number of
                    // races, falls back to Total.
                    if (TmpClass.TotalBest == 0) TmpClass.TotalBest = TmpClass.Total;
                }

                //Datagrid for show
                //orders the table by TotalBest from high to low
                DataRow dr;
                foreach (var item in (from order in RankResults orderby order.TotalBest descending select order))
                {
                    dr = dtRace.NewRow();
                    dr[0] = item.Name;
                    for (int i = 0; i < item.RacePoints.Length; i++)
                    {
                        // Race columns start at index 1 because column 0 holds the driver name.
                        dr[i + 1] = item.RacePoints[i];
                    }
                    dr[DAT_Global.InternalData.dd] = item.Total.ToString(); ;
                    dr[DAT_Global.InternalData.dE] = item.TotalBest.ToString(); ;
                    dr[DAT_Global.InternalData.de] = item.ID_Driver.ToString(); ;
                    dtRace.Rows.Add(dr);
                }
                DG_Final_Standing.ColumnWidth = DataGridLength.Auto;
                DG_Final_Standing.CanUserSortColumns = false;
                DG_Final_Standing.IsReadOnly = true;
                DG_Final_Standing.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                DG_Final_Standing.ItemsSource = dtRace.AsDataView();
                // The ID column was added last, so it is the last grid column; hiding it keeps the
                // value available to Row_DoubleClick.
                DG_Final_Standing.Columns[DG_Final_Standing.Columns.Count - 1].Visibility = Visibility.Hidden; //hide the driver ID column
                DG_Final_Standing.Visibility = System.Windows.Visibility.Visible;
                DG_Final_Standing.RowDetailsVisibilityMode = System.Windows.Controls.DataGridRowDetailsVisibilityMode.Visible;
            }
        }

        //Rowclick inserts driver from grid to race
        private void Row_DoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (DG_Final_Standing.SelectedItem is DataRowView row)
            {
                // The ID text is converted to a 16-bit integer; this conversion sits outside the
                // try below.
                int IdDriver = Convert.ToInt16(row.Row.ItemArray[row.Row.ItemArray.Count() - 1].ToString());
                try
                {
                    var drvTmp = DAT_Global.ElencoDriver.Find(x => x.ID == IdDriver);
                    DAT_Driver_in_Race tmpDrv = new DAT_Driver_in_Race();
                    tmpDrv.Init();
                    tmpDrv.Starting_Session = -1; // libera per inserimento
                    tmpDrv.ID_Driver = drvTmp.ID;
                    tmpDrv.Starting_Lane = 0;
                    tmpDrv.Name = drvTmp.First_Name;
                    tmpDrv.Family = drvTmp.Family_Name;
                    foreach (DAT_Driver_in_Race tmpPre in Preselect)
                    {
                        if (tmpPre.ID_Driver == tmpDrv.ID_Driver)
                            return;
                    }
                    Preselect.Add(tmpDrv);
                    LBL_waiting.Content = $"{DAT_Global.dict[DAT_Global.InternalData.Dx]}{Preselect.Count}";
                    BTN_Random.IsEnabled = true;
                }
                catch
                {
                    MessageBox.Show(DAT_Global.InternalData.dF, DAT_Global.InternalData.cw, MessageBoxButton.OK, MessageBoxImage.Information);
                }
                // The selection is cleared so the next double-click starts from a clean state.
                DG_Final_Standing.UnselectAll();
            }
            else
            {
                // Double.NaN is WPF's automatic size, so the grid grows back to fit its rows.
                if (DG_Final_Standing.ActualHeight == 30) DG_Final_Standing.Height = Double.NaN; else DG_Final_Standing.Height = 30;
            }

        }
        #endregion----------Ranking-----------------------

        #region----------Race/List/Update -------------------
        /// <summary>
        /// Saves the grid slowest-first, detaches this panel from the timing events, and replaces
        /// it in the dock with a race start panel built from the qualifying drivers and heats.
        /// </summary>
        private void BTN_Race_Click(object sender, RoutedEventArgs e)
        {
            //ordine in base ai tempi di qualifica
            List<DAT_Driver_in_Race> tmpList;
            tmpList = (from c in Qualif.ThisRaceDrivers orderby c.Tqual descending select c).ToList();
            Qualif.ThisRaceDrivers = tmpList;

            DAT_Global.Log.Save_Drv_List($"{DAT_Global.InternalData.DY}{DAT_Global.LogName}", Qualif.ThisRaceDrivers);
            // Listeners are removed before the new panel is created, so the two panels never both
            // receive the same timing data.
            ReleaseListenerAndTimer();
            Pan_V2_Start tmpPan = new Pan_V2_Start(ref ParentDock, Pan_V2_Start.PanelSet.FromQual, Qualif.ThisRaceDrivers, Qualif.ThisRaceHeat);
            DAT_Global.SRSsys.ChangePanel(ParentDock, tmpPan, this);
        }

        /// <summary>
        /// Adds drivers from a saved XML driver list to the queue. A driver is added only if their
        /// ID exists in the global driver list and is not already queued. Unknown drivers each
        /// produce a warning, and an unreadable file stops with an error.
        /// </summary>
        private void BTN_List_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = DAT_Global.InternalData.cK
            };
            if (Directory.Exists(DAT_Global.CurrentSetting.RootDirCategory))
                openFileDialog.InitialDirectory = DAT_Global.CurrentSetting.RootDirCategory;

            openFileDialog.RestoreDirectory = true;

            if (openFileDialog.ShowDialog() == true)
            {
                ENG_Serialization Serial = new ENG_Serialization();
                var objSer = Serial.LoadXML<List<DAT_Driver_in_Race>>(openFileDialog.FileName);
                if (objSer == null)
                {
                    System.Windows.MessageBox.Show(DAT_Global.InternalData.df, DAT_Global.InternalData.cg, MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
                foreach (DAT_Driver_in_Race tmpDrv in objSer)
                {
                    if (DAT_Global.ElencoDriver.Find(x => x.ID == tmpDrv.ID_Driver) != null)
                    {
                        bool existing = false;
                        foreach (DAT_Driver_in_Race tmpPreDrv in Preselect)
                        {
                            if (tmpPreDrv.ID_Driver == tmpDrv.ID_Driver)
                                existing = true;
                        }
                        if (!existing)
                        {
                            // Loaded entries are reset before queuing, with the argument true.
                            tmpDrv.Reset(true);
                            Preselect.Add(tmpDrv);
                        }
                    }
                    else
                        MessageBox.Show($"{DAT_Global.InternalData.cu}{tmpDrv.Name}{DAT_Global.InternalData.i}{tmpDrv.Family}{DAT_Global.InternalData.cV}", DAT_Global.InternalData.cJ, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                // The label and shuffle button change only when the queue is not empty afterwards.
                if (Preselect.Count > 0)
                {
                    LBL_waiting.Content = $"{DAT_Global.dict[DAT_Global.InternalData.Dx]}{Preselect.Count}";
                    BTN_Random.IsEnabled = true;
                }
            }
        }
        #endregion----------Race/List/Update -------------------

        #region-----------TAG Inerimento-------------------
        /// <summary>
        /// Filters typed characters with the same pattern as PreviewTextInput. When the typed text
        /// ends with the confirm sequence, the tag box text is toggled in the tag list: an existing
        /// tag is removed after confirmation, and a new one is added. The box is then cleared and
        /// the current driver's tags are saved. This runs during preview, so CB_Tag.Text does not
        /// yet include the character just typed.
        /// </summary>
        private void ConfirmEnterTag(object sender, TextCompositionEventArgs e)
        {

            Regex regex = new Regex(DAT_Global.InternalData.Bh); // bloccca segni strani 
            e.Handled = regex.IsMatch(e.Text);

            if (e.Text.EndsWith(DAT_Global.InternalData.BJ))
            {
                //se trova un duplicato chiede se vuole eliminarlo
                if (CB_Tag.Items.Contains(CB_Tag.Text))
                {
                    //se spunta elimina duplicato
                    if (MessageBoxResult.Yes == MessageBox.Show(DAT_Global.dict[DAT_Global.InternalData.Bj] + CB_Tag.Text, DAT_Global.InternalData.f, MessageBoxButton.YesNo, MessageBoxImage.Warning))
                    {
                        CB_Tag.Items.Remove(CB_Tag.Text);
                    }
                }
                else
                {
                    // se non trova lo aggiunge
                    //default prima di aggiunger in textbox
                    if (CB_Tag.Items.Count == 0) { CB_Tag.Items.Add(DAT_Global.InternalData.b); }
                    CB_Tag.Items.Add(CB_Tag.Text);
                }
                CB_Tag.Text = DAT_Global.InternalData.b;
                UpdateAndSave(drv_to_insert.ID_Driver);
            }
        }
        //aggiorna la lista drivers per TAG
        private void UpdateAndSave(int ID)
        {
            foreach (var driver in DAT_Global.ElencoDriver)
            {
                if (driver.ID == ID)
                {
                    driver.Tag.Clear();
                    foreach (var item in CB_Tag.Items)
                    {
                        if (item.ToString() != string.Empty)
                        {
                            //se in modifica non aggiunge tag uguali in lista
                            if (!driver.Tag.Contains(item.ToString())) driver.Tag.Add(item.ToString());
                        }
                    }
                    break;
                }
            }
            ENG_Serialization Serial = new ENG_Serialization();
            try
            {
                Serial.SaveXML(Path.Combine(DAT_Global.CurrentSetting.DriverFolder, DAT_Global.InternalData.Bl), DAT_Global.ElencoDriver);
                DAT_Global.Log.LogWrite(DAT_Global.InternalData.k);
            }
            catch
            {
                DAT_Global.Log.LogWrite(DAT_Global.InternalData.L);
            }
        }
        #endregion-----------TAG Inerimento-------------------
        #region-----------random-----------------------
        /// <summary>
        /// Shuffles the queue by moving its drivers in random order into TmpList and emptying
        /// Preselect. The timer then refills Preselect one driver per tick, so the new order
        /// appears step by step. The button stays disabled until the refill ends.
        /// </summary>
        private void Random_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<DAT_Driver_in_Race> tmpPreselect = new List<DAT_Driver_in_Race>();
                foreach (DAT_Driver_in_Race tmpDrv in Preselect)
                {
                    tmpPreselect.Add(tmpDrv);
                }
                Preselect.Clear();
                while (tmpPreselect.Count > 0)
                {
                    // The random number is reduced modulo the remaining count, so it always gives
                    // a valid index; with 3 drivers left, 47 selects index 2.
                    int selected = (rnd.Next(0, 99) % tmpPreselect.Count);
                    TmpList.Add(tmpPreselect[selected]);
                    tmpPreselect.RemoveAt(selected);
                }
                BTN_Random.IsEnabled = false;
                RandomTimer.Start();
            }
            catch
            {
                MessageBox.Show(DAT_Global.InternalData.dG, DAT_Global.InternalData.cw, MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// Moves the head of TmpList to the end of Preselect each tick; 4 drivers take 4 ticks,
        /// about 200 ms, and the next tick stops the timer and re-enables the button.
        /// </summary>
        private void RandTimer_Tick(object sender, EventArgs e)
        {
            if (TmpList.Count > 0)
            {
                Preselect.Add(TmpList[0]);
                TmpList.RemoveAt(0);
            }
            else
            {
                RandomTimer.Stop();
                BTN_Random.IsEnabled = true;
            }
        }
        #endregion-----------random-----------------------

        #region-----------------Popup for driver car parameters-------------------
        /// <summary>
        /// Handler for the popup's ChangeDone event; the config button is re-enabled so the popup
        /// can be opened again.
        /// </summary>
        private void ClosePopup(object sender, EventArgs e)
        {
            myPopup.IsOpen = false;
            BTN_Config.IsEnabled = true;
        }

        private void BTN_Config_Click(object sender, RoutedEventArgs e)
        {
            myPopup.IsOpen = true;
            BTN_Config.IsEnabled = false;
            // The popup is reloaded each time it opens, so it shows the driver currently on track.
            CarPopup.ReloadDriver(drv_to_insert);
        }
        private void SaveCar()
        {
            ENG_Serialization Serial = new ENG_Serialization();
            try
            {
                Serial.SaveXML(Path.Combine(DAT_Global.CurrentSetting.DriverFolder, DAT_Global.InternalData.BK), DAT_Global.ElencoCar);
                DAT_Global.Log.LogWrite(DAT_Global.InternalData.Bk);
            }
            catch
            {
                DAT_Global.Log.LogWrite(DAT_Global.InternalData.BL);
            }
        }
        #endregion-----------------Popup -------------------

        /// <summary>
        /// Rejects any typed text that matches the blocking pattern, by marking the input as
        /// handled.
        /// </summary>
        private void PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex(DAT_Global.InternalData.Bh); // bloccca segni strani 
            e.Handled = regex.IsMatch(e.Text);
        }
        //stampa gare
        private void PrintButton_Click(object sender, RoutedEventArgs e)
        {
            // Prints the grid fastest-first, from a sorted copy that leaves Qualif unchanged.
            List<DAT_Driver_in_Race> tmpList = (from c in Qualif.ThisRaceDrivers orderby c.Tqual select c).ToList();
            DAT_Global.Log.PrintGrid(tmpList, DAT_Global.CurrentSetting.TitleASD);
        }
        #region-----------------Grid Editing -------------------------
        /// <summary>
        /// Applies an edited time from a grid row: the row's LiTem supplies the driver ID and the
        /// time text. If the text cannot be converted, the old time is kept. Either way the grid is
        /// re-sorted and the sessions and lanes are recomputed.
        /// </summary>
        private void BTN_Save_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement senderBTN)
            {
                if (senderBTN.DataContext is LiTem dataContext)
                {
                    int wrkIndex = Qualif.ThisRaceDrivers.FindIndex(x => x.ID_Driver == dataContext.DrvID);
                    var tmpTqual = DAT_Global.Log.ConvertToMilliseconds(dataContext.Time);
                    if (tmpTqual != null)
                        Qualif.ThisRaceDrivers[wrkIndex].Tqual = (int)tmpTqual;
                    RankUpdate(null);
                }
            }

        }
        /// <summary>
        /// Removes every grid entry with the row's driver ID, saves the shortened list, and redraws
        /// the grid.
        /// </summary>
        private void BTN_Remove_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement senderBTN)
            {
                if (senderBTN.DataContext is LiTem dataContext)
                {
                    Qualif.ThisRaceDrivers.RemoveAll(x => x.ID_Driver == dataContext.DrvID);
                    DAT_Global.Log.Save_Drv_List($"{DAT_Global.InternalData.DY}{DAT_Global.LogName}", Qualif.ThisRaceDrivers);
                    RankUpdate(null);
                }
            }
        }
        /// <summary>
        /// Filters keystrokes in time fields with a separate pattern from the name and tag inputs.
        /// </summary>
        private void PreviewTime(object sender, TextCompositionEventArgs e)
        {
            Regex regex = new Regex(DAT_Global.InternalData.Bi);
            e.Handled = regex.IsMatch(e.Text);
        }
        /// <summary>
        /// When a row's text changes, the sibling TextBox with the given name in the same parent
        /// Grid is coloured red. Nothing happens if the sender is not a TextBox, its parent is not
        /// a Grid, or no sibling has that name.
        /// </summary>
        private void FinalChange(object sender, TextChangedEventArgs e)
        {
            if (!(sender is TextBox tmpSender))
            {
                return;
            }
            if (!(tmpSender.Parent is Grid childToSearch))
            {
                return;
            }
            var tmpTXTerror = childToSearch.Children
            .OfType<TextBox>()
            .FirstOrDefault(b => b.Name == DAT_Global.InternalData.HZ);
            if (tmpTXTerror != null) tmpTXTerror.Foreground = Brushes.Red;
        }

        private void Edit_Car_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button tmpSender))
            {
                return;
            }
            // Opens the car editor for the driver on track as a borderless window sized to its
            // content, owned by this window.
            UpdateCar tmpDrvCar = new UpdateCar(drv_to_insert)
            {
                Owner = Window.GetWindow(this),
                WindowStartupLocation = WindowStartupLocation.Manual,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStyle = WindowStyle.None
            };

            // PointToScreen returns device pixels, so the position is divided by the DPI scale to
            // get WPF units; at 150% scaling, a button at X 300 gives Left 300/1.5 + 5 = 205.
            Point relativePoint = tmpSender.PointToScreen(new Point(0, 0));
            DpiScale dpi = VisualTreeHelper.GetDpi(tmpSender);
            double scalingFactorX = dpi.DpiScaleX;
            double scalingFactorY = dpi.DpiScaleY;
            // Measure and Arrange run before the window is shown, so it already has its size when
            // it is positioned.
            tmpDrvCar.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            tmpDrvCar.Arrange(new Rect(tmpDrvCar.DesiredSize));
            tmpDrvCar.UpdateLayout();
            tmpDrvCar.Left = relativePoint.X / scalingFactorX + 5;
            tmpDrvCar.Top = relativePoint.Y / scalingFactorY - 20;

            // Only a confirmed dialog refreshes the car shown for the current driver.
            if (tmpDrvCar.ShowDialog() == true)
            {
                TB_Car.Text = drv_to_insert.Car;
            }

        }
        /// <summary>
        /// One row of the qualifying grid display, built by RankUpdate. DrvID links the row back to
        /// its entry in Qualif.ThisRaceDrivers for edits and removals.
        /// </summary>
        public class LiTem
        {
            public string Pos { get; set; }
            /// <summary>
            /// Formatted qualifying time; BTN_Save_Click converts this text back to milliseconds.
            /// </summary>
            public string Time { get; set; }
            public string Name { get; set; }
            public Brush RowBrush { get; set; }
            public bool CanClick { get; set; }
            public int DrvID { get; set; }
        }
        #endregion-----------------Grid Editing -------------------------
    }
}

/*
 * Runs the live race screen for one heat. It builds one lane control per track lane and shows an
 * overall ranking and a current-heat ranking. It turns the messages raised by the shared timing
 * system into lamp, clock, lap, fuel and ranking updates. Operator actions arrive through the main
 * button, whose label text selects the action, and lead into StartRace, ContinueRace and
 * PrepareNextManche. Hardware messages arrive through DSx00Tick and LocalDatareceived, pass
 * through the shared interpreter, and reach UIupdate, which switches on their state. Race status,
 * elapsed duration, manche and session counters and the open ranking window are all shared through
 * DAT_Global, and ReleaseListener must detach both handlers before this panel hands over to the
 * next start panel or closes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Linq;
using System.IO.Ports;
using System.Media;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Timers;

namespace NORRELIX
{
	public partial class Pan_V2_Race
	{
		/// <summary>
		/// Parent dock kept so EnterSectors can hand it to the next start panel when the screen is
		/// swapped.
		/// </summary>
		private DockPanel Reference_Dock;
		/// <summary>
		/// Driver edit window. It is kept so closing the panel also closes it, and so its Changed
		/// flag can be read when it closes.
		/// </summary>
		private Win_V2_DriverEdit NewAddLap;
		/// <summary>
		/// Status control holding the lamps and the race clock. It is created after the rankings
		/// and added to the grid only after the setup block, so it appears even if that block
		/// fails.
		/// </summary>
		readonly UC_V2_Status Stat;
		/// <summary>
		/// Backing lists for the two ranking list boxes. Each is cleared and refilled on every
		/// refresh, and item 0 is always a header row built from dictionary labels, so driver rows
		/// start at index 1.
		/// </summary>
		private List < RankItem > StringRank, HeatRank;
        /// <summary>
        /// Started when a manche ends if AutonextSec is non-zero. Its tick stops it and clicks the
        /// main button, so it fires once per manche end.
        /// </summary>
        private System.Timers.Timer AutoNext;
        public string receivedBuffer = string.Empty;
        /// <summary>
        /// Sized from the lane count when the panel is created. Index x is lane x counted from
        /// zero, while hardware lane numbers in RxLane count from one, hence the RxLane - 1 used
        /// throughout UIupdate.
        /// </summary>
        private readonly Interfaces.UC_V2_Race_IF[] drv_UC = new Interfaces.UC_V2_Race_IF[DAT_Global.CurrentSetting.RaceTrack.LaneNumber];
        /// <summary>
        /// Race engine holding the drivers and the lane-to-driver heat entries. It is passed to the
        /// interpreter on every message, so lap data is already applied when UIupdate reads it.
        /// </summary>
        private ENG_Race ThisRace;
        /// <summary>
        /// Archive folder for status PDFs, built once in the constructor from the category and race
        /// folder names.
        /// </summary>
        private string ThisFolderName;
        /// <summary>
        /// Tracks whether the ranking column is hidden. SetupNORRELIX_V2 only resizes that column
        /// when it is open, and ForceRankingPanelOpen reopens it at manche end and on pause.
        /// </summary>
        private bool isRankingPanelCollapsed = false;

        /// <summary>
        /// Every lane index from 0 to LaneNumber - 1 needs an entry in existingHeat, because
        /// Prepare_Grid_Lane and the race handlers dereference the Driver of each Find result. The
        /// lane controls must exist before PrepareNewSession runs, since Prepare_Grid_Lane writes
        /// into drv_UC.
        /// </summary>
        public Pan_V2_Race(ref DockPanel Parent_Dock, List<DAT_Driver_in_Race> existingDriver, List<Heat> existingHeat)
        {
            InitializeComponent();

            Reference_Dock = Parent_Dock;
            // The engine holds the very list instances the caller passed, so changes made here are
            // seen by whoever else holds those lists, including the next start panel.
            ThisRace = new()
            {
                ThisRaceDrivers = existingDriver,
                ThisRaceHeat = existingHeat
            };

            // A ranking window left open by an earlier panel gets this panel's close handler, so
            // the rank button is re-enabled when that window closes.
            if (DAT_Global.RankForm_V2 != null) DAT_Global.RankForm_V2.Closed += Form_Dbg_Close;

            // Clicking anywhere returns focus to the main button, so the space bar then acts on
            // it.
            MouseDown += (sender, e) => BTN_Next.Focus();
            // Leaving e.Handled false lets the space key keep routing to the button that has just
            // received focus.
            PreviewKeyDown += (sender, e) =>
            {
              if (e.Key == System.Windows.Input.Key.Space)
              {
                e.Handled = false;
                BTN_Next.Focus();
              }
            };

            // The interval adds 100 ms to the configured seconds, so 10 seconds gives a 10100 ms
            // wait before the automatic Next.
            AutoNext = new System.Timers.Timer(DAT_Global.CurrentSetting.AutonextSec * 1000 + 100);
            AutoNext.Elapsed += AutoNext_Tick;

            // Prepare NORRELIX image
            SetupNORRELIX_V2();

            // Prepare Driver details
            StringRank = new List<RankItem>();
            // Initial overall ordering. The last argument is the total race time in milliseconds,
            // computed as Duration × lanes × 1000, so 120 s on 4 lanes gives 480000.
            var driversInRace = DAT_Global.General.RankOrder (ThisRace.ThisRaceDrivers, DAT_Global.CurrentSetting.RaceTrack.FinishLane, 2, DAT_Global.CurrentSetting.Duration * DAT_Global.CurrentSetting.RaceTrack.LaneNumber * 1000);
			// Passing true makes every driver row without a lap distance use the reference colour,
			// because there is no previous ranking to compare with.
			RefreshRank (true, driversInRace.Cast <Object> ().ToList ());

            // Prepare heat raring
            HeatRank = new List<RankItem>();
            // The heat ranking is built straight from the heat entries in their current order.
            RefreshHeatRank(true, ThisRace.ThisRaceHeat.Cast<Object>().ToList());

            // Prepare status space (lights and race timing)
            Stat = new UC_V2_Status();

            // Setting lane interface button visibility
            try
            {
                // For USB, the restart button, power label and power switch are shown and the
                // start label is set. For ws, they are hidden and the main button waits disabled.
                // Any other value leaves visibility as declared, and PrepareNewSession sets the
                // button state anyway.
                switch (DAT_Global.CurrentSetting.SelectedHwInterface)
				{
                    case DAT_Strings.usb:
                        BTN_Rst_Manche.Visibility = LBL_Pow.Visibility = Visibility.Visible;
                        SW_Power.Visibility = Visibility.Visible;
                        Buttons_Connected();
                        break;
                    case DAT_Strings.ws:
                        BTN_Rst_Manche.Visibility = LBL_Pow.Visibility = Visibility.Collapsed;
                        SW_Power.Visibility = Visibility.Collapsed;
                        Buttons_WaitDS();
                        break;
                }
                // PrepareNewSession subscribes both handlers, fills the lanes and overrides the
                // button state just set, for example showing Next when the shared status is
                // EndManche.
                PrepareNewSession();

                TimeSpan elapsedTime = TimeSpan.Zero;
                
                // A reloaded race resumes the clock from the saved elapsed time. Otherwise the
                // shared duration is set to zero ticks, which makes StartRace take its fresh-start
                // path.
                if (DAT_Global.stato == DAT_Global.RaceStatus.Reloaded) 
                    elapsedTime = DAT_Global.raceduration.TimeOfDay;
                else DAT_Global.raceduration = new DateTime(0);

                // The status clock gets the elapsed time, the configured duration in seconds and
                // the warning threshold for the last seconds.
                Stat.Update_Time(elapsedTime, DAT_Global.CurrentSetting.Duration, DAT_Global.CurrentSetting.AlertLastSec);
            }
            catch (Exception ex)
            {
                // Any setup failure is written to the console and shown as a warning, but
                // construction continues so the status control, power switch and archive folder
                // are still set up.
                Console.WriteLine(ex.ToString());
                MessageBox.Show(DAT_Strings.notAssigned, DAT_Strings.errorLB, MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // The status control sits in column 0, row 0 of its grid.
            Grid_RaceTimeUC.Children.Add(Stat);
            Grid.SetColumn(Stat, 0); Grid.SetRow(Stat, 0);
            
            // The power switch always starts in the off position.
            SW_Power.Init(false);

            // Create folder for document archiving
            ThisFolderName = DAT_Global.CurrentSetting.RootDirCategory + "\\" + DAT_Global.CurrentSetting.RaceCat.Category.Replace("/", "%") + "\\" + DAT_Global.FolderRace + "\\";
            // Slashes in the category are replaced by '%' so a category such as "A/B" becomes one
            // folder "A%B" rather than a nested path.
            if (!Directory.Exists(ThisFolderName)) Directory.CreateDirectory(ThisFolderName);
        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a pool thread, so the click is raised through the
        /// Dispatcher. Raising the Click event goes through BTN_Next_Click exactly like a manual
        /// press, and it only continues the race while the label reads Next.
        /// </summary>
        private void AutoNext_Tick(object sender, EventArgs e)
        {
            // Stopping first means the timer does not fire again while the next manche is being
            // prepared.
            AutoNext.Stop();
            this.Dispatcher.Invoke(() =>
            {
                BTN_Next.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }

        /// <summary>
        /// Rebuilds the lane area from scratch: chooses the column count, sizes the three layout
        /// columns and creates one lane control per lane.
        /// </summary>
        private void SetupNORRELIX_V2()
        {
            UserContainer.Children.Clear();

            int laneCount = DAT_Global.CurrentSetting.RaceTrack.LaneNumber;
            int columns = 1;
            
            // Calcolo colonne/righe per il container principale
            if (DAT_Global.CurrentSetting.LanesViewAutoDivision)
            {
                // Horizontal layout uses 1 column up to 5 lanes and 2 above that. Otherwise, 3
                // lanes give 3 columns, 6 lanes give ceil(6/2) = 3, 8 give 4, 12 give ceil(12/3) =
                // 4, 18 give 6, and more than 18 give 5 or 6 depending on the X setting.
                if (DAT_Global.CurrentSetting.NORRELIX2RaceOriz)
                    columns = laneCount <= 5 ? 1 : 2;
                else if (laneCount <= 4)
                    columns = laneCount;
                else if (laneCount <= 8)
                    columns = (int)Math.Ceiling(laneCount / 2d);
                else if (laneCount <= 18)
                    columns = (int)Math.Ceiling(laneCount / 3d);
                else
                    columns = DAT_Global.CurrentSetting.NORRELIX2RaceX ? 5 : 6;

                UserContainer.Columns = columns;
                UserContainer.Rows = 0; 
            }
            else
            {
                UserContainer.Rows = 0;
                // With automatic division off, the configured column count is used, and a negative
                // value is clamped to 0.
                UserContainer.Columns = Math.Max(0, DAT_Global.CurrentSetting.LanesViewCols);
            }

            // Layout rispettoso di Windows Desktop: PilotColumn (Star) si prende tutto, Rank (Auto) e Logo (Fixed) mantengono le dimensioni
            PilotColumn.Width = new GridLength(1, GridUnitType.Star);
            // A collapsed ranking column keeps its zero width, so a rebuild does not reopen it.
            if (!isRankingPanelCollapsed)
            {
                RankColumn.Width = new GridLength(1, GridUnitType.Auto);
            }
            LogoColumn.Width = new GridLength(40, GridUnitType.Pixel);

            // Generazione interfaccia dei piloti
            for (int x = 0; x < laneCount; x++)
            {
                // Lane colours cycle through the palette by modulo, so 8 lanes with a 6-colour
                // palette reuse colours 0 and 1 for lanes 7 and 8.
                var c = DAT_Global.CurrentSetting.RaceTrack.Color_Lane[x % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count];
                // The horizontal setting takes precedence. Otherwise, the X setting picks between
                // the two vertical styles. Each control receives its lane number counted from one.
                drv_UC[x] = DAT_Global.CurrentSetting.NORRELIX2RaceOriz ? new UC_V2_Race_4(x + 1, c) :
                            (!DAT_Global.CurrentSetting.NORRELIX2RaceX ? new UC_V2_Race_Vert(x + 1, c) : new UC_V2_Race_X(x + 1, c));

                // The controls are held through their interface, so each one is cast to UIElement
                // to be added to the container.
                UserContainer.Children.Add((UIElement)drv_UC[x]);
            }
        }

		/// <summary>
		/// Same space-bar handling as the preview handler attached in the constructor: focus moves
		/// to the main button and the key keeps routing.
		/// </summary>
		private void HandleKeyPress(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Space)
            {
                e.Handled = false;
                BTN_Next.Focus();
            }
        }

        /// <summary>
        /// Builds per-lane colours and display names, then shows the warm-up dialog modally while
        /// the race handlers are managed around it.
        /// </summary>
        private void BTN_WarmUp_Click(object sender, RoutedEventArgs e)
        {
          int lanes = DAT_Global.CurrentSetting.RaceTrack.LaneNumber;
          Brush[] laneColors = new Brush[lanes];
          string[] driverNames = new string[lanes];

          for (int i = 0; i < lanes; i++)
          {
            string baseColorKey = DAT_Global.CurrentSetting.RaceTrack.Color_Lane[i % DAT_Global.CurrentSetting.RaceTrack.Color_Lane.Count];
            laneColors[i] = DAT_Global.General.ChangeColor(baseColorKey, DAT_Global.CurrentSetting.Gradient);

            // The lookup may return no entry here and the ?. chain accepts that. An empty or
            // unassigned lane shows the pilot label plus its number, so lane index 2 gets the
            // label followed by "3".
            var heatForLane = ThisRace.ThisRaceHeat.Find(x => x.Lane == i);
            var driver = heatForLane?.Driver;

            driverNames[i] = (driver == null || driver.ID_Driver == DAT_Strings.NullId)
              ? DAT_Strings.pilot + (i + 1).ToString()
              : driver.Family;
          }

          // Both race handlers are detached before the dialog, so race data is not interpreted
          // against this race during warm-up.
          ReleaseListener();

          // For ws, the tick handler stays detached during the dialog. For other interfaces,
          // DSx00Tick is attached before the dialog opens, so ticks keep reaching the panel while
          // it is shown.
          if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Strings.ws)
            DAT_Global.SRSsys.DSx00_tick -= DSx00Tick;
          else
            DAT_Global.SRSsys.DSx00_tick += DSx00Tick;

          Win_WarmUp form = new(lanes, laneColors, driverNames)
          {
            Owner = Window.GetWindow(this)
          };
          // ShowDialog blocks here until the warm-up window closes.
          form.ShowDialog();

          // After the dialog, the data handler is attached again, and for ws the tick handler is
          // reattached as well.
          DAT_Global.SRSsys.DataReady += LocalDatareceived;

          if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Strings.ws)
            DAT_Global.SRSsys.DSx00_tick += DSx00Tick;
        }

        /// <summary>
        /// Binds each lane control to the driver assigned to that lane in the current heat. It then
        /// writes the manche and session counters as "current di total" labels and copies the
        /// manche label into the top bar after the heat label and a bullet.
        /// </summary>
        public void Prepare_Grid_Lane()
        {
            for (int x = 0; x < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; x++)
            {
              // The heat entry for the lane must exist, because its Driver is read without a null
              // check.
              drv_UC[x].DrvPointer = ThisRace.ThisRaceHeat
                              .Find(i => i.Lane == x)
                              .Driver;

              // The null driver id marks an empty lane, which is shown as unused instead of being
              // filled with driver data.
              if (drv_UC[x].DrvPointer != null 
                  && drv_UC[x].DrvPointer.ID_Driver != DAT_Strings.NullId)
                drv_UC[x].Update_Lane(drv_UC[x].DrvPointer, x);
              else
                drv_UC[x].Unused_Ctrl();
            }

            LBL_Manche.Content = DAT_Global.currManche + " di " + DAT_Global.totManches;
			LBL_Session.Content = DAT_Global.CurrentSession + " di " + DAT_Global.totSession;
			TopBar_Session.Text = $"{DAT_Global.dict[DAT_Strings.Heat]}•{LBL_Manche.Content}";
        }

		/// <summary>
		/// Each call attaches one more copy of both handlers, so it is meant to follow a
		/// ReleaseListener or the panel's creation. Prepare_Grid_Lane runs before the buttons are
		/// chosen.
		/// </summary>
		public void PrepareNewSession()
		{
			DAT_Global.SRSsys.DSx00_tick += DSx00Tick;
			DAT_Global.SRSsys.DataReady += LocalDatareceived;
			Prepare_Grid_Lane();

			// A manche that has already ended shows Next so the operator can advance. Otherwise,
			// the button reflects the interface, and any unknown interface is treated like USB.
			if (DAT_Global.stato == DAT_Global.RaceStatus.EndManche)
				Buttons_Next();
			else
				switch (DAT_Global.CurrentSetting.SelectedHwInterface) {
					case DAT_Strings.usb:
						Buttons_Connected();
						break;
					case DAT_Strings.ws:
						Buttons_WaitDS();
						break;
					default:
						Buttons_Connected();
						break;
				}
		}
        
		/// <summary>
		/// Sends the lane setup commands to the hardware and switches the screen into racing mode.
		/// Any exception shows the communication error and skips the status change at the end.
		/// </summary>
		private void StartRace()
		{
            try
            {
                // A non-zero elapsed time means a restored race. Each open port receives the
                // remaining seconds, so a 180 s duration with 45 s elapsed sends cmdT followed by
                // "135" and cmdStop.
                if (DAT_Global.raceduration.TimeOfDay.TotalSeconds != 0)
                {
                    // Call "next driver" or "standings"
                    foreach (SerialPort p in DAT_Global.SRSsys.GlobalCOM)
                    {
                        if (p.IsOpen)
                            p.Write(DAT_Strings.cmdT + (DAT_Global.CurrentSetting.Duration - DAT_Global.raceduration.TimeOfDay.TotalSeconds).ToString() + DAT_Strings.cmdStop);
                    }

                    // Restore race duration
                    DAT_Global.stato = DAT_Global.RaceStatus.Manche;
                    // Short pause after the port writes before the lane commands follow.
                    Thread.Sleep(5);
                }

				// Disable false start
				if (DAT_Global.CurrentSetting.RaceTrack.FalseStart) {
					string cmdL = DAT_Strings.cmdL;
					{
						for (int x = 0; x < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; x++) {
							if (ThisRace.ThisRaceHeat.Find(i => i.Lane == x).Driver.ID_Driver != DAT_Strings.NullId) {
								if (ThisRace.ThisRaceHeat.Find(i => i.Lane == x).Driver.CurrentManches == 1 && DAT_Global.raceduration.TimeOfDay.TotalSeconds == 0)
									cmdL += DAT_Strings.aff03;
								else
									cmdL += DAT_Strings.cmdAffNone;
							} else
								cmdL += DAT_Strings.cmdAffNone;
						}
					}
					DAT_Global.SRSsys.ComWrite(cmdL + DAT_Strings.cmdStop);
					DAT_Global.Log.LogWrite(DAT_Strings.msg10_ + cmdL);
				}

				// Disable start before
				if (DAT_Global.CurrentSetting.RaceTrack.StartBefore)
				{
					string cmdR = DAT_Strings.cmdR;
					{
						for (int x = 0; x < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; x++) {
							if (ThisRace.ThisRaceHeat.Find(i => i.Lane == x).Driver.ID_Driver != DAT_Strings.NullId) {
								if (ThisRace.ThisRaceHeat.Find(i => i.Lane == x).Driver.CurrentManches == 0 && DAT_Global.raceduration.TimeOfDay.TotalSeconds == 0)
									cmdR += DAT_Strings.aff03;
								else
									cmdR += DAT_Strings.cmdAffNone;
							} else
								cmdR += DAT_Strings.cmdAffNone;
						}
					}
					DAT_Global.SRSsys.ComWrite(cmdR + DAT_Strings.cmdStop);
					DAT_Global.Log.LogWrite(cmdR);
				}

				// Disable finish
				if (DAT_Global.CurrentSetting.RaceTrack.FinishLane)
				{
					string cmdF = DAT_Strings.cmdF;
					{
						for (int x = 0; x < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; x++) {
							if (ThisRace.ThisRaceHeat.Find(i => i.Lane == x).Driver.ID_Driver != DAT_Strings.NullId) {
								if (ThisRace.ThisRaceHeat.Find(i => i.Lane == x).Driver.CurrentManches == DAT_Global.CurrentSetting.RaceTrack.LaneNumber - 1)
									cmdF += DAT_Strings.aff03;
								else
									cmdF += DAT_Strings.cmdAffNone;
							} else
								cmdF += DAT_Strings.cmdAffNone;
						}
					}
					DAT_Global.SRSsys.ComWrite(cmdF + DAT_Strings.cmdStop);
					DAT_Global.Log.LogWrite(cmdF);
				}

				// Free wheels...
				Thread.Sleep(5);
				DAT_Global.SRSsys.ComWrite(DAT_Strings.cmdT + "0" + DAT_Strings.cmdStop);

				// Avvio uscita seriale
				Console.WriteLine(DateTime.Now.ToString() + DAT_Strings.racestarts);
				DAT_Global.Log.LogWrite(DAT_Strings.msg11_);
                
                // The label becomes Pause, so the next press of the main button pauses instead of
                // starting.
                Buttons_Race();
                DAT_Global.stato = DAT_Global.RaceStatus.Manche;
			}
            catch
            {
				// Reached by any failure in the block above. The status stays as it was, because
				// the assignment to Manche is skipped.
				Console.WriteLine(DAT_Strings.commErr1_);
				MessageBox.Show(DAT_Strings.commErr1_, DAT_Strings.errorLB, MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

	    /// <summary>
	    /// Ends the current manche on the operator's side: it clears the restored-lap offsets,
	    /// updates progressive times, archives the manche and hands over to PrepareNextManche.
	    /// </summary>
	    private void ContinueRace()
		{
			for (int x = 0; x < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; x++)
			{
				// LAPS messages add LapsForRestoredrace to the hardware lap count, so clearing it
				// here makes the next manche count only laps reported from now on.
				if (ThisRace.ThisRaceHeat.Find(i => i.Lane == x).Driver.ID_Driver != DAT_Strings.NullId) {
					ThisRace.ThisRaceHeat.Find(i => i.Lane == x).Driver.LapsForRestoredrace = 0;
				}
			}

			//Aggiornamento tempo di gara di piloti terminati fra fine heat e fine manche
			ThisRace.UpdateProgrTime();
            
			// Each finished manche is saved as LogName_session-manche-Next.pdf, for example a name
			// ending in _2-3-<Next>.pdf, unless the shared status is EndHeat.
			if (DAT_Global.stato != DAT_Global.RaceStatus.EndHeat)
				DAT_Global.Log.Save_Race_Status(ThisFolderName, DAT_Global.LogName + "_" + DAT_Global.CurrentSession.ToString() + "-" + DAT_Global.currManche.ToString() + "-" + DAT_Global.Next + ".pdf", ThisRace.ThisRaceDrivers);

            // Zero elapsed time makes the next StartRace take the fresh-start path.
            DAT_Global.raceduration = new DateTime(0);
			PrepareNextManche();
		}

		/// <summary>
		/// RotateHeat rotates the drivers across lanes and advances currManche through the ref
		/// argument. Its return code picks what happens next.
		/// </summary>
		public void PrepareNextManche()
		{
            int switchManche;
            //Prendo il valore di riferimento per manche e sessione
            switchManche = DAT_Global.General.RotateHeat(ThisRace.ThisRaceHeat, ref DAT_Global.currManche, DAT_Global.CurrentSetting.RaceTrack.LaneNumber, DAT_Global.CurrentSession, DAT_Global.totSession);
            switch (switchManche) {
			
                //---- Caso fine gara, azzera e torna in start
			    case 0:
				    // At the end of the race, the status returns to Connected, the start or wait
				    // button is shown, the lanes are rebound and the clock returns to zero.
				    DAT_Global.stato = DAT_Global.RaceStatus.Connected;
				    switch (DAT_Global.CurrentSetting.SelectedHwInterface) {
					    case DAT_Strings.usb:
                            Buttons_Connected();
                            break;
					    case DAT_Strings.ws:
                            Buttons_WaitDS();
                            break;
					    default:
                            Buttons_Connected();
                            break;
				    }
                    Prepare_Grid_Lane();
				    Stat.Update_Time(TimeSpan.FromSeconds(0), DAT_Global.CurrentSetting.Duration, DAT_Global.CurrentSetting.AlertLastSec);
                    break;

                //Caso fine sessione, azzero e vado al rank!
                case 1:
                    // At the end of a session, the status returns to Connected before the sector
                    // dialogs are queued.
                    DAT_Global.stato = DAT_Global.RaceStatus.Connected;
                    // Only drivers whose status is EndHeat get a sector dialog, and each of them
                    // is set to EndRace immediately, so a second pass finds none.
                    foreach (Heat drv in ThisRace.ThisRaceHeat)
                    {
                    if (drv.Driver.driverRaceStatus == DAT_Global.RaceStatus.EndHeat)
                    {
                            frmSector SectorForm = new();
                            // The lane shown belongs to the previous heat entry in list order,
                            // wrapping around, so with 4 entries index 0 uses entry 3.
                            int prevDriverIndex = (ThisRace.ThisRaceHeat.IndexOf(drv) - 1 + ThisRace.ThisRaceHeat.Count) % ThisRace.ThisRaceHeat.Count;

                            SectorForm.MaxSector = DAT_Global.CurrentSetting.RaceTrack.Sectors;
                            SectorForm.SetName(drv.Driver.Name + " " + drv.Driver.Family, drv.Driver.Total_Sectors, ThisRace.ThisRaceHeat[prevDriverIndex].Lane);

                            Window parentWindow = Window.GetWindow(this);
                            if (parentWindow != null)
                            {
                                SectorForm.Left = parentWindow.Left + 300;
                                SectorForm.Top = parentWindow.Top + 300;
                            }

                            // Queued at ApplicationIdle, so each dialog opens after this method
                            // and Prepare_Grid_Lane have finished. Total_Sectors is only replaced
                            // if the dialog returns true.
                            this.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                if (SectorForm.ShowDialog() == true)
                                    drv.Driver.Total_Sectors = Convert.ToInt16(SectorForm.Sectors);
                            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);

                            drv.Driver.driverRaceStatus = DAT_Global.RaceStatus.EndRace;
                        }
                    }

                    // The interface picks the button state exactly as in the end-of-race case.
                    switch (DAT_Global.CurrentSetting.SelectedHwInterface) {
                    case DAT_Strings.usb:                        
                        Buttons_Connected();
                        break;
                    case DAT_Strings.ws:                        
                        Buttons_WaitDS();
                        break;
                    default:
                        Buttons_Connected();
                        break;
                    }
                    Prepare_Grid_Lane();
                    Stat.Update_Time(TimeSpan.FromSeconds(0), DAT_Global.CurrentSetting.Duration, DAT_Global.CurrentSetting.AlertLastSec);
                    break;
            

                // ------- Caso fine heat in entrata veicoli nei box
                case 2:
                // Codes 2 and 3 share the end-of-heat path, which opens the sector panel and later
                // the next start panel.
                case 3:
                    EnterSectors();
                    break;
            }
        }

        /// <summary>
        /// The interpreter gets no best lap time (MinValue) and an empty tag. UIupdate then
        /// switches on the RxState of the same transporter object.
        /// </summary>
        private void DSx00Tick (object sender, ENG_System.SysEventArgs e)
        {
            DAT_Global.SRSsys.Interpreter(e.RxData, DateTime.MinValue, string.Empty, Datatransporter.RxStates.TIMERACE, ThisRace);
            UIupdate(e.RxData);
        }

        /// <summary>
        /// Detaches both race handlers. Every path that leaves the race screen or opens a dialog
        /// that must not receive race data calls this first.
        /// </summary>
        public void ReleaseListener () 
        {
            DAT_Global.SRSsys.DataReady -= LocalDatareceived;
            DAT_Global.SRSsys.DSx00_tick -= DSx00Tick;
        }

        /// <summary>
        /// The heat entry for the lane counted from one supplies that driver's best lap on the lane
        /// and the driver's tag. Any exception, such as a lane with no heat entry, is caught, so
        /// that frame updates nothing, and "Local route" is printed in every case.
        /// </summary>
        private void LocalDatareceived(object sender, ENG_System.SysEventArgs e)
        {
            try
            {
                DAT_Global.SRSsys.Interpreter(e.RxData,
                                ThisRace.ThisRaceHeat
                                .Find(i => i.Lane == (e.RxData.RxLane - 1))
                                .Driver.Best_Laps[e.RxData.RxLane - 1], ThisRace.ThisRaceHeat
                                .Find(i => i.Lane == (e.RxData.RxLane - 1)).Driver.Tag, Datatransporter.RxStates.TIMERACE, ThisRace);

                UIupdate(e.RxData);
            }
            catch
            {
            }
            Console.WriteLine("Local route");
        }

        // Gestione comunicazione con NORRELIX_API e Datatransporter 
        public void UIupdate(Datatransporter tmpRx)
        {
            List<Object> driversInRace;

            switch (tmpRx.RxState)
            {
                //"Ready" -> inizializzazione luci
                #region case Ready
                case Datatransporter.RxStates.READY:
                    Stat.Update_Lamps(7, tmpRx.RxMessage);
					SemaphoreOverlay.Update_Lamps(7, tmpRx.RxMessage);
                    break;
                #endregion

                //"Go" -> luce verde fissa
                #region case Go
                case Datatransporter.RxStates.GO:
                    Stat.Update_Lamps(0, tmpRx.RxMessage);
					SemaphoreOverlay.Update_Lamps(0, tmpRx.RxMessage);
                    break;
                #endregion

                //"INITCOUNTDOWN" -> Se parte prima del count down rifaccio start
                #region case LostCountdown
                case Datatransporter.RxStates.INITCOUNTDOWN:
                    // Runs on the UI thread. If the label still reads Next, the previous manche
                    // ended without being advanced: with DS_forceNext the race is advanced first,
                    // otherwise a warning is shown and return leaves only this delegate, so the
                    // countdown is ignored.
                    Dispatcher.Invoke(new Action(delegate {   
                        // Non si parte, conto tutto il tempo previsto dalla gara
                        if (BTN_label.Content.ToString() == DAT_Strings.Next)
                        {
                            if (DAT_Global.CurrentSetting.DS_forceNext)
                            {
                                ContinueRace();
                            }
                            else
                            {
                                MessageBox.Show(DAT_Strings.noCountDown, DAT_Strings.errorLB, MessageBoxButton.OK, MessageBoxImage.Warning);
                                return;
                            }
                        }

                        // The message text is parsed as a 16-bit number for the lamp index, so a
                        // non-numeric message throws here.
                        Stat.Update_Lamps(Convert.ToInt16(tmpRx.RxMessage), tmpRx.RxMessage);
						SemaphoreOverlay.Update_Lamps(System.Convert.ToInt16(tmpRx.RxMessage), tmpRx.RxMessage);
                        // The global Duration is overwritten from the received time, so 00:03:00
                        // sets 180 s, and every later calculation using Duration uses the new
                        // value.
                        DAT_Global.CurrentSetting.Duration = (int)tmpRx.RxTime.TimeOfDay.TotalSeconds;
                        Stat.Update_Time(TimeSpan.FromSeconds(0), DAT_Global.CurrentSetting.Duration, DAT_Global.CurrentSetting.AlertLastSec);

                        // Already on the UI thread, so this nested Invoke runs at once. Elapsed
                        // shows "00:00" and remaining shows the full duration in brackets, and the
                        // two texts swap places when InvertElapsedRemaining is set.
                        Dispatcher.Invoke(() =>
                        {
                            if (DAT_Global.CurrentSetting.InvertElapsedRemaining)
                            {                                
                                TopBar_Time.Text = TimeSpan.FromSeconds(DAT_Global.CurrentSetting.Duration).ToString(@"mm\:ss");
                                TopBar_TimeInv.Text = "00:00";
                            }
                            else
                            {                                
                                TopBar_Time.Text = "00:00";
                                TopBar_TimeInv.Text = "(" + TimeSpan.FromSeconds(DAT_Global.CurrentSetting.Duration).ToString(@"mm\:ss") + ")";
                            }
                        });

                        DAT_Global.stato = DAT_Global.RaceStatus.Manche;
                    }), System.Windows.Threading.DispatcherPriority.Normal);
                    break;
                #endregion

                //"COUNTDOWN"
                #region case Count DOWN
                case Datatransporter.RxStates.COUNTDOWN:
                    // Each countdown step passes its number from the message as the lamp index.
                    Stat.Update_Lamps(Convert.ToInt16(tmpRx.RxMessage), tmpRx.RxMessage);
					SemaphoreOverlay.Update_Lamps(Convert.ToInt16(tmpRx.RxMessage), tmpRx.RxMessage);
                    break;
                #endregion

                // "FLAG" -> chequered flag
                #region case FLAG
                case Datatransporter.RxStates.FLAG:
                    // The flag sound plays on a background thread, so PlaySync blocks only that
                    // thread, and a missing or unreadable file is ignored.
                    var soundThread = new Thread(() =>
                        { 
                            Thread.CurrentThread.IsBackground = true;
                            try
                            {
                                using (var player = new SoundPlayer(DAT_Global.StdFolder + DAT_StdPath.DP + "flagFS.wav"))
                                { 
                                    player.PlaySync();   
                                }

                            }
                            catch
                            {
                            }
                        });
                    soundThread.Start(); 
                    break;
                #endregion

                // "END" -> fine gara
                #region case END
                case Datatransporter.RxStates.END:
                    // The clock is shown at the full duration. Parsing the TimeSpan text gives
                    // today's date at that time of day, so for 180 s "00:03:00" makes
                    // raceduration.TimeOfDay equal 3 minutes.
                    Stat.Update_Lamps(8, tmpRx.RxMessage);
					SemaphoreOverlay.Update_Lamps(8, tmpRx.RxMessage);
                    // Visualizzazione tempo residuo
                    var time = TimeSpan.FromSeconds(DAT_Global.CurrentSetting.Duration);

                    DAT_Global.raceduration = DateTime.Parse(time.ToString());
                    Stat.Update_Time(time, DAT_Global.CurrentSetting.Duration, DAT_Global.CurrentSetting.AlertLastSec);

                    // Runs on the UI thread, with the clock texts in the opposite arrangement to
                    // the countdown, opens the ranking panel and switches the button to Next.
                    this.Dispatcher.Invoke(() =>
                    {
                        if (DAT_Global.CurrentSetting.InvertElapsedRemaining)
                        {
                            TopBar_Time.Text = "00:00";
                            TopBar_TimeInv.Text = "(" + time.ToString(@"mm\:ss") + ")";
                        }
                        else
                        {
                            TopBar_Time.Text = time.ToString(@"mm\:ss");
                            TopBar_TimeInv.Text = "00:00";
                        }

                        ForceRankingPanelOpen();
                        Buttons_Next();
                    }, System.Windows.Threading.DispatcherPriority.Normal);

                    // EndManche makes later TIME messages take the final-ranking branch and is
                    // checked by PrepareNewSession.
                    DAT_Global.stato = DAT_Global.RaceStatus.EndManche;
                    DAT_Global.Log.Save_Race_Status(ThisFolderName, DAT_Global.LogName + "_STATUS.pdf", ThisRace.ThisRaceDrivers);
                    
                    // Caps the manche count at the lane count. The reference time is Duration ×
                    // that count + 1 s, so with 120 s at manche 3 of 4 it is 361 s, parsed from
                    // "00:06:01".
                    int upto = (DAT_Global.currManche > DAT_Global.CurrentSetting.RaceTrack.LaneNumber) ? DAT_Global.CurrentSetting.RaceTrack.LaneNumber : DAT_Global.currManche;
                    driversInRace = ThisRace.Update_Dynamic_Position (DateTime.Parse (TimeSpan.FromSeconds ((DAT_Global.CurrentSetting.Duration *upto) + 1).ToString ()));

                    RefreshRank(false, driversInRace);

                    // With auto-next enabled, the timer clicks Next after the configured delay.
                    if (DAT_Global.CurrentSetting.AutonextSec != 0)
                        AutoNext.Start();
                    break;
                #endregion

                // "TIME" aggiornamento lap time
                #region case TIME
                case Datatransporter.RxStates.TIME:
                    // Se sto calcolando la posizione devo lasciar perdere tutto
                    // Se l'ho terminato devo da capo calcolare, altrimento do precedenza alla gara 
                    if (ThisRace.CheckLapEdit())
                    {
                        // When CheckLapEdit returns true, the overall ranking, each lane's manche
                        // position counted from one and each lane control are recomputed, followed
                        // by the heat ranking.
                        upto = (DAT_Global.currManche > DAT_Global.CurrentSetting.RaceTrack.LaneNumber) ? DAT_Global.CurrentSetting.RaceTrack.LaneNumber : DAT_Global.currManche;
                        driversInRace = ThisRace.Update_Dynamic_Position(DateTime.Parse(TimeSpan.FromSeconds((DAT_Global.CurrentSetting.Duration * upto) + 1).ToString()));
                        RefreshRank(false, driversInRace);

                        for (int laneId = 0; laneId < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; laneId++) {
                            if (drv_UC[laneId].DrvPointer != null) {
                                int TmpID = (ThisRace.ThisRaceHeat.Find(i => i.Lane == laneId)).Driver.ID_Driver;
                                if (TmpID != DAT_Strings.NullId) {
                                    (ThisRace.ThisRaceHeat.Find(i => i.Lane == laneId)).Driver.ManchePos = ThisRace.UpdateManchePosition(TmpID) + 1;
                                    drv_UC[laneId].UpdateMancheRank(drv_UC[laneId].DrvPointer.ManchePos);
                                    drv_UC[laneId].Update(laneId, false, false, drv_UC[laneId].DrvPointer);
                                }
                            }
                        }

                        driversInRace = ThisRace.DynamicHeatRank();
                        RefreshHeatRank(false, driversInRace);
                    }

                    // While racing, every TIME message stores the elapsed time and saves the
                    // status PDF. With 180 s duration and 00:01:10 elapsed, the texts are "01:10"
                    // and "(01:50)", swapped when InvertElapsedRemaining is set.
                    if (DAT_Global.stato == DAT_Global.RaceStatus.Manche) {
                        DAT_Global.raceduration = tmpRx.RxTime;
                        Stat.Update_Time(tmpRx.RxTime.TimeOfDay, DAT_Global.CurrentSetting.Duration, DAT_Global.CurrentSetting.AlertLastSec);

                        this.Dispatcher.Invoke(() =>
                        {
                            if (DAT_Global.CurrentSetting.InvertElapsedRemaining)
                            {
                                TopBar_Time.Text = (TimeSpan.FromSeconds(DAT_Global.CurrentSetting.Duration) - tmpRx.RxTime.TimeOfDay).ToString(@"mm\:ss");
                                TopBar_TimeInv.Text = "(" + tmpRx.RxTime.ToString(@"mm\:ss") + ")";
                            }
                            else
                            {                                
                                TopBar_Time.Text = tmpRx.RxTime.ToString(@"mm\:ss");
                                TopBar_TimeInv.Text = "(" + (TimeSpan.FromSeconds(DAT_Global.CurrentSetting.Duration) - tmpRx.RxTime.TimeOfDay).ToString(@"mm\:ss") + ")";
                            }
                        });

                        DAT_Global.Log.Save_Race_Status(ThisFolderName, DAT_Global.LogName + "_STATUS.pdf", ThisRace.ThisRaceDrivers);
                    }

                    // TIME messages after the end recompute the final ranking with the same capped
                    // reference time and start the auto-next timer again.
                    if (DAT_Global.stato == DAT_Global.RaceStatus.EndManche)
                    {
                        upto = (DAT_Global.currManche > DAT_Global.CurrentSetting.RaceTrack.LaneNumber) ? DAT_Global.CurrentSetting.RaceTrack.LaneNumber : DAT_Global.currManche;
                        driversInRace = ThisRace.Update_Dynamic_Position(DateTime.Parse(TimeSpan.FromSeconds((DAT_Global.CurrentSetting.Duration * upto) + 1).ToString()));
                        RefreshRank(false, driversInRace);

                        if (DAT_Global.CurrentSetting.AutonextSec != 0)
                            AutoNext.Start();
                    }
                    break;
                #endregion

                // "LAPS" aggiornamento giri
                #region case LAPS
                case Datatransporter.RxStates.LAPS:
                // TmpId is the driver on the lane counted from one. Empty lanes are skipped
                // entirely.
                int elapsedLaps, TmpId = (ThisRace.ThisRaceHeat.Find(i => i.Lane == (tmpRx.RxLane - 1))).Driver.ID_Driver;
                if (TmpId != DAT_Strings.NullId)
                {
                    // The restored-race offset is added to the hardware count, so a driver
                    // restored at 12 laps whose hardware reports 3 is recorded with 15.
                    tmpRx.RxLaps += (ThisRace.ThisRaceHeat.Find(i => i.Lane == (tmpRx.RxLane - 1))).Driver.LapsForRestoredrace;
                    ThisRace.Update_Race(TmpId, tmpRx.RxLane, tmpRx.RxLaps, tmpRx.RxTime, tmpRx.RxBest);

                    // With UDP enabled, the lane, laps, formatted time and a 1 or 0 best-lap flag
                    // are broadcast through the UdpLAPmsg format.
                    if (DAT_Global.CurrentSetting.UseUDP)
                        DAT_Global.udp.SendString(string.Format(DAT_Strings.UdpLAPmsg, tmpRx.RxLane, tmpRx.RxLaps, DAT_Global.Log.PrintDatetime(tmpRx.RxTime), tmpRx.RxBest ? 1 : 0));

                    // The positions reported by the engine count from zero, so 1 is added for
                    // display.
                    ThisRace.ThisRaceHeat.Find(i => i.Lane == (tmpRx.RxLane - 1)).Driver.ManchePos = ThisRace.UpdateManchePosition(TmpId) + 1;

                    // One lap can reorder every lane, so all bound lane controls receive their
                    // manche rank again.
                    for (int laneId = 0; laneId < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; laneId++)
                    {
                        if (drv_UC[laneId].DrvPointer != null)
                            drv_UC[laneId].UpdateMancheRank(drv_UC[laneId].DrvPointer.ManchePos);
                    }

                    if (drv_UC[tmpRx.RxLane - 1].DrvPointer != null)
                    {
                        // A lap slower than 1.8 times the driver's average raises the trigger.
                        // With a 5.0 s average, a 9.1 s lap exceeds 9.0 s and sets it.
                        bool FearTrigger = false;
                        if (drv_UC[tmpRx.RxLane - 1].DrvPointer.newLapTimes[tmpRx.RxLane - 1].Last().TimeOfDay.TotalMilliseconds > (drv_UC[tmpRx.RxLane - 1].DrvPointer.averageTime.TimeOfDay.TotalMilliseconds * 1.8))
                        {
                            FearTrigger = true;
                        }

                        drv_UC[tmpRx.RxLane - 1].Update(tmpRx.RxLane - 1, tmpRx.RxBest, FearTrigger, drv_UC[tmpRx.RxLane - 1].DrvPointer);

                        // On USB, a tank below 35 percent sends a refill command. The count is
                        // ceil((100 - tank) / FuelRefillPercent), so 30 percent with a 20 percent
                        // refill gives ceil(3.5) = 4, sent as "004", with the projection as two
                        // digits.
                        double tankPerc = ThisRace.TankLevelCalc(drv_UC[tmpRx.RxLane - 1].DrvPointer, (tmpRx.RxLane - 1), DAT_Global.CurrentSetting.Duration * DAT_Global.CurrentSetting.RaceTrack.LaneNumber);
                        if (tankPerc < 35 && DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Strings.usb)
                        {
                            int refillCalculator = Convert.ToInt16(Math.Ceiling((100 - tankPerc) / DAT_Global.CurrentSetting.FuelRefillPercent));
                            DAT_Global.SRSsys.ComWrite(DAT_Strings.RefillCmd + tmpRx.RxLane + DAT_Strings.orderRF + drv_UC[tmpRx.RxLane - 1].DrvPointer.TankProjection.ToString("00") + DAT_Strings.cmdN + refillCalculator.ToString("000") + DAT_Strings.cmdStop);
                        }

                        drv_UC[tmpRx.RxLane - 1].UpdateGauge(drv_UC[tmpRx.RxLane - 1].DrvPointer.TankLevel, drv_UC[tmpRx.RxLane - 1].DrvPointer.PercentLastLap, drv_UC[tmpRx.RxLane - 1].DrvPointer.TankProjection);
                    }

                    // The manches the driver is behind the current one are turned into extra
                    // seconds. At manche 3, a driver with 2 manches and a 120 s duration gets 120
                    // s added to the last progressive time.
                    elapsedLaps = DAT_Global.currManche - ThisRace.ThisRaceHeat.Find(i => i.Lane == (tmpRx.RxLane - 1)).Driver.CurrentManches;
                    TimeSpan plusTime = TimeSpan.FromSeconds(elapsedLaps * DAT_Global.CurrentSetting.Duration);

                    driversInRace = ThisRace.Update_Dynamic_Position(ThisRace.ThisRaceHeat.Find(i => i.Lane == (tmpRx.RxLane - 1)).Driver.progrTime.Last() + plusTime);
                    RefreshRank(false, driversInRace);

                    driversInRace = ThisRace.DynamicHeatRank();
                    RefreshHeatRank(false, driversInRace);
                }
                break;
            #endregion

                // "REACTION" aggiornamento tempi di reazione
                #region case REACTION
                case Datatransporter.RxStates.REACTION:
                // Only a bound, occupied lane shows the driver's stored reaction time.
                if (drv_UC[tmpRx.RxLane - 1].DrvPointer != null && ThisRace.ThisRaceHeat.Find(i => i.Lane == (tmpRx.RxLane - 1)).Driver.ID_Driver != DAT_Strings.NullId)
                {
                    drv_UC[tmpRx.RxLane - 1].Reaction(drv_UC[tmpRx.RxLane - 1].DrvPointer.reactionTime);
                }
                break;
            #endregion

                // "PAUSE" aggiornamento stato off
                #region case PAUSE
                case Datatransporter.RxStates.PAUSE:
					// Opens the ranking panel. On ws, the button also shows Pause, because the
					// pause came from the hardware rather than from the button.
					if (DAT_Global.CurrentSetting.SelectedHwInterface == DAT_Strings.ws)
                        this.Dispatcher.Invoke(() => { ForceRankingPanelOpen(); Buttons_PauseDS(); }, System.Windows.Threading.DispatcherPriority.Normal);
                    else
                        this.Dispatcher.Invoke(() => ForceRankingPanelOpen(), System.Windows.Threading.DispatcherPriority.Normal);

                    Stat.Update_Lamps(6, tmpRx.RxMessage);
					SemaphoreOverlay.Update_Lamps(6, tmpRx.RxMessage);
                    break;
                #endregion

                // "ENDPAUSE" luci spente, fine messaggi PAUSE
                #region case ENDPAUSE
                case Datatransporter.RxStates.ENDPAUSE:
                    // The end of a pause resets the lamps to index 0, the same index used for GO.
                    Stat.Update_Lamps(0, tmpRx.RxMessage);
					SemaphoreOverlay.Update_Lamps(0, tmpRx.RxMessage);
                    break;
                #endregion

                // "ABORT" aggiornamento stato stop
                #region case ABORT
                case Datatransporter.RxStates.ABORT:
                    {
                        // The choice dialog runs on the application dispatcher. A selection of 0,
                        // returned when the dialog is not confirmed, leaves UIupdate without
                        // changes. 1 replays the last manche, and anything from 2 up shows the
                        // full ranking.
                        int selection = 0;

                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            var SectorForm = new frmSector();
                            SectorForm.SetName(DAT_Strings.abortLB, 0, -2);

                            Window parentWindow = Window.GetWindow(this);
                            SectorForm.Left = parentWindow.Left + 300;
                            SectorForm.Top = parentWindow.Top + 300;


                            if (SectorForm.ShowDialog() == true)
                                selection = SectorForm.SelectedOption();
                        });

                        // Nessun reset
                        if (selection == 0) return;

                        // REPLAY LAST LAP -----------------------------------------------------
                        else if (selection < 2)
                        {
                            // Each occupied lane's lap list keeps only its first entry. With 6
                            // entries, 5 are removed, Total_Laps drops by 5, and the last 5
                            // progressive times are removed.
                            for (int x = 0; x < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; x++)
                            {
                                var driver = ThisRace.ThisRaceHeat.Find(i => i.Lane == x).Driver;
                                if (driver.ID_Driver != DAT_Strings.NullId)
                                {
                                    int tmpAbort = driver.newLapTimes[x].Count;
                                    if (tmpAbort > 1)
                                    {
                                        tmpAbort--;
                                        driver.LapCorrections[x].Clear();
                                        driver.newLapTimes[x].RemoveRange(1, tmpAbort);
                                        driver.MancheLaps[x] = 0;
                                        driver.Best_Laps[x] = new DateTime(DateTime.MaxValue.Ticks);
                                        driver.Total_Laps -= tmpAbort;
                                        driver.ProjManche = 0;
                                        driver.AvgManche[x] = new DateTime(0);
                                        driver.progrTime.RemoveRange(driver.progrTime.Count - tmpAbort, tmpAbort);

                                        // The average is the last progressive time divided by
                                        // RealTotalLaps, and the projection is the total race time
                                        // divided by that average. 600000 ms at a 5000 ms average
                                        // projects 120 laps.
                                        if (driver.Total_Laps != 0)
                                        {
                                            double newAvg = (double)driver.progrTime.Last().TimeOfDay.Ticks / (double)driver.RealTotalLaps;
                                            driver.averageTime = new DateTime((long)newAvg);
                                            driver.ProjectionLaps = (int)(((double)DAT_Global.CurrentSetting.Duration * (double)DAT_Global.CurrentSetting.RaceTrack.LaneNumber * 1000) / driver.averageTime.TimeOfDay.TotalMilliseconds);
                                        }
                                        else
                                        {
                                            driver.averageTime = new DateTime(0);
                                            driver.ProjectionLaps = 0;
                                        }
                                    }
                                }
                            }

                            // The clock returns to zero and the lamps to index 7. The lanes and
                            // ranking are redrawn, and Connected lets the race be started again.
                            DAT_Global.raceduration = new DateTime(0);
                            Stat.Update_Time(TimeSpan.FromSeconds(0), DAT_Global.CurrentSetting.Duration, DAT_Global.CurrentSetting.AlertLastSec);
                            Stat.Update_Lamps(7, tmpRx.RxMessage);
							SemaphoreOverlay.Update_Lamps(7, tmpRx.RxMessage);

                            this.Dispatcher.Invoke(() => Prepare_Grid_Lane(), System.Windows.Threading.DispatcherPriority.Normal);
                            this.Dispatcher.Invoke(() => RefreshRank (false, ThisRace.ThisRaceDrivers.Cast <Object> ().ToList ()), System.Windows.Threading.DispatcherPriority.Normal);
                            DAT_Global.stato = DAT_Global.RaceStatus.Connected;
                        }

                        // VIEW FULL RANKING -----------------------------------------------------
                        else
                        {
                            // Mirrors the END handling with a saved status, EndManche, the capped
                            // reference ranking and the Next button, but without the top bar clock
                            // or auto-next.
                            Stat.Update_Lamps(8, tmpRx.RxMessage);
							SemaphoreOverlay.Update_Lamps(8, tmpRx.RxMessage);
                            DAT_Global.stato = DAT_Global.RaceStatus.EndManche;
                            DAT_Global.Log.Save_Race_Status(ThisFolderName, DAT_Global.LogName + "_STATUS.pdf", ThisRace.ThisRaceDrivers);

                            upto = (DAT_Global.currManche > DAT_Global.CurrentSetting.RaceTrack.LaneNumber) ? DAT_Global.CurrentSetting.RaceTrack.LaneNumber : DAT_Global.currManche;
                            driversInRace = ThisRace.Update_Dynamic_Position(DateTime.Parse(TimeSpan.FromSeconds((DAT_Global.CurrentSetting.Duration * upto) + 1).ToString()));

                            RefreshRank(false, driversInRace);
                            this.Dispatcher.Invoke(() => Buttons_Next(), System.Windows.Threading.DispatcherPriority.Normal);
                        }
                }
                break;
            #endregion

                // "REFILL" in caso di abort aggiorno nuovo valore fuel
                #region case REFILL
                case Datatransporter.RxStates.REFILL:
                    // After a refill message, the engine recomputes the lane's fuel from the
                    // refill percent and total race seconds, and the gauge is redrawn.
                    ThisRace.CalculateRefill(drv_UC[tmpRx.RxLane - 1].DrvPointer, DAT_Global.CurrentSetting.FuelRefillPercent, DAT_Global.CurrentSetting.Duration * DAT_Global.CurrentSetting.RaceTrack.LaneNumber);
                    drv_UC[tmpRx.RxLane - 1].UpdateGauge(drv_UC[tmpRx.RxLane - 1].DrvPointer.TankLevel, drv_UC[tmpRx.RxLane - 1].DrvPointer.PercentLastLap, drv_UC[tmpRx.RxLane - 1].DrvPointer.TankProjection);
                    break;
                #endregion

                //"PENALTY"
                #region case PENALTY
                case Datatransporter.RxStates.PENALTY:
                    // Penalty text goes only to the lane control named in the message.
                    drv_UC[tmpRx.RxLane - 1].PenaltyFlag(tmpRx.RxMessage);
                    break;
                    #endregion
            }
        }

        // Click next qualifying manche -> apre la prova successiva
        private void BTN_Next_Click(object sender, RoutedEventArgs e)
		{
			// The label text set by the Buttons_ methods decides the action. Pause and Restart
			// both call SysPause and differ only in the label they leave behind, and the waiting
			// label only warns that no connection is active.
			if (BTN_label.Content.ToString() == DAT_Strings.start)
				StartRace();
			else if (BTN_label.Content.ToString() == DAT_Strings.Next)
            {
                // The auto-next timer is stopped so it cannot click Next again after this manual
                // advance.
                AutoNext.Stop();
                ContinueRace(); 
            } else if (BTN_label.Content.ToString() == DAT_Strings.Pause) {
				DAT_Global.SRSsys.SysPause();
                ForceRankingPanelOpen();
                Buttons_Restart();
			} else if (BTN_label.Content.ToString() == DAT_Strings.Restart) {
				DAT_Global.SRSsys.SysPause();
				Buttons_Race();
			} else if (BTN_label.Content.ToString() == DAT_Strings.waitingAction) {
				MessageBox.Show(DAT_Strings.connectPlease, DAT_Strings.Connection, MessageBoxButton.OK, MessageBoxImage.Warning);
			}
		}

		/// <summary>
		/// Shutdown order: stop the auto timer and system timers, detach handlers, reset the race
		/// on the system side, close the child windows and daemon, reopen the standard log and
		/// close the host window.
		/// </summary>
		private void BTN_Close_Click(object sender, RoutedEventArgs e)
		{
            AutoNext.Stop();
			DAT_Global.SRSsys.StopTimers();
			ReleaseListener();
			DAT_Global.SRSsys.SysRestartRace();
			DAT_Global.RankForm_V2?.Close();
			NewAddLap?.Close();
			if (DAT_Global.RaceDaemon != null) {
				DAT_Global.RaceDaemon.Stop();
				DAT_Global.RaceDaemon.Dispose();
			}
            DAT_Global.Log.Init(DAT_Global.StdFolder + @"\", true);
			DAT_Global.Log.LogWrite(DAT_Strings.msg12_);
			Window.GetWindow(this).Close();
            GC.SuppressFinalize(this);			
		}
		
		/// <summary>
		/// Opens a fresh full ranking window with the capped reference time. The button stays
		/// disabled until Form_Dbg_Close runs, which keeps a single window open.
		/// </summary>
		private void BTN_FullRank_Click(object sender, RoutedEventArgs e)
		{
			DAT_Global.RankForm_V2 = new FRM_Panel_Rank_V2();
			DAT_Global.RankForm_V2.Init(DAT_Strings.rankingState);

			DAT_Global.RankForm_V2.Closed += Form_Dbg_Close;
            int upto = (DAT_Global.currManche > DAT_Global.CurrentSetting.RaceTrack.LaneNumber) ? DAT_Global.CurrentSetting.RaceTrack.LaneNumber : DAT_Global.currManche;
			List<object> driversInHeat = ThisRace.Update_Dynamic_Position(DateTime.Parse(TimeSpan.FromSeconds((DAT_Global.CurrentSetting.Duration * upto) + 1).ToString()));
			DAT_Global.RankForm_V2.RefreshRank(true, driversInHeat, null);
			DAT_Global.RankForm_V2.Show();

			BTN_Ran.IsEnabled = false;
		}

		// Click add lap/drivers
		private void BTN_Lap_Click(object sender, RoutedEventArgs e)
		{
			// Modeless edit window over the race drivers. The lap, main and warm-up buttons stay
			// disabled until Frm_PanAddLaps_Close runs.
			NewAddLap = new Win_V2_DriverEdit(ThisRace.ThisRaceDrivers, DAT_Global.CurrentSession);
			NewAddLap.Show();

			NewAddLap.Closed += Frm_PanAddLaps_Close;
			BTN_Lap.IsEnabled = BTN_Next.IsEnabled = false;
			BTN_WarmUp.IsEnabled = false;
		}

        private void SW_Power_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Sends the switch's current toggle state to the system power control.
            DAT_Global.SRSsys.TogglePower(SW_Power.Toggled1);
        }

        #region Buttons State Management		
		/// <summary>
		/// Each Buttons_ method sets the label text that BTN_Next_Click compares against, so these
		/// texts drive the button's behaviour.
		/// </summary>
		public void Buttons_Connected () {
            BTN_Next.IsEnabled = true;
            BTN_icon.Kind = MaterialDesignThemes.Wpf.PackIconKind.PlayArrowOutline;
            BTN_label.Content = DAT_Strings.start;
            BTN_Lap.IsEnabled = BTN_WarmUp.IsEnabled = true;
        }

		/// <summary>
		/// During a race, laps can't be edited and warm-up is off.
		/// </summary>
		private void Buttons_Race () {
            BTN_Next.IsEnabled = true;
            BTN_icon.Kind = MaterialDesignThemes.Wpf.PackIconKind.Pause;
            BTN_label.Content = DAT_Strings.Pause;
            BTN_Lap.IsEnabled = BTN_WarmUp.IsEnabled = false;
        }

		/// <summary>
		/// While paused, lap editing is allowed again but warm-up stays off.
		/// </summary>
		private void Buttons_Restart () {
            BTN_Next.IsEnabled = true;
            BTN_icon.Kind = MaterialDesignThemes.Wpf.PackIconKind.Pause;
            BTN_label.Content = DAT_Strings.Restart;
            BTN_Lap.IsEnabled = true;
            BTN_WarmUp.IsEnabled = false;
        }

		/// <summary>
		/// White text resets the grey set by Buttons_WaitDS.
		/// </summary>
		private void Buttons_Next () {
            BTN_Next.IsEnabled = true;
            BTN_icon.Kind = MaterialDesignThemes.Wpf.PackIconKind.TrackNext;
            BTN_label.Foreground = new SolidColorBrush(Colors.White);
            BTN_label.Content = DAT_Strings.Next;
            BTN_Lap.IsEnabled = true;
            BTN_WarmUp.IsEnabled = false;
        }

		/// <summary>
		/// Leaves the lap and warm-up buttons as they were and disables the power switch, which is
		/// also hidden for ws.
		/// </summary>
		public void Buttons_WaitDS () {
            BTN_Next.IsEnabled = false;
            BTN_icon.Kind = MaterialDesignThemes.Wpf.PackIconKind.PlayArrowOutline;
            BTN_label.Foreground = new SolidColorBrush(Colors.Gray);
            BTN_label.Content = DAT_Strings.waitingAction;
            SW_Power.IsEnabled = false;
        }

		/// <summary>
		/// Changes only the icon and label, and leaves the enabled state as it was.
		/// </summary>
		public void Buttons_PauseDS () {
            BTN_icon.Kind = MaterialDesignThemes.Wpf.PackIconKind.Pause;
            BTN_label.Content = DAT_Strings.Pause;
        }
        #endregion

        /// <summary>
        /// Stops auto-next and resets the race on the system side. Only USB and ws change the
        /// button state.
        /// </summary>
        private void BTN_Restart_Click(object sender, RoutedEventArgs e)
		{
            AutoNext.Stop();
            DAT_Global.SRSsys.SysRestartRace();

			switch (DAT_Global.CurrentSetting.SelectedHwInterface) {
				case DAT_Strings.usb:
					Buttons_Connected();
					break;
				case DAT_Strings.ws:
					Buttons_WaitDS();
					break;
			}
		}

        /// <summary>
        /// Hiding the ranking column shows the top bar overlay, which carries the clock and top
        /// three in its place.
        /// </summary>
        private void ToggleRankingPanel(object sender, MouseButtonEventArgs e)
        {
            if (isRankingPanelCollapsed)
            {
                RankColumn.Width = new GridLength(1, GridUnitType.Auto);
                RankViewbox.Visibility = Visibility.Visible;
                TopBarOverlay.Visibility = Visibility.Collapsed;
                isRankingPanelCollapsed = false;
            }
            else
            {
                RankColumn.Width = new GridLength(0);
                RankViewbox.Visibility = Visibility.Collapsed;
                TopBarOverlay.Visibility = Visibility.Visible;
                isRankingPanelCollapsed = true;
            }
        }

        /// <summary>
        /// One-way version of the toggle, used on manche end and pause so the ranking is always
        /// visible then.
        /// </summary>
        private void ForceRankingPanelOpen()
        {
            if (isRankingPanelCollapsed)
            {
                RankColumn.Width = new GridLength(1, GridUnitType.Auto);
                RankViewbox.Visibility = Visibility.Visible;
                TopBarOverlay.Visibility = Visibility.Collapsed;
                isRankingPanelCollapsed = false;
            }
        }        

        /// <summary>
        /// Clearing the global reference stops RefreshRank from pushing rows to the closed window.
        /// </summary>
        private void Form_Dbg_Close(object sender, EventArgs e)
		{            
            DAT_Global.RankForm_V2.Closed -= Form_Dbg_Close;
			DAT_Global.RankForm_V2 = null;
			BTN_Ran.IsEnabled = true;
		}

		/// <summary>
		/// The warm-up button is re-enabled only before the race has started.
		/// </summary>
		private void Frm_PanAddLaps_Close(object sender, EventArgs e)
		{
			BTN_Lap.IsEnabled = BTN_Next.IsEnabled = true;
            if (BTN_label.Content.ToString() == DAT_Strings.start) BTN_WarmUp.IsEnabled = true;
			// The best laps are rebuilt from the edited times. The first two entries of each lane
			// list are skipped, and times at or below the debounce are ignored, so Debounce 2
			// ignores laps up to 2000 ms. If nothing remains, the old best is kept.
			if (NewAddLap.Changed)
            {
                //Collaudo del tempo migliore
                int debounceMs = DAT_Global.CurrentSetting.Debounce * 1000;

                foreach (DAT_Driver_in_Race drv in ThisRace.ThisRaceDrivers)
                {
                    for (int y = 0; y < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; y++)
                    {
                        if (drv.newLapTimes[y].Count > 2) // Assicura esistenza di almeno un giro
                        {
                            DateTime tmpTime = drv.newLapTimes[y].Skip(2)
                                .Where(t => t.TimeOfDay.TotalMilliseconds > debounceMs)
                                .DefaultIfEmpty(DateTime.MaxValue)
                                .Min();
                            if (tmpTime != DateTime.MaxValue)
                                drv.Best_Laps[y] = tmpTime;
                        }
                    }
                }

                // The overall fastest is the smallest best lap across all drivers, or MaxValue
                // when there is none, which switches off the best marker in RefreshRank.
                DAT_Global.TheFastest = ThisRace.ThisRaceDrivers
                   .Where(d => d.Best_Laps.Any())
                   .Select(d => d.Best_Laps.Min())
                   .DefaultIfEmpty(DateTime.MaxValue)
                   .Min();

                // Salvataggio
                DAT_Global.Log.Save_Race_Status(ThisFolderName, DAT_StdPath.manualFix + DateTime.Now.ToString(@"yyyy-MM-dd_HH.mm") + DAT_StdPath.fileExt, ThisRace.ThisRaceDrivers);
			}
		}

        /// <summary>
        /// Queued with BeginInvoke, so callers on other threads don't wait and the list boxes are
        /// only touched on the UI thread.
        /// </summary>
        private void RefreshRank(bool contentInit, List<Object> tmp)
		{
            _ = this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Refresh live full ranking
                if (DAT_Global.RankForm_V2 != null && DAT_Global.RankForm_V2.IsLoaded)
                    DAT_Global.RankForm_V2.RefreshRank(contentInit, tmp, ThisRace.ThisRaceHeat);

                // Refresh integrated ranking
                int upto = (DAT_Global.currManche > DAT_Global.CurrentSetting.RaceTrack.LaneNumber) ? DAT_Global.CurrentSetting.RaceTrack.LaneNumber : DAT_Global.currManche;
                // The shown time adds the completed manches to the current elapsed time. With 120
                // s, manche 3 and 45 s elapsed, it shows 285 s as "04:45.000", and the hours form
                // is used from one hour.
                TimeSpan d = TimeSpan.FromSeconds((DAT_Global.CurrentSetting.Duration * (upto - 1)));

                DateTime p = DAT_Global.raceduration + d;
                if (p.TimeOfDay.Hours != 0)
                    LBL_Time.Content = p.TimeOfDay.ToString(@"hh\:mm\:ss\.fff");
                else LBL_Time.Content = p.TimeOfDay.ToString(@"mm\:ss\.fff");

              // List<T> raises no change notifications, so the same list is refilled and
              // Items.Refresh forces the redraw.
              StringRank.Clear();
              // Titolo
              RankItem TmpRankItem = new RankItem();
              TmpRankItem.Pos = DAT_Global.dict[DAT_Strings.Position].ToString();
              TmpRankItem.Name = DAT_Global.dict[DAT_Strings.Family].ToString();
              TmpRankItem.Delta = DAT_Global.dict[DAT_Strings.Delta].ToString();
              TmpRankItem.Heat = DAT_Global.dict[DAT_Strings.Heat].ToString();
              TmpRankItem.Laps = DAT_Global.dict[DAT_Strings.Laps].ToString();
              TmpRankItem.Prj = DAT_Global.dict[DAT_Strings.Projection].ToString();
              TmpRankItem.TheBest = DAT_Strings.noBest;
              TmpRankItem.CircleColor = DAT_Global.General.ChangeColor(DAT_Strings.Nil2, DAT_Global.CurrentSetting.Gradient);
              StringRank.Add(TmpRankItem);

              // Inserimento valori
              for (int driverId = 0; driverId < tmp.Count; driverId++)
              {
                RankItem TmpRankItem_ = new RankItem();
                DAT_Driver_in_Race tTmp = (DAT_Driver_in_Race)tmp[driverId];
                // Rows for the null driver id are skipped, but Pos still uses the loop index, so
                // positions count those skipped entries.
                if (tTmp.ID_Driver != DAT_Strings.NullId)
                {
                    // Sorting descending and taking the last item gives the driver's smallest best
                    // lap, which is compared by time of day with the overall fastest.
                    bool bestTime = DAT_Global.TheFastest != DateTime.MaxValue && tTmp.Best_Laps.OrderByDescending(i => i.TimeOfDay).Last().TimeOfDay == DAT_Global.TheFastest.TimeOfDay;
                    TmpRankItem_.Pos = (driverId + 1).ToString();
                    TmpRankItem_.Name = tTmp.Family + " " + tTmp.Name;
                    TmpRankItem_.Laps = tTmp.LapForRank.ToString();
                    // Shows the starting session, "°" and the starting lane counted from one, so
                    // session 2 and lane 0 give "2°1".
                    TmpRankItem_.Heat = tTmp.Starting_Session + "°" + (tTmp.Starting_Lane + 1).ToString();
                    TmpRankItem_.Prj = tTmp.ProjectionLaps + " " + tTmp.ProjectionSect;
                    TmpRankItem_.TheBest = bestTime ? DAT_Strings.yesBest : DAT_Strings.noBest;

                    // A non-zero lap distance is shown as a lap gap in the reference colour.
                    // Otherwise, the time gap is shown, coloured by whether the distance was
                    // reduced, except for the first row or an initial build.
                    if (tTmp.LapDistAll != 0)
                    {
                        TmpRankItem_.Delta = DAT_StdPath.marg + tTmp.LapDistAll.ToString() + DAT_StdPath.margLap;
                        TmpRankItem_.CircleColor = DAT_Global.General.ChangeColor(DAT_Strings.RankDistanceReference, DAT_Global.CurrentSetting.Gradient);
                    }
                    else
                    {
                        if (contentInit || driverId == 0)
                        {
                            TmpRankItem_.CircleColor = DAT_Global.General.ChangeColor(DAT_Strings.RankDistanceReference, DAT_Global.CurrentSetting.Gradient);
                        }
                        else if (tTmp.Distancerduced)
                        {
                            TmpRankItem_.CircleColor = DAT_Global.General.ChangeColor(DAT_Strings.RankDistanceMinore, DAT_Global.CurrentSetting.Gradient);
                        }
                        else
                        {
                            TmpRankItem_.CircleColor = DAT_Global.General.ChangeColor(DAT_Strings.RankDistanceMaggiore, DAT_Global.CurrentSetting.Gradient);
                        }
                        TmpRankItem_.Delta = DAT_StdPath.marg + DAT_Global.Log.PrintDatetime(tTmp.RankDelay);
                    }
                    StringRank.Add(TmpRankItem_);
                }
              }

						LBX_Rank.ItemsSource = StringRank;
						LBX_Rank.Items.Refresh();
					}));
		}


		/// <summary>
		/// Same header and colouring rules as RefreshRank, applied to heat entries. The laps shown
		/// are RealTotalLaps and the heat column shows the manche count. There is no projection,
		/// and the best marker stays off.
		/// </summary>
		private void RefreshHeatRank (bool contentInit, List<Object> tmp)
		{
            _ = this.Dispatcher.BeginInvoke(new Action(() =>
            {
               HeatRank.Clear();
               RankItem TmpRankItem = new RankItem();
               TmpRankItem.Pos = DAT_Global.dict[DAT_Strings.Position].ToString();
               TmpRankItem.Name = DAT_Global.dict[DAT_Strings.Family].ToString();
               TmpRankItem.Delta = DAT_Global.dict[DAT_Strings.Delta].ToString();
               TmpRankItem.Heat = DAT_Global.dict[DAT_Strings.Heat].ToString();
               TmpRankItem.Laps = DAT_Global.dict[DAT_Strings.Laps].ToString();
               TmpRankItem.Prj = DAT_Global.dict[DAT_Strings.Projection].ToString();
               TmpRankItem.TheBest = DAT_Strings.noBest;
               TmpRankItem.CircleColor = DAT_Global.General.ChangeColor(DAT_Strings.Nil2, DAT_Global.CurrentSetting.Gradient);
               HeatRank.Add(TmpRankItem);

               for (int driverId = 0; driverId < tmp.Count; driverId++)
               {
                 RankItem TmpRankItem_ = new RankItem();
                 DAT_Driver_in_Race tTmp = ((Heat)tmp[driverId]).Driver;
                 if (tTmp.ID_Driver != DAT_Strings.NullId)
                 {
                    bool bestTime = false;
                    TmpRankItem_.Pos = (driverId + 1).ToString();
                    TmpRankItem_.Name = tTmp.Family + " " + tTmp.Name;
                    TmpRankItem_.Laps = tTmp.RealTotalLaps.ToString();
                    TmpRankItem_.Heat = tTmp.CurrentManches.ToString();
                    TmpRankItem_.TheBest = bestTime ? DAT_Strings.yesBest : DAT_Strings.noBest;

                    if (tTmp.LapDistManche != 0)
                    {
                        TmpRankItem_.Delta = DAT_StdPath.marg + tTmp.LapDistManche.ToString() + DAT_StdPath.margLap;
                        TmpRankItem_.CircleColor = DAT_Global.General.ChangeColor(DAT_Strings.RankDistanceReference, DAT_Global.CurrentSetting.Gradient);
                    }
                    else
                    {
                        if (contentInit || driverId == 0)
                        {
                            TmpRankItem_.CircleColor = DAT_Global.General.ChangeColor(DAT_Strings.RankDistanceReference, DAT_Global.CurrentSetting.Gradient);
                        }
                        else if (tTmp.Distancerduced)
                        {
                            TmpRankItem_.CircleColor = DAT_Global.General.ChangeColor(DAT_Strings.RankDistanceMinore, DAT_Global.CurrentSetting.Gradient);
                        }
                        else
                        {
                            TmpRankItem_.CircleColor = DAT_Global.General.ChangeColor(DAT_Strings.RankDistanceMaggiore, DAT_Global.CurrentSetting.Gradient);
                        }
                        TmpRankItem_.Delta = DAT_StdPath.marg + DAT_Global.Log.PrintDatetime(tTmp.mancheDelay);
                    }
                    HeatRank.Add(TmpRankItem_);
                 }
               }

               LBX_RankHeat.ItemsSource = HeatRank;
               LBX_RankHeat.Items.Refresh();

               // Top3
               var top3 = HeatRank.Skip(1).Take(3).ToList();
               // Skip(1) drops the header row, so the top bar shows the first three driver rows.
               TopBar_Top3.ItemsSource = top3;
               TopBar_Top3.Items.Refresh();
            }));
		}

       // Works on both Maximized and Normal states
        private void Window_resize(object sender, RoutedEventArgs e)
        {
            // Toggles the host window between maximized and normal.
            Window parentWindow = Window.GetWindow(this);

            if (parentWindow.WindowState == WindowState.Maximized)
            {
                parentWindow.WindowState = WindowState.Normal;
                return;
            }
            parentWindow.WindowState = WindowState.Maximized;
        }

        private void Window_Iconize_Click(object sender, RoutedEventArgs e)
        {
            Window parentWindow = Window.GetWindow(this);
            parentWindow.WindowState = WindowState.Minimized;
        }

        #region Panel out
        /// <summary>
        /// Builds the pit-out panel: one sector control per heat entry, plus a ranked list of
        /// drivers not in the current heat. Confirming the dialog hands control to a new start
        /// panel for the next heat.
        /// </summary>
        private void EnterSectors()
        {
            // Creazione pannello sectors
            Frm_PanOut DriverFrm = new Frm_PanOut();
            DriverFrm.NextButton.Visibility = Visibility.Visible;

            foreach (Heat tHeat in ThisRace.ThisRaceHeat)
			{
                var TmpUC = new UC_V2_Sect();
                TmpUC.InitDrv(tHeat.Driver, tHeat.Lane, DAT_Global.CurrentSetting.RaceTrack.Sectors, false);

                DockPanel.SetDock(TmpUC, Dock.Top);
                DriverFrm.Init(DAT_Global.dict[DAT_Strings.innotherHeatDrvTitle].ToString(), TmpUC);
			}

            # region Auto-add driver for the next heat to #Out
            // Drivers already pushed via visualization of Sectors
            List<DAT_Driver_in_Race> drivers_list = new List<DAT_Driver_in_Race>();
            foreach (DAT_Driver_in_Race drv in ThisRace.ThisRaceDrivers)
            {
                // Drivers are matched by ID, so only those with no heat entry appear in the list.
                if (!ThisRace.ThisRaceHeat.Any(h => h.Driver.ID_Driver == drv.ID_Driver))
                {
                    drivers_list.Add(drv);
                }
            }

            // Same ordering call as the constructor, but with mode argument 0.
            drivers_list = DAT_Global.General.RankOrder (drivers_list, DAT_Global.CurrentSetting.RaceTrack.FinishLane, 0, DAT_Global.CurrentSetting.Duration * DAT_Global.CurrentSetting.RaceTrack.LaneNumber * 1000);
			DriverFrm.LBX_Rank.ItemsSource = drivers_list;
			#endregion            
            
            Window parentWindow = Window.GetWindow(this);
            if (parentWindow != null)
            {
                DriverFrm.Left = parentWindow.Left + 30;
                DriverFrm.Top = parentWindow.Top + 30;
            }

            // Shown at ApplicationIdle, after PrepareNextManche returns. A cancelled dialog leaves
            // this panel in place with its handlers attached.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Successivo
                if (DriverFrm.ShowDialog() == true)
                {
                    ReleaseListener();
                    var start = new Pan_V2_Start(ref Reference_Dock, Pan_V2_Start.PanelSet.FromNextHeat, ThisRace.ThisRaceDrivers, ThisRace.ThisRaceHeat);

                    // The handler is detached so this panel no longer reacts when the ranking
                    // window is closed later.
                    if (DAT_Global.RankForm_V2 != null) DAT_Global.RankForm_V2.Closed -= Form_Dbg_Close;
                    DAT_Global.SRSsys.ChangePanel(Reference_Dock, start);
                }
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
        #endregion		
	
		/// <summary>
		/// One row of either ranking list. The header row uses the same type, with dictionary
		/// labels in the text fields.
		/// </summary>
		private struct RankItem
		{
			public string Pos { get; set; }
			public string Name { get; set; }
			public string Laps { get; set; }
			public string Delta { get; set; }
			public string Heat { get; set; }
			public string Prj { get; set; }
			public string TheBest { get; set; } 
			public LinearGradientBrush CircleColor { get; set; }
		}

	}//class
}//namespace

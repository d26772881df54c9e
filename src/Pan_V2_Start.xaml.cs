/*
 * Race set-up panel. Home opens it as Race, to pick the drivers and go on to qualifying or straight
 * to the race, or as Relo, to reload a race status saved by ENG_Logger.Save_Race_Status;
 * qualifying (FromQual) and the race panel after a heat (FromNextHeat) open it with their drivers.
 * Race (as Race, in a category picked from the championship list) shows the race summary before
 * the first session, builds the heat of the next session with ENG_General.PrepareHeat and opens
 * Pan_V2_Race, or the final ranking once the last session is over; Reload rebuilds the saved heat with
 * PrepareReload and opens Pan_V2_Race on it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace NORRELIX
{
    /// <summary>
    /// Interaction logic for Pan_V2_Start.xaml
    /// </summary>
    public partial class Pan_V2_Start : UserControl
    {
        public enum PanelSet { Race, Relo, FromQual, FromNextHeat }

        /// <summary>
        /// Dock handed on to ChangePanel and to the panel that replaces this one.
        /// </summary>
        private DockPanel ParentDock;
        private readonly PanelSet Mode;
        /// <summary>
        /// Drivers of the whole race: picked here (Race), handed in (FromQual, FromNextHeat) or
        /// read from the saved race (Relo).
        /// </summary>
        private List<DAT_Driver_in_Race> RaceDrivers = new List<DAT_Driver_in_Race>();

        public Pan_V2_Start(ref DockPanel Parent_Dock, PanelSet set)
        {
            InitializeComponent();
            ParentDock = Parent_Dock;
            Mode = set;

            foreach (DAT_Driver drv in DAT_Global.ElencoDriver)
            {
                LsB_Elenco.Items.Add(drv);
            }
            TB_RaceName.Text = DateTime.Now.ToString("yyyyMMdd_HHmm");
            // The categories that Pan_V2_Champ keeps; with none picked the race keeps RaceCat.
            CBX_Cat.ItemsSource = DAT_Category.Load(DAT_Global.CurrentSetting.DriverFolder + "/Categories.cat");

            // Race picks the drivers, Relo only opens a saved race, and the other two go on with
            // the drivers handed in.
            Pick_Panel.Visibility = set == PanelSet.Race ? Visibility.Visible : Visibility.Collapsed;
            BTN_Qual.Visibility = Pick_Panel.Visibility;
            BTN_Reload.Visibility = set == PanelSet.Relo ? Visibility.Visible : Visibility.Collapsed;
            BTN_Race.Visibility = set == PanelSet.Relo ? Visibility.Collapsed : Visibility.Visible;
        }

        public Pan_V2_Start(ref DockPanel Parent_Dock, PanelSet set, List<DAT_Driver_in_Race> drivers, List<Heat> heats) : this(ref Parent_Dock, set)
        {
            RaceDrivers = drivers;
        }

        /// <summary>
        /// The race folder and the status files are named after the race, which starts with no
        /// fastest lap and no lap average, in the picked category.
        /// </summary>
        private void SetRaceName()
        {
            if (CBX_Cat.SelectedItem is DAT_Category cat) DAT_Global.CurrentSetting.RaceCat = cat;
            DAT_Global.FolderRace = TB_RaceName.Text;
            DAT_Global.LogName = TB_RaceName.Text;
            DAT_Global.RaceDay = DateTime.Now;
            DAT_Global.TheFastest = new DateTime(DateTime.MaxValue.Ticks);
            DAT_Global.RaceLapAve_ms = 0;
        }

        /// <summary>
        /// The selected database drivers as new race drivers, in the order they were picked.
        /// </summary>
        private List<DAT_Driver_in_Race> PickedDrivers()
        {
            List<DAT_Driver_in_Race> picked = new List<DAT_Driver_in_Race>();
            foreach (DAT_Driver drv in LsB_Elenco.SelectedItems)
            {
                DAT_Driver_in_Race selected = new DAT_Driver_in_Race();
                selected.Init();
                selected.ID_Driver = drv.ID;
                selected.Name = drv.First_Name;
                selected.Family = drv.Family_Name;
                picked.Add(selected);
            }
            return picked;
        }

        private void BTN_Qual_Click(object sender, RoutedEventArgs e)
        {
            SetRaceName();
            Pan_Qual Pan = new(ref ParentDock, PickedDrivers());
            DAT_Global.SRSsys.ChangePanel(ParentDock, Pan, this);
        }

        /// <summary>
        /// Without qualifying the picked drivers fill the sessions in pick order, LaneNumber a
        /// session with lanes from 0, as qualifying numbers them. Each click runs the next session;
        /// after the last one the final ranking opens.
        /// </summary>
        private void BTN_Race_Click(object sender, RoutedEventArgs e)
        {
            int lanes = DAT_Global.CurrentSetting.RaceTrack.LaneNumber;
            if (Mode == PanelSet.Race)
            {
                SetRaceName();
                RaceDrivers = PickedDrivers();
                for (int i = 0; i < RaceDrivers.Count; i++)
                {
                    RaceDrivers[i].Starting_Session = i / lanes + 1;
                    RaceDrivers[i].Starting_Lane = i % lanes;
                }
            }
            if (RaceDrivers.Count == 0 || !DAT_Global.General.ValidateRotation(DAT_Global.CurrentSetting.RaceTrack.LaneRotationSequence, lanes)) return;
            DAT_Global.totSession = RaceDrivers.Max(x => x.Starting_Session);
            // The race summary (which also reads the hardware configuration) comes before the first session.
            if (DAT_Global.CurrentSession == 0 && new Win_RaceSummaryModal(RaceDrivers, null) { Owner = Window.GetWindow(this) }.ShowDialog() != true) return;

            if (DAT_Global.CurrentSession < DAT_Global.totSession)
            {
                DAT_Global.CurrentSession += 1;
                List<Heat> RaceHeat = new List<Heat>();
                DAT_Global.General.PrepareHeat(RaceHeat, RaceDrivers, DAT_Global.CurrentSession, lanes, DAT_Global.CurrentSetting.RaceTrack.LaneRotationSequence);
                DAT_Global.currManche = 1;
                DAT_Global.totManches = RaceHeat.Count;
                DAT_Global.stato = DAT_Global.RaceStatus.Connected;
                Pan_V2_Race Pan = new(ref ParentDock, RaceDrivers, RaceHeat);
                DAT_Global.SRSsys.ChangePanel(ParentDock, Pan, this);
            }
            else
            {
                Pan_RaceFinal Pan = new(ref ParentDock, true, RaceDrivers);
                Pan.Update_FinalStanding(true);
                DAT_Global.SRSsys.ChangePanel(ParentDock, Pan, this);
            }
        }

        /// <summary>
        /// Opens a race status file, restores the race it names and resumes it at the saved heat,
        /// manche and elapsed manche time.
        /// </summary>
        private void BTN_Reload_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            if (Directory.Exists(DAT_Global.CurrentSetting.RootDirCategory))
            {
                dlg.InitialDirectory = DAT_Global.CurrentSetting.RootDirCategory;
            }
            if (dlg.ShowDialog() != true) return;

            DAT_Race race = new ENG_Serialization().LoadXML<DAT_Race>(dlg.FileName);
            DAT_Global.CurrentSetting.RaceCat = race.RaceCat;
            DAT_Global.CurrentSetting.RaceTrack = race.RaceTrack;
            DAT_Global.FolderRace = race.RaceFolder;
            DAT_Global.LogName = race.RaceFileName;
            DAT_Global.RaceDay = race.RaceDay;
            DAT_Global.TheFastest = race.TheFastest;
            DAT_Global.RaceLapAve_ms = race.RaceLapAve_ms;
            DAT_Global.CurrentSession = race.CurrentHeat;
            DAT_Global.currManche = race.CurrentManche;
            DAT_Global.raceduration = race.mancheLogTime;
            RaceDrivers = race.Driver_Data;

            List<Heat> RaceHeat = new List<Heat>();
            DAT_Global.General.PrepareReload(RaceHeat, RaceDrivers, DAT_Global.CurrentSession, race.RaceTrack.LaneNumber, race.RaceTrack.LaneRotationSequence);
            DAT_Global.totManches = RaceHeat.Count;
            DAT_Global.stato = DAT_Global.RaceStatus.Reloaded;
            Pan_V2_Race Pan = new(ref ParentDock, RaceDrivers, RaceHeat);
            DAT_Global.SRSsys.ChangePanel(ParentDock, Pan, this);
        }

        private void BTN_Close_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).Close();
        }
    }
}

/*
 * Holds the application's configuration as plain public properties that are saved to and loaded
 * from XML. Init fills in start-up defaults. GetHwCfg and GetAuxCfg overwrite the hardware-related
 * fields from semicolon-separated device replies. Each parser writes only the fields it reads and
 * leaves the rest as Init or the loaded file set them.
 */
using System.Collections.Generic;
using System.IO.Ports;
using System.Xml.Serialization;

namespace NORRELIX
{
    public class DAT_Setting
    {
        /// <summary>
        /// Interface names are kept as constants, which are static and so are not written to the
        /// settings XML.
        /// </summary>
        public const string NORRELIX = "NORRELIX";
        public const string DSx00 = "DSx00";
        public const string EzLap = "EasyLap";
        public const string SRSAUX = "NORRELIX_AUX";
        public const string BART = "BART";

        /// <summary>
        /// Init adds exactly this many entries to COM_LIST and to ModuleLanes, one for each index
        /// from 0 to 6.
        /// </summary>
        public const int MAXCOM = 7;
       
        public string Culture { get; set; }  // []
        public int VoiceSel { get; set; }        // []
        public int VoiceRate { get; set; }        // []
        public string TitleASD { get; set; }  // [o]
        public string ASD { get; set; }  // [o]
        public string DriverFolder { get; set; }  // [o]
        public string SelectedHwInterface { get; set; }  // [o]
        public List<int> ModuleLanes { get; set; }  // [o]
        public int DSmodLanes { get; set; }  // [o]
        public List<string> COM_LIST { get; set; }  // [o] []

        public string COM_BAUD { get; set; }    // [o] []
        public bool SRSAUXraw { get; set; }  // [o] []
        public bool SRSAUXconv { get; set; }  // [o] []

        /// <summary>
        /// Holds the native handle that ConnectEzLap opens. It is left out of the XML because a
        /// handle from an earlier run would mean nothing after a reload.
        /// </summary>
        [XmlIgnore]
        public nint EzLapPtr { get; set; } // []

        public string EZ_Baud { get; set; }    // [o] []

        public bool DS_wasPaused { get; set; }  // []
        public bool DS_forceNext { get; set; }  // []
        public string RootDirCategory { get; set; }  // [o]
        public int Duration { get; set; }  // [o]
        public int Debounce { get; set; }  // [o]
        public bool ReleSettings { get; set; } // [o]
        public bool SensorLevel { get; set; }  // [o]
        public bool BuzzerOnOff { get; set; }  // [o]
        public string FwVersion { get; set; }  // [o]
        public string HwVersion { get; set; }  // [o]
        public bool UseWebDaemon { get; set; }  // []
        public int DaemonRefresh { get; set; }  // []

        
        public int Penalty { get; set; }  // [o]
        public int TimeOut { get; set; }  // [o]
        public bool AuxNoNc { get; set; }  // [o]
        public int BausNORRELIXAux { get; set; }  // [o]
        public int AuxBridgeBaud { get; set; }  // [o]
        public string FwVerAux { get; set; }  // [o]
        public string HwVerAux { get; set; }  // [o]

        public int PracticeDur { get; set; }  // [o]
        public int PauseRotationTime { get; set; }  // []
        public int AveLaps { get; set; }  // [o]
        public int QualDur { get; set; }  // [o]
        public int WarmUpLaps { get; set; }          // [o]
        public int WarmUpDuration { get; set; }      // [o]
        /// <summary>
        /// This is the stored form of the warm-up mode. WarmUpIsLapsMode below only derives from
        /// it.
        /// </summary>
        public bool WarmUpIsTimeMode { get; set; }  // toggle between laps/time modes
        
        // Legacy support (for backward compatibility)
        [XmlIgnore]
        public bool WarmUpIsLapsMode 
        { 
            // Returns the inverse of WarmUpIsTimeMode, so the two views can never disagree, and
            // only one of them is persisted.
            get { return !WarmUpIsTimeMode; }
            // For example, setting laps mode to true stores WarmUpIsTimeMode as false.
            set { WarmUpIsTimeMode = !value; }
        }

        public int BestBeepDuration { get; set; }           // duration in ms for best lap beep
        public int LapBeepDuration { get; set; }            // duration in ms for regular lap beep

        public int CountdownBeepDuration { get; set; }      // duration in ms for the countdown beeps

        public bool UseFuelSimulation { get; set; }
        public int FuelLapWeight { get; set; }
        public int FuelPerRace { get; set; }
        public int FuelRefillPercent { get; set; }


        public string SwRev { get; set; }  // [o]
        public int AutoRotationTime { get; set; }  // [o]
        public bool PowerRotation { get; set; } // [o]
        public int maxTurns { get; set; }

        public bool NORRELIX2RaceOriz { get; set; }  // []
        public bool NORRELIX2RaceVert { get; set; }  // []
        public bool NORRELIX2RaceX { get; set; }    // []
        public bool PractSave { get; set; }   // []

        public int Gradient { get; set; }     // []
        public bool ConfirmClose { get; set; }  // []
        public bool InvertElapsedRemaining { get; set; }  // []
       
        public bool LogIn { get; set; } // []
        public bool ResetOnChange { get; set; }  // []

        public bool ViewGauge { get; set; }  // []
        public bool ViewBBest { get; set; }  // []
        public bool ViewPrjM { get; set; }  // []
        public bool UseSectorGap { get; set; }  // []
        public bool ExcludeFirstLapBest { get; set; }  // []
        public int AlertLastSec { get; set; }  // []
        public bool ShowTeam { get; set; }  // []
        public bool ShowCar { get; set; }  // []
        public bool ShowLanes { get; set; }  // []
        public bool ShowTQual { get; set; }  // []
        public bool ShowExtra { get; set; }  // []
        public bool ShowTime { get; set; }  // []
        public bool ShowDetails { get; set; }  // []
        public int AutonextSec { get; set; }  // []
        public bool UseUDP { get; set; }  // []
        public string UDPAddress { get; set; }  // []
        public DAT_Track RaceTrack { get; set; }  // []

        public DAT_Category RaceCat { get; set; }  // []
        public int DefCreationMode { get; set; }  // 0 is toggle, 1 simple category, 2 StdRace
        
        public bool IsEndurance { get; set; }  // [o]
        public bool SemaforeLables { get; set; }  // []
        public bool LanesViewAutoDivision { get; set; }  // []
        public int LanesViewCols { get; set; }  // []
        public bool PractLanesViewAutoDivision { get; set; }  // []
        public int PractLanesViewCols { get; set; }  // []

        /// <summary>
        /// Assigns defaults to most properties. Those it skips keep the type default of 0, false or
        /// null, for example TimeOut, UseSectorGap and ExcludeFirstLapBest. It replaces both lists
        /// with new ones, so any earlier content is discarded.
        /// </summary>
        public void Init()
        {
            DriverFolder = string.Empty;
            SelectedHwInterface = string.Empty;
            Duration = 180;
            Debounce = 1;
            ReleSettings = false;
            SensorLevel = false;
            BuzzerOnOff = true;
            // Version strings start from bundled resource values until GetHwCfg or GetAuxCfg
            // replace them with values reported by the device.
            FwVersion = Properties.Resources.VERSION;
            HwVersion = Properties.Resources.HW_VERS;
            AuxNoNc = false;
            BausNORRELIXAux = 115200;
            AuxBridgeBaud = 57600;
            FwVerAux = Properties.Resources.VERSION;
            HwVerAux = Properties.Resources.HW_VERS;
            Penalty = 0;
            PracticeDur = 0;
            PauseRotationTime = 0;
            QualDur = 0;
            AveLaps = 0;
            WarmUpLaps = 10;
            WarmUpDuration = 60;
            WarmUpIsTimeMode = true; // default to time mode
            BestBeepDuration = 0; // default 
            LapBeepDuration = 0; // default
            CountdownBeepDuration = 0; // default
            DS_wasPaused = false;
            DS_forceNext = true;
            TitleASD = Properties.Resources.NO_DATA;
            ASD = Properties.Resources.NO_ASD;
            SwRev = Properties.Resources.NO_DATA;            
            UseFuelSimulation = false;
            FuelLapWeight = 0;
            FuelPerRace = 1;
            FuelRefillPercent = 20;
            AutoRotationTime = 15;
            SRSAUXraw = false;
            SRSAUXconv = false;
            maxTurns = 0; // = none
            PowerRotation = true;
            VoiceSel = 0;
            VoiceRate = 0;
            Culture = Properties.Resources.CULTURE;
            COM_LIST = new List<string>();
            ModuleLanes = new List<int>();

            // Fills both lists in step, so index i of COM_LIST and index i of ModuleLanes describe
            // the same slot. With MAXCOM at 7, this gives seven "none" ports, each with 2 lanes.
            for (int i = 0; i < MAXCOM; i++)
            {
                COM_LIST.Add(Properties.Resources.STR_NONE);
                ModuleLanes.Add(2);
            }
            DSmodLanes = 1;
            COM_BAUD = Properties.Resources.NO_DATA;
            EZ_Baud = Properties.Resources.NO_DATA;
            RootDirCategory = Properties.Resources.NO_DATA;
            NORRELIX2RaceOriz = true;
            NORRELIX2RaceVert = false;
            NORRELIX2RaceX = false;
            PractSave = true;
            Gradient = 100;
            ConfirmClose = true;
            InvertElapsedRemaining = false;
            LogIn = false;
            UseWebDaemon = false;
            DaemonRefresh = 1;
            ResetOnChange = true;
            ViewGauge = true;
            ViewBBest = true;
            ViewPrjM = true;
            AlertLastSec = 0;
            ShowTeam = false;
            ShowCar = false;
            ShowLanes = false;
            ShowTQual = false;
            ShowExtra = false;
            ShowTime = false;
            ShowDetails = true;
            AutonextSec = 0;
            UseUDP = false;
            UDPAddress = "255.255.255.255";
            // Creates a new track and a new category so RaceTrack and RaceCat are never null after
            // Init.
            RaceTrack = new DAT_Track();
            RaceCat = new DAT_Category();
            DefCreationMode = 0;
            IsEndurance = false;
            SemaforeLables = true;
            LanesViewAutoDivision = true;
            LanesViewCols = 1;
            PractLanesViewAutoDivision = true;
            PractLanesViewCols = 1;
        }

        /// <summary>
        /// Expects at least eight ';'-separated fields. Fewer fields throw
        /// IndexOutOfRangeException, text that is not numeric throws FormatException, and null
        /// input throws NullReferenceException. There is no catch here, so each of these reaches
        /// the caller.
        /// </summary>
        public void GetHwCfg(string answ)
        {

            string[] str = answ.Split(';');

            // short.Parse limits each value to -32768..32767 before it is widened to int, so
            // "70000" throws OverflowException.
            Duration = short.Parse(str[0]);
            Debounce = short.Parse(str[1]);
            // Field 3 feeds ReleSettings and field 2 feeds SensorLevel. Each flag becomes true
            // only when its field matches the OFF resource exactly; any other text gives false.
            ReleSettings = str[3] == Properties.Resources.OFF;
            SensorLevel = str[2] == Properties.Resources.OFF;
            BuzzerOnOff = str[4] == Properties.Resources.OFF;
            Penalty = short.Parse(str[5]);
            TimeOut = short.Parse(str[6]);
            FwVersion = str[7];
            // The ninth field is optional. For example, "180;1;a;b;c;0;5;v1" sets Duration 180,
            // Debounce 1, Penalty 0, TimeOut 5 and FwVersion "v1", and leaves HwVersion unchanged.
            if(str.Length > 8)
            { 
                HwVersion = str[8];            
            }
        }

        /// <summary>
        /// Needs at least five ';'-separated fields. An exception is swallowed by the catch, so
        /// fields assigned before the failing one keep their new values and later fields keep their
        /// old ones.
        /// </summary>
        public void GetAuxCfg(string answ)
        {
            try
            {
                string[] str = answ.Split(';');

                int protocol = short.Parse(str[0]);
                // Only the exact value 111 sets AuxNoNc; any other number clears it.
                if (protocol == 111)
                {
                    AuxNoNc = true;
                }
                else
                {
                    AuxNoNc = false;
                }

                // The second field selects the mode pair: 0 clears both flags, 1 sets raw only and
                // 2 sets conv only. Any other value, such as 7 or -1, falls to the default and
                // behaves like 2. At most one flag ends up true.
                protocol = short.Parse(str[1]);
                switch (protocol)
                {
                    case 0: // toro
                        {
                            SRSAUXraw = false;
                            SRSAUXconv = false;
                        }
                        break;
                    case 1: // raw
                        {
                            SRSAUXraw = true;
                            SRSAUXconv = false;
                        }
                        break;
                    case 2: // converted
                        {
                            SRSAUXraw = false;
                            SRSAUXconv = true;
                        }
                        break;
                    default: // default esteso
                        {
                            SRSAUXraw = false; // false
                            SRSAUXconv = true; // true
                        }
                        break;
                }
                // The third field is the bridge baud rate and the fourth the aux baud rate. Both
                // use int.Parse, so they accept the full int range, unlike the short fields.
                AuxBridgeBaud = int.Parse(str[2]);
                BausNORRELIXAux = int.Parse(str[3]);
                FwVerAux = str[4];
                // The sixth field is optional. When it is missing, HwVerAux keeps its previous
                // value.
                if (str.Length > 5)
                {
                    HwVerAux = str[5];
                }
            }
            catch       // crash on empty input
            { }

        }
    }
}

/*
 * Holds process-wide static state shared across the program: the loaded driver, team and car
 * lists, registration data, engine and logger instances, the current setting, the race status and
 * its counters, and a few UI element references. Callers read and write these fields directly, and
 * other classes such as DAT_Driver_in_Race depend on CurrentSetting and Log being set.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace NORRELIX
{
    public static partial class DAT_Global
    {
        public static ResourceDictionary  dict;
        public const double MISSINGTHS = 1.8;
        /// <summary>
        /// A value type with two text columns and a row brush; being a struct, it is copied on
        /// assignment.
        /// </summary>
        public struct LbxItem
        {
            public string Column1 { get; set; }
            public string Column2 { get; set; }
            public Brush RowBrush { get; set; }
        }
        /// <summary>
        /// Used both for the global status in stato and for each driver, whose Init and Reset put
        /// it back to New.
        /// </summary>
        public enum RaceStatus
        {
            New, 
            Initial,
            Connected,
            Manche,
            EndManche,
            EndHeat,
            EndRace,
            Reloaded
        };
        public enum RaceType
        {
            Slot,
            Rc
        };

        public static List<DAT_Driver> ElencoDriver;                // the drivers list

        public static List<DAT_Team> TeamList;                      // the teams list
        public static DAT_Car ElencoCar;                            // the Car list
        public static DAT_Registration RegData;                     // the Registration
        public static ENG_System SRSsys;

        public static Pan_Home P_Home;

        public static List<string> availableLang = new List<string>();          // the available languages
        public static List<string> availableVoice = new List<string>();          // the available voices
        /// <summary>
        /// Log is created eagerly, so the logger null checks in DAT_Driver_in_Race only matter if
        /// it is later set to null.
        /// </summary>
        public static ENG_Logger Log = new ENG_Logger();                    // the logger
        public static ENG_General General = new ENG_General();
        public static WebDaemon RaceDaemon = new WebDaemon();

        public static FRM_Panel_Rank_V2 RankForm_V2;

        public static ENG_UDPBroadcast udp = new ENG_UDPBroadcast();                    // The UDP broadcast engine

        public static string StdFolder = string.Empty;              // The folder for file with the standard languages

        /// <summary>
        /// Returns the fallback when the key is absent or the resource is not a SolidColorBrush;
        /// because the fallback defaults to null, callers can still get null. Application.Current
        /// must exist.
        /// </summary>
        public static SolidColorBrush GetBrushSafe(string key, SolidColorBrush fallback = null)
        {
            if (Application.Current.Resources.Contains(key))
                return Application.Current.Resources[key] as SolidColorBrush ?? fallback;
            return fallback;
        }

        // Variabili globali per la gara corrente
        public static RaceStatus stato = RaceStatus.New;                         // enum for the process execution status

        public static RaceType Race = RaceType.Slot;        // enum to specify the type of racing

        /// <summary>
        /// Created with defaults at load; its RaceTrack.LaneNumber sizes the per-lane lists in each
        /// driver's Init, Reset and Check.
        /// </summary>
        public static DAT_Setting CurrentSetting = new DAT_Setting();                     // Current Program Setting

        public static int CurrentSession = 0;                                             // Indicates the current race session (Manche Classifica)

        public static int currManche = 0;
        public static int totManches = 0;
        public static int totSession = 0;        

        /// <summary>
        /// Seeded with DateTime.MaxValue so the first real lap is faster than it.
        /// </summary>
        public static DateTime TheFastest = new DateTime(DateTime.MaxValue.Ticks);

        public static int PractTurns = 0;
        public static bool PracticeRunning = false;

        public static int LaneForQual = 1;
        public static double RaceLapAve_ms = 0;

        public static string LogName = string.Empty;
        public static string FolderRace = string.Empty;
        public static DateTime RaceDay = DateTime.Now;
        public static DateTime raceduration;
        public static bool curr_race_valid;

        public static Grid NORRELIXTitle;
        public static PackIcon ConnIco;
        public static PackIcon NumIco;
    }
}

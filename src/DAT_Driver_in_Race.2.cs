/*
 * Holds the per-driver state of a race and the static globals it relies on. Init and Reset size
 * every per-lane list from DAT_Global.CurrentSetting.RaceTrack.LaneNumber, so that setting must be
 * loaded before a driver is initialised or reset. Lap corrections are kept as per-manche lists of
 * LapCorrection records. Two XML-facing properties and two private lists carry the older
 * per-manche add and subtract totals, and SyncLegacyCorrections turns those totals into records
 * after loading. Check fills in lists that a loaded driver lacks, and RealTotalLaps combines
 * counted laps, corrections and laps from an earlier race.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml.Serialization;
using static NORRELIX.DAT_Global;

namespace NORRELIX
{
    /// <summary>
    /// Marked [Serializable] so that DeepClone's BinaryFormatter round trip works; every type
    /// reachable from its fields, such as LapCorrection, must be serializable as well or
    /// serialization throws.
    /// </summary>
    [Serializable]
    public class DAT_Driver_in_Race
    {
        public DateTime residualTime;
        public DateTime averageTime;
        public DateTime timeForRank;
        public DateTime RankDelay;
        public DateTime mancheDelay;
        public DateTime reactionTime;
        public int ID_Driver { get; set; }
        public string Name { get; set; }
        public string Family { get; set; }
        public string Team { get; set; }
        public string ASDname { get; set; }
        public string Car { get; set; }
        public string CarMaker { get; set; }
        public string Motor { get; set; }
        public string MotorMount { get; set; }
        public string AntWheels { get; set; }
        public string PostWheels { get; set; }
        public int Pignon { get; set; }
        public int Crown { get; set; }
        public string Pickup { get; set; }
        public string Axel { get; set; }
        public string Tag { get; set; }
        public int Total_Laps { get; set; }
        public int PrevRaceLaps { get; set; }


        public int Total_Sectors { get; set; }
        public int Starting_Session { get; set; }
        public int Starting_Lane { get; set; }
        public int CurrentManches { get; set; }
        public int Tqual { get; set; }
        public int LapForRank { get; set; }
        public int LapDistManche { get; set; }
        public int LapDistAll { get; set; }
        public bool Distancerduced { get; set; }
        public int ManchePos { get; set; }
        public int RankPos { get; set; }
        public RaceStatus driverRaceStatus;
        public int FinalRankPoints { get; set; }
        public int ExtraPoints { get; set; }
        public int ProjectionLaps { get; set; }
        public int ProjectionSect { get; set; }
        public int ProjManche { get; set; }

        /// <summary>
        /// One entry per lane. Init and Reset seed each entry with DateTime.MaxValue ticks, so any
        /// real lap time compares lower.
        /// </summary>
        public List<DateTime> Best_Laps = new List<DateTime>();
        public List<DateTime> progrTime = new List<DateTime>();
        /// <summary>
        /// Per-lane lists of lap times, each starting with a single zero entry; this is why Check
        /// takes Count - 1 as the number of laps done on a lane.
        /// </summary>
        public List<List<DateTime>> newLapTimes = new List<List<DateTime>>();
        public List<DateTime> progTmanche = new List<DateTime>();
        public List<DateTime> AvgManche = new List<DateTime>();
        /// <summary>
        /// Per-manche lists of lap adjustments: a positive LapsDelta adds laps and a negative one
        /// removes them. The summed deltas feed RealTotalLaps and the four ManchesAdd/Sub
        /// properties.
        /// </summary>
        public List<List<LapCorrection>> LapCorrections = new List<List<LapCorrection>>();

        /// <summary>
        /// Legacy per-manche totals filled by the XML setters; they are read back only while
        /// LapCorrections holds no records.
        /// </summary>
        private List<int> _manchesAddLaps = new List<int>();
        private List<int> _manchesSubLaps = new List<int>();
        public List<int> MancheLaps = new List<int>();
        public List<string> TeamDrivers = new List<string>();
        public List<int> DriversIndex = new List<int>();

        public double TankLevel { get; set; }
        public double PercentLastLap { get; set; }
        public int TankProjection { get; set; }
        public int LapsForRestoredrace { get; set; }
        public int LapToSum { get; set; }
        public int LapToSub { get; set; }

        /// <summary>
        /// Retrocompatibility: this is only returned for XML file.
        /// </summary>
        [XmlArray("ManchesAddLaps")]
        public List<int> SerializedManchesAddLaps
        {
            get
            {
                // Once any manche has a correction record, the totals are rebuilt from the
                // records. For example, deltas +2, -1 and +1 in manche 0 and none in manche 1 give
                // [3, 0]. Otherwise the stored legacy list is returned, created empty if it is
                // null.
                if (LapCorrections != null)
                {
                    // Sum up records
                    if (LapCorrections.Any(list => list.Any()))
                    {
                        return LapCorrections
                            .Select(manche => manche.Where(c => c.LapsDelta > 0).Sum(c => c.LapsDelta))
                            .ToList();
                    }
                }
                // Return legacy values
                return _manchesAddLaps ?? (_manchesAddLaps = new List<int>());
            }
            // Only stores the legacy list; LapCorrections gets matching records only when
            // SyncLegacyCorrections runs afterwards.
            set
            {
                _manchesAddLaps = value;
            }
        }
        /// <summary>
        /// New dynamic calculated structure. This won't be serialized in file.
        /// </summary>
        [XmlIgnore]
        public List<int> ManchesAddLaps
        {
            get
            {
                if (LapCorrections != null)
                {
                    // Same positive-delta totals as the serialized form, but padded with zeros to
                    // at least 8 manches and with no fallback to the legacy list. A fresh list is
                    // built on each read, so adding to the returned list changes nothing stored.
                    var ret = LapCorrections
                        .Select(manche => manche.Where(c => c.LapsDelta > 0).Sum(c => c.LapsDelta))
                        .ToList();
                    while (ret.Count < 8) ret.Add(0);
                    return ret;
                }
                // Return empty
                return new List<int> { 0, 0, 0, 0, 0, 0, 0, 0 };
            }
            // Assignments are discarded because the value is always derived from LapCorrections.
            set
            {
            }
        }

        /// <summary>
        /// Retrocompatibility: this is only returned for XML file.
        /// </summary>
        [XmlArray("ManchesSubLaps")]
        public List<int> SerializedManchesSubLaps
        {
            get
            {
                if (LapCorrections != null)
                {
                    // Sum up records
                    if (LapCorrections.Any(list => list.Any()))
                    {
                        // Negative deltas are summed as positive magnitudes, so deltas -2 and -1
                        // in one manche give 3.
                        return LapCorrections
                            .Select(manche => manche.Where(c => c.LapsDelta < 0).Sum(c => Math.Abs(c.LapsDelta)))
                            .ToList();
                    }
                }
                // Return legacy values
                return _manchesSubLaps ?? (_manchesSubLaps = new List<int>());
            }
            set
            {
                _manchesSubLaps = value;
            }
        }
        /// <summary>
        /// New dynamic calculated structure. This won't be serialized in file.
        /// </summary>
        [XmlIgnore]
        public List<int> ManchesSubLaps
        {
            get
            {
                if (LapCorrections != null)
                {
                    var ret = LapCorrections
                        .Select(manche => manche.Where(c => c.LapsDelta < 0).Sum(c => Math.Abs(c.LapsDelta)))
                        .ToList();
                    while (ret.Count < 8) ret.Add(0);
                    return ret;
                }
                // Return empty
                return new List<int> { 0, 0, 0, 0, 0, 0, 0, 0 };
            }
            set
            {
            }
        }

        /// <summary>
        /// Converts the legacy add and subtract totals into LapCorrection records, but only when no
        /// manche holds a record yet. Records already present are never overwritten, and a second
        /// call changes nothing. The method always leaves at least 8 manche lists.
        /// </summary>
        public void SyncLegacyCorrections()
        {
            if (LapCorrections == null)
            {
                LapCorrections = new List<List<LapCorrection>>();
            }

            if (!LapCorrections.Any(list => list.Any()))
            {
                // Covers the longer of the two legacy lists, with a floor of 8; for example, 3 add
                // entries and 10 sub entries give 10 manches.
                int mancheLength = Math.Max(_manchesAddLaps?.Count ?? 0, _manchesSubLaps?.Count ?? 0);
                if (mancheLength < 8) mancheLength = 8;

                while (LapCorrections.Count < mancheLength)
                {
                    LapCorrections.Add(new List<LapCorrection>());
                }

                for (int i = 0; i < mancheLength; i++)
                {
                    int add = (_manchesAddLaps != null && _manchesAddLaps.Count > i) ? _manchesAddLaps[i] : 0;
                    int sub = (_manchesSubLaps != null && _manchesSubLaps.Count > i) ? _manchesSubLaps[i] : 0;

                    // DateTime.MinValue is the timestamp given to records built from legacy
                    // totals, as the two lines below show.
                    LapCorrections[i].RemoveAll(c => c.Timestamp == DateTime.MinValue);

                    // Each non-zero total becomes one record, so add 2 and sub 3 yield +2 and -3.
                    // Math.Abs keeps the sign right even if a stored total is negative.
                    if (add != 0) LapCorrections[i].Add(new LapCorrection(DateTime.MinValue, Math.Abs(add)));
                    if (sub != 0) LapCorrections[i].Add(new LapCorrection(DateTime.MinValue, -Math.Abs(sub)));
                }
            }

            // Runs even when records already existed, so callers can index manches 0 through 7.
            while (LapCorrections.Count < 8)
            {
                LapCorrections.Add(new List<LapCorrection>());
            }
        }


        /// <summary>
        /// Counted laps plus every correction across all manches plus laps from a previous race.
        /// For example, 40 laps, corrections +2 and -1 and 10 previous laps give 51. A null
        /// LapCorrections counts as no correction.
        /// </summary>
        public int RealTotalLaps => Total_Laps + (LapCorrections?.SelectMany(list => list).Sum(c => c.LapsDelta) ?? 0) + PrevRaceLaps;

        /// <summary>
        /// Produces a blank driver with placeholder car details and rebuilds every per-lane list.
        /// Unlike Reset, it also clears identity, car and team data, and it sets Starting_Session
        /// to 0 where Reset can set -1.
        /// </summary>
        public void Init()
        {
            ID_Driver = -1;
            Name = string.Empty;
            Family = string.Empty;
            Team = "-";
            ASDname = string.Empty;
            Car = "-";
            CarMaker = "-";
            Motor = "-";
            MotorMount = "-";
            Pignon = 10;
            Crown = 30;
            AntWheels = "N/A";
            PostWheels = "N/A";
            Axel = "N/A";
            Pickup = "N/A";
            
            // Initialize Tag and Lap Counters
            Tag = string.Empty;
            Total_Laps = 0;
            PrevRaceLaps = 0;
            
            // Sectori
            Total_Sectors = 0;
            
            // Stato di partenza
            Starting_Session = 0;
            Starting_Lane = 0;
            
            // Stato di Gara
            CurrentManches = 0;

            // Ranking
            LapForRank = 0;
            timeForRank = new DateTime();
            RankDelay = new DateTime();

            // Stato Manches
            Distancerduced = false;
            LapDistManche = 0;
            LapDistAll = 0;
            mancheDelay = new DateTime();

            // Stato Piloto
            residualTime = new DateTime();
            averageTime = new DateTime();
            reactionTime = new DateTime();
            Tqual = 0;
            ManchePos = 0;
            RankPos = 0;
            driverRaceStatus = RaceStatus.New;
            FinalRankPoints = 0;
            ExtraPoints = 0;
            ProjectionLaps = 0;
            ProjectionSect = 0;
            ProjManche = 0;
            newLapTimes.Clear();
            Best_Laps.Clear();
            progTmanche.Clear();
            progrTime.Clear();
            AvgManche.Clear();
            _manchesSubLaps.Clear();
            _manchesAddLaps.Clear();
            LapCorrections.Clear();
            MancheLaps.Clear();
            DriversIndex.Clear();
            TeamDrivers.Clear();
            // progrTime is a single list, not one per lane, and starts with one zero entry.
            progrTime.Add(new DateTime(0));
            // Each per-lane list gets exactly LaneNumber entries, so any indexing by lane depends
            // on this count matching the current track.
            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; ++i)
            {
                newLapTimes.Add(new List<DateTime> { new DateTime(0) });
                Best_Laps.Add(new DateTime(DateTime.MaxValue.Ticks));
                AvgManche.Add(new DateTime(0));
                progTmanche.Add(new DateTime(0));
                _manchesSubLaps.Add(0);
                _manchesAddLaps.Add(0);
                LapCorrections.Add(new List<LapCorrection>());
                MancheLaps.Add(0);
                DriversIndex.Add(0);
            }
            // TeamDrivers starts with one empty name rather than staying empty.
            TeamDrivers.Add(string.Empty);
            TankLevel = 100;
            PercentLastLap = 0;
            TankProjection = 0;
            LapsForRestoredrace = 0;
            LapToSum = 0;
            LapToSub = 0;
        }

        /// <summary>
        /// Clears race progress and rebuilds the per-lane lists, but keeps the driver's identity,
        /// car data and TeamDrivers. When ResetRankAndHeat is true, Starting_Session becomes -1 and
        /// RankPos becomes 0; when it is false, both keep their values.
        /// </summary>
        public void Reset(bool ResetRankAndHeat)
        {
            Total_Laps = 0;
            PrevRaceLaps = 0;
            Total_Sectors = 0;
            if(ResetRankAndHeat)
            {
                Starting_Session = -1;
                RankPos = 0;
            }
            CurrentManches = 0;
            LapForRank = 0;
            timeForRank = new DateTime();
            RankDelay = new DateTime();
            mancheDelay = new DateTime();
            Distancerduced = false;
            LapDistManche = 0;
            LapDistAll = 0;

            residualTime = new DateTime();
            averageTime = new DateTime();
            reactionTime = new DateTime();
            ManchePos = 0;
            driverRaceStatus = RaceStatus.New;
            FinalRankPoints = 0;
            ExtraPoints = 0;
            ProjectionLaps = 0;
            ProjectionSect = 0;
            ProjManche = 0;
            newLapTimes.Clear();
            Best_Laps.Clear();
            progTmanche.Clear();
            progrTime.Clear();
            AvgManche.Clear();
            _manchesSubLaps.Clear();
            _manchesAddLaps.Clear();
            LapCorrections.Clear();
            MancheLaps.Clear();
            DriversIndex.Clear();
            progrTime.Add(new DateTime(0));
            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; ++i)
            {
                newLapTimes.Add(new List<DateTime> { new DateTime(0) });
                Best_Laps.Add(new DateTime(DateTime.MaxValue.Ticks));
                AvgManche.Add(new DateTime(0));
                progTmanche.Add(new DateTime(0));
                _manchesSubLaps.Add(0);
                _manchesAddLaps.Add(0);
                LapCorrections.Add(new List<LapCorrection>());
                MancheLaps.Add(0);

                DriversIndex.Add(0);
            }
            TankLevel = 100;
            PercentLastLap = 0;
            TankProjection = 0;
            LapsForRestoredrace = 0;
            LapToSum = 0;
            LapToSub = 0;
        }

        /// <summary>
        /// Returns a copy of the argument, not of this instance, made through a BinaryFormatter
        /// round trip in memory; the copy shares no lists with the source.
        /// </summary>
        public DAT_Driver_in_Race DeepClone(DAT_Driver_in_Race obj)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                BinaryFormatter bf = new BinaryFormatter();
                bf.Serialize(ms, obj);
                // Rewinds the stream so that deserialization reads from the start of what was just
                // written.
                ms.Position = 0;

                return (DAT_Driver_in_Race)bf.Deserialize(ms);
            }
        }

        /// <summary>
        /// Repairs a loaded driver: a null Team or ASDname becomes "-", and an empty MancheLaps or
        /// progTmanche is rebuilt per lane. newLapTimes must already hold at least LaneNumber
        /// lists, or the indexing below throws.
        /// </summary>
        public void Check()
        {
            if (Team == null)
                Team = "-";
            if (ASDname == null)
                this.ASDname = "-";

            //NEW: se mancheLaps è vuoto lo genero sulla base del numero di giri di manche già fatti
            if (MancheLaps.Count == 0)
            {
                for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; ++i)
                {
                    // Laps done on each lane are the recorded times minus the leading zero entry,
                    // so 13 entries give 12 laps.
                    MancheLaps.Add(newLapTimes[i].Count - 1);
                }
            }
            if (ManchesSubLaps.Count == 0)
            {
                for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; ++i)
                {
                    ManchesSubLaps.Add(0);
                }
            }
            if (ManchesAddLaps.Count == 0)
            {
                for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; ++i)
                {
                    ManchesAddLaps.Add(0);
                }
            }
            if (progTmanche.Count == 0)
            {
                for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; ++i)
                {
                    // Lap times are summed through their time-of-day ticks; for example, entries
                    // 0, 5.2 s and 5.0 s give a progressive time of 10.2 s.
                    long dtTicks = newLapTimes[i].Sum(dt => dt.TimeOfDay.Ticks);
                    progTmanche.Add(new DateTime(dtTicks));
                }
            }
        }
    }

    /// <summary>
    /// Application-wide static state shared across the program: current settings, session and
    /// manche counters, loaded drivers, service objects and a few UI elements.
    /// </summary>
    public static class DAT_Global
    {
        //Rev 329 added static ResourceDictionary for Language changed
        public static System.Windows.ResourceDictionary dict;
        //Rev 284 added availableLang to handle NORRELIX tranlated session
        public static List<string> availableLang = new List<string>();
        public static List<string> availableVoice = new List<string>();
        public const double MISSINGTHS = 1.8;
        public enum RaceType
        {
            Slot,
            Rc
        }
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
        }

        public struct LbxItem
        {
            public string Column1 { get; set; }
            public string Column2 { get; set; }
            public System.Windows.Media.Brush RowBrush { get; set; }
        }

        public static List<DAT_Driver> ElencoDriver;
        public static List<DAT_Team> TeamList;
        public static DAT_Car ElencoCar;
        public static ENG_Logger Log = new ENG_Logger();
        public static DAT_Registration RegData;
        public static ENG_General General = new ENG_General();
        public static ENG_System SRSsys;
        public static WebDaemon RaceDaemon = new WebDaemon();
        public static ENG_UDPBroadcast udp = new ENG_UDPBroadcast();
        public static Pan_Home P_Home;
        public static FRM_Panel_Rank_V2 RankForm_V2;

        public static String StdFolder = String.Empty;
        public static DateTime raceduration;
        public static RaceStatus stato = RaceStatus.New;
        public static RaceType Race = RaceType.Slot;

        public static bool curr_race_valid = false;

        public static DAT_Setting CurrentSetting = new DAT_Setting();
        /// <summary>
        /// Looks up a brush in the application resources by key. The fallback is returned when the
        /// key is missing or the resource is not a SolidColorBrush. Application.Current is used
        /// directly, so a WPF Application must be running.
        /// </summary>
        public static System.Windows.Media.SolidColorBrush GetBrushSafe(string key, System.Windows.Media.SolidColorBrush fallback = null)
        {
            if (System.Windows.Application.Current.Resources.Contains(key))
                return System.Windows.Application.Current.Resources[key] as System.Windows.Media.SolidColorBrush ?? fallback;

            return fallback;
        }

        public static int CurrentSession = 0;
        public static int currManche = 0;
        public static int totManches = 0;
        public static int totSession = 0;
        /// <summary>
        /// Starts at the largest DateTime, so any real lap time is lower.
        /// </summary>
        public static DateTime TheFastest = new DateTime(DateTime.MaxValue.Ticks);
        public static String LogName = String.Empty;
        public static String FolderRace = String.Empty;
        public static System.Windows.Controls.Grid NORRELIXTitle;
        public static MaterialDesignThemes.Wpf.PackIcon ConnIco;
        public static MaterialDesignThemes.Wpf.PackIcon NumIco;
        public static int PractTurns = 0;
        public static bool PracticeRunning = false;
        public static int LaneForQual = 1;
        public static double RaceLapAve_ms = 0;
    }
}

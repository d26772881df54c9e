/*
 * Holds one driver's state within a race: identity and car setup, lap and sector counts, per-lane
 * and per-heat timing lists, qualifying time, ranking figures and fuel values. It raises change
 * notifications for the few properties that have them. Init and Reset size every per-lane list
 * from DAT_Global.CurrentSetting.RaceTrack.LaneNumber, so that setting must be loaded before
 * either runs. Manual lap corrections live in LapCorrections, and the add/sub list properties
 * derive flat per-heat totals from it for saving. SyncLegacyCorrections rebuilds LapCorrections
 * from those totals when a file carried only them, while DeepClone and Check support copying and
 * loading older saved data.
 */
using System; //DateTime
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using NORRELIX;

namespace NORRELIX
{
    [Serializable]
    public class DAT_Driver_in_Race : INotifyPropertyChanged
    {
        private string _car;
        private int _tqual;
        private int _rankPos;

        // Helpers
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name; when no listener is attached the
        /// null-conditional call does nothing.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public int ID_Driver { get; set; }

        public string Name { get; set; }
        public string Family { get; set; }
        public string Team { get; set; }
        public string ASDname { get; set; }
        public string Car
        {
            get => _car;
            set
            {
                // Both notifications are raised only on a real change, so assigning the same car
                // name again is silent.
                if (_car != value)
                {
                    _car = value;
                    OnPropertyChanged(Strings.rr_r());
                    OnPropertyChanged(Strings.rr_ww());
                }
            }
        }
        /// <summary>
        /// UI display value for the car name, with a fallback text when no car is assigned.
        /// </summary>
        [XmlIgnore]
        public string CarDisplay
        {
            get
            {
                // Null, empty and whitespace-only names all take the fallback branch.
                if (!string.IsNullOrWhiteSpace(_car))
                    return _car;
                return Strings.rr_r();
            }
        }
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
        public int Starting_Session { get; set; }    // Indica con che manche ha iniziato (utile per manche con cambio coda)
        public int Starting_Lane { get; set; }
        public int CurrentManches { get; set; }
        public int Tqual
        {
            get => _tqual;
            set
            {
                // The value is a millisecond count, as TqualFormatted shows; notifications fire
                // only when it actually changes.
                if (_tqual != value)
                {
                    _tqual = value;
                    OnPropertyChanged(Strings.rr_xx());
                    OnPropertyChanged(Strings.rr_yy());
                }
            }
        }

        [XmlIgnore]
        public string TqualFormatted
        {
            get
            {
                // Without a logger there is nothing to format with, so a fixed text from Strings
                // is returned instead of the time.
                if (DAT_Global.Log == null)
                    return Strings.rr_z();
                else
                    return DAT_Global.Log.PrintDatetime(new DateTime(0).AddMilliseconds(_tqual));
            }
            set
            {
                // Blank input, unparsable input, or input arriving when no logger exists all set
                // the time to 0 rather than keeping the old value.
                if (!string.IsNullOrWhiteSpace(value) && DAT_Global.Log != null)
                {
                    int? ms = DAT_Global.Log.ConvertToMilliseconds(value);
                    if (ms != null)
                    {
                        Tqual = ms.Value;
                    }
                    else
                    {
                        Tqual = 0;
                    }
                }
                else
                {
                    Tqual = 0;
                }
                // Raised again unconditionally because Tqual's setter stays silent when the value
                // is unchanged, for example invalid text typed while Tqual is already 0.
                OnPropertyChanged(Strings.rr_yy());
            }
        }
        public int LapForRank { get; set; }
        public int SectorDistManche { get; set; }
        public int LapDistManche { get; set; }
        public int LapDistAll { get; set; }
        public int SectorDistAll { get; set; }
        public bool Distancerduced { get; set; }
        public int ManchePos { get; set; }
        public int RankPos
        {
            get => _rankPos;
            set
            {
                if (_rankPos != value)
                {
                    _rankPos = value;
                    OnPropertyChanged(Strings.rr_zz());
                }
            }
        }
        public int FinalRankPoints { get; set; }
        public int ExtraPoints { get; set; }
        public int ProjectionLaps { get; set; }
        public int ProjectionSect { get; set; }
        public int ProjManche { get; set; }
        /// <summary>
        /// A public field rather than a property, so changing it raises no notification; Init and
        /// Reset set it back to RaceStatus.New.
        /// </summary>
        public DAT_Global.RaceStatus driverRaceStatus;
        public double TankLevel { get; set; }         // Livello serbatoio %
        public double PercentLastLap { get; set; }    // Percentuale di consumo dell'ultimo giro
        public int TankProjection { get; set; }       // Proiezione giri in base al serbatoio
        public int LapsForRestoredrace { get; set; }  // Giri da aggiungere per il ripristino della gara
        public int LapToSum { get; set; }
        public int LapToSub { get; set; }


        /// <summary>
        /// On save, if any heat holds a correction, each heat's entry is the sum of its positive
        /// deltas, so a heat with +2, -1 and +1 gives 3. Otherwise the list read from file, or a
        /// new empty one, is returned, so older totals are written back unchanged.
        /// </summary>
        [XmlArray("ManchesAddLaps")]
        public List<int> SerializedManchesAddLaps
        {
            get
            {
                // Se abbiamo una vera lista di correzioni, generiamo gli array per la serializzazione
                if (LapCorrections != null && LapCorrections.Any(list => list.Any()))
                {
                    // There is one entry per heat in LapCorrections order, so the length follows
                    // LapCorrections.Count and is not padded here.
                    return LapCorrections.Select(manche =>
                        manche.Where(c => c.LapsDelta > 0).Sum(c => c.LapsDelta)
                    ).ToList();
                }
                return _manchesAddLaps ?? (_manchesAddLaps = new List<int>());
            }
            set => _manchesAddLaps = value; // Quando il file viene letto
        }
        /// <summary>
        /// Gives the same per-heat sums for runtime use, padded with zeros to at least eight
        /// entries. It never falls back to the legacy lists, so values loaded from older files only
        /// appear here after SyncLegacyCorrections has run.
        /// </summary>
        [XmlIgnore]
        public List<int> ManchesAddLaps
        {
            get
            {
                if (LapCorrections is not null)
                {
                    var returnValue = LapCorrections.Select(manche =>
                        manche.Where(c => c.LapsDelta > 0).Sum(c => c.LapsDelta)
                    ).ToList();

                    while (returnValue.Count < 8)
                        returnValue.Add(0);
                    return returnValue;
                }
                else
                    return new List<int> { 0, 0, 0, 0, 0, 0, 0, 0 };

            }
            // The setter discards its value and the getter builds a new list on every call, so
            // these totals can only be changed through LapCorrections.
            set { } // La logica XmlIgnore non dà problemi in scrittura
        }

        /// <summary>
        /// Mirrors the add list with the absolute values of negative deltas, so a heat with -1 and
        /// -2 gives 3.
        /// </summary>
        [XmlArray("ManchesSubLaps")]
        public List<int> SerializedManchesSubLaps
        {
            get
            {
                if (LapCorrections != null && LapCorrections.Any(list => list.Any()))
                {
                    return LapCorrections.Select(manche =>
                        manche.Where(c => c.LapsDelta < 0).Sum(c => Math.Abs(c.LapsDelta))
                    ).ToList();
                }
                return _manchesSubLaps ?? (_manchesSubLaps = new List<int>());
            }
            set => _manchesSubLaps = value;
        }
        /// <summary>
        /// Follows the same padding and null rules as ManchesAddLaps, with subtractions reported as
        /// positive counts.
        /// </summary>
        [XmlIgnore]
        public List<int> ManchesSubLaps
        {
            get
            {
                if (LapCorrections is not null)
                {
                    var returnValue = LapCorrections.Select(manche =>
                        manche.Where(c => c.LapsDelta < 0).Sum(c => Math.Abs(c.LapsDelta))
                    ).ToList();

                    while (returnValue.Count < 8)
                        returnValue.Add(0);

                    return returnValue;
                }
                else
                    return new List<int> { 0, 0, 0, 0, 0, 0, 0, 0 };
            }
            set { }
        }
        /// <summary>
        /// Ensures LapCorrections is populated from the legacy per-manche add/sub lap lists when needed.
        /// </summary>
        public void SyncLegacyCorrections()
        {
            // Initialize LapCorrections if it's null; if it's all empty, overwrite it with the legacy track
            if (LapCorrections == null)
                LapCorrections = new List<List<LapCorrection>>();

            // The legacy lists are consulted only when no heat holds any correction; a single
            // existing correction anywhere makes LapCorrections authoritative, and it is then only
            // padded.
            bool isEffectivelyEmpty = !LapCorrections.Any(list => list.Any());

            if (isEffectivelyEmpty)
            {
                // Determine oldest (longest) list available natively
                int oldestListLength = Math.Max(_manchesAddLaps?.Count ?? 0, _manchesSubLaps?.Count ?? 0);
                
                // Ensure there are at least 8 sub-lists
                if (oldestListLength < 8) oldestListLength = 8;

                // The heat count becomes the longer legacy list or 8, whichever is larger; a
                // 3-entry add list and a 10-entry sub list give ten heats.
                while (LapCorrections.Count < oldestListLength)
                {
                    LapCorrections.Add(new List<LapCorrection>());
                }

                // For example, _manchesAddLaps [0,3] and _manchesSubLaps [1] give heat 0 a -1
                // correction and heat 1 a +3 correction, with the rest empty. ManchesAddLaps then
                // reads [0,3,0,...] and ManchesSubLaps reads [1,0,...].
                for (int i = 0; i < oldestListLength; i++)
                {
                    // Fetch data respecting established native structures limits
                    int addLaps = _manchesAddLaps != null && _manchesAddLaps.Count > i ? _manchesAddLaps[i] : 0;
                    int subLaps = _manchesSubLaps != null && _manchesSubLaps.Count > i ? _manchesSubLaps[i] : 0;

                    // Remove bulk artifacts imported into Manche
                    LapCorrections[i].RemoveAll(c => c.Timestamp == DateTime.MinValue);

                    if (addLaps != 0)
                    {
                        // DateTime.MinValue marks corrections built from stored totals rather than
                        // timed entries. Math.Abs forces the sign by source list, so adds are
                        // always positive and subtractions always negative whatever sign was
                        // stored.
                        LapCorrections[i].Add(new LapCorrection(DateTime.MinValue, Math.Abs(addLaps)));
                    }
                    if (subLaps != 0)
                    {
                        LapCorrections[i].Add(new LapCorrection(DateTime.MinValue, -Math.Abs(subLaps)));
                    }
                }
            }
            else
            {
                // Native data active; just pad missing elements up to 8 sub-lists.
                while (LapCorrections.Count < 8)
                    LapCorrections.Add(new List<LapCorrection>());
            }
        }

        /// <summary>
        /// Counted laps plus the net of every correction in every heat plus laps carried from a
        /// previous race: 40 + (+2 - 1) + 10 = 51. A null LapCorrections adds 0.
        /// </summary>
        public int RealTotalLaps => Total_Laps + (LapCorrections?.SelectMany(list => list).Sum(c => c.LapsDelta) ?? 0) + PrevRaceLaps;

        /// <summary>
        /// Holds one best lap per lane; Init and Reset seed each entry with DateTime.MaxValue so
        /// any real lap compares lower.
        /// </summary>
        public List<DateTime> Best_Laps = new List<DateTime>();
        public List<DateTime> progrTime = new List<DateTime>();
        /// <summary>
        /// Holds one list per lane, each starting with a zero DateTime entry before any lap, which
        /// is why Check counts laps as Count - 1.
        /// </summary>
        public List<List<DateTime>> newLapTimes = new List<List<DateTime>>();

        public List<DateTime> progTmanche = new List<DateTime>();
        public List<DateTime> AvgManche = new List<DateTime>();
        /// <summary>
        /// The outer index is the heat and the inner list keeps corrections in the order they were
        /// added.
        /// </summary>
        public List<List<LapCorrection>> LapCorrections = new List<List<LapCorrection>>(); // Liste di correzioni giri per manche, con timestamp per ogni correzione

        /// <summary>
        /// These hold per-heat totals read from older files until SyncLegacyCorrections turns them
        /// into LapCorrections entries; Init and Reset refill them with one zero per lane.
        /// </summary>
        private List<int> _manchesAddLaps = new List<int>();    // Memoria array per deserializzazione
        private List<int> _manchesSubLaps = new List<int>();    // Memoria array per deserializzazione

     

        /// <summary>
        /// These public DateTime fields are reset to DateTime(0) by Init and Reset and copied by
        /// DeepClone; timing in this class is kept as offsets from that zero point.
        /// </summary>
        public DateTime residualTime;
        public DateTime averageTime;
        public DateTime timeForRank;
        public DateTime RankDelay;
        public DateTime mancheDelay;
        public DateTime reactionTime;
        public List<int> MancheLaps = new List<int>();
        public List<string> TeamDrivers = new List<string>();
        public List<int> DriversIndex = new List<int>();

        #region Methods

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        public void Init()
        {
            // Init prepares a fresh driver and clears identity and car setup too; Reset below
            // keeps those.
            ID_Driver = -1;
            Name = string.Empty;
            Family = string.Empty;
            Team = Strings.rr_s();
            ASDname = string.Empty;
            Car = Strings.rr_s();
            CarMaker = Strings.rr_s();
            Motor = Strings.rr_s();
            MotorMount = Strings.rr_s();
            Pignon = 10;
            Crown = 30;
            AntWheels = Strings.rr_a();
            PostWheels = Strings.rr_a();
            Axel = Strings.rr_a();
            Pickup = Strings.rr_a();
            Tag = string.Empty;
            Total_Laps = 0;
            PrevRaceLaps = 0;
            Total_Sectors = 0;
            Starting_Session = 0;
            Starting_Lane = 0;
            CurrentManches = 0;
            LapForRank = 0;
            timeForRank = new DateTime(0);
            RankDelay = new DateTime(0);
            mancheDelay = new DateTime(0);
            Distancerduced = false;
            LapDistManche = 0;
            LapDistAll = 0;
            SectorDistManche = 0;
            SectorDistAll = 0;
            residualTime = new DateTime(0);
            averageTime = new DateTime(0);
            reactionTime = new DateTime(0);
            Tqual = 0;
            ManchePos = 0;
            RankPos = 0;
            driverRaceStatus = DAT_Global.RaceStatus.New;
            FinalRankPoints = 0;
            ExtraPoints = 0;
            ProjectionLaps = 0;
            ProjectionSect = 0;
            ProjManche = 0;

            // Clearing before refilling keeps each per-lane list at exactly LaneNumber entries
            // instead of appending to old data.
            this.newLapTimes.Clear();
            this.DriversIndex.Clear();
            this.TeamDrivers.Clear();
            this.Best_Laps.Clear();
            this.progTmanche.Clear();
            this.progrTime.Clear();
            this.AvgManche.Clear();
            this._manchesSubLaps.Clear();
            this._manchesAddLaps.Clear();
            this.LapCorrections.Clear();
            this.MancheLaps.Clear();

            // progrTime gets a single zero entry, not one per lane.
            progrTime.Add(new DateTime(0));
            // This needs CurrentSetting.RaceTrack to be set; with 4 lanes, each per-lane list gets
            // four entries and LapCorrections gets four empty heats.
            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
            {
                List<int> tmp = new List<int>();
                tmp.Add(0);
                newLapTimes.Add(new List<DateTime>() { new DateTime(0) });
                Best_Laps.Add(new DateTime(System.DateTime.MaxValue.Ticks));
                AvgManche.Add(new DateTime(0));
                progTmanche.Add(new DateTime(0));

                _manchesSubLaps.Add(0);
                _manchesAddLaps.Add(0);
                LapCorrections.Add(new List<LapCorrection>());
                MancheLaps.Add(0);                
                DriversIndex.Add(0);
            }
            TeamDrivers.Add(string.Empty);

            // The tank starts full at 100 for every new driver.
            TankLevel = 100;
            PercentLastLap = 0;
            TankProjection = 0;
            LapsForRestoredrace = 0;
            LapToSum = 0;
            LapToSub = 0;
        }

        /// <summary>
        /// Resets this instance.
        /// </summary>
        public void Reset(bool ResetRankAndHeat)
        {
            // Reset clears race progress but keeps identity, car setup and Tqual, and leaves
            // TeamDrivers untouched.
            Total_Laps = 0;
            PrevRaceLaps = 0;
            Total_Sectors = 0;
            // With ResetRankAndHeat set, Starting_Session becomes -1 (Init uses 0) and RankPos is
            // cleared; otherwise both keep their values.
            if (ResetRankAndHeat)
            {
                Starting_Session = -1;
                RankPos = 0;
            }
            CurrentManches = 0;
            LapForRank = 0;
            timeForRank = new DateTime(0);
            RankDelay = new DateTime(0);
            mancheDelay = new DateTime(0);
            Distancerduced = false;
            LapDistManche = 0;
            LapDistAll = 0;
            SectorDistManche = 0;
            SectorDistAll = 0;
            residualTime = new DateTime(0);
            averageTime = new DateTime(0);
            reactionTime = new DateTime(0);
            ManchePos = 0;
            driverRaceStatus = DAT_Global.RaceStatus.New;
            FinalRankPoints = 0;
            ExtraPoints = 0;
            ProjectionLaps = 0;
            ProjectionSect = 0;
            ProjManche = 0;

            this.newLapTimes.Clear();
            this.DriversIndex.Clear();
            this.Best_Laps.Clear();
            this.progTmanche.Clear();
            this.progrTime.Clear();
            this.AvgManche.Clear();
            this._manchesSubLaps.Clear();
            this._manchesAddLaps.Clear();
            this.LapCorrections.Clear();
            this.MancheLaps.Clear();

            // The per-lane lists are rebuilt with the same seed values as Init.
            progrTime.Add(new DateTime(0));
            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
            {
                List<int> tmp = new List<int>();
                tmp.Add(0);
                newLapTimes.Add(new List<DateTime>() { new DateTime(0) });
                Best_Laps.Add(new DateTime(System.DateTime.MaxValue.Ticks));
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
        /// Clona in profondità il pilota passato come riferimento
        /// </summary>
        public DAT_Driver_in_Race DeepClone(DAT_Driver_in_Race obj)
        {
            // DeepClone copies from obj rather than from this instance, and the result shares no
            // list with obj.
            DAT_Driver_in_Race returnValue = new DAT_Driver_in_Race();

            returnValue.ID_Driver = obj.ID_Driver;
            returnValue.Name = obj.Name;
            returnValue.Family = obj.Family;
            returnValue.Team = obj.Team;
            returnValue.ASDname = obj.ASDname;
            returnValue.Car = obj.Car;
            returnValue.CarMaker = obj.CarMaker;
            returnValue.Motor = obj.Motor;
            returnValue.MotorMount = obj.MotorMount;
            returnValue.AntWheels = obj.AntWheels;
            returnValue.PostWheels = obj.PostWheels;
            returnValue.Pignon = obj.Pignon;
            returnValue.Crown = obj.Crown;
            returnValue.Pickup = obj.Pickup;
            returnValue.Axel = obj.Axel;
            returnValue.Tag = obj.Tag;
            returnValue.Total_Laps = obj.Total_Laps;
            returnValue.PrevRaceLaps = obj.PrevRaceLaps;
            returnValue.Total_Sectors = obj.Total_Sectors;
            returnValue.Starting_Session = obj.Starting_Session;
            returnValue.Starting_Lane = obj.Starting_Lane;
            returnValue.CurrentManches = obj.CurrentManches;
            returnValue.Tqual = obj.Tqual;
            returnValue.LapForRank = obj.LapForRank;
            returnValue.LapDistManche = obj.LapDistManche;
            returnValue.SectorDistManche = obj.SectorDistManche;
            returnValue.LapDistAll = obj.LapDistAll;
            returnValue.SectorDistAll = obj.SectorDistAll;
            returnValue.Distancerduced = obj.Distancerduced;
            returnValue.ManchePos = obj.ManchePos;
            returnValue.RankPos = obj.RankPos;
            returnValue.FinalRankPoints = obj.FinalRankPoints;
            returnValue.ExtraPoints = obj.ExtraPoints;
            returnValue.ProjectionLaps = obj.ProjectionLaps;
            returnValue.ProjectionSect = obj.ProjectionSect;
            returnValue.ProjManche = obj.ProjManche;
            returnValue.driverRaceStatus = obj.driverRaceStatus;
            returnValue.TankLevel = obj.TankLevel;
            returnValue.PercentLastLap = obj.PercentLastLap;
            returnValue.TankProjection = obj.TankProjection;
            returnValue.LapsForRestoredrace = obj.LapsForRestoredrace;
            returnValue.LapToSum = obj.LapToSum;
            returnValue.LapToSub = obj.LapToSub;
            returnValue.residualTime = obj.residualTime;
            returnValue.averageTime = obj.averageTime;
            returnValue.timeForRank = obj.timeForRank;
            returnValue.RankDelay = obj.RankDelay;
            returnValue.mancheDelay = obj.mancheDelay;
            returnValue.reactionTime = obj.reactionTime;
            // A shallow list copy is enough for flat lists because DateTime and int are value
            // types and strings are immutable.
            returnValue.Best_Laps = new List<DateTime>(obj.Best_Laps);
            returnValue.progrTime = new List<DateTime>(obj.progrTime);
            returnValue.progTmanche = new List<DateTime>(obj.progTmanche);
            returnValue.AvgManche = new List<DateTime>(obj.AvgManche);
            returnValue.MancheLaps = new List<int>(obj.MancheLaps);
            returnValue.TeamDrivers = new List<string>(obj.TeamDrivers);
            returnValue.DriversIndex = new List<int>(obj.DriversIndex);

            // Nested lap lists are copied one level deeper, so adding a lap to one lane of the
            // clone leaves obj unchanged.
            returnValue.newLapTimes = new List<List<DateTime>>();
            foreach (List<DateTime> laps in obj.newLapTimes)
            {
                returnValue.newLapTimes.Add(new List<DateTime>(laps));
            }

            // The private legacy total lists stay at their empty defaults in the clone, so its
            // saved add/sub totals come from LapCorrections alone.
            returnValue.LapCorrections = new List<List<LapCorrection>>();
            foreach (List<LapCorrection> manche in obj.LapCorrections)
            {
                // Each correction is rebuilt from its Timestamp and LapsDelta, so the clone holds
                // no reference to obj's correction objects.
                returnValue.LapCorrections.Add(new List<LapCorrection>(manche.Select(c => new LapCorrection(c.Timestamp, c.LapsDelta))));
            }

            return returnValue;
        }

        /// <summary>
        /// Controlla la presenza di riferimenti nulli
        /// </summary>
        public void Check()
        {
            // Check fills gaps left by data loaded from older saves, starting with null text
            // fields.
            if (Team == null)
                Team = Strings.rr_s();
            if (ASDname == null)
                ASDname = Strings.rr_s();
            if (MancheLaps.Count == 0)
            {
                // Primo caricamento di vecchi file: riempie MancheLaps con il conteggio base dai newLapTimes
                for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
                    MancheLaps.Add(newLapTimes[i].Count - 1);
            }
            if (ManchesSubLaps.Count == 0)
            {
                for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
                    ManchesSubLaps.Add(0);
            }
            if (ManchesAddLaps.Count == 0)
            {
                for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
                    ManchesAddLaps.Add(0);
            }
            if (progTmanche.Count == 0)
            {
                // Primo caricamento di vecchi file: riempie progTmanche con la somma dei tempi dei giri dai newLapTimes
                for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
                {
                    // Only the time-of-day part of each entry is summed, so each lap is read as a
                    // duration under one day; laps of 10.5 s and 11 s plus the zero start entry
                    // give 21.5 s.
                    long progress = newLapTimes[i].Sum(dt => dt.TimeOfDay.Ticks);
                    progTmanche.Add(new DateTime(progress));
                }
            }
        }

        #endregion Methods
    }
}

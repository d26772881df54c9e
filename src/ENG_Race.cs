/*
 * Keeps the per-driver timing state for a race and its current heat, updated one lap at a time.
 * Update_Race adds a lap to the driver's lane list and to the cumulative crossing times in
 * progrTime, then recomputes the overall and per-lane averages and projections.
 * UpdateManchePosition and DynamicHeatRank order the drivers seated in ThisRaceHeat.
 * Update_Dynamic_Position ranks every race driver at a chosen moment and works out lap and sector
 * gaps to the car ahead. UpdateProgrTime sets the residual time that Update_Race adds to a lane's
 * first lap, CheckLapEdit turns pending manual edits into timestamped corrections, and
 * TankLevelCalc and CalculateRefill track fuel. All of them share the running lap average and the
 * fastest lap held in DAT_Global.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NORRELIX
{
    public class ENG_Race
    {
        /// <summary>
        /// All drivers of the race, looked up by ID_Driver; Update_Race requires the id to be
        /// present, because it uses the found index directly.
        /// </summary>
        public List<DAT_Driver_in_Race> ThisRaceDrivers { get; set; }
        /// <summary>
        /// Lane assignments of the current heat; an entry whose Driver.ID_Driver is -1 is an empty
        /// lane and the ranking methods skip it. Lane is used here as a 0-based index, while
        /// Update_Race takes a 1-based lane.
        /// </summary>
        public List<Heat> ThisRaceHeat { get; set; }

        /// <summary>
        /// Stores the reaction time of the driver with this id; an unknown id is ignored.
        /// </summary>
        public void UpdateReact (int idDriver, DateTime TimeLaps)
        {
            int index;

            index = ThisRaceDrivers.FindIndex(x => x.ID_Driver == idDriver);

            if (index >= 0)
            {
                ThisRaceDrivers[index].reactionTime = TimeLaps;
            }
        }

            /// <summary>
            /// Records one lap for the driver on the 1-based Lane and returns the driver's
            /// RealTotalLaps. When Laps is 1, the driver's residualTime (set by UpdateProgrTime) is
            /// added to the lap, so the first lap of a lane also carries the time owed from before.
            /// </summary>
            public int Update_Race(int idDriver, int Lane, int Laps, DateTime TimeLaps, bool best)
        {
            int index;

            index = ThisRaceDrivers.FindIndex(x => x.ID_Driver == idDriver);

            if (Laps == 1)
            {
                ThisRaceDrivers[index].newLapTimes[Lane-1].Add(TimeLaps + ThisRaceDrivers[index].residualTime.TimeOfDay);
            }
            else
            {
                ThisRaceDrivers[index].newLapTimes[Lane-1].Add(TimeLaps);
            }

            // Total_Laps counts every lap passed; MancheLaps counts only the laps in this lane.
            ThisRaceDrivers[index].Total_Laps += 1;
            ThisRaceDrivers[index].MancheLaps[Lane - 1] += 1;
            // progrTime is cumulative: each entry is the previous total plus this lap. It must
            // already hold a starting entry, since Last() throws on an empty list. E.g. totals 0 s
            // and 5.2 s plus a 5.0 s lap add 10.2 s.
            ThisRaceDrivers[index].progrTime.Add(ThisRaceDrivers[index].progrTime.Last() + ThisRaceDrivers[index].newLapTimes[Lane-1].Last().TimeOfDay);

            // progTmanche sums the lap times of each lane and is the basis for the per-lane
            // average below.
            ThisRaceDrivers[index].progTmanche[Lane-1] = ThisRaceDrivers[index].progTmanche[Lane-1] + ThisRaceDrivers[index].newLapTimes[Lane-1].Last().TimeOfDay;



            // Overall average lap = cumulative ticks / RealTotalLaps; e.g. 60 s over 12 laps gives
            // 5 s.
            Double d = (double)ThisRaceDrivers[index].progrTime.Last().TimeOfDay.Ticks / ThisRaceDrivers[index].RealTotalLaps;
            ThisRaceDrivers[index].averageTime = new DateTime((long)d);

            // Projected race laps = total race time in ms (Duration seconds per lane × LaneNumber
            // × 1000) / average lap; e.g. Duration 120, 4 lanes and a 5000 ms average give 96. A
            // zero average gives 0 and skips the division.
            double ProjectionAverage = ThisRaceDrivers[index].averageTime.TimeOfDay.TotalMilliseconds > 0 ? ((DAT_Global.CurrentSetting.Duration * DAT_Global.CurrentSetting.RaceTrack.LaneNumber) * 1000) / ThisRaceDrivers[index].averageTime.TimeOfDay.TotalMilliseconds : 0;
            ThisRaceDrivers[index].ProjectionLaps = (int)ProjectionAverage;

            // Lane laps are adjusted by the per-lane subtracted and added lap counts, so manual
            // corrections shift the lane average.
            double mancheLapsAdjusted = ThisRaceDrivers[index].MancheLaps[Lane - 1]
                             - ThisRaceDrivers[index].ManchesSubLaps[Lane - 1]
                             + ThisRaceDrivers[index].ManchesAddLaps[Lane - 1];

            // Per-lane average lap = lane time / adjusted lane laps; e.g. 50 s over 10 laps gives
            // 5 s.
            d = ThisRaceDrivers[index].progTmanche[Lane - 1].TimeOfDay.Ticks / mancheLapsAdjusted;

            ThisRaceDrivers[index].AvgManche[Lane - 1] = new DateTime((long)d);
            // Projected laps within one lane's Duration; e.g. 120 s / 5 s = 24.
            double ProjectionManche = ThisRaceDrivers[index].AvgManche[Lane - 1].TimeOfDay.TotalMilliseconds > 0 ? DAT_Global.CurrentSetting.Duration * 1000 / ThisRaceDrivers[index].AvgManche[Lane - 1].TimeOfDay.TotalMilliseconds : 0;
            ThisRaceDrivers[index].ProjManche = (int)ProjectionManche;

            // The fraction of the lane projection is mapped to sectors: 24.6 projected laps on a
            // 4-sector track give sector 2 (0.6 × 4 = 2.4).
            ThisRaceDrivers[index].ProjectionSect = (int)(ProjectionManche % 1 * DAT_Global.CurrentSetting.RaceTrack.Sectors);

            // Race-wide running lap average. The first lap seeds it, and later laps under 1.5× the
            // current value are averaged in by halving; slower laps are ignored. E.g. a 5000 ms
            // average and a 5400 ms lap give 5200 ms, while an 8000 ms lap leaves it at 5000.
            if (DAT_Global.RaceLapAve_ms == 0) { DAT_Global.RaceLapAve_ms = ThisRaceDrivers[index].newLapTimes[Lane-1].Last().TimeOfDay.TotalMilliseconds; }
            else if (ThisRaceDrivers[index].newLapTimes[Lane-1].Last().TimeOfDay.TotalMilliseconds < DAT_Global.RaceLapAve_ms * 1.5) { DAT_Global.RaceLapAve_ms = (ThisRaceDrivers[index].newLapTimes[Lane-1].Last().TimeOfDay.TotalMilliseconds + DAT_Global.RaceLapAve_ms) / 2; }
            // The caller decides whether this lap is a best lap (see BestAndFirst). The lane best
            // is overwritten, and the race-wide fastest is lowered only if this lap beats it.
            if (best)
            {
                ThisRaceDrivers[index].Best_Laps[Lane-1] = TimeLaps;
                if (TimeLaps.TimeOfDay.TotalMilliseconds < DAT_Global.TheFastest.TimeOfDay.TotalMilliseconds)
                {
                    DAT_Global.TheFastest = TimeLaps;
                }
            }

            return ThisRaceDrivers[index].RealTotalLaps;
        }


        /// <summary>
        /// Ranks the drivers seated in the current heat through DAT_Global.General.RankOrder
        /// (passed the finish lane, 1 and the race time in ms) and stores each one's 1-based
        /// ManchePos. It then resets the leader's gap and recomputes the gap to the car ahead for
        /// IDDriver only. Returns IDDriver's 0-based rank, or -1 if that driver is not seated. At
        /// least one seated driver is required, because element 0 is read.
        /// </summary>
        public int UpdateManchePosition(int IDDriver)
        {
            List<DAT_Driver_in_Race> DriversManche = new();
            List<DAT_Driver_in_Race> DriversinManches = new();

            foreach (Heat h in ThisRaceHeat)
            {
                if (h.Driver.ID_Driver != -1)
                {
                    DriversinManches.Add(h.Driver);
                }
            }
            DriversManche = DAT_Global.General.RankOrder(DriversinManches, DAT_Global.CurrentSetting.RaceTrack.FinishLane, 1, (DAT_Global.CurrentSetting.Duration * DAT_Global.CurrentSetting.RaceTrack.LaneNumber * 1000));

            for (int cnt = 0; cnt < DriversManche.Count; cnt++)
            {
                // Each ranked driver must have a heat entry, since Find's result is dereferenced;
                // ManchePos is written through that entry's Driver.
                ThisRaceHeat.Find(x => x.Driver.ID_Driver == DriversManche[cnt].ID_Driver).Driver.ManchePos = cnt + 1;


            }
            DriversManche[0].LapDistManche = 0; //print always 1', first driver with > lap
            DriversManche[0].SectorDistManche = 0;
            DriversManche[0].mancheDelay = new DateTime(0);

            // Only IDDriver's gap is recomputed; other drivers keep the values from their own
            // calls.
            int thisIndex = DriversManche.FindIndex(x => x.ID_Driver == IDDriver);
            if (thisIndex > 0)
            {
                int i = thisIndex;
                try
                {
                    // Number of laps by which the car ahead leads; 0 means the same lap, so the
                    // gap is a plain time difference.
                    var lapDiff = DriversManche[i - 1].RealTotalLaps - DriversManche[i].RealTotalLaps;
                    if (lapDiff == 0)
                    {
                        // Same-lap gap = this driver's cumulative time minus that of the car
                        // ahead; e.g. 62.4 s − 61.1 s = 1.3 s. Distancerduced is set when the new
                        // gap is smaller than the previous mancheDelay.
                        DateTime d =DriversManche[i].progrTime.Last() .Subtract(DriversManche[i - 1].progrTime.Last().TimeOfDay);
                        if (DriversManche[i].mancheDelay.TimeOfDay > d.TimeOfDay)
                        {
                            DriversManche[i].Distancerduced = true;
                        }
                        else
                        {
                            DriversManche[i].Distancerduced = false;
                        }
                        DriversManche[i].mancheDelay = d;
                        DriversManche[i].LapDistManche = 0;
                        DriversManche[i].SectorDistManche = 0;
                    }
                    else
                    {
                        // zmiana na czas lidera
                        DateTime c = DriversManche[i].progrTime.Last() ;
                        // This driver's cumulative time is in c and that of the car ahead in
                        // leaderDateTime.
                        DateTime leaderDateTime = DriversManche[i - 1].progrTime.Last();
                        int aheadDriverId = DriversManche[i - 1].ID_Driver;

                        // aheadLane is taken from the heat entry and indexes AvgManche directly,
                        // so the lane average of the car ahead serves as the length of one lap.
                        int aheadLane = ThisRaceHeat
                            .Find(x => x.Driver.ID_Driver == aheadDriverId)
                            .Lane;

                        DateTime d = DriversManche[i - 1].AvgManche[aheadLane];
                        var ave = d.TimeOfDay;

                        // One lap down, but the car ahead crossed later. The delay is its lane
                        // average minus the time between the two crossings. E.g. a 5 s average
                        // with crossings at 61.0 s and 59.5 s gives 5 − 1.5 = 3.5 s.
                        if (lapDiff == 1 && leaderDateTime.TimeOfDay > c.TimeOfDay)
                        {
                            DateTime lapDateTime = leaderDateTime.Subtract(c.TimeOfDay);
                            if (ave >= lapDateTime.TimeOfDay)
                            {
                                DateTime oneLapDelay = d.Subtract(lapDateTime.TimeOfDay);
                                if (DriversManche[i].mancheDelay.TimeOfDay > oneLapDelay.TimeOfDay)
                                {
                                    DriversManche[i].Distancerduced = true;
                                }
                                else
                                {
                                    DriversManche[i].Distancerduced = false;
                                }
                                DriversManche[i].mancheDelay = oneLapDelay;
                            }
                            else
                            {
                                // When the crossings are further apart than the average lap, the
                                // delay is cleared to zero.
                                DriversManche[i].Distancerduced = false;
                                DriversManche[i].mancheDelay = new DateTime(0);
                            }

                            DriversManche[i].LapDistManche = 0;
                            DriversManche[i].SectorDistManche = 0;
                        }
                        else
                        {
                            // Otherwise the gap is shown as laps plus sectors. delta is how long
                            // after the car ahead this driver last crossed, and it is never
                            // negative.
                            TimeSpan delta =
                                c.TimeOfDay >= leaderDateTime.TimeOfDay
                                ? c.TimeOfDay.Subtract(leaderDateTime.TimeOfDay)
                                : TimeSpan.Zero;

                            int sec = 0;

                            if (ave.TotalMilliseconds > 0 && delta.TotalMilliseconds > 0)
                            {
                                // delta as a fraction of the ahead's lane average, capped at 0.99
                                // so that sec stays below Sectors. E.g. 2 s of a 5 s average on 4
                                // sectors gives 0.4 × 4 → sector 1.
                                double frac = delta.TotalMilliseconds / ave.TotalMilliseconds;

                                if (frac < 0.0)
                                    frac = 0.0;

                                if (frac > 0.99)
                                    frac = 0.99;

                                sec = (int)(frac * DAT_Global.CurrentSetting.RaceTrack.Sectors);
                            }

                            DriversManche[i].Distancerduced = false;

                            DriversManche[i].LapDistManche = lapDiff;  // sincroniza lapgap com sector

                            // The sector part is reported only when UseSectorGap is on.
                            DriversManche[i].SectorDistManche =
                                DAT_Global.CurrentSetting.UseSectorGap
                                    ? sec
                                    : 0;
                        }
                    }
                }
                catch
                {
                    // Any exception in the gap calculation, such as an empty progrTime or a
                    // missing heat entry, lands here; the delay falls back to the driver's own
                    // cumulative time.
                    Console.WriteLine(it.rr.bn());
                    DriversManche[i].mancheDelay = DriversManche[i].progrTime.Last();
                    DriversManche[i].SectorDistManche = 0;
                }

            }

            return thisIndex;
        }

        /// <summary>
        /// Ranks all race drivers as of timeToCheck, comparing time of day only. LapForRank is the
        /// count of progrTime entries not later than that time, minus one, plus the LapsDelta of
        /// corrections stamped by then. timeForRank is the last such entry and keeps its earlier
        /// value if none qualifies. Drivers are sorted by laps descending, then by earlier
        /// timeForRank, and gaps use overall averages. ThisRaceDrivers must not be empty.
        /// </summary>
        public List<object> Update_Dynamic_Position(DateTime timeToCheck)
        {
            List<DAT_Driver_in_Race> drivers = new List<DAT_Driver_in_Race>();

            foreach (var drv in ThisRaceDrivers)
            {
                drv.LapForRank = 0; // reset
                foreach (var t in drv.progrTime)
                {
                    if (t.TimeOfDay <= timeToCheck.TimeOfDay)
                    {
                        drv.timeForRank = t;
                        drv.LapForRank++;
                    }
                }

                // The -1 leaves out progrTime's starting entry; e.g. entries 0, 5.1 and 10.3 s,
                // all before timeToCheck, give 2 laps.
                drv.LapForRank -= 1; // ajusta pois vem +1

                // LapCorrections holds one list per lane; corrections from every lane up to
                // timeToCheck are counted.
                int correctionSum = drv.LapCorrections
                    .SelectMany(list => list)
                    .Where(c => c.Timestamp.TimeOfDay <= timeToCheck.TimeOfDay)
                    .Sum(c => c.LapsDelta);

                drv.LapForRank += correctionSum;

                // Same race projection as in Update_Race, recomputed from averageTime.
                drv.ProjectionLaps = drv.averageTime.TimeOfDay.TotalMilliseconds > 0
                    ? (int)((DAT_Global.CurrentSetting.Duration * DAT_Global.CurrentSetting.RaceTrack.LaneNumber * 1000) / drv.averageTime.TimeOfDay.TotalMilliseconds)
                    : 0;


                drivers.Add(drv);
            }

            // ORDEM OFICIAL
            drivers = ThisRaceDrivers
                .OrderByDescending(x => x.LapForRank)
                .ThenBy(x => x.timeForRank.TimeOfDay)
                .ToList();

            // TRATAR LÍDER FORA DO LOOP
            if (drivers[0].RankDelay.Ticks >= 0)
            {
                drivers[0].Distancerduced = true;
            }
            else
            {
                drivers[0].Distancerduced = false;
            }

            // The leader has no gap: laps, sectors and delay are zeroed, and it takes position 1.
            drivers[0].LapDistAll = 0;
            drivers[0].SectorDistAll = 0;
            drivers[0].RankDelay = new DateTime(0);
            drivers[0].RankPos = 1;

            // LOOP DOS FOLLOWERS
            for (int i = 1; i < drivers.Count; i++)
            {
                // RankPos is 1-based and follows the sorted order.
                drivers[i].RankPos = i + 1;

                try
                {
                    int lapDif = drivers[i - 1].LapForRank - drivers[i].LapForRank;

                    if (lapDif == 0)
                    {
                        // Same lap: the delay is the time between the two last crossings before
                        // timeToCheck.
                        DateTime t = drivers[i].timeForRank
                            .Subtract(drivers[i - 1].timeForRank.TimeOfDay);

                        if (drivers[i].RankDelay.TimeOfDay > t.TimeOfDay)
                        {
                            drivers[i].Distancerduced = true;
                        }
                        else
                        {
                            drivers[i].Distancerduced = false;
                        }

                        drivers[i].RankDelay = t;
                        drivers[i].LapDistAll = 0;
                        drivers[i].SectorDistAll = 0;
                    }
                    else
                    {
                        // Different laps. sec is how far the car ahead is into its next lap at
                        // timeToCheck, in sectors of its average lap, and followerSec is the same
                        // measure for this driver. E.g. 4 sectors, ahead crossed 3 s ago on a 5 s
                        // average → 0.6 → sector 2; this driver crossed 1 s ago → sector 0.
                        TimeSpan deltaFromLeaderLapStart = timeToCheck.TimeOfDay.Subtract(drivers[i - 1].timeForRank.TimeOfDay);

                        TimeSpan ave = drivers[i - 1].averageTime.TimeOfDay;
                        int sec = 0;

                        if (ave.TotalMilliseconds > 0)
                        {
                            double raw = deltaFromLeaderLapStart.TotalMilliseconds / ave.TotalMilliseconds;
                            if (raw < 0.0) raw = 0.0;
                            if (raw > 0.99) raw = 0.99; 
                            sec = (int)(raw * DAT_Global.CurrentSetting.RaceTrack.Sectors);
                        }

                        TimeSpan followerDeltaRaw = timeToCheck.TimeOfDay.Subtract(drivers[i].timeForRank.TimeOfDay);
                        TimeSpan follAve = drivers[i].averageTime.TimeOfDay;
                        int followerSec = 0;
                        if (follAve.TotalMilliseconds > 0)
                        {
                            double rawf = followerDeltaRaw.TotalMilliseconds / follAve.TotalMilliseconds;
                            if (rawf < 0.0) rawf = 0.0;
                            if (rawf > 0.99) rawf = 0.99;
                            followerSec = (int)(rawf * DAT_Global.CurrentSetting.RaceTrack.Sectors);
                        }

                        if (lapDif == 1)
                        {


                            // One lap down, and either the car ahead crossed later or this driver
                            // is further into its current lap. Then the gap is kept as a time, not
                            // laps, and the loop moves to the next driver.
                            if (drivers[i - 1].timeForRank.TimeOfDay > drivers[i].timeForRank.TimeOfDay || sec < followerSec)              
                            {
                                if (drivers[i - 1].timeForRank.TimeOfDay > drivers[i].timeForRank.TimeOfDay)
                                {
                                    DateTime f = drivers[i - 1].timeForRank
                                        .Subtract(drivers[i].timeForRank.TimeOfDay);



                                    if (ave >= f.TimeOfDay)
                                    {
                                        // Delay = the ahead's average lap minus the time between
                                        // the crossings; e.g. a 5 s average with crossings 1.2 s
                                        // apart gives 3.8 s.
                                        DateTime t = drivers[i - 1].averageTime - f.TimeOfDay;
                                        if (drivers[i].RankDelay.TimeOfDay > t.TimeOfDay)
                                        {
                                            drivers[i].Distancerduced = true;
                                        }
                                        else
                                        {
                                            drivers[i].Distancerduced = false;
                                        }


                                        drivers[i].RankDelay = t;
                                    }
                                    else
                                    {
                                        drivers[i].Distancerduced = false;
                                        drivers[i].RankDelay = new DateTime(0);

                                    }
                                }
                                else
                                {
                                    // Only the sector test held, so no delay is shown.
                                    drivers[i].Distancerduced = false;
                                    drivers[i].RankDelay = new DateTime(0);

                                }
                                drivers[i].LapDistAll = 0;
                                drivers[i].SectorDistAll = 0;
                                continue;
                            }

                        }
                            // Lap-plus-sector gap. If the car ahead is at least as far into its
                            // lap, the gap is lapDif laps and sec − followerSec sectors; otherwise
                            // it is one lap fewer and Sectors + sec − followerSec. E.g. 4 sectors,
                            // lapDif 2, sec 1 and followerSec 3 give 1 lap and 2 sectors.
                            drivers[i].Distancerduced = false;
                        //volta a frente do leader
                        if (sec >= followerSec)
                        {
                            drivers[i].LapDistAll = lapDif;
                            drivers[i].SectorDistAll = DAT_Global.CurrentSetting.UseSectorGap ? sec - followerSec : 0;
                        }
                        else
                        {
                            drivers[i].LapDistAll = lapDif-1 ;
                            drivers[i].SectorDistAll = DAT_Global.CurrentSetting.UseSectorGap ? DAT_Global.CurrentSetting.RaceTrack.Sectors + sec - followerSec : 0;
                        }

                    }
                }
                catch
                {
                    // On failure the delay becomes the driver's own crossing time, and the lap gap
                    // is lapDif − 1, never below 0.
                    drivers[i].RankDelay = drivers[i].timeForRank;
                    int lapDif = drivers[i - 1].LapForRank - drivers[i].LapForRank;
                    drivers[i].LapDistAll = lapDif <= 1 ? 0 : lapDif - 1;
                    drivers[i].SectorDistAll = 0;
                }
            }

            return drivers.Cast<object>().ToList();
        }
        /// <summary>
        /// Returns the heat entries of seated drivers in the order given by the same RankOrder call
        /// that UpdateManchePosition uses; empty lanes are left out.
        /// </summary>
        public List<object> DynamicHeatRank()
        {
            List<Heat> drivers = new List<Heat>();
            List<DAT_Driver_in_Race> drivers2 = new List<DAT_Driver_in_Race>();
            foreach (Heat h in ThisRaceHeat)
            {
                if (h.Driver.ID_Driver != -1)
                {
                    drivers2.Add(h.Driver);
                }

            }  //Força a ordem correta durante a manche
            drivers2 = DAT_Global.General.RankOrder(drivers2, DAT_Global.CurrentSetting.RaceTrack.FinishLane, 1, (DAT_Global.CurrentSetting.Duration * DAT_Global.CurrentSetting.RaceTrack.LaneNumber * 1000));
            foreach (DAT_Driver_in_Race drv in drivers2)
            {
                drivers.Add(ThisRaceHeat.Find(x => x.Driver.ID_Driver == drv.ID_Driver));
            }

            return drivers.Cast<object>().ToList();
        }

        /// <summary>
        /// For each lane from 0 to LaneNumber−1 that has a seated driver, sets residualTime, which
        /// Update_Race adds to the next first lap. With laps recorded, residual = raceduration ×
        /// CurrentManches minus the last cumulative time, or zero if that point is already passed.
        /// E.g. 120 s heats, CurrentManches 2 and a last crossing at 236.5 s give 3.5 s. With no
        /// laps, residual is raceduration × (CurrentManches + 1).
        /// </summary>
        public void UpdateProgrTime()
        {
            for(int indexLane = 0;indexLane < DAT_Global.CurrentSetting.RaceTrack.LaneNumber ; indexLane++)
            {
                // Every lane index needs a heat entry, because Find's result is dereferenced.
                if (ThisRaceHeat.Find(x => x.Lane == indexLane).Driver.ID_Driver != -1)
                {
                    int index = ThisRaceDrivers.FindIndex(x => x.ID_Driver == ThisRaceHeat.Find(a => a.Lane == indexLane).Driver.ID_Driver);
                    long ticksBeforeMissLap;
                    if(ThisRaceDrivers[index].progrTime.Count > 0)
                    {
                        ticksBeforeMissLap = DAT_Global.raceduration.TimeOfDay.Ticks * ThisRaceDrivers[index].CurrentManches;

                        if (ticksBeforeMissLap > ThisRaceDrivers[index].progrTime.Last().TimeOfDay.Ticks)
                        {
                            ThisRaceDrivers[index].residualTime = new DateTime(ticksBeforeMissLap).Subtract(ThisRaceDrivers[index].progrTime.Last().TimeOfDay);
                        }
                        else
                        {
                            ThisRaceDrivers[index].residualTime = new DateTime(0);
                        }
                    }
                    else
                    {
                        ThisRaceDrivers[index].residualTime = new DateTime(DAT_Global.raceduration.TimeOfDay.Ticks * (ThisRaceDrivers[index].CurrentManches+1));
                    }
                    Console.WriteLine(it.rr.bO() + index + it.rr.bo()+ ThisRaceDrivers[index].residualTime.TimeOfDay.ToString());

                }
            }         
        }

        /// <summary>
        /// Marks a received lap as best when it beats CompareTime (time of day only). A zero RxTime
        /// is replaced by backupTime and returns early, so RxBest keeps its previous value.
        /// </summary>
        public void BestAndFirst(Datatransporter tmpRx, DateTime CompareTime, DateTime backupTime)
        {
            if (tmpRx.RxTime.TimeOfDay.TotalMilliseconds == 0)
            {
                tmpRx.RxTime = backupTime;
                return;
            }

            if (tmpRx.RxTime.TimeOfDay < CompareTime.TimeOfDay)
            {
                tmpRx.RxBest = true;
            }

            else
            {
                tmpRx.RxBest = false;
            }
        }

        /// <summary>
        /// Lowers and returns the driver's tank level in percent, never below 0. Lane is a 0-based
        /// index into newLapTimes, and Duration is in seconds, so ms / Duration / 10 is a
        /// percentage of Duration.
        /// </summary>
        public double TankLevelCalc(DAT_Driver_in_Race drv, int Lane, int Duration)
        {

            if (DAT_Global.CurrentSetting.UseFuelSimulation) //simulate fuel consumption
            {
                // slowerBy is positive when this lap beat the race average. The average is shifted
                // by that difference weighted by FuelLapWeight percent, so faster laps burn more.
                double slowerBy = DAT_Global.RaceLapAve_ms - drv.newLapTimes[Lane].Last().TimeOfDay.TotalMilliseconds;
                drv.PercentLastLap = DAT_Global.RaceLapAve_ms + slowerBy * DAT_Global.CurrentSetting.FuelLapWeight / 100;
                // E.g. 5000 ms, Duration 120 and FuelPerRace 1 give 5000 / 120 / 10 ≈ 4.17 % for
                // the lap.
                drv.PercentLastLap = drv.PercentLastLap / Duration / 10 * DAT_Global.CurrentSetting.FuelPerRace;

                drv.TankLevel = drv.TankLevel - drv.PercentLastLap;

                // Laps left on the current level, the per-lap formula inverted with the average
                // lap; e.g. 50 %, 120 s, FuelPerRace 1 and a 5000 ms average give 12.
                drv.TankProjection = drv.averageTime.TimeOfDay.TotalMilliseconds > 0
                    ? (int)(drv.TankLevel * Duration * 10 / DAT_Global.CurrentSetting.FuelPerRace / drv.averageTime.TimeOfDay.TotalMilliseconds)
                    : 0;
            }
            else
            {
                // Without simulation the tank works as a timer: 100 minus the elapsed cumulative
                // time as a percentage of Duration, and TankProjection just mirrors
                // ProjectionLaps.
                drv.PercentLastLap = drv.newLapTimes[Lane].Last().TimeOfDay.TotalMilliseconds / Duration / 10;
                drv.TankLevel = 100 - (drv.progrTime.Last().TimeOfDay.TotalMilliseconds) / Duration / 10;

                drv.TankProjection = drv.ProjectionLaps;
            }
                if (drv.TankLevel < 0) { drv.TankLevel = 0; }
                return drv.TankLevel;

        }

        /// <summary>
        /// Adds PercentValue to the tank, caps it at 100 and recomputes the laps-left projection
        /// with TankLevelCalc's formula.
        /// </summary>
        public void CalculateRefill(DAT_Driver_in_Race drv, int PercentValue, int Duration)
        {
            drv.TankLevel = drv.TankLevel + PercentValue;
            if (drv.TankLevel > 100) { drv.TankLevel = 100; }

            drv.TankProjection = drv.averageTime.TimeOfDay.TotalMilliseconds > 0
                ? (int)(drv.TankLevel * Duration * 10 / DAT_Global.CurrentSetting.FuelPerRace / drv.averageTime.TimeOfDay.TotalMilliseconds)
                : 0;

        }

        /// <summary>
        /// Turns each heat driver's pending LapToSum and LapToSub into LapCorrection entries on its
        /// 0-based lane. Each entry is timestamped at the last cumulative time, or raceduration
        /// when there is none, and the pending values are cleared. Averages, projections and the
        /// race lap average are then recomputed as in Update_Race. Returns true if any driver was
        /// edited.
        /// </summary>
        public bool CheckLapEdit()
        {
            bool anyEdited = false;//flag to recalculate projection
            bool edit = false;
            foreach (Heat h in ThisRaceHeat)//modifica as duas listas
            {
                int v;
                if (h.Driver.LapToSum != 0)
                {
                    edit = true;
                    v = h.Driver.LapToSum;
                    h.Driver.LapToSum = 0;

                    // On an empty progrTime, LastOrDefault yields the default DateTime, so both
                    // tests send that case to raceduration.
                    DateTime ts = h.Driver.progrTime.LastOrDefault();
                    if (ts == default || ts.Ticks == 0)
                    {
                        ts = new DateTime(DAT_Global.raceduration.TimeOfDay.Ticks);
                    }

                    h.Driver.LapCorrections[h.Lane].Add(new LapCorrection(ts, v));


                }
                if (h.Driver.LapToSub != 0)//subtrai uma volta da qt erroneamente contada
                {
                    int t = h.Driver.LapToSub;
                    h.Driver.LapToSub = 0;
                    DateTime ts = h.Driver.progrTime.LastOrDefault();
                    if (ts == default || ts.Ticks == 0)
                    {
                        ts = new DateTime(DAT_Global.raceduration.TimeOfDay.Ticks);
                    }

                    // A subtraction is stored as a negative LapsDelta, which
                    // Update_Dynamic_Position adds up with the rest.
                    h.Driver.LapCorrections[h.Lane].Add(new LapCorrection(ts, -t));
                    edit = true;

                }
                // edit is cleared after each recompute so that only edited drivers are
                // recalculated; progrTime must be non-empty here, since Last() is used.
                if (edit)
                {
                    DateTime d = h.Driver.progrTime.Last();
                    Double c = (double)d.TimeOfDay.Ticks / h.Driver.RealTotalLaps;
                    h.Driver.averageTime = new DateTime((long)c);


                    Double ProjectionAverage = h.Driver.averageTime.TimeOfDay.TotalMilliseconds > 0
                        ? (DAT_Global.CurrentSetting.Duration * DAT_Global.CurrentSetting.RaceTrack.LaneNumber * 1000) / h.Driver.averageTime.TimeOfDay.TotalMilliseconds
                        : 0;
                    h.Driver.ProjectionLaps = (int)ProjectionAverage;
                    h.Driver.ProjectionSect = (int)(ProjectionAverage % 1 * DAT_Global.CurrentSetting.RaceTrack.Sectors);

                    #region New Manche Calculation
                    // Uses the adjusted lane laps, as Update_Race does; here ProjectionSect comes
                    // from the overall projection rather than the lane one.
                    double dbc = h.Driver.MancheLaps[h.Lane] - h.Driver.ManchesSubLaps[h.Lane] + h.Driver.ManchesAddLaps[h.Lane];
                    d = h.Driver.progTmanche[h.Lane];
                    c = d.TimeOfDay.Ticks / dbc;
                    h.Driver.AvgManche[h.Lane] = new DateTime((long)c);

                    h.Driver.ProjManche = h.Driver.AvgManche[h.Lane].TimeOfDay.TotalMilliseconds > 0
                        ? (int)((DAT_Global.CurrentSetting.Duration) * 1000 / h.Driver.AvgManche[h.Lane].TimeOfDay.TotalMilliseconds)
                        : 0;
                    // Same running race-average update as in Update_Race, using the last lap of
                    // this lane.
                    if (DAT_Global.RaceLapAve_ms == 0) { DAT_Global.RaceLapAve_ms = h.Driver.newLapTimes[h.Lane].Last().TimeOfDay.TotalMilliseconds; }
                    else if (h.Driver.newLapTimes[h.Lane].Last().TimeOfDay.TotalMilliseconds < DAT_Global.RaceLapAve_ms * 1.5) { DAT_Global.RaceLapAve_ms = (h.Driver.newLapTimes[h.Lane].Last().TimeOfDay.TotalMilliseconds + DAT_Global.RaceLapAve_ms) / 2; }
                    #endregion

                    anyEdited = true;
                    edit = false;
                }
            }
            return anyEdited;
        }
    }
}

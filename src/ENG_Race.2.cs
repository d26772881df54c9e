/*
 * Turns lap events into per-driver timing figures and rankings for a race run on several lanes,
 * with one manche per lane. Update_Race adds each lap to a driver's per-lane and cumulative time
 * lists, then refreshes averages, projections and the shared DAT_Global.RaceLapAve_ms. On a
 * driver's first lap it also adds the residualTime that UpdateProgrTime computed. CheckLapEdit
 * turns pending LapToSum and LapToSub values into timestamped LapCorrections, which
 * Update_Dynamic_Position sums when it ranks every driver at a given moment. UpdateManchePosition
 * and DynamicHeatRank rank only the occupied heat lanes through DAT_Global.General.RankOrder.
 * Lanes are 1-based in Update_Race but 0-based where a Heat.Lane or a Lane argument indexes
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Threading;
using static NORRELIX.EnvironmentVariables;

namespace NORRELIX
{
    /// <summary>
    /// Holds the driver list and heat assignment for one race; every method reads or writes these
    /// two lists and fields of DAT_Global.
    /// </summary>
    public class ENG_Race
    {
        /// <summary>
        /// Full entrant list; Update_Race, UpdateReact, UpdateProgrTime and Update_Dynamic_Position
        /// find drivers here by ID_Driver.
        /// </summary>
        public List<DAT_Driver_in_Race> ThisRaceDrivers { get; set; }
        /// <summary>
        /// Lane assignments of the current heat; an entry whose Driver.ID_Driver is -1 marks an
        /// empty lane and is skipped when ranking.
        /// </summary>
        public List<Heat> ThisRaceHeat { get; set; }

        /// <summary>
        /// Stores a reaction time on the driver with the given ID; an unknown ID makes FindIndex
        /// return -1 and nothing changes.
        /// </summary>
        public void UpdateReact(int idDriver, DateTime TimeLaps)
        {
            int Index;

            Index = ThisRaceDrivers.FindIndex(x => x.ID_Driver == idDriver);
            if (Index >= 0)
            {
                ThisRaceDrivers[Index].reactionTime = TimeLaps;
            }
        }

        /// <summary>
        /// Records one lap for a driver on a 1-based Lane and returns RealTotalLaps after the
        /// update. The index from FindIndex is used without a check, so the driver must be in
        /// ThisRaceDrivers, and progrTime must already hold an entry for Last() to add to.
        /// </summary>
        public int Update_Race(int idDriver, int Lane, int Laps, DateTime TimeLaps, bool best)
        {
            int Index;
            Index = ThisRaceDrivers.FindIndex(x => x.ID_Driver == idDriver);

            // Laps == 1 adds residualTime from UpdateProgrTime, so the first lap of a manche also
            // carries the gap between the driver's last cumulative time and the manche boundary.
            if (Laps == 1)
            {
                //Add the Residual Time to the First Lap Time
                ThisRaceDrivers[Index].newLapTimes[Lane - 1].Add(TimeLaps + ThisRaceDrivers[Index].residualTime.TimeOfDay);
            }
            else
            {
                //Add the Lap Time to the corrisponding driver
                ThisRaceDrivers[Index].newLapTimes[Lane - 1].Add(TimeLaps);
            }

            //Update information for Last Lap
            ThisRaceDrivers[Index].Total_Laps++;
            // MancheLaps counts raw laps per lane; the ManchesSubLaps and ManchesAddLaps
            // adjustments are applied only when averaging below.
            ThisRaceDrivers[Index].MancheLaps[Lane - 1]++;
            // progrTime is a running total: the new entry is the previous total plus the lap just
            // stored, so a 12.0 s total and a 4.1 s lap append 16.1 s, residual included.
            ThisRaceDrivers[Index].progrTime.Add(ThisRaceDrivers[Index].progrTime.Last()
                                               + ThisRaceDrivers[Index].newLapTimes[Lane - 1].Last().TimeOfDay);
            // Per-lane running total, the numerator of AvgManche.
            ThisRaceDrivers[Index].progTmanche[Lane - 1] = ThisRaceDrivers[Index].progTmanche[Lane - 1]
                                                         + ThisRaceDrivers[Index].newLapTimes[Lane - 1].Last().TimeOfDay;

            //Calculate the Average Time for the Driver
            Double calcAvg, ManchePos;
            // Se c'e un giro addizionale lo usiamo per tarare l'average, altrimenti in competizioni con sole 5 ore i tempi medi possono cominciare
            //con 180.000 in alcuni casi
            calcAvg = (double)ThisRaceDrivers[Index].progrTime.Last().TimeOfDay.Ticks / ThisRaceDrivers[Index].RealTotalLaps;
            // Whole-race average lap is the cumulative ticks divided by RealTotalLaps, e.g. 60 s
            // over 20 laps gives 3 s, kept in the TimeOfDay of a DateTime.
            ThisRaceDrivers[Index].averageTime = new DateTime((long)calcAvg);
            //Calculate the Lap Projection for the Driver
            ManchePos = ((double)DAT_Global.CurrentSetting.Duration
                                                        * DAT_Global.CurrentSetting.RaceTrack.LaneNumber * 1000)
                                                                     / ((double)ThisRaceDrivers[Index].averageTime.TimeOfDay.TotalMilliseconds);

            // Race projection treats Duration as seconds per lane: 180 s × 4 lanes × 1000 / 3000
            // ms average gives 240 laps, truncated.
            ThisRaceDrivers[Index].ProjectionLaps = (int)ManchePos;

            //Calcolo progressivi manche e Average per Manche
            int tempLaps;
            // Net lap count on this lane, e.g. 30 counted − 1 subtracted + 0 added = 29, used as
            // the divisor of the manche average.
            tempLaps = ThisRaceDrivers[Index].MancheLaps[Lane - 1] - ThisRaceDrivers[Index].ManchesSubLaps[Lane - 1]
                                                                   + ThisRaceDrivers[Index].ManchesAddLaps[Lane - 1];

            calcAvg = (double)ThisRaceDrivers[Index].progTmanche[Lane - 1].TimeOfDay.Ticks 
                    / tempLaps;
            // Manche average = lane time total / net laps, e.g. 203 s / 29 laps = 7 s.
            ThisRaceDrivers[Index].AvgManche[Lane - 1] = new DateTime((long)calcAvg);
            ManchePos = (DAT_Global.CurrentSetting.Duration * 1000d)
                      / ThisRaceDrivers[Index].AvgManche[Lane - 1].TimeOfDay.TotalMilliseconds;
            // The manche projection uses Duration alone, since a manche covers one lane.
            ThisRaceDrivers[Index].ProjManche = (int)ManchePos;
            // The fractional lap becomes a sector: 180000 / 7000 = 25.714 gives ProjManche 25 and,
            // with 10 sectors, ProjectionSect 7.
            ThisRaceDrivers[Index].ProjectionSect = (int)(ManchePos % 1 * DAT_Global.CurrentSetting.RaceTrack.Sectors);

            // RaceLapAve_ms is shared by all drivers; 0 means no lap yet, so the first lap seeds
            // it.
            if (DAT_Global.RaceLapAve_ms == 0.00)
            {
                DAT_Global.RaceLapAve_ms = ThisRaceDrivers[Index].newLapTimes[Lane - 1].Last().TimeOfDay.TotalMilliseconds;
            }
            else
            {
                // Laps at or above 1.5× the current average are ignored; others are averaged with
                // it. With an average of 4000 ms, a 5000 ms lap gives 4500, while a 7000 ms lap
                // leaves it at 4000.
                if (ThisRaceDrivers[Index].newLapTimes[Lane - 1].Last().TimeOfDay.TotalMilliseconds < DAT_Global.RaceLapAve_ms * 1.5)
                {
                    DAT_Global.RaceLapAve_ms = (ThisRaceDrivers[Index].newLapTimes[Lane - 1].Last().TimeOfDay.TotalMilliseconds
                                             + DAT_Global.RaceLapAve_ms) / 2;
                }
            }

            // The best flag comes from the caller (BestAndFirst sets RxBest); Best_Laps stores the
            // raw TimeLaps, without the first-lap residual.
            if (best)
            {
                //Update Best Laps for the Driver
                ThisRaceDrivers[Index].Best_Laps[Lane - 1] = TimeLaps;

                //If is the Fastest Lap in the Race, Update the Fastest for this Race and for the GrandPrix
                if (TimeLaps.TimeOfDay.TotalMilliseconds < DAT_Global.TheFastest.TimeOfDay.TotalMilliseconds)
                {
                    // TheFastest is global, so the fastest lap is compared across all drivers.
                    DAT_Global.TheFastest = TimeLaps;
                }
            }

            //Return Last Lap's Time to Function
            return ThisRaceDrivers[Index].RealTotalLaps;
        }

        /// <summary>
        /// Ranks the heat with RankOrder, writes each driver's 1-based ManchePos, then refreshes
        /// gap data from second place down to IDDriver; drivers ranked behind it keep earlier
        /// values. Returns that driver's 0-based rank, or -1 when absent. At least one occupied
        /// lane is needed for driverList[0].
        /// </summary>
        public int UpdateManchePosition(int IDDriver)
        {
            //Declaration:
            var driverList = new List<DAT_Driver_in_Race>();
            var tempList = new List<DAT_Driver_in_Race>();
            int Index;

            foreach (var i in ThisRaceHeat)
            {
                // ID -1 is an empty lane.
                if (i.Driver.ID_Driver != -1)
                {
                    tempList.Add(i.Driver);
                }
            }

            driverList = DAT_Global.General.RankOrder(tempList,
                                                      DAT_Global.CurrentSetting.RaceTrack.FinishLane,
                                                      1,
                                                      (DAT_Global.CurrentSetting.Duration
                                                    * DAT_Global.CurrentSetting.RaceTrack.LaneNumber
                                                    * 1000));

            {
                int cnt = 0;
                while (cnt < driverList.Count)
                {
                    // The position is written on the Driver object reached through ThisRaceHeat,
                    // looked up by ID.
                    ThisRaceHeat.Find(x => x.Driver.ID_Driver == driverList[cnt].ID_Driver).Driver.ManchePos = cnt + 1;
                    cnt++;
                }
            }
            // The leader has no gap to anyone.
            driverList[0].LapDistManche = 0;
            driverList[0].mancheDelay = new DateTime(0);

            //Reorder list
            Index = driverList.FindIndex(x => x.ID_Driver == IDDriver);

            // Index 0 (leader) or -1 (not found) skips the gap loop.
            if (Index > 0)
            {
                // Each driver is compared only with the one directly ahead in the ranking.
                for (int cnt = 1; cnt <= Index; cnt++)
                {
                    try
                    {
                        //Check how is distance by the next driver:
                        int driodistance = driverList[cnt - 1].RealTotalLaps - driverList[cnt].RealTotalLaps;

                        // On the same lap the gap is own total minus the leader's; Distancerduced
                        // is true when the stored gap from the last call was larger, e.g. 2.0 s
                        // before and 1.6 s now.
                        if (driodistance == 0)
                        {
                            DateTime timedistance = driverList[cnt].progrTime.Last().Subtract(driverList[cnt - 1]
                                                                                                              .progrTime.Last()
                                                                                                              .TimeOfDay);
                            if (driverList[cnt].mancheDelay.TimeOfDay > timedistance.TimeOfDay)
                            {
                                driverList[cnt].Distancerduced = true;
                            }
                            else
                            {
                                driverList[cnt].Distancerduced = false;
                            }

                            driverList[cnt].mancheDelay = timedistance;
                            driverList[cnt].LapDistManche = 0;
                        }
                        else if (driodistance == 1)
                        {
                            // One lap apart, a time gap is estimated only when the driver ahead
                            // crossed later.
                            if (driverList[cnt - 1].progrTime.Last().TimeOfDay > driverList[cnt].progrTime.Last().TimeOfDay)
                            {
                                DateTime temptime = driverList[cnt - 1].progrTime.Last().Subtract(driverList[cnt].progrTime.Last().TimeOfDay);
                                // The gap is the ahead driver's manche average minus how much
                                // later it crossed, e.g. 4.0 s − 1.5 s = 2.5 s. The AvgManche slot
                                // is always the lane of IDDriver's heat entry, whichever pair is
                                // compared.
                                DateTime timedistance = driverList[cnt - 1].AvgManche[ThisRaceHeat.Find(x => x.Driver.ID_Driver == IDDriver).Lane].Subtract(temptime.TimeOfDay);
                                if (driverList[cnt].mancheDelay.TimeOfDay > timedistance.TimeOfDay)
                                {
                                    driverList[cnt].Distancerduced = true;
                                }
                                else
                                {
                                    driverList[cnt].Distancerduced = false;
                                }
                                driverList[cnt].mancheDelay = timedistance;
                                driverList[cnt].LapDistManche = 0;
                            }
                            else
                            {
                                // Otherwise mancheDelay keeps its previous value.
                                driverList[cnt].Distancerduced = false;
                                driverList[cnt].LapDistManche = 0;
                            }
                        }
                        else
                        {
                            driverList[cnt].Distancerduced = false;
                            // Two or more laps behind stores full laps of distance, e.g. 3 laps
                            // gives 2; mancheDelay is left unchanged.
                            driverList[cnt].LapDistManche = driodistance - 1;
                        }
                    }
                    catch
                    {
                        Console.WriteLine(ia.qr.Fv());
                        // If any step above throws, the driver's own cumulative time becomes its
                        // delay.
                        driverList[cnt].mancheDelay = driverList[cnt].progrTime.Last();
                    }
                }
            }

            return Index;
        }

        /// <summary>
        /// Ranks all of ThisRaceDrivers as they stood at timeToCheck and fills LapForRank, RankPos,
        /// RankDelay, LapDistAll and Distancerduced. Returns the sorted drivers as objects; an
        /// empty ThisRaceDrivers makes driverList[0] throw.
        /// </summary>
        public List<object> Update_Dynamic_Position(DateTime timeToCheck)
        {
            //Declaration:
            var tempList = new List<DAT_Driver_in_Race>();
            var driverList = new List<DAT_Driver_in_Race>();

            //Search the laps:
            foreach (var driver in ThisRaceDrivers)
            {
                driver.LapForRank = 0;
                // Counts cumulative entries whose time of day is at or before timeToCheck's;
                // timeForRank ends as the last match in list order. It is not reset, so a driver
                // with no match keeps the value from an earlier call.
                foreach (var laptime in driver.progrTime)
                {
                    if (laptime.TimeOfDay <= timeToCheck.TimeOfDay)
                    {
                        driver.timeForRank = laptime;
                        driver.LapForRank++;
                    }
                }
                // N matching entries give N-1 laps, in line with progrTime holding a starting
                // entry before Update_Race adds laps; with no match the result is -1.
                driver.LapForRank--;

                // Corrections from every lane stamped at or before the time are summed, e.g. +2
                // and −1 give +1.
                int delta = driver.LapCorrections
                    .SelectMany(list => list)
                    .Where(c => c.Timestamp.TimeOfDay <= timeToCheck.TimeOfDay)
                    .Sum(c => c.LapsDelta);

                driver.LapForRank = driver.LapForRank + delta;

                // Same race projection as Update_Race, from the current averageTime.
                driver.ProjectionLaps = (int)((double)DAT_Global.CurrentSetting.Duration
                                                   * DAT_Global.CurrentSetting.RaceTrack.LaneNumber * 1000
                                                                                                    / driver.averageTime.TimeOfDay.TotalMilliseconds);

                tempList.Add(driver);
            }
            //Reorder list
            driverList = ThisRaceDrivers.OrderByDescending(x => x.LapForRank)
                                        .ThenBy(x => x.timeForRank.TimeOfDay)
                                        .ToList();

            //Workload for find time distance between one and other
            if (driverList[0].RankDelay.Ticks >= 0)
            {
                driverList[0].Distancerduced = true;
            }
            else
            {
                driverList[0].Distancerduced = false;
            }
            // The order above puts more laps first and, at equal laps, the earlier crossing first;
            // the leader then gets zero delay, zero lap distance and position 1.
            driverList[0].LapDistAll = 0;
            driverList[0].RankDelay = new DateTime(0);
            driverList[0].RankPos = 1;
            // Each driver's gap is measured to the one directly ahead; RankPos is 1-based.
            for (int cnt = 1; cnt < driverList.Count; cnt++)
            {
                driverList[cnt].RankPos = cnt + 1;
                try
                {
                    //Check how is distance by the next driver:
                    int driodistance = driverList[cnt - 1].LapForRank - driverList[cnt].LapForRank;
                    // On equal laps the delay is the difference of crossing times; Distancerduced
                    // is true when the previous RankDelay was larger.
                    if (driodistance == 0)
                    {
                        DateTime timedistance = driverList[cnt].timeForRank.Subtract(driverList[cnt - 1].timeForRank.TimeOfDay);
                        if (driverList[cnt].RankDelay.TimeOfDay > timedistance.TimeOfDay)
                        {
                            driverList[cnt].Distancerduced = true;
                        }
                        else
                        {
                            driverList[cnt].Distancerduced = false;
                        }

                        driverList[cnt].RankDelay = timedistance;
                        driverList[cnt].LapDistAll = 0;
                    }
                    else if (driodistance == 1)
                    {
                        // One lap behind, a time gap is estimated only when the driver ahead
                        // crossed later.
                        if (driverList[cnt - 1].timeForRank.TimeOfDay > driverList[cnt].timeForRank.TimeOfDay)
                        {
                            DateTime temptime = driverList[cnt - 1].timeForRank.Subtract(driverList[cnt].timeForRank.TimeOfDay);
                            // The gap is the ahead driver's average lap minus its later crossing,
                            // e.g. 4.0 s − 1.5 s = 2.5 s; if the lag exceeds the average, the
                            // delay is set to zero instead.
                            if (driverList[cnt - 1].averageTime.TimeOfDay >= temptime.TimeOfDay)
                            {
                                DateTime timedistance = driverList[cnt - 1].averageTime.Subtract(temptime.TimeOfDay);

                                if (driverList[cnt].RankDelay.TimeOfDay > timedistance.TimeOfDay)
                                {
                                    driverList[cnt].Distancerduced = true;
                                }
                                else
                                {
                                    driverList[cnt].Distancerduced = false;
                                }
                                driverList[cnt].RankDelay = timedistance;
                            }
                            else
                            {
                                driverList[cnt].Distancerduced = false;
                                driverList[cnt].RankDelay = new DateTime(0);
                            }
                            driverList[cnt].LapDistAll = 0;
                        }
                        else
                        {
                            // Ahead crossed earlier or at the same time: RankDelay keeps its
                            // previous value.
                            driverList[cnt].Distancerduced = false;
                            driverList[cnt].LapDistAll = 0;
                        }
                    }
                    else
                    {
                        driverList[cnt].Distancerduced = false;
                        // Two or more laps behind stores full laps of distance and leaves
                        // RankDelay unchanged.
                        driverList[cnt].LapDistAll = driverList[cnt - 1].LapForRank - driverList[cnt].LapForRank - 1;
                    }
                }
                catch
                {
                    // If any step throws, the own crossing time becomes the delay and the lap
                    // distance is still derived, 0 for one lap or less.
                    driverList[cnt].RankDelay = driverList[cnt].timeForRank;
                    int lapCheck = driverList[cnt - 1].LapForRank - driverList[cnt].LapForRank;
                    driverList[cnt].LapDistAll = lapCheck <= 1 ? 0 : lapCheck - 1;
                }
            }

            return driverList.Cast<object>().ToList();
        }

        //Calculate the Dynamic Heat Rank:
        public List<object> DynamicHeatRank()
        {
            //Declaration:
            var hrList = new List<Heat>();
            var tempList = new List<DAT_Driver_in_Race>();

            foreach (var i in ThisRaceHeat)
            {
                if (i.Driver.ID_Driver != -1)
                {
                    tempList.Add(i.Driver);
                }
            }

            // Same RankOrder arguments as UpdateManchePosition, so both methods order the heat
            // alike.
            tempList = DAT_Global.General.RankOrder(tempList,
                                                    DAT_Global.CurrentSetting.RaceTrack.FinishLane,
                                                    1,
                                                    (DAT_Global.CurrentSetting.Duration
                                                    * DAT_Global.CurrentSetting.RaceTrack.LaneNumber
                                                    * 1000));
            foreach (var i in tempList)
            {
                // Maps each ranked driver back to its Heat entry so callers also get the lane;
                // empty lanes are absent from the result.
                hrList.Add(ThisRaceHeat.Find(x => x.Driver.ID_Driver == i.ID_Driver));
            }

            return hrList.Cast<object>().ToList();
        }

        /// <summary>
        /// For each occupied lane, stores in residualTime how far the driver's cumulative time
        /// falls short of raceduration × CurrentManches; Update_Race adds this to the next first
        /// lap.
        /// </summary>
        public void UpdateProgrTime()
        {
            for (int i = 0; i < DAT_Global.CurrentSetting.RaceTrack.LaneNumber; i++)
            {
                // Heat lanes are 0-based here; each lane number must have a heat entry for Find to
                // return.
                if (ThisRaceHeat.Find(x => x.Lane == i).Driver.ID_Driver != -1)
                {
                    int driver;
                    driver = ThisRaceDrivers.FindIndex(x => x.ID_Driver == ThisRaceHeat.Find(a => a.Lane == i).Driver.ID_Driver);

                    //If driver not yet complete Manche is Normal Progressive time, like normal case
                    if (ThisRaceDrivers[driver].progrTime.Count > 0)
                    {
                        long tempProg = 0;
                        // Example: raceduration 3:00 and CurrentManches 2 give a boundary of 6:00;
                        // a last total of 5:57.2 gives a residual of 2.8 s, and a total at or past
                        // 6:00 gives zero.
                        tempProg = DAT_Global.raceduration.TimeOfDay.Ticks * ThisRaceDrivers[driver].CurrentManches;
                        if (tempProg > ThisRaceDrivers[driver].progrTime.Last().TimeOfDay.Ticks)
                        {
                            ThisRaceDrivers[driver].residualTime = new DateTime(tempProg)
                                                                 .Subtract(ThisRaceDrivers[driver].progrTime.Last().TimeOfDay);
                        }
                        else
                        {
                            ThisRaceDrivers[driver].residualTime = new DateTime(0);
                        }
                    }
                    //If Driver completed all Race lap is Progressive time increment Race Duration
                    else
                    {
                        // With no cumulative entries, the residual is the full span up to the next
                        // manche boundary, raceduration × (CurrentManches + 1).
                        ThisRaceDrivers[driver].residualTime = new DateTime(DAT_Global.raceduration.TimeOfDay.Ticks
                                                                          * (ThisRaceDrivers[driver].CurrentManches + 1));
                    }
                    Console.WriteLine(ia.qr.FW()
                                       + driver + ia.qr.Fw()
                                       + ThisRaceDrivers[driver].residualTime.TimeOfDay);
                }
            }
        }

        /// <summary>
        /// Sets RxBest only when RxTime's time of day is strictly below CompareTime's, so ties are
        /// not best. A zero RxTime is replaced by backupTime, and RxBest is left untouched.
        /// </summary>
        public void BestAndFirst(Datatransporter tmpRx, DateTime CompareTime, DateTime backupTime)
        {
            if (tmpRx.RxTime.TimeOfDay.TotalMilliseconds == 0)
            {
                tmpRx.RxTime = backupTime;
                return;
            }
            //Search if is the best:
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
        /// Subtracts one lap's fuel from TankLevel, refreshes TankProjection and returns the level
        /// clamped at 0. Lane indexes newLapTimes directly, 0-based. Dividing ms by Duration and 10
        /// gives a percentage of Duration × 1000 ms.
        /// </summary>
        public double TankLevelCalc(DAT_Driver_in_Race drv, int Lane, int Duration)
        {
            if (DAT_Global.CurrentSetting.UseFuelSimulation == true)
            {
                double DiffMsec = DAT_Global.RaceLapAve_ms - drv.newLapTimes[Lane].Last().TimeOfDay.TotalMilliseconds;

                // Fuel time blends the race average with this lap: average 4000 ms, lap 3800 ms
                // and weight 50 give 4100 ms. Weight 0 always uses the average, and faster laps
                // cost more.
                drv.PercentLastLap = DAT_Global.RaceLapAve_ms + DiffMsec * DAT_Global.CurrentSetting.FuelLapWeight / 100;
                //Convert miliseconds in Liters used
                drv.PercentLastLap = drv.PercentLastLap / Duration / 10 * DAT_Global.CurrentSetting.FuelPerRace;
                // Continuing the example: 4100 / 180 / 10 = 2.278, times FuelPerRace, is removed
                // from the tank.
                drv.TankLevel -= drv.PercentLastLap;

                // Reverses the conversion to count laps left: level 50, Duration 180, FuelPerRace
                // 1 and a 4000 ms average give 50 × 1800 / 4000 = 22.
                drv.TankProjection = (int)((drv.TankLevel)
                                                          * Duration
                                                          * 10
                                           / DAT_Global.CurrentSetting.FuelPerRace
                                           / drv.averageTime.TimeOfDay.TotalMilliseconds);
            }
            else // OLD VERSION OF FUEL CALCULATION
            {
                // Without simulation, the last lap's share is its ms as a percentage of Duration.
                drv.PercentLastLap = drv.newLapTimes[Lane].Last().TimeOfDay.TotalMilliseconds / Duration / 10;

                // The level is 100 minus the cumulative time as a percentage of Duration, e.g. 90
                // s of 180 s leaves 50; totals past Duration go negative and are clamped below.
                drv.TankLevel = 100 -  drv.progrTime.Last().TimeOfDay.TotalMilliseconds  / Duration / 10;

                // The tank projection simply follows the race lap projection.
                drv.TankProjection = drv.ProjectionLaps;

            }
            if (drv.TankLevel < 0)
            {
                drv.TankLevel = 0;
            }

            return drv.TankLevel;
        }

        /// <summary>
        /// Adds PercentValue to the tank, caps it at 100, and recomputes TankProjection with the
        /// same formula as the fuel simulation.
        /// </summary>
        public void CalculateRefill(DAT_Driver_in_Race drv, int PercentValue, int Duration)
        {
            drv.TankLevel += PercentValue;
            if (drv.TankLevel > 100)
            {
                drv.TankLevel = 100;
            }

            drv.TankProjection = (int)(drv.TankLevel
                                                      * Duration
                                                      * 10
                                      / DAT_Global.CurrentSetting.FuelPerRace
                                      / drv.averageTime.TimeOfDay.TotalMilliseconds);
        }

        /// <summary>
        /// Applies pending manual lap edits on every heat entry. Each non-zero LapToSum or LapToSub
        /// is reset to 0 and logged as a positive or negative LapCorrection on that lane, then the
        /// driver's averages and projections are recomputed. Lap lists are not changed;
        /// Update_Dynamic_Position applies the corrections by timestamp. Returns true if any entry
        /// was edited.
        /// </summary>
        public bool CheckLapEdit()
        {
            bool retValue = false;
            bool flag = false;
            foreach (var item in ThisRaceHeat)
            {
                if (item.Driver.LapToSum != 0)
                {
                    flag = true;
                    var EditValue = item.Driver.LapToSum;
                    item.Driver.LapToSum = 0;
                    DateTime TimestampEdit = item.Driver.progrTime.LastOrDefault();
                    // Without a usable cumulative time, the edit is stamped at raceduration, so it
                    // counts only once the ranking time reaches it.
                    if (TimestampEdit == default(DateTime) || TimestampEdit.Ticks == 0)
                    {
                        TimestampEdit = new DateTime(DAT_Global.raceduration.TimeOfDay.Ticks);
                    }
                    // Heat.Lane indexes the per-lane list directly, 0-based.
                    item.Driver.LapCorrections[item.Lane].Add(new LapCorrection(TimestampEdit, +EditValue));
                }
                if (item.Driver.LapToSub != 0)
                {
                    var EditValue = item.Driver.LapToSub;
                    item.Driver.LapToSub = 0;
                    DateTime TimestampEdit = item.Driver.progrTime.LastOrDefault();
                    if (TimestampEdit == default(DateTime) || TimestampEdit.Ticks == 0)
                    {
                        TimestampEdit = new DateTime(DAT_Global.raceduration.TimeOfDay.Ticks);
                    }
                    item.Driver.LapCorrections[item.Lane].Add(new LapCorrection(TimestampEdit, -EditValue));
                    flag = true;
                }
                // flag is cleared at the end of this block, so each heat entry is judged on its
                // own edits.
                if (flag)
                {
                    // Same whole-race average and projection as Update_Race.
                    double calcAvg = (double) item.Driver.progrTime.Last().TimeOfDay.Ticks / item.Driver.RealTotalLaps;
                    item.Driver.averageTime = new DateTime((long)calcAvg);
                    double tempLapPos = ((double)DAT_Global.CurrentSetting.Duration
                                                                           * DAT_Global.CurrentSetting.RaceTrack.LaneNumber * 1000)
                                                                     / ((double)item.Driver.averageTime.TimeOfDay.TotalMilliseconds);
                    item.Driver.ProjectionLaps = (int)tempLapPos;
                    // Here ProjectionSect comes from the race projection, while Update_Race takes
                    // it from the manche projection.
                    item.Driver.ProjectionSect = (int)(tempLapPos % 1 * DAT_Global.CurrentSetting.RaceTrack.Sectors);

                    // Net lap count on this lane, the divisor of the manche average.
                    double tempLaps = (item.Driver.MancheLaps[item.Lane]
                                       - item.Driver.ManchesSubLaps[item.Lane]
                                       + item.Driver.ManchesAddLaps[item.Lane]);
                    calcAvg = item.Driver.progTmanche[item.Lane].TimeOfDay.Ticks / tempLaps;

                    item.Driver.AvgManche[item.Lane] = new DateTime((long)calcAvg);
                    item.Driver.ProjManche = (int)((DAT_Global.CurrentSetting.Duration * 1000d)/ item.Driver.AvgManche[item.Lane].TimeOfDay.TotalMilliseconds);

                    // Same seed-and-1.5× rule as Update_Race, applied to the driver's latest lap
                    // on this lane.
                    if (DAT_Global.RaceLapAve_ms == 0.00)
                    {
                        DAT_Global.RaceLapAve_ms = item.Driver.newLapTimes[item.Lane].Last().TimeOfDay.TotalMilliseconds;
                    }
                    else
                    {
                        if (item.Driver.newLapTimes[item.Lane].Last().TimeOfDay.TotalMilliseconds < DAT_Global.RaceLapAve_ms * 1.5)
                        {
                            DAT_Global.RaceLapAve_ms = (item.Driver.newLapTimes[item.Lane].Last().TimeOfDay.TotalMilliseconds
                                                     + DAT_Global.RaceLapAve_ms) / 2;
                        }
                    }
                    retValue = true;
                    flag = false;
                }
            }
            // True when at least one heat entry had an edit.
            return retValue;
        }
    }
}

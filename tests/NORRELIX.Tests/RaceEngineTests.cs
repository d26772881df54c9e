/*
 * These tests drive the race engine through the shared static DAT_Global: ENG_Race records laps
 * and ranks heats, and DAT_Global.General rotates heats and orders final rankings. Each test first
 * sets DAT_Global.CurrentSetting.RaceTrack to two lanes, then builds drivers with the Driver
 * helper, which other test classes reuse. Lap times and crossing times are DateTimes built from
 * TimeSpan ticks, so the expected delays and averages can be checked as plain seconds.
 */
using System;
using System.Collections.Generic;
using NORRELIX;
using Xunit;

// The tests share the program's static state (DAT_Global), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NORRELIX.Tests
{
    public class RaceEngineTests
    {
        /// <summary>
        /// Init runs before the ID and names are set. The N and F prefixes give each driver
        /// distinct names built from its id.
        /// </summary>
        internal static DAT_Driver_in_Race Driver(int id)
        {
            var d = new DAT_Driver_in_Race();
            d.Init();
            d.ID_Driver = id;
            d.Name = "N" + id;
            d.Family = "F" + id;
            return d;
        }

        /// <summary>
        /// Driver a sits on heat lane 0 and b on heat lane 1. Both are also in ThisRaceDrivers, the
        /// list the ranking methods read.
        /// </summary>
        private static ENG_Race TwoLaneRace(out DAT_Driver_in_Race a, out DAT_Driver_in_Race b)
        {
            DAT_Global.CurrentSetting.RaceTrack = new DAT_Track { LaneNumber = 2 };
            a = Driver(1);
            b = Driver(2);
            return new ENG_Race
            {
                ThisRaceDrivers = new List<DAT_Driver_in_Race> { a, b },
                ThisRaceHeat = new List<Heat> { new Heat { Lane = 0, Driver = a }, new Heat { Lane = 1, Driver = b } }
            };
        }

        [Fact]
        public void Update_Race_records_laps_and_ranks_the_heat()
        {
            var race = TwoLaneRace(out var a, out var b);
            DateTime Lap(double s) => new DateTime(TimeSpan.FromSeconds(s).Ticks);

            // In these three calls the returned value equals the lap count passed in: a's laps 1
            // and 2, then b's lap 1.
            Assert.Equal(1, race.Update_Race(1, 1, 1, Lap(5.0), true));
            Assert.Equal(2, race.Update_Race(1, 1, 2, Lap(5.2), false));
            Assert.Equal(1, race.Update_Race(2, 2, 1, Lap(6.0), true));

            // progrTime holds cumulative crossings. a's laps of 5.0 s and 5.2 s end at 10.2 s.
            Assert.Equal(2, a.MancheLaps[0]);
            Assert.Equal(Lap(10.2), a.progrTime[^1]);
            // Positions come back zero-based, with a first and b second.
            Assert.Equal(0, race.UpdateManchePosition(1));
            Assert.Equal(1, race.UpdateManchePosition(2));
            // One lap down, crossed 4.2 s before the leader whose lane average is 5.1 s: 0.9 s behind.
            Assert.Equal(TimeSpan.FromSeconds(0.9), b.mancheDelay.TimeOfDay);
        }

        [Fact]
        public void Whole_race_ranking_counts_a_lap_correction_from_its_time_on()
        {
            var race = TwoLaneRace(out var a, out var b);
            DateTime T(double s) => new DateTime(TimeSpan.FromSeconds(s).Ticks);
            // Each driver runs two laps. a's cumulative crossings end at 10 s and b's at 12 s, and
            // b is then given one extra lap as a correction.
            race.Update_Race(1, 1, 1, T(5), false);
            race.Update_Race(1, 1, 2, T(5), false);
            race.Update_Race(2, 2, 1, T(6), false);
            race.Update_Race(2, 2, 2, T(6), false);
            b.LapToSum = 1;

            Assert.True(race.CheckLapEdit());
            // At 11 s b is level with a on two laps, so a stays ahead. At 13 s b's correction
            // counts, giving 3 laps and the lead.
            Assert.Equal(new object[] { a, b }, race.Update_Dynamic_Position(T(11)));
            Assert.Equal(new object[] { b, a }, race.Update_Dynamic_Position(T(13)));
            Assert.Equal(3, b.LapForRank);
            Assert.Equal(2, a.RankPos);
            // A lap down but crossed 2 s before b, whose average is now 12 s / 3 laps: 4 - 2 = 2 s.
            Assert.Equal(TimeSpan.FromSeconds(2), a.RankDelay.TimeOfDay);
        }

        [Fact]
        public void RotateHeat_shifts_drivers_then_ends_the_session_and_the_race()
        {
            DAT_Global.CurrentSetting.RaceTrack = new DAT_Track { LaneNumber = 2 };
            DAT_Driver_in_Race a = Driver(1), b = Driver(2), c = Driver(3);
            a.CurrentManches = 2;
            b.CurrentManches = 1;
            // Two real lanes and an idle slot (-1).
            var heat = new List<Heat> { new Heat { Lane = 0, Driver = a }, new Heat { Lane = 1, Driver = b }, new Heat { Lane = -1, Driver = c } };
            // RotateHeat takes manche by reference and advances it, as the check after the second
            // call shows.
            int manche = 1;

            // One call shifts every slot, the idle one included, by one place: the last driver
            // becomes the first. a's CurrentManches goes from 2 to 4 while b's stays at 1.
            Assert.Equal(1, DAT_Global.General.RotateHeat(heat, ref manche, 2, 1, 2));
            Assert.Equal(new[] { c, a, b }, heat.ConvertAll(h => h.Driver));
            Assert.Equal(DAT_Global.RaceStatus.EndHeat, a.driverRaceStatus);
            Assert.Equal(new[] { 4, 1, 1 }, new[] { a.CurrentManches, b.CurrentManches, c.CurrentManches });

            Assert.Equal(0, DAT_Global.General.RotateHeat(heat, ref manche, 2, 1, 2));
            Assert.Equal(3, manche);
            // The return codes observed in this sequence are 1, 0, 2, then 3. The last call, with
            // the fourth argument raised from 1 to 2, leaves every driver at EndRace.
            Assert.Equal(2, DAT_Global.General.RotateHeat(heat, ref manche, 2, 1, 2));
            Assert.Equal(3, DAT_Global.General.RotateHeat(heat, ref manche, 2, 2, 2));
            Assert.All(heat, h => Assert.Equal(DAT_Global.RaceStatus.EndRace, h.Driver.driverRaceStatus));
        }

        [Fact]
        public void RankOrder_applies_each_ranking_rule()
        {
            DAT_Global.CurrentSetting.RaceTrack = new DAT_Track { LaneNumber = 2 };
            DAT_Driver_in_Race Ranked(int id, int laps, double lastCrossing, int session, double best)
            {
                var d = Driver(id);
                d.Total_Laps = laps;
                d.progrTime.Add(new DateTime(TimeSpan.FromSeconds(lastCrossing).Ticks));
                d.Starting_Session = session;
                d.Best_Laps[0] = new DateTime(TimeSpan.FromSeconds(best).Ticks);
                return d;
            }
            var x = Ranked(1, 10, 50, 1, 4.8);
            var y = Ranked(2, 10, 51, 0, 4.7);
            var z = Ranked(3, 9, 61, 0, 4.5);
            // The list is given as z, y, x, so each expected order comes from the ranking rule and
            // not from the input order.
            var all = new List<DAT_Driver_in_Race> { z, y, x };

            // 1: laps, then earliest last crossing; 2: laps, sectors, starting session; default: laps, sectors, best lap.
            Assert.Equal(new[] { x, y, z }, DAT_Global.General.RankOrder(all, false, 1, 60000));
            // x and y are level on 10 laps with no sectors. y's starting session 0 puts it ahead
            // of x's session 1, and z, with only 9 laps, is last.
            Assert.Equal(new[] { y, x, z }, DAT_Global.General.RankOrder(all, false, 2, 60000));
            // The default rule breaks the tie by best lap: y's 4.7 s beats x's 4.8 s.
            Assert.Equal(new[] { y, x, z }, DAT_Global.General.RankOrder(all, false, 0, 60000));
            // Finish lane: whoever crossed after the race time (z at 61 s) comes first.
            Assert.Equal(new[] { z, x, y }, DAT_Global.General.RankOrder(all, true, 0, 60000));
            // A crossing right at the race time (x at 50 s) is ranked with those before it, not dropped.
            Assert.Equal(new[] { y, z, x }, DAT_Global.General.RankOrder(all, true, 0, 50000));
        }

        [Fact]
        public void Sectors_entered_after_the_heat_rank_drivers_level_on_laps()
        {
            DAT_Global.CurrentSetting.RaceTrack = new DAT_Track { LaneNumber = 2 };
            DAT_Driver_in_Race quick = Driver(1), far = Driver(2);
            quick.Total_Laps = far.Total_Laps = 10;
            quick.Best_Laps[0] = new DateTime(TimeSpan.FromSeconds(4.5).Ticks);
            far.Best_Laps[0] = new DateTime(TimeSpan.FromSeconds(4.8).Ticks);
            // The sector entry writes the typed count to Total_Sectors: a lap part run outranks the faster best lap.
            far.Total_Sectors = 3;

            // Both drivers have 10 laps. far's 3 sectors against quick's 0 decide before the best
            // laps of 4.5 s and 4.8 s are compared.
            Assert.Equal(new[] { far, quick }, DAT_Global.General.RankOrder(new List<DAT_Driver_in_Race> { quick, far }, false, 0, 60000));
        }
    }
}

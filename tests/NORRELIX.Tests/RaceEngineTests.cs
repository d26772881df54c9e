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
        internal static DAT_Driver_in_Race Driver(int id)
        {
            var d = new DAT_Driver_in_Race();
            d.Init();
            d.ID_Driver = id;
            d.Name = "N" + id;
            d.Family = "F" + id;
            return d;
        }

        [Fact]
        public void Update_Race_records_laps_and_ranks_the_heat()
        {
            DAT_Global.CurrentSetting.RaceTrack = new DAT_Track { LaneNumber = 2 };
            var a = Driver(1);
            var b = Driver(2);
            var race = new ENG_Race
            {
                ThisRaceDrivers = new List<DAT_Driver_in_Race> { a, b },
                ThisRaceHeat = new List<Heat> { new Heat { Lane = 0, Driver = a }, new Heat { Lane = 1, Driver = b } }
            };
            DateTime Lap(double s) => new DateTime(TimeSpan.FromSeconds(s).Ticks);

            Assert.Equal(1, race.Update_Race(1, 1, 1, Lap(5.0), true));
            Assert.Equal(2, race.Update_Race(1, 1, 2, Lap(5.2), false));
            Assert.Equal(1, race.Update_Race(2, 2, 1, Lap(6.0), true));

            Assert.Equal(2, a.MancheLaps[0]);
            Assert.Equal(Lap(10.2), a.progrTime[^1]);
            Assert.Equal(0, race.UpdateManchePosition(1));
            Assert.Equal(1, race.UpdateManchePosition(2));
        }
    }
}

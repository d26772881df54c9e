// The heat building that Pan_V2_Start starts: PrepareHeat for each session of a new race and
// PrepareReload for a race status saved by the race panel. The panel itself is a WPF control; the tests
// pass what it passes (the track's lane count and rotation, the drivers numbered by session and lane).
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NORRELIX;
using Xunit;

namespace NORRELIX.Tests
{
    public class HeatBuildingTests
    {
        // Five drivers on four lanes, numbered as the panel numbers picked drivers: four a session, lanes from 0.
        private static List<DAT_Driver_in_Race> FiveDrivers()
        {
            DAT_Global.CurrentSetting.RaceTrack = new DAT_Track { LaneNumber = 4, LaneRotationSequence = new List<int> { 0, 2, 1, 3 } };
            var drivers = new List<DAT_Driver_in_Race>();
            for (int i = 0; i < 5; i++)
            {
                var d = RaceEngineTests.Driver(i + 1);
                d.Starting_Session = i / 4 + 1;
                d.Starting_Lane = i % 4;
                drivers.Add(d);
            }
            return drivers;
        }

        [Fact]
        public void Each_session_gets_its_drivers_in_rotation_order_and_empty_lanes_get_placeholders()
        {
            var drivers = FiveDrivers();
            var track = DAT_Global.CurrentSetting.RaceTrack;

            var first = new List<Heat>();
            DAT_Global.General.PrepareHeat(first, drivers, 1, track.LaneNumber, track.LaneRotationSequence);
            Assert.Equal(new[] { (0, 1), (2, 3), (1, 2), (3, 4) }, first.Select(h => (h.Lane, h.Driver.ID_Driver)));
            Assert.All(first, h => Assert.Equal((1, DAT_Global.RaceStatus.Manche), (h.Driver.CurrentManches, h.Driver.driverRaceStatus)));

            var second = new List<Heat>();
            DAT_Global.General.PrepareHeat(second, drivers, 2, track.LaneNumber, track.LaneRotationSequence);
            Assert.Equal(new[] { 5, -1, -1, -1 }, second.Select(h => h.Driver.ID_Driver));
            Assert.Equal(1, drivers[0].CurrentManches);
        }

        [Fact]
        public void A_reloaded_race_status_puts_the_drivers_back_where_the_rotation_had_them_at_the_saved_manche_time()
        {
            var drivers = FiveDrivers();
            var track = DAT_Global.CurrentSetting.RaceTrack;
            var running = new List<Heat>();
            DAT_Global.General.PrepareHeat(running, drivers, 1, track.LaneNumber, track.LaneRotationSequence);
            DAT_Global.currManche = 1;
            DAT_Global.General.RotateHeat(running, ref DAT_Global.currManche, track.LaneNumber, 1, 2);
            foreach (var h in running) h.Driver.MancheLaps[h.Lane] = 10 + h.Lane;
            DAT_Global.CurrentSession = 1;
            DAT_Global.raceduration = new System.DateTime(0).AddSeconds(45);
            string folder = Directory.CreateTempSubdirectory().FullName;
            DAT_Global.Log.Save_Race_Status(folder, "GT-Raceend", drivers, false);

            // What Pan_V2_Start's Reload does with the file.
            DAT_Global.currManche = 0;
            DAT_Global.raceduration = new System.DateTime(0);
            DAT_Race race = new ENG_Serialization().LoadXML<DAT_Race>(Path.Combine(folder, "GT-Raceend"));
            DAT_Global.CurrentSetting.RaceTrack = race.RaceTrack;
            DAT_Global.currManche = race.CurrentManche;
            DAT_Global.raceduration = race.mancheLogTime;
            var reloaded = new List<Heat>();
            DAT_Global.General.PrepareReload(reloaded, race.Driver_Data, race.CurrentHeat, race.RaceTrack.LaneNumber, race.RaceTrack.LaneRotationSequence);

            Assert.Equal(running.Select(h => (h.Lane, h.Driver.ID_Driver)), reloaded.Select(h => (h.Lane, h.Driver.ID_Driver)));
            Assert.Equal(new[] { 10, 12, 11, 13 }, reloaded.Select(h => h.Driver.LapsForRestoredrace));
            Assert.Equal(2, DAT_Global.totSession);
            Assert.Equal(45, DAT_Global.raceduration.TimeOfDay.TotalSeconds);
        }
    }
}

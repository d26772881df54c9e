// ENG_Logger's log, times and race files, and the results/archive job: a finished race
// saved as Pan_RaceFinal saves it and opened again as Pan_Data_Cat opens it (its non-WPF part).
// The workbook and the printouts take their headers from the language dictionary, a WPF ResourceDictionary: not tested here.
// The points per place (Pan_RaceFinal.ReloadRank, Pan_Data_Cat's totals) are code inside WPF controls and cannot be reached here.
// Files go to temp folders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NORRELIX;
using Xunit;

namespace NORRELIX.Tests
{
    public class LoggerTests
    {
        private static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "norrelix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static DateTime Ms(int ms) => new DateTime(0).AddMilliseconds(ms);

        private static List<DAT_Driver_in_Race> FinishedRace()
        {
            DAT_Global.CurrentSetting.RaceTrack = new DAT_Track { LaneNumber = 2 };
            var slow = RaceEngineTests.Driver(1);
            slow.Total_Laps = 10;
            slow.Best_Laps[0] = Ms(5500);
            var fast = RaceEngineTests.Driver(2);
            fast.Total_Laps = 12;
            fast.Best_Laps[1] = Ms(5100);
            fast.newLapTimes[1].Add(Ms(5100));
            return new List<DAT_Driver_in_Race> { slow, fast };
        }

        [Fact]
        public void Log_started_afresh_takes_lines_from_many_threads_appends_and_copies()
        {
            string dir = TempDir();
            string file = Path.Combine(dir, "LogFile.txt");
            File.WriteAllText(file, "old run\n");
            var log = new ENG_Logger();

            // MainWindow starts the log afresh; the lap counters' handlers write from their threads;
            // closing a race appends; Pan_RaceFinal.Export_log copies it to the race folder.
            log.Init(file, false);
            Parallel.For(0, 40, i => log.LogWrite("line " + i));
            log.Init(file, true);
            log.LogWrite((object)"appended");
            log.Copy(Path.Combine(dir, "log_race.rcar"));

            string[] lines = File.ReadAllLines(file);
            Assert.Equal(41, lines.Length);
            Assert.DoesNotContain(lines, l => l.Contains("old run"));
            Assert.EndsWith(" appended", lines[^1]);
            Assert.Equal(File.ReadAllText(file), File.ReadAllText(Path.Combine(dir, "log_race.rcar")));
        }

        [Fact]
        public void Qualifying_time_printed_and_typed_back_keeps_its_milliseconds()
        {
            var drv = new DAT_Driver_in_Race { Tqual = 83456 };
            string shown = drv.TqualFormatted;
            Assert.Equal("00:01:23:456", shown);

            drv.TqualFormatted = "not a time";
            Assert.Equal(0, drv.Tqual);
            drv.TqualFormatted = shown;
            Assert.Equal(83456, drv.Tqual);
        }

        [Fact]
        public void Manche_status_saved_in_a_new_folder_loads_back_as_the_same_race()
        {
            var drivers = FinishedRace();
            DAT_Global.FolderRace = "Round1";
            DAT_Global.LogName = "GT_race";
            DAT_Global.CurrentSession = 2;
            DAT_Global.currManche = 1;
            DAT_Global.stato = DAT_Global.RaceStatus.EndManche;
            string folder = Path.Combine(TempDir(), "RaceStatus");
            // LoadXML pads each driver's corrections to 8 heats; padded first, the race must come back unchanged.
            drivers.ForEach(d => d.SyncLegacyCorrections());

            DAT_Global.Log.Save_Race_Status(folder, "GT_race_Heat2-Manche1", drivers, false);

            var ser = new ENG_Serialization();
            string saved = Path.Combine(folder, "GT_race_Heat2-Manche1");
            DAT_Race race = ser.LoadXML<DAT_Race>(saved);
            Assert.Equal(File.ReadAllText(saved), ser.SerializeToXml(race));
            Assert.Equal(("Round1", "GT_race", 2, 1, DAT_Global.RaceStatus.EndManche), (race.RaceFolder, race.RaceFileName, race.CurrentHeat, race.CurrentManche, race.CurrentStatus));
            Assert.Equal(new[] { 10, 12 }, race.Driver_Data.Select(d => d.Total_Laps));
            Assert.Equal(Ms(5100), race.Driver_Data[1].newLapTimes[1][1]);
        }

        [Fact]
        public void Qualifying_list_loads_back()
        {
            string root = TempDir();
            DAT_Global.CurrentSetting.RootDirCategory = root;
            var drivers = FinishedRace();
            drivers[1].Tqual = 5100;

            DAT_Global.Log.Save_Drv_List(Path.Combine("Qualy", "GT_race"), drivers);
            var ser = new ENG_Serialization();
            var list = ser.LoadXML<List<DAT_Driver_in_Race>>(Path.Combine(root, "Qualy", "GT_race"));
            Assert.Equal(new[] { (1, 0), (2, 5100) }, list.Select(d => (d.ID_Driver, d.Tqual)));
        }

        [Fact]
        public void Finished_race_saved_then_opened_from_the_archive_ranks_places_with_their_points()
        {
            var drivers = FinishedRace();
            DAT_Global.CurrentSetting.RaceCat = new DAT_Category { Category = "GT", RankPoints = "25-18" };
            DAT_Global.LogName = "GT_race";
            // Points as the final screen gives them to places 1 and 2 from "25-18".
            drivers[0].FinalRankPoints = 18;
            drivers[1].FinalRankPoints = 25;
            drivers[1].ExtraPoints = 1;
            string folder = Path.Combine(TempDir(), "GT", "Round1") + "/";

            DAT_Global.Log.Save_Race_Status(folder, "log_" + DAT_Global.LogName + ".xml", drivers, false);

            DAT_Race race = new ENG_Serialization().LoadXML<DAT_Race>(folder + "log_GT_race.xml");
            Assert.Equal(("GT", "25-18", "GT_race", 2), (race.RaceCat.Category, race.RaceCat.RankPoints, race.RaceFileName, race.RaceTrack.LaneNumber));
            var places = DAT_Global.General.RankOrder(race.Driver_Data, race.RaceTrack.FinishLane, 0, 0);
            Assert.Equal(new[] { (2, 26), (1, 18) }, places.Select(d => (d.ID_Driver, d.FinalRankPoints + d.ExtraPoints)));
        }

        [Fact]
        public void Results_saved_for_the_upload_leave_the_file_the_upload_sends()
        {
            var drivers = FinishedRace();
            DAT_Global.LogName = "GT_race";
            string folder = Path.Combine(TempDir(), "GT", "Round1") + "/";

            // A manche status is no upload copy; the results saved with a licence are.
            DAT_Global.Log.Save_Race_Status(folder, "GT_race-Raceend", drivers, false);
            Assert.False(File.Exists(folder + "xml_GT_race.xml"));
            DAT_Global.Log.Save_Race_Status(folder, "log_GT_race.xml", drivers, true);

            Assert.Equal(File.ReadAllText(folder + "log_GT_race.xml"), File.ReadAllText(folder + "xml_GT_race.xml"));
            Assert.Equal(new[] { 10, 12 }, new ENG_Serialization().LoadXML<DAT_Race>(folder + "xml_GT_race.xml").Driver_Data.Select(d => d.Total_Laps));
        }
    }
}

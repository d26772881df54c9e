// Drivers, teams, cars and settings: the screens' save handlers and the start's loaders (Init_*, Get_Init_Settings) show a WPF MessageBox, so each list goes through the SaveXML and LoadXML calls they make; the categories round trip is in SlipTests.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NORRELIX;
using Xunit;

namespace NORRELIX.Tests
{
    /// <summary>
    /// Each test works in its own fresh temporary directory and deletes it in finally, so no test
    /// reads files left behind by another.
    /// </summary>
    public class DataListTests
    {
        [Fact]
        public void Lists_saved_as_their_screens_save_them_load_as_the_start_loads_them()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            // The same ENG_Serialization instance writes and then reads each file, so every check
            // below is a save and load round trip.
            var ser = new ENG_Serialization();
            try
            {
                var driver = new DAT_Driver();
                // Init runs before any field is set; Tag is never set here, yet after reload a
                // single "Open" tag is expected, so that value comes from Init or from the load.
                driver.Init();
                (driver.ID, driver.First_Name, driver.Family_Name, driver.Team) = (3, "Fede", "Rossi", "Alfa");
                var team = new DAT_Team();
                team.Init();
                (team.ID, team.TeamName, team.Drivers) = (1, "Alfa", new List<DAT_Driver> { driver });
                var cars = new DAT_Car();
                cars.Init();
                // Only one car is added, but the reload expects "---" before it, so the list
                // already holds that entry after Init.
                cars.Cars.Add("Ford GT40");
                var set = new DAT_Setting();
                set.Init();
                set.SwRev = typeof(DAT_Setting).Assembly.GetName().Version.ToString();
                set.SelectedHwInterface = it.rr.bT();
                // Index 0 is overwritten rather than a new entry added, so the list keeps the
                // length it had after Init, which the final count checks.
                set.COM_LIST[0] = "COM3";
                // LaneNumber lives in the nested RaceTrack object, so this also checks that a
                // nested object survives the round trip.
                set.RaceTrack.LaneNumber = 4;

                // Pan_V2_DriversTeams.SaveEntry, Pan_Car.BTN_Close_Click, Pan_Sett.BTN_SaveSettings_Click.
                ser.SaveXML(Path.Combine(dir, ia.qr.Bl()), new List<DAT_Driver> { driver });
                ser.SaveXML(Path.Combine(dir, ia.qr.Cl()), new List<DAT_Team> { team });
                ser.SaveXML(Path.Combine(dir, it.rr.DE()), cars);
                ser.SaveXML(Path.Combine(dir, it.rr.aF()), set);

                var d = Assert.Single(ser.LoadXML<List<DAT_Driver>>(Path.Combine(dir, ia.qr.Bl())));
                Assert.Equal((3, "Fede", "Rossi", "Alfa", "Open"), (d.ID, d.First_Name, d.Family_Name, d.Team, d.Tag.Single()));
                var t = Assert.Single(ser.LoadXML<List<DAT_Team>>(Path.Combine(dir, ia.qr.Cl())));
                Assert.Equal(("Alfa", "Fede"), (t.TeamName, t.Drivers.Single().First_Name));
                // "---" must appear exactly once; if the default entry were repeated on load, this
                // check would fail.
                Assert.Equal(new[] { "---", "Ford GT40" }, ser.LoadXML<DAT_Car>(Path.Combine(dir, it.rr.DE())).Cars);
                var s = ser.LoadXML<DAT_Setting>(Path.Combine(dir, it.rr.aF()));
                // Duration is never set in this test; 180 is the value it holds after Init and the
                // round trip.
                Assert.Equal((set.SwRev, it.rr.bT(), "COM3", 4, 180), (s.SwRev, s.SelectedHwInterface, s.COM_LIST[0], s.RaceTrack.LaneNumber, s.Duration));
                // A count other than seven means COM_LIST entries were lost or duplicated between
                // save and load.
                Assert.Equal(7, s.COM_LIST.Count);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void An_empty_driver_list_and_a_practice_turn_saved_by_the_program_load_back()
        {
            // The trailing separator lets the plain concatenation dir + "DriverList.xml" below
            // form a valid path.
            string dir = Directory.CreateTempSubdirectory().FullName + Path.DirectorySeparatorChar;
            var ser = new ENG_Serialization();
            try
            {
                // Pan_V2_DriversTeams.SaveEntry after the last driver is removed; Init_Drivers reads the list at the next start.
                ser.SaveXML(Path.Combine(dir, ia.qr.Bl()), new List<DAT_Driver>());
                // An empty list must come back as an empty list, not as null and not as a failure.
                Assert.Empty(ser.LoadXML<List<DAT_Driver>>(dir + "DriverList.xml"));

                // ENG_Logger.Save_Pract_Lane; Pan_Data_Cat opens the .XMLP file.
                var lap = new DateTime(TimeSpan.FromMilliseconds(5120).Ticks);
                // lap is 5120 ms after DateTime zero, so the first lap is 5500 ms; the laps are
                // stored longest first to check that their order is kept.
                var laps = new List<DateTime> { lap.AddMilliseconds(380), lap };
                string file = Path.Combine(dir, "Rossi_20250101_120000.XMLP");
                ser.SaveXML(file, new DAT_Practice_Turn { Lane = 1, Best = lap, AveBest = lap, ProgrTime = lap.AddMilliseconds(5500), Tag = it.rr.h(), TLaps = laps, Name = "Rossi" });
                var turn = ser.LoadXML<DAT_Practice_Turn>(file);
                Assert.Equal((1, lap, lap.AddMilliseconds(5500), "Rossi"), (turn.Lane, turn.Best, turn.ProgrTime, turn.Name));
                // Assert.Equal compares the two lists element by element, so the order 5500 ms
                // then 5120 ms must survive the reload.
                Assert.Equal(laps, turn.TLaps);
                // Written as UTF-8, and its declaration says so.
                Assert.StartsWith("<?xml version=\"1.0\" encoding=\"utf-8\"?>", File.ReadAllText(file));
            }
            finally { Directory.Delete(dir, true); }
        }

        /// <summary>
        /// In every case two lanes need three colours. A five-colour list loses its two leading
        /// "White" entries, a single colour is padded with "White", and four colours are cut to
        /// three.
        /// </summary>
        [Theory]
        [InlineData(new[] { "White", "White", "Red", "Blue", "Green" }, 2, new[] { "Red", "Blue", "Green" })]
        [InlineData(new[] { "Red" }, 2, new[] { "Red", "White", "White" })]
        [InlineData(new[] { "Red", "Blue", "Green", "Black" }, 2, new[] { "Red", "Blue", "Green" })]
        public void Track_load_repairs_lane_colours_to_lanes_plus_one_and_keeps_the_original(string[] colours, int lanes, string[] expected)
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            string file = Path.Combine(dir, "_TRACK_DAT.dat");
            try
            {
                // Save writes the colour list exactly as given, unrepaired, so the repair on load
                // has work to do.
                DAT_Track.Save(file, new List<DAT_Track> { new DAT_Track { LaneNumber = lanes, Color_Lane = colours.ToList() } });

                Assert.Equal(expected, DAT_Track.Load(file).Single().Color_Lane);
                // The repaired list is written back, and the file as it was is kept beside it.
                int Colours(string f) => File.ReadAllText(f).Split("<string>").Length - 1;
                // Splitting on "<string>" gives one more piece than there are occurrences. For the
                // "Red" case, the file holds 3 colours and the .original copy holds 1.
                Assert.Equal((expected.Length, colours.Length), (Colours(file), Colours(file + ".original")));
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}

// On Linux CheckAppFolders' copies ('\' paths) and the four loaders (WPF MessageBox) cannot run: the test seeds the folder as CheckAppFolders does and loads each file through LoadXML as its loader does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NORRELIX;
using Xunit;

namespace NORRELIX.Tests
{
    /// <summary>
    /// Checks that the data files shipped beside the test assembly load from a fresh temporary user
    /// folder: it copies them in, reads the settings, driver, team and car files through
    /// ENG_Serialization.LoadXML, and compares the settings with a DAT_Setting set up by Init. It
    /// then reads the language dictionary.
    /// </summary>
    public class StartTests
    {
        [Fact]
        public void Start_data_chain_loads_the_shipped_files_in_a_fresh_user_folder()
        {
            // The trailing separator is needed because every path below is built by plain
            // concatenation, folder + name.
            string folder = Directory.CreateTempSubdirectory().FullName + Path.DirectorySeparatorChar;
            foreach (string f in new[] { "Setting.xml", "DriverList.xml", "CarList.xml", "FileTemplate.xml", "TeamList.xml", "TrackList.xml", "DriverList.csv" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, f), folder + f);
            var ser = new ENG_Serialization();

            DAT_Setting set = ser.LoadXML<DAT_Setting>(folder + "Setting.xml");
            Assert.Equal("en-US", new CultureInfo(set.Culture).Name);
            // Keeps the text before the first dot at or after index 3, so "1.0.7" gives "1.0";
            // with no such dot, IndexOf returns -1 and Substring throws.
            Assert.Equal("1.0", set.SwRev.Substring(0, set.SwRev.IndexOf('.', 3)));
            Assert.All(set.COM_LIST, c => Assert.Equal(it.rr.l(), c));
            Assert.Equal(7, set.COM_LIST.Count);
            Assert.Equal(7, set.ModuleLanes.Count);
            Assert.Equal(set.RaceTrack.LaneNumber + 1, set.RaceTrack.Color_Lane.Count);
            Assert.Equal("Open", set.RaceCat.Category);
            // Passes only when both strings are empty or null, since concatenation treats null as
            // empty.
            Assert.Equal("", set.DriverFolder + set.RootDirCategory);
            // XmlSerializer does not run Init: the file itself carries its numbers and flags, and a rotation over every lane.
            var init = new DAT_Setting();
            init.Init();
            // Reflection covers every public int and bool property, so a new one is checked
            // without editing the test; the property name is the failure message.
            foreach (var p in typeof(DAT_Setting).GetProperties().Where(p => p.PropertyType == typeof(int) || p.PropertyType == typeof(bool)))
                Assert.True(Equals(p.GetValue(init), p.GetValue(set)), p.Name);
            // The rotation must be exactly 0 to LaneNumber - 1 in order.
            Assert.Equal(Enumerable.Range(0, set.RaceTrack.LaneNumber), set.RaceTrack.LaneRotationSequence);

            Assert.Equal("---", Assert.Single(ser.LoadXML<List<DAT_Driver>>(folder + "DriverList.xml")).First_Name);
            Assert.Empty(Assert.Single(ser.LoadXML<List<DAT_Team>>(folder + "TeamList.xml")).Drivers);
            DAT_Car car = ser.LoadXML<DAT_Car>(folder + "CarList.xml");
            Assert.Equal(new[] { "---", "---", "---", "---" }, new[] { car.Cars.Single(), car.CarMakers.Single(), car.Motor.Single(), car.Motormount.Single() });

            XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
            // Entries are keyed by their XAML x:Key attribute; a duplicate key makes ToDictionary
            // throw.
            var dict = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Lang", "Dictionary.xml")).Root.Elements()
                .ToDictionary(e => (string)e.Attribute(x + "Key"), e => e.Value);
            Assert.Contains("<Folder Name>", dict["MB_TextMissDir1"]);
            // Each of these keys must map to text equal to the key itself.
            Assert.All(new[] { "SpeechEng", "FreeLic_MsgBox", "MB_DateWarning", "MB_TextHW_Fail", "MB_NewRevision", "MB_QuitApp" },
                k => Assert.Equal(k, dict[k]));
        }
    }
}

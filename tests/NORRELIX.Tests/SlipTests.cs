using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using NORRELIX;
using Xunit;

namespace NORRELIX.Tests
{
    public class SlipTests
    {
        [Fact]
        public void Category_list_saved_by_the_program_loads_back()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            try
            {
                // Pan_V2_Champ saves and loads Categories.cat; Load reads the file as a stream, so the declared encoding must be the one written.
                string file = Path.Combine(dir, "Categories.cat");
                Assert.True(DAT_Category.Save(file, new List<DAT_Category> { new DAT_Category { Category = "GT", RankPoints = "25-18" } }));
                Assert.Equal(("GT", "25-18"), DAT_Category.Load(file).Select(c => (c.Category, c.RankPoints)).Single());
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void A_rotation_box_refuses_a_letter_and_takes_digits_and_the_dash()
        {
            // Pan_V2_Pract.PreviewRot marks a keystroke handled when it.rr.DN() matches it.
            var regex = new Regex(it.rr.DN());
            Assert.True(regex.IsMatch("a"));
            Assert.False(regex.IsMatch("3") || regex.IsMatch("-"));
        }
    }

    // Alone, so no other test swaps DAT_Global.CurrentSetting while the broadcaster reads the address.
    [CollectionDefinition(nameof(UdpTests), DisableParallelization = true)]
    [Collection(nameof(UdpTests))]
    public class UdpTests
    {
        [Fact]
        public void A_practice_live_data_line_arrives_at_the_set_address_in_the_race_form()
        {
            using var rx = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            DAT_Global.CurrentSetting.UDPAddress = "127.0.0.1";
            var udp = new ENG_UDPBroadcast { Port = ((IPEndPoint)rx.Client.LocalEndPoint).Port };
            // Pan_V2_Pract's line for lane 2, lap 5, a best lap; Pan_V2_Race sends "LaneNumber={lane}\t{laps}\t{time}\t{best};".
            udp.SendString($"{it.rr.eU()}{2}{it.rr.EH()}{5}{it.rr.EH()}{"00:00:04:200"}{it.rr.EH()}{1}{it.rr.Ek()}");
            udp.Start();
            try
            {
                var got = rx.ReceiveAsync();
                Assert.True(got.Wait(TimeSpan.FromSeconds(5)));
                Assert.Equal("LaneNumber=2\t5\t00:00:04:200\t1;", Encoding.UTF8.GetString(got.Result.Buffer));
            }
            finally { udp.Stop(); }
        }
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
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
    }

    // Alone, so no other test swaps DAT_Global.CurrentSetting while the broadcaster reads the address.
    [CollectionDefinition(nameof(UdpTests), DisableParallelization = true)]
    [Collection(nameof(UdpTests))]
    public class UdpTests
    {
        [Fact]
        public void A_queued_live_data_line_arrives_at_the_set_address()
        {
            using var rx = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            DAT_Global.CurrentSetting.UDPAddress = "127.0.0.1";
            var udp = new ENG_UDPBroadcast { Port = ((IPEndPoint)rx.Client.LocalEndPoint).Port };
            udp.SendString("LaneNumber=2\t5\t00:00:04.200\t1;");
            udp.Start();
            try
            {
                var got = rx.ReceiveAsync();
                Assert.True(got.Wait(TimeSpan.FromSeconds(5)));
                Assert.Equal("LaneNumber=2\t5\t00:00:04.200\t1;", Encoding.UTF8.GetString(got.Result.Buffer));
            }
            finally { udp.Stop(); }
        }
    }
}

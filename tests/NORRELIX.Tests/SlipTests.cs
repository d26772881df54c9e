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
        public void Track_and_category_lists_saved_by_the_program_load_back()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            try
            {
                var track = new DAT_Track { TrackName = "Åsa", LaneNumber = 4 };
                track.InitDefaultColors();
                Assert.True(DAT_Track.Save(Path.Combine(dir, "t.xml"), new List<DAT_Track> { track }));
                Assert.Equal("Åsa", DAT_Track.Load(Path.Combine(dir, "t.xml")).Single().TrackName);

                Assert.True(DAT_Category.Save(Path.Combine(dir, "c.xml"), new List<DAT_Category> { new DAT_Category { Category = "GT" } }));
                Assert.Equal("GT", DAT_Category.Load(Path.Combine(dir, "c.xml")).Single().Category);
            }
            finally { Directory.Delete(dir, true); }
        }

        [Fact]
        public void BART_keeps_the_parsed_message()
        {
            static int[] Line(string s) => Encoding.UTF8.GetBytes(s + "\r\n").Select(b => (int)b).ToArray();

            var penalty = new BART_interface();
            penalty.RxTranslate(Line(ia.qr.BB() + "-2-late"), 0);
            Assert.Equal("late", penalty.rxData.RxMessage);

            var unknown = new BART_interface();
            unknown.RxTranslate(Line("#"), 0);
            Assert.Equal(Datatransporter.RxStates.SKIP, unknown.rxData.RxState);
            Assert.Equal(ia.qr.aS(), unknown.rxData.RxMessage);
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

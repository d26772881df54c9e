// Lap counters: ENG_System's line framing is private and reached only from the SerialPort DataReceived handler that InitCom joins; GetPortNames lists no pseudo-terminal, so the framing test opens one and joins the handler as InitCom does.
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using NORRELIX;
using Xunit;
using static NORRELIX.Datatransporter;

namespace NORRELIX.Tests
{
    public class LapCounterTests
    {
        [Fact]
        public void NORRELIX_lap_line_becomes_a_lap_on_the_module_lane()
        {
            var nx = new NORRELIX_interface();
            nx.Init();

            string line = it.rr.cd() + "2;5;" + it.rr.cE() + ";00:00:05.120";
            Assert.Equal(line, nx.RxTranslate(line, 4, 1));

            Assert.Equal(RxStates.LAPS, nx.rxData.RxState);
            Assert.Equal((6, 5, true), (nx.rxData.RxLane, nx.rxData.RxLaps, nx.rxData.RxBest));
            Assert.Equal(TimeSpan.FromMilliseconds(5120), nx.rxData.RxTime.TimeOfDay);
        }

        public static TheoryData<string, int, RxStates> Lines => new()
        {
            { it.rr.cc(), 0, RxStates.GO },
            // Race control counts from the first port only; an unused line elsewhere is skipped.
            { it.rr.cc(), 1, RxStates.SKIP },
            { "?", 0, RxStates.NONE },
            { it.rr.CU() + "-2-late", 1, RxStates.PENALTY },
            // A penalty whose lane is not a number is dropped as malformed.
            { it.rr.CU() + "-x-late", 0, RxStates.NONE },
            { it.rr.Co(), 0, RxStates.END },
            { it.rr.CN() + "90;", 0, RxStates.TIME },
        };

        [Theory, MemberData(nameof(Lines))]
        public void NORRELIX_control_lines_set_their_state(string line, int port, RxStates state)
        {
            var nx = new NORRELIX_interface();
            nx.Init();
            nx.RxTranslate(line, 4, port);
            Assert.Equal(state, nx.rxData.RxState);
            if (state == RxStates.PENALTY) Assert.Equal((6, "late"), (nx.rxData.RxLane, nx.rxData.RxMessage));
            if (state == RxStates.TIME) Assert.Equal(TimeSpan.FromSeconds(90), nx.rxData.RxTime.TimeOfDay);
            if (state == RxStates.END) Assert.Equal(it.rr.CP(), nx.rxData.RxMessage);
        }

        // libc's pseudo-terminal calls.
        [DllImport("libc")] static extern int posix_openpt(int flags);
        [DllImport("libc")] static extern int grantpt(int fd);
        [DllImport("libc")] static extern int unlockpt(int fd);
        [DllImport("libc")] static extern int ptsname_r(int fd, byte[] buf, nint len);
        [DllImport("libc")] static extern nint write(int fd, byte[] buf, nint count);
        [DllImport("libc")] static extern int close(int fd);

        [Fact]
        public void NORRELIX_lines_that_arrive_split_over_writes_are_cut_at_their_line_ends()
        {
            // Windows has no pseudo-terminal that a SerialPort can open.
            if (!OperatingSystem.IsLinux()) return;
            // The counter's end of a pseudo-terminal (O_RDWR | O_NOCTTY); the program opens the other end as its port.
            int counter = posix_openpt(2 | 0x100);
            var name = new byte[128];
            Assert.True(counter >= 0 && grantpt(counter) == 0 && unlockpt(counter) == 0 && ptsname_r(counter, name, name.Length) == 0);
            string pty = Encoding.ASCII.GetString(name).TrimEnd('\0');
            void Send(string s) { var b = Encoding.ASCII.GetBytes(s); Assert.Equal(b.Length, (int)write(counter, b, b.Length)); }

            DAT_Global.CurrentSetting = new DAT_Setting();
            DAT_Global.CurrentSetting.Init();
            DAT_Global.CurrentSetting.SelectedHwInterface = it.rr.u();
            DAT_Global.CurrentSetting.COM_LIST[0] = pty;
            DAT_Global.CurrentSetting.ModuleLanes[0] = 1;
            var sys = new ENG_System();
            sys.SysInit();
            var got = new BlockingCollection<Datatransporter>();
            sys.DataReady += (s, e) => got.Add(e.RxData);
            SerialPort port = sys.GlobalCOM[0];
            port.PortName = pty;
            try
            {
                port.Open();
                // InitCom's join: DataReceived += GlobalDataR.
                port.DataReceived += (SerialDataReceivedEventHandler)Delegate.CreateDelegate(typeof(SerialDataReceivedEventHandler), sys, "GlobalDataR");

                Send(it.rr.cd() + "2;5;");
                Thread.Sleep(300);
                Send(it.rr.cE() + ";00:00:05.120\r\n" + it.rr.cc());
                Thread.Sleep(300);
                Send("\r\n");

                Assert.True(got.TryTake(out var lap, 5000));
                Assert.Equal((RxStates.LAPS, 2, 5, true), (lap.RxState, lap.RxLane, lap.RxLaps, lap.RxBest));
                Assert.Equal(TimeSpan.FromMilliseconds(5120), lap.RxTime.TimeOfDay);
                Assert.True(got.TryTake(out var go, 5000));
                Assert.Equal(RxStates.GO, go.RxState);
                Assert.False(got.TryTake(out _, 300));
            }
            finally { port.Close(); close(counter); }
        }

        // A 21-byte DS300 frame: E0, type, 15 ... time BCD at 13..17, checksum at 18 = low byte of bytes 1..17 plus byte 19, EB.
        static int[] Frame(int type, int msg, int b8, int module = 0, int b9 = 0, int b10 = 0, int b11 = 0, int b12 = 0, int[] time = null)
        {
            var f = new int[21];
            (f[0], f[1], f[2], f[4], f[7], f[8], f[9], f[10], f[11], f[12], f[20]) = (0xE0, type, 0x15, module, msg, b8, b9, b10, b11, b12, 0xEB);
            time?.CopyTo(f, 13);
            f[18] = (f.Skip(1).Take(17).Sum() + f[19]) & 0xFF;
            return f;
        }

        [Fact]
        public void DSx00_frame_with_a_good_checksum_is_read_and_one_with_a_bad_checksum_is_dropped()
        {
            var ds = new DSx00_interface();
            ds.Init();
            int[] go = Frame(0xA3, 0x00, 0xA3);
            int[] bad = Frame(0xA4, 0x00, 0xA4);
            bad[18] ^= 1;

            ds.RxTranslate(bad, new int[21], 0, 0, 3);
            Assert.Equal((RxStates.NONE, ""), (ds.rxData.RxState, ds.rxData.RxMessage));

            ds.RxTranslate(go, new int[21], 0, 0, 3);
            Assert.Equal((RxStates.GO, ia.qr.aP()), (ds.rxData.RxState, ds.rxData.RxMessage));

            // The same type byte as the previous frame is a held button: dropped as NONE with a hex dump.
            ds.RxTranslate(go, go, 0, 0, 3);
            Assert.Equal(RxStates.NONE, ds.rxData.RxState);
        }

        [Fact]
        public void DSx00_lap_frame_gives_lane_laps_best_and_time()
        {
            var ds = new DSx00_interface();
            ds.Init();
            // Module 2 with 3 lanes a module: offset (3+1)*2 = 8; lane bit 0x20 = lane 3; laps BCD 01 23 = 123; A8 = best;
            // time BCD 00:01:23 and fraction 45 60 = 83.456 s.
            int[] lap = Frame(0x1B, 0x1B, 0, module: 2, b9: 0xA8, b10: 0x20, b11: 0x01, b12: 0x23, time: new[] { 0x00, 0x01, 0x23, 0x45, 0x60 });

            ds.RxTranslate(lap, new int[21], 1, 0, 3);
            Assert.Equal(RxStates.LAPS, ds.rxData.RxState);
            Assert.Equal((12, 123, true), (ds.rxData.RxLane, ds.rxData.RxLaps, ds.rxData.RxBest));
            Assert.Equal(TimeSpan.FromMilliseconds(83456), ds.rxData.RxTime.TimeOfDay);

            // The first lap has no previous crossing: its time is zero whatever bytes 13..17 hold.
            ds.RxTranslate(Frame(0x1C, 0x1B, 0, b10: 0x80, b12: 0x01, time: new[] { 0x00, 0x01, 0x23, 0x45, 0x60 }), new int[21], 0, 0, 3);
            Assert.Equal((1, 1, TimeSpan.Zero), (ds.rxData.RxLane, ds.rxData.RxLaps, ds.rxData.RxTime.TimeOfDay));
        }

        static int[] Bytes(string s) => Encoding.UTF8.GetBytes(s + "\r\n").Select(b => (int)b).ToArray();

        [Fact]
        public void BART_lap_line_becomes_a_lap()
        {
            var bart = new BART_interface();
            bart.Init();
            bart.RxTranslate(Bytes(ia.qr.BC() + ",0,0,2,7,5120"), 2);

            Assert.Equal(RxStates.LAPS, bart.rxData.RxState);
            Assert.Equal((4, 7), (bart.rxData.RxLane, bart.rxData.RxLaps));
            Assert.Equal(TimeSpan.FromMilliseconds(5120), bart.rxData.RxTime.TimeOfDay);

            string bad = ia.qr.BC() + ",0,0,x";
            Assert.Equal(ia.qr.Bc() + bad + "\r\n", bart.RxTranslate(Bytes(bad), 0));

            // A penalty hands on its text, not the raw line.
            bart.RxTranslate(Bytes(ia.qr.BB() + "-2-late"), 0);
            Assert.Equal((RxStates.PENALTY, "late"), (bart.rxData.RxState, bart.rxData.RxMessage));
        }

        [Fact]
        public void EasyLap_decodes_the_lap_count_and_the_time()
        {
            var ez = new EasyLap_interface();
            // Length, -, 84 lap, bytes 3..5 = 0x000102 (also sent on as text, which the practice screen matches to a lane), -, lap 5120 ms in bytes 7..10.
            ez.RxTranslate(new[] { 11, 0, 0x84, 0x02, 0x01, 0, 0, 0x00, 0x14, 0, 0 });
            Assert.Equal(RxStates.LAPS, ez.rxData.RxState);
            Assert.Equal((258, "258"), (ez.rxData.RxLaps, ez.rxData.RxMessage));
            Assert.Equal(TimeSpan.FromMilliseconds(5120), ez.rxData.RxTime.TimeOfDay);

            // Time message, bytes 3..6 = E8 03 00 00: 1000 ms.
            ez.RxTranslate(new[] { 7, 0, 0x83, 0xE8, 0x03, 0, 0 });
            Assert.Equal(RxStates.TIME, ez.rxData.RxState);
            Assert.Equal(TimeSpan.FromMilliseconds(1000), ez.rxData.RxTime - DateTime.Today);
        }

        [Fact]
        public void EasyLap_poll_hands_on_every_frame_the_device_sent()
        {
            // Two lap messages in one poll, as the USB bridge buffers them between two timer ticks.
            SLABHIDTOUART_DLL.SLABHIDTOUART.Feed(11, 0, 0x84, 1, 0, 0, 0, 0x00, 0x14, 0, 0, 11, 0, 0x84, 2, 0, 0, 0, 0x10, 0x14, 0, 0);
            var ez = new EasyLap_interface();
            ez.Dataread(IntPtr.Zero);

            Assert.Equal(2, ez.rxData.Ds300List.Count);
            ez.RxTranslate(ez.rxData.Ds300List[1]);
            Assert.Equal((2, TimeSpan.FromMilliseconds(5136)), (ez.rxData.RxLaps, ez.rxData.RxTime.TimeOfDay));
        }

        [Fact]
        public void A_bad_frame_after_a_good_one_in_one_poll_gives_one_lap()
        {
            // A lap message, then a 5-byte frame too short for one, read by ENG_System's EasyLap poll.
            var sys = new ENG_System();
            sys.SysInit();
            var states = new System.Collections.Generic.List<RxStates>();
            sys.DataReady += (s, e) => states.Add(e.RxData.RxState);
            SLABHIDTOUART_DLL.SLABHIDTOUART.Feed(11, 0, 0x84, 1, 0, 0, 0, 0x00, 0x14, 0, 0, 5, 0, 0x84, 2, 0);
            // SysInit's join: EzLaptimer.Elapsed += EzLaptimer_Tick.
            ((EventHandler)Delegate.CreateDelegate(typeof(EventHandler), sys, "EzLaptimer_Tick"))(null, EventArgs.Empty);
            Assert.Equal(new[] { RxStates.LAPS, RxStates.NONE }, states);

            // BART's notification loop translates every line with one BART_interface: a bad lap line after a good one.
            var bart = new BART_interface();
            bart.Init();
            bart.RxTranslate(Bytes(ia.qr.BC() + ",0,0,2,7,5120"), 0);
            bart.RxTranslate(Bytes(ia.qr.BC() + ",0,0,x"), 0);
            Assert.NotEqual(RxStates.LAPS, bart.rxData.RxState);
        }
    }
}

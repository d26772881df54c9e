// Practice and qualifying: Interpreter's time-over path (PracticeDur/QualDur) beeps with Console.Beep(freq, ms), which throws on Linux on a background thread: not tested; beeps and speech stay off (DAT_Setting.Init).
using System;
using System.Collections.Generic;
using NORRELIX;
using Xunit;
using static NORRELIX.Datatransporter;

namespace NORRELIX.Tests
{
    public class InterpreterTests
    {
        /// <summary>
        /// The best lap so far, 5120 ms stored as a DateTime built from ticks. Every lap below is
        /// measured against it, so 5090 is faster, 5120 is a tie and 5200 is slower.
        /// </summary>
        static readonly DateTime Best = new DateTime(TimeSpan.FromMilliseconds(5120).Ticks);

        /// <summary>
        /// Each call replaces the shared static setting with a freshly initialised one, so a test
        /// does not inherit what an earlier test left in DAT_Global. Setting and Init run before
        /// SysInit.
        /// </summary>
        static ENG_System Sys()
        {
            DAT_Global.CurrentSetting = new DAT_Setting();
            DAT_Global.CurrentSetting.Init();
            DAT_Global.CurrentSetting.SelectedHwInterface = it.rr.u();
            DAT_Global.PracticeRunning = true;
            var sys = new ENG_System();
            sys.SysInit();
            return sys;
        }

        /// <summary>
        /// Milliseconds go into a DateTime through ticks, so RxTime.TimeOfDay gives the same
        /// milliseconds back.
        /// </summary>
        static Datatransporter Lap(int lane, int laps, int ms, bool best) =>
            new Datatransporter { RxState = RxStates.LAPS, RxLane = lane, RxLaps = laps, RxTime = new DateTime(TimeSpan.FromMilliseconds(ms).Ticks), RxBest = best };

        [Theory]
        [InlineData(3, 5090, false, true)]
        [InlineData(3, 5120, false, false)]   // a tie is not a best
        [InlineData(1, 5200, true, true)]     // the first lap keeps the counter's own flag
        public void Practice_lap_is_best_when_faster_than_the_best_so_far(int laps, int ms, bool counterBest, bool best)
        {
            var rx = Lap(1, laps, ms, counterBest);
            // Interpreter rewrites the transporter in place. The test therefore reads RxBest and
            // RxState from rx after the call rather than from a return value.
            Sys().Interpreter(rx, Best, "N", RxStates.TIMEPRA, new ENG_Race());
            Assert.Equal(best, rx.RxBest);
            Assert.Equal(RxStates.LAPS, rx.RxState);
        }

        [Fact]
        public void Qualifying_takes_laps_of_the_qualifying_lane_only()
        {
            var sys = Sys();
            // Only lane 2 counts here. The lane 1 lap at 5000 ms is faster than Best but still
            // ends as NONE, while the lane 2 lap at 5200 ms keeps LAPS and its counter flag of
            // true.
            DAT_Global.LaneForQual = 2;
            var onLane = Lap(2, 3, 5200, true);
            var other = Lap(1, 3, 5000, true);

            sys.Interpreter(onLane, Best, "N", RxStates.TIMEQUAL, new ENG_Race());
            sys.Interpreter(other, Best, "N", RxStates.TIMEQUAL, new ENG_Race());

            Assert.Equal((RxStates.LAPS, true), (onLane.RxState, onLane.RxBest));
            Assert.Equal(RxStates.NONE, other.RxState);
        }

        [Fact]
        public void Race_first_crossing_of_the_first_heat_with_start_before_is_the_reaction()
        {
            var sys = Sys();
            // Two lanes with StartBefore. The counter's lane 2 reaches the driver placed on heat
            // lane 1, and CurrentManches = 1 marks the first heat.
            DAT_Global.CurrentSetting.RaceTrack = new DAT_Track { LaneNumber = 2, StartBefore = true };
            var d = RaceEngineTests.Driver(7);
            d.CurrentManches = 1;
            var race = new ENG_Race { ThisRaceDrivers = new List<DAT_Driver_in_Race> { d }, ThisRaceHeat = new List<Heat> { new Heat { Lane = 1, Driver = d } } };
            var rx = Lap(2, 1, 800, false);

            sys.Interpreter(rx, Best, "N", RxStates.TIMERACE, race);

            // The crossing is turned into REACTION with its lap count reset to 0. Its 800 ms is
            // stored on the driver as reactionTime.
            Assert.Equal((RxStates.REACTION, 0), (rx.RxState, rx.RxLaps));
            Assert.Equal(TimeSpan.FromMilliseconds(800), d.reactionTime.TimeOfDay);
        }
    }
}

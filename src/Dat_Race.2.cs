/*
 * Plain data holders for a saved race, a practice turn and the session and manche counters.
 * DAT_Race groups the settings, track, category and a DAT_Driver_in_Race list in Driver_Data.
 * Dat_Race_Status carries four counters whose names match DAT_Global statics. None of the classes
 * has behaviour of its own.
 */
using System;
using System.Collections.Generic;
using static NORRELIX.DAT_Global;

namespace NORRELIX
{
    public class DAT_Race
    {
        public string RaceFolder { get; set; }
        public string ASDName { get; set; }
        public DAT_Category RaceCat { get; set; }
        public DAT_Track RaceTrack { get; set; }
        public int SelectedQual { get; set; }
        public DateTime TheFastest { get; set; }
        public bool UseFuelSImulation { get; set; }
        public int FuelLapWeight { get; set; }
        public int FuelPerLap { get; set; }
        public double RaceLapAve_ms { get; set; }
        public int FuelRefillPercent { get; set; }
        public DateTime mancheLogTime;

        /// <summary>
        /// Starts empty rather than null, unless it is replaced through the public field.
        /// </summary>
        public List<DAT_Driver_in_Race> Driver_Data = new List<DAT_Driver_in_Race>();
        public DAT_Global.RaceStatus CurrentStatus;
        public int CurrentHeat { get; set; }
        public int CurrentManche { get; set; }
        public string RaceFileName { get; set; }
        public bool IsEndurance { get; set; }
    }

    public class DAT_Practice_Turn
    {
        public int Lane { get; set; }
        public DateTime Best { get; set; }
        public DateTime AveBest { get; set; }
        public DateTime ProgrTime { get; set; }
        public string Tag { get; set; }
        /// <summary>
        /// TLaps has no initialiser, so it stays null until assigned.
        /// </summary>
        public List<DateTime> TLaps { get; set; }
        public string Name { get; set; }
    }

    public class Dat_Race_Status
    {
        public int CurrentSession { get; set; }
        public int currManche { get; set; }
        public int totManches { get; set; }
        public int totSession { get; set; }
    }
}

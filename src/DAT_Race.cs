/*
 * Saved record of one race: software revision, category, track and fuel parameters, current heat,
 * manche and status, and a snapshot of every driver's state in Driver_Data.
 */
using System; //DateTime
using System.Collections.Generic;

namespace NORRELIX
{
    public class DAT_Race
    {
        /// <summary>
        /// Read once when the object is built; if CurrentSetting or its SwRev is null, the revision
        /// is empty.
        /// </summary>
        public string SRSrev { get; set; } = DAT_Global.CurrentSetting?.SwRev ?? string.Empty;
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
        public DateTime RaceDay { get; set; } = DateTime.Now;
        public int CurrentHeat { get; set; }
        public int CurrentManche { get; set; }


        public List<DAT_Driver_in_Race> Driver_Data = new List<DAT_Driver_in_Race>();

        public string RaceFileName { get; set; }
        public bool IsEndurance { get; set; }
        public DateTime mancheLogTime;

        public DAT_Global.RaceStatus CurrentStatus;
    }
}

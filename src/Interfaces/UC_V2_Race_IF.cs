/*
 * Defines the members every race panel implements, so one caller can push driver, lane, rank, lap,
 * gauge, penalty and reaction updates through a single type.
 */
using System;

namespace NORRELIX.Interfaces
{
    internal interface UC_V2_Race_IF
    {
        /// <summary>
        /// The bound driver can be both read and replaced.
        /// </summary>
        DAT_Driver_in_Race DrvPointer { get; set; }

        void Update_Lane(DAT_Driver_in_Race drv, int lane);
        void Unused_Ctrl();
        void UpdateMancheRank(int rank);
        void Update(int currLane, bool best, bool missingLap, DAT_Driver_in_Race drv);
        void UpdateGauge(double Percent, double Consumption, int Laps);
        void PenaltyFlag(string status);
        void Reaction(DateTime reactionTime);
    }
}

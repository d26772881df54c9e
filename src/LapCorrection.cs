/*
 * Records a lap-count adjustment, LapsDelta, made at Timestamp; the parameterless constructor lets
 * serializers create instances.
 */
using System;

namespace NORRELIX
{
    [Serializable]
    public class LapCorrection
    {
        public DateTime Timestamp { get; set; }
        public int LapsDelta { get; set; }

        public LapCorrection() { }
        public LapCorrection(DateTime time, int delta)
        {
            Timestamp = time;
            LapsDelta = delta;
        }
    }
}

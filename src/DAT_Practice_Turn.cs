/*
 * Record of one practice turn on a lane: best and average-best times, progressive time, tag, name
 * and lap times.
 */
using System;
using System.Collections.Generic;

namespace NORRELIX
{
    public class DAT_Practice_Turn
    {
        public int Lane { get; set; }
        public DateTime Best { get; set; }
        public DateTime AveBest { get; set; }
        public DateTime ProgrTime { get; set; }
        public string Tag { get; set; }
        public List<DateTime> TLaps { get; set; }
        public string Name { get; set; }
    }
}

/*
 * Holds the pick lists for motor mounts, motors, cars and car makers. Init must run first, since
 * the lists stay null until then.
 */
using System.Collections.Generic;

namespace NORRELIX
{
    public class DAT_Car
    {
        public List<string> Motormount { get; set; }
        public List<string> Motor { get; set; }
        public List<string> CarMakers { get; set; }

        public List<string> Cars { get; set; }

        public void Init()
        {
            Motormount = new List<string> { "---" };
            Motor = new List<string> { "---" };
            Cars = new List<string> { "---" };
            CarMakers = new List<string> { "---" };
        }
    }
}

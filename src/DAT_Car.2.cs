/*
 * Holds the pick lists for motor mounts, motors, car makers and cars. Init seeds each list with
 * one "-" entry; without it all four stay null.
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
            Motormount = ["-"];
            Motor = ["-"];
            Cars = ["-"];
            CarMakers = ["-"];
        }
    }
}

/*
 * Holds the same four session and heat counters that DAT_Global keeps as static fields.
 */
using System; //DateTime

namespace NORRELIX
{
    public class Dat_Race_Status
    {
        public int CurrentSession { get; set; }

        public int currManche { get; set; }
        public int totManches { get; set; }
        public int totSession { get; set; }
    }
}

/*
 * One driver's standings row: a per-race points array plus Total and TotalBest values.
 */
namespace NORRELIX
{
    public class DAT_Classification
    {
        public int ID_Driver { get; set; }
        public string Name { get; set; }
        public int[] RacePoints { get; set; }
        public int Total { get; set; }
        public int TotalBest { get; set; }
    }
}

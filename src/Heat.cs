/*
 * Pairs a Lane number with a Driver entry that is created empty.
 */
namespace NORRELIX
{
    public class Heat
    {
        public int Lane;
        public DAT_Driver_in_Race Driver = new DAT_Driver_in_Race();
    }
}

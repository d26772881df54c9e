/*
 * Writes a number in base 36 (digits 0-9 then A-Z), as the machine ID groups of ENG_Initialization.
 */
namespace NORRELIX
{
    public static class Base36
    {
        private const string Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";

        public static string Encode(uint value)
        {
            string text = string.Empty;
            do
            {
                text = Digits[(int)(value % 36)] + text;
                value /= 36;
            } while (value > 0);
            return text;
        }
    }
}

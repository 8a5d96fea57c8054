using System.Text;

namespace GALBENO.GOV.SELRODEX.Smartcard.SDK.PCSCLib
{
    public static class SCardHelper
    {
        /// <summary>
        /// Two upper-case hex digits, so 0x90 gives "90".
        /// </summary>
        public static string FromByte(byte value)
        {
            return value.ToString("X2");
        }

        /// <summary>
        /// The bytes from offset as upper-case hex with no separators, as an ATR is shown.
        /// </summary>
        public static string ConvertToString(byte[] data, int offset, int length)
        {
            StringBuilder builder = new StringBuilder(length * 2);
            for (int i = offset; i < offset + length; i++)
                builder.Append(FromByte(data[i]));
            return builder.ToString();
        }
    }
}

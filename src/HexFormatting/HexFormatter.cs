/*
 * Formats bytes as uppercase hex pairs, each followed by a dash, sixteen per line.
 */
namespace HexFormatting
{
    class HexFormatter
    {
        // byte array to hex string
        public static string FormatHex(byte[] buffer)
        {
            string str = "";
            for (int i = 0; i < buffer.Length; i++)
            {
                str += $"{buffer[i]:X2}-";
                // A full final row of sixteen gets no trailing newline.
                if (i % 16 == 15 && i != (buffer.Length - 1))
                {
                    str += "\n";
                }
            }
            return str;
        }
    };
}

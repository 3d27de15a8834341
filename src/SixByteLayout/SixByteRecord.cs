/*
 * Six single bytes packed with Pack = 1 into a 6-byte block that CompositeRecord places at offset
 * 12, so the next part starts at 18.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;

namespace SixByteLayout
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct SixByteRecord
    {
        internal byte Byte1;
        internal byte Byte2;
        internal byte Byte3;
        internal byte Byte4;
        internal byte Byte5;
        internal byte Byte6;
    }
}

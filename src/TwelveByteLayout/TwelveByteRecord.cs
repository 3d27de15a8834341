/*
 * Twelve single bytes packed with Pack = 1 into a 12-byte block; CompositeRecord puts it first, so
 * it fills offsets 0 through 11 and the six-byte part starts at 12.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;

namespace TwelveByteLayout
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct TwelveByteRecord
    {
        internal byte Byte1;
        internal byte Byte2;
        internal byte Byte3;
        internal byte Byte4;
        internal byte Byte5;
        internal byte Byte6;
        internal byte Byte7;
        internal byte Byte8;
        internal byte Byte9;
        internal byte Byte10;
        internal byte Byte11;
        internal byte Byte12;
    }
}

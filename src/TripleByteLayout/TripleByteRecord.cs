/*
 * Three bytes packed with Pack = 1, the same layout as TripleByteHeader; CompositeRecord places
 * them at offset 18, ending at 21.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;

namespace TripleByteLayout
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct TripleByteRecord
    {
        internal byte Supported;
        internal byte SecondByte;
        internal byte ThirdByte;
    }
}

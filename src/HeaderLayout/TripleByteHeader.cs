/*
 * Three single bytes packed with Pack = 1 into a 3-byte block, which CompositeRecord places at
 * offset 21.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;

namespace HeaderLayout
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct TripleByteHeader
    {
        internal byte Supported;
        internal byte SecondByte;
        internal byte ThirdByte;
    }
}

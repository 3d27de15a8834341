using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;

namespace PackedBlockLayout
{
    /// <summary>
    /// Seven bytes, then four SectorMapEntry parts starting at offset 7 with no alignment gap, so
    /// the total is 7 plus four entry sizes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct PackedBlockRecord
    {
        internal byte Byte1;
        internal byte Byte2;
        internal byte Byte3;
        internal byte Byte4;
        internal byte Byte5;
        internal byte Byte6;
        internal byte Byte7;
        internal SectorLayouts.SectorMapEntry Part1;
        internal SectorLayouts.SectorMapEntry Part2;
        internal SectorLayouts.SectorMapEntry Part3;
        internal SectorLayouts.SectorMapEntry Part4;
    }
}

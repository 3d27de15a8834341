/*
 * Seven single-byte fields followed by four SectorLayouts.SectorMapEntry values, packed with Pack
 * = 1 so nothing pads between them.
 */
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;

namespace PackedBlockLayout
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct PackedBlockRecord
    {
        internal byte OtpBlockCount;
        internal byte LockRegisterFlag;
        internal byte LockRegisterValue;
        internal byte LockCommand;
        internal byte Byte5;
        internal byte Byte6;
        internal byte Byte7;
        /// <summary>
        /// Pack = 1 puts Block1 at offset 7, right after Byte7; Block2 to Block4 follow at steps of
        /// the entry's size.
        /// </summary>
        internal SectorLayouts.SectorMapEntry Block1;
        internal SectorLayouts.SectorMapEntry Block2;
        internal SectorLayouts.SectorMapEntry Block3;
        internal SectorLayouts.SectorMapEntry Block4;
    }
}

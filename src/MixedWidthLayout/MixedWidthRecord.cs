using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;

namespace MixedWidthLayout
{
    /// <summary>
    /// Same layout as the ConfigBlock left out in ConfigBlock.ShortCopy.cs: the ushort is at offset 1 and
    /// the total is 4 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct MixedWidthRecord
    {
        internal byte LeadingByte;
        internal ushort MiddleValue;
        internal byte TrailingByte;
    }
}

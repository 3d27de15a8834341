using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;

namespace ConfigLayouts
{
    /// <summary>
    /// Pack = 1 puts the ushort at offset 1 with no padding, so the size is 4, not 6.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct ConfigBlock
    {
        internal byte LeadingByte;
        internal ushort MiddleValue;
        internal byte TrailingByte;
    }
}

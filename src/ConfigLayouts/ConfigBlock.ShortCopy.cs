// Left out of the build: a second, shorter struct under the same name. The one built is in
// ConfigBlock.cs, whose size makes the 123-byte flash record add up and whose members the callers use.
#if false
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
#endif

using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;

namespace CompositeLayout
{
    /// <summary>
    /// Parts follow back to back at offsets 0, 12, 18, 21, 24, 28 and 31, for 35 bytes in total;
    /// reordering shifts every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct CompositeRecord
    {
        internal TwelveByteLayout.TwelveByteRecord TwelveBytePart;
        internal SixByteLayout.SixByteRecord SixBytePart;
        internal TripleByteLayout.TripleByteRecord TripleBytePart;
        internal HeaderLayout.TripleByteHeader HeaderPart;
        internal ConfigLayouts.ConfigBlock ExtraPart;
        internal SecurityLayouts.SecurityRegisters LastPart;
        internal MixedWidthLayout.MixedWidthRecord MixedPart;
    }
}

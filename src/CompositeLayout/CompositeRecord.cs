using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;

namespace CompositeLayout
{
    /// <summary>
    /// Parts follow back to back at offsets 0, 12, 18, 21, 24, 35 and 43, for 47 bytes in total;
    /// reordering shifts every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    struct CompositeRecord
    {
        internal TwelveByteLayout.TwelveByteRecord TwelveBytePart;
        internal SixByteLayout.SixByteRecord SixBytePart;
        internal TripleByteLayout.TripleByteRecord SelUqidBlock;
        internal HeaderLayout.TripleByteHeader UqidPageBlock;
        internal ConfigLayouts.ConfigBlock RangeBlock;
        internal SecurityLayouts.SecurityRegisters SpecialBlock;
        internal MixedWidthLayout.MixedWidthRecord MixedPart;
    }
}

/*
 * Reads little-endian 16-bit values from byte arrays, with the byte at start as the low byte, so
 * bytes 0x34, 0x12 give 0x1234.
 */
using BitFields;
using PrileNia;
using System.Runtime.InteropServices;
using RegisterLayouts;
using ConfigLayouts;
using SecurityLayouts;
using SectorLayouts;
using ChipDescriptors;
using CompositeLayout;
using PackedBlockLayout;
using VendorDatabase;

namespace ByteConversion
{
    internal class ByteReader
    {
        internal static ushort ReadUInt16LE(in byte[] buf, in int start)
        {
            return (ushort)((buf[start + 1] << 8) | buf[start]);
        }

        internal static uint ReadUInt16Checked(in byte[] buf, in int start)
        {
            // These discarded reads throw IndexOutOfRangeException unless four bytes exist from
            // start, though only the first two form the result.
            _ = buf[start + 3];
            _ = buf[start + 2];
            return (uint)(buf[start + 1] << 8) | buf[start];
        }
    }
}

/*
 * Static bit-field helpers that the layout structs use to read and write bit ranges inside integer
 * fields. Bit 0 is the least significant bit and both range ends are inclusive. ExtractBits is the
 * base read and GetBit is its one-bit case. SetBits is the matching write, and its byte overload
 * widens the byte to uint and narrows it back.
 */
using PrileNia;
using ByteConversion;
using RegisterLayouts;
using ConfigLayouts;
using SecurityLayouts;
using SectorLayouts;
using ChipDescriptors;
using CompositeLayout;
using PackedBlockLayout;
using VendorDatabase;

namespace BitFields
{
    internal class BitHelper
    {
        /// <summary>
        /// Clears every bit above end_bit, then shifts right by start_bit, which leaves bits
        /// start_bit..end_bit at the bottom. Example: dat 0x1234 with start 4 and end 7 keeps 0x34,
        /// and the shift gives 3. With end_bit 31 the loop does nothing.
        /// </summary>
        internal static uint ExtractBits(in uint dat, in int start_bit, in int end_bit)
        {
            uint result = dat;
            int i = end_bit + 1;
            while (i < 32)
            {
                result &= ~(1u << i);
                int next = i + 1;
                i = next;
            }
            result >>= start_bit;
            return result;
        }

        internal static uint GetBit(in uint dat, in int bit)
        {
            return ExtractBits(in dat, in bit, in bit);
        }

        /// <summary>
        /// Clears target bits start_bit..end_bit, trims value to that width, then shifts it into
        /// place and ORs it in, so value bits beyond the width are dropped. Example: target 0xFF,
        /// value 0xD, bits 4-6: target becomes 0x8F, value trims to 5, shifts to 0x50, and the
        /// result is 0xDF.
        /// </summary>
        internal static void SetBits(ref uint target, uint value, in int start_bit, in int end_bit)
        {
            int bitIndex = start_bit;
            while (bitIndex <= end_bit)
            {
                target &= ~(1u << bitIndex);
                int next = bitIndex + 1;
                bitIndex = next;
            }
            bitIndex = end_bit - start_bit + 1;
            while (bitIndex < 32)
            {
                value &= ~(1u << bitIndex);
                int next = bitIndex + 1;
                bitIndex = next;
            }
            value <<= start_bit;
            target |= value;
        }

        /// <summary>
        /// SetBits on a one-byte target, such as a packet header.
        /// </summary>
        internal static void SetBits(ref byte target, uint value, in int start_bit, in int end_bit)
        {
            uint bits = target;
            SetBits(ref bits, value, in start_bit, in end_bit);
            // Any bits placed above bit 7 are lost in this cast.
            target = (byte)bits;
        }

        /// <summary>
        /// Reads the most significant digit first and stops at the first character that is not 0 or
        /// 1. So 101x1 gives 5 and an empty string gives 0. After 32 digits the earliest digits
        /// shift out.
        /// </summary>
        internal static uint ParseBinary(string bits)
        {
            uint result = 0u;
            char[] chars = bits.ToCharArray();
            int i = 0;
            while (i < bits.Length)
            {
                if (chars[i] != '1' && chars[i] != '0')
                {
                    break;
                }
                result <<= 1;
                if (chars[i] == '1')
                {
                    result |= 1u;
                }
                int next = i + 1;
                i = next;
            }
            return result;
        }
    }
}

/*
 * Maps an eleven-byte range configuration: range ids at bytes 0-3, modes at 4-5 and 8-9, and
 * packed nibbles at bytes 6, 7 and 10. The accessors split those nibbles with
 * BitHelper.ExtractBits, and each index is in the range 0-15.
 */
using BitFields;
using PrileNia;
using System.Runtime.InteropServices;
using ByteConversion;
using RegisterLayouts;
using SecurityLayouts;
using SectorLayouts;
using ChipDescriptors;
using CompositeLayout;
using PackedBlockLayout;
using VendorDatabase;

namespace ConfigLayouts
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct ConfigBlock
	{
		internal byte BaseRangeId;

		internal byte SecondRangeId;

		internal byte ThirdRangeId;

		internal byte FourthRangeId;

		internal byte BaseRangeMode;

		internal byte SecondRangeMode;

		private byte nibbles;

		private byte secondNibbles;

		internal byte ThirdRangeMode;

		internal byte FourthRangeMode;

		private byte trailingNibbles;

		/// <summary>
		/// For nibbles 0xA7 this returns 7 and BaseRangeIndex returns 10.
		/// </summary>
		internal byte RangeCount()
		{
			uint dat = nibbles;
			int start_bit = 0;
			int end_bit = 3;
			return (byte)BitHelper.ExtractBits(in dat, in start_bit, in end_bit);
		}

		internal byte BaseRangeIndex()
		{
			uint dat = nibbles;
			int start_bit = 4;
			int end_bit = 7;
			return (byte)BitHelper.ExtractBits(in dat, in start_bit, in end_bit);
		}

		/// <summary>
		/// Only the low nibble of secondNibbles is read, and its high nibble has no accessor.
		/// </summary>
		internal byte SecondRangeIndex()
		{
			uint dat = secondNibbles;
			int start_bit = 0;
			int end_bit = 3;
			return (byte)BitHelper.ExtractBits(in dat, in start_bit, in end_bit);
		}

		/// <summary>
		/// trailingNibbles holds two indexes: for 0x4C, ThirdRangeIndex returns 12 and
		/// FourthRangeIndex returns 4.
		/// </summary>
		internal byte ThirdRangeIndex()
		{
			uint dat = trailingNibbles;
			int start_bit = 0;
			int end_bit = 3;
			return (byte)BitHelper.ExtractBits(in dat, in start_bit, in end_bit);
		}

		internal byte FourthRangeIndex()
		{
			uint dat = trailingNibbles;
			int start_bit = 4;
			int end_bit = 7;
			return (byte)BitHelper.ExtractBits(in dat, in start_bit, in end_bit);
		}
	}
}

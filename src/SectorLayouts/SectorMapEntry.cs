/*
 * Maps one eight-byte sector map entry and splits its 16-bit descriptor into a 3-bit type code and
 * a 13-bit size.
 */
using BitFields;
using PrileNia;
using System.Runtime.InteropServices;
using ByteConversion;
using RegisterLayouts;
using ConfigLayouts;
using SecurityLayouts;
using ChipDescriptors;
using CompositeLayout;
using PackedBlockLayout;
using VendorDatabase;

namespace SectorLayouts
{
	/// <summary>
	/// Eight bytes: Address 0-3, sectorDescriptor 4-5, LockBit 6, SectorCount 7.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct SectorMapEntry
	{
		internal uint Address;

		private ushort sectorDescriptor;

		internal byte LockBit;

		internal byte SectorCount;

		/// <summary>
		/// Range 0-7. For sectorDescriptor 0x0019 this gives 1 and Size gives 3.
		/// </summary>
		internal ushort SectorTypeCode()
		{
			uint dat = sectorDescriptor;
			int start_bit = 0;
			int end_bit = 2;
			return (ushort)BitHelper.ExtractBits(in dat, in start_bit, in end_bit);
		}

		/// <summary>
		/// Range 0-8191: the descriptor shifted right by 3.
		/// </summary>
		internal ushort Size()
		{
			uint dat = sectorDescriptor;
			int start_bit = 3;
			int end_bit = 15;
			return (ushort)BitHelper.ExtractBits(in dat, in start_bit, in end_bit);
		}
	}
}

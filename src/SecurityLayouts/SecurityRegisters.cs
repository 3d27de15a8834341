/*
 * Maps an eight-byte security register record and splits its third byte into a 3-bit value and a
 * one-bit flag.
 */
using BitFields;
using PrileNia;
using System.Runtime.InteropServices;
using ByteConversion;
using RegisterLayouts;
using ConfigLayouts;
using SectorLayouts;
using ChipDescriptors;
using CompositeLayout;
using PackedBlockLayout;
using VendorDatabase;

namespace SecurityLayouts
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct SecurityRegisters
	{
		internal byte BlockedFlag;

		internal byte Byte1;

		/// <summary>
		/// The byte at offset 2, and the only field here decoded through BitHelper.
		/// </summary>
		private byte securityBits;

		internal byte Byte3;

		internal byte Byte4;

		internal byte Byte5;

		internal byte Byte6;

		internal byte Byte7;

		/// <summary>
		/// Bits 0-2, range 0-7. For 0x0D this gives 5 and SpecialFlag gives 1.
		/// </summary>
		internal byte SecurityLowBits()
		{
			uint dat = securityBits;
			int start_bit = 0;
			int end_bit = 2;
			return (byte)BitHelper.ExtractBits(in dat, in start_bit, in end_bit);
		}

		/// <summary>
		/// Returns 0 or 1. No accessor reads bits 4-7 of securityBits.
		/// </summary>
		internal byte SpecialFlag()
		{
			uint dat = securityBits;
			int bit = 3;
			return (byte)BitHelper.GetBit(in dat, in bit);
		}
	}
}

/*
 * Maps the 36-byte register record inside a chip descriptor and decodes its packed fields.
 * protectionBits gives single flags, sizeInfo gives a power-of-two sector size and a 24-bit
 * capacity, and the four shift bytes give masks. ChipInfo reads SectorSize and the sector, block
 * and chip masks to choose its codes.
 */
using BitFields;
using PrileNia;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using ByteConversion;
using ConfigLayouts;
using SecurityLayouts;
using SectorLayouts;
using ChipDescriptors;
using CompositeLayout;
using PackedBlockLayout;
using VendorDatabase;

namespace RegisterLayouts
{
	/// <summary>
	/// Pack = 1 keeps 36 unpadded bytes: RawBuffer 0-23, Voltage and ExtraFlags 24-25,
	/// protectionBits 26, sizeInfo 28, shifts 32-35. Reordering fields changes how descriptors
	/// decode.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct ConfigRegisters
	{
		/// <summary>
		/// Size = 24 reserves 24 bytes although only one byte field is named, so the other 23 are
		/// reachable only by address.
		/// </summary>
		[UnsafeValueType]
		[StructLayout(LayoutKind.Sequential, Size = 24)]
		public struct FixedBuffer
		{
			public byte FixedElementField;
		}

		internal FixedBuffer RawBuffer;

		internal byte Voltage;

		internal byte ExtraFlags;

		private ushort protectionBits;

		private uint sizeInfo;

		private byte primaryShift;

		private byte sectorShift;

		private byte blockShift;

		private byte chipShift;

		/// <summary>
		/// Each accessor returns one bit of protectionBits as 0 or 1: HasOtp bit 0, PrimaryFlag bit 1,
		/// RangeFlag bit 2, ProtectionBitN bit N. No accessor reads bits 9-15.
		/// </summary>
		internal ushort HasOtp()
		{
			uint dat = protectionBits;
			int bit = 0;
			return (ushort)BitHelper.GetBit(in dat, in bit);
		}

		internal ushort PrimaryFlag()
		{
			uint dat = protectionBits;
			int bit = 1;
			return (ushort)BitHelper.GetBit(in dat, in bit);
		}

		internal ushort RangeFlag()
		{
			uint dat = protectionBits;
			int bit = 2;
			return (ushort)BitHelper.GetBit(in dat, in bit);
		}

		internal ushort ProtectionBit3()
		{
			uint dat = protectionBits;
			int bit = 3;
			return (ushort)BitHelper.GetBit(in dat, in bit);
		}

		internal ushort ProtectionBit4()
		{
			uint dat = protectionBits;
			int bit = 4;
			return (ushort)BitHelper.GetBit(in dat, in bit);
		}

		internal ushort ProtectionBit5()
		{
			uint dat = protectionBits;
			int bit = 5;
			return (ushort)BitHelper.GetBit(in dat, in bit);
		}

		internal ushort ProtectionBit6()
		{
			uint dat = protectionBits;
			int bit = 6;
			return (ushort)BitHelper.GetBit(in dat, in bit);
		}

		internal ushort ProtectionBit7()
		{
			uint dat = protectionBits;
			int bit = 7;
			return (ushort)BitHelper.GetBit(in dat, in bit);
		}

		internal ushort ProtectionBit8()
		{
			uint dat = protectionBits;
			int bit = 8;
			return (ushort)BitHelper.GetBit(in dat, in bit);
		}

		/// <summary>
		/// The exponent is the low byte of sizeInfo, range 0-255, but C# uses only the low five
		/// bits of an int shift count. So 24 gives 16777216, 31 gives 2147483648, and 32 wraps to
		/// 1.
		/// </summary>
		internal uint SectorSize()
		{
			int baseValue = 1;
			ref uint dat = ref sizeInfo;
			int start_bit = 0;
			int end_bit = 7;
			return (uint)(baseValue << (int)BitHelper.ExtractBits(in dat, in start_bit, in end_bit));
		}

		/// <summary>
		/// Returns bits 8-31 as a plain number in the range 0 to 16777215, with no scaling.
		/// </summary>
		internal uint ChipCapacity()
		{
			ref uint dat = ref sizeInfo;
			int start_bit = 8;
			int end_bit = 31;
			return BitHelper.ExtractBits(in dat, in start_bit, in end_bit);
		}

		/// <summary>
		/// A zero shift yields 0 rather than 1, so 0 means no mask. Otherwise shift 12 gives 4096,
		/// 15 gives 32768 and 16 gives 65536, the values ChipInfo checks for the sector, block and
		/// chip masks.
		/// </summary>
		internal uint PrimaryMask()
		{
			if (primaryShift != 0)
			{
				return (uint)(1 << primaryShift);
			}
			return 0u;
		}

		internal uint SectorMask()
		{
			if (sectorShift != 0)
			{
				return (uint)(1 << sectorShift);
			}
			return 0u;
		}

		internal uint BlockMask()
		{
			if (blockShift != 0)
			{
				return (uint)(1 << blockShift);
			}
			return 0u;
		}

		internal uint ChipMask()
		{
			if (chipShift != 0)
			{
				return (uint)(1 << chipShift);
			}
			return 0u;
		}
	}
}

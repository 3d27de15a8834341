/*
 * Decodes one chip descriptor array into a name and three records, then derives size, block and
 * sector codes from them. The constructor copies the records out in order through unmanaged
 * memory, so each layout's marshalled size decides where the next one starts. Each Get method
 * first checks one mask in Registers. It then picks a byte from ExtendedBlock according to whether
 * SectorSize exceeds 16777216.
 */
using BitFields;
using PrileNia;
using System;
using System.Runtime.InteropServices;
using ByteConversion;
using RegisterLayouts;
using ConfigLayouts;
using SecurityLayouts;
using SectorLayouts;
using CompositeLayout;
using PackedBlockLayout;
using VendorDatabase;

namespace ChipDescriptors
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct ChipInfo
	{
		internal string Name;

		internal byte Header;

		internal ConfigRegisters Registers;

		internal CompositeRecord ExtendedBlock;

		internal PackedBlockRecord Timing;

		/// <summary>
		/// An empty array throws at descriptor[0], and an array too short for all three records
		/// makes Marshal.Copy throw.
		/// </summary>
		internal ChipInfo(byte[] descriptor)
		{
			Header = 0;
			Registers = default(ConfigRegisters);
			ExtendedBlock = default(CompositeRecord);
			Timing = default(PackedBlockRecord);
			Name = "";
			BufferTools.WebAiNative.InvokeF2(descriptor, descriptor.Length);
			// A non-zero first byte leaves every field at its default and Name empty.
			if (descriptor[0] != 0)
			{
				return;
			}
			Header = descriptor[0];
			int offset = 1;
			int index = 0;
			// The first 24 passes build Name from descriptor bytes 1-24 and drop zero bytes
			// instead of stopping at them, so A, 0, B gives AB. The final pass reads the records
			// and breaks.
			while (true)
			{
				if (index < 24)
				{
					if (descriptor[index + offset] != 0)
					{
						Name += (char)descriptor[index + offset];
					}
					index++;
					continue;
				}
				// offset is still 1 here, so Registers starts at byte 1 and its 24-byte RawBuffer
				// covers the bytes Name came from. ExtendedBlock then starts at 1 + 36 = 37.
				IntPtr intPtr = Marshal.AllocHGlobal(Marshal.SizeOf(Registers));
				Marshal.Copy(descriptor, offset, intPtr, Marshal.SizeOf(Registers));
				Registers = (ConfigRegisters)Marshal.PtrToStructure(intPtr, typeof(ConfigRegisters));
				Marshal.FreeHGlobal(intPtr);
				offset += Marshal.SizeOf(Registers);
				intPtr = Marshal.AllocHGlobal(Marshal.SizeOf(ExtendedBlock));
				Marshal.Copy(descriptor, offset, intPtr, Marshal.SizeOf(ExtendedBlock));
				ExtendedBlock = (CompositeRecord)Marshal.PtrToStructure(intPtr, typeof(CompositeRecord));
				Marshal.FreeHGlobal(intPtr);
				offset += Marshal.SizeOf(ExtendedBlock);
				intPtr = Marshal.AllocHGlobal(Marshal.SizeOf(Timing));
				Marshal.Copy(descriptor, offset, intPtr, Marshal.SizeOf(Timing));
				Timing = (PackedBlockRecord)Marshal.PtrToStructure(intPtr, typeof(PackedBlockRecord));
				Marshal.FreeHGlobal(intPtr);
				break;
			}
		}

		/// <summary>
		/// Returns 0 unless SectorMask() is exactly 4096. Above 16777216, a non-zero SixBytePart.Byte2
		/// wins; otherwise TwelveBytePart.Byte1 applies only when SixBytePart.Byte1 is non-zero.
		/// </summary>
		public byte GetSizeCode()
		{
			if (Registers.SectorMask() != 4096)
			{
				return 0;
			}
			// SectorSize is 1 shifted by the low byte of sizeInfo, so any exponent of 24 or less
			// takes this path.
			if (Registers.SectorSize() <= 16777216)
			{
				return ExtendedBlock.TwelveBytePart.Byte1;
			}
			byte sizeCode;
			if (ExtendedBlock.SixBytePart.Byte2 == 0)
			{
				if (ExtendedBlock.SixBytePart.Byte1 == 0)
				{
					// Both SixBytePart bytes are zero here, so this returns 0.
					return ExtendedBlock.SixBytePart.Byte2;
				}
				sizeCode = ExtendedBlock.TwelveBytePart.Byte1;
			}
			else
			{
				sizeCode = ExtendedBlock.SixBytePart.Byte2;
			}
			return sizeCode;
		}

		/// <summary>
		/// Needs BlockMask() 32768. Above 16777216 it returns 0 unless SixBytePart.Byte1 is non-zero.
		/// </summary>
		public byte GetBlockCode()
		{
			if (Registers.BlockMask() != 32768)
			{
				return 0;
			}
			if (Registers.SectorSize() <= 16777216)
			{
				return ExtendedBlock.TwelveBytePart.Byte2;
			}
			byte blockCode;
			if (ExtendedBlock.SixBytePart.Byte1 != 0)
			{
				blockCode = ExtendedBlock.TwelveBytePart.Byte2;
			}
			else
			{
				return 0;
			}
			return blockCode;
		}

		/// <summary>
		/// Needs ChipMask() 65536. Above 16777216, a non-zero SixBytePart.Byte3 wins over TwelveBytePart.Byte3.
		/// </summary>
		public byte GetSectorCode()
		{
			if (Registers.ChipMask() != 65536)
			{
				return 0;
			}
			if (Registers.SectorSize() > 16777216)
			{
				byte sectorCode;
				// Example above 16777216: SixBytePart.Byte3 0 with Byte1 5 returns
				// TwelveBytePart.Byte3, while Byte3 7 returns 7 whatever Byte1 holds.
				if (ExtendedBlock.SixBytePart.Byte3 == 0)
				{
					byte extended = ExtendedBlock.SixBytePart.Byte1;
					if (extended == 0)
					{
						return 0;
					}
					sectorCode = ExtendedBlock.TwelveBytePart.Byte3;
					return sectorCode;
				}
				sectorCode = ExtendedBlock.SixBytePart.Byte3;
				return sectorCode;
			}
			return ExtendedBlock.TwelveBytePart.Byte3;
		}
	}
}

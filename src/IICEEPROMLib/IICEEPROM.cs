/*
 * Reads a packed chip record, made of two 20-byte ASCII name fields and an info block, from a byte
 * array and exposes the names as strings. Load checks the length, copies the record out when an
 * offset is given, runs Decode, calls Clear and then copies the bytes over the struct.
 */
using BufferTools;
using Localization;
using System;
using System.Runtime.InteropServices;
using static System.Text.Encoding;

namespace IICEEPROMLib
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public partial struct EEPROM24ChipDetailType
	{
		public unsafe fixed byte Vendor[20];

		public unsafe fixed byte Chip[20];

		public EEPROM24ChipInfoType Info;

		/// <summary>
		/// Pack = 1 leaves no padding, so this is the exact byte count that Load requires and
		/// copies.
		/// </summary>
		public int Size => Marshal.SizeOf<EEPROM24ChipDetailType>();

		public unsafe string VendorString
		{
			get
			{
				var buffer = new byte[20];
				for (int i = 0; i < 20; i++) buffer[i] = Vendor[i];
				// Stops at the first zero byte, so a name that fills all 20 bytes is returned
				// whole.
				int length = 0;
				while (length < buffer.Length && buffer[length] != 0) length++;
				return ASCII.GetString(buffer, 0, length);
			}
		}

		public unsafe string ChipString
		{
			get
			{
				var buffer = new byte[20];
				for (int i = 0; i < 20; i++) buffer[i] = Chip[i];
				int length = 0;
				while (length < buffer.Length && buffer[length] != 0) length++;
				return ASCII.GetString(buffer, 0, length);
			}
		}

		public void Decode(ref byte[] bytes)
		{
			if (bytes.Length == 0)
				return;

			// Only records whose first byte is 0x80 or above are changed: that byte is inverted,
			// e.g. 0x9C becomes 0x63, and then the whole array goes to the native call.
			if (bytes[0] >= 0x80)
			{
				bytes[0] = (byte)~bytes[0];
				WebAiNative.InvokeF2(bytes, bytes.Length);
			}
		}

		public EEPROM24ChipDetailType(byte[] bytes) => Load(bytes);

		public unsafe void Load(byte[] bytes, int offset = 0)
		{
			if (bytes == null)
				throw new ArgumentNullException(ResourceDecryptor.LoadString(4886));

			if (bytes.Length - offset < Size)
				throw new ArgumentException($"{ResourceDecryptor.LoadString(4900)}{Size}{ResourceDecryptor.LoadString(4932)}");

			// At a nonzero offset, Decode sees only the copied record and the caller's array stays
			// unchanged; at offset 0 it works on the caller's array.
			if (offset != 0)
			{
				var block = new byte[Size];
				Array.Copy(bytes, offset, block, 0, Size);
				bytes = block;
				offset = 0;
			}

			Decode(ref bytes);
			Clear();

			// Reinterprets the first Size bytes as the struct and overwrites every field.
			fixed (byte* p = &bytes[offset])
				this = *(EEPROM24ChipDetailType*)p;
		}

		public override string ToString() => $"" + $"{ResourceDecryptor.LoadString(5644) + VendorString + ResourceDecryptor.LoadString(5052)}" + $"{ResourceDecryptor.LoadString(5662)}" + ChipString + $"{ResourceDecryptor.LoadString(5052)}" + Info;
	}

	public class EEPROM24VendorType
	{
		public string Vendor;
		public EEPROM24ChipDetailType[] chips;

		public EEPROM24VendorType(string vendor, EEPROM24ChipDetailType[] chiplist)
		{
			Vendor = vendor;
			chips = chiplist;
		}
	}
}

using BufferTools;
using Localization;
using System;
using System.Runtime.InteropServices;
using static System.Text.Encoding;

namespace SPIEEPROMLib
{
	/// <summary>
	/// One SPI (25xx) EEPROM record of 92 bytes, laid out like EEPROM24ChipDetailType: vendor 0-19,
	/// chip 20-39, Info 40-91.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct SPIEEPROMChipDetailType
	{
		public unsafe fixed byte Vendor[20];

		public unsafe fixed byte Chip[20];

		public SPIEEPROMChipInfoType Info;

		public int Size => Marshal.SizeOf<SPIEEPROMChipDetailType>();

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

			// As for the I2C records: only a block whose first byte has the high bit set is decoded,
			// in place. A plain record is copied as it is.
			if (bytes[0] >= 0x80)
			{
				bytes[0] = (byte)~bytes[0];
				WebAiNative.InvokeF2(bytes, bytes.Length);
			}
		}

		public SPIEEPROMChipDetailType(byte[] bytes) => Load(bytes);

		public unsafe void Load(byte[] bytes, int offset = 0)
		{
			if (bytes == null)
				throw new ArgumentNullException(ResourceDecryptor.LoadString(4886));

			if (bytes.Length - offset < Size)
				throw new ArgumentException($"{ResourceDecryptor.LoadString(4900)}{Size}{ResourceDecryptor.LoadString(4932)}");

			if (offset != 0)
			{
				var block = new byte[Size];
				Array.Copy(bytes, offset, block, 0, Size);
				bytes = block;
				offset = 0;
			}

			Decode(ref bytes);
			Clear();

			fixed (byte* p = &bytes[offset])
				this = *(SPIEEPROMChipDetailType*)p;
		}

		public void Clear() => this = default;
	}

	public class SPIEEPROMVendorType
	{
		public string Vendor;
		public SPIEEPROMChipDetailType[] chips;

		public SPIEEPROMVendorType(string vendor, SPIEEPROMChipDetailType[] chiplist)
		{
			Vendor = vendor;
			chips = chiplist;
		}
	}
}

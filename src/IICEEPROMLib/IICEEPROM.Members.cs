namespace IICEEPROMLib
{
	public partial struct EEPROM24ChipDetailType
	{
		public void Clear() => this = default;
	}

	public unsafe partial struct EEPROM24ChipInfoType
	{
		public void Clear() => this = default;

		/// <summary>
		/// The inverse of Load: the 52 bytes, padding included, as the programmer takes them.
		/// </summary>
		public byte[] ToBytes()
		{
			var bytes = new byte[Size];
			fixed (byte* p = &bytes[0])
			{
				*(EEPROM24ChipInfoType*)p = this;
			}
			return bytes;
		}

		// The ID page, UQID, security page and WP register settings the chip picker and the ID
		// page jobs read, and the fields of the record that hold them.
		public byte IdPageSupported => Flags;
		public uint IdPageSize => SerialNumber;
		public byte UqidPageSupported => BankIndex;
		public byte UqidExtendable => ControlFlags;
		public byte SecurityPageSupported => BlockAddressValue;
		public uint SecurityPageSize => BlockAddress;
		public byte WpRegisterSupported => WriteProtectBits;
		public byte WpRegisterBytes => Retries;
		public uint WpRegisterEnableValue => Checksum;
	}
}

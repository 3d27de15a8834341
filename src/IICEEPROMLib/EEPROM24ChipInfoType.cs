/*
 * Describes a chip parameter block as a packed 52-byte structure that Load fills straight from a
 * byte buffer and ToString renders as labelled text. Load checks that enough bytes remain after
 * the offset and then copies them over every field at once, so the field order and types below
 * must match the byte layout of the source data.
 */
using System;
using System.Runtime.InteropServices;
using MyTool;

namespace IICEEPROMLib
{
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe partial struct EEPROM24ChipInfoType
    {
        /// <summary>
        /// Pack = 1 leaves no gaps, so each field starts right after the previous one: TotalSize at
        /// byte 0, PageSize at 4, ManufacturerId at 6, and so on.
        /// </summary>
        public uint TotalSize;                       //EepromType
        public UInt16 PageSize;                          //FrequencyInKhz
        public byte ManufacturerId;                            //PlaneTypeWeightValue;
        public byte DeviceCode;                            //PlaneTypeWeightValueMask;
        public byte MajorVersion;                            //PlaneToColumnRatio;
        public byte MinorVersion;                            //PageToColumnRatio;
        public byte OperatingVoltage;                            //VoltageBy10;
        public byte Flags;                            //BusOwnershipNoDelayWeightValue;
        public uint SerialNumber;                       //WaitTimeAfterBit8or9To0;
        public UInt16 WriteDelayMs;                          //WaitTimeAfterBit8or9To1;
        public byte BankIndex;                            //TrreTimingCount;
        public byte ControlFlags;                            //BusOwnershipTimingWeightValue;
        public uint BlockAddress;                          //FirstColumnAddress;
        public byte BlockAddressValue;                            //FirstColumnAddressValue;
        public byte WriteProtectBits;                            //FirstColumnAddressMask;
        public uint Checksum;                         //LastColumnAddress;
        public byte Retries;                            //LastColumnAddressValue;
        public byte StatusByte;                            //LastColumnAddressMask;
        public uint MaxFrequency;                          //WbufColumnAddress;
        public uint Timeout;                          //DwlstColumnAddress;
        public byte Priority;                            //DefaultByteValueInDwlbr_tagEEPROM_ADDR;

        /// <summary>
        /// The declared fields take 41 bytes, and these 11 bytes bring the struct to 52, so adding,
        /// removing or resizing a field changes Size and what Load expects.
        /// </summary>
        public fixed byte Padding[11];

        /// <summary>
        /// Computed from the marshalled layout on each read rather than stored, so it follows any
        /// change to the fields.
        /// </summary>
        public int Size
        {
            get { return Marshal.SizeOf<EEPROM24ChipInfoType>(); } 
        }

        /// <summary>
        /// Reads Size bytes starting at offset and needs no separate parse step, because the struct
        /// is overwritten whole.
        /// </summary>
        public void Load(byte[] bytes, int offset = 0)
        {
            if (bytes == null)
                throw new ArgumentNullException(nameof(bytes));
            // With a 60-byte array and offset 10 only 50 bytes remain, which is fewer than 52, so
            // the call throws before anything is copied.
            if (bytes.Length - offset < Size)
                throw new ArgumentException($"ChipInfoType size mismatch. At least {Size} bytes are required to be loaded.");
            Clear();
            unsafe {
                fixed (byte* p = &bytes[offset])
                {
                    // Reinterprets the bytes in place, so multi-byte fields such as TotalSize take
                    // the host machine's byte order.
                    this = *(EEPROM24ChipInfoType*)p;
                }
            }
        }

        /// <summary>
        /// Labels come from the trailing comments on the fields, not from the field names, and each
        /// line ends with CRLF.
        /// </summary>
        public override string ToString()
        {
            // The byte is treated as tenths of a unit, so a stored 33 prints as 3.3.
            return  "Eeprom Type:" + Cap.UintToString(TotalSize) + "\r\n" +
                    "FrequencyInKhz:" + DecHelper.UintToString(PageSize) + "\r\n" +
                    "PlaneTypeWeightValue:" + HexHelper.UintToString(ManufacturerId, 0) + "\r\n" +
                    "PlaneTypeWeightValueMask:" + HexHelper.UintToString(DeviceCode, 0) + "\r\n" +
                    "PlaneToColumnRatio:" + DecHelper.UintToString(MajorVersion) + "\r\n" +
                    "PageToColumnRatio:" + DecHelper.UintToString(MinorVersion) + "\r\n" +
                    "VoltageBy10:" + (OperatingVoltage/10.0) + "\r\n" +
                    "BusOwnershipNoDelayWeightValue:" + HexHelper.UintToString(Flags, 0) + "\r\n" +
                    "WaitTimeAfterBit8or9To0:" + HexHelper.UintToString(SerialNumber, 0) + "\r\n" +
                    "WaitTimeAfterBit8or9To1:" + DecHelper.UintToString(WriteDelayMs) + "\r\n" +
                    "TrreTimingCount:" + BankIndex + "\r\n" +
                    "BusOwnershipTimingWeightValue:" + HexHelper.UintToString(ControlFlags, 0) + "\r\n" +
                    "FirstColumnAddress:" + HexHelper.UintToString(BlockAddress, 0) + "\r\n" +
                    "FirstColumnAddressValue:" + HexHelper.UintToString(BlockAddressValue, 0) + "\r\n" +
                    "FirstColumnAddressMask:" + HexHelper.UintToString(WriteProtectBits, 0) + "\r\n" +
                    "LastColumnAddress:" + HexHelper.UintToString(Checksum, 0) + "\r\n" +
                    "LastColumnAddressValue:" + DecHelper.UintToString(Retries) + "\r\n" +
                    "LastColumnAddressMask:" + HexHelper.UintToString(StatusByte, 0) + "\r\n" +
                    "WbufColumnAddress:" + HexHelper.UintToString(MaxFrequency, 0) + "\r\n" +
                    "DwlstColumnAddress:" + HexHelper.UintToString(Timeout, 0) + "\r\n" +
                    "DefaultByteValueInDwlbr_tagEEPROM_ADDR:" + DecHelper.UintToString(Priority) + "\r\n";
        }
    }
}

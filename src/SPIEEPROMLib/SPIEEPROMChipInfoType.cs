using System;
using System.Runtime.InteropServices;

namespace SPIEEPROMLib
{
    /// <summary>
    /// The 52-byte parameter block of an SPI EEPROM record, sent to the programmer as it is
    /// (ToBytes). Offsets: Capacity 0, PageSize 4, BlockProtectMask 6, IdPageSupported 7,
    /// IdPageFlag 8, SecondarySupported 9, SecondarySize 10, SecondaryBlocked 12, Padding 13 to 51.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public unsafe struct SPIEEPROMChipInfoType
    {
        public uint Capacity;                   //bytes
        public UInt16 PageSize;                 //bytes per write page
        public byte BlockProtectMask;           //status register bits that protect blocks
        public byte IdPageSupported;
        public byte IdPageFlag;
        public byte SecondarySupported;
        public UInt16 SecondarySize;
        public byte SecondaryBlocked;

        public fixed byte Padding[39];

        public int Size
        {
            get { return Marshal.SizeOf<SPIEEPROMChipInfoType>(); }
        }

        public byte[] ToBytes()
        {
            var bytes = new byte[Size];
            fixed (byte* p = &bytes[0])
            {
                *(SPIEEPROMChipInfoType*)p = this;
            }
            return bytes;
        }
    }
}

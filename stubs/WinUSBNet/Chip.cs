// Part of the programmer stand-in: the chip in one socket. Its ID tells the program the family
// (ChipProgrammer.GetIdState): top byte 0x01 an I2C EEPROM, 0x02 an SPI EEPROM, anything else
// the 24-bit JEDEC ID of an SPI NOR flash.
namespace ProgrammerStandIn
{
    public class Chip
    {
        public Chip(uint id, uint size)
        {
            Id = id;
            Main = new Memory(size);
        }

        public uint Id { get; }

        public bool IsFlash => (Id >> 24) != 0x01 && (Id >> 24) != 0x02;

        /// <summary>
        /// The main array: 0xFF after an erase; flash writes can only clear bits.
        /// </summary>
        public Memory Main { get; }

        /// <summary>
        /// Flash OTP blocks: their addresses (AddressCommand.Otp addresses this space), each
        /// OtpBlockSize bytes, and one lock bit per block.
        /// </summary>
        public uint[] OtpBlocks { get; set; } = Array.Empty<uint>();
        public uint OtpBlockSize { get; set; } = 256;
        public Memory Otp { get; } = new Memory(0x10000);
        public byte OtpLockBits { get; set; }

        /// <summary>
        /// EEPROM ID (security) page and its lock.
        /// </summary>
        public Memory IdPage { get; set; } = new Memory(0);
        public bool IdPageLocked { get; set; }

        public byte[] Uid { get; set; } = Array.Empty<byte>();
        public byte[] Sfdp { get; set; } = Array.Empty<byte>();

        /// <summary>
        /// Status and protection values as last written: flash QE flag and write-protect
        /// config, SPI EEPROM block-protect byte, I2C EEPROM write-protect register.
        /// </summary>
        public bool QuadEnable { get; set; }
        public byte[] ProtectConfig { get; set; } = new byte[6];
        public byte BlockProtect { get; set; }
        public uint WriteProtectRegister { get; set; }

        /// <summary>
        /// 16 MiB SPI NOR flash, JEDEC ID EF 40 18, three 256-byte OTP blocks at 0x1000, 0x2000
        /// and 0x3000, an 8-byte UID and a 256-byte SFDP table.
        /// </summary>
        public static Chip Flash(uint id = 0xEF4018, uint size = 0x1000000)
        {
            Chip chip = new Chip(id, size);
            chip.OtpBlocks = new uint[] { 0x1000, 0x2000, 0x3000 };
            chip.Uid = new byte[] { 0xD2, 0x61, 0x38, 0x4C, 0x47, 0x19, 0x27, 0x2B };
            chip.Sfdp = new byte[256];
            "SFDP"u8.ToArray().CopyTo(chip.Sfdp, 0);
            return chip;
        }

        /// <summary>
        /// 24xx I2C EEPROM with a 32-byte ID page.
        /// </summary>
        public static Chip I2cEeprom(uint size = 0x8000)
        {
            return new Chip(0x01000000 | size, size) { IdPage = new Memory(32), Uid = new byte[] { 0x29, 0x41, 0x4C, 0x02, 0x6D, 0x13, 0x88, 0xB0 } };
        }

        /// <summary>
        /// 25xx SPI EEPROM with a 32-byte ID page.
        /// </summary>
        public static Chip SpiEeprom(uint size = 0x10000)
        {
            return new Chip(0x02000000 | size, size) { IdPage = new Memory(32), Uid = new byte[] { 0x5C, 0x07, 0x93, 0x1A, 0x20, 0x44, 0x6E, 0x31 } };
        }

        /// <summary>
        /// What a new programmer holds in socket 0.
        /// </summary>
        public static Func<Chip> Default { get; set; } = () => Flash();
    }
}

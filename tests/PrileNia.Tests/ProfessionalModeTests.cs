using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BinaryBurnVerification;
using BinVerification;
using mgonkA7lnr6VcuwWirby;
using PrileNia.Resources;
using ProgrammerStandIn;
using UsbSupport;
using Xunit;
using static UsbSupport.UsbFlashProgrammer;

namespace PrileNia.Tests
{
    /// <summary>
    /// Professional mode (HomeProfessional / IICEEPROMProfessional → BurnWorkflow) against the
    /// stand-in programmer. The BurnWorkflow jobs and their loop classes go through
    /// ChipProgrammer's Try* helpers, which show a WPF message box on errors and cannot load
    /// here, so the requests those helpers send go through UsbFlashProgrammer as they build
    /// them; the addresses, masks and compares come from the program's own BurnPara, BurnWorkflow
    /// rules and Verifier.
    /// </summary>
    public class ProfessionalModeTests : IDisposable
    {
        readonly ProgrammerDevice device = Bus.Attach(new ProgrammerDevice("20996006"));
        readonly UsbFlashProgrammer usb = new UsbFlashProgrammer();

        public void Dispose()
        {
            BurnPara.Instance.EraseMode = 0;
            BurnPara.Instance.FileBaseAddrStr = "0";
            BurnPara.Instance.ChipBaseAddrStr = "0";
            usb.CloseDevice();
            Bus.Detach(device);
        }

        void OpenAndPower(Chip chip)
        {
            device.Sockets[0] = chip;
            Assert.True(usb.OpenDevice(UsbFlashProgrammer.ListDevicePaths(Writer.guid).Single(p => p.EndsWith(device.Path))));
            // ChipProgrammer.TryPowerCycle
            Assert.True(usb.ExecuteDataCommand(UsbCommand.Vendor, 2, new byte[] { 1 }, 1));
        }

        /// <summary>
        /// ChipProgrammer.TrySendWithRetry: the chip bytes at address.
        /// </summary>
        byte[] Read(AddressCommand area, uint address, int length)
        {
            byte[] para = new byte[] { (byte)area }.Concat(BitConverter.GetBytes(address)).Concat(BitConverter.GetBytes((uint)length)).ToArray();
            usb.FlushPipe();
            Assert.True(usb.ExecuteDataCommand(UsbCommand.Vendor, 7, para, (byte)para.Length));
            byte[] buffer = new byte[length];
            Assert.True(usb.ReadBytes(ref buffer, (uint)length, 5000));
            return buffer;
        }

        static T Rule<T>(string name)
        {
            return (T)typeof(BurnWorkflow).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        [Fact]
        public void RangedEraseLeavesRestOfChipAsItWas()
        {
            OpenAndPower(Chip.Flash());
            device.Sockets[0].Main.Write(0, Enumerable.Repeat((byte)0x5A, 0x8000).ToArray(), false);
            BurnPara.Instance.EraseMode = 1;
            BurnPara.Instance.ChipBaseAddrStr = "0x1800";
            Assert.Equal(0x1000u, BurnPara.Instance.ChipEraseAddr);

            // EraseModeProAsync, mode 1, a 0x2000-byte file: the end rounded up to a 4 KiB unit,
            // then EraseRangeAsync → EraseBlock (FlashControl 10) for each unit
            uint end = (BurnPara.Instance.ChipBaseAddr + 0x2000u + 4095u) / 4096u * 4096u;
            for (uint address = BurnPara.Instance.ChipEraseAddr; address < end; address += 4096)
            {
                Assert.True(usb.ExecuteDataCommand(UsbCommand.FlashControl, 10, BitConverter.GetBytes(address), 4, 1000));
            }

            byte[] chip = Read(AddressCommand.ReadFlash, 0, 0x8000);
            Assert.All(chip.Take(0x1000), b => Assert.Equal(0x5A, b));
            Assert.All(chip.Skip(0x1000).Take(0x3000), b => Assert.Equal(0xFF, b));
            Assert.All(chip.Skip(0x4000), b => Assert.Equal(0x5A, b));
        }

        [Fact]
        public void WriteWithBaseAddressesThenVerifyPasses()
        {
            OpenAndPower(Chip.I2cEeprom(0x2000));
            string path = Path.GetTempFileName();
            byte[] image = Enumerable.Range(0, 0x1300).Select(i => (byte)(i * 11 + 3)).ToArray();
            File.WriteAllBytes(path, image);
            BurnPara.Instance.FileBaseAddrStr = "0x100";
            BurnPara.Instance.ChipBaseAddrStr = "0x40";
            try
            {
                using FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                // WriteAsync, I2C: TrySendAddressCommand(I2cEeprom, ChipBaseAddr), then
                // ChunkVerifier.VerifyChunksAsync: MaxReadSize chunks from FileBaseAddr, WaitUntilReady
                byte[] para = new byte[] { (byte)AddressCommand.I2cEeprom }.Concat(BitConverter.GetBytes(BurnPara.Instance.ChipBaseAddr)).ToArray();
                Assert.True(usb.ExecuteDataCommand(UsbCommand.Vendor, 6, para, (byte)para.Length));
                stream.Seek(BurnPara.Instance.FileBaseAddr, SeekOrigin.Begin);
                byte[] buffer = new byte[ChipProgrammer.MaxReadSize];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    Assert.True(usb.WriteAckBytes(buffer, read, 2000));
                }
                Assert.True(usb.ReceiveDataCommand(UsbCommand.Vendor, 9, out byte[] status, 4));
                Assert.Equal(0u, BitConverter.ToUInt32(status, 0));

                // VerifyAsync, I2C: ChipVerifyWorker reads BlockSize chunks at ChipBaseAddr +
                // ChipOffset and compares them with the file from FileBaseAddr
                stream.Seek(BurnPara.Instance.FileBaseAddr, SeekOrigin.Begin);
                long chipOffset = 0;
                byte[] fileChunk = new byte[ChipProgrammer.BlockSize];
                while ((read = stream.Read(fileChunk, 0, fileChunk.Length)) > 0)
                {
                    byte[] chipChunk = Read(AddressCommand.ReadI2cEeprom, BurnPara.Instance.ChipBaseAddr + (uint)chipOffset, read);
                    Assert.Equal(-1, Verifier.CompareBytesFrom(ref fileChunk, ref chipChunk, 0, read));
                    chipOffset += read;
                }
                Assert.Equal(stream.Length - BurnPara.Instance.FileBaseAddr, chipOffset);
                Assert.All(Read(AddressCommand.ReadI2cEeprom, 0, 0x40), b => Assert.Equal(0xFF, b));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void RemoveThenSetProtectionChangesReportedStatus()
        {
            OpenAndPower(Chip.Flash());
            device.Sockets[0].ProtectConfig = new byte[] { 1, 1, 0, 0, 0, 0 };
            device.Sockets[0].QuadEnable = true;
            UIInfo.Instance.ChipDataValid = true;
            UIInfo.Instance.IsRPMC_INC_Repeat = true;
            UIInfo.Instance.IsSecondRangeValid = true;
            UIInfo.Instance.ValidRangeCount = 3;
            BurnPara.Instance.IsEnableWP = true;
            BurnPara.Instance.IsWPSelBlock = true;
            BurnPara.Instance.IsWPBlockSelCmp = true;
            BurnPara.Instance.IsWPBlockSelBP0 = true;
            BurnPara.Instance.IsWPBlockSelBP2 = true;
            BurnPara.Instance.IsWPBlockSelBP5 = true;
            try
            {
                // RemoveProtectionAsync, flash: WriteConfig(ProtectEnable 0) (FlashControl 14),
                // SendBooleanFlag(false) (FlashControl 13)
                byte[] removal = Serialization2.ByteSerializer.Serialize(new VersionInfo2 { ProtectEnable = 0 });
                Assert.True(usb.ExecuteDataCommand(UsbCommand.FlashControl, 14, removal, (byte)removal.Length, 500));
                Assert.True(usb.ExecuteDataCommand(UsbCommand.FlashControl, 13, new byte[] { 0 }, 1, 500));
                Assert.Equal(new byte[6], device.Sockets[0].ProtectConfig);
                Assert.False(device.Sockets[0].QuadEnable);

                // BurnGlbProcess, flash: SendBooleanFlag(true), then the block config of the
                // selection; BP5 lies past the chip's three ranges and is dropped from the mask
                Assert.True(Rule<bool>("CanEnableWp") && Rule<bool>("CanSelectWpBlock"));
                VersionInfo2 config = new VersionInfo2 { ProtectEnable = 1, ProtectMode = 0 };
                if (Rule<bool>("CanSelectWpBlockCmp"))
                    config.Cmp = 1;
                config.BlockMask = Rule<byte>("GetWpBlockMask");
                byte[] protect = Serialization2.ByteSerializer.Serialize(config);
                Assert.True(usb.ExecuteDataCommand(UsbCommand.FlashControl, 13, new byte[] { 1 }, 1, 500));
                Assert.True(usb.ExecuteDataCommand(UsbCommand.FlashControl, 14, protect, (byte)protect.Length, 500));
                Assert.Equal(new byte[] { 1, 0, 1, 0, 0, 0x05 }, device.Sockets[0].ProtectConfig);
                Assert.True(device.Sockets[0].QuadEnable);
            }
            finally
            {
                UIInfo.Instance.ChipDataValid = false;
                UIInfo.Instance.IsRPMC_INC_Repeat = false;
                UIInfo.Instance.IsSecondRangeValid = false;
                UIInfo.Instance.ValidRangeCount = 0;
                BurnPara.Instance.IsEnableWP = false;
                BurnPara.Instance.IsWPSelBlock = false;
                BurnPara.Instance.IsWPBlockSelCmp = false;
                BurnPara.Instance.IsWPBlockSelBP0 = false;
                BurnPara.Instance.IsWPBlockSelBP2 = false;
                BurnPara.Instance.IsWPBlockSelBP5 = false;
            }
        }

        [Fact]
        public void I2cWriteProtectRegisterReadsBackWhatWasWritten()
        {
            OpenAndPower(Chip.I2cEeprom());
            // BurnGlbProcess, I2C: the register text parsed as hex, WriteSerialNumber
            // (EEPROM24_Config 5); ReadChipSerialAsync: ReadSerialNumber (EEPROM24_Config 6)
            uint written = MyTool.HexHelper.StringToUint("0x8E");
            Assert.True(usb.ExecuteDataCommand(UsbCommand.EEPROM24_Config, 5, BitConverter.GetBytes(written), 4, 100));
            Assert.True(usb.ReceiveDataCommand(UsbCommand.EEPROM24_Config, 6, out byte[] data, 4));
            Assert.Equal(0x8Eu, BitConverter.ToUInt32(data, 0));
        }

        [Fact]
        public void BurnValidationCountsBothBaseAddresses()
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, new byte[0x1000]);
            UIInfo.Instance.ChipManufacturer = "Winbond";
            UIInfo.Instance.ChipName = "W25Q64";
            UIInfo.Instance.IdleTimeout = 0x800000;
            UIInfo.Instance.BinPath = path;
            try
            {
                // 0x1000 file bytes from file base 0 do not fit the last 0x800 bytes of the chip
                BurnPara.Instance.ChipBaseAddrStr = "0x7FF800";
                Exception e = Assert.Throws<Exception>(() => BurnWorkflow.ValidateBurn(BurnPara.ProcessEnum.WRITE));
                Assert.Equal(Langs.file_area_larger_than_chip, e.Message);

                // from file base 0x800 they do
                BurnPara.Instance.FileBaseAddrStr = "0x800";
                Assert.True(BurnWorkflow.ValidateBurn(BurnPara.ProcessEnum.WRITE));
            }
            finally
            {
                UIInfo.Instance.BinPath = "";
                UIInfo.Instance.IdleTimeout = 0;
                UIInfo.Instance.ChipManufacturer = "";
                UIInfo.Instance.ChipName = "";
                File.Delete(path);
            }
        }
    }
}

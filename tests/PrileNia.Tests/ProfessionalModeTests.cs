using System;
using System.IO;
using System.Linq;
using BinVerification;
using ChipProgramming;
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
    /// them, with the addresses, chunk sizes and compare of the jobs (BurnPara, ChipProgrammer
    /// sizes, Verifier.CompareBytesFrom).
    /// UIInfo does not load here either, so the chip-type checks of ValidateBurn stay untested.
    /// </summary>
    public class ProfessionalModeTests : StandInProgrammerTest
    {
        public ProfessionalModeTests() : base("20996006")
        {
        }

        public override void Dispose()
        {
            BurnPara.Instance.EraseMode = 0;
            BurnPara.Instance.FileBaseAddrStr = "0";
            BurnPara.Instance.ChipBaseAddrStr = "0";
            base.Dispose();
        }

        void OpenAndPower(Chip chip)
        {
            device.Sockets[0] = chip;
            OpenAndPower();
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
    }
}

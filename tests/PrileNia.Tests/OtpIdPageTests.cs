using System;
using System.IO;
using System.Linq;
using System.Reflection;
using PrileNia.Resources;
using ProgrammerStandIn;
using UsbSupport;
using Xunit;
using static UsbSupport.UsbFlashProgrammer;

namespace PrileNia.Tests
{
    /// <summary>
    /// OTP blocks, ID pages, UID and SFDP against the stand-in programmer. OtpBurner, the two
    /// IIdPageWorkflow variants and ChipIdentityProbe run through UIInfo and ChipProgrammer's Try*
    /// helpers, which load WPF types, so each test sends the requests those jobs send (their area
    /// and command codes) through UsbFlashProgrammer.
    /// </summary>
    public class OtpIdPageTests : StandInProgrammerTest
    {
        public OtpIdPageTests() : base("20997001")
        {
        }

        // TrySendAddressCommand + TrySendWithTimeout + WaitUntilReady (OtpBurner.WriteBlockAsync,
        // the IIdPageWorkflow write blocks)
        void Write(AddressCommand area, uint address, byte[] data)
        {
            Assert.True(SendAddress(area, address));
            Assert.True(usb.WriteAckBytes(data, data.Length, 2000));
            Assert.True(usb.ReceiveDataCommand(UsbCommand.Vendor, 9, out byte[] status, 4));
            Assert.Equal(0u, BitConverter.ToUInt32(status, 0));
        }

        byte Receive(UsbCommand command, byte code)
        {
            Assert.True(usb.ReceiveDataCommand(command, code, out byte[] data, 1));
            return data[0];
        }

        [Fact]
        public void OtpBlockWrittenReadsBack()
        {
            byte[] block = Enumerable.Range(0, 256).Select(i => (byte)(i ^ 0xA5)).ToArray();
            OpenAndPower();
            Write(AddressCommand.Otp, 0x2000, block);
            Assert.Equal(block, Read(AddressCommand.Otp, 0x2000, 256));
        }

        [Fact]
        public void LockedOtpBlockShowsInLockStatusAndTakesNoWrite()
        {
            OpenAndPower();
            // FlashProgrammer.WriteStatusByte(1): read-begin 42, then 45 with the block index
            Assert.True(usb.ExecuteCommandWithRetry(UsbCommand.FlashControl, 42, 1000));
            Assert.True(usb.ExecuteDataCommand(UsbCommand.FlashControl, 45, new byte[] { 1 }, 1));
            // FlashProgrammer.TryReadStatus: 42, then 43; bit i is the lock of OTP[i]
            Assert.True(usb.ExecuteCommandWithRetry(UsbCommand.FlashControl, 42, 1000));
            Assert.Equal(0x02, Receive(UsbCommand.FlashControl, 43));

            Write(AddressCommand.Otp, 0x2000, new byte[] { 0x00, 0x00 });
            Assert.Equal(new byte[] { 0xFF, 0xFF }, Read(AddressCommand.Otp, 0x2000, 2));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void IdPageWritesReadsAndLocks(bool spi)
        {
            // ChipDriver.IIdPageWorkflow (SPI EEPROM) and LockService.IIdPageWorkflow (I2C EEPROM)
            device.Sockets[0] = spi ? Chip.SpiEeprom() : Chip.I2cEeprom();
            AddressCommand area = spi ? AddressCommand.IdPage : AddressCommand.Eeprom;
            UsbCommand config = spi ? UsbCommand.SPIEEPROM_Config : UsbCommand.EEPROM24_Config;
            byte[] page = Enumerable.Range(0, 32).Select(i => (byte)(i * 3)).ToArray();
            OpenAndPower();

            Write(area, 0, page);
            Assert.Equal(page, Read(area, 0, 32));
            // ReadStatus (config 4) and the lock, SendEraseRequest (config 3)
            Assert.Equal((byte)LockState.Unlocked, Receive(config, 4));
            Assert.True(usb.ExecuteCommandWithRetry(config, 3, 1000));
            Assert.Equal((byte)LockState.Locked, Receive(config, 4));

            Write(area, 0, new byte[32]);
            Assert.Equal(page, Read(area, 0, 32));
        }

        [Fact]
        public void FlashUidAndSfdpRead()
        {
            Chip chip = device.Sockets[0];
            OpenAndPower();
            // ChipIdentityProbe.ReadUid: enable 15, length 16, then the UID area
            Assert.True(usb.ExecuteCommandWithRetry(UsbCommand.FlashControl, 15, 1000));
            byte length = Receive(UsbCommand.FlashControl, 16);
            Assert.Equal(chip.Uid, Read(AddressCommand.ReadUid, 0, length));
            // ChipIdentityProbe.ReadSfdp: enable 17, 16-bit length 18, then the SFDP area
            Assert.True(usb.ExecuteCommandWithRetry(UsbCommand.FlashControl, 17, 1000));
            Assert.True(usb.ReceiveDataCommand(UsbCommand.FlashControl, 18, out byte[] size, 2));
            byte[] sfdp = Read(AddressCommand.ReadSfdp, 0, BitConverter.ToUInt16(size, 0));
            Assert.Equal(chip.Sfdp, sfdp);
            Assert.Equal("SFDP"u8.ToArray(), sfdp.Take(4).ToArray());
        }

        [Fact]
        public void OtpFileIsCappedToTheBlockAndVerifiedOnItsOverlap()
        {
            // OtpBurner.ReadFile feeds the block writes, CompareFile the verify.
            MethodInfo readFile = typeof(OtpBurnerApp.OtpBurner).GetMethod("ReadFile", BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo compareFile = typeof(OtpBurnerApp.OtpBurner).GetMethod("CompareFile", BindingFlags.NonPublic | BindingFlags.Static);
            string path = Path.GetTempFileName();
            try
            {
                File.WriteAllBytes(path, new byte[] { 1, 2, 3, 4, 5 });
                var (length, data) = ((int, byte[]))readFile.Invoke(null, new object[] { path, 3 });
                Assert.Equal(5, length);
                Assert.Equal(new byte[] { 1, 2, 3 }, data);
                Assert.Equal((0, Array.Empty<byte>()), ((int, byte[]))readFile.Invoke(null, new object[] { path + ".none", 3 }));

                // chip bytes past the file's end are not compared; the first difference is reported
                Assert.True((((bool, uint, byte, byte))compareFile.Invoke(null, new object[] { path, new byte[] { 1, 2, 3, 4, 5, 0xFF } })).Item1);
                Assert.Equal((false, 2u, (byte)3, (byte)9), ((bool, uint, byte, byte))compareFile.Invoke(null, new object[] { path, new byte[] { 1, 2, 9, 4, 0 } }));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}

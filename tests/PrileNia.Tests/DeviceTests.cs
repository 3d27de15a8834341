/*
 * Drives the programmer's USB protocol. Each test opens the ProgrammerDevice on Bus through
 * UsbFlashProgrammer and sends the requests the application sends. It then checks the replies
 * against the device's own state: Powered, Sockets, Mcu and BootMode. The usb and device members
 * and the helpers ListedPath, OpenAndPower, SendAddress and Read come from StandInProgrammerTest,
 * and xUnit builds a fresh instance for each test.
 */
using System;
using System.Linq;
using ImageFormat;
using PrileNia.Resources;
using ProgrammerStandIn;
using UsbSupport;
using Xunit;
using static UsbSupport.UsbFlashProgrammer;

namespace PrileNia.Tests
{
    /// <summary>
    /// The device layer against the stand-in programmer. ChipProgrammer's Try* helpers show a
    /// WPF message box on errors and cannot load here, so the requests they send (Vendor 2, 1,
    /// 6, 7, 9, FlashControl 9) go through UsbFlashProgrammer as they build them.
    /// </summary>
    public class DeviceTests : StandInProgrammerTest
    {
        public DeviceTests() : base("20991234")
        {
        }

        [Fact]
        public void OpensValidatedDeviceAndPowersChip()
        {
            Assert.True(usb.OpenDevice(ListedPath()));
            Assert.Equal("1.0.3", usb.StatusMessage);
            Assert.True(usb.EnterBootloader());
            var (answered, normalMode) = usb.QueryLockFailure();
            Assert.True(answered && normalMode);
            var header = usb.ReadHeader(Writer.RegInfAddr);
            Assert.True(header.HasValue);
            Assert.True(header.Value.Validate(usb.ReadDeviceInfo(header.Value.InfoAddress)));
            Assert.False(header.Value.Validate(new byte[12]));

            // Vendor request 2 with the byte 1 powers the chip, and the test checks this on the
            // device side through device.Powered.
            Assert.True(usb.ExecuteDataCommand(UsbCommand.Vendor, 2, new byte[] { 1 }, 1));
            Assert.True(device.Powered);
        }

        [Fact]
        public void ReadsChipIdsOfBothSockets()
        {
            device.Sockets[1] = Chip.SpiEeprom();
            OpenAndPower();
            // The 8-byte reply holds one 32-bit ID per socket, socket 0 first; these are the IDs
            // that DeviceIdTests maps to AssocatedByOthers and AssocatedByMe.
            Assert.True(usb.ReceiveDataCommand(UsbCommand.Vendor, 1, out byte[] data, 8));
            Assert.Equal(0xEF4018u, BitConverter.ToUInt32(data, 0));
            Assert.Equal(0x02010000u, BitConverter.ToUInt32(data, 4));
        }

        [Fact]
        public void ChipEraseLeavesBlankArray()
        {
            // The non-blank bytes at 0x100 fall inside the 4096 bytes read back after the erase,
            // so a skipped erase would show.
            device.Sockets[0].Main.Write(0x100, new byte[] { 0x12, 0x34 }, true);
            OpenAndPower();
            Assert.True(usb.ExecuteCommandWithRetry(UsbCommand.FlashControl, 9, 1000));
            Assert.All(Read(AddressCommand.ReadFlash, 0, 4096), b => Assert.Equal(0xFF, b));
        }

        [Fact]
        public void WrittenBlockReadsBack()
        {
            // Pattern bytes wrap at 256: index 37 gives 259, which is stored as 3.
            byte[] block = Enumerable.Range(0, 4096).Select(i => (byte)(i * 7)).ToArray();
            OpenAndPower();
            Assert.True(SendAddress(AddressCommand.FlashWrite, 0x2000));
            Assert.True(usb.WriteAckBytes(block, block.Length, 2000));
            // ChipProgrammer.WaitUntilReady: status word 0 is ready
            Assert.True(usb.ReceiveDataCommand(UsbCommand.Vendor, 9, out byte[] status, 4));
            Assert.Equal(0u, BitConverter.ToUInt32(status, 0));
            Assert.Equal(block, Read(AddressCommand.Flash, 0x2000, 4096));
        }

        [Fact]
        public void NoDeviceAtPathDoesNotOpen()
        {
            // The path is taken while the device is still attached, so the open fails on a listed
            // path whose device has gone.
            string path = ListedPath();
            Bus.Detach(device);
            Assert.False(usb.OpenDevice(path));
        }

        [Fact]
        public void FirmwareImageGoesToApplicationAreaInBootLoader()
        {
            // After entering and leaving the boot loader and closing, the device is listed under a
            // path containing DFU and is reopened there.
            Assert.True(usb.OpenDevice(ListedPath()));
            Assert.True(usb.EnterBootloader());
            Assert.True(usb.ExitBootloader());
            usb.CloseDevice();
            Assert.Contains("DFU", ListedPath());

            Assert.True(usb.OpenDevice(ListedPath()));
            Assert.True(usb.QueryLockStatus().Item2);
            var header = usb.ReadHeader(Writer.RegInfAddr).Value;
            byte[] payload = Enumerable.Range(0, 300).Select(i => (byte)(i ^ 0x5C)).ToArray();
            ImageFileHeader file = new ImageFileHeader
            {
                DeviceGuid = header.GetGuid().Value,
                PayloadLength = (uint)payload.Length,
                XorSum = payload.Aggregate((byte)0, (x, b) => (byte)(x ^ b)),
                AddSum = (uint)payload.Sum(b => b),
            };
            byte[] image = Serialization.ByteSerializer.Serialize(file).Concat(payload).Concat(new byte[4]).ToArray();

            Assert.True(usb.StartCommand());
            // ProgramResult.NO is the success result: the payload then lies in MCU memory at the
            // application start address, offset by ProgrammerDevice.McuBase.
            Assert.Equal(ProgramResult.NO, usb.FlashImage(image, image.Length, header, null));
            Assert.Equal(payload, device.Mcu.Read(header.AppStartAddress - ProgrammerDevice.McuBase, payload.Length));
            // One flipped payload bit, placed after the first 41 bytes of the good image, makes
            // FlashImage answer FILE_NOT_RIGHT.
            payload[0] ^= 1;
            Assert.Equal(ProgramResult.FILE_NOT_RIGHT, usb.FlashImage(image.Take(41).Concat(payload).Concat(new byte[4]).ToArray(), image.Length, header, null));
            Assert.True(usb.SwitchMode());
            Assert.False(device.BootMode);
        }
    }
}

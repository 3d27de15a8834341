using System;
using System.Linq;
using PrileNia.Resources;
using ProgrammerStandIn;
using UsbSupport;
using Xunit;
using static UsbSupport.UsbFlashProgrammer;

namespace PrileNia.Tests
{
    /// <summary>
    /// A programmer of its own on the stand-in bus, driven through UsbFlashProgrammer with the
    /// requests ChipProgrammer's Try* helpers build (those helpers show a WPF message box on errors
    /// and cannot load here).
    /// </summary>
    public abstract class StandInProgrammerTest : IDisposable
    {
        protected readonly ProgrammerDevice device;
        private protected readonly UsbFlashProgrammer usb = new UsbFlashProgrammer();

        protected StandInProgrammerTest(string serial)
        {
            device = Bus.Attach(new ProgrammerDevice(serial));
        }

        public virtual void Dispose()
        {
            usb.CloseDevice();
            Bus.Detach(device);
        }

        protected string ListedPath()
        {
            return UsbFlashProgrammer.ListDevicePaths(Writer.guid).Single(p => p.EndsWith(device.Path));
        }

        // ChipProgrammer.TryPowerCycle
        protected void OpenAndPower()
        {
            Assert.True(usb.OpenDevice(ListedPath()));
            Assert.True(usb.ExecuteDataCommand(UsbCommand.Vendor, 2, new byte[] { 1 }, 1));
        }

        // ChipProgrammer.TrySendAddressCommand
        private protected bool SendAddress(AddressCommand area, uint address)
        {
            byte[] para = new byte[] { (byte)area }.Concat(BitConverter.GetBytes(address)).ToArray();
            return usb.ExecuteDataCommand(UsbCommand.Vendor, 6, para, (byte)para.Length);
        }

        // ChipProgrammer.TrySendWithRetry: the chip bytes at address
        private protected byte[] Read(AddressCommand area, uint address, int length)
        {
            byte[] para = new byte[] { (byte)area }.Concat(BitConverter.GetBytes(address)).Concat(BitConverter.GetBytes((uint)length)).ToArray();
            usb.FlushPipe();
            Assert.True(usb.ExecuteDataCommand(UsbCommand.Vendor, 7, para, (byte)para.Length));
            byte[] buffer = new byte[length];
            Assert.True(usb.ReadBytes(ref buffer, (uint)length, 5000));
            return buffer;
        }
    }
}

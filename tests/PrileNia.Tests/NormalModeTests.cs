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
    /// Normal mode (HomeNormal → Verifier) on the stand-in programmer's 8 KiB I2C EEPROM
    /// (Chip.I2cEeprom(ChipSize)). The Verifier jobs and their loop classes read UIInfo, and
    /// ChipProgrammer's Try* helpers show a WPF message box on errors, so neither loads here:
    /// the requests those helpers send go through UsbFlashProgrammer as they build them, with the
    /// area codes, chunk sizes and compare (Verifier.CompareBytesFrom) of the jobs' loops.
    /// </summary>
    public class NormalModeTests : StandInProgrammerTest
    {
        const uint ChipSize = 0x2000;

        public NormalModeTests() : base("20995005")
        {
            device.Sockets[0] = Chip.I2cEeprom(ChipSize);
            OpenAndPower();
        }

        /// <summary>
        /// TrySendAddressCommand(area, 0), then TrySendWithTimeout chunk by chunk and
        /// WaitUntilReady: the erase pass (0xFF fill) and the write contexts.
        /// </summary>
        void Stream(AddressCommand area, byte[] data, int chunkSize)
        {
            Assert.True(SendAddress(area, 0));
            Stream source = new MemoryStream(data);
            byte[] chunk = new byte[chunkSize];
            int read;
            while ((read = source.Read(chunk, 0, chunkSize)) > 0)
            {
                Assert.True(usb.WriteAckBytes(chunk, read, 2000));
            }
            Assert.True(usb.ReceiveDataCommand(UsbCommand.Vendor, 9, out byte[] status, 4));
            Assert.Equal(0u, BitConverter.ToUInt32(status, 0));
        }

        /// <summary>
        /// The blank-check and verify loops: each chunk read at its own offset and compared with
        /// the expected bytes; the chip address of the first difference, or -1.
        /// </summary>
        long FirstDifference(AddressCommand area, byte[] expected, int chunkSize)
        {
            for (int offset = 0; offset < expected.Length; offset += chunkSize)
            {
                int read = Math.Min(chunkSize, expected.Length - offset);
                byte[] want = expected.Skip(offset).Take(read).ToArray();
                byte[] chip = Read(area, (uint)offset, read);
                int index = Verifier.CompareBytesFrom(ref want, ref chip, 0, read);
                if (index >= 0)
                {
                    return offset + index;
                }
            }
            return -1;
        }

        static byte[] Blank(uint size)
        {
            return Enumerable.Repeat((byte)0xFF, (int)size).ToArray();
        }

        static byte[] File(int length, int seed)
        {
            return Enumerable.Range(0, length).Select(i => (byte)(i * 13 + seed)).ToArray();
        }

        [Fact]
        public void EraseThenBlankCheckPasses()
        {
            device.Sockets[0].Main.Write(0x1F00, new byte[] { 0x12, 0x34, 0x56 }, false);

            // EraseAsync → FirstPassRunner → I2cEepromProgrammer.ReadPayloadAsync
            Stream(AddressCommand.I2cWrite, Blank(ChipSize), ChipProgrammer.MaxReadSize);

            // CheckBlankAsync → BlankCheckLoopTwo
            Assert.Equal(-1, FirstDifference(AddressCommand.ReadI2cEeprom, Blank(ChipSize), 512));
        }

        [Fact]
        public void WrittenFileVerifiesAndReadsBack()
        {
            byte[] file = File(5000, 1);

            // WriteBinAsync → DvdWriteContext
            Stream(AddressCommand.WriteSplit, file, ChipProgrammer.MaxReadSize);

            // Verify → DiscVerifyState
            Assert.Equal(-1, FirstDifference(AddressCommand.EepromRead, file, ChipProgrammer.BlockSize));

            // ReadChipAsync → SecondaryReadJob: the whole chip, chunk by chunk, into the cache file
            MemoryStream output = new MemoryStream();
            for (uint offset = 0; offset < ChipSize; offset += (uint)ChipProgrammer.BlockSize)
            {
                output.Write(Read(AddressCommand.ReadI2cEeprom, offset, ChipProgrammer.BlockSize));
            }
            Assert.Equal(file.Concat(Blank(ChipSize - 5000)).ToArray(), output.ToArray());
        }

        [Fact]
        public void VerifyOfAnotherFileFailsAtItsFirstDifference()
        {
            byte[] file = File(5000, 1);
            Stream(AddressCommand.WriteSplit, file, ChipProgrammer.MaxReadSize);

            byte[] other = (byte[])file.Clone();
            other[0x1234] ^= 0x40;
            other[0x1300] ^= 0x01;
            Assert.Equal(0x1234, FirstDifference(AddressCommand.EepromRead, other, ChipProgrammer.BlockSize));
        }

        [Fact]
        public void BlankCheckOfWrittenChipFailsAtFirstWrittenByte()
        {
            byte[] file = Blank(0x300).Concat(File(100, 7)).ToArray();
            Stream(AddressCommand.WriteSplit, file, ChipProgrammer.MaxReadSize);

            Assert.Equal(0x300, FirstDifference(AddressCommand.ReadI2cEeprom, Blank(ChipSize), 512));
        }

        [Fact]
        public void FillIdPastTheFileEndIsLeftForTheFillStep()
        {
            // The auto write patches the ID bytes that fall inside a file chunk; the rest are sent
            // after the stream, from the first address no chunk covered.
            BurnPara.Instance.IsFillID = true;
            BurnPara.Instance.FillAddrStr = "0x0E";
            BurnPara.Instance.FillID = 0x12345678;
            try
            {
                var entries = Verifier.BuildFillIdEntries();
                byte[] chunk = new byte[16];
                Verifier.FillBytesFromEntries(ref entries, 0, ref chunk, 16);

                Assert.Equal(0x78, chunk[0x0E]);
                Assert.Equal(0x56, chunk[0x0F]);
                uint addr = 0;
                Assert.False(Verifier.TryGetUnfilledAddress(entries, ref addr));
                Assert.Equal(0x10u, addr);
                Assert.Equal(new byte[] { 0x34, 0x12 }, Verifier.GetUnfilledBytes(entries));
            }
            finally
            {
                BurnPara.Instance.IsFillID = false;
            }
        }
    }
}

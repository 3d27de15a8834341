/*
 * Drives a 24-series I2C EEPROM through a USB programmer, using helpers inherited from the base
 * programmer to send small subcommands under two USB commands. The constructor captures the
 * selected device path and the chip manufacturer and name from shared UI state. WriteChipInfo
 * later uses those two strings to look up the chip's parameters and upload them. Status, erase,
 * lock and serial-number operations each issue one short command with a subcommand byte.
 * ReadPayloadAsync streams fixed-size chunks on a worker thread, reports progress through shared
 * UI state, and stops early when the shared Stop flag is set.
 */
using System;
using System.Text;
using System.Threading.Tasks;

using CommunityToolkit.Mvvm.Messaging;


using Localization;

using static UsbSupport.UsbFlashProgrammer;

namespace I2cEeprom
{
    class I2cEepromProgrammer : ChipProgramming.ChipProgrammer
    {

        /// <summary>
        /// Both strings are read once in the constructor, so a later change of chip selection
        /// reaches WriteChipInfo only through a new instance.
        /// </summary>
        protected String ChipModel;
        protected String ChipPackage;

        public I2cEepromProgrammer() : base()
        {
            DevicePath = GetSelectedDevicePath();
            ChipModel = PrileNia.Resources.UIInfo.Instance.ChipManufacturer;
            ChipPackage = PrileNia.Resources.UIInfo.Instance.ChipName;
        }

        //=================================Only for EEPROM24==================================
        private bool SendAccessMode(Byte checkIndex)
        {
            // Bit 0x01 selects the access-mode setting, and 0x80 is added for any nonzero check
            // index: index 0 sends 0x01, and index 3 sends 0x81.
            byte rw = 0x01;
            if (checkIndex != 0)
                rw |= 0x80;
            return TrySendCommand(UsbCommand.EEPROM24_RW_Status, rw, 1000);
        }

        public bool ApplyProtectionSetting()
        {
            return SendAccessMode((byte)PrileNia.Resources.UIInfo.Instance.ChipCheckIndex);
        }

        public bool SendLockBits()
        {
            // Uses the same encoding as SendAccessMode with base 0x02, so the byte sent is 0x02 or
            // 0x82.
            byte rw = 0x02;
            if (PrileNia.Resources.UIInfo.Instance.ChipCheckIndex != 0)
                rw |= 0x80;
            return TrySendCommand(UsbCommand.EEPROM24_RW_Status, rw, 1000);
        }

        public bool WriteChipInfo()
        {
            Boolean bRtn = false;
            // Without an open session the method returns false and shows no message.
            if (session != null)
            {
                try
                {
                    if (String.IsNullOrEmpty(ChipModel) || String.IsNullOrEmpty(ChipPackage))
                    {
                        throw new InvalidOperationException(ResourceDecryptor.LoadString(-2089129237 >> 6 ^ -32649127));
                    }
                    var logicalDetail = EepromVendors.VendorRegistry.Instance.FindChip(ChipModel, ChipPackage);
                    if (!logicalDetail.HasValue)
                    {
                        throw new InvalidOperationException(ResourceDecryptor.LoadString(-1001738732 ^ -1001745254));
                    }
                    Byte[] Para;
                    {
                        var detail = logicalDetail.Value;
                        Para = detail.Info.ToBytes();
                    }
                    // Subcommand 1 carries the serialized chip parameters. The length is passed as
                    // a byte, so only lengths up to 255 fit.
                    if (session.ExecuteDataCommand(UsbCommand.EEPROM24_Config, 1, Para, (byte)Para.Length, 100))
                    {
                        bRtn = true;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including the two lookup failures above, is shown to the user
                    // and turned into a false result rather than rethrown.
                    System.Windows.MessageBox.Show(ex.Message);
                }
            }
            return bRtn;
        }

        public bool SendEraseRequest()
        {
            return TrySendCommand(UsbCommand.EEPROM24_Config, 3, 1000);
        }

        public (bool, LockState) ReadStatus()
        {
            byte[] data;
            // Subcommand 4 returns a single byte, which is cast straight to LockState. A failed
            // receive yields LockState.Failed.
            if (TryReceiveData(UsbCommand.EEPROM24_Config, 4, out data, 1))
            {
                return (true, (LockState)data[0]);
            }
            return (false, LockState.Failed);
        }

        public bool WriteSerialNumber(uint serialNumber)
        {
            // BitConverter uses the machine's byte order, and ReadSerialNumber decodes with the
            // same converter, so a value written and read on one machine round-trips unchanged.
            byte[] data = BitConverter.GetBytes(serialNumber);
            return TrySendData(UsbCommand.EEPROM24_Config, 5, data, 4, 100);
        }

        public (bool, uint) ReadSerialNumber()
        {
            byte[] data;
            if (TryReceiveData(UsbCommand.EEPROM24_Config, 6, out data, 4))
            {
                return (true, BitConverter.ToUInt32(data, 0));
            }
            return (false, 0u);
        }

        public async Task<bool> ReadPayloadAsync()
        {
            // Runs the transfer loop on the thread pool so the caller's thread, typically the UI,
            // is not blocked while the chunks go out.
            return await Task.Run<bool>(ReadPayloadLoopAsync);
        }

        private async Task<bool> ReadPayloadLoopAsync()
        {
            byte[] buffer = new byte[MaxReadSize];
            int chunk;
            int percent = 0;
            int lastPercent = 0;
            long done = 0L;
            uint total = PrileNia.Resources.UIInfo.Instance.ChipSize;
            bool ok = true;
            // The outgoing buffer is filled once with 0xFF, and that same content is sent in every
            // chunk.
            Array.Fill<byte>(buffer, 0xFF);
            // Points the device at address 0 before streaming, so the chunks cover the chip from
            // its start.
            TrySendAddressCommand(AddressCommand.EEPROM24_Address, 0u);
            while (done < total && !PrileNia.Resources.BurnPara.Instance.Stop)
            {
                chunk = buffer.Length;
                // Trims the final chunk to what remains. If the buffer holds 64 bytes and total is
                // 100, the chunks are 64 and then 36.
                if (done + chunk > total)
                    chunk = (int)(total - done);
                ok = TrySendWithTimeout(buffer, chunk, 2000);
                if (!ok)
                    break;
                done += chunk;
                // With total 256 and 64-byte chunks, progress goes 25, 50, 75 and 100. The UI is
                // updated only when the integer percentage rises.
                percent = (int)(done * 100L / total);
                if (percent > lastPercent)
                {
                    PrileNia.Resources.UIInfo.Instance.ProgressValue = percent;
                    lastPercent = percent;
                }
            }
            // Waits for the device even after a failed send or a stop request. A stop leaves done
            // below total, so the method returns false.
            WaitUntilReady(2000u);
            return ok && done == total;
        }
    }
}

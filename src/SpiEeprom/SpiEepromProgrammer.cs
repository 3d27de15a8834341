/*
 * Drives an SPI EEPROM through a USB programmer by sending small subcommands under two USB
 * commands, using helpers from the base programmer. The constructor records the selected device
 * path and the chip manufacturer and name from shared UI state. WriteChipInfo resolves those names
 * in the SPI catalog and uploads the chip's serialized parameters. Protection, lock, erase, status
 * and version operations are single short commands. ReadPayloadAsync streams 0xFF-filled chunks on
 * a worker thread, updates the shared progress value, and honours the shared Stop flag.
 */
using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;

using Localization;

using static UsbSupport.UsbFlashProgrammer;

namespace SpiEeprom
{
    class SpiEepromProgrammer : ChipProgramming.ChipProgrammer
    {

        /// <summary>
        /// Captured once at construction, so WriteChipInfo uses the chip selection in effect when
        /// this instance was created.
        /// </summary>
        protected String ChipModel;
        protected String ChipPackage;

        public SpiEepromProgrammer() : base()
        {
            DevicePath = GetSelectedDevicePath();
            ChipModel = PrileNia.Resources.UIInfo.Instance.ChipManufacturer;
            ChipPackage = PrileNia.Resources.UIInfo.Instance.ChipName;
        }

        //=================================Only for SPI EEPROM==================================
        private bool SendAccessMode(Byte checkIndex)
        {
            // Base 0x01 selects access mode, and 0x80 is set for a nonzero check index, giving
            // 0x01 or 0x81.
            byte rw = 0x01;
            if (checkIndex != 0)
                rw |= 0x80;
            return TrySendCommand(UsbCommand.SPIEEPROM_RW_Status, rw, 1000);
        }

        public bool ApplyProtectionSetting()
        {
            return SendAccessMode((byte)PrileNia.Resources.UIInfo.Instance.ChipCheckIndex);
        }

        public bool SendLockBits()
        {
            // Base 0x02 marks the lock-bit request, combined with 0x80 the same way as in
            // SendAccessMode.
            byte rw = 0x02;
            if (PrileNia.Resources.UIInfo.Instance.ChipCheckIndex != 0)
                rw |= 0x80;
            return TrySendCommand(UsbCommand.SPIEEPROM_RW_Status, rw, 1000);
        }

        public bool WriteChipInfo()
        {
            Boolean bRtn = false;
            // Returns false silently when no session is open.
            if (session != null)
            {
                try
                {
                    if (String.IsNullOrEmpty(ChipModel) || String.IsNullOrEmpty(ChipPackage))
                    {
                        throw new InvalidOperationException(ResourceDecryptor.LoadString(-1181964359 >> 2 ^ -295497700));
                    }
                    var logicalDetail = SpiEepromCatalog.VendorCatalog.Instance.FindChip(ChipModel, ChipPackage);
                    if (!logicalDetail.HasValue)
                    {
                        throw new InvalidOperationException(ResourceDecryptor.LoadString(1255192707 ^ 1255178765));
                    }
                    Byte[] Para;
                    {
                        var detail = logicalDetail.Value;
                        Para = detail.Info.ToBytes();
                    }
                    // The length is cast to a byte, so serialized parameters longer than 255 bytes
                    // do not fit the count field.
                    if (session.ExecuteDataCommand(UsbCommand.SPIEEPROM_Config, 1, Para, (byte)Para.Length, 100))
                    {
                        // Pauses 10 ms after a successful upload before reporting success, holding
                        // this thread until the delay ends.
                        Task.Delay(10).Wait();
                        bRtn = true;
                    }
                }
                catch (Exception ex)
                {
                    // Lookup failures and transport exceptions are both shown in a message box and
                    // reported as false.
                    System.Windows.MessageBox.Show(ex.Message);
                }
            }
            return bRtn;
        }

        public bool SendEraseRequest()
        {
            return TrySendCommand(UsbCommand.SPIEEPROM_Config, 3, 1000);
        }

        public (bool, LockState) ReadStatus()
        {
            byte[] data;
            if (TryReceiveData(UsbCommand.SPIEEPROM_Config, 4, out data, 1))
            {
                // Casts the one received byte to LockState. A failed receive is reported as
                // LockState.Failed.
                return (true, (LockState)data[0]);
            }
            return (false, LockState.Failed);
        }

        public bool WriteVersion(byte ver)
        {
            byte[] data = new byte[] { ver };
            // Subcommand 5 carries a single version byte.
            return TrySendData(UsbCommand.SPIEEPROM_Config, 5, data, 1, 100);
        }

        public async Task<bool> ReadPayloadAsync()
        {
            // Offloads the chunk loop to the thread pool so the calling thread stays responsive.
            return await Task.Run<bool>(ReadPayloadLoopAsync);
        }

        private async Task<bool> ReadPayloadLoopAsync()
        {
            // The buffer is sized by MaxWriteSize and filled with 0xFF, and every chunk sent comes
            // from it.
            byte[] buffer = new byte[MaxWriteSize];
            int chunk;
            int percent = 0;
            int lastPercent = 0;
            long done = 0L;
            uint total = PrileNia.Resources.UIInfo.Instance.ChipSize;
            bool ok = true;
            Array.Fill<byte>(buffer, 0xFF);
            TrySendAddressCommand(AddressCommand.SPIEEPROM_Address, 0u);
            while (done < total && !PrileNia.Resources.BurnPara.Instance.Stop)
            {
                chunk = buffer.Length;
                // The last chunk is cut to the remainder. With a 64-byte buffer and total 100, the
                // chunks are 64 and 36.
                if (done + chunk > total)
                    chunk = (int)(total - done);
                ok = TrySendWithTimeout(buffer, chunk, 2000);
                if (!ok)
                    break;
                done += chunk;
                // Multiplying before dividing keeps integer precision. With done 36 of total 100
                // the percentage is 36, and it is published only when it increases.
                percent = (int)(done * 100L / total);
                if (percent > lastPercent)
                {
                    PrileNia.Resources.UIInfo.Instance.ProgressValue = percent;
                    lastPercent = percent;
                }
            }
            // Always waits for the device before returning. The result is true only when every
            // byte was sent without a failure or stop.
            WaitUntilReady(2000u);
            return ok && done == total;
        }
    }
}

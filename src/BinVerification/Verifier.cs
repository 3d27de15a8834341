/*
 * Decides from the shared UIInfo and BurnPara singletons whether automatic erase, write, verify
 * and chip-check operations may run, and runs a block read through an I2C EEPROM programmer. The
 * block read does a fixed series of setup steps and stops at the first one that fails. It then
 * sends the address range in chunks and reports progress through UIInfo.ProgressValue. A separate
 * group of helpers handles a four-byte ID: BuildFillIdEntries makes the list, FillBytesFromEntries
 * writes it into each buffer chunk and marks entries, and TryGetUnfilledAddress and
 * GetUnfilledBytes report entries whose addresses no chunk covered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using BinVerification.BlockSetup;

namespace BinVerification
{
    static partial class Verifier
    {
        #region WriteData

        public static async Task<bool> RunShowResultAsync(bool showRes = true)
        {
            // SwitchNone refuses outright, before any other flag is looked at.
            if (PrileNia.Resources.UIInfo.Instance.SwitchMode == EnumSwitchMode.SwitchNone)
            {
                return false;
            }

            if (PrileNia.Resources.UIInfo.Instance.SwitchMode == EnumSwitchMode.SwitchGUI)
            {
                // In GUI mode the main data must be erased, or nothing further is checked and the
                // result is false.
                if ((PrileNia.Resources.UIInfo.Instance.IsEraseMainData) == false)
                {
                    return false;
                }
            }

            // Only the first of these three flags that is set picks the branch, but each branch
            // tests the same thing: at least one of auto write or auto verify must be on. If none
            // of the three flags is set, the result is true.
            if (PrileNia.Resources.UIInfo.Instance.EnableChipIDManage)
            {
                if (PrileNia.Resources.BurnPara.Instance.IsAutoWrite == false && PrileNia.Resources.BurnPara.Instance.IsAutoVerify == false)
                {
                    return false;
                }
            }
            else if (PrileNia.Resources.UIInfo.Instance.IgnoredataWrittenDifferently)
            {
                if (PrileNia.Resources.BurnPara.Instance.IsAutoWrite == false && PrileNia.Resources.BurnPara.Instance.IsAutoVerify == false)
                {
                    return false;
                }
            }
            else if (PrileNia.Resources.UIInfo.Instance.IgnorePartialDataDifferences)
            {
                if (PrileNia.Resources.BurnPara.Instance.IsAutoWrite == false && PrileNia.Resources.BurnPara.Instance.IsAutoVerify == false)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Each chip type needs at least one auto step, checked in this order. Flash needs erase,
        /// write or verify. A 24-series or SPI EEPROM needs write or verify. Any other chip type
        /// gives true.
        /// </summary>
        public static bool IsAutoOperationEnabled()
        {
            if (PrileNia.Resources.UIInfo.Instance.IsFlashChipType)
            {
                if (!PrileNia.Resources.BurnPara.Instance.IsAutoErase && !PrileNia.Resources.BurnPara.Instance.IsAutoWrite && !PrileNia.Resources.BurnPara.Instance.IsAutoVerify)
                {
                    return false;
                }
            }
            else if (PrileNia.Resources.UIInfo.Instance.IsEeprom24ChipType)
            {
                if (!PrileNia.Resources.BurnPara.Instance.IsAutoWrite && !PrileNia.Resources.BurnPara.Instance.IsAutoVerify)
                {
                    return false;
                }
            }
            else if (PrileNia.Resources.UIInfo.Instance.IsSpiEepromChipType && !PrileNia.Resources.BurnPara.Instance.IsAutoWrite && !PrileNia.Resources.BurnPara.Instance.IsAutoVerify)
            {
                return false;
            }

            return true;
        }

        public static bool IsChipCheckSatisfied()
        {
            // The result is false only in bulk mode when the automatic chip check is off.
            if (PrileNia.Resources.BurnPara.Instance.IsBulk && !PrileNia.Resources.BurnPara.Instance.IsAutoCheckChip)
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        public static bool HasAutoWriteOrVerify()
        {
            if (PrileNia.Resources.BurnPara.Instance.IsAutoWrite || PrileNia.Resources.BurnPara.Instance.IsAutoVerify)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        public struct FillEntry
        {
            /// <summary>
            /// Device address this byte belongs at; FillBytesFromEntries matches it against the
            /// buffer's base address plus the offset.
            /// </summary>
            public uint addr;
            public byte Value;
            /// <summary>
            /// Set by FillBytesFromEntries once a buffer covering addr has taken the byte; the
            /// constructor starts it false.
            /// </summary>
            public bool IsFilled;

            public FillEntry(uint paramAddr, byte paramData)
            {
                addr = paramAddr;
                Value = paramData;
                IsFilled = false;
            }
        }

        /// <summary>
        /// Returns the first index in [read, read + countert) where the arrays differ, or -1 if
        /// they match or countert is zero or negative. For example, source {1,2,3}, target {1,9,3},
        /// read 0 and countert 3 give 1. Both arrays must hold read + countert bytes.
        /// </summary>
        public static int CompareBytesFrom(ref byte[] source, ref byte[] target, int read, int countert)
        {
            int i;
            int index = -1;
            for (i = read; i < read + countert; i++)
            {
                if (source[i] != target[i])
                {
                    index = i;
                    break;
                }
            }

            return index;
        }
        public static List<FillEntry> BuildFillIdEntries()
        {
            List<Verifier.FillEntry> FillIDList = null;
            // Returns null when ID fill is off, and every list consumer treats null as nothing to
            // fill.
            if (PrileNia.Resources.BurnPara.Instance.IsFillID)
            {
                FillIDList = new List<FillEntry>();
                // The ID is laid out little-endian over four consecutive addresses. For example,
                // FillAddr 0x100 and FillID 0x12345678 give 0x100:0x78, 0x101:0x56, 0x102:0x34 and
                // 0x103:0x12.
                FillIDList.Add(new FillEntry(PrileNia.Resources.BurnPara.Instance.FillAddr, (byte)PrileNia.Resources.BurnPara.Instance.FillID));
                FillIDList.Add(new FillEntry(PrileNia.Resources.BurnPara.Instance.FillAddr + 1, (byte)(PrileNia.Resources.BurnPara.Instance.FillID >> 8)));
                FillIDList.Add(new FillEntry(PrileNia.Resources.BurnPara.Instance.FillAddr + 2, (byte)(PrileNia.Resources.BurnPara.Instance.FillID >> 16)));
                FillIDList.Add(new FillEntry(PrileNia.Resources.BurnPara.Instance.FillAddr + 3, (byte)(PrileNia.Resources.BurnPara.Instance.FillID >> 24)));
            }

            return FillIDList;
        }
        /// <summary>
        /// buffer[i] stands for device address nAdd + i, and toRead must not exceed buffer.Length.
        /// For example, with nAdd 0xFE, toRead 4 and entries at 0x100 to 0x103, buffer[2] and
        /// buffer[3] take the first two bytes. The other two entries stay unfilled for the next
        /// chunk.
        /// </summary>
        public static void FillBytesFromEntries(ref List<FillEntry> list, uint nAdd, ref byte[] buffer, int toRead)
        {
            if (list != null)
            {
                for (uint i = 0; i < toRead; i++)
                {
                    // FindIndex gives the first entry with that address, so only one entry per
                    // address is ever written or marked.
                    int fff = list.FindIndex(z => z.addr == nAdd + i);
                    if (fff >= 0)
                    {
                        buffer[i] = list[fff].Value;
                        // FillEntry is a struct and the list indexer returns a copy, so the flag
                        // is set on a local and stored back. Setting it on list[fff] directly
                        // would not change the list.
                        var entry = list[fff];
                        entry.IsFilled = true;
                        list[fff] = entry;
                    }
                }
            }
        }
        /// <summary>
        /// The result is inverted: true means every entry is filled or the list is null, and then
        /// addr is untouched. False means addr now holds the address of the first entry still
        /// unfilled.
        /// </summary>
        public static bool TryGetUnfilledAddress(List<FillEntry> list, ref uint addr)
        {
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (!list[i].IsFilled)
                    {
                        addr = list[i].addr;
                        return false;
                    }
                }
            }
            return true;
        }
        public static byte[] GetUnfilledBytes(List<FillEntry> list)
        {
            List<byte> unmatchData = new List<byte>();
            if (list != null)
            {
                for (int i = 0; i < list.Count; i++)
                {
                    if (!list[i].IsFilled)
                    {
                        unmatchData.Add(list[i].Value);
                    }
                }
            }
            // Gives null rather than an empty array when the list is null or every entry was
            // filled.
            if (unmatchData.Count > 0)
            {
                return unmatchData.ToArray();
            }
            return null;
        }
        #endregion

        #region Utility
        public static bool IsFillAddressOutOfRange()
        {
            // The four ID bytes occupy FillAddr to FillAddr + 3, so they fit only when FillAddr is
            // at most ChipSize - 4. For example, with ChipSize 256, FillAddr 252 fits and 253 is
            // out of range.
            if (PrileNia.Resources.BurnPara.Instance.IsFillID
                && PrileNia.Resources.BurnPara.Instance.FillAddr > PrileNia.Resources.UIInfo.Instance.ChipSize - 4)
            {
                return true;
            }
            return false;
        }
        #endregion

        #region Block

        public static async Task<bool> StopAsync()
        {
            // Gives true every time and has no effect.
            return true;
        }

        /// <summary>
        /// Waits for the chip to be taken out (bulk mode, after "wait_chip_off").
        /// </summary>
        public static async Task<bool> ValidateChipAsync()
        {
            return await WaitForDeviceReadyAsync();
        }
        #endregion

        #region BlockRead

        /// <summary>
        /// The using block disposes the programmer on every return path. Setup runs in this order:
        /// power on, address and length, optional protection, chip info, then flags. Any step that
        /// returns false ends the read with false. The layout then chooses how data is sent: one
        /// cell, two cells, or SetIndex 0, 1 or 3. Any other combination returns false.
        /// </summary>
        public static async Task<bool> BlockReadAsync(bool showRes = true)
        {
            using (I2cEeprom.I2cEepromProgrammer usbPort = new I2cEeprom.I2cEepromProgrammer())
            {
                if (!await BlockReadSteps.PowerOnAsync(usbPort))
                {
                    return false;
                }
                // The announced length is ChipSize, starting at FlashWriteStartAddr, while the
                // loops below send EndAddress - FlashWriteStartAddr bytes.
                if (!await BlockReadSteps.SendAddressAndLength(usbPort, PrileNia.Resources.UIInfo.Instance.BlockReadCommand, PrileNia.Resources.UIInfo.Instance.ChipSize, PrileNia.Resources.UIInfo.Instance.FlashWriteStartAddr))
                {
                    return false;
                }
                if (PrileNia.Resources.UIInfo.Instance.ApplyProtectionOnBlockRead && (!await BlockReadSteps.ApplyProtectionSetting(usbPort)))
                {
                    return false;
                }
                if (!await BlockReadSteps.WriteChipInfo(usbPort))
                {
                    return false;
                }
                // Passing 0 for both values sets only the primary run-started flag.
                if (!await BlockReadSteps.SetFlags(usbPort, 0u, 0u))
                {
                    return false;
                }

                if (PrileNia.Resources.UIInfo.Instance.BlockCellLayout.CellNum == 1)
                {
                    int lastPercent = 0;

                    int read = 0;
                    byte[] buffer = new byte[51200];
                    long writeTotal = 0;
                    uint length = PrileNia.Resources.UIInfo.Instance.EndAddress - PrileNia.Resources.UIInfo.Instance.FlashWriteStartAddr;
                    // Stop is checked before each chunk. Stopping leaves the loop and still goes
                    // on to WaitUntilReady and a true result.
                    while (writeTotal < length && !PrileNia.Resources.BurnPara.Instance.Stop)
                    {
                        // Chunks are 51200 bytes, and the last one is cut to what remains. For
                        // example, a length of 120000 is sent as 51200, 51200 and 17600.
                        read = buffer.Length;
                        if (writeTotal + read > length)
                        {
                            read = (int)(length - writeTotal);
                        }

                        bool worked = usbPort.TrySendWithTimeout(buffer, read, 2000);
                        if (!worked)
                        {
                            return false;
                        }
                        writeTotal += read;

                        int persent = (int)(writeTotal * 100 / length);
                        // Shifting right then left by 2 rounds down to a multiple of 4, so the UI
                        // updates in steps of about 4%. For example, with lastPercent 8, a value
                        // of 11 rounds to 8 and is skipped, while 12 is stored.
                        if (persent >> 2 << 2 > lastPercent)
                        {
                            PrileNia.Resources.UIInfo.Instance.ProgressValue = persent;
                            lastPercent = persent;
                        }
                    }
                    // The wait's result does not affect what the method returns.
                    usbPort.WaitUntilReady(2000u);
                }
                else if (PrileNia.Resources.UIInfo.Instance.BlockCellLayout.CellNum == 2)
                {

                    int read = 0;
                    byte[] buffer = new byte[51200];
                    long writeTotal = 0;
                    uint length = PrileNia.Resources.UIInfo.Instance.EndAddress - PrileNia.Resources.UIInfo.Instance.FlashWriteStartAddr;
                    while (writeTotal < length && !PrileNia.Resources.BurnPara.Instance.Stop)
                    {
                        read = buffer.Length;
                        if (writeTotal + read > length)
                        {
                            read = (int)(length - writeTotal);
                        }
                        int v20 = 0;
                        // Only whole 20-byte groups are compacted. For example, read 51200 gives
                        // 2560 groups and v14 12800 bytes to send, and a read under 20 sends
                        // nothing.
                        int v20_full = (read / 20) * 20;
                        int v14 = v20_full / 4;
                        if (v20_full >= 4)
                        {
                            int i;
                            // Group k (i = 20k) copies 4 bytes to offsets 5k to 5k+3. The source
                            // is at offset 8 within the group for even k and offset 4 for odd k.
                            // Destinations never reach a later group's source, so no source is
                            // overwritten before it is read. Byte 5k+4 keeps its earlier value and
                            // is sent with the slot.
                            for (i = 0; i < v20_full; i += 20)
                            {
                                buffer[i / 4 + 0] = buffer[i + ((2 - (v20 % 2)) * 4) + 0];
                                buffer[i / 4 + 1] = buffer[i + ((2 - (v20 % 2)) * 4) + 1];
                                buffer[i / 4 + 2] = buffer[i + ((2 - (v20 % 2)) * 4) + 2];
                                buffer[i / 4 + 3] = buffer[i + ((2 - (v20 % 2)) * 4) + 3];
                                v20++;
                            }
                        }

                        // Only the compacted v14 bytes go out, but writeTotal still grows by the
                        // full read, so progress and the loop end follow source bytes.
                        bool worked = usbPort.TrySendWithTimeout(buffer, v14, 2000);
                        if (!worked)
                        {
                            return false;
                        }
                        writeTotal = writeTotal + read;

                        int persent = (int)(writeTotal * 100 / length);
                        // Unlike the one-cell branch, this compares against the stored
                        // ProgressValue itself. Updates therefore begin only once the rounded
                        // percentage passes whatever value was already there.
                        if (persent >> 2 << 2 > PrileNia.Resources.UIInfo.Instance.ProgressValue)
                        {
                            PrileNia.Resources.UIInfo.Instance.ProgressValue = persent;
                        }
                    }

                    usbPort.WaitUntilReady(2000u);
                }
                else if (PrileNia.Resources.BurnPara.Instance.SetIndex == 0 || PrileNia.Resources.BurnPara.Instance.SetIndex == 1 || PrileNia.Resources.BurnPara.Instance.SetIndex == 3)
                {
                    // These set indexes send chunks the same way as the one-cell layout, without
                    // compacting.
                    int read = 0;
                    byte[] buffer = new byte[51200];
                    long writeTotal = 0;
                    uint length = PrileNia.Resources.UIInfo.Instance.EndAddress - PrileNia.Resources.UIInfo.Instance.FlashWriteStartAddr;
                    while (writeTotal < length && !PrileNia.Resources.BurnPara.Instance.Stop)
                    {
                        read = buffer.Length;
                        if (writeTotal + read > length)
                        {
                            read = (int)(length - writeTotal);
                        }

                        bool worked = usbPort.TrySendWithTimeout(buffer, read, 2000);
                        if (!worked)
                        {
                            return false;
                        }
                        writeTotal += read;

                        int persent = (int)(writeTotal * 100 / length);
                        if (persent >> 2 << 2 > PrileNia.Resources.UIInfo.Instance.ProgressValue)
                        {
                            PrileNia.Resources.UIInfo.Instance.ProgressValue = persent;
                        }
                    }

                    usbPort.WaitUntilReady(2000u);
                }
                else
                {
                    return false;
                }
            }
            return true;
        }

        #endregion

        #region CheckChip
        public static async Task<bool> CheckChipAsync(bool showRes = true)
        {
            // Gives true every time, without contacting the device.
            return true;
        }
        #endregion

        #region ClearUserDataArea

        public static async Task<bool> ConfirmVerifyAsync(bool showRes = true)
        {
            // Gives true every time, without contacting the device.
            return true;
        }
        #endregion
    }

    /// <summary>
    /// Which switch mode RunShowResultAsync checks first.
    /// </summary>
    public enum EnumSwitchMode
    {
        /// <summary>
        /// Makes RunShowResultAsync return false before any other check.
        /// </summary>
        SwitchNone,
        /// <summary>
        /// Makes RunShowResultAsync also require IsEraseMainData.
        /// </summary>
        SwitchGUI
    }
}

namespace BinVerification.BlockSetup
{
    /// <summary>
    /// The setup steps BlockReadAsync runs on its I2C EEPROM programmer before it streams data;
    /// each is true when the device accepted it.
    /// </summary>
    internal static class BlockReadSteps
    {
        /// <summary>Opens the programmer and powers the chip.</summary>
        public static async Task<bool> PowerOnAsync(I2cEeprom.I2cEepromProgrammer port)
        {
            // Passes the programmer's power-on result straight through, so false stops
            // BlockReadAsync before anything is sent.
            return await port.TryPowerOnAsync();
        }

        /// <summary>Announces length bytes from start with the given command.</summary>
        public static Task<bool> SendAddressAndLength(I2cEeprom.I2cEepromProgrammer port, UsbSupport.UsbFlashProgrammer.AddressCommand command, uint length, uint start)
        {
            // The wrapper takes length before start, but the programmer call takes start before
            // length. The order is swapped here on purpose, so callers pass (length, start).
            return Task.FromResult(port.TrySendAddressAndLength(command, start, length));
        }

        /// <summary>Sends the chip's protection setting.</summary>
        public static Task<bool> ApplyProtectionSetting(I2cEeprom.I2cEepromProgrammer port)
        {
            return Task.FromResult(port.ApplyProtectionSetting());
        }

        /// <summary>Sends the selected chip's settings block.</summary>
        public static Task<bool> WriteChipInfo(I2cEeprom.I2cEepromProgrammer port)
        {
            return Task.FromResult(port.WriteChipInfo());
        }

        /// <summary>Sets the run flags: the primary (run started) flag when both values are 0,
        /// otherwise the secondary or tertiary flag.</summary>
        public static Task<bool> SetFlags(I2cEeprom.I2cEepromProgrammer port, uint secondary, uint tertiary)
        {
            // The three booleans are primary, secondary and tertiary. For example, (0, 0) gives
            // true, false, false; (1, 0) gives false, true, false; and two non-zero values give
            // false, true, true.
            return Task.FromResult(port.TrySetFlags(secondary == 0 && tertiary == 0, secondary != 0, tertiary != 0));
        }
    }
}

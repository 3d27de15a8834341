/*
 * Streams an image file to a flash chip over a USB programmer port in chunks, then reads the chip
 * back and compares it against the same data. Before each chunk is encoded and sent, bytes from
 * two lists of fill entries are patched into it. Both contexts track a stream offset, a chip
 * address and a byte count for percentage progress, and push progress to the shared UI only when
 * the percentage rises. After the main loop, each context handles any leftover bytes of the
 * primary list and then of the secondary list at an address the Verifier reports. Each stage
 * checks the global Stop flag, and failures are recorded in ErrorMessage and in the device state's
 * Succeeded flag.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using BinVerification;
using UqidChipEncoding;
using UsbSupport;

namespace BinaryBurnVerification
{
    internal partial class BurnWorkflow
    {
        private sealed partial class IdWriteContext
        {
            /// <summary>
            /// Contains no await, so it runs synchronously to completion. Each chunk is read,
            /// overlaid with entries from both fill lists at chip_addr, encoded for that address
            /// and sent with a 2000 timeout; the first failed send ends the loop with write_ng.
            /// </summary>
            internal async Task RunWriteAsync()
            {
                while (Offset < Context.Stream.Length && !PrileNia.Resources.BurnPara.Instance.Stop)
                {
                    // Clamps the request to the bytes left, e.g. Buffer length 4096, stream length
                    // 10000 and Offset 8192 give read 1808.
                    read = Buffer.Length;
                    if (Offset + read > Context.Stream.Length)
                        read = (int)(Context.Stream.Length - Offset);
                    // The count Read returns replaces the request, so the later steps use only
                    // bytes actually read.
                    read = Context.Stream.Read(Buffer, 0, read);

                    // Fill entries are patched into plain data before EncodeBuffer, which is keyed
                    // on chip_addr, the address this chunk is written to.
                    Verifier.FillBytesFromEntries(ref PrimaryBlocks, (uint)chip_addr, ref Buffer, read);
                    Verifier.FillBytesFromEntries(ref SecondaryBlocks, (uint)chip_addr, ref Buffer, read);

                    UqidChipHelper.EncodeBuffer(Buffer, read, (uint)chip_addr);
                    Context.State.Succeeded = Context.SpiPort.TrySendWithTimeout(Buffer, read, 2000);
                    if (!Context.State.Succeeded)
                    {
                        ErrorMessage = PrileNia.Resources.Langs.write_ng + string.Empty;
                        break;
                    }
                    // Offset, chip_addr and ChipOffset all advance by the same count, keeping
                    // stream position, chip address and progress aligned.
                    Offset = Offset + read;
                    chip_addr = chip_addr + read;
                    ChipOffset = ChipOffset + read;
                    // The 100L keeps the product in 64 bits; e.g. ChipOffset 3000 of TotalLength
                    // 12000 gives 25.
                    Progress = (int)(ChipOffset * 100L / TotalLength);
                    // Only a higher percentage is pushed, so the UI is not touched for chunks that
                    // leave the whole percent unchanged.
                    if (Progress > LastProgress)
                    {
                        PrileNia.Resources.UIInfo.Instance.ProgressValue = Progress;
                        LastProgress = Progress;
                    }
                }
                // Waits for the port to report ready before any address command is issued for the
                // leftover bytes.
                Context.SpiPort.WaitUntilReady(2000);

                // The single & evaluates both sides, so TryGetUnfilledAddress always runs and sets
                // BlockAddress even after a failure; the block runs only when it returns false and
                // everything so far succeeded.
                if (!Verifier.TryGetUnfilledAddress(PrimaryBlocks, ref BlockAddress) & Context.State.Succeeded)
                    if (!PrileNia.Resources.BurnPara.Instance.Stop)
                    {
                        // The target address is sent with BULK_CTRL before the data; if this fails
                        // the error is recorded and the Succeeded check below skips the send.
                        Context.State.Succeeded = Context.SpiPort.TrySendAddressCommand(UsbFlashProgrammer.AddressCommand.BULK_CTRL, BlockAddress);
                        if (!Context.State.Succeeded)
                        {
                            ErrorMessage = PrileNia.Resources.Langs.fill_id_fail + string.Empty;
                        }
                        byte[] idbuf = Verifier.GetUnfilledBytes(PrimaryBlocks);
                        if (idbuf != null && Context.State.Succeeded)
                        {
                            // The leftover bytes are encoded with BlockAddress, just as each chunk
                            // was encoded with its chip address.
                            UqidChipHelper.EncodeBuffer(idbuf, idbuf.Length, BlockAddress);
                            Context.State.Succeeded = Context.SpiPort.TrySendWithTimeout(idbuf, idbuf.Length, 2000);
                            if (!Context.State.Succeeded)
                            {
                                ErrorMessage = PrileNia.Resources.Langs.fill_id_fail + string.Empty;
                            }
                            Context.SpiPort.WaitUntilReady(300);
                        }
                    }


                // The filled-ID note is logged only when every step succeeded, a primary list
                // exists and no stop was requested.
                if (Context.State.Succeeded)
                    if (PrimaryBlocks != null)
                        if (!PrileNia.Resources.BurnPara.Instance.Stop)
                        {
                            PrileNia.Resources.UIInfo.Instance.NoteAddLineString(
                                PrileNia.Resources.Langs.filled_id
                                + Environment.NewLine + PrileNia.Resources.BurnPara.Instance.FillID
                                + Environment.NewLine + "@" + PrileNia.Resources.BurnPara.Instance.FillAddrStr
                                + Environment.NewLine);
                        }



                // Repeats the primary-list step for the secondary list, reporting fill_uqid_fail
                // instead.
                if (!Verifier.TryGetUnfilledAddress(SecondaryBlocks, ref BlockAddress) & Context.State.Succeeded)
                    if (!PrileNia.Resources.BurnPara.Instance.Stop)
                    {
                        Context.State.Succeeded = Context.SpiPort.TrySendAddressCommand(UsbFlashProgrammer.AddressCommand.BULK_CTRL, BlockAddress);
                        if (!Context.State.Succeeded)
                        {
                            ErrorMessage = PrileNia.Resources.Langs.fill_uqid_fail + string.Empty;
                        }
                        byte[] idbuf = Verifier.GetUnfilledBytes(SecondaryBlocks);
                        if (idbuf != null && Context.State.Succeeded)
                        {
                            UqidChipHelper.EncodeBuffer(idbuf, idbuf.Length, BlockAddress);
                            Context.State.Succeeded = Context.SpiPort.TrySendWithTimeout(idbuf, idbuf.Length, 2000);
                            if (!Context.State.Succeeded)
                            {
                                ErrorMessage = PrileNia.Resources.Langs.fill_uqid_fail + string.Empty;
                            }
                            Context.SpiPort.WaitUntilReady(300);
                        }
                    }

                if (Context.State.Succeeded)
                    if (SecondaryBlocks != null)
                        if (!PrileNia.Resources.BurnPara.Instance.Stop)
                        {
                            // NoteFilledUqid receives Finished before it is set to true, so it
                            // sees the value left from earlier.
                            UqidChipHelper.NoteFilledUqid(Context.State.Finished);
                            Context.State.Finished = true;
                        }
            }
        }

        /// <summary>
        /// Holds the cursor, buffers and fill lists for the read-back pass. ErrorMessage must be
        /// non-null before RunVerifyAsync runs, because its Length is read at the end, and
        /// TotalBytes is used as a divisor for progress.
        /// </summary>
        private sealed class IdVerifyContext
        {
            public string ErrorMessage;
            public int read;
            public byte[] ChunkBuffer;
            /// <summary>
            /// Position in the file stream; it also serves as the file offset shown in a mismatch
            /// message.
            /// </summary>
            public long ReadOffset;
            public List<Verifier.FillEntry> FillIdChunks;
            /// <summary>
            /// Address used to place fill entries into each chunk; it advances together with
            /// ReadOffset.
            /// </summary>
            public long chip_addr;
            /// <summary>
            /// Bytes confirmed so far; added to ChipBaseAddr it gives the read-back address, and it
            /// drives progress.
            /// </summary>
            public long VerifiedBytes;
            public byte[] VerifyBuffer;
            public int ProgressPercent;
            public long TotalBytes;
            public int LastProgress;
            /// <summary>
            /// Set by TryGetUnfilledAddress for the ID list and then again for the UID list.
            /// </summary>
            public uint VerifyAddress;
            public List<Verifier.FillEntry> FillUidChunks;
            /// <summary>
            /// Supplies the input stream, the programmer port and the shared Succeeded and Finished
            /// state.
            /// </summary>
            public AutoBurnContext Device;

            /// <summary>
            /// Also synchronous. Each chunk of expected data is built as in the write pass, the
            /// chip is read back at ChipBaseAddr plus VerifiedBytes, the read-back is encoded for
            /// that address and compared; the first mismatch or failed read ends the loop with
            /// Succeeded false.
            /// </summary>
            internal async Task RunVerifyAsync()
            {
                while (ReadOffset < Device.Stream.Length && !PrileNia.Resources.BurnPara.Instance.Stop)
                {
                    read = ChunkBuffer.Length;
                    if (ReadOffset + read > Device.Stream.Length)
                        read = (int)(Device.Stream.Length - ReadOffset);

                    read = Device.Stream.Read(ChunkBuffer, 0, read);

                    Verifier.FillBytesFromEntries(ref FillIdChunks, (uint)chip_addr, ref ChunkBuffer, read);
                    Verifier.FillBytesFromEntries(ref FillUidChunks, (uint)chip_addr, ref ChunkBuffer, read);

                    // Reads read bytes from the chip into VerifyBuffer; a false return goes to the
                    // else branch as read_data_fail.
                    if (Device.SpiPort.TrySendWithRetry(UsbFlashProgrammer.AddressCommand.BULK_CTRL, PrileNia.Resources.BurnPara.Instance.ChipBaseAddr + (uint)VerifiedBytes, VerifyBuffer, (uint)read, 2000))
                    {
                        UqidChipHelper.EncodeBuffer(VerifyBuffer, read, PrileNia.Resources.BurnPara.Instance.ChipBaseAddr + (uint)VerifiedBytes);

                        // CompareBytesFrom returns the index of the first differing byte, or a
                        // negative value when the ranges match.
                        int pos = Verifier.CompareBytesFrom(ref ChunkBuffer, ref VerifyBuffer, 0, read);
                        if (pos >= 0)
                        {
                            Device.State.Succeeded = false;
                            // Shows both byte values and both positions; e.g. ChipBaseAddr
                            // 0x10000, VerifiedBytes 512 and pos 3 report file offset ReadOffset+3
                            // and chip address 0x10203.
                            ErrorMessage = PrileNia.Resources.Langs.verify_ng + PrileNia.Resources.Langs.file + "'" + ChunkBuffer[pos] + "'@" + (ReadOffset + pos)
                                + PrileNia.Resources.Langs.chip + "'" + VerifyBuffer[pos] + "'@" + (PrileNia.Resources.BurnPara.Instance.ChipBaseAddr + (uint)VerifiedBytes + pos);
                            break;
                        }
                        ReadOffset = ReadOffset + read;
                        chip_addr = chip_addr + read;

                        VerifiedBytes = VerifiedBytes + read;
                        ProgressPercent = (int)(VerifiedBytes * 100 / TotalBytes);

                        if (ProgressPercent > LastProgress)
                        {
                            PrileNia.Resources.UIInfo.Instance.ProgressValue = ProgressPercent;
                            LastProgress = ProgressPercent;
                        }
                    }
                    else
                    {
                        ErrorMessage = PrileNia.Resources.Langs.read_data_fail + string.Empty;
                        Device.State.Succeeded = false;
                        break;
                    }

                }
                // As in the write pass, & makes TryGetUnfilledAddress always run; the leftover ID
                // bytes are read back from VerifyAddress, encoded and compared with idbuf.
                if (!Verifier.TryGetUnfilledAddress(FillIdChunks, ref VerifyAddress) & Device.State.Succeeded)
                    if (!PrileNia.Resources.BurnPara.Instance.Stop)
                    {
                        byte[] idbuf = Verifier.GetUnfilledBytes(FillIdChunks);
                        if (idbuf != null)
                        {
                            if (Device.SpiPort.TrySendWithRetry(UsbFlashProgrammer.AddressCommand.BULK_CTRL, VerifyAddress, VerifyBuffer, (uint)idbuf.Length, 2000))
                            {
                                UqidChipHelper.EncodeBuffer(VerifyBuffer, idbuf.Length, VerifyAddress);

                                int pos = Verifier.CompareBytesFrom(ref idbuf, ref VerifyBuffer, 0, idbuf.Length);
                                if (pos >= 0)
                                {
                                    Device.State.Succeeded = false;
                                    ErrorMessage = PrileNia.Resources.Langs.fillid_verify_fail + string.Empty;
                                }
                            }
                            else
                            {
                                Device.State.Succeeded = false;
                                ErrorMessage = PrileNia.Resources.Langs.fillid_verify_fail + string.Empty;
                            }
                        }
                    }


                // When a stop was requested, the port's stop flag is set once the ID check is
                // done.
                if (PrileNia.Resources.BurnPara.Instance.Stop)
                    Device.SpiPort.TrySetStopFlag();

                // Requires a non-null ErrorMessage; the verified-ID note is logged only with no
                // error, a success state, an ID list present and no stop.
                if (ErrorMessage.Length == 0 & Device.State.Succeeded)
                    if (FillIdChunks != null)
                        if (!PrileNia.Resources.BurnPara.Instance.Stop)
                        {
                            PrileNia.Resources.UIInfo.Instance.NoteAddLineString(
                                PrileNia.Resources.Langs.verified_id
                                + Environment.NewLine + PrileNia.Resources.BurnPara.Instance.FillID
                                + Environment.NewLine + "@" + PrileNia.Resources.BurnPara.Instance.FillAddrStr
                                + Environment.NewLine);
                        }


                // Repeats the ID check for the UID list, reporting fill_uqid_verify_fail instead.
                if (!Verifier.TryGetUnfilledAddress(FillUidChunks, ref VerifyAddress) & Device.State.Succeeded)
                    if (!PrileNia.Resources.BurnPara.Instance.Stop)
                    {
                        byte[] idbuf = Verifier.GetUnfilledBytes(FillUidChunks);
                        if (idbuf != null)
                        {
                            if (Device.SpiPort.TrySendWithRetry(UsbFlashProgrammer.AddressCommand.BULK_CTRL, VerifyAddress, VerifyBuffer, (uint)idbuf.Length, 2000))
                            {
                                UqidChipHelper.EncodeBuffer(VerifyBuffer, idbuf.Length, VerifyAddress);

                                int pos = Verifier.CompareBytesFrom(ref idbuf, ref VerifyBuffer, 0, idbuf.Length);
                                if (pos >= 0)
                                {
                                    Device.State.Succeeded = false;
                                    ErrorMessage = PrileNia.Resources.Langs.fill_uqid_verify_fail + string.Empty;
                                }
                            }
                            else
                            {
                                Device.State.Succeeded = false;
                                ErrorMessage = PrileNia.Resources.Langs.fill_uqid_verify_fail + string.Empty;
                            }
                        }
                    }

                // Stop is checked again after the UID check, which may have taken time of its own.
                if (PrileNia.Resources.BurnPara.Instance.Stop)
                    Device.SpiPort.TrySetStopFlag();

                if (ErrorMessage.Length == 0 & Device.State.Succeeded)
                    if (FillUidChunks != null)
                        if (!PrileNia.Resources.BurnPara.Instance.Stop)
                        {
                            // NoteVerifiedUqid receives Finished before it is set to true, in the
                            // same order as in the write pass.
                            UqidChipHelper.NoteVerifiedUqid(Device.State.Finished);
                            Device.State.Finished = true;
                        }
            }

        }
    }
}

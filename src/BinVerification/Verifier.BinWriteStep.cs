/*
 * Streams the open file to the device in buffer-sized chunks, then writes two lists of fill
 * entries at addresses found from them. Each chunk is read from Context.State.File, patched from
 * Entries and then PendingEntries, encoded with its file offset, and sent through
 * Context.State.Session. Context.State.Flags.Confirmed is shared by every step: a failed send
 * clears it, and each later fill checks it, so one failure skips the rest. Failures put a message
 * in Context.FilePath.
 */
using PrileNia.Resources;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static Localization.ResourceDecryptor;
using static UsbSupport.UsbFlashProgrammer;

namespace BinVerification;

internal static partial class Verifier
{
    private sealed partial class BinWriteStep
    {
        /// <summary>
        /// Holds the byte count requested for the current chunk, then the count File.Read actually
        /// returned.
        /// </summary>
        public int read;
        public byte[] Buffer;
        public long TotalRead;
        public List<FillEntry> Entries;
        public List<FillEntry> PendingEntries;
        public int ChunkCount;
        public int Index;
        public uint Address;
        public FileTransferContext Context;

        internal async Task WriteBinData()
        {
            // Stop is checked before each chunk, so chunks already sent stay on the device. An
            // empty file skips the loop and so never reaches the division below.
            while (TotalRead < Context.State.File.Length && !PrileNia.Resources.BurnPara.Instance.Stop)
            {
                // Asks for a full buffer but trims the last chunk: a 1000-byte file with a
                // 256-byte buffer ends with a 232-byte read.
                read = Buffer.Length;
                if (TotalRead + read > Context.State.File.Length)
                {
                    read = (int)(Context.State.File.Length - TotalRead);
                }

                read = Context.State.File.Read(Buffer, 0, read);
                // Both lists are patched in before encoding, so the filled values are sent
                // encoded.
                FillBytesFromEntries(ref Entries, (uint)TotalRead, ref Buffer, read);
                FillBytesFromEntries(ref PendingEntries, (uint)TotalRead, ref Buffer, read);
                UqidChipEncoding.UqidChipHelper.EncodeBuffer(Buffer, read, (uint)TotalRead);

                if (!Context.State.Session.TrySendWithTimeout(Buffer, read, 2000))
                {
                    Context.State.Flags.Confirmed = false;
                    Context.FilePath = Langs.write_ng + LoadString(unchecked(-436338850 + -1355224390) ^ -1791597042);
                    break;
                }

                TotalRead = TotalRead + read;
                // Integer percent, reported only when it rises: 512 of 1000 bytes gives 51.
                ChunkCount = (int)(TotalRead * 100 / Context.State.File.Length);
                if (ChunkCount > Index)
                {
                    UIInfo.Instance.ProgressValue = ChunkCount;
                    Index = ChunkCount;
                }
            }

            // Runs even after a break, giving the device time before the fill commands.
            Context.State.Session.WaitUntilReady(2000);

            // Entered only when TryGetUnfilledAddress returns false, streaming succeeded and no
            // stop was requested. Address receives the target through ref.
            if (!TryGetUnfilledAddress(Entries, ref Address) && Context.State.Flags.Confirmed && !BurnPara.Instance.Stop)
            {
                Context.State.Flags.Confirmed = Context.State.Session.TrySendAddressCommand(AddressCommand.FlashAddress, Address);

                if (!Context.State.Flags.Confirmed)
                {
                    Context.FilePath = Langs.fill_id_fail + LoadString(unchecked(-1738414805 - -375393201) ^ -1363019420);
                }

                byte[] fillBytes = GetUnfilledBytes(Entries);
                if (fillBytes != null && Context.State.Flags.Confirmed)
                {
                    // Encoded with Address as the offset, as stream chunks are keyed by file
                    // offset.
                    UqidChipEncoding.UqidChipHelper.EncodeBuffer(fillBytes, fillBytes.Length, Address);

                    Context.State.Flags.Confirmed = Context.State.Session.TrySendWithTimeout(fillBytes, fillBytes.Length, 1000);
                    if (!Context.State.Flags.Confirmed)
                    {
                        Context.FilePath = Langs.fill_id_fail + LoadString(-1438502636 ^ -1438466762);
                    }

                    Context.State.Session.WaitUntilReady(300);
                }

            }
            // Logged whenever Confirmed holds and Entries is non-null, whether or not the fill
            // above ran.
            if (Context.State.Flags.Confirmed && Entries != null)
            {
                UIInfo.Instance.NoteAddLineString($"{Langs.filled_id}{LoadString(-1262215708 ^ -2129106480 ^ 903673886)}{BurnPara.Instance.FillID}{LoadString(771703589 ^ 983937627 ^ 391806284)}{BurnPara.Instance.FillAddrStr}{LoadString(-1802567377 ^ -1802565481)}");
            }

            // A failure in the first fill clears Confirmed and so skips this one.
            if (!TryGetUnfilledAddress(PendingEntries, ref Address) && Context.State.Flags.Confirmed && !BurnPara.Instance.Stop)
            {
                Context.State.Flags.Confirmed = Context.State.Session.TrySendAddressCommand(AddressCommand.FlashAddress, Address);

                if (!Context.State.Flags.Confirmed)
                {
                    Context.FilePath = Langs.fill_uqid_fail + LoadString(569067482 ^ -113728984 ^ -657200054);
                }
                byte[] fillBytes = GetUnfilledBytes(PendingEntries);
                if (fillBytes != null && Context.State.Flags.Confirmed)
                {
                    UqidChipEncoding.UqidChipHelper.EncodeBuffer(fillBytes, fillBytes.Length, Address);

                    Context.State.Flags.Confirmed = Context.State.Session.TrySendWithTimeout(fillBytes, fillBytes.Length, 1000);
                    if (!Context.State.Flags.Confirmed)
                    {
                        Context.FilePath = Langs.fill_uqid_fail + LoadString(unchecked(-678031025 + -981251822) ^ -1659251133);
                    }

                    Context.State.Session.WaitUntilReady(300);
                }

            }

            if (Context.State.Flags.Confirmed && PendingEntries != null)
            {
                // NoteFilledUqid receives Cancelled's previous value, which is set true only
                // afterwards.
                UqidChipEncoding.UqidChipHelper.NoteFilledUqid(Context.State.Flags.Cancelled);

                Context.State.Flags.Cancelled = true;
            }
        }
    }
}

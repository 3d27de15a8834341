using PrileNia.Resources;
using System.Collections.Generic;


using System;
using System.Threading.Tasks;
using static Localization.ResourceDecryptor;
using static UsbSupport.UsbFlashProgrammer;

namespace BinVerification;

internal static partial class Verifier
{
    /// <summary>
    /// Streams the file through Port in blocks, then writes PrimaryBlocks and SecondaryBlocks at
    /// the address held in Crc. A failure clears Confirmed and stops every later step. The file
    /// offset and Crc are used as encoding offsets.
    /// </summary>
    private sealed class EepromWriteStep
    {
        public int read;
        public byte[] ChunkBuffer;
        public long BytesWritten;
        public List<FillEntry> PrimaryBlocks;
        public List<FillEntry> SecondaryBlocks;
        public int PercentDone;
        public int LastReportedPercent;
        public uint Crc;
        public FileTransferContext Session;

        /// <summary>
        /// Stops early when BurnPara.Instance.Stop is set. Whatever has already been sent stays on
        /// the chip.
        /// </summary>
        internal async Task WriteBlocksAsync()
        {
            while (BytesWritten < Session.State.File.Length && !PrileNia.Resources.BurnPara.Instance.Stop)
            {
                // Asks for a full buffer but trims the last chunk: a 1000-byte file with a
                // 256-byte buffer ends with a 232-byte read.
                read = ChunkBuffer.Length;
                if (BytesWritten + read > Session.State.File.Length)
                {
                    read = (int)(Session.State.File.Length - BytesWritten);
                }

                // Both entry lists are patched into the chunk before it is encoded. Changing this
                // order would send encoded bytes without the filled values.
                read = Session.State.File.Read(ChunkBuffer, 0, read);
                FillBytesFromEntries(ref PrimaryBlocks, (uint)BytesWritten, ref ChunkBuffer, read);
                FillBytesFromEntries(ref SecondaryBlocks, (uint)BytesWritten, ref ChunkBuffer, read);
                UqidChipEncoding.UqidChipHelper.EncodeBuffer(ChunkBuffer, read, (uint)BytesWritten);

                if (!Session.State.Port.TrySendWithTimeout(ChunkBuffer, read, 2000))
                {
                    Session.State.Flags.Confirmed = false;
                    Session.FilePath = Langs.write_ng + LoadString(-353979580 ^ 2037036747 ^ -1819506279);
                    break;
                }

                BytesWritten = BytesWritten + read;
                // Integer percent, shown only when it rises: 512 of 1000 bytes gives 51. An empty
                // file skips the loop, so there is no division by zero.
                PercentDone = (int)(BytesWritten * 100 / Session.State.File.Length);
                if (PercentDone > LastReportedPercent)
                {
                    UIInfo.Instance.ProgressValue = PercentDone;
                    LastReportedPercent = PercentDone;
                }
            }

            // Called even after a break, so the device is given time before the fill commands.
            Session.State.Port.WaitUntilReady(2000);
            // Runs only when TryGetUnfilledAddress returns false, the stream succeeded and no stop
            // was requested. Crc receives the address through ref.
            if (!TryGetUnfilledAddress(PrimaryBlocks, ref Crc) && Session.State.Flags.Confirmed && !BurnPara.Instance.Stop)
            {
                Session.State.Flags.Confirmed = Session.State.Port.TrySendAddressCommand(AddressCommand.EEPROM24_Address, Crc);

                if (!Session.State.Flags.Confirmed)
                {
                    Session.FilePath = Langs.fill_id_fail + LoadString(-374092585 ^ -374094481);
                }

                byte[] fillBytes = GetUnfilledBytes(PrimaryBlocks);
                if (fillBytes != null && Session.State.Flags.Confirmed)
                {
                    // Encoded with Crc as offset, matching how stream chunks are keyed by file
                    // offset.
                    UqidChipEncoding.UqidChipHelper.EncodeBuffer(fillBytes, fillBytes.Length, Crc);

                    Session.State.Flags.Confirmed = Session.State.Port.TrySendWithTimeout(fillBytes, fillBytes.Length, 1000);
                    if (!Session.State.Flags.Confirmed)
                    {
                        Session.FilePath = Langs.fill_id_fail + LoadString(unchecked(-1125739698 - 739848275) ^ -1865552167);
                    }

                    Session.State.Port.WaitUntilReady(300);
                }
            }

            // Logged whenever Confirmed holds and the list is non-null, whether or not the block
            // above ran.
            if (Session.State.Flags.Confirmed && PrimaryBlocks != null)
            {
                UIInfo.Instance.NoteAddLineString($"{Langs.filled_id}{LoadString(-861180136 ^ -861150414)}{BurnPara.Instance.FillID}{LoadString(unchecked(-(-593038006)) ^ 593069700)}{BurnPara.Instance.FillAddrStr}{LoadString(577827703 ^ 577829583)}");
            }

            // A failure in the primary fill clears Confirmed and so skips this fill.
            if (!TryGetUnfilledAddress(SecondaryBlocks, ref Crc) && Session.State.Flags.Confirmed && !BurnPara.Instance.Stop)
            {
                Session.State.Flags.Confirmed = Session.State.Port.TrySendAddressCommand(AddressCommand.EEPROM24_Address, Crc);

                if (!Session.State.Flags.Confirmed)
                {
                    Session.FilePath = Langs.fill_uqid_fail + LoadString(874045265 ^ 874043113);
                }

                byte[] fillBytes = GetUnfilledBytes(SecondaryBlocks);
                if (fillBytes != null && Session.State.Flags.Confirmed)
                {
                    UqidChipEncoding.UqidChipHelper.EncodeBuffer(fillBytes, fillBytes.Length, Crc);

                    Session.State.Flags.Confirmed = Session.State.Port.TrySendWithTimeout(fillBytes, fillBytes.Length, 1000);
                    if (!Session.State.Flags.Confirmed)
                    {
                        Session.FilePath = Langs.fill_uqid_fail + LoadString(unchecked(-706879656 - 128537238) ^ -835452704);
                    }

                    Session.State.Port.WaitUntilReady(300);
                }
            }

            if (Session.State.Flags.Confirmed && SecondaryBlocks != null)
            {
                // NoteFilledUqid receives Cancelled's previous value. It is set true only
                // afterwards.
                UqidChipEncoding.UqidChipHelper.NoteFilledUqid(Session.State.Flags.Cancelled);

                Session.State.Flags.Cancelled = true;
            }
        }
    }

    private sealed partial class ChipWriteStep
    {
        public int read;
        public byte[] ChunkBuffer;
        public long BytesWritten;
        public List<FillEntry> PrimaryBlocks;
        public List<FillEntry> SecondaryBlocks;
        public int PercentDone;
        public int LastReportedPercent;
        public uint UnfilledAddress;
        public FileTransferContext Session;

#if CHIPWRITESTEP_COPY
        // Left out of the build: the same loop as TailWriteMachine (BurnProcess.cs), which
        // ChipWriteStep.WriteTailAsync starts; this copy sends through Session, the flash
        // programmer, instead of Channel.
        /// <summary>
        /// Same sequence as WriteBlocksAsync, sent through Session instead of Port. UnfilledAddress
        /// carries the fill address into the area command and the encoding.
        /// </summary>
        internal async Task WriteTailAsync()
        {
            while (BytesWritten < Session.State.File.Length && !PrileNia.Resources.BurnPara.Instance.Stop)
            {
                // The last chunk is trimmed to the bytes left in the file.
                read = ChunkBuffer.Length;
                if (BytesWritten + read > Session.State.File.Length)
                {
                    read = (int)(Session.State.File.Length - BytesWritten);
                }

                // Patching comes before encoding, keyed by the 32-bit file offset.
                read = Session.State.File.Read(ChunkBuffer, 0, read);
                FillBytesFromEntries(ref PrimaryBlocks, (uint)BytesWritten, ref ChunkBuffer, read);
                FillBytesFromEntries(ref SecondaryBlocks, (uint)BytesWritten, ref ChunkBuffer, read);
                UqidChipEncoding.UqidChipHelper.EncodeBuffer(ChunkBuffer, read, (uint)BytesWritten);

                if (!Session.State.Session.WriteBlock(ChunkBuffer, read, 2000))
                {
                    Session.State.Flags.Confirmed = false;
                    Session.FilePath = Langs.write_ng + LoadString(-1262215708 ^ -2129106480 ^ 903673886);
                    break;
                }

                BytesWritten = BytesWritten + read;
                // Integer percent, reported only when it increases. The empty-file case never
                // reaches this line.
                PercentDone = (int)(BytesWritten * 100 / Session.State.File.Length);
                if (PercentDone > LastReportedPercent)
                {
                    UIInfo.Instance.ProgressValue = PercentDone;
                    LastReportedPercent = PercentDone;
                }
            }

            Session.State.Session.WaitReady(2000);
            // Entered only when TryGetUnfilledAddress returns false and nothing has failed or
            // stopped.
            if (!TryGetUnfilledAddress(PrimaryBlocks, ref UnfilledAddress) && Session.State.Flags.Confirmed && !BurnPara.Instance.Stop)
            {
                Session.State.Flags.Confirmed = Session.State.Session.SendCommand(AddressCommand.AreaID, UnfilledAddress);

                if (!Session.State.Flags.Confirmed)
                {
                    Session.FilePath = Langs.fill_id_fail + LoadString(unchecked(-1738414805 - -375393201) ^ -1363019420);
                }

                byte[] fillBytes = GetUnfilledBytes(PrimaryBlocks);
                if (fillBytes != null && Session.State.Flags.Confirmed)
                {
                    UqidChipEncoding.UqidChipHelper.EncodeBuffer(fillBytes, fillBytes.Length, UnfilledAddress);

                    Session.State.Flags.Confirmed = Session.State.Session.WriteBlock(fillBytes, fillBytes.Length, 1000);
                    if (!Session.State.Flags.Confirmed)
                    {
                        Session.FilePath = Langs.fill_id_fail + LoadString(-1438502636 ^ -1438466762);
                    }

                    Session.State.Session.WaitReady(300);
                }
            }
            if (Session.State.Flags.Confirmed && PrimaryBlocks != null)
            {
                UIInfo.Instance.NoteAddLineString($"{Langs.filled_id}{LoadString(-1262215708 ^ -2129106480 ^ 903673886)}{BurnPara.Instance.FillID}{LoadString(771703589 ^ 983937627 ^ 391806284)}{BurnPara.Instance.FillAddrStr}{LoadString(-1802567377 ^ -1802565481)}");
            }

            if (!TryGetUnfilledAddress(SecondaryBlocks, ref UnfilledAddress) && Session.State.Flags.Confirmed && !BurnPara.Instance.Stop)
            {
                Session.State.Flags.Confirmed = Session.State.Session.SendCommand(AddressCommand.AreaID, UnfilledAddress);

                if (!Session.State.Flags.Confirmed)
                {
                    Session.FilePath = Langs.fill_uqid_fail + LoadString(569067482 ^ -113728984 ^ -657200054);
                }

                byte[] fillBytes = GetUnfilledBytes(SecondaryBlocks);
                if (fillBytes != null && Session.State.Flags.Confirmed)
                {
                    // Encoded at UnfilledAddress, like stream chunks at their offsets.
                    UqidChipEncoding.UqidChipHelper.EncodeBuffer(fillBytes, fillBytes.Length, UnfilledAddress);

                    Session.State.Flags.Confirmed = Session.State.Session.WriteBlock(fillBytes, fillBytes.Length, 1000);
                    if (!Session.State.Flags.Confirmed)
                    {
                        Session.FilePath = Langs.fill_uqid_fail + LoadString(unchecked(-678031025 + -981251822) ^ -1659251133);
                    }

                    Session.State.Session.WaitReady(300);
                }
            }

            if (Session.State.Flags.Confirmed && SecondaryBlocks != null)
            {
                // Passes Cancelled before it is set true here.
                UqidChipEncoding.UqidChipHelper.NoteFilledUqid(Session.State.Flags.Cancelled);

                Session.State.Flags.Cancelled = true;
            }
        }
#endif
    }
}

/*
 * Streams an image file to an attached device in buffer-sized chunks, then reads chip memory back
 * and compares it with the file. ChunkVerifier's loop sends over an I2C port and StreamSender
 * sends over an SPI port; both stop on the first rejected chunk or when BurnPara.Instance.Stop is
 * set, and both then wait for the port to become ready. The three read-back workers share one
 * VerifyContext and differ only in the link they read through: flash device, I2C EEPROM or SPI
 * EEPROM. Every loop reports progress through UIInfo.Instance.ProgressValue and only ever raises
 * it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using BinVerification;
using Flashing;
using I2cEeprom;
using PrileNia.Resources;
using Localization;
using SpiEeprom;
using UsbSupport;

namespace BinaryBurnVerification
{
    internal partial class BurnWorkflow
    {
        private sealed partial class ChunkVerifier
        {
            private partial struct ReadLoopStateMachine : IAsyncStateMachine
            {
                /// <summary>
                /// The whole send loop runs within this single call with no suspension points, so
                /// one MoveNext either completes the builder's task or faults it.
                /// </summary>
                void IAsyncStateMachine.MoveNext()
                {
                    ChunkVerifier verifier = Owner;
                    try
                    {
                        // Position and Length come from the same stream, so the loop ends at end
                        // of data, on a stop request, or through the break below.
                        while (verifier.Position < verifier.Context.SourceStream.Length && !BurnPara.Instance.Stop)
                        {
                            verifier.read = verifier.Buffer.Length;
                            // Clamps the last chunk to what remains; with a 4096-byte buffer, a
                            // 10000-byte stream and Position 8192, read becomes 1808 instead of
                            // 4096.
                            if (verifier.Position + verifier.read > verifier.Context.SourceStream.Length)
                                verifier.read = (int)(verifier.Context.SourceStream.Length - verifier.Position);
                            // Stream.Read may return fewer bytes than requested, so read is
                            // reassigned and every later step uses the count actually read.
                            verifier.read = verifier.Context.SourceStream.Read(verifier.Buffer, 0, verifier.read);

                            // The result is kept on the context so the caller can see whether the
                            // loop ended on a rejected chunk; the chunk is not resent.
                            verifier.Context.IsChunkAccepted = verifier.Context.I2cPort.TrySendWithTimeout(verifier.Buffer, verifier.read, 2000);
                            if (!verifier.Context.IsChunkAccepted)
                                break;

                            verifier.Position += verifier.read;
                            verifier.TotalBytes += verifier.read;
                            // Percent is taken over Length rather than the stream length; for
                            // example TotalBytes 5000 over Length 20000 gives 25.
                            verifier.Percent = (int)(verifier.TotalBytes * 100L / verifier.Length);
                            // The UI is updated only when the whole-number percent rises, so it
                            // changes at most about a hundred times per run.
                            if (verifier.Percent > verifier.LastPercent)
                            {
                                UIInfo.Instance.ProgressValue = verifier.Percent;
                                verifier.LastPercent = verifier.Percent;
                            }
                        }
                        // Runs after a normal end, a stop or a rejected chunk alike, because the
                        // break only leaves the while loop.
                        verifier.Context.I2cPort.WaitUntilReady(2000);
                    }
                    catch (Exception ex)
                    {
                        // The state is marked finished before the exception goes to the builder,
                        // so an awaiting caller observes the fault instead of an escaping
                        // exception.
                        State = -2;
                        Builder.SetException(ex);
                        return;
                    }
                    State = -2;
                    // Completes the task successfully even when the loop ended on a rejected chunk
                    // or a stop; callers must check IsChunkAccepted and Stop.
                    Builder.SetResult();
                }

                [DebuggerHidden]
                void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
                {
                    // Hands the boxed state machine to the builder so that later callbacks go to
                    // the same instance.
                    Builder.SetStateMachine(stateMachine);
                }
            }
        }

        /// <summary>
        /// SPI counterpart of ChunkVerifier's loop; all loop state lives in public fields that the
        /// caller sets before SendAsync.
        /// </summary>
        private sealed class StreamSender
        {
            public int read;
            public byte[] Buffer;
            public long Offset;
            public long BytesSent;
            public int Percent;
            public long TotalLength;
            public int LastPercent;
            public BurnContext Job;

            /// <summary>
            /// Contains no await, so the whole transfer runs synchronously on the calling thread
            /// and the returned task is already finished.
            /// </summary>
            internal async Task SendAsync()
            {
                while (Offset < Job.SourceStream.Length && !BurnPara.Instance.Stop)
                {
                    read = Buffer.Length;
                    if (Offset + read > Job.SourceStream.Length)
                        read = (int)(Job.SourceStream.Length - Offset);
                    read = Job.SourceStream.Read(Buffer, 0, read);

                    // A rejected chunk ends the loop and is not retried, and Offset stays at the
                    // start of that chunk.
                    Job.IsChunkAccepted = Job.SpiPort.TrySendWithTimeout(Buffer, read, 2000);
                    if (!Job.IsChunkAccepted)
                        break;

                    Offset += read;
                    BytesSent += read;
                    // Uses TotalLength, which the caller supplies and which must be non-zero
                    // before any chunk is sent.
                    Percent = (int)(BytesSent * 100L / TotalLength);
                    if (Percent > LastPercent)
                    {
                        UIInfo.Instance.ProgressValue = Percent;
                        LastPercent = Percent;
                    }
                }
                // Always waits for the SPI port, whether the loop finished, was stopped or broke
                // on a rejected chunk.
                Job.SpiPort.WaitUntilReady(2000);
            }
        }

        /// <summary>
        /// Shared by the three read-back workers; each reads through only one of Device, VerifyLink
        /// or ProgramLink.
        /// </summary>
        private sealed class VerifyContext
        {
            /// <summary>
            /// The workers only ever set this to false, so the caller's starting value stands when
            /// every chunk matches.
            /// </summary>
            public bool Succeeded;
            public string Message;
            public FileStream ImageStream;
            public FlashProgrammer Device;
            public I2cEepromProgrammer VerifyLink;
            public SpiEepromProgrammer ProgramLink;
        }

        /// <summary>
        /// Reads flash back at ChipBaseAddr plus ChipOffset and compares it with the file; Offset
        /// tracks the file and ChipOffset the chip, so they may start at different values.
        /// </summary>
        private sealed class ChipWriteWorker
        {
            public int read;
            public byte[] Buffer;
            public long Offset;
            public long ChipOffset;
            public byte[] ReadBuffer;
            public int Percent;
            public long TotalLength;
            public int LastPercent;
            public VerifyContext Job;

            /// <summary>
            /// Like the other workers, this runs synchronously because it awaits nothing.
            /// </summary>
            internal async Task WriteAsync()
            {
                while (Offset < Job.ImageStream.Length && !BurnPara.Instance.Stop)
                {
                    read = Buffer.Length;
                    if (Offset + read > Job.ImageStream.Length)
                        read = (int)(Job.ImageStream.Length - Offset);
                    read = Job.ImageStream.Read(Buffer, 0, read);

                    // The read length equals the bytes just taken from the file, so ReadBuffer
                    // must be at least as large as Buffer.
                    if (!Job.Device.TrySendWithRetry(UsbFlashProgrammer.AddressCommand.ReadFlash,
                            BurnPara.Instance.ChipBaseAddr + (uint)ChipOffset, ReadBuffer, (uint)read, 2000))
                    {
                        // On a failed read, the localized failure text and a suffix loaded from
                        // resources are logged, and the loop stops without comparing.
                        Job.Message = Langs.read_data_fail + ResourceDecryptor.LoadString(unchecked(-(-1785710936)) ^ 1785718970);
                        UIInfo.Instance.NoteAddLineString(Job.Message);
                        Job.Succeeded = false;
                        break;
                    }

                    // A non-negative result is the index of the first differing byte within this
                    // chunk, relative to index 0.
                    int mismatch = Verifier.CompareBytesFrom(ref Buffer, ref ReadBuffer, 0, read);
                    if (mismatch >= 0)
                    {
                        Job.Succeeded = false;
                        // The message holds the file byte and its file offset, then the chip byte
                        // and its chip address; with Offset 4096 and mismatch 3, the file offset
                        // shown is 4099.
                        Job.Message = Langs.verify_ng
                            + ResourceDecryptor.LoadString(-1843188813 >> 4 ^ -115164321)
                            + Langs.@file
                            + ResourceDecryptor.LoadString(-1699884399 ^ -1699914911)
                            + Buffer[mismatch].ToString(ResourceDecryptor.LoadString(~1013632088 ^ -1013636187))
                            + ResourceDecryptor.LoadString(-1096483115 ^ -1096517841)
                            + (Offset + mismatch).ToString(ResourceDecryptor.LoadString(-2115655166 ^ -2115656268))
                            + ResourceDecryptor.LoadString(307943298 << 5 ^ 1264221308)
                            + Langs.chip
                            + ResourceDecryptor.LoadString(1504732530 << 1 ^ -1285537004)
                            + ReadBuffer[mismatch].ToString(ResourceDecryptor.LoadString(2110299328 >> 2 ^ 527578930))
                            + ResourceDecryptor.LoadString(unchecked(-1158809876 + -1054855268) ^ 2081337202)
                            + (BurnPara.Instance.ChipBaseAddr + (uint)ChipOffset + mismatch).ToString(ResourceDecryptor.LoadString(994722465 ^ 994725143));
                        UIInfo.Instance.NoteAddLineString(Job.Message);
                        break;
                    }

                    // Both offsets advance by the same count, so the file and chip positions stay
                    // the same distance apart.
                    Offset += read;
                    ChipOffset += read;
                    // Progress is taken from ChipOffset, so a nonzero starting ChipOffset starts
                    // the percentage above zero.
                    Percent = (int)(ChipOffset * 100L / TotalLength);
                    if (Percent > LastPercent)
                    {
                        UIInfo.Instance.ProgressValue = Percent;
                        LastPercent = Percent;
                    }
                }
                // Pings the device only after a stop request, not after a read failure or
                // mismatch.
                if (BurnPara.Instance.Stop)
                    Job.Device.TryPingDevice();
            }
        }

        /// <summary>
        /// Same read-and-compare loop as ChipWriteWorker, but reads through the I2C EEPROM link.
        /// </summary>
        private sealed class ChipVerifyWorker
        {
            public int read;
            public byte[] Buffer;
            public long Offset;
            public long ChipOffset;
            public byte[] ReadBuffer;
            public int Percent;
            public long TotalLength;
            public int LastPercent;
            public VerifyContext Job;

            internal async Task ProgramAsync()
            {
                while (Offset < Job.ImageStream.Length && !BurnPara.Instance.Stop)
                {
                    read = Buffer.Length;
                    if (Offset + read > Job.ImageStream.Length)
                        read = (int)(Job.ImageStream.Length - Offset);
                    read = Job.ImageStream.Read(Buffer, 0, read);

                    // Uses the I2C EEPROM read command at the same base-plus-offset address scheme
                    // as the flash worker.
                    if (!Job.VerifyLink.TrySendWithRetry(UsbFlashProgrammer.AddressCommand.ReadI2cEeprom,
                            BurnPara.Instance.ChipBaseAddr + (uint)ChipOffset, ReadBuffer, (uint)read, 2000))
                    {
                        Job.Message = Langs.read_data_fail + ResourceDecryptor.LoadString(1818153966 ^ 1818161676);
                        UIInfo.Instance.NoteAddLineString(Job.Message);
                        Job.Succeeded = false;
                        break;
                    }

                    // Same first-difference rule as the flash worker; a mismatch logs the message
                    // and ends the loop with Succeeded false.
                    int mismatch = Verifier.CompareBytesFrom(ref Buffer, ref ReadBuffer, 0, read);
                    if (mismatch >= 0)
                    {
                        Job.Succeeded = false;
                        Job.Message = Langs.verify_ng
                            + ResourceDecryptor.LoadString(-1262215708 ^ -2129106480 ^ 903675344)
                            + Langs.@file
                            + ResourceDecryptor.LoadString(-1438502636 ^ -1438467868)
                            + Buffer[mismatch].ToString(ResourceDecryptor.LoadString(-1598752570 ^ -1598756668))
                            + ResourceDecryptor.LoadString(1404010539 ^ 1403980241)
                            + (Offset + mismatch).ToString(ResourceDecryptor.LoadString(-562420263 ^ -562419089))
                            + ResourceDecryptor.LoadString(-1598752570 ^ -1598786310)
                            + Langs.chip
                            + ResourceDecryptor.LoadString(1271448785 ^ 1271418145)
                            + ReadBuffer[mismatch].ToString(ResourceDecryptor.LoadString(~1545715533 ^ -1545711440))
                            + ResourceDecryptor.LoadString(unchecked(-1794573037 + 1899065036) ^ 104522277)
                            + (BurnPara.Instance.ChipBaseAddr + (uint)ChipOffset + mismatch).ToString(ResourceDecryptor.LoadString(~-32190109 ^ 32186666));
                        UIInfo.Instance.NoteAddLineString(Job.Message);
                        break;
                    }

                    Offset += read;
                    ChipOffset += read;
                    Percent = (int)(ChipOffset * 100L / TotalLength);
                    if (Percent > LastPercent)
                    {
                        UIInfo.Instance.ProgressValue = Percent;
                        LastPercent = Percent;
                    }
                }
                // As in the flash worker, the link is pinged only when the run was stopped.
                if (BurnPara.Instance.Stop)
                    Job.VerifyLink.TryPingDevice();
            }
        }

        private sealed partial class ChipCheckWorker
        {
            public int read;
            public byte[] Buffer;
            public long Offset;
            public long ChipOffset;
            public byte[] ReadBuffer;
            public int Percent;
            public long TotalLength;
            public int LastPercent;
            public VerifyContext Job;

            /// <summary>
            /// Reads back through the SPI EEPROM link; otherwise identical to the other two
            /// workers, including the synchronous run.
            /// </summary>
            internal async Task CompareAsync()
            {
                while (Offset < Job.ImageStream.Length && !BurnPara.Instance.Stop)
                {
                    read = Buffer.Length;
                    if (Offset + read > Job.ImageStream.Length)
                        read = (int)(Job.ImageStream.Length - Offset);
                    read = Job.ImageStream.Read(Buffer, 0, read);

                    // A failed SPI read ends the loop before any comparison, with Succeeded set to
                    // false.
                    if (!Job.ProgramLink.TrySendWithRetry(UsbFlashProgrammer.AddressCommand.ReadSpiEeprom,
                            BurnPara.Instance.ChipBaseAddr + (uint)ChipOffset, ReadBuffer, (uint)read, 2000))
                    {
                        Job.Message = Langs.read_data_fail + ResourceDecryptor.LoadString(-1052518901 ^ -1052510231);
                        UIInfo.Instance.NoteAddLineString(Job.Message);
                        Job.Succeeded = false;
                        break;
                    }

                    // The chunk is compared only up to read, so stale bytes past the end in either
                    // buffer are ignored on the last chunk.
                    int mismatch = Verifier.CompareBytesFrom(ref Buffer, ref ReadBuffer, 0, read);
                    if (mismatch >= 0)
                    {
                        Job.Succeeded = false;
                        // Built the same way as the other workers' messages: file byte and offset
                        // first, then chip byte and absolute chip address.
                        Job.Message = Langs.verify_ng
                            + ResourceDecryptor.LoadString(~-1797655733 ^ 1797686608)
                            + Langs.@file
                            + ResourceDecryptor.LoadString(~-826153385 ^ 826183768)
                            + Buffer[mismatch].ToString(ResourceDecryptor.LoadString(-562420263 ^ -562416165))
                            + ResourceDecryptor.LoadString(-1839021762 ^ -1839052604)
                            + (Offset + mismatch).ToString(ResourceDecryptor.LoadString(854772915 ^ 854770437))
                            + ResourceDecryptor.LoadString(unchecked(-(-58892890)) ^ 58863206)
                            + Langs.chip
                            + ResourceDecryptor.LoadString(-324242588 ^ -324207980)
                            + ReadBuffer[mismatch].ToString(ResourceDecryptor.LoadString(unchecked(-1794573037 + 1899065036) ^ 104496093))
                            + ResourceDecryptor.LoadString(-1656539938 << 3 ^ -367448310)
                            + (BurnPara.Instance.ChipBaseAddr + (uint)ChipOffset + mismatch).ToString(ResourceDecryptor.LoadString(2110299328 >> 2 ^ 527575174));
                        UIInfo.Instance.NoteAddLineString(Job.Message);
                        break;
                    }

                    Offset += read;
                    ChipOffset += read;
                    // Percent never falls below LastPercent on screen, since the UI is only
                    // written when it rises.
                    Percent = (int)(ChipOffset * 100L / TotalLength);
                    if (Percent > LastPercent)
                    {
                        UIInfo.Instance.ProgressValue = Percent;
                        LastPercent = Percent;
                    }
                }
                // Pings the SPI link only when the stop flag ended the loop.
                if (BurnPara.Instance.Stop)
                    Job.ProgramLink.TryPingDevice();
            }
        }
    }
}

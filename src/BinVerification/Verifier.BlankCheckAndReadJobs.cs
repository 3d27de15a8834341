/*
 * Walks a memory range attached to a programmer in chunks, over one of three ports: flash, I2C
 * EEPROM or SPI EEPROM. Each chunk is either compared against a reference pattern (blank check) or
 * copied to a file (read). Each loop class is a state holder whose public fields the caller seeds
 * (Offset, buffers, LastPercent, the job or session) before calling Run or StartAsync, and the
 * loop then advances Offset chunk by chunk up to UIInfo.Instance.ChipSize. All loops poll
 * BurnPara.Instance.Stop between chunks, push rising percentages to UIInfo.Instance.ProgressValue
 * and log failures through NoteAddLineString. Failures only clear a success flag and record a
 * message, so the caller sets that flag to true first; a stop request ends the loop and triggers a
 * device ping.
 */
using System.IO;
using System.Threading.Tasks;
using Flashing;
using UsbSupport;
using I2cEeprom;
using SpiEeprom;
using Localization;

namespace BinVerification
{
    internal static partial class Verifier
    {
        private sealed partial class BlankCheckLoopOne
        {
            /// <summary>
            /// Blank check over the flash range through Job.primaryPort, stopping at the
            /// first differing byte or at the first failed read. ChunkBuffer must be non-empty, or
            /// Offset never advances.
            /// </summary>
            internal void Run()
            {
                // Stop is checked only between chunks, so a chunk already being read always
                // finishes; a mismatch or failed read leaves the loop through break instead.
                while (Offset < PrileNia.Resources.UIInfo.Instance.ChipSize && !PrileNia.Resources.BurnPara.Instance.Stop)
                {
                    read = ChunkBuffer.Length;
                    // UIInfo.Instance.ChipSize is read as the end address of the range. The
                    // last chunk is cut to what is left: with a 4096-byte chunk and an end of
                    // 10000, reads are 4096, 4096 and then 1808.
                    if (Offset + read > PrileNia.Resources.UIInfo.Instance.ChipSize)
                        read = (int)(PrileNia.Resources.UIInfo.Instance.ChipSize - Offset);

                    // ReadBuffer receives the chip bytes while ChunkBuffer keeps the expected
                    // pattern, so the pattern is never overwritten by a read; ReadBuffer must hold
                    // at least read bytes.
                    if (Job.primaryPort.TrySendWithRetry(UsbFlashProgrammer.AddressCommand.ReadFlash,
                        (uint)Offset, ReadBuffer, (uint)read, 2000))
                    {
                        // Only the first read bytes of each buffer are compared, so on a short
                        // last chunk the tail of both buffers is ignored; a non-negative result is
                        // the in-chunk index of the first differing byte.
                        int mismatch = CompareBytesFrom(ref ChunkBuffer, ref ReadBuffer, 0, read);
                        if (mismatch >= 0)
                        {
                            Job.succeeded = false;
                            // The message reports the byte found and its absolute address, Offset
                            // plus the in-chunk index: a mismatch at index 5 of the chunk starting
                            // at 8192 reports address 8197.
                            Job.message = PrileNia.Resources.Langs.check_blank_ng
                                + ResourceDecryptor.LoadString(994722465 ^ 994757445)
                                + PrileNia.Resources.Langs.chip
                                + ResourceDecryptor.LoadString(569067482 ^ -113728984 ^ -657232894)
                                + ReadBuffer[mismatch].ToString(ResourceDecryptor.LoadString(-324242588 ^ -324246682))
                                + ResourceDecryptor.LoadString(-1438502636 ^ -1438467858)
                                + (Offset + mismatch).ToString(ResourceDecryptor.LoadString(-1802567377 ^ -1802563943));
                            PrileNia.Resources.UIInfo.Instance.NoteAddLineString(Job.message);
                            // Offset is not advanced on a mismatch, so after the loop it still
                            // marks the start of the failing chunk.
                            break;
                        }

                        Offset += read;
                        // The 64-bit product keeps Offset * 100 from overflowing on large chips;
                        // with an end of 10000 and Offset 8192, Percent is 81.
                        Percent = (int)(Offset * 100L / PrileNia.Resources.UIInfo.Instance.ChipSize);
                        // Progress is pushed only when it rises, so the UI sees at most one update
                        // per whole percent; the caller's starting LastPercent sets the floor
                        // below which nothing is shown.
                        if (Percent > LastPercent)
                        {
                            PrileNia.Resources.UIInfo.Instance.ProgressValue = Percent;
                            LastPercent = Percent;
                        }
                    }
                    else
                    {
                        // A failed read is logged and ends the loop with Offset left at the chunk
                        // that could not be read.
                        Job.message = PrileNia.Resources.Langs.read_data_fail
                            + ResourceDecryptor.LoadString(unchecked(-(-1785710936)) ^ 1785718970);
                        PrileNia.Resources.UIInfo.Instance.NoteAddLineString(Job.message);
                        Job.succeeded = false;
                        break;
                    }
                }

                // The ping also runs when the loop ended through break while Stop was raised,
                // since only the flag is tested here.
                if (PrileNia.Resources.BurnPara.Instance.Stop)
                    Job.primaryPort.TryPingDevice();
            }
        }

        /// <summary>
        /// Same blank check as BlankCheckLoopOne, but reading the I2C EEPROM through
        /// Job.secondaryPort with the ReadI2cEeprom command; its public fields are the loop state
        /// the caller seeds before Run.
        /// </summary>
        private sealed class BlankCheckLoopTwo
        {
            /// <summary>
            /// Length of the current chunk, recomputed on each pass; it equals ChunkBuffer.Length
            /// except on the last, shorter chunk.
            /// </summary>
            public int read;
            /// <summary>
            /// Expected content of a blank chip; it must be non-empty, or Offset never advances and
            /// the loop runs until Stop is set.
            /// </summary>
            public byte[] ChunkBuffer;
            /// <summary>
            /// Next address to read; after Run it shows how far the check got.
            /// </summary>
            public long Offset;
            /// <summary>
            /// Should be at least ChunkBuffer.Length bytes, the largest value read can take.
            /// </summary>
            public byte[] ReadBuffer;
            public int Percent;
            public int LastPercent;
            /// <summary>
            /// Supplies secondaryPort and takes the result: Run only clears succeeded and sets
            /// message, never sets succeeded to true.
            /// </summary>
            public BlankCheckJob Job;

            internal void Run()
            {
                while (Offset < PrileNia.Resources.UIInfo.Instance.ChipSize && !PrileNia.Resources.BurnPara.Instance.Stop)
                {
                    read = ChunkBuffer.Length;
                    if (Offset + read > PrileNia.Resources.UIInfo.Instance.ChipSize)
                        read = (int)(PrileNia.Resources.UIInfo.Instance.ChipSize - Offset);

                    // Same chunked read as the flash loop, with the ReadI2cEeprom command in place
                    // of ReadFlash.
                    if (Job.secondaryPort.TrySendWithRetry(UsbFlashProgrammer.AddressCommand.ReadI2cEeprom,
                        (uint)Offset, ReadBuffer, (uint)read, 2000))
                    {
                        int mismatch = CompareBytesFrom(ref ChunkBuffer, ref ReadBuffer, 0, read);
                        if (mismatch >= 0)
                        {
                            Job.succeeded = false;
                            // Built the same way as in BlankCheckLoopOne: the byte found, then
                            // Offset plus the in-chunk index as its address.
                            Job.message = PrileNia.Resources.Langs.check_blank_ng
                                + ResourceDecryptor.LoadString(unchecked(-1006534657 - -990649699) ^ -15919994)
                                + PrileNia.Resources.Langs.chip
                                + ResourceDecryptor.LoadString(-689266788 ^ -689301908)
                                + ReadBuffer[mismatch].ToString(ResourceDecryptor.LoadString(-1854600596 ^ -568796539 ^ 1332592875))
                                + ResourceDecryptor.LoadString(-1181964359 >> 2 ^ -295460844)
                                + (Offset + mismatch).ToString(ResourceDecryptor.LoadString(1190437848 ^ -705924065 ^ -1827088271));
                            PrileNia.Resources.UIInfo.Instance.NoteAddLineString(Job.message);
                            break;
                        }

                        Offset += read;
                        Percent = (int)(Offset * 100L / PrileNia.Resources.UIInfo.Instance.ChipSize);
                        if (Percent > LastPercent)
                        {
                            PrileNia.Resources.UIInfo.Instance.ProgressValue = Percent;
                            LastPercent = Percent;
                        }
                    }
                    else
                    {
                        Job.message = PrileNia.Resources.Langs.read_data_fail
                            + ResourceDecryptor.LoadString(unchecked(-(807198750)) ^ -807191040);
                        PrileNia.Resources.UIInfo.Instance.NoteAddLineString(Job.message);
                        Job.succeeded = false;
                        break;
                    }
                }

                // Pings through the same port the loop used.
                if (PrileNia.Resources.BurnPara.Instance.Stop)
                    Job.secondaryPort.TryPingDevice();
            }
        }

        /// <summary>
        /// Same blank check as BlankCheckLoopOne, but reading the SPI EEPROM through Job.session
        /// with the ReadSpiEeprom command.
        /// </summary>
        private sealed class BlankCheckLoopThree
        {
            public int read;
            public byte[] ChunkBuffer;
            public long Offset;
            public byte[] ReadBuffer;
            public int Percent;
            public int LastPercent;
            public BlankCheckJob Job;

            internal void Run()
            {
                while (Offset < PrileNia.Resources.UIInfo.Instance.ChipSize && !PrileNia.Resources.BurnPara.Instance.Stop)
                {
                    read = ChunkBuffer.Length;
                    if (Offset + read > PrileNia.Resources.UIInfo.Instance.ChipSize)
                        read = (int)(PrileNia.Resources.UIInfo.Instance.ChipSize - Offset);

                    // Each chunk goes through Job.session; a false result ends the check as a read
                    // failure.
                    if (Job.session.TrySendWithRetry(UsbFlashProgrammer.AddressCommand.ReadSpiEeprom,
                        (uint)Offset, ReadBuffer, (uint)read, 2000))
                    {
                        int mismatch = CompareBytesFrom(ref ChunkBuffer, ref ReadBuffer, 0, read);
                        if (mismatch >= 0)
                        {
                            Job.succeeded = false;
                            Job.message = PrileNia.Resources.Langs.check_blank_ng
                                + ResourceDecryptor.LoadString(796418503 ^ 796452899)
                                + PrileNia.Resources.Langs.chip
                                + ResourceDecryptor.LoadString(-464039624 ^ -464004920)
                                + ReadBuffer[mismatch].ToString(ResourceDecryptor.LoadString(unchecked(-1775327603 - 837083439) ^ 1682560348))
                                + ResourceDecryptor.LoadString(unchecked(-272940524 + -1841268864) ^ -2114244498)
                                + (Offset + mismatch).ToString(ResourceDecryptor.LoadString(-1250442747 ^ -1250439757));
                            PrileNia.Resources.UIInfo.Instance.NoteAddLineString(Job.message);
                            break;
                        }

                        Offset += read;
                        Percent = (int)(Offset * 100L / PrileNia.Resources.UIInfo.Instance.ChipSize);
                        if (Percent > LastPercent)
                        {
                            PrileNia.Resources.UIInfo.Instance.ProgressValue = Percent;
                            LastPercent = Percent;
                        }
                    }
                    else
                    {
                        Job.message = PrileNia.Resources.Langs.read_data_fail
                            + ResourceDecryptor.LoadString(~-826153385 ^ 826161226);
                        PrileNia.Resources.UIInfo.Instance.NoteAddLineString(Job.message);
                        Job.succeeded = false;
                        break;
                    }
                }

                // Pings through Job.session, the port this loop read from.
                if (PrileNia.Resources.BurnPara.Instance.Stop)
                    Job.session.TryPingDevice();
            }
        }

        /// <summary>
        /// State shared between a read job and its caller. Each job uses only one of FlashPort, I2cPort
        /// or SpiPort, and Output must be open for writing before the job starts.
        /// </summary>
        private sealed class ReadSession
        {
            /// <summary>
            /// Set just before each write, so it stays false only when no chunk was read
            /// successfully, and it is already true if the first write throws.
            /// </summary>
            public bool HasWritten;
            /// <summary>
            /// Filled only when a read fails; a stop request leaves it unchanged.
            /// </summary>
            public string ErrorText;
            /// <summary>
            /// The jobs only ever clear this flag, so it keeps whatever value the caller set unless
            /// a read fails.
            /// </summary>
            public bool Succeeded;
            public FlashProgrammer FlashPort;
            /// <summary>
            /// The jobs flush but never close this stream, so disposing it is left to the caller.
            /// </summary>
            public FileStream Output;
            public I2cEepromProgrammer I2cPort;
            public SpiEepromProgrammer SpiPort;
        }

        /// <summary>
        /// Copies the flash range through Context.FlashPort into Context.Output, using one buffer
        /// as both the read target and the write source for each chunk.
        /// </summary>
        private sealed class PrimaryReadJob
        {
            public int read;
            public byte[] ChunkBuffer;
            public long Offset;
            public int Percent;
            public int LastPercent;
            public ReadSession Context;

            internal async Task StartAsync()
            {
                while (Offset < PrileNia.Resources.UIInfo.Instance.ChipSize && !PrileNia.Resources.BurnPara.Instance.Stop)
                {
                    read = ChunkBuffer.Length;
                    if (Offset + read > PrileNia.Resources.UIInfo.Instance.ChipSize)
                        read = (int)(PrileNia.Resources.UIInfo.Instance.ChipSize - Offset);

                    // A failed read may leave partial data in ChunkBuffer, but the else branch
                    // writes nothing, so such data never reaches the file.
                    if (Context.FlashPort.TrySendWithRetry(UsbFlashProgrammer.AddressCommand.ReadFlash,
                        (uint)Offset, ChunkBuffer, (uint)read, 2000))
                    {
                        Context.HasWritten = true;
                        // Only read bytes are written, so a short last chunk does not append stale
                        // bytes left in the buffer by the earlier, full chunk.
                        Context.Output.Write(ChunkBuffer, 0, read);
                        Offset += read;

                        Percent = (int)(Offset * 100L / PrileNia.Resources.UIInfo.Instance.ChipSize);
                        if (Percent > LastPercent)
                        {
                            PrileNia.Resources.UIInfo.Instance.ProgressValue = Percent;
                            LastPercent = Percent;
                        }
                    }
                    else
                    {
                        Context.ErrorText = PrileNia.Resources.Langs.read_data_fail
                            + ResourceDecryptor.LoadString(unchecked(-1493173207 - -2147269611) ^ 654088694);
                        PrileNia.Resources.UIInfo.Instance.NoteAddLineString(Context.ErrorText);
                        Context.Succeeded = false;
                        break;
                    }
                }

                // Flush runs on every way out of the loop (end of range, stop or failed read), so
                // the file always holds the bytes read so far, a prefix of the range starting at
                // the caller's first Offset.
                Context.Output.Flush();

                // The ping uses FlashPort, the same port this job read from.
                if (PrileNia.Resources.BurnPara.Instance.Stop)
                    Context.FlashPort.TryPingDevice();
            }
        }

        /// <summary>
        /// Same read loop as PrimaryReadJob, reading the I2C EEPROM through Context.I2cPort.
        /// </summary>
        private sealed class SecondaryReadJob
        {
            public int read;
            public byte[] ChunkBuffer;
            public long Offset;
            public int Percent;
            public int LastPercent;
            public ReadSession Context;

            internal async Task StartAsync()
            {
                while (Offset < PrileNia.Resources.UIInfo.Instance.ChipSize && !PrileNia.Resources.BurnPara.Instance.Stop)
                {
                    read = ChunkBuffer.Length;
                    if (Offset + read > PrileNia.Resources.UIInfo.Instance.ChipSize)
                        read = (int)(PrileNia.Resources.UIInfo.Instance.ChipSize - Offset);

                    // Reads through Context.I2cPort with ReadI2cEeprom; the rest of the chunk
                    // handling matches PrimaryReadJob.
                    if (Context.I2cPort.TrySendWithRetry(UsbFlashProgrammer.AddressCommand.ReadI2cEeprom,
                        (uint)Offset, ChunkBuffer, (uint)read, 2000))
                    {
                        Context.HasWritten = true;
                        // Writes only the read bytes that arrived, so the file length grows by
                        // exactly the chunk size each pass.
                        Context.Output.Write(ChunkBuffer, 0, read);
                        Offset += read;

                        Percent = (int)(Offset * 100L / PrileNia.Resources.UIInfo.Instance.ChipSize);
                        if (Percent > LastPercent)
                        {
                            PrileNia.Resources.UIInfo.Instance.ProgressValue = Percent;
                            LastPercent = Percent;
                        }
                    }
                    else
                    {
                        Context.ErrorText = PrileNia.Resources.Langs.read_data_fail
                            + ResourceDecryptor.LoadString(-353979580 ^ 2037036747 ^ -1819532179);
                        PrileNia.Resources.UIInfo.Instance.NoteAddLineString(Context.ErrorText);
                        Context.Succeeded = false;
                        break;
                    }
                }

                // Flushed on every exit, leaving a partial file when the loop stopped early.
                Context.Output.Flush();

                if (PrileNia.Resources.BurnPara.Instance.Stop)
                    Context.I2cPort.TryPingDevice();
            }
        }

        /// <summary>
        /// Same read loop as PrimaryReadJob, reading the SPI EEPROM through Context.SpiPort.
        /// </summary>
        private sealed class TertiaryReadJob
        {
            public int read;
            public byte[] ChunkBuffer;
            public long Offset;
            public int Percent;
            public int LastPercent;
            public ReadSession Context;

            internal async Task StartAsync()
            {
                while (Offset < PrileNia.Resources.UIInfo.Instance.ChipSize && !PrileNia.Resources.BurnPara.Instance.Stop)
                {
                    read = ChunkBuffer.Length;
                    if (Offset + read > PrileNia.Resources.UIInfo.Instance.ChipSize)
                        read = (int)(PrileNia.Resources.UIInfo.Instance.ChipSize - Offset);

                    // Reads through Context.SpiPort with ReadSpiEeprom; a false result ends the
                    // job as a read failure.
                    if (Context.SpiPort.TrySendWithRetry(UsbFlashProgrammer.AddressCommand.ReadSpiEeprom,
                        (uint)Offset, ChunkBuffer, (uint)read, 2000))
                    {
                        Context.HasWritten = true;
                        // Writes only the first read bytes, so the last, shorter chunk adds no
                        // leftover data.
                        Context.Output.Write(ChunkBuffer, 0, read);
                        Offset += read;

                        Percent = (int)(Offset * 100L / PrileNia.Resources.UIInfo.Instance.ChipSize);
                        if (Percent > LastPercent)
                        {
                            PrileNia.Resources.UIInfo.Instance.ProgressValue = Percent;
                            LastPercent = Percent;
                        }
                    }
                    else
                    {
                        Context.ErrorText = PrileNia.Resources.Langs.read_data_fail
                            + ResourceDecryptor.LoadString(unchecked(-678031025 + -981251822) ^ -1659274365);
                        PrileNia.Resources.UIInfo.Instance.NoteAddLineString(Context.ErrorText);
                        Context.Succeeded = false;
                        break;
                    }
                }

                // Flushed whether the loop finished, was stopped or failed, so every chunk read so
                // far is in the file.
                Context.Output.Flush();

                if (PrileNia.Resources.BurnPara.Instance.Stop)
                    Context.SpiPort.TryPingDevice();
            }
        }

        /// <summary>
        /// Holds the output stream and the three programmer handles for the loop state in
        /// FlashWriteContext.
        /// </summary>
        private sealed class WriteSession
        {
            /// <summary>
            /// Result flag for the write loop; as with ReadSession, the caller sets it before the
            /// loop starts.
            /// </summary>
            public bool Succeeded;
            /// <summary>
            /// Stream for the write loop; as in ReadSession, ownership of closing it stays with the
            /// caller.
            /// </summary>
            public FileStream Output;
            public FlashProgrammer FlashPort;
            public I2cEepromProgrammer I2cPort;
            public SpiEepromProgrammer SpiPort;
        }

        private sealed partial class FlashWriteContext
        {
            /// <summary>
            /// Current chunk length, ChunkBuffer.Length except when cut at ChipSize for the last
            /// chunk.
            /// </summary>
            public int read;
            /// <summary>
            /// Per-chunk buffer; it must be non-empty for Offset to advance, as in the other loops.
            /// </summary>
            public byte[] ChunkBuffer;
            /// <summary>
            /// Next address in the range; the loop state runs from here up to ChipSize.
            /// </summary>
            public long Offset;
            public int Percent;
            /// <summary>
            /// Last percentage pushed to ProgressValue, so progress is reported only when it rises.
            /// </summary>
            public int LastPercent;
            /// <summary>
            /// Shared session that supplies the stream, the port and the result flag for this loop
            /// state.
            /// </summary>
            public WriteSession Context;
        }
    }
}

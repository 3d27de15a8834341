/*
 * Streams a file to a programmer device in buffer-sized chunks and reads chip contents back to
 * compare against that file, with one loop per bus. Each write context reads up to a buffer's
 * worth from Output, sends it through the flash, I2C or SPI port, advances Offset and pushes a
 * rising percentage to the UI. The verify states read the same span from the source file and from
 * the chip, and stop at the first chunk that holds a differing byte or fails to read. Every loop
 * also ends as soon as BurnPara.Instance.Stop turns true. The buffer and Context or Session or Job
 * fields are used without checks, so they must be set before the loop method runs.
 */
using Flashing;
using I2cEeprom;
using PrileNia.Resources;
using Localization;
using SpiEeprom;
using System.IO;
using System.Threading.Tasks;
using UsbSupport;

namespace BinVerification
{
    static partial class Verifier
    {
        private sealed partial class FlashWriteContext
        {
            /// <summary>
            /// Sends Output from the current Offset until the end, a stop request or a failed send.
            /// A failed send leaves Context.Succeeded false and breaks out of the loop.
            /// WaitUntilReady then runs however the loop ended.
            /// </summary>
            internal async Task SendFileAsync()
            {
                while (Offset < Context.Output.Length && !BurnPara.Instance.Stop)
                {
                    // Asks for a full buffer unless fewer bytes remain. With a 256-byte buffer and
                    // a 1000-byte output, the fourth pass asks for 1000 - 768 = 232 bytes.
                    read = ChunkBuffer.Length;
                    if (Offset + read > Context.Output.Length)
                    {
                        read = (int)(Context.Output.Length - Offset);
                    }
                    // Read may return fewer bytes than were asked for, so only the returned count
                    // is sent and added to Offset.
                    read = Context.Output.Read(ChunkBuffer, 0, read);
                    Context.Succeeded = Context.FlashPort.TrySendWithTimeout(ChunkBuffer, read, 1000);
                    if (!Context.Succeeded)
                    {
                        break;
                    }

                    Offset += read;
                    // Offset is a long, so Offset * 100 is computed in long arithmetic. In the
                    // 256/1000 example the passes report 25, 51, 76 and 100.
                    Percent = (int)((Offset * 100) / Context.Output.Length);
                    // Only an increase is pushed to the UI, so progress changes at most once per
                    // whole percent.
                    if (Percent > LastPercent)
                    {
                        UIInfo.Instance.ProgressValue = Percent;
                        LastPercent = Percent;
                    }
                }
                // Also runs after a stop or a failed send, giving the port up to 2000 ms.
                Context.FlashPort.WaitUntilReady(2000);
            }
        }

        /// <summary>
        /// Same loop as the flash context, but it sends through I2cPort with a 2000 ms timeout.
        /// </summary>
        private sealed class I2cWriteContext
        {
            /// <summary>
            /// read holds the size of the last chunk, Offset the bytes already sent from
            /// Session.Output, and LastPercent the last value shown. Buffer's length sets the chunk
            /// size.
            /// </summary>
            public int read;
            public byte[] Buffer;
            public long Offset;
            public int Percent;
            public int LastPercent;
            public WriteSession Session;

            internal async Task SendFileAsync()
            {
                while (Offset < Session.Output.Length && !BurnPara.Instance.Stop)
                {
                    read = Buffer.Length;
                    if (Offset + read > Session.Output.Length)
                    {
                        read = (int)(Session.Output.Length - Offset);
                    }
                    read = Session.Output.Read(Buffer, 0, read);
                    // Succeeded carries the outcome of the latest send back to Session. A false
                    // value ends the loop with Offset still at the failed chunk.
                    Session.Succeeded = Session.I2cPort.TrySendWithTimeout(Buffer, read, 2000);
                    if (!Session.Succeeded)
                    {
                        break;
                    }

                    Offset += read;
                    Percent = (int)((Offset * 100) / Session.Output.Length);
                    if (Percent > LastPercent)
                    {
                        UIInfo.Instance.ProgressValue = Percent;
                        LastPercent = Percent;
                    }
                }
                // Waits on the I2C port after every exit from the loop, including a stop.
                Session.I2cPort.WaitUntilReady(2000);
            }
        }

        /// <summary>
        /// Same loop again, but it sends through SpiPort.
        /// </summary>
        private sealed class SpiWriteContext
        {
            /// <summary>
            /// These fields mirror the I2C context: Buffer's length is the chunk size, and Offset
            /// counts the bytes already handed to SpiPort.
            /// </summary>
            public int read;
            public byte[] Buffer;
            public long Offset;
            public int Percent;
            public int LastPercent;
            public WriteSession Session;

            internal async Task SendFileAsync()
            {
                while (Offset < Session.Output.Length && !BurnPara.Instance.Stop)
                {
                    read = Buffer.Length;
                    if (Offset + read > Session.Output.Length)
                    {
                        read = (int)(Session.Output.Length - Offset);
                    }
                    read = Session.Output.Read(Buffer, 0, read);
                    // Uses the same 2000 ms send timeout as the I2C loop and the same break on
                    // failure.
                    Session.Succeeded = Session.SpiPort.TrySendWithTimeout(Buffer, read, 2000);
                    if (!Session.Succeeded)
                    {
                        break;
                    }

                    Offset += read;
                    Percent = (int)((Offset * 100) / Session.Output.Length);
                    if (Percent > LastPercent)
                    {
                        UIInfo.Instance.ProgressValue = Percent;
                        LastPercent = Percent;
                    }
                }
                // Waits on the SPI port after every exit from the loop.
                Session.SpiPort.WaitUntilReady(2000);
            }
        }

        /// <summary>
        /// Shared by the verify states. Source is the file that the chip is checked against, and
        /// Succeeded and ErrorMessage carry the outcome. The flash loop reads through Drive and the
        /// I2C loop through AuxDrive.
        /// </summary>
        private sealed class VerifyJob
        {
            public bool Succeeded;
            public string ErrorMessage;
            public FileStream Source;
            public FlashProgrammer Drive;
            public I2cEepromProgrammer AuxDrive;
            public SpiEepromProgrammer SpiDrive;
        }

        private sealed class FlashVerifyState
        {
            public int read;
            public byte[] Buffer;
            public long Offset;
            public byte[] CompareBuffer;
            public int Percent;
            public int LastPercent;
            public VerifyJob Job;

            /// <summary>
            /// Compares Source with flash contents chunk by chunk from Offset. The chip is read at
            /// the same address as the file offset, so the two buffers line up byte for byte.
            /// </summary>
            internal async Task VerifyFileAsync()
            {
                while (Offset < Job.Source.Length && !BurnPara.Instance.Stop)
                {
                    read = Buffer.Length;
                    if (Offset + read > Job.Source.Length)
                    {
                        read = (int)(Job.Source.Length - Offset);
                    }
                    read = Job.Source.Read(Buffer, 0, read);
                    // Requests read bytes of flash at address Offset into CompareBuffer. The file
                    // chunk stays in Buffer for the comparison.
                    if (Job.Drive.TrySendWithRetry(UsbFlashProgrammer.AddressCommand.FlashRead, (uint)Offset, CompareBuffer, (uint)read, 2000))
                    {
                        // A non-negative result is treated as the index of a differing byte within
                        // this chunk, and a negative one means the chunk matched.
                        int idx = CompareBytesFrom(ref Buffer, ref CompareBuffer, 0, read);
                        if (idx >= 0)
                        {
                            Job.Succeeded = false;
                            // Joins localized texts and resource-loaded pieces with the file byte,
                            // the chip byte and the chip address Offset + idx, each formatted by a
                            // resource-loaded format string. For example, a mismatch at idx 5 in
                            // the chunk at Offset 512 reports address 517.
                            Job.ErrorMessage = Langs.verify_ng
                                + ResourceDecryptor.LoadString(unchecked(-1158809876 + -1054855268) ^ 2081337196)
                                + Langs.file
                                + ResourceDecryptor.LoadString(unchecked(1769148973 + 1619025755) ^ -906758024)
                                + Buffer[idx].ToString(ResourceDecryptor.LoadString(45693035 << 6 ^ -1370617150))
                                + ResourceDecryptor.LoadString(-1727909401 ^ -1727873573)
                                + Langs.chip
                                + ResourceDecryptor.LoadString(-1895450549 ^ -1895484997)
                                + CompareBuffer[idx].ToString(ResourceDecryptor.LoadString(unchecked(-1775327603 - 837083439) ^ 1682560348))
                                + ResourceDecryptor.LoadString(~1013632088 ^ -1013597603)
                                + (Offset + idx).ToString(ResourceDecryptor.LoadString(unchecked(-(-58892890)) ^ 58895852));
                            UIInfo.Instance.NoteAddLineString(Job.ErrorMessage);
                            break;
                        }

                        // Offset advances only after a matching chunk, so on a break it still
                        // points at the chunk that failed.
                        Offset += read;
                        Percent = (int)((Offset * 100) / Job.Source.Length);
                        if (Percent > LastPercent)
                        {
                            UIInfo.Instance.ProgressValue = Percent;
                            LastPercent = Percent;
                        }
                    }
                    else
                    {
                        // A failed read ends the loop without comparing anything, and this method
                        // only ever sets Succeeded to false.
                        Job.ErrorMessage = Langs.read_data_fail + ResourceDecryptor.LoadString(-1843188813 >> 4 ^ -115207335);
                        UIInfo.Instance.NoteAddLineString(Job.ErrorMessage);
                        Job.Succeeded = false;
                        break;
                    }
                }
                // After a stop request the device is pinged, even if a mismatch or a read failure
                // had already ended the loop.
                if (BurnPara.Instance.Stop)
                {
                    Job.Drive.TryPingDevice();
                }
            }
        }

        /// <summary>
        /// Same check as FlashVerifyState, but it reads back through AuxDrive with EepromRead.
        /// </summary>
        private sealed class I2cVerifyState
        {
            public int read;
            public byte[] Buffer;
            public long Offset;
            public byte[] CompareBuffer;
            public int Percent;
            public int LastPercent;
            public VerifyJob Job;

            internal async Task VerifyFileAsync()
            {
                while (Offset < Job.Source.Length && !BurnPara.Instance.Stop)
                {
                    read = Buffer.Length;
                    if (Offset + read > Job.Source.Length)
                    {
                        read = (int)(Job.Source.Length - Offset);
                    }
                    read = Job.Source.Read(Buffer, 0, read);
                    // Uses the same address scheme as the flash check: Offset, cast to uint,
                    // becomes the EEPROM read address.
                    if (Job.AuxDrive.TrySendWithRetry(UsbFlashProgrammer.AddressCommand.EepromRead, (uint)Offset, CompareBuffer, (uint)read, 2000))
                    {
                        // The mismatch index also selects the file byte and chip byte that are
                        // reported, and it is added to Offset for the address.
                        int idx = CompareBytesFrom(ref Buffer, ref CompareBuffer, 0, read);
                        if (idx >= 0)
                        {
                            Job.Succeeded = false;
                            Job.ErrorMessage = Langs.verify_ng
                                + ResourceDecryptor.LoadString(-45802091 ^ -45772335)
                                + Langs.file
                                + ResourceDecryptor.LoadString(unchecked(-1493173207 - -2147269611) ^ 654062052)
                                + Buffer[idx].ToString(ResourceDecryptor.LoadString(-1613032079 >> 2 ^ -403253922))
                                + ResourceDecryptor.LoadString(963667126 ^ 963700874)
                                + Langs.chip
                                + ResourceDecryptor.LoadString(1233770837 ^ 1233735845)
                                + CompareBuffer[idx].ToString(ResourceDecryptor.LoadString(-1839021762 ^ -1839017668))
                                + ResourceDecryptor.LoadString(-1371482489 ^ -1371512963)
                                + (Offset + idx).ToString(ResourceDecryptor.LoadString(-689266788 ^ -689270742));
                            UIInfo.Instance.NoteAddLineString(Job.ErrorMessage);
                            break;
                        }

                        Offset += read;
                        Percent = (int)((Offset * 100) / Job.Source.Length);
                        if (Percent > LastPercent)
                        {
                            UIInfo.Instance.ProgressValue = Percent;
                            LastPercent = Percent;
                        }
                    }
                    else
                    {
                        // As in the flash check, the read failure is shown in the UI's notes
                        // before the loop ends.
                        Job.ErrorMessage = Langs.read_data_fail + ResourceDecryptor.LoadString(-184040408 >> 5 ^ -5759037);
                        UIInfo.Instance.NoteAddLineString(Job.ErrorMessage);
                        Job.Succeeded = false;
                        break;
                    }
                }
                // After a stop, the device is pinged through AuxDrive rather than Drive.
                if (BurnPara.Instance.Stop)
                {
                    Job.AuxDrive.TryPingDevice();
                }
            }
        }

        private sealed partial class SpiVerifyState
        {
            /// <summary>
            /// These fields repeat the other verify states: Buffer's length sets the chunk size,
            /// and Job supplies the source file and the outcome fields.
            /// </summary>
            public int read;
            public byte[] Buffer;
            public long Offset;
            public byte[] CompareBuffer;
            public int Percent;
            public int LastPercent;
            public VerifyJob Job;
        }
    }
}

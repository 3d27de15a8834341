/*
 * Writes the loaded binary file to the attached chip through one of three programmer paths, chosen
 * by whether the selected chip is a flash part, an I2C EEPROM or an SPI EEPROM. Each path powers
 * on its port and sends setup commands. It then logs the file and address details, points the
 * device at the chip base address and runs a background transfer object over the file data from
 * the file base address. A shared BurnContext carries the ports, the open file stream and the
 * IsChunkAccepted result between the workflow and the transfer objects. The finally block reports
 * the outcome to the device, releases every opened port and the file, and restores the shared UI
 * and BurnPara state.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DialogHelpers;
using Flashing;
using I2cEeprom;
using PrileNia.Resources;
using Localization;
using ChipProgramming;
using SpiEeprom;
using UsbSupport;

namespace BinaryBurnVerification
{
    internal partial class BurnWorkflow
    {
        /// <summary>
        /// Returns true only when a transfer ran and its byte count matched the data length after
        /// the file base address. Every early exit, error, empty range or failed check returns
        /// false. showRes controls only whether a result dialog is shown at the end; the note lines
        /// and sounds happen either way.
        /// </summary>
        public static async Task<bool> WriteAsync(bool showRes)
        {
            // Holds the port and stream references that the finally block inspects, so it exists
            // before any step that can fail.
            BurnContext context = new BurnContext();
            // allWritten means the byte count matched, completed means a transfer finished without
            // an exception, and started means the write actually began; the finally block uses all
            // three to pick device flags, sounds and messages.
            bool allWritten = false;
            bool completed = false;
            bool started = false;
            // Starts as accepted, so a setup step or transfer has to clear it to signal failure.
            context.IsChunkAccepted = true;
            // Stays empty unless the catch block stores an exception message; a non-empty value
            // triggers the error dialog after cleanup.
            string errorMessage = "";
            // With no file path loaded, the method warns and returns before the try block, so no
            // cleanup or state reset runs.
            if (UIInfo.Instance.BinPath.Length <= 0)
            {
                SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                await MessageDialogs.ShowMessageAsync(Langs.pls_open_bin_file + ResourceDecryptor.LoadString(1340404402 ^ 1340396368), null, null);
                return false;
            }
            // A failed device or chip check also returns before any shared state is touched.
            if (!await ChipProgrammer.CheckDeviceAndChipAsync())
            {
                return false;
            }
            // Cleared so the null-conditional calls in the finally block skip any port that this
            // run never created.
            context.FlashPort = null;
            context.I2cPort = null;
            context.SpiPort = null;
            context.SourceStream = null;
            // Empties the note before this run writes lines into it; the note is appended to the
            // log at the end.
            UIInfo.Instance.NoteClear();
            try
            {
                // When validation fails nothing is opened and started stays false, so the method
                // runs only the generic cleanup and returns false.
                if (ValidateBurn(BurnPara.ProcessEnum.WRITE))
                {
                    // FileShare.ReadWrite lets other openers keep reading or writing the file
                    // while it is streamed here.
                    context.SourceStream = File.Open(UIInfo.Instance.BinPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                    ChipProgrammer.StartTimer();
                    BurnPara.Instance.Process = (byte)BurnPara.ProcessEnum.WRITE;
                    BurnPara.Instance.Stop = false;
                    // From here on the finally block sends a result flag to the device, writes
                    // result notes and stops the timer. If File.Open threw above, started stays
                    // false and only the generic cleanup runs.
                    started = true;
                    UIInfo.LogInsertTitle(Langs.write + ResourceDecryptor.LoadString(927825269 ^ 927806705) + Langs.professional);
                    UIInfo.Instance.ProgressValue = 0;
                    ChipProgrammer.BeginBusy();
                    // Exactly one branch runs. If no chip type flag is set, nothing is written,
                    // completed stays false and the method returns false after cleanup.
                    if (UIInfo.Instance.IsFlashChipType)
                    {
                        // Assigned to the context before powering on, so the finally block still
                        // resets and closes it when power-on fails.
                        context.FlashPort = new FlashProgrammer(true);
                        if (!await context.FlashPort.TryPowerOnAsync())
                        {
                            throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(-1564476090 ^ -1564484444));
                        }
                        // The reader shares the same context, so the port, the stream and
                        // IsChunkAccepted set here are what ReadChunksAsync works with.
                        ChunkReader reader = new ChunkReader();
                        reader.Context = context;
                        reader.Context.FlashPort.TrySetPrimaryFlag();
                        // Each setup result is stored in IsChunkAccepted. A false result aborts
                        // through an exception, which leads to the catch block and the
                        // secondary-flag branch of cleanup.
                        reader.Context.IsChunkAccepted = reader.Context.FlashPort.ProgramDevice();
                        if (!reader.Context.IsChunkAccepted)
                        {
                            throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(-1052518901 ^ -1052510231));
                        }
                        reader.Context.IsChunkAccepted = reader.Context.FlashPort.SendUiFlaggedCommand();
                        if (!reader.Context.IsChunkAccepted)
                        {
                            throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(unchecked(-678031025 + -981251822) ^ -1659252657));
                        }
                        // Logs the chip name and manufacturer, then the file path, then a line
                        // with the file length and both base addresses.
                        UIInfo.Instance.NoteAddLineString($"{Langs.write_start}{ResourceDecryptor.LoadString(-1340308933 ^ -1340341767)}{UIInfo.Instance.ChipName}{ResourceDecryptor.LoadString(1340404402 ^ 1340406528)}{UIInfo.Instance.ChipManufacturer}");
                        string text = UIInfo.Instance.BinPath ?? "";
                        UIInfo.Instance.NoteAddLineString(text);
                        text = $"{Langs.file_length}{ResourceDecryptor.LoadString(1271448785 ^ 1271418499)}{UIInfo.Instance.BinFileLength.ToString(ResourceDecryptor.LoadString(1233770837 ^ 1233770211))}{ResourceDecryptor.LoadString(-861180136 ^ -861176046)}{Langs.file_base_addr}{ResourceDecryptor.LoadString(-915330875 >> 4 ^ -57173794)}{BurnPara.Instance.FileBaseAddr.ToString(ResourceDecryptor.LoadString(-1371482489 ^ -1371481807))}{ResourceDecryptor.LoadString(934295053 ^ 934290951)}{Langs.chip_base_addr}{ResourceDecryptor.LoadString(unchecked(-436338850 + -1355224390) ^ -1791598518)}{BurnPara.Instance.ChipBaseAddr.ToString(ResourceDecryptor.LoadString(994722465 ^ 994725143))}";
                        UIInfo.Instance.NoteAddLineString(text);
                        // Points the device at the chip base address before any data moves. The
                        // file is read from FileBaseAddr but written starting at ChipBaseAddr.
                        reader.Context.FlashPort.TrySendAddressCommand(UsbFlashProgrammer.AddressCommand.FlashChip, BurnPara.Instance.ChipBaseAddr);
                        // Flash data moves in 4096-byte buffers, while the EEPROM paths size
                        // theirs from ChipProgrammer.MaxReadSize and MaxWriteSize.
                        reader.Buffer = new byte[4096];
                        reader.Percent = 0;
                        reader.LastPercent = 0;
                        reader.Position = BurnPara.Instance.FileBaseAddr;
                        reader.TotalBytes = 0L;
                        // Only the data after the file base address is written. For example, a
                        // 65536-byte file with FileBaseAddr 4096 gives Length 61440, and success
                        // later requires TotalBytes to equal exactly 61440.
                        reader.Length = reader.Context.SourceStream.Length - BurnPara.Instance.FileBaseAddr;
                        // A zero or negative length, such as a base address at or past the file
                        // end, skips the transfer. completed stays false, and the method returns
                        // false after cleanup.
                        if (reader.Length > 0)
                        {
                            // Seeks to the base address before the transfer, matching the Position
                            // set above.
                            reader.Context.SourceStream.Seek(BurnPara.Instance.FileBaseAddr, SeekOrigin.Begin);
                            // Runs the transfer on a thread-pool thread so the UI stays
                            // responsive; execution resumes here once it finishes.
                            await Task.Run(reader.ReadChunksAsync);
                            // A cleared IsChunkAccepted after the transfer is turned into an
                            // exception, which takes the failure path through catch and cleanup.
                            if (!reader.Context.IsChunkAccepted)
                            {
                                throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(-374092585 ^ -374126901));
                            }
                            // A shorter byte count still marks the run completed but leaves
                            // allWritten false, which leads to the failure sound and message.
                            if (reader.TotalBytes == reader.Length)
                            {
                                allWritten = true;
                            }
                            completed = true;
                            // Returning inside try still runs the finally block, so cleanup and
                            // result messages happen before the caller sees this value.
                            return allWritten;
                        }
                    }
                    else if (UIInfo.Instance.IsEeprom24ChipType)
                    {
                        // Same sequence as the flash path, with the I2C programmer and
                        // ChunkVerifier.VerifyChunksAsync doing the transfer.
                        context.I2cPort = new I2cEepromProgrammer();
                        if (!await context.I2cPort.TryPowerOnAsync())
                        {
                            throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(219438982 ^ 219446884));
                        }
                        ChunkVerifier verifier = new ChunkVerifier();
                        verifier.Context = context;
                        verifier.Context.I2cPort.TrySetPrimaryFlag();
                        // Here the setup steps are WriteChipInfo and ApplyProtectionSetting
                        // instead of ProgramDevice and SendUiFlaggedCommand.
                        verifier.Context.IsChunkAccepted = verifier.Context.I2cPort.WriteChipInfo();
                        if (!verifier.Context.IsChunkAccepted)
                        {
                            throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(unchecked(-706879656 - 128537238) ^ -835408608));
                        }
                        verifier.Context.IsChunkAccepted = verifier.Context.I2cPort.ApplyProtectionSetting();
                        if (!verifier.Context.IsChunkAccepted)
                        {
                            throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(unchecked(-1794573037 + 1899065036) ^ 104522225));
                        }
                        UIInfo.Instance.NoteAddLineString($"{Langs.write_start}{ResourceDecryptor.LoadString(-1117173219 ^ 1409161443 ^ -292040388)}{UIInfo.Instance.ChipName}{ResourceDecryptor.LoadString(-1564476090 ^ -1564478220)}{UIInfo.Instance.ChipManufacturer}");
                        string text = UIInfo.Instance.BinPath ?? "";
                        UIInfo.Instance.NoteAddLineString(text);
                        text = $"{Langs.file_length}{ResourceDecryptor.LoadString(2053564406 ^ 2053533092)}{UIInfo.Instance.BinFileLength.ToString(ResourceDecryptor.LoadString(-1699884399 ^ -1699881689))}{ResourceDecryptor.LoadString(unchecked(-(807198750)) ^ -807202840)}{Langs.file_base_addr}{ResourceDecryptor.LoadString(1012694057 ^ 1012725371)}{BurnPara.Instance.FileBaseAddr.ToString(ResourceDecryptor.LoadString(-678963479 ^ -678962849))}{ResourceDecryptor.LoadString(-1827114284 ^ -1827118370)}{Langs.chip_base_addr}{ResourceDecryptor.LoadString(-905875672 >> 6 ^ -14118930)}{BurnPara.Instance.ChipBaseAddr.ToString(ResourceDecryptor.LoadString(-1117173219 ^ 1409161443 ^ -292070072))}";
                        UIInfo.Instance.NoteAddLineString(text);
                        verifier.Context.I2cPort.TrySendAddressCommand(UsbFlashProgrammer.AddressCommand.I2cEeprom, BurnPara.Instance.ChipBaseAddr);
                        // The buffer size for this path comes from ChipProgrammer.MaxReadSize.
                        verifier.Buffer = new byte[ChipProgrammer.MaxReadSize];
                        verifier.Percent = 0;
                        verifier.LastPercent = 0;
                        verifier.Position = BurnPara.Instance.FileBaseAddr;
                        verifier.TotalBytes = 0L;
                        // Same length rule as the flash path: file length minus FileBaseAddr, and
                        // the transfer is skipped when the result is not positive.
                        verifier.Length = verifier.Context.SourceStream.Length - BurnPara.Instance.FileBaseAddr;
                        if (verifier.Length > 0)
                        {
                            verifier.Context.SourceStream.Seek(BurnPara.Instance.FileBaseAddr, SeekOrigin.Begin);
                            await Task.Run(verifier.VerifyChunksAsync);
                            if (!verifier.Context.IsChunkAccepted)
                            {
                                throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(854772915 ^ 854738607));
                            }
                            if (verifier.TotalBytes == verifier.Length)
                            {
                                allWritten = true;
                            }
                            completed = true;
                            return allWritten;
                        }
                    }
                    else if (UIInfo.Instance.IsSpiEepromChipType)
                    {
                        // The SPI path uses StreamSender, whose context property is Job and whose
                        // counters are Offset, BytesSent and TotalLength. Otherwise the steps
                        // match the I2C path.
                        context.SpiPort = new SpiEepromProgrammer();
                        if (!await context.SpiPort.TryPowerOnAsync())
                        {
                            throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(-47029932 ^ -47038282));
                        }
                        StreamSender sender = new StreamSender();
                        sender.Job = context;
                        sender.Job.SpiPort.TrySetPrimaryFlag();
                        sender.Job.IsChunkAccepted = sender.Job.SpiPort.WriteChipInfo();
                        if (!sender.Job.IsChunkAccepted)
                        {
                            throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(-1181964359 >> 2 ^ -295499764));
                        }
                        sender.Job.IsChunkAccepted = sender.Job.SpiPort.ApplyProtectionSetting();
                        if (!sender.Job.IsChunkAccepted)
                        {
                            throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(-374092585 ^ -374126855));
                        }
                        UIInfo.Instance.NoteAddLineString($"{Langs.write_start}{ResourceDecryptor.LoadString(2053564406 ^ 2053530676)}{UIInfo.Instance.ChipName}{ResourceDecryptor.LoadString(854772915 ^ 854770945)}{UIInfo.Instance.ChipManufacturer}");
                        string text = UIInfo.Instance.BinPath ?? "";
                        UIInfo.Instance.NoteAddLineString(text);
                        text = $"{Langs.file_length}{ResourceDecryptor.LoadString(-184040408 >> 5 ^ -5720973)}{UIInfo.Instance.BinFileLength.ToString(ResourceDecryptor.LoadString(1354361084 ^ 1354360650))}{ResourceDecryptor.LoadString(-1032619251 ^ -1032623353)}{Langs.file_base_addr}{ResourceDecryptor.LoadString(-231534935 ^ -1018888277 ^ 829913936)}{BurnPara.Instance.FileBaseAddr.ToString(ResourceDecryptor.LoadString(-2089129237 >> 6 ^ -32643555))}{ResourceDecryptor.LoadString(-2106807245 ^ -2106803143)}{Langs.chip_base_addr}{ResourceDecryptor.LoadString(-1613032079 >> 2 ^ -403288306)}{BurnPara.Instance.ChipBaseAddr.ToString(ResourceDecryptor.LoadString(1354361084 ^ 1354360650))}";
                        UIInfo.Instance.NoteAddLineString(text);
                        sender.Job.SpiPort.TrySendAddressCommand(UsbFlashProgrammer.AddressCommand.SpiEeprom, BurnPara.Instance.ChipBaseAddr);
                        // The buffer size for this path comes from ChipProgrammer.MaxWriteSize.
                        sender.Buffer = new byte[ChipProgrammer.MaxWriteSize];
                        sender.Percent = 0;
                        sender.LastPercent = 0;
                        sender.Offset = BurnPara.Instance.FileBaseAddr;
                        sender.BytesSent = 0L;
                        sender.TotalLength = sender.Job.SourceStream.Length - BurnPara.Instance.FileBaseAddr;
                        if (sender.TotalLength > 0)
                        {
                            sender.Job.SourceStream.Seek(BurnPara.Instance.FileBaseAddr, SeekOrigin.Begin);
                            await Task.Run(sender.SendAsync);
                            if (!sender.Job.IsChunkAccepted)
                            {
                                throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(~-32190109 ^ 32220288));
                            }
                            // Success requires BytesSent to equal TotalLength exactly.
                            if (sender.BytesSent == sender.TotalLength)
                            {
                                allWritten = true;
                            }
                            completed = true;
                            return allWritten;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any setup or transfer failure ends here. It plays the error sound, adds the
                // message to the note and keeps the message for a dialog shown after the ports are
                // closed.
                SoundPlayer.Play(SoundPlayer.SoundType.Error);
                UIInfo.Instance.NoteAddLineString(ex.Message);
                errorMessage = ex.Message;
            }
            finally
            {
                // Device flags and closing commands are sent only once the write has started.
                if (started)
                {
                    // A manual stop takes priority over the result. Otherwise full success sends
                    // the tertiary flag, and anything else, including exceptions and short
                    // transfers, sends the secondary flag.
                    if (BurnPara.Instance.Stop)
                    {
                        context.FlashPort?.TrySetStopFlag();
                        context.I2cPort?.TrySetStopFlag();
                        context.SpiPort?.TrySetStopFlag();
                    }
                    else if (allWritten)
                    {
                        context.FlashPort?.TrySetTertiaryFlag();
                        context.I2cPort?.TrySetTertiaryFlag();
                        context.SpiPort?.TrySetTertiaryFlag();
                    }
                    else
                    {
                        context.FlashPort?.TrySetSecondaryFlag();
                        context.I2cPort?.TrySetSecondaryFlag();
                        context.SpiPort?.TrySetSecondaryFlag();
                    }
                    // After the flag, the flash port gets a mode command and the EEPROM ports get
                    // their lock bits.
                    context.FlashPort?.SendModeCommand();
                    context.I2cPort?.SendLockBits();
                    context.SpiPort?.SendLockBits();
                }
                // Every created port is reset and closed and the file stream is closed, whether or
                // not the write started. A port that failed to power on is still released.
                context.FlashPort?.ResetAndClose();
                context.I2cPort?.ResetAndClose();
                context.SpiPort?.ResetAndClose();
                context.SourceStream?.Close();
                // Progress is forced to 100 and the process state returns to NO on every exit that
                // reached the try block.
                UIInfo.Instance.ProgressValue = 100;
                BurnPara.Instance.Process = (byte)BurnPara.ProcessEnum.NO;
                ChipProgrammer.EndBusy();
                // The error dialog waits until the device is released and the busy state has
                // ended.
                if (errorMessage.Length > 0)
                {
                    await MessageDialogs.ShowMessageAsync(errorMessage, null, null);
                }
                // A stopped run gets a stop line. A completed run gets its result line and elapsed
                // time. Then the note is appended to the log.
                if (started)
                {
                    if (BurnPara.Instance.Stop)
                    {
                        UIInfo.Instance.NoteAddLineString(Langs.stop_manually);
                    }
                    if (completed)
                    {
                        if (allWritten)
                        {
                            SoundPlayer.Play(SoundPlayer.SoundType.Success);
                            UIInfo.Instance.NoteAddLineString(Langs.write_ok + ResourceDecryptor.LoadString(-231534935 ^ -1018888277 ^ 829946042));
                        }
                        else
                        {
                            SoundPlayer.Play(SoundPlayer.SoundType.Error);
                            UIInfo.Instance.NoteAddLineString(Langs.write_ng + ResourceDecryptor.LoadString(-1802567377 ^ -1802559283));
                        }
                        UIInfo.Instance.NoteAddString(ResourceDecryptor.LoadString(1255192707 ^ 1255158453) + ChipProgrammer.GetElapsedText());
                    }
                    ChipProgrammer.StopTimer();
                    UIInfo.LogAppendContent(UIInfo.Instance.Note, true);
                    // The result dialog appears only for completed runs when showRes is true and
                    // the user did not stop; a stopped run gets only the note line.
                    if ((completed & showRes) && !BurnPara.Instance.Stop)
                    {
                        if (allWritten)
                        {
                            await MessageDialogs.ShowMessageAsync(Langs.write_ok + ResourceDecryptor.LoadString(-1854600596 ^ -568796539 ^ 1332605195), null, null);
                        }
                        else
                        {
                            await MessageDialogs.ShowMessageAsync(Langs.write_ng + ResourceDecryptor.LoadString(unchecked(-1738414805 - -375393201) ^ -1363029698), null, null);
                        }
                    }
                }
                // Leaves Stop true after every run that reached the try block; it was cleared only
                // while this run was writing.
                BurnPara.Instance.Stop = true;
            }
            // Reached when no branch returned: validation failed, no chip type matched, the length
            // was not positive, or an exception was caught.
            return false;
        }
    }
}

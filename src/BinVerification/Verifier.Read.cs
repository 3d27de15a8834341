/*
 * Reads the full contents of the selected chip into a cache file, then lets the user save a copy.
 * ReadChipAsync checks the device and opens the cache file. It picks one of three programmer types
 * from UIInfo's chip-type flags, powers it on and sends setup commands. It then runs a read job on
 * a thread-pool task and judges success by the job's final Offset. A ReadSession carries the
 * ports, output stream and result flags between the method, the job and the finally block. The
 * finally block reports the outcome to the device, closes the ports and the file, restores
 * BurnPara state, and shows messages, sounds and the save prompt in a fixed order.
 */
using System;
using System.IO;
using System.Threading.Tasks;


namespace BinVerification
{
    internal static partial class Verifier
    {
        /// <summary>
        /// Returns true only when a job's final Offset equals ChipSize. It returns false on a
        /// failed device check, a cache file failure, no matching chip type, any caught exception
        /// or a short read. showRes controls only the read-failure dialog near the end of finally;
        /// the other messages appear regardless.
        /// </summary>
        public static async Task<bool> ReadChipAsync(bool showRes)
        {
            // Returns before any state is touched, so this case skips the finally block, the busy
            // state and the progress reset.
            if (!await ChipProgramming.ChipProgrammer.CheckDeviceAndChipAsync())
                return false;
            // Every port starts null, so finally can tell which programmer was opened by testing
            // each one; a call assigns at most one of the three.
            ReadSession info = new();
            info.Succeeded = false;
            // needShowRes becomes true only once the cache file is open. An exception before that
            // point, such as File.Open throwing, skips the device result flags and closing
            // commands in finally.
            bool needShowRes = false;
            info.ErrorText = "";
            // runFail becomes true only after a job's StartAsync returns without throwing. Finally
            // uses it to decide whether to play the result sound and write the OK or NG line and
            // the elapsed time.
            bool runFail = false;
            info.HasWritten = false;
            // A non-empty errStr makes finally show an error dialog after the hardware has been
            // released.
            string errStr = "";
            info.FlashPort = null;
            info.I2cPort = null;
            info.SpiPort = null;
            info.Output = null;
            // Clearing Note here means the log appended at the end of finally holds only this
            // read's lines.
            PrileNia.Resources.UIInfo.Instance.NoteClear();
            try
            {
                // FileMode.Create truncates any earlier cache contents. FileShare.ReadWrite lets
                // other code open the file while the job writes to it.
                if (PrileNia.Resources.FolderFile.CheckAndCreateFile(PrileNia.Resources.WriterPath.CacheReadFile, PrileNia.Resources.FolderFile.FileType.Binary))
                {
                    info.Output = File.Open(PrileNia.Resources.WriterPath.CacheReadFile, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                    ChipProgramming.ChipProgrammer.StartTimer();
                    // Process stays READ for the whole read; finally sets it back to NO.
                    PrileNia.Resources.BurnPara.Instance.Process = (byte)PrileNia.Resources.BurnPara.ProcessEnum.READ;
                    // Finally leaves Stop true at the end of every call, so it has to be cleared
                    // here before the job starts. Finally later reads it to tell a manual stop
                    // from a normal end.
                    PrileNia.Resources.BurnPara.Instance.Stop = false;
                    needShowRes = true;
                    PrileNia.Resources.UIInfo.LogInsertTitle(PrileNia.Resources.Langs.read + Localization.ResourceDecryptor.LoadString(~-826153385 ^ 826167340) + PrileNia.Resources.Langs.changgui);
                    PrileNia.Resources.UIInfo.Instance.ProgressValue = 0;
                    // BeginBusy is paired with EndBusy in finally, which runs even after a throw
                    // or a return inside try.
                    ChipProgramming.ChipProgrammer.BeginBusy();

                    // The three chip-type checks are tried in order. If none is true, no port is
                    // created, the try block falls through, and the method returns false without
                    // setting runFail.
                    if (PrileNia.Resources.UIInfo.Instance.IsFlashChipType)
                    {
                        // The port is stored in info before power-on. If power-on fails and the
                        // else branch throws, finally still closes it.
                        info.FlashPort = new Flashing.FlashProgrammer(true);
                        if (await info.FlashPort.TryPowerOnAsync())
                        {
                            // The job reaches the port and the output stream through Context,
                            // which is set from info.
                            PrimaryReadJob primaryJob = new();
                            primaryJob.Context = info;
                            primaryJob.Context.FlashPort.TrySetPrimaryFlag();
                            // A throw after power-on leaves info.FlashPort set, so finally still
                            // sends its flags and closes it.
                            if (!primaryJob.Context.FlashPort.ProgramDevice())
                                throw new Exception(PrileNia.Resources.Langs.read_ng + Localization.ResourceDecryptor.LoadString(unchecked(-1493173207 - -2147269611) ^ 654088694));
                            // Each setup step that returns false throws with a read_ng message.
                            // The catch logs that message and finally still releases the device.
                            if (!primaryJob.Context.FlashPort.SendUiFlaggedCommand())
                                throw new Exception(PrileNia.Resources.Langs.read_ng + Localization.ResourceDecryptor.LoadString(2110299328 >> 2 ^ 527566546));
                            {
                                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.read_start + Localization.ResourceDecryptor.LoadString(unchecked(-1125739698 - 739848275) ^ -1865555655) + PrileNia.Resources.UIInfo.Instance.ChipName + Localization.ResourceDecryptor.LoadString(2014206499 ^ 2014204817) + PrileNia.Resources.UIInfo.Instance.ChipManufacturer);
                            }
                            // Flash reads use a fixed 4096-byte chunk. The EEPROM branches size
                            // their buffers from BlockSize and SectorSize instead.
                            primaryJob.ChunkBuffer = new byte[4096];
                            primaryJob.Percent = 0;
                            primaryJob.LastPercent = 0;
                            primaryJob.Offset = 0;
                            // Rewinding the stream makes the job write from byte 0, matching the
                            // Offset of 0 it starts with.
                            primaryJob.Context.Output.Seek(0, SeekOrigin.Begin);
                            // Awaiting the Task.Run result means finally does not run until the
                            // job has ended.
                            await Task.Run(primaryJob.StartAsync);
                            // Success is decided only here: the job's final Offset must equal
                            // UIInfo.Instance.ChipSize. A job that returns early leaves
                            // Succeeded false, even if some data reached the cache file.
                            if (primaryJob.Offset == PrileNia.Resources.UIInfo.Instance.ChipSize)
                                primaryJob.Context.Succeeded = true;
                            // This is skipped when StartAsync throws, so in that case no OK or NG
                            // line and no elapsed time are written.
                            runFail = true;
                            // Returning from inside try still runs the whole finally block before
                            // the value reaches the caller.
                            return primaryJob.Context.Succeeded;
                        }
                        else
                            throw new Exception(PrileNia.Resources.Langs.dev_cannot_open + Localization.ResourceDecryptor.LoadString(1364179761 >> 4 ^ 85252689));
                    }
                    else if (PrileNia.Resources.UIInfo.Instance.IsEeprom24ChipType)
                    {
                        // As in the flash branch, the port goes into info before power-on so that
                        // finally can close it.
                        info.I2cPort = new I2cEeprom.I2cEepromProgrammer();
                        if (await info.I2cPort.TryPowerOnAsync())
                        {
                            SecondaryReadJob secondaryJob = new();
                            secondaryJob.Context = info;
                            secondaryJob.Context.I2cPort.TrySetPrimaryFlag();
                            if (!secondaryJob.Context.I2cPort.WriteChipInfo())
                                throw new Exception(PrileNia.Resources.Langs.read_ng + Localization.ResourceDecryptor.LoadString(unchecked(-(-1567113075)) ^ 1567104657));
                            if (!secondaryJob.Context.I2cPort.ApplyProtectionSetting())
                                throw new Exception(PrileNia.Resources.Langs.read_ng + Localization.ResourceDecryptor.LoadString(-1181964359 >> 2 ^ -295499764));
                            {
                                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.read_start + Localization.ResourceDecryptor.LoadString(854772915 ^ 854740849) + PrileNia.Resources.UIInfo.Instance.ChipName + Localization.ResourceDecryptor.LoadString(-1096483115 ^ -1096485017) + PrileNia.Resources.UIInfo.Instance.ChipManufacturer);
                            }
                            // I2C reads take their chunk size from BlockSize.
                            secondaryJob.ChunkBuffer = new byte[ChipProgramming.ChipProgrammer.BlockSize];
                            secondaryJob.Percent = 0;
                            secondaryJob.LastPercent = 0;
                            secondaryJob.Offset = 0;
                            secondaryJob.Context.Output.Seek(0, SeekOrigin.Begin);
                            await Task.Run(secondaryJob.StartAsync);
                            // This uses the same completion test as the flash branch. For example,
                            // ChipSize 256 with a job ending at Offset 128 leaves Succeeded false.
                            if (secondaryJob.Offset == PrileNia.Resources.UIInfo.Instance.ChipSize)
                                secondaryJob.Context.Succeeded = true;
                            runFail = true;
                            return secondaryJob.Context.Succeeded;
                        }
                        else
                            throw new Exception(PrileNia.Resources.Langs.dev_cannot_open + Localization.ResourceDecryptor.LoadString(1361473442 ^ 1361464896));
                    }
                    else if (PrileNia.Resources.UIInfo.Instance.IsSpiEepromChipType)
                    {
                        // As in the other branches, the SPI port is stored in info before
                        // power-on.
                        info.SpiPort = new SpiEeprom.SpiEepromProgrammer();
                        if (await info.SpiPort.TryPowerOnAsync())
                        {
                            TertiaryReadJob tertiaryJob = new();
                            tertiaryJob.Context = info;
                            tertiaryJob.Context.SpiPort.TrySetPrimaryFlag();
                            if (!tertiaryJob.Context.SpiPort.WriteChipInfo())
                                throw new Exception(PrileNia.Resources.Langs.read_ng + Localization.ResourceDecryptor.LoadString(-1915032609 ^ -1774051009 ^ 463006466));
                            if (!tertiaryJob.Context.SpiPort.ApplyProtectionSetting())
                                throw new Exception(PrileNia.Resources.Langs.read_ng + Localization.ResourceDecryptor.LoadString(unchecked(-(-593038006)) ^ 593046356));
                            {
                                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.read_start + Localization.ResourceDecryptor.LoadString(-1117173219 ^ 1409161443 ^ -292040388) + PrileNia.Resources.UIInfo.Instance.ChipName + Localization.ResourceDecryptor.LoadString(-828968521 ^ -828966907) + PrileNia.Resources.UIInfo.Instance.ChipManufacturer);
                            }
                            // SPI reads take their chunk size from SectorSize.
                            tertiaryJob.ChunkBuffer = new byte[ChipProgramming.ChipProgrammer.SectorSize];
                            tertiaryJob.Percent = 0;
                            tertiaryJob.LastPercent = 0;
                            tertiaryJob.Offset = 0;
                            tertiaryJob.Context.Output.Seek(0, SeekOrigin.Begin);
                            await Task.Run(tertiaryJob.StartAsync);
                            // A job that stops short of ChipSize leaves Succeeded false, and
                            // finally then sends the secondary flag.
                            if (tertiaryJob.Offset == PrileNia.Resources.UIInfo.Instance.ChipSize)
                                tertiaryJob.Context.Succeeded = true;
                            runFail = true;
                            return tertiaryJob.Context.Succeeded;
                        }
                        else
                            throw new Exception(PrileNia.Resources.Langs.dev_cannot_open + Localization.ResourceDecryptor.LoadString(1190437848 ^ -705924065 ^ -1827080667));
                    }
                }
                else
                {
                    // Here needShowRes stays false and no port exists. After the dialog and
                    // finally, the method falls through and returns false.
                    PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.create_cache_file_fail + Localization.ResourceDecryptor.LoadString(307943298 << 5 ^ 1264243106));
                    await DialogHelpers.MessageDialogs.ShowMessageAsync(PrileNia.Resources.Langs.create_cache_file_fail + Localization.ResourceDecryptor.LoadString(587062985 ^ 587071275));
                }
            }
            catch (Exception ex)
            {
                // Any exception from power-on, setup or the job ends up here. It plays the error
                // sound, logs the message and keeps the text for the dialog shown later in
                // finally.
                PrileNia.Resources.SoundPlayer.Play(PrileNia.Resources.SoundPlayer.SoundType.Error);
                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(ex.Message);
                errStr = ex.Message;
            }
            finally
            {
                // The device receives result flags and closing commands only when setup got past
                // opening the cache file.
                if (needShowRes)
                {
                    if (info.FlashPort != null)
                    {
                        // On a manual stop, only TrySetStopFlag is sent. Otherwise the secondary or
                        // tertiary flag reports failure or success.
                        if (PrileNia.Resources.BurnPara.Instance.Stop)
                            info.FlashPort.TrySetStopFlag();
                        else
                        {

                            if (!info.Succeeded)
                                info.FlashPort.TrySetSecondaryFlag();
                            else
                            {
                                info.FlashPort.TrySetTertiaryFlag();
                            }
                        }
                    }
                    // The I2C port follows the same stop, failure and success choice as the flash
                    // port.
                    if (info.I2cPort != null)
                    {
                        if (PrileNia.Resources.BurnPara.Instance.Stop)
                            info.I2cPort.TrySetStopFlag();
                        else
                        {
                            if (!info.Succeeded)
                                info.I2cPort.TrySetSecondaryFlag();
                            else
                            {
                                info.I2cPort.TrySetTertiaryFlag();
                            }
                        }
                    }
                    // The SPI port follows the same stop, failure and success choice as the other
                    // two ports.
                    if (info.SpiPort != null)
                    {
                        if (PrileNia.Resources.BurnPara.Instance.Stop)
                            info.SpiPort.TrySetStopFlag();
                        else
                        {
                            if (!info.Succeeded)
                                info.SpiPort.TrySetSecondaryFlag();
                            else
                            {
                                info.SpiPort.TrySetTertiaryFlag();
                            }
                        }
                    }

                    // After its result flag, each open port gets a closing command: a mode command
                    // for flash and lock bits for both EEPROM types.
                    info.FlashPort?.SendModeCommand();
                    info.I2cPort?.SendLockBits();
                    info.SpiPort?.SendLockBits();
                }

                // Ports are closed whether or not needShowRes is set. The null-conditional calls
                // skip any port that was never created.
                info.FlashPort?.ResetAndClose();
                info.I2cPort?.ResetAndClose();
                info.SpiPort?.ResetAndClose();

                // The stream is closed before the save step below copies the cache file by its
                // path.
                info.Output?.Close();

                // Every path that reaches finally sets progress to 100 and Process back to NO.
                PrileNia.Resources.UIInfo.Instance.ProgressValue = 100;
                PrileNia.Resources.BurnPara.Instance.Process = (byte)PrileNia.Resources.BurnPara.ProcessEnum.NO;
                ChipProgramming.ChipProgrammer.EndBusy();

                // The error dialog comes after EndBusy, so the busy state is not held while the
                // user reads it.
                if (errStr.Length > 0)
                    await DialogHelpers.MessageDialogs.ShowMessageAsync(errStr);

                // The end of every earlier call leaves Stop true. Without the needShowRes check, a
                // failure to create the cache file would log a manual stop.
                if (PrileNia.Resources.BurnPara.Instance.Stop && needShowRes) // 手动停止
                {
                    PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.stop_manually);
                }

                // The result sound, the OK or NG line and the elapsed time appear only when a job
                // has run to its end.
                if (runFail)
                {
                    if (info.Succeeded)
                    {
                        PrileNia.Resources.SoundPlayer.Play(PrileNia.Resources.SoundPlayer.SoundType.Success);
                        PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.read_ok + Localization.ResourceDecryptor.LoadString(unchecked(-1158809876 + -1054855268) ^ 2081304368));
                    }
                    else
                    {
                        PrileNia.Resources.SoundPlayer.Play(PrileNia.Resources.SoundPlayer.SoundType.Error);
                        PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.read_ng + Localization.ResourceDecryptor.LoadString(-47029932 ^ -47038282));
                    }

                    // The elapsed time comes from the timer started before setup.
                    PrileNia.Resources.UIInfo.Instance.NoteAddString(Localization.ResourceDecryptor.LoadString(~-32190109 ^ 32220330) + ChipProgramming.ChipProgrammer.GetElapsedText());
                }

                // The timer is stopped only after its elapsed text has been read.
                ChipProgramming.ChipProgrammer.StopTimer();

                // Nothing in this method sets HasWritten true. The save prompt runs only if it is
                // true when this point is reached.
                if (info.HasWritten)
                {
                    // The default file name is the chip name plus a suffix.
                    string? fileName = PrileNia.Resources.FolderFile.ShowSaveFileDialog(PrileNia.Resources.Langs.save_file, Localization.ResourceDecryptor.LoadString(-(807198750) ^ -807206356), "", PrileNia.Resources.UIInfo.Instance.ChipName + Localization.ResourceDecryptor.LoadString(-(-593038006) ^ 593068766)); // 先弹出显示框
                    // A null result means the user cancelled; the cache file is left as it is.
                    if (fileName != null)
                    {
                        // After a successful copy, the saved path becomes BinPath and is added to
                        // the recent files list.
                        if (PrileNia.Resources.FolderFile.CopyFileWithAPI(PrileNia.Resources.WriterPath.CacheReadFile, fileName))
                        {
                            PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.saveas + Localization.ResourceDecryptor.LoadString(1012694057 ^ 1012687329) + fileName);
                            PrileNia.Resources.UIInfo.Instance.BinPath = fileName;
                            PrileNia.Resources.RecentFilesManager.AddRecentFile(fileName);
                            await DialogHelpers.MessageDialogs.ShowMessageAsync(PrileNia.Resources.Langs.saveas + Localization.ResourceDecryptor.LoadString(-353979580 ^ 2037036747 ^ -1819504697) + fileName);
                        }
                        else
                        {
                            PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.save_file_fail + Localization.ResourceDecryptor.LoadString(~-32190109 ^ 32182142));
                            await DialogHelpers.MessageDialogs.ShowMessageAsync(PrileNia.Resources.Langs.save_file_fail + Localization.ResourceDecryptor.LoadString(-34406032 ^ -34398062));
                        }
                    }
                }

                // This dialog shows ErrorText only when a job ran to its end short of full size
                // without a manual stop, and only if the caller passed showRes.
                if (runFail && showRes)
                {
                    if (!PrileNia.Resources.BurnPara.Instance.Stop && !info.Succeeded)
                    {
                        await DialogHelpers.MessageDialogs.ShowMessageAsync(PrileNia.Resources.Langs.read_ng + Localization.ResourceDecryptor.LoadString(unchecked(-(-1567113075)) ^ 1567143245) + info.ErrorText);
                    }
                }

                // Stop is left true after every call that reaches finally; the next read clears it
                // before starting its job.
                PrileNia.Resources.BurnPara.Instance.Stop = true;
                // Appends everything written to Note since NoteClear at the start of the call.
                PrileNia.Resources.UIInfo.LogAppendContent(PrileNia.Resources.UIInfo.Instance.Note, true);
            }
            // Reached when no branch returned: a cache file failure, no matching chip type, or a
            // caught exception.
            return false;
        }
    }
}

using DialogHelpers;
using Flashing;
using I2cEeprom;
using PrileNia.Resources;
using Localization;
using SpiEeprom;
using System;
using System.IO;
using System.Threading.Tasks;
using static ChipProgramming.ChipProgrammer;

namespace BinVerification
{
    static partial class Verifier
    {
        /// <summary>
        /// Returns true only when a full comparison pass ended with every chunk of the file
        /// matching the chip. When showRes is false, the final OK/NG dialog is skipped, but the
        /// log, sound and note lines are still produced.
        /// </summary>
        public static async Task<bool> Verify(bool showRes = true)
        {
            bool succeeded = false;
            bool verifyStarted = false;
            bool passRan = false;
            string jobErrorMessage = "";
            string errorMessage = "";
            // An empty BinPath ends here with a warning and false. No device check and no cleanup
            // run on this path.
            if (UIInfo.Instance.BinPath.Length > 0)
            {
                // A failed device or chip check returns before the note is cleared and before the
                // finally block, so Stop and Process are left as they were.
                if (!await CheckDeviceAndChipAsync()) return false;

                FlashProgrammer drive = null;
                I2cEepromProgrammer auxDrive = null;
                SpiEepromProgrammer spiDrive = null;

                FileStream source = null;
                UIInfo.Instance.NoteClear();

                try
                {
                    if (File.Exists(UIInfo.Instance.BinPath))
                    {
                        UIInfo.Instance.NoteAddLineString(UIInfo.Instance.BinPath);
                        source = File.Open(UIInfo.Instance.BinPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                        // A file longer than ChipSize is rejected before the timer, busy state
                        // or any driver is started. verifyStarted stays false, so the finally
                        // block sends nothing to the device.
                        if (source.Length > UIInfo.Instance.ChipSize)
                        {
                            UIInfo.Instance.NoteAddLineString(Langs.file_larger_than_chip + ResourceDecryptor.LoadString(~-985133406 ^ 985125055));
                            await MessageDialogs.ShowMessageAsync(Langs.file_larger_than_chip + ResourceDecryptor.LoadString(-1181964359 >> 2 ^ -295499764), null, null);
                        }
                        else
                        {

                            StartTimer();

                            BurnPara.Instance.Process = (byte)BurnPara.ProcessEnum.VERIFY;
                            // Stop is cleared here because the finally block always sets it to
                            // true. The finally block reads it to choose between the stopped,
                            // passed and failed flags.
                            BurnPara.Instance.Stop = false;
                            // Set before any driver exists, so a later throw still reaches the
                            // flag branch in finally. Drivers that were never created are skipped
                            // by the ?. calls.
                            verifyStarted = true;
                            UIInfo.LogInsertTitle(Langs.verify + ' ' + Langs.changgui);

                            UIInfo.Instance.ProgressValue = 0;
                            BeginBusy();

                            // Only one driver is created. If no chip type matches, passRan stays
                            // false and no result is reported.
                            if (UIInfo.Instance.IsFlashChipType)
                            {
                                drive = new FlashProgrammer(true);
                                if (await drive.TryPowerOnAsync())
                                {
                                    // The primary flag is set before setup. A setup failure throws
                                    // to the outer catch, and the finally block then sets the
                                    // secondary flag because succeeded is still false.
                                    drive.TrySetPrimaryFlag();
                                    if (!drive.ProgramDevice()) { throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(-1854600596 ^ -568796539 ^ 1332605195)); }
                                    if (!drive.SendUiFlaggedCommand()) { throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(-464039624 ^ -464031526)); }

                                    UIInfo.Instance.NoteAddLineString($"{Langs.verify_start}, {UIInfo.Instance.ChipName}, {UIInfo.Instance.ChipManufacturer}");
#if VERIFIER_INLINE_LOOPS
                                    // Left out of the build: the inline form of the loop that the #else part runs through its loop class; it calls members that exist nowhere.
                                    byte[] buffer = new byte[4096];
                                    byte[] compareBuffer = new byte[4096];
                                    int readPosition = 0;
                                    int readCount = 0;
                                    long offset = 0;
                                    // Rewinds so that file offset 0 lines up with chip position 0.
                                    source.Seek(0, SeekOrigin.Begin);
                                    // Runs the loop off the calling thread. The captured locals
                                    // are written inside the task and read only after it is
                                    // awaited.
                                    Task verifyTask = Task.Run(async () =>
                                    {
                                        // This read fills buffer once before the loop. The first
                                        // loop pass reads position 0 into the same buffer again,
                                        // so only reads made inside the loop are compared.
                                        await drive.Read(buffer, 0, buffer.Length);
                                        while (readPosition < source.Length)
                                        {
                                            try
                                            {
                                                // readCount is the number of file bytes actually
                                                // read. For a 10000-byte file with 4096-byte
                                                // buffers, the reads are 4096, 4096 and 1808, and
                                                // offset ends at 10000.
                                                readCount = source.Read(compareBuffer, 0, buffer.Length);
                                                await drive.Read(buffer, readPosition, buffer.Length);
                                                Array.Copy(buffer, readCount, compareBuffer, readCount, buffer.Length - readCount);
                                                if (!CompareBuffers(compareBuffer, buffer))
                                                {
                                                    // The reported offset is the start of the chunk that
                                                    // differs, not the exact byte.
                                                    throw new Exception(Langs.verify_ng + "(" + offset + ")");
                                                }
                                                readPosition += readCount;
                                                offset += readCount;
                                            }
                                            catch (Exception ex)
                                            {
                                                // Exceptions in the loop, including failed chip
                                                // reads, do not reach the outer catch. The text is
                                                // kept for the result dialog, and offset stays below
                                                // the file length.
                                                jobErrorMessage = ex.Message;
                                                break;
                                            }
                                        }
                                    });
                                    await verifyTask;
                                    // Success depends only on offset reaching the file length. An
                                    // empty file skips the loop, so 0 == 0 and the pass counts as
                                    // succeeded.
                                    if (offset == source.Length) succeeded = true;
                                    // Set after any completed pass, matching or not. It gates the
                                    // result sound, the elapsed time and the result dialog.
#else
                                    FlashVerifyState state = new FlashVerifyState();
                                    state.Job = new VerifyJob();
                                    state.Job.Succeeded = true;
                                    state.Job.ErrorMessage = "";
                                    state.Job.Source = source;
                                    state.Job.Drive = drive;
                                    state.Buffer = new byte[4096];
                                    state.CompareBuffer = new byte[4096];
                                    state.Offset = 0;
                                    state.Percent = 0;
                                    state.LastPercent = 0;
                                    // Rewinds so that file offset 0 lines up with chip position 0.
                                    source.Seek(0, SeekOrigin.Begin);
                                    // Runs the loop off the calling thread: each file chunk is
                                    // compared with the chip bytes read at the same offset, and
                                    // the first difference ends the loop with its address.
                                    await Task.Run(state.VerifyFileAsync);
                                    jobErrorMessage = state.Job.ErrorMessage;
                                    // Success needs every chunk compared and matched. An empty
                                    // file skips the loop, so 0 == 0 and the pass counts as
                                    // succeeded.
                                    if (state.Job.Succeeded && state.Offset == source.Length) succeeded = true;
#endif
                                    passRan = true;


                                }
                                else
                                {
                                    // A device that fails to power on goes to the outer catch. Its
                                    // message is shown after EndBusy.
                                    throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(593038006 ^ 593046356));
                                }
                            }
                            else if (UIInfo.Instance.IsEeprom24ChipType)
                            {
                                auxDrive = new I2cEepromProgrammer();
                                if (await auxDrive.TryPowerOnAsync())
                                {
                                    auxDrive.TrySetPrimaryFlag();
                                    if (!auxDrive.WriteChipInfo()) { throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(-562420263 ^ -562428869)); }
                                    if (!auxDrive.ApplyProtectionSetting()) { throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(-1802567377 ^ -1802559283)); }

                                    UIInfo.Instance.NoteAddLineString($"{Langs.verify_start}, {UIInfo.Instance.ChipName}, {UIInfo.Instance.ChipManufacturer}");
                                    // BlockSize and SectorSize come from the statically imported
                                    // ChipProgrammer.
#if VERIFIER_INLINE_LOOPS
                                    // Left out of the build: the inline form of the loop that the #else part runs through its loop class; it calls members that exist nowhere.
                                    byte[] buffer = new byte[BlockSize];
                                    byte[] compareBuffer = new byte[BlockSize];
                                    int readPosition = 0;
                                    int readCount = 0;
                                    long offset = 0;
                                    source.Seek(0, SeekOrigin.Begin);
                                    Task verifyTask = Task.Run(async () =>
                                    {
                                        await auxDrive.Read(buffer, 0, buffer.Length);
                                        while (readPosition < source.Length)
                                        {
                                            try
                                            {
                                                readCount = source.Read(compareBuffer, 0, buffer.Length);
                                                await auxDrive.Read(buffer, readPosition, buffer.Length);
                                                Array.Copy(buffer, readCount, compareBuffer, readCount, buffer.Length - readCount);
                                                if (!CompareBuffers(compareBuffer, buffer))
                                                {
                                                    throw new Exception(Langs.verify_ng + "(" + offset + ")");
                                                }
                                                readPosition += readCount;
                                                offset += readCount;
                                            }
                                            catch (Exception ex)
                                            {
                                                jobErrorMessage = ex.Message;
                                                break;
                                            }
                                        }
                                    });
                                    await verifyTask;
                                    if (offset == source.Length) succeeded = true;

#else
                                    I2cVerifyState state = new I2cVerifyState();
                                    state.Job = new VerifyJob();
                                    state.Job.Succeeded = true;
                                    state.Job.ErrorMessage = "";
                                    state.Job.Source = source;
                                    state.Job.AuxDrive = auxDrive;
                                    state.Buffer = new byte[BlockSize];
                                    state.CompareBuffer = new byte[BlockSize];
                                    state.Offset = 0;
                                    state.Percent = 0;
                                    state.LastPercent = 0;
                                    source.Seek(0, SeekOrigin.Begin);
                                    await Task.Run(state.VerifyFileAsync);
                                    jobErrorMessage = state.Job.ErrorMessage;
                                    if (state.Job.Succeeded && state.Offset == source.Length) succeeded = true;
#endif
                                    passRan = true;

                                }
                                else
                                {
                                    throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(1922180483 ^ 1922172001));
                                }

                            }
                            else if (UIInfo.Instance.IsSpiEepromChipType)
                            {
                                spiDrive = new SpiEepromProgrammer();
                                if (await spiDrive.TryPowerOnAsync())
                                {
                                    spiDrive.TrySetPrimaryFlag();
                                    if (!spiDrive.WriteChipInfo()) { throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(1184366890 ^ 1184374984)); }
                                    if (!spiDrive.ApplyProtectionSetting()) { throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(-1250442747 ^ -1250434073)); }

                                    UIInfo.Instance.NoteAddLineString($"{Langs.verify_start}, {UIInfo.Instance.ChipName}, {UIInfo.Instance.ChipManufacturer}");
#if VERIFIER_INLINE_LOOPS
                                    // Left out of the build: the inline form of the loop that the #else part runs through its loop class; it calls members that exist nowhere.
                                    byte[] buffer = new byte[SectorSize];
                                    byte[] compareBuffer = new byte[SectorSize];
                                    int readPosition = 0;
                                    int readCount = 0;
                                    long offset = 0;
                                    source.Seek(0, SeekOrigin.Begin);
                                    Task verifyTask = Task.Run(async () =>
                                    {
                                        await spiDrive.Read(buffer, 0, buffer.Length);
                                        while (readPosition < source.Length)
                                        {
                                            try
                                            {
                                                readCount = source.Read(compareBuffer, 0, buffer.Length);
                                                await spiDrive.Read(buffer, readPosition, buffer.Length);
                                                Array.Copy(buffer, readCount, compareBuffer, readCount, buffer.Length - readCount);

                                                if (!CompareBuffers(compareBuffer, buffer))
                                                {
                                                    throw new Exception(Langs.verify_ng + "(" + offset + ")");
                                                }
                                                readPosition += readCount;
                                                offset += readCount;
                                            }
                                            catch (Exception ex)
                                            {
                                                jobErrorMessage = ex.Message;
                                                break;
                                            }
                                        }
                                    });
                                    await verifyTask;
                                    if (offset == source.Length) succeeded = true;
#else
                                    SpiVerifyState state = new SpiVerifyState();
                                    state.Job = new VerifyJob();
                                    state.Job.Succeeded = true;
                                    state.Job.ErrorMessage = "";
                                    state.Job.Source = source;
                                    state.Job.SpiDrive = spiDrive;
                                    state.Buffer = new byte[SectorSize];
                                    state.CompareBuffer = new byte[SectorSize];
                                    state.Offset = 0;
                                    state.Percent = 0;
                                    state.LastPercent = 0;
                                    source.Seek(0, SeekOrigin.Begin);
                                    await Task.Run(state.CompareWithChipAsync);
                                    jobErrorMessage = state.Job.ErrorMessage;
                                    if (state.Job.Succeeded && state.Offset == source.Length) succeeded = true;
#endif
                                    passRan = true;




                                }
                                else
                                {
                                    throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(1428851069 ^ 1005646190 ^ 1859803633));
                                }
                            }
                            // Closes the file on the normal path. The finally block closes it
                            // again for throw paths, and closing a FileStream twice is allowed.
                            source.Close();


                        }
                    }
                    else
                    {
                        // A missing file leaves verifyStarted false, so the finally block only
                        // resets state.
                        SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                        UIInfo.Instance.NoteAddLineString(Langs.file_not_exist + ResourceDecryptor.LoadString(836871100 >> 6 ^ 13084524));
                        await MessageDialogs.ShowMessageAsync(Langs.file_not_exist + ResourceDecryptor.LoadString(-1340308933 ^ -1340300327), null, null);

                    }
                }
                catch (Exception ex)
                {
                    SoundPlayer.Play(SoundPlayer.SoundType.Error);
                    UIInfo.Instance.NoteAddLineString(ex.Message);
                    // The dialog is deferred to the finally block so it appears after the busy
                    // state ends.
                    errorMessage = ex.Message;
                }
                finally
                {


                    if (verifyStarted)
                    {
                        // A stop takes precedence over a result: a stopped run is never flagged as
                        // passed or failed.
                        if (BurnPara.Instance.Stop)
                        {
                            drive?.TrySetStopFlag();
                            auxDrive?.TrySetStopFlag();
                            spiDrive?.TrySetStopFlag();
                        }
                        else if (succeeded)
                        {
                            drive?.TrySetTertiaryFlag();
                            auxDrive?.TrySetTertiaryFlag();
                            spiDrive?.TrySetTertiaryFlag();
                        }
                        else
                        {
                            drive?.TrySetSecondaryFlag();
                            auxDrive?.TrySetSecondaryFlag();
                            spiDrive?.TrySetSecondaryFlag();
                        }

                        // The closing command is sent only after the outcome flag is set, and
                        // before the device is reset.
                        drive?.SendModeCommand();
                        auxDrive?.SendLockBits();
                        spiDrive?.SendLockBits();
                    }


                    // Runs even if verification never started, so any driver that was created is
                    // always released.
                    drive?.ResetAndClose();
                    auxDrive?.ResetAndClose();
                    spiDrive?.ResetAndClose();


                    source?.Close();

                    // Forced to 100 on every path, including failures.
                    UIInfo.Instance.ProgressValue = 100;
                    BurnPara.Instance.Process = (byte)BurnPara.ProcessEnum.NO;


                    EndBusy();



                    if (errorMessage.Length > 0) await MessageDialogs.ShowMessageAsync(errorMessage, null, null);


                    if (BurnPara.Instance.Stop && verifyStarted) UIInfo.Instance.NoteAddLineString(Langs.stop_manually);

                    if (passRan)
                    {
                        if (succeeded)
                        {
                            SoundPlayer.Play(SoundPlayer.SoundType.Success);
                            UIInfo.Instance.NoteAddLineString(Langs.verify_ok + ResourceDecryptor.LoadString(-3163241 ^ -3165649));
                        }
                        else
                        {
                            SoundPlayer.Play(SoundPlayer.SoundType.Error);
                            UIInfo.Instance.NoteAddLineString(Langs.verify_ng + ResourceDecryptor.LoadString(-317688746 << 2 ^ -1270746950));
                        }
                        // The elapsed time is read before StopTimer below.
                        UIInfo.Instance.NoteAddString(ResourceDecryptor.LoadString(2139469925 ^ 2139435603) + GetElapsedText());
                    }

                    StopTimer();

                    // Appended last so that the log holds every note line added above.
                    UIInfo.LogAppendContent(UIInfo.Instance.Note, true);


                    // A manual stop suppresses the result dialog even when showRes is true.
                    if (passRan && showRes && !BurnPara.Instance.Stop)
                    {
                        if (succeeded) await MessageDialogs.ShowMessageAsync(Langs.verify_ok + ResourceDecryptor.LoadString(-1371482489 ^ -1371474075), null, null);
                        else await MessageDialogs.ShowMessageAsync(Langs.verify_ng + ResourceDecryptor.LoadString(~1013632088 ^ -1013597799) + jobErrorMessage, null, null);
                    }

                    // Leaves Stop set after every run that reaches this block. The next run clears
                    // it at the start of verification.
                    BurnPara.Instance.Stop = true;


                }

                return succeeded;
            }
            else
            {
                SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                await MessageDialogs.ShowMessageAsync(Langs.pls_open_bin_file + ResourceDecryptor.LoadString(1504732530 << 1 ^ -1285494010), null, null);
                return false;
            }
        }
    }
}

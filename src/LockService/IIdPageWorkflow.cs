/*
 * Drives the ID page operations of an EEPROM programmer: writing a file into the page, reading it
 * back and saving it, verifying it against the file, locking it, querying lock status, and an
 * automatic loop that chains write, verify and lock. Each manual Run method passes one
 * WriterOperation to RunOperation. RunOperation validates input, prepares the device through
 * PrepareAutoWriter and runs the step. Once the chip has powered on, it also signals the result to
 * the device, closes the writer and logs the elapsed time. Auto repeats the same preparation for
 * each chip and calls RunWriteVerifyLock, optionally waiting for chips to be inserted and removed
 * between rounds. Settings and notes live in UIInfo.Instance, the stop flag lives in
 * BurnPara.Instance, and busy state is published through two static events.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using BinVerification;
using DialogHelpers;
using I2cEeprom;
using PrileNia.Resources;
using Localization;
using ChipProgramming;
using Microsoft.Win32;
using UsbSupport;

namespace LockService
{
    /// <summary>
    /// Holds only static members, so it serves as a static holder rather than something to
    /// implement; every field below is shared by all callers.
    /// </summary>
    internal interface IIdPageWorkflow
    {
        /// <summary>
        /// Backing delegates for the two events; the accessors swap them atomically, and each raise
        /// reads its field once.
        /// </summary>
        private static Action<bool> operationBusyHandlers;
        private static Action<bool> burnBusyHandlers;
        private const string Name = "Security/ID Page";
        /// <summary>
        /// VerifyIdPage sets this around its read so that ReadIdPageData skips its own read note;
        /// ReadIdPage clears it before reading.
        /// </summary>
        private static bool verifyInProgress;

        /// <summary>
        /// The custom accessors make subscription lock-free: each pass takes a snapshot, builds a
        /// new combined delegate and publishes it with CompareExchange only if no other thread
        /// changed the field in between, otherwise it retries with the fresh value.
        /// </summary>
        public static event Action<bool> OperationBusyChanged
        {
            add
            {
                while (true)
                {
                    var handler = operationBusyHandlers;
                    var combined = (Action<bool>)Delegate.Combine(handler, value);
                    // CompareExchange returns the value it found; if that equals the snapshot, the
                    // swap happened and the loop ends.
                    if (Interlocked.CompareExchange(ref operationBusyHandlers, combined, handler) == handler) break;
                }
            }
            remove
            {
                while (true)
                {
                    var handler = operationBusyHandlers;
                    // Delegate.Remove returns null when the last handler is removed, which leaves
                    // the field empty and turns the raise methods into no-ops.
                    var updated = (Action<bool>)Delegate.Remove(handler, value);
                    if (Interlocked.CompareExchange(ref operationBusyHandlers, updated, handler) == handler) break;
                }
            }
        }

        /// <summary>
        /// Uses the same lock-free pattern as OperationBusyChanged, but signals the automatic run
        /// in Auto.
        /// </summary>
        public static event Action<bool> BurnBusyChanged
        {
            add
            {
                while (true)
                {
                    var handler = burnBusyHandlers;
                    var combined = (Action<bool>)Delegate.Combine(handler, value);
                    if (Interlocked.CompareExchange(ref burnBusyHandlers, combined, handler) == handler) break;
                }
            }
            remove
            {
                while (true)
                {
                    var handler = burnBusyHandlers;
                    var updated = (Action<bool>)Delegate.Remove(handler, value);
                    if (Interlocked.CompareExchange(ref burnBusyHandlers, updated, handler) == handler) break;
                }
            }
        }

        protected static void RaiseOperationBusyChanged(bool busy)
        {
            // The ?. reads the field once, so a concurrent unsubscribe cannot null it between the
            // check and the call.
            operationBusyHandlers?.Invoke(busy);
        }

        protected static void RaiseBurnBusyChanged(bool busy)
        {
            burnBusyHandlers?.Invoke(busy);
        }

        /// <summary>
        /// Each auto step needs the ID page feature plus its own setting; write and lock also need
        /// their enable flags, while verify and the chip power wait do not.
        /// </summary>
        private static bool CanAutoWrite()
        {
            return UIInfo.Instance.IsIdPageAvailable && UIInfo.Instance.IsIdPageSecondaryEnabled && UIInfo.Instance.IsOTPAutoWrite;
        }

        private static bool CanAutoVerify()
        {
            return UIInfo.Instance.IsIdPageAvailable && UIInfo.Instance.IsOTPAutoVerify;
        }

        private static bool CanAutoLock()
        {
            return UIInfo.Instance.IsIdPageAvailable && UIInfo.Instance.IsIdPageTertiaryEnabled && UIInfo.Instance.IsOTPAutoLock;
        }

        private static bool CanAutoPowerChip()
        {
            return UIInfo.Instance.IsIdPageAvailable && UIInfo.Instance.IsOTPAutoBulk;
        }

        public static bool CanAutoInsertIdPage()
        {
            return UIInfo.Instance.IsEeprom24ChipType && UIInfo.Instance.IsIdPageAvailable && UIInfo.Instance.IsIDPageInsertToAuto;
        }

        public static async Task<bool> ConfirmLockWarning()
        {
            bool chip = await MessageDialogs.ConfirmAsync(Langs.warn_lock + ResourceDecryptor.LoadString(unchecked(675316455 - 577594160) ^ 97730133), null, null);
            return chip;
        }

        public static async Task<bool> ConfirmLockInAutoWarning()
        {
            // When automatic locking is off there is nothing to warn about, so the caller proceeds
            // as if confirmed and no dialog is shown.
            if (!CanAutoLock()) return true;
            bool chip = await MessageDialogs.ConfirmAsync(Langs.warn_lock_in_auto + ResourceDecryptor.LoadString(~-985133406 ^ 985125055), null, null);
            return chip;
        }
        /// <summary>
        /// Decides whether Auto may start. If write or verify is selected, a valid file is needed,
        /// so the result is ValidateIdPageFile's. Lock alone needs no file and starts at once. With
        /// no auto step selected, it returns false plus a prompt to choose one.
        /// </summary>
        private static (bool,string) ValidateAutoOptions()
        {
            var start = false;
            var tip = "";
            if (CanAutoWrite() || CanAutoVerify() || CanAutoLock())
            {
                if (CanAutoWrite() || CanAutoVerify())
                {
                    return ValidateIdPageFile();
                }

                start = true;
            }
            else
            {
                tip = Langs.pls_sel_auto_option + ResourceDecryptor.LoadString(52982214 ^ 52973604);
            }

            return (start, tip);
        }
        /// <summary>
        /// Returns (true, "") only when the ID page is available and the configured file exists and
        /// is no larger than IdPageValue. For example, with IdPageValue 256 a 300-byte file fails
        /// with the too-large tip, while a 256-byte file passes. If the ID page is unavailable, the
        /// result is false with an empty tip.
        /// </summary>
        private static (bool,string) ValidateIdPageFile()
        {
            var start = false;
            var tip = "";
            if (UIInfo.Instance.IsIdPageAvailable)
            {
                if (UIInfo.Instance.IDPageFilePath.Length > 0)
                {
                    if (File.Exists(UIInfo.Instance.IDPageFilePath))
                    {
                        if (new FileInfo(UIInfo.Instance.IDPageFilePath).Length <= UIInfo.Instance.IdPageValue)
                        {
                            start = true;
                        }
                        else
                        {
                            tip = Langs.file_larger_idpage + ResourceDecryptor.LoadString(-1096483115 ^ -1096501501) + UIInfo.Instance.IDPageFilePath;
                        }
                    }
                    else
                    {
                        tip = Langs.cannot_find_file + ResourceDecryptor.LoadString(-184040408 >> 5 ^ -5757975) + UIInfo.Instance.IDPageFilePath + ResourceDecryptor.LoadString(-807198750 ^ -807191040);
                    }
                }
                else
                {
                    tip = Langs.pls_open_bin_file + ResourceDecryptor.LoadString(-34406032 ^ -34398062);
                }
            }

            return (start, tip);
        }
        /// <summary>
        /// Returns the file's full length together with at most sourceMaxLength bytes from its
        /// start; for example, a 300-byte file with a limit of 256 gives (300, 256 bytes). An empty
        /// path, a non-positive limit, a missing file or any I/O exception gives (0, empty array).
        /// </summary>
        private static (int, byte[]) ReadFileHead(string filePath, int sourceMaxLength)
        {
            int num = 0;
            int item = 0;
            byte[] item2 = Array.Empty<byte>();
            if (string.IsNullOrEmpty(filePath))
            {
                return (item, item2);
            }

            if (sourceMaxLength <= 0)
            {
                return (item, item2);
            }

            try
            {
                if (!File.Exists(filePath))
                {
                    return (0, item2);
                }

                using FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                item = (int)fileStream.Length;
                // The limit caps the buffer, so when WriteFileContent passes IdPageValue, no more
                // than that many bytes are taken from the file.
                num = Math.Min(item, sourceMaxLength);
                item2 = new byte[num];
                int num2 = fileStream.Read(item2, 0, num);
                // A single Read may return fewer bytes than requested; the array is then trimmed
                // so its length matches what was actually read.
                if (num2 < num)
                {
                    num = num2;
                    Array.Resize(ref item2, num);
                }
            }
            catch (Exception)
            {
                item = 0;
                item2 = Array.Empty<byte>();
            }

            return (item, item2);
        }
        /// <summary>
        /// Creates or overwrites output_fn with Data. Empty data returns false without touching the
        /// file, and any exception also yields false.
        /// </summary>
        private static bool WriteBytesToFile(string output_fn, byte[] Data)
        {
            try
            {
                if (Data.Length != 0)
                {
                    using FileStream fileStream = new FileStream(output_fn, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
                    fileStream.Write(Data, 0, Data.Length);
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return false;
        }
        /// <summary>
        /// Creates the programmer only when none is passed in; an existing instance is kept.
        /// </summary>
        private static void EnsureWriter(ref I2cEepromProgrammer writer)
        {
            if (writer == null)
            {
                writer = new I2cEepromProgrammer();
            }
        }
        private static async Task<bool> OpenDeviceSession()
        {
            return await ChipProgrammer.CheckDeviceAndChipAsync();
        }
        /// <summary>
        /// Power-on is only attempted when IsEeprom24ChipType is set; otherwise the method reports
        /// false without touching the writer.
        /// </summary>
        private static async Task<bool> CheckIdPageInserted(I2cEepromProgrammer writer)
        {
            if (UIInfo.Instance.IsEeprom24ChipType && await writer.TryPowerOnAsync())
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// The three calls run in order and stop at the first failure because &amp;&amp;
        /// short-circuits.
        /// </summary>
        private static bool IsWriterReady(I2cEepromProgrammer writer)
        {
            if (writer.TrySetPrimaryFlag() && writer.WriteChipInfo() && writer.ApplyProtectionSetting())
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Returns (Chip, IDPage, writer), where IDPage is the power-on result and Chip says
        /// whether the writer then also passed IsWriterReady. BeginBusy is entered, and the writer
        /// created, only after the device session opens, so the writer stays null when the session
        /// fails.
        /// </summary>
        public static async Task<(bool Chip,bool IDPage,I2cEepromProgrammer writer)> PrepareAutoWriter()
        {
            bool IDPage = false;
            bool Chip = false;
            I2cEepromProgrammer writer = null;
            if (await OpenDeviceSession())
            {
                ChipProgrammer.BeginBusy();
                EnsureWriter(ref writer);
                if (await CheckIdPageInserted(writer))
                {
                    IDPage = true;
                    if (IsWriterReady(writer))
                    {
                        Chip = true;
                    }
                }
            }
            return (Chip, IDPage, writer);
        }
        
        /// <summary>
        /// The signature every single-step operation (write, read, verify, lock, lock status) must
        /// match so that RunOperation can run it.
        /// </summary>
        private delegate Task<bool> WriterOperation(I2cEepromProgrammer writer);

        /// <summary>
        /// Wraps one operation: raises the busy event, clears the note, optionally validates the
        /// file, then prepares the device and runs operate_fuc. A failed step becomes an exception
        /// so its message lands in Tip and is shown after cleanup. If preparation does not report
        /// ready, no exception is raised and the method simply returns false.
        /// </summary>
        private static async Task<bool> RunOperation(WriterOperation operate_fuc, bool check_file, string operate_name, string operate_ng, string operate_ok, bool is_query = false)
        {
            var ok = false;
            var Chip = false;
            var Tip = string.Empty;
            RaiseOperationBusyChanged(true);
            UIInfo.Instance.NoteClear();
            if (check_file)
            {
                var file_opt = ValidateIdPageFile();
                var start_opt = file_opt.Item1;
                var tip_opt = file_opt.Item2;
                // A failed file check returns before the timer or device are touched, so the busy
                // event has to be cleared here by hand.
                if (!start_opt)
                {
                    UIInfo.Instance.NoteAddLineString(tip_opt);
                    await MessageDialogs.ShowMessageAsync(tip_opt, null, null);
                    RaiseOperationBusyChanged(false);
                    return false;
                }
            }

            I2cEepromProgrammer writer = null;
            UIInfo.LogInsertTitle($"{operate_name}{ResourceDecryptor.LoadString(-915330875 >> 4 ^ -57212282)}{UIInfo.Instance.ChipName}{ResourceDecryptor.LoadString(-1727909401 ^ -1727891357)}{ResourceDecryptor.LoadString(-1438502636 ^ -1438467532)}");
            ChipProgrammer.StartTimer();
            try
            {
                try
                {
                    (bool, bool, I2cEepromProgrammer) prepared = await PrepareAutoWriter();
                    var Ok = prepared.Item1;
                    // Chip takes the second tuple element, the power-on result, so the cleanup in
                    // finally runs whenever the chip powered on, even if the writer was not ready.
                    Chip = prepared.Item2;
                    writer = prepared.Item3;
                    if (Ok)
                    {
                        UIInfo.Instance.NoteAddLineString($"{operate_name}{ResourceDecryptor.LoadString(2049325535 ^ 2049321429)}{UIInfo.Instance.ChipName}{ResourceDecryptor.LoadString(-678963479 ^ -678977683)}{ResourceDecryptor.LoadString(1428851069 ^ 1005646190 ^ 1859842867)}");
                        if (await operate_fuc(writer))
                        {
                            ok = true;
                        }
                        if (!ok)
                        {
                            // Throwing routes the failure into the catch below, so its message
                            // becomes Tip and is shown once after cleanup.
                            throw new Exception(operate_ng + ResourceDecryptor.LoadString(unchecked(1769148973 + 1619025755) ^ -906801046));
                        }
                    }
                }
                catch (Exception eX)
                {
                    Tip = eX.Message;
                }
            }
            finally
            {
                // Result signalling, lock bits and closing run only once the chip was powered on:
                // success sets the tertiary flag and failure the secondary one, before the writer
                // is reset and closed.
                if (Chip)
                {
                    if (ok)
                    {
                        SoundPlayer.Play(SoundPlayer.SoundType.Success);
                        writer?.TrySetTertiaryFlag();
                    }
                    else
                    {
                        SoundPlayer.Play(SoundPlayer.SoundType.Error);
                        writer?.TrySetSecondaryFlag();
                    }

                    writer?.SendLockBits();
                    writer?.ResetAndClose();
                    UIInfo.Instance.NoteAddString(ResourceDecryptor.LoadString(~1132270508 ^ -1132304795) + ChipProgrammer.GetElapsedText());
                    UIInfo.LogAppendContent(UIInfo.Instance.Note, true);
                }

                // The timer and busy state are released on every path, including when the device
                // session never opened.
                ChipProgrammer.StopTimer();
                ChipProgrammer.EndBusy();
                // The message dialog is awaited after cleanup, so the device is already closed
                // while the user reads it.
                if (Tip.Length > 0)
                {
                    await MessageDialogs.ShowMessageAsync(Tip, null, null);
                }
            }

            RaiseOperationBusyChanged(false);
            return ok;
        }

        /// <summary>
        /// Sends the EEPROM address command for addr, then length bytes with a 2000 ms timeout, and
        /// waits up to 2000 ms for the device to become ready; if either send fails, it returns
        /// false without waiting.
        /// </summary>
        private static async Task<bool> WriteBlock(I2cEepromProgrammer writer, uint addr, byte[] buf, int length)
        {
            return await Task.Run(async () =>
            {
                if (writer.TrySendAddressCommand(UsbFlashProgrammer.AddressCommand.Eeprom, addr) && writer.TrySendWithTimeout(buf, length, 2000))
                {
                    writer.WaitUntilReady(2000u);
                    return true;
                }
                return false;
            });
        }

        /// <summary>
        /// Reads up to IdPageValue bytes of the configured file and writes them starting at address
        /// 0. An empty file leaves ok true, so the step counts as successful with nothing sent.
        /// </summary>
        private static async Task<bool> WriteFileContent(I2cEepromProgrammer writer)
        {
            return await Task.Run(async () =>
            {
                var ok = true;
                byte[] Data = ReadFileHead(UIInfo.Instance.IDPageFilePath, (int)UIInfo.Instance.IdPageValue).Item2;
                UIInfo.Instance.NoteAddLineString($"{Langs.write}{ResourceDecryptor.LoadString(1533147923 >> 1 ^ 766569859)}{ResourceDecryptor.LoadString(unchecked(-1006534657 - -990649699) ^ -15919550)}{ResourceDecryptor.LoadString(-353908947 ^ -353942289)}{UIInfo.Instance.IDPageFilePath}{ResourceDecryptor.LoadString(unchecked(-678031025 + -981251822) ^ -1659286933)}{Data.Length}{ResourceDecryptor.LoadString(419518628 ^ 419550400)}");
                if (Data.Length != 0)
                {
                    ok = await WriteBlock(writer, 0u, Data, Data.Length);
                }
                return ok;
            });
        }

        /// <summary>
        /// Adds the ok or ng note for the write; both RunWriteIdPage and the automatic sequence use
        /// it.
        /// </summary>
        private static async Task<bool> WriteIdPage(I2cEepromProgrammer writer)
        {
            if (await WriteFileContent(writer))
            {
                UIInfo.Instance.NoteAddLineString(Langs.write_ok);
                return true;
            }
            UIInfo.Instance.NoteAddLineString(Langs.write_ng);
            return false;
        }

        public static async Task<bool> RunWriteIdPage()
        {
            // Write validates the file first, since WriteFileContent reads from it.
            return await RunOperation(WriteIdPage, true, Langs.write, Langs.write_ng, Langs.write_ok, false);
        }

        /// <summary>
        /// Runs write, verify and lock in that fixed order on a writer that is already prepared. A
        /// step runs only if the previous ones succeeded, the stop flag is clear and its setting is
        /// on; a failing step throws with its ng text. If the stop flag is set partway through, the
        /// remaining steps are skipped and the current ok value, true, is returned.
        /// </summary>
        public static async Task<bool> RunWriteVerifyLock(I2cEepromProgrammer writer)
        {
            var auto_opt = ValidateAutoOptions();
            var start_opt = auto_opt.Item1;
            var tip_opt = auto_opt.Item2;
            // With invalid options the tip is shown, and ok stays false below, so no step runs.
            if (!start_opt)
            {
                tip_opt += ResourceDecryptor.LoadString(-841032549 ^ -841066529);
                UIInfo.Instance.NoteAddLineString(tip_opt);
                await MessageDialogs.ShowMessageAsync(tip_opt, null, null);
            }

            var ok = start_opt;
            if (ok && !BurnPara.Instance.Stop && CanAutoWrite())
            {
                ok = await WriteIdPage(writer);
                if (!ok)
                {
                    throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(~-985133406 ^ 985102899));
                }
            }

            if (ok && !BurnPara.Instance.Stop && CanAutoVerify())
            {
                ok = await VerifyIdPage(writer);
                if (!ok)
                {
                    throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(-828968521 ^ -828998951));
                }
            }

            if (ok && !BurnPara.Instance.Stop && CanAutoLock())
            {
                ok = await LockIdPage(writer);
                if (!ok)
                {
                    throw new Exception(Langs.lock_ng + ResourceDecryptor.LoadString(unchecked(297633511 + 1624546972) ^ 1922215661));
                }
            }

            return ok;
        }

        /// <summary>
        /// Runs the automatic loop. It validates options once, then each round waits for a chip
        /// when the chip power wait is on, prepares the writer, runs RunWriteVerifyLock and signals
        /// the result. A round repeats only after a success with the power wait on and the chip
        /// then reported off; otherwise the loop ends. Returns whether the last round succeeded.
        /// </summary>
        public static async Task<bool> Auto()
        {
            var IDPage = false;
            var Chip = false;
            var Done = false;
            var Tip = string.Empty;
            RaiseBurnBusyChanged(true);
            UIInfo.Instance.NoteClear();
            var auto_opt = ValidateAutoOptions();
            var start_opt = auto_opt.Item1;
            var tip_opt = auto_opt.Item2;
            if (start_opt)
            {
                while (true)
                {
                    var ChipOn = true;
                    IDPage = false;
                    Done = false;
                    Tip = string.Empty;
                    // The stop flag is cleared at the start of each round and set again after the
                    // loop, so Stop stays true whenever no automatic run is active.
                    BurnPara.Instance.Stop = false;

                    UIInfo.Instance.NoteClear();
                    if (CanAutoPowerChip())
                    {
                        UIInfo.Instance.NoteAddLineString(Langs.wait_chip_on + ResourceDecryptor.LoadString(-464039624 ^ -464004304));
                        ChipOn = await Verifier.WaitChipOnAsync();
                        if (!BurnPara.Instance.Stop & ChipOn)
                        {
                            UIInfo.Instance.NoteAddLineString(Langs.chip_on + ResourceDecryptor.LoadString(unchecked(1769148973 + 1619025755) ^ -906790864));
                        }
                    }
                    // Without the chip power wait, ChipOn stays true and exactly one round is
                    // done; a failed wait ends the loop before any device work.
                    if (!ChipOn)
                    {
                        break;
                    }
                    I2cEepromProgrammer writer = null;
                    ChipProgrammer.StartTimer();
                    try
                    {
                        try
                        {
                            (bool, bool, I2cEepromProgrammer) ok = await PrepareAutoWriter();
                            var Ok = ok.Item1;
                            Chip = ok.Item2;
                            writer = ok.Item3;
                            if (Ok)
                            {
                                UIInfo.LogInsertTitle($"{Langs.execute}{Langs.idpage_auto_cfg}{ResourceDecryptor.LoadString(-47029932 ^ -47025826)}{UIInfo.Instance.ChipName}{ResourceDecryptor.LoadString(-353908947 ^ -353923415)}{ResourceDecryptor.LoadString(unchecked(1707437377 - -504114613) ^ -2083450410)}");
                                UIInfo.Instance.NoteAddLineString($"{Langs.execute}{Langs.idpage_auto_cfg}{ResourceDecryptor.LoadString(219438982 ^ 219434892)}{UIInfo.Instance.ChipName}{ResourceDecryptor.LoadString(1860311265 ^ 1078709034 ^ 782867023)}{ResourceDecryptor.LoadString(unchecked(-1125739698 - 739848275) ^ -1865553445)}");
                                if (await RunWriteVerifyLock(writer))
                                {
                                    await Task.Delay(1000);
                                    Done = true;
                                    IDPage = true;
                                }
                                if (!IDPage)
                                {
                                    // A false result that did not throw, such as after invalid
                                    // options, still becomes an error here, so Tip always carries
                                    // the failure text.
                                    throw new Exception(Langs.auto_ng + ResourceDecryptor.LoadString(-552801000 ^ -552809222));
                                }
                            }
                        }
                        catch (Exception eX)
                        {
                            Tip = eX.Message;
                        }
                    }
                    finally
                    {
                        // Cleanup runs only after power-on; when the device never powered on, only
                        // the error text is added to the note.
                        if (Chip)
                        {
                            // A manual stop sets the stop flag and skips both the sound and the
                            // result flag.
                            if (BurnPara.Instance.Stop)
                            {
                                writer?.TrySetStopFlag();
                            }
                            else if (IDPage)
                            {
                                SoundPlayer.Play(SoundPlayer.SoundType.Success);
                                writer?.TrySetTertiaryFlag();
                                UIInfo.Instance.NoteAddLineString(Langs.auto_ok + ResourceDecryptor.LoadString(-757218276 ^ -757209602));
                            }
                            else
                            {
                                SoundPlayer.Play(SoundPlayer.SoundType.Error);
                                writer?.TrySetSecondaryFlag();
                                UIInfo.Instance.NoteAddLineString(Langs.auto_ng + ResourceDecryptor.LoadString(-34406032 ^ -34398062));
                            }

                            writer?.SendLockBits();
                            writer?.ResetAndClose();
                            UIInfo.Instance.NoteAddString(ResourceDecryptor.LoadString(569067482 ^ -113728984 ^ -657231932) + ChipProgrammer.GetElapsedText());
                            UIInfo.LogAppendContent(UIInfo.Instance.Note, true);
                        }
                        else if (Tip.Length > 0)
                        {
                            UIInfo.Instance.NoteAddLineString(Tip);
                        }

                        ChipProgrammer.StopTimer();
                        if (Tip.Length > 0)
                        {
                            await MessageDialogs.ShowMessageAsync(Tip, null, null);
                        }
                    }

                    // The next round starts only when this one succeeded and the chip is reported
                    // off again; otherwise the writer reference is dropped and the loop ends.
                    if (Done && IDPage && !BurnPara.Instance.Stop && CanAutoPowerChip())
                    {
                        UIInfo.Instance.NoteAddLineString(Langs.wait_chip_off + ResourceDecryptor.LoadString(unchecked(-(450658404)) ^ -450628204));
                        if (await Verifier.ValidateChipAsync())
                        {
                            await Task.Delay(100);
                            UIInfo.Instance.NoteAddLineString(Langs.chip_off + ResourceDecryptor.LoadString(unchecked(-2026151791 + 2146620343) ^ 120471024));
                            continue;
                        }
                    }

                    writer = null;
                    break;
                }

                // Checked after the loop, so a stop during any round is noted exactly once.
                if (BurnPara.Instance.Stop)
                {
                    UIInfo.Instance.NoteAddLineString(Langs.stop_manually);
                }

                // EndBusy is called once for the whole automatic run, not once per round.
                ChipProgrammer.EndBusy();
                BurnPara.Instance.Stop = true;
            }
            else
            {
                UIInfo.Instance.NoteAddLineString(tip_opt);
                await MessageDialogs.ShowMessageAsync(tip_opt, null, null);
            }

            RaiseBurnBusyChanged(false);
            return IDPage;
        }

        /// <summary>
        /// Reads the lock state on a worker thread. On success the state is stored in UIInfo and
        /// written to the note through the value captured by the lambda; otherwise the ng note is
        /// added and false returned.
        /// </summary>
        private static async Task<bool> GetLockStatus(I2cEepromProgrammer writer)
        {
            var state = UsbFlashProgrammer.LockState.Failed;
            var ok = await Task.Run(async () => 
            {
                var status = writer.ReadStatus();
                var success = status.Item1;
                var lockState = status.Item2;
                if (success)
                {
                    state = lockState;
                    UIInfo.Instance.IdPageLockState = lockState;
                }
                return success;
            });
            if (ok)
            {
                UIInfo.Instance.NoteAddLineString(Langs.get_lock_status_ok + ResourceDecryptor.LoadString(unchecked(1707437377 - -504114613) ^ -2083420354) + state.ToString());
            }
            else
            {
                UIInfo.Instance.NoteAddLineString(Langs.get_lock_status_ng);
            }
            return ok;
        }

        public static async Task<bool> RunGetLockStatus()
        {
            // Querying the lock state needs no file.
            return await RunOperation(GetLockStatus, false, Langs.get_lock_status, Langs.get_lock_status_ng, Langs.get_lock_status_ok, true);
        }
        /// <summary>
        /// Issues the lock through SendEraseRequest on a worker thread and notes the result; on
        /// failure the note adds that the ID page cannot be relocked.
        /// </summary>
        private static async Task<bool> LockIdPage(I2cEepromProgrammer writer)
        {
            var ok = await Task.Run(async () => 
            {
                string message = Langs.Lock + ResourceDecryptor.LoadString(-324242588 ^ -324206666);
                UIInfo.Instance.NoteAddLineString(message);
                return writer.SendEraseRequest();
            });
            if (ok)
            {
                UIInfo.Instance.NoteAddLineString(Langs.lock_ok);
            }
            else
            {
                UIInfo.Instance.NoteAddLineString(Langs.lock_ng + ResourceDecryptor.LoadString(-1438502636 ^ -1438467442) + Langs.idpage_cannot_relock);
            }
            return ok;
        }

        public static async Task<bool> RunLockIdPage()
        {
            // Locking needs no file, and its failure text also says the ID page cannot be
            // relocked.
            return await RunOperation(LockIdPage, false, Langs.Lock, Langs.lock_ng + ResourceDecryptor.LoadString(unchecked(1769148973 + 1619025755) ^ -906757614) + Langs.idpage_cannot_relock, Langs.lock_ok, false);
        }
        /// <summary>
        /// A single TrySendWithRetry call carries the address, the buffer, its length and a 1000
        /// argument; its result is passed through.
        /// </summary>
        private static async Task<bool> WriteBlockDirect(I2cEepromProgrammer writer, uint addr, byte[] buf, int length)
        {
            return await Task.Run(async () =>
            {
                if (writer.TrySendWithRetry(UsbFlashProgrammer.AddressCommand.Eeprom, addr, buf, (uint)length, 1000))
                {
                    return true;
                }
                return false;
            });
        }
        /// <summary>
        /// Allocates IdPageValue bytes, passes them to WriteBlockDirect at address 0 and returns
        /// its result together with that buffer. The read note is skipped while verifyInProgress is
        /// set, so verification logs only its own line.
        /// </summary>
        private static async Task<(bool ok, byte[] data)> ReadIdPageData(I2cEepromProgrammer writer)
        {
            // Replaced inside the worker lambda, so the returned tuple carries the buffer that was
            // actually used.
            byte[] buf = new byte[0];
            var ok = await Task.Run(async () =>
            {
                buf = new byte[UIInfo.Instance.IdPageValue];
                if (!verifyInProgress)
                {
                    UIInfo.Instance.NoteAddLineString($"{Langs.read}{ResourceDecryptor.LoadString(654642151 ^ 654646253)}{ResourceDecryptor.LoadString(unchecked(-(-58892890)) ^ 58861946)}{ResourceDecryptor.LoadString(unchecked(1707437377 - -504114613) ^ -2083419396)}{UIInfo.Instance.IdPageValue}{ResourceDecryptor.LoadString(1404010539 ^ 1403980879)}");
                }
                return await WriteBlockDirect(writer, 0u, buf, (int)UIInfo.Instance.IdPageValue);
            });
            return (ok, buf);
        }
        /// <summary>
        /// Clears verifyInProgress so the read note is printed, then on success offers to save the
        /// data; the outcome of saving does not change the returned true.
        /// </summary>
        private static async Task<bool> ReadIdPage(I2cEepromProgrammer writer)
        {
            verifyInProgress = false;
            var output_fc = await ReadIdPageData(writer);
            var ok2 = output_fc.Item1;
            var Data = output_fc.Item2;
            if (ok2)
            {
                UIInfo.Instance.NoteAddLineString(Langs.read_ok);
                await SaveReadData(Data);
                return true;
            }
            UIInfo.Instance.NoteAddLineString(Langs.read_ng);
            return false;
        }
        public static async Task<bool> RunReadIdPage()
        {
            // Reading needs no source file; the data is saved through the dialog afterwards.
            return await RunOperation(ReadIdPage, false, Langs.read, Langs.read_ng, Langs.read_ok, false);
        }

        /// <summary>
        /// Shows a WPF SaveFileDialog with the given default name, and with the given filter or a
        /// built-in one when none is given. Returns the chosen path, or an empty string on cancel;
        /// comparing ShowDialog's nullable result with true treats null as cancel.
        /// </summary>
        private static string ShowSaveDialog(string configPath = "", string filter = "")
        {
            var sfd = new SaveFileDialog
            {
                Title = ResourceDecryptor.LoadString(-1895450549 ^ -1895435823),
                Filter = string.IsNullOrEmpty(filter) ? ResourceDecryptor.LoadString(1364179761 >> 4 ^ 85242373) : filter,
                FileName = configPath,
                RestoreDirectory = true,
                CheckPathExists = true,
                OverwritePrompt = true
            };

            if (sfd.ShowDialog() == true)
            {
                return sfd.FileName;
            }
            return string.Empty;
        }
        /// <summary>
        /// The lambda is invoked directly, not through Task.Run, so the dialog opens on the thread
        /// that resumed ReadIdPage. Returns true once a path is chosen; an exception gives false.
        /// </summary>
        private static async Task<bool> SaveReadData(byte[] Data)
        {
            string text = string.Empty;
            bool result = false;
            try
            {
                result = await new Func<Task<bool>>(async () => 
                {
                    text = ShowSaveDialog(UIInfo.Instance.ChipName + ResourceDecryptor.LoadString(-1001738732 ^ -1001774432), "");
                    if (text.Length > 0)
                    {
                        WriteBytesToFile(text, Data);
                        return true;
                    }
                    return false;
                })();
            }
            catch (Exception ex)
            {
                _ = ex.Message;
            }
            return result;
        }
        /// <summary>
        /// Compares the file with check_datas over the shorter of the two lengths and returns
        /// (match, first differing offset, file byte, buffer byte). For example, a 100-byte file
        /// against a 256-byte buffer checks only 100 bytes, and an empty file matches. If the file
        /// cannot be opened or read, the result is false with offset 0.
        /// </summary>
        private static (bool, uint, byte, byte) CompareFileBytes(string file, byte[] check_datas)
        {
            bool item = true;
            uint item2 = 0u;
            byte item3 = 0;
            byte item4 = 0;
            try
            {
                using FileStream fileStream = new FileStream(file, FileMode.Open, FileAccess.Read);
                int num = (int)Math.Min(fileStream.Length, check_datas.Length);
                byte[] array = new byte[num];
                num = fileStream.Read(array, 0, num);
                for (int i = 0; i < num; i++)
                {
                    if (array[i] != check_datas[i])
                    {
                        item = false;
                        item2 = (uint)i;
                        item3 = array[i];
                        item4 = check_datas[i];
                        break;
                    }
                }
            }
            catch
            {
                item = false;
            }

            return (item, item2, item3, item4);
        }
        /// <summary>
        /// Reads the ID page with verifyInProgress set, so only the verify note appears. It then
        /// clears the flag and compares the file with the buffer, using only the match flag of
        /// CompareFileBytes.
        /// </summary>
        private static async Task<bool> VerifyIdPage(I2cEepromProgrammer writer)
        {
            return await Task.Run(async () =>
            {
                var ok = false;
                verifyInProgress = true;
                UIInfo.Instance.NoteAddLineString($"{Langs.verify}{ResourceDecryptor.LoadString(1354361084 ^ 1354365174)}{ResourceDecryptor.LoadString(unchecked(-678031025 + -981251822) ^ -1659252415)}{ResourceDecryptor.LoadString(577827703 ^ 577794229)}{UIInfo.Instance.IDPageFilePath}");
                var output_fc = await ReadIdPageData(writer);
                var ok2 = output_fc.Item1;
                var buf = output_fc.Item2;
                verifyInProgress = false;
                if (ok2)
                {
                    var check_ret = CompareFileBytes(UIInfo.Instance.IDPageFilePath, buf);
                    var output_ok = check_ret.Item1;
                    if (output_ok) ok = true;
                }
                if (ok)
                {
                    UIInfo.Instance.NoteAddLineString(Langs.verify_ok);
                    return true;
                }
                else
                {
                    UIInfo.Instance.NoteAddLineString(Langs.verify_ng);
                    return false;
                }
            });
        }

        /// <summary>
        /// The file check is on because verification compares against IDPageFilePath.
        /// </summary>
        public static async Task<bool> RunVerifyIdPage()
        {
            return await RunOperation(VerifyIdPage, true, Langs.verify, Langs.verify_ng, Langs.verify_ok, false);
        }
    }
}

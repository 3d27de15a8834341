/*
 * Drives the ID page of an SPI EEPROM chip through a USB programmer: it writes a binary file into
 * the page, reads the page back and saves it, compares it with the file, reads the lock status,
 * locks the page, and runs an automatic write-verify-lock sequence that can repeat chip after
 * chip. Each single operation passes a WriterOperation to RunOperationAsync, which checks the file
 * when asked and opens a session with PrepareWriterAsync. After the step it releases the device
 * with result flags, lock bits and a reset. Settings, the file path, the ID page size
 * (SpiSecondaryValue) and the note text all come from the shared UI.Instance singleton, and
 * BP.Instance.Stop carries stop requests. AutoRunChanged and AutoVerifyChanged are raised with
 * true when a single operation or the auto run starts and with false when it ends, including early
 * exits.
 */
using System.IO;
using System.Windows;
using Microsoft.Win32;
using MsgBox = DialogHelpers.MessageDialogs;
using UI = PrileNia.Resources.UIInfo;
using BP = PrileNia.Resources.BurnPara;
using UsbFlashProgrammer = UsbSupport.UsbFlashProgrammer;
using ChipProgrammer = ChipProgramming.ChipProgrammer;
using Verifier = BinVerification.Verifier;
using SW = PrileNia.Resources.SoundPlayer;
using Langs = PrileNia.Resources.Langs;
using SpiEepromProgrammer = SpiEeprom.SpiEepromProgrammer;

namespace ChipDriver
{
    internal interface IIdPageWorkflow
    {
        private const string Name = "ID Page";
        /// <summary>
        /// Set only by VerifyDeviceAsync around its device read, so that ReadDeviceAsync skips its
        /// own read-length note during a verify; ReadFileAsync clears it before a plain read. Being
        /// static, it is shared by every caller.
        /// </summary>
        private static bool verifyInProgress;
        /// <summary>
        /// Raised with true at the start of RunOperationAsync and with false on each of its exits,
        /// so listeners can track when a single ID page operation is running.
        /// </summary>
        public static event Action<bool>? AutoRunChanged;
        protected static void RaiseAutoRunChanged(bool c)
        {
            AutoRunChanged?.Invoke(c);
        }
        /// <summary>
        /// Raised with true at the start of Auto and with false on its early exit and at its end.
        /// </summary>
        public static event Action<bool>? AutoVerifyChanged;
        protected static void RaiseAutoVerifyChanged(bool c)
        {
            AutoVerifyChanged?.Invoke(c);
        }
        /// <summary>
        /// Each auto option counts only while the secondary SPI area is available.
        /// </summary>
        private static bool IsAutoWriteEnabled()
        {
            return UI.Instance.IsSpiSecondaryAvailable && UI.Instance.IsOTPAutoWrite;
        }
        private static bool IsAutoVerifyEnabled()
        {
            return UI.Instance.IsSpiSecondaryAvailable && UI.Instance.IsOTPAutoVerify;
        }
        /// <summary>
        /// Auto lock also needs IsSpiSecondaryBlocked, so it can be off even when IsOTPAutoLock is
        /// set.
        /// </summary>
        private static bool IsAutoLockEnabled()
        {
            return UI.Instance.IsSpiSecondaryAvailable && UI.Instance.IsSpiSecondaryBlocked && UI.Instance.IsOTPAutoLock;
        }
        private static bool IsAutoBulkEnabled()
        {
            return UI.Instance.IsSpiSecondaryAvailable && UI.Instance.IsOTPAutoBulk;
        }
        /// <summary>
        /// True only when the chip type is SPI EEPROM, the secondary area is available and
        /// IsIDPageInsertToAuto is set.
        /// </summary>
        public static bool CanInsertIdPageAuto()
        {
            return UI.Instance.IsSpiEepromChipType && UI.Instance.IsSpiSecondaryAvailable && UI.Instance.IsIDPageInsertToAuto;
        }
        /// <summary>
        /// Joins the lock warning with the cannot-relock notice and returns whether the user
        /// confirmed.
        /// </summary>
        public static async Task<bool> ConfirmLockWarningAsync()
        {
            return await MsgBox.ConfirmAsync(Langs.warn_lock + Langs.idpage_cannot_relock, null, null);
        }
        /// <summary>
        /// Returns true without asking when auto lock is off, so callers can invoke it before every
        /// auto run.
        /// </summary>
        public static async Task<bool> ConfirmAutoLockWarningAsync()
        {
            if (IsAutoLockEnabled())
            {
                return await MsgBox.ConfirmAsync(Langs.warn_lock_in_auto + Langs.idpage_cannot_relock, null, null);
            }
            else
            {
                return true;
            }
        }
        /// <summary>
        /// Decides whether an auto run may start. If none of write, verify or lock is active, it
        /// fails with the select-option message. The file is checked only when write or verify will
        /// use it. Example: with write and verify off and lock on, it returns (true, empty) without
        /// looking at the file.
        /// </summary>
        private static (bool ok, string message) ValidateAutoOptions()
        {
            if (IsAutoWriteEnabled() || IsAutoVerifyEnabled() || IsAutoLockEnabled())
            {
                if (IsAutoWriteEnabled() || IsAutoVerifyEnabled())
                {
                    return CheckIdPageFile();
                }
                else
                {
                    return (true, string.Empty);
                }
            }
            else
            {
                return (false, Langs.pls_sel_auto_option + Langs.Reboot_Required);
            }
        }

        /// <summary>
        /// Checks in order: the chip type, a non-empty path, that the file exists, and that its
        /// size is at most SpiSecondaryValue. For a chip that is not an SPI EEPROM it returns false
        /// with an empty message. Example: with SpiSecondaryValue 256, a 300-byte file fails with
        /// the too-large message and a 256-byte file passes.
        /// </summary>
        private static (bool ok, string message) CheckIdPageFile()
        {
            bool ok = false;
            string message = string.Empty;
            if (UI.Instance.IsSpiEepromChipType)
            {
                if (UI.Instance.IDPageFilePath.Length > 0)
                {
                    if (File.Exists(UI.Instance.IDPageFilePath))
                    {
                        if (new FileInfo(UI.Instance.IDPageFilePath).Length <= UI.Instance.SpiSecondaryValue)
                        {
                            ok = true;
                        }
                        else
                        {
                            message = $"{Langs.file_larger_spiidpage}{Langs.Comma}{Langs.file}:{UI.Instance.IDPageFilePath}";
                        }
                    }
                    else
                    {
                        message = $"{Langs.cannot_find_file}:{UI.Instance.IDPageFilePath}{Langs.CRLF}";
                    }
                }
                else
                {
                    message = $"{Langs.pls_open_bin_file}{Langs.CRLF}";
                }
            }
            return (ok, message);
        }
        /// <summary>
        /// Reads at most a bytes from the start of the file, opened with ReadWrite sharing so
        /// another process may hold it open. The first value returned is the whole file length, not
        /// the number of bytes read. Example: a 1000-byte file with a = 256 gives (1000, 256
        /// bytes). An empty path, a &lt;= 0, a missing file or any I/O exception gives (0, empty
        /// array).
        /// </summary>
        private static (int length, byte[] data) ReadFilePrefix(string file, int a)
        {
            int length = 0;
            int FileLen = 0;
            byte[] data = Array.Empty<byte>();
            if (string.IsNullOrEmpty(file))
            {
                return (FileLen, data);
            }
            if (a <= 0)
            {
                return (FileLen, data);
            }
            try
            {
                if (!File.Exists(file))
                {
                    return (0, data);
                }
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    FileLen = (int)fs.Length;
                    length = Math.Min(FileLen, a);
                    data = new byte[length];
                    int data_len = fs.Read(data, 0, length);
                    // A single Read may return fewer bytes than requested, so the array is trimmed
                    // to the count actually read.
                    if (data_len < length)
                    {
                        length = data_len;
                        Array.Resize(ref data, length);
                    }
                }
            }
            catch (Exception)
            {
                FileLen = 0;
                data = Array.Empty<byte>();
            }
            return (FileLen, data);
        }
        /// <summary>
        /// Creates or truncates the file and writes all of Data. An empty array writes nothing and
        /// returns false, as does any exception.
        /// </summary>
        private static bool WriteBytesToFile(string file, byte[] Data)
        {
            try
            {
                if (Data.Length != 0)
                {
                    using (FileStream fs = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
                    {
                        fs.Write(Data, 0, Data.Length);
                    }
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
        /// Builds a programmer only when the reference is null; PrepareWriterAsync always passes
        /// null, so each session gets a new instance.
        /// </summary>
        private static void EnsureWriter(ref SpiEepromProgrammer writer)
        {
            if (writer == null)
            {
                writer = new SpiEepromProgrammer();
            }
        }

        private static async Task<bool> CheckSessionAsync()
        {
            return await ChipProgrammer.CheckDeviceAndChipAsync();
        }

        /// <summary>
        /// Powers the device only for SPI EEPROM chips; for any other chip type it returns false
        /// without touching the device.
        /// </summary>
        private static async Task<bool> IdPageAutoCheckAsync(SpiEepromProgrammer writer)
        {
            if (UI.Instance.IsSpiEepromChipType)
            {
                if (await writer.TryPowerOnAsync())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Runs the three setup calls in this order, and the &amp;&amp; stops at the first that
        /// fails.
        /// </summary>
        private static bool IsDeviceReady(SpiEepromProgrammer writer)
        {
            if (writer.TrySetPrimaryFlag() && writer.WriteChipInfo() && writer.ApplyProtectionSetting())
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Opens a device session. In the returned tuple, Process is true only when IsDeviceReady
        /// passed and Successful is true once power-on passed, and callers read them as (ready,
        /// powered). If the session check fails, the writer stays null and both values are false. A
        /// caller that gets Successful true must still release the device even when Process is
        /// false.
        /// </summary>
        public static async Task<(bool Process, bool Successful, SpiEepromProgrammer writer)> PrepareWriterAsync()
        {
            bool Successful = false;
            bool Process = false;
            SpiEepromProgrammer writer = null!;
            if (await CheckSessionAsync())
            {
                // Busy state is entered only after the session check passes; both callers call
                // ChipProgrammer.EndBusy after their device work.
                ChipProgrammer.BeginBusy();
                EnsureWriter(ref writer);
                if (await IdPageAutoCheckAsync(writer))
                {
                    Successful = true;
                    if (IsDeviceReady(writer))
                    {
                        Process = true;
                    }
                }
            }
            return (Process, Successful, writer);
        }
        /// <summary>
        /// Shared wrapper for the single operations. With check_file set, it aborts with a note and
        /// a dialog before any device access when the file check fails. A step that returns false
        /// is turned into an exception carrying operate_ng, so every failure reaches the same error
        /// path.
        /// </summary>
        private static async Task<bool> RunOperationAsync(WriterOperation operate_fuc, bool check_file, string operate_name, string operate_ng, string operate_ok, bool check_reload_fSpi = false)
        {
            bool ok = false;
            bool powered = false;
            string error = string.Empty;
            RaiseAutoRunChanged(true);
            UI.Instance.NoteClear();
            if (check_file)
            {
                var (ret_ok, ret_message) = CheckIdPageFile();
                if (ret_ok == false)
                {
                    UI.Instance.NoteAddLineString(ret_message);
                    await MsgBox.ShowMessageAsync(ret_message, null, null);
                    RaiseAutoRunChanged(false);
                    return false;
                }
            }
            SpiEepromProgrammer writer = null!;
            UI.LogInsertTitle($"{operate_name}{UI.Instance.ChipName}{Langs.Start}");
            // The timer starts before session setup, so the elapsed time reported at the end
            // includes power-on and setup.
            ChipProgrammer.StartTimer();
            try
            {
                try
                {
                    var (writer_ok, powered_ok, _writer) = await PrepareWriterAsync();
                    // powered is taken from the power-on result rather than the ready result, so
                    // the device is still released when setup after power-on fails.
                    powered = powered_ok;
                    writer = _writer;
                    if (writer_ok)
                    {
                        UI.Instance.NoteAddLineString($"{operate_name}{UI.Instance.ChipName}{Langs.Start}{Langs.CRLF}");
                        if (await operate_fuc(writer) == true)
                        {
                            ok = true;
                        }
                        if (!ok)
                        {
                            // Throwing here moves the failure text into error, which the finally
                            // shows only after the device has been released.
                            throw new Exception($"{operate_ng}{Langs.CRLF}");
                        }
                    }
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
            }
            finally
            {
                // Device cleanup runs only after a successful power-on. It sets the tertiary flag
                // on success or the secondary flag on failure, then sends lock bits, resets and
                // closes, and finally adds the elapsed time to the note and appends the note to
                // the log.
                if (powered)
                {
                    if (ok)
                    {
                        SW.Play(SW.SoundType.Success);
                        writer?.TrySetTertiaryFlag();
                    }
                    else
                    {
                        SW.Play(SW.SoundType.Error);
                        writer?.TrySetSecondaryFlag();
                    }
                    writer?.SendLockBits();
                    writer?.ResetAndClose();
                    UI.Instance.NoteAddString($"{Langs.End}{ChipProgrammer.GetElapsedText()}");
                    UI.LogAppendContent(UI.Instance.Note, true);
                }
                // Runs on every path through the try, whatever the outcome of the step.
                ChipProgrammer.StopTimer();
                ChipProgrammer.EndBusy();
                if (error.Length > 0)
                {
                    await MsgBox.ShowMessageAsync(error, null, null);
                }
            }
            RaiseAutoRunChanged(false);
            return ok;
        }
        /// <summary>
        /// On a pool thread, sends the ID page address command and then the buffer, passing 2000 to
        /// the send and to the ready wait. Success depends only on the two sends; the result of
        /// WaitUntilReady is not checked.
        /// </summary>
        private static async Task<bool> WriteBlockAsync(SpiEepromProgrammer writer, uint addr, byte[] buf, int length)
        {
            return await Task.Run(() =>
            {
                if (writer.TrySendAddressCommand(UsbFlashProgrammer.AddressCommand.IdPage, addr) && writer.TrySendWithTimeout(buf, length, 2000))
                {
                    writer.WaitUntilReady(2000);
                    return true;
                }
                return false;
            });
        }
        /// <summary>
        /// Writes at most SpiSecondaryValue bytes of the ID page file as one block at address 0. If
        /// the file is empty, missing or unreadable, it notes length 0 and returns true without
        /// writing.
        /// </summary>
        private static async Task<bool> WriteFileAsync(SpiEepromProgrammer writer)
        {
            return await Task.Run(async () =>
            {
                bool ok = true;
                byte[] data = ReadFilePrefix(UI.Instance.IDPageFilePath, UI.Instance.SpiSecondaryValue).data;
                var message = $"{Langs.write}{Langs.Comma}{Langs.file}:{UI.Instance.IDPageFilePath}{Langs.Comma}{Langs.length}{data.Length}{Langs.End0A}";
                UI.Instance.NoteAddLineString(message);
                if (data.Length > 0)
                {
                    ok = await WriteBlockAsync(writer, 0, data, data.Length);
                }
                return ok;
            });
        }
        /// <summary>
        /// Wraps the file write with the ok or ng note. WriteAsync uses it, and so does the auto
        /// sequence.
        /// </summary>
        private static async Task<bool> WriteDeviceAsync(SpiEepromProgrammer writer)
        {
            if (await WriteFileAsync(writer))
            {
                UI.Instance.NoteAddLineString(Langs.write_ok);
                return true;
            }
            UI.Instance.NoteAddLineString(Langs.write_ng);
            return false;
        }
        public static async Task<bool> WriteAsync()
        {
            return await RunOperationAsync(WriteDeviceAsync, true, Langs.write, Langs.write_ng, Langs.write_ok, false);
        }
        /// <summary>
        /// Reads length bytes from the ID page at addr into buf through TrySendWithRetry, passing
        /// 1000 as its last argument.
        /// </summary>
        private static async Task<bool> ReadBlockAsync(SpiEepromProgrammer writer, uint addr, byte[] buf, int length)
        {
            return await Task.Run(() =>
            {
                if (writer.TrySendWithRetry(UsbFlashProgrammer.AddressCommand.IdPage, addr, buf, (uint)length, 1000))
                {
                    return true;
                }
                return false;
            });
        }
        /// <summary>
        /// Always reads the full SpiSecondaryValue bytes from address 0, whatever the file size.
        /// The buffer is created inside the lambda and is returned even when the read fails, so
        /// callers must check ok before using it.
        /// </summary>
        private static async Task<(bool ok, byte[] Data)> ReadDeviceAsync(SpiEepromProgrammer writer)
        {
            byte[] buffer = Array.Empty<byte>();
            bool ok = await Task.Run(async () => { 
                buffer = new byte[UI.Instance.SpiSecondaryValue];
                if (verifyInProgress == false)
                {
                    UI.Instance.NoteAddLineString($"{Langs.read}{Langs.Comma}{Langs.length}{UI.Instance.SpiSecondaryValue}{Langs.End0A}");
                }
                return await ReadBlockAsync(writer, 0, buffer, UI.Instance.SpiSecondaryValue);
            });
            return (ok : ok, Data : buffer);
        }
        /// <summary>
        /// Clears verifyInProgress so that the read length is noted, then offers to save the dump.
        /// It returns true after a good read even if the user cancels the dialog or saving fails,
        /// because the result of SaveDumpAsync is not checked.
        /// </summary>
        private static async Task<bool> ReadFileAsync(SpiEepromProgrammer writer)
        {
            verifyInProgress = false;
            var (read_ok, Data) = await ReadDeviceAsync(writer);
            if (read_ok)
            {
                UI.Instance.NoteAddLineString($"{Langs.read_ok}");
                await SaveDumpAsync(Data);
                return true;
            }
            else
            {
                UI.Instance.NoteAddLineString($"{Langs.read_ng}");
            }
            return false;
        }
        public static async Task<bool> ReadAsync()
        {
            return await RunOperationAsync(ReadFileAsync, false, Langs.read, Langs.read_ng, Langs.read_ok, false);
        }
        /// <summary>
        /// Returns the chosen path, or an empty string on cancel. An empty filter falls back to the
        /// BIN filter, and the default name comes from the caller. SaveFileDialog needs the UI
        /// thread, which SaveDumpAsync provides.
        /// </summary>
        private static string ShowSaveDialog(string FileName = "", string filter = "")
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog
            {
                Title = Langs.Save,
                Filter = string.IsNullOrEmpty(filter) ? Langs.BINfile : filter,
                FileName = FileName,
                RestoreDirectory = true,
                CheckPathExists = true,
                OverwritePrompt = true
            };
            if (saveFileDialog.ShowDialog() == true)
            {
                return saveFileDialog.FileName;
            }
            else
            {
                return string.Empty;
            }
        }
        private static async Task<bool> SaveDumpAsync(byte[] Data)
        {
            bool ok = false;
            try
            {
                // The dialog is marshalled to the UI thread because this may run from a pool
                // thread inside ReadFileAsync. The result is true whenever a path was chosen,
                // whatever WriteBytesToFile returns; an exception leaves ok false.
                ok = await Application.Current.Dispatcher.InvokeAsync(() => {
                    string file = ShowSaveDialog(UI.Instance.ChipName + Langs.BIN, string.Empty);
                    if (file.Length > 0)
                    {
                        WriteBytesToFile(file, Data);
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                });
            }
            catch (Exception)
            {
            }
            return ok;
        }
        /// <summary>
        /// Compares only the common prefix, min(file length, data length) bytes, and reports the
        /// first differing offset with the file byte b and the device byte c. Example: file 00 11
        /// 22 and data 00 11 33 FF give (false, 2, 0x22, 0x33). Device bytes past the end of the
        /// file are not compared, so a short file can match a full-page read. Any I/O error gives
        /// equal false.
        /// </summary>
        private static (bool equal, uint position, byte b, byte c) CompareFileWithBytes(string file, byte[] data)
        {
            bool equal = true;
            uint position = 0;
            byte b_diff = 0;
            byte c_diff = 0;
            try
            {
                using (FileStream fs = new FileStream(file, FileMode.Open, FileAccess.Read))
                {
                    int length = (int)Math.Min(fs.Length, data.Length);
                    byte[] fileData = new byte[length];
                    // length becomes the count Read returned, so the loop never compares bytes
                    // that were not filled.
                    length = fs.Read(fileData, 0, length);
                    for (int i = 0; i < length; i++)
                    {
                        if (fileData[i] != data[i])
                        {
                            equal = false;
                            position = (uint)i;
                            b_diff = fileData[i];
                            c_diff = data[i];
                            break;
                        }
                    }
                }
            }
            catch
            {
                equal = false;
            }
            return (equal, position, b_diff, c_diff);
        }
        /// <summary>
        /// Sets verifyInProgress around the device read to suppress the read-length note, then
        /// compares the file with the read buffer. A failed read counts as a mismatch and notes
        /// verify_ng.
        /// </summary>
        private static async Task<bool> VerifyDeviceAsync(SpiEepromProgrammer writer)
        {
            bool ok = await Task.Run(async () => {
                bool equal = false;
                verifyInProgress = true;
                UI.Instance.NoteAddLineString($"{Langs.verify}{Langs.Start}{Langs.Comma}{Langs.file}:{UI.Instance.IDPageFilePath}");
                var (read_ok, data) = await ReadDeviceAsync(writer);
                verifyInProgress = false;
                if (read_ok)
                {
                    if (CompareFileWithBytes(UI.Instance.IDPageFilePath, data).equal)
                    {
                        equal = true;
                    }
                }
                if (equal)
                {
                    UI.Instance.NoteAddLineString($"{Langs.verify_ok}");
                }
                else
                {
                    UI.Instance.NoteAddLineString($"{Langs.verify_ng}");
                }
                return equal;
            });
            return ok;
        }
        public static async Task<bool> VerifyAsync()
        {
            return await RunOperationAsync(VerifyDeviceAsync, true, Langs.verify, Langs.verify_ng, Langs.verify_ok, false);
        }
        /// <summary>
        /// Reads the status on a pool thread. On success it stores the lock state in
        /// UI.Instance.IdPageLockState and notes its name. On failure the state stays Failed and
        /// the UI value is left unchanged.
        /// </summary>
        private static async Task<bool> LockStatusCheckAsync(SpiEepromProgrammer writer)
        {
            var state = UsbFlashProgrammer.LockState.Failed;
            bool ok = await Task.Run(() =>
            {
                var (read_ok, a) = writer.ReadStatus();
                if (read_ok)
                {
                    state = a;
                    UI.Instance.IdPageLockState = a;
                }
                return read_ok;
            });

            if (ok)
            {
                UI.Instance.NoteAddLineString($"{Langs.get_lock_status_ok}{Langs.Colon}{state.ToString()}");
            }
            else 
            {
                UI.Instance.NoteAddLineString($"{Langs.get_lock_status_ng}");
            }
            return ok;
        }
        public static async Task<bool> LockStatusAsync()
        {
            return await RunOperationAsync(LockStatusCheckAsync, false, Langs.get_lock_status, Langs.get_lock_status_ng, Langs.get_lock_status_ok, true);
        }
        /// <summary>
        /// The lock outcome is whatever SendEraseRequest returns; on failure the note adds the
        /// cannot-relock notice.
        /// </summary>
        private static async Task<bool> LockDeviceAsync(SpiEepromProgrammer writer)
        {
            var ok = false;
            await Task.Run(() =>
            {
                string statusText = $"{Langs.Lock}{Langs.Start}";
                UI.Instance.NoteAddLineString(statusText);
                ok = writer.SendEraseRequest();
            });
            if (ok)
            {
                UI.Instance.NoteAddLineString($"{Langs.lock_ok}");
            }
            else 
            {
                UI.Instance.NoteAddLineString($"{Langs.lock_ng}{Langs.Comma}{Langs.idpage_cannot_relock}");
            }
            return ok;
        }
        /// <summary>
        /// Skips the file check because locking sends no file data; the failure text passed in
        /// carries the cannot-relock notice.
        /// </summary>
        public static async Task<bool> LockAsync()
        {
            return await RunOperationAsync(LockDeviceAsync, false, Langs.Lock, $"{Langs.lock_ng}{Langs.Comma}{Langs.idpage_cannot_relock}",  Langs.lock_ok, false);
        }
        /// <summary>
        /// Runs write, verify and lock in that order, each only when its auto option is on and no
        /// stop has been requested. A failed step throws with a reboot and rerun message instead of
        /// returning false, so the caller's catch reports it. Invalid options show a message and
        /// return false without touching the device. Example: with write off and verify and lock
        /// on, only verify and then lock run. A stop mid-run skips the rest and returns true.
        /// </summary>
        public static async Task<bool> WriteVerifyLockAsync(SpiEepromProgrammer writer)
        {
            var (valid, message) = ValidateAutoOptions();
            if (!valid)
            {
                message += Langs.CRLF;
                UI.Instance.NoteAddLineString(message);
                await MsgBox.ShowMessageAsync(message, null, null);
            }
            bool ok = valid;
            if (ok && !BP.Instance.Stop && IsAutoWriteEnabled())
            {
                ok = await WriteDeviceAsync(writer);
                if (!ok)
                {
                    throw new Exception($"{Langs.write_ng}{Langs.Reboot_Required}{Langs.Comma}{Langs.spinor_program_rerun}");
                }
            }
            if (ok && !BP.Instance.Stop && IsAutoVerifyEnabled())
            {
                ok = await VerifyDeviceAsync(writer);
                if (!ok)
                {
                    throw new Exception($"{Langs.verify_ng}{Langs.Reboot_Required}{Langs.Comma}{Langs.spinor_program_rerun}");
                }
            }
            if (ok && !BP.Instance.Stop && IsAutoLockEnabled())
            {
                ok = await LockDeviceAsync(writer);
                if (!ok)
                {
                    throw new Exception($"{Langs.lock_ng}{Langs.Reboot_Required}{Langs.Comma}{Langs.spinor_program_rerun}");
                }
            }
            return ok;
        }
        /// <summary>
        /// Runs WriteVerifyLockAsync once, or in bulk mode once per chip: wait for a chip, program
        /// it, wait for its removal, repeat. Options are checked once before the loop. The loop
        /// ends on a failed or stopped round, when bulk mode is off, or when a wait returns false.
        /// Stop is cleared at the start of each round and set to true when the run ends.
        /// </summary>
        public static async Task<bool> Auto()
        {
            bool ok = false;
            bool spi_ok = false;
            bool final_ok = false;
            string exec_err = string.Empty;
            RaiseAutoVerifyChanged(true);
            UI.Instance.NoteClear();
            var (_ok, msg) = ValidateAutoOptions();
            if (!_ok)
            {
                UI.Instance.NoteAddLineString(msg);
                await MsgBox.ShowMessageAsync(msg, null, null);
                RaiseAutoVerifyChanged(false);
                return ok;
            }
            do
            {
                bool chip_ok = true;
                ok = false;
                final_ok = false;
                exec_err = string.Empty;
                // Cleared at the start of each round, so only a stop requested during this round
                // ends it.
                BP.Instance.Stop = false;
                UI.Instance.NoteClear();
                if (IsAutoBulkEnabled())
                {
                    UI.Instance.NoteAddLineString($"{Langs.wait_chip_on}{Langs.Colon}{Langs.Wait}");
                    // In bulk mode a false result from the chip wait ends the loop before any
                    // device session opens.
                    chip_ok = await Verifier.WaitChipOnAsync();
                    if (!BP.Instance.Stop && chip_ok)
                    {
                        UI.Instance.NoteAddLineString($"{Langs.chip_on}{Langs.Colon}{Langs.Start}");
                    }
                }
                if (!chip_ok)
                {
                    break;
                }
                SpiEepromProgrammer writer = null!;
                ChipProgrammer.StartTimer();
                try
                {
                    try
                    {
                        var (writer_ok, powered_ok, _writer) = await PrepareWriterAsync();
                        // As in RunOperationAsync, cleanup depends on the power-on result, not on
                        // the ready result.
                        spi_ok = powered_ok;
                        writer = _writer;
                        if (writer_ok)
                        {
                            UI.LogInsertTitle($"{Langs.execute}{Langs.Space}{Langs.spi_idpage_auto_cfg}{Langs.Space}{UI.Instance.ChipName}{Langs.SPI}");
                            UI.Instance.NoteAddLineString($"{Langs.execute}{Langs.Space}{Langs.spi_idpage_auto_cfg}{Langs.Space}{UI.Instance.ChipName}{Langs.SPI}");
                            if (await WriteVerifyLockAsync(writer) == true)
                            {
                                await Task.Delay(1000);
                                final_ok = true;
                                ok = true;
                            }
                            if (!ok)
                            {
                                throw new Exception($"{Langs.auto_ng}{Langs.CRLF}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        exec_err = ex.Message;
                    }
                }
                finally
                {
                    // A stop takes precedence over the result: a stopped round sets the stop flag
                    // and plays no sound, even when every step succeeded.
                    if (spi_ok)
                    {
                        if (BP.Instance.Stop)
                        {
                            writer?.TrySetStopFlag();
                        }
                        else if (ok)
                        {
                            SW.Play(SW.SoundType.Success);
                            writer?.TrySetTertiaryFlag();
                            UI.Instance.NoteAddLineString($"{Langs.auto_ok}{Langs.CRLF}");
                        }
                        else
                        {
                            SW.Play(SW.SoundType.Error);
                            writer?.TrySetSecondaryFlag();
                            UI.Instance.NoteAddLineString($"{Langs.auto_ng}{Langs.CRLF}");
                        }
                        writer?.SendLockBits();
                        writer?.ResetAndClose();
                        UI.Instance.NoteAddString($"{Langs.End}{ChipProgrammer.GetElapsedText()}");
                        UI.LogAppendContent(UI.Instance.Note, true);
                    }
                    else if (exec_err.Length > 0)
                    {
                        UI.Instance.NoteAddLineString(exec_err);
                    }
                    ChipProgrammer.StopTimer();
                    if (exec_err.Length > 0)
                    {
                        await MsgBox.ShowMessageAsync(exec_err, null, null);
                    }
                }
                // Example: with bulk on, a successful round and no stop, the loop goes on to wait
                // for chip removal. A failure, a stop or bulk off ends the loop after this round.
                if (!(final_ok && ok) || BP.Instance.Stop || !IsAutoBulkEnabled())
                {
                    break;
                }
                UI.Instance.NoteAddLineString($"{Langs.wait_chip_off}{Langs.Colon}{Langs.Wait}");
                // A false result from the removal wait ends the loop instead of starting another
                // round.
                if (!await Verifier.ValidateChipAsync())
                {
                    break;
                }
                await Task.Delay(100);
                UI.Instance.NoteAddLineString($"{Langs.chip_off}{Langs.Colon}{Langs.End}");
            } while (true);
            if (BP.Instance.Stop)
            {
                UI.Instance.NoteAddLineString(Langs.stop_manually);
            }
            ChipProgrammer.EndBusy();
            // Leaves Stop set after every auto run; the next round start in a later run clears it
            // again.
            BP.Instance.Stop = true;
            RaiseAutoVerifyChanged(false);
            return ok;
        }
        /// <summary>
        /// Signature of the per-device steps that RunOperationAsync runs inside an open session;
        /// true means the step succeeded.
        /// </summary>
        private delegate Task<bool> WriterOperation(SpiEepromProgrammer writer);
    }
}

/*
 * Runs operations on a chip's OTP blocks through a flash programmer: erase, blank check, write
 * from files, read and save, verify, lock, and reading lock status, plus an automatic burn
 * sequence. Each manual operation goes through RunOperationAsync, which checks the block selection
 * and optionally the source files, opens the programmer with OpenWriterAsync, runs one worker
 * delegate, and then flags pass or fail, resets and closes the device, and logs the elapsed time.
 * Auto repeats RunBurnSequenceAsync (erase, write, verify, lock, each only if enabled) once per
 * chip; in bulk mode it waits for a chip to be inserted and removed between runs. All state is
 * shared and static: the UI info singleton (block list, selection, file paths, option flags, note
 * text), BurnPara.Stop, and showReadInfo. Two events report when manual and automatic runs start
 * and end.
 */
using System;
using System.Buffers.Binary;
using System.Threading.Tasks;

namespace OtpBurnerApp
{
    /// <summary>
    /// Every member is static, so flags such as showReadInfo are shared by all callers and persist
    /// from one operation to the next.
    /// </summary>
    internal class OtpBurner
    {
        const string Name = "OTP";
        /// <summary>
        /// Raised with true when RunOperationAsync starts and with false when it returns, including
        /// the early return after a failed file check.
        /// </summary>
        public static event Action<bool>? OperationStateChanged;
        /// <summary>
        /// Raised with true when Auto starts and with false just before it returns.
        /// </summary>
        public static event Action<bool>? AutoStateChanged;

        /// <summary>
        /// Controls whether ReadAllOtpAsync logs one line per block. Blank check and verify set it
        /// to false, and read-and-save sets it to true. It is never reset afterwards, so its value
        /// carries over into later calls.
        /// </summary>
        static bool showReadInfo = true;

        /// <summary>
        /// Signature of the worker steps that RunOperationAsync runs. A step gets an already opened
        /// and set-up programmer and reports success.
        /// </summary>
        private delegate Task<bool> WriterOperation(Flashing.FlashProgrammer writer);

        protected static void RaiseOperationStateChanged(bool c)
        {
            // The null-conditional call means raising the event with no subscribers does nothing.
            OperationStateChanged?.Invoke(c);
        }

        protected static void RaiseAutoStateChanged(bool c)
        {
            AutoStateChanged?.Invoke(c);
        }

        static ChipDescriptors.ChipInfo? FindSelectedChip()
        {
            // Looks up the chip descriptor by the manufacturer and chip name held in the UI state.
            // The result type is nullable.
            return ChipData.FlashVendorRegistry.Instance.FindChip(PrileNia.Resources.UIInfo.Instance.ChipManufacturer, PrileNia.Resources.UIInfo.Instance.ChipName);
        }

        /// <summary>
        /// Auto erase needs three things: OTP blocks exist, the auto-erase option is set, and the
        /// OTP-protected option is set. If protection is off, erase is skipped even when its option
        /// is ticked.
        /// </summary>
        static bool IsAutoEraseEnabled()
        {
            if (PrileNia.Resources.UIInfo.Instance.HasOtpBlocks && PrileNia.Resources.UIInfo.Instance.IsOTPAutoErase && PrileNia.Resources.UIInfo.Instance.IsOtpProtected)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Auto write needs OTP blocks and the auto-write option.
        /// </summary>
        static bool IsAutoWriteEnabled()
        {
            if (PrileNia.Resources.UIInfo.Instance.HasOtpBlocks && PrileNia.Resources.UIInfo.Instance.IsOTPAutoWrite)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Auto verify needs OTP blocks and the auto-verify option.
        /// </summary>
        static bool IsAutoVerifyEnabled()
        {
            if (PrileNia.Resources.UIInfo.Instance.HasOtpBlocks && PrileNia.Resources.UIInfo.Instance.IsOTPAutoVerify)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Auto lock needs OTP blocks, the auto-lock option and the lock-enabled option.
        /// </summary>
        static bool IsAutoLockEnabled()
        {
            if (PrileNia.Resources.UIInfo.Instance.HasOtpBlocks && PrileNia.Resources.UIInfo.Instance.IsOTPAutoLock && PrileNia.Resources.UIInfo.Instance.IsOtpLockEnabled)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Bulk mode makes Auto loop over several chips. It depends on OTP blocks and the auto-bulk
        /// option.
        /// </summary>
        static bool IsAutoBulkEnabled()
        {
            if (PrileNia.Resources.UIInfo.Instance.HasOtpBlocks && PrileNia.Resources.UIInfo.Instance.IsOTPAutoBulk && PrileNia.Resources.UIInfo.Instance.HasOtpBlocks)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Unlike the other option checks, this one also requires the chip type to be flash.
        /// </summary>
        public static bool IsAutoAddToNormEnabled()
        {
            if (PrileNia.Resources.UIInfo.Instance.IsFlashChipType && PrileNia.Resources.UIInfo.Instance.HasOtpBlocks && PrileNia.Resources.UIInfo.Instance.IsOTPAutoAddToNormAuto)
                return true;
            else
                return false;
        }

        public async static Task<bool> ShowLockWarningAsync()
        {
            // The prompt text is the localized lock warning followed by a resource string. The
            // result is the user's choice.
            return await DialogHelpers.MessageDialogs.ConfirmAsync(PrileNia.Resources.Langs.warn_lock + Localization.ResourceDecryptor.LoadString(unchecked(-678031025 + -981251822) ^ -1659274365), null, null);
        }

        public async static Task<bool> ShowAutoLockWarningAsync()
        {
            // The prompt appears only when auto lock would actually run.
            if (IsAutoLockEnabled())
                return await DialogHelpers.MessageDialogs.ConfirmAsync(PrileNia.Resources.Langs.warn_lock_in_auto + Localization.ResourceDecryptor.LoadString(-251686508 >> 2 ^ -62929529), null, null);
            // When auto lock is off, the method returns true so callers go ahead without asking.
            return true;
        }

        /// <summary>
        /// Fails with a message unless at least one of the erase, write, verify or lock auto steps
        /// is enabled. Write and verify need source files, so when either is on the result comes
        /// from CheckFiles. Example: only lock enabled gives (true, ""). Note that CheckFiles
        /// returns (false, "") when the block list is empty.
        /// </summary>
        static (bool, string) CheckAutoParameters()
        {
            if (IsAutoEraseEnabled() || IsAutoWriteEnabled() || IsAutoVerifyEnabled() || IsAutoLockEnabled())
            {
                // verify/wr imply open file, so re-check
                if (IsAutoWriteEnabled() || IsAutoVerifyEnabled())
                    return CheckFiles();
                else
                    return (true, "");
            }
            else
            {
                // The message ends with a newline, so callers can append text to it.
                return (false, $"{PrileNia.Resources.Langs.pls_sel_otp_auto_para}{Environment.NewLine}");
            }
        }

        static bool IsOtpSelected(int c)
        {
            // An index at or beyond the list length counts as not selected instead of indexing
            // past the end.
            if (c < PrileNia.Resources.UIInfo.Instance.OTP.Count && PrileNia.Resources.UIInfo.Instance.OTP[c].IsSelected)
                return true;
            else
                return false;
        }

        /// <summary>
        /// Counts selected blocks. Callers use a zero count to refuse to run.
        /// </summary>
        static int CountSelectedOtp()
        {
            int ret = 0;
            for (int i = 0; i < PrileNia.Resources.UIInfo.Instance.OTP.Count; i++)
            {
                if (PrileNia.Resources.UIInfo.Instance.OTP[i].IsSelected)
                    ret++;
            }
            return ret;
        }

        /// <summary>
        /// Adds up the byte size of the selected blocks only, casting each size to int. Example:
        /// two selected 256-byte blocks and one unselected block give 512. CheckFiles uses this as
        /// the upper limit for the merged file.
        /// </summary>
        static int SumSelectedOtpSize()
        {
            int ret = 0;
            for (int i = 0; i < PrileNia.Resources.UIInfo.Instance.OTP.Count; i++)
            {
                if (PrileNia.Resources.UIInfo.Instance.OTP[i].IsSelected)
                    ret += (int)PrileNia.Resources.UIInfo.Instance.OTP[i].SizeDec;
            }
            return ret;
        }

        /// <summary>
        /// Returns the file's full length together with at most maxLen bytes of its data, so len
        /// can be larger than data.Length. Example: a 1000-byte file with maxLen 512 gives (1000,
        /// 512 bytes). An empty path, maxLen of zero or less, a missing file, or any exception
        /// gives (0, empty array).
        /// </summary>
        static (int len, byte[] data) ReadFile(string path, int maxLen)
        {
            int readLen = 0, len = 0;
            byte[] data = Array.Empty<byte>();
            if (string.IsNullOrEmpty(path)) return (len, data);
            if (maxLen <= 0) return (len, data);

            try
            {
                if (!System.IO.File.Exists(path)) return (0, data);
                // The file is opened with FileShare.ReadWrite, so it can be read while another
                // process has it open for writing.
                using (var f = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    len = (int)f.Length;
                    readLen = Math.Min(len, maxLen);
                    data = new byte[readLen];
                    // A single Read may return fewer bytes than asked for. When it does, the array
                    // is shrunk so data.Length matches the bytes actually read, while len keeps
                    // the file length.
                    int actual = f.Read(data, 0, readLen);
                    if (actual < readLen)
                    {
                        readLen = actual;
                        Array.Resize(ref data, readLen);
                    }
                }
            }
            catch (Exception)
            {
                len = 0;
                data = Array.Empty<byte>();
            }

            return (len, data);
        }

        /// <summary>
        /// Creates or truncates the file at path. Empty data writes nothing and returns false, so
        /// an empty input never creates a zero-length file. Any exception also returns false.
        /// </summary>
        static bool WriteFile(string path, byte[] data)
        {
            try
            {
                if (data.Length != 0)
                {
                    using (var f = new System.IO.FileStream(path, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite))
                    {
                        f.Write(data, 0, data.Length);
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
        /// Compares only the common prefix of the file and expData, and stops at the first
        /// mismatch, returning its offset and both bytes. Example: file 00 11 22 against expected
        /// 00 11 33 gives (false, 2, 0x22, 0x33). A shorter or longer file passes if the shared
        /// prefix matches, and an empty file always passes. Any exception, such as a missing file,
        /// gives false with zero offset and bytes.
        /// </summary>
        static (bool ok, uint errAddr, byte realByte, byte expByte) CompareFile(string path, byte[] expData) // quick stop
        {
            bool ret = true;
            uint errAddr = 0;
            byte realByte = 0, expByte = 0;

            try
            {
                using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    int len = (int)Math.Min(fs.Length, expData.Length);
                    byte[] buf = new byte[len];
                    // len becomes the number of bytes actually read, so only those are compared.
                    len = fs.Read(buf, 0, len);

                    for (int i = 0; i < len; i++)
                    {
                        if (buf[i] != expData[i])
                        {
                            ret = false;
                            errAddr = (uint)i;
                            realByte = buf[i];
                            expByte = expData[i];
                            break;
                        }
                    }
                }
            }
            catch
            {
                ret = false;
            }

            return (ret, errAddr, realByte, expByte);
        }

        static bool IsProtected()
        {
            return PrileNia.Resources.UIInfo.Instance.IsOtpProtected;
        }

        static bool CanLock()
        {
            return PrileNia.Resources.UIInfo.Instance.IsOtpLockEnabled;
        }

        /// <summary>
        /// Checks the files needed for writing or verifying. An empty block list returns (false,
        /// "") with no message. With nothing selected it returns no_otp_sel. In merge mode, the
        /// single merged file must be set, must exist, and must be no larger than the combined size
        /// of the selected blocks. Otherwise, each selected block needs its own file, which must
        /// exist and be no larger than that block.
        /// </summary>
        static (bool, string) CheckFiles()
        {
            bool ret = false;
            string err = "";
            if (PrileNia.Resources.UIInfo.Instance.OTP.Count > 0)
            {
                if (CountSelectedOtp() > 0)
                {
                    if (PrileNia.Resources.UIInfo.Instance.IsOTPMerge)
                    {
                        if (PrileNia.Resources.UIInfo.Instance.OTPMergeFilePath.Length > 0)
                        {
                            if (System.IO.File.Exists(PrileNia.Resources.UIInfo.Instance.OTPMergeFilePath))
                            {
                                System.IO.FileInfo fi = new System.IO.FileInfo(PrileNia.Resources.UIInfo.Instance.OTPMergeFilePath);
                                // Example: two selected 256-byte blocks allow a merged file of up
                                // to 512 bytes; a 513-byte file is rejected as larger than the
                                // OTP.
                                if (fi.Length <= SumSelectedOtpSize())
                                    ret = true;
                                else
                                    err = $"{PrileNia.Resources.Langs.file_larger_otp}{Environment.NewLine}{PrileNia.Resources.UIInfo.Instance.OTPMergeFilePath}{Environment.NewLine}{PrileNia.Resources.Langs.merge_otp}";
                            }
                            else
                            {
                                err = $"{PrileNia.Resources.Langs.cannot_find_file}{Environment.NewLine}{PrileNia.Resources.UIInfo.Instance.OTPMergeFilePath}{Environment.NewLine}";
                            }
                        }
                        else
                        {
                            err = $"{PrileNia.Resources.Langs.pls_open_bin_file}{Environment.NewLine}{PrileNia.Resources.Langs.merge_otp}";
                        }
                    }
                    else
                    {
                        // ret starts true and the first failing block sets it to false and breaks,
                        // so only the first problem is reported.
                        ret = true;
                        for (int i = 0; i < PrileNia.Resources.UIInfo.Instance.OTP.Count; i++)
                        {
                            if (IsOtpSelected(i))
                            {
                                if (PrileNia.Resources.UIInfo.Instance.OTP[i].FilePath.Length > 0)
                                {
                                    if (!System.IO.File.Exists(PrileNia.Resources.UIInfo.Instance.OTP[i].FilePath))
                                    {
                                        ret = false;
                                        err = $"{PrileNia.Resources.Langs.cannot_find_file}{Environment.NewLine}{PrileNia.Resources.UIInfo.Instance.OTP[i].FilePath}{Environment.NewLine}";
                                        break;
                                    }
                                    else
                                    {
                                        System.IO.FileInfo fi = new System.IO.FileInfo(PrileNia.Resources.UIInfo.Instance.OTP[i].FilePath);
                                        // Example: a 300-byte file for a 256-byte block fails, and
                                        // the message gives the file path and the block address.
                                        if (fi.Length > PrileNia.Resources.UIInfo.Instance.OTP[i].SizeDec)
                                        {
                                            ret = false;
                                            err = $"{PrileNia.Resources.Langs.file_larger_otp}{Environment.NewLine}{PrileNia.Resources.UIInfo.Instance.OTP[i].FilePath}{Environment.NewLine}{PrileNia.Resources.UIInfo.Instance.OTP[i].AddrString}";
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    ret = false;
                                    err = $"{PrileNia.Resources.Langs.pls_open_bin_file}{Environment.NewLine}{PrileNia.Resources.UIInfo.Instance.OTP[i].AddrString}";
                                    break;
                                }
                            }
                        }
                    }
                }
                else
                {
                    ret = false;
                    err = $"{PrileNia.Resources.Langs.no_otp_sel}{Environment.NewLine}";
                }
            }
            return (ret, err);
        }

        static void EnsureWriter(ref Flashing.FlashProgrammer? c)
        {
            // A new programmer is created only when the reference is null; an existing one is left
            // as it is.
            if (c == null)
            {
                c = new Flashing.FlashProgrammer(true);
            }
        }

        async static Task<bool> CheckDeviceAsync()
        {
            return await ChipProgramming.ChipProgrammer.CheckDeviceAndChipAsync();
        }

        async static Task<bool> PowerOnAsync(Flashing.FlashProgrammer writer)
        {
            bool ret = false;
            // Because && short-circuits, power-on is only tried when the chip type is flash; for
            // other types the result is false and the device is not touched.
            if (PrileNia.Resources.UIInfo.Instance.IsFlashChipType && await writer.TryPowerOnAsync())
                ret = true;
            return ret;
        }

        static bool SetupWriter(Flashing.FlashProgrammer writer)
        {
            // The three setup steps run in this order, and once one fails the later ones are
            // skipped.
            if (writer.TrySetPrimaryFlag() && writer.ProgramDevice() && writer.SendUiFlaggedCommand())
                return true;
            else
                return false;
        }

        /// <summary>
        /// Returns three values. aOk means the programmer is powered and fully set up. done means
        /// power-on succeeded, so the caller now owns cleanup (flag, mode command, reset and
        /// close). wr is the programmer, or null if the device check failed. If power-on succeeds
        /// but setup fails, the result is (false, true, wr): there is nothing to run, but the
        /// caller must still close the device.
        /// </summary>
        public async static Task<(bool aOk, bool done, Flashing.FlashProgrammer? wr)> OpenWriterAsync()
        {
            bool done = false, aOk = false;
            Flashing.FlashProgrammer? wr = null;
            if (await CheckDeviceAsync())
            {
                // Busy is marked only after the device check passes. Callers call EndBusy in their
                // own cleanup.
                ChipProgramming.ChipProgrammer.BeginBusy();
                EnsureWriter(ref wr);

                // EnsureWriter has just assigned wr, so the null-forgiving operator holds here.
                var res = await PowerOnAsync(wr!);
                if (res)
                {
                    done = true;
                    if (SetupWriter(wr!))
                    {
                        aOk = true;
                    }
                }
            }
            return (aOk, done, wr);
        }

        /// <summary>
        /// Sends one address-flagged command per selected block, using that block's address, and
        /// stops at the first failure. With no block selected, it returns false and logs erase_ng
        /// without touching the device. The loop runs on the thread pool through Task.Run.
        /// </summary>
        static async Task<bool> EraseChipAsync(Flashing.FlashProgrammer writer)
        {
            bool ret = false;
            if (CountSelectedOtp() > 0)
            {
                ret = await Task.Run(async () =>
                {
                    var ret = true;
                    for (int i = 0; i < PrileNia.Resources.UIInfo.Instance.OTP.Count; i++)
                    {
                        if (IsOtpSelected(i))
                        {
                            // X8 formats the address as eight hex digits, for example 0x1000
                            // becomes 00001000.
                            var info = $"{PrileNia.Resources.Langs.erase} {PrileNia.Resources.UIInfo.Instance.OTP[i].AddrHex:X8}";
                            PrileNia.Resources.UIInfo.Instance.NoteAddLineString(info);

                            if (!writer.WriteAddressFlagged(PrileNia.Resources.UIInfo.Instance.OTP[i].AddrHex))
                            {
                                ret = false;
                                break;
                            }
                        }
                    }
                    return ret;
                });
            }

            if (ret)
                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.erase_ok);
            else
                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.erase_ng);
            return ret;
        }

        public async static Task<bool> EraseAsync()
        {
            return await RunOperationAsync(EraseChipAsync, false, PrileNia.Resources.Langs.erase, PrileNia.Resources.Langs.erase_ng, PrileNia.Resources.Langs.erase_ok);
        }

        /// <summary>
        /// Reads every selected block without per-block log lines and reports blank only if every
        /// byte read is 0xFF. Unselected entries come back as empty arrays, so they add nothing to
        /// the check. A failed read counts as not blank.
        /// </summary>
        async static Task<bool> CheckBlankChipAsync(Flashing.FlashProgrammer writer)
        {
            bool ret = false;
            ret = await Task.Run(async () =>
            {
                // showReadInfo is not restored here, so it stays false until a read-and-save sets
                // it again.
                showReadInfo = false;
                var (flag_ok, otp_data) = await ReadAllOtpAsync(writer);
                if (flag_ok)
                {
                    for (int i = 0; i < otp_data.Length; i++)
                    {
                        for (int j = 0; j < otp_data[i].Length; j++)
                        {
                            if (otp_data[i][j] != 0xFF)
                                return false;
                        }
                    }
                    return true;
                }
                return false;
            });

            if (ret)
                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.check_blank_ok);
            else
                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.check_blank_ng);
            return ret;
        }

        public async static Task<bool> CheckBlankAsync()
        {
            return await RunOperationAsync(CheckBlankChipAsync, false, PrileNia.Resources.Langs.check_blank, PrileNia.Resources.Langs.check_blank_ng, PrileNia.Resources.Langs.check_blank_ok);
        }

        /// <summary>
        /// Reads one status value from the device in which bit i set means block i is locked.
        /// Example: status 0b101 marks blocks 0 and 2 as locked and block 1 as unlocked. If the
        /// read fails, every block's lock state becomes unknown. Every entry in the list is
        /// updated, selected or not.
        /// </summary>
        static async Task<bool> ReadLockStatusAsync(Flashing.FlashProgrammer writer)
        {
            bool ret = false;
            ret = await Task.Run(async () =>
            {
                var (ok, status) = writer.TryReadStatus();
                if (ok)
                {
                    for (int i = 0; i < PrileNia.Resources.UIInfo.Instance.OTP.Count; i++)
                    {
                        if ((status & 1 << i) != 0)
                            PrileNia.Resources.UIInfo.Instance.OTP[i].LockState = PrileNia.Resources.OTPLockState.YES;
                        else
                            PrileNia.Resources.UIInfo.Instance.OTP[i].LockState = PrileNia.Resources.OTPLockState.NO;
                    }
                }
                else
                {
                    for (int i = 0; i < PrileNia.Resources.UIInfo.Instance.OTP.Count; i++)
                    {
                        PrileNia.Resources.UIInfo.Instance.OTP[i].LockState = PrileNia.Resources.OTPLockState.UNKNOW;
                    }
                }
                return ok;
            });

            if (ret)
                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.get_lock_status_ok);
            else
                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.get_lock_status_ng);
            return ret;
        }

        public async static Task<bool> GetLockStatusAsync()
        {
            // The last argument lets this run with no block selected, since it reports the state
            // of all blocks.
            return await RunOperationAsync(ReadLockStatusAsync, false, PrileNia.Resources.Langs.get_lock_status, PrileNia.Resources.Langs.get_lock_status_ng, PrileNia.Resources.Langs.get_lock_status_ok, true);
        }

        /// <summary>
        /// For each selected block, sends a status byte equal to that block's index in the list
        /// (not its address), and stops at the first failure. There is no selection check here, so
        /// with nothing selected the loop does nothing and reports success. Both callers refuse an
        /// empty selection before reaching this point.
        /// </summary>
        static async Task<bool> LockChipAsync(Flashing.FlashProgrammer writer)
        {
            bool ret = false;
            ret = await Task.Run(async () =>
            {
                var ret = true;
                for (int i = 0; i < PrileNia.Resources.UIInfo.Instance.OTP.Count; i++)
                {
                    if (IsOtpSelected(i))
                    {
                        var info = $"{PrileNia.Resources.Langs.Lock} {PrileNia.Resources.UIInfo.Instance.OTP[i].AddrHex:X8}";
                        PrileNia.Resources.UIInfo.Instance.NoteAddLineString(info);

                        if (!writer.WriteStatusByte((byte)i))
                        {
                            ret = false;
                            break;
                        }
                    }
                }
                return ret;
            });

            if (ret)
                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.lock_ok);
            else
                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.lock_ng);
            return ret;
        }

        public async static Task<bool> LockAsync()
        {
            return await RunOperationAsync(LockChipAsync, false, PrileNia.Resources.Langs.Lock, PrileNia.Resources.Langs.lock_ng, PrileNia.Resources.Langs.lock_ok);
        }

        /// <summary>
        /// Common wrapper for manual operations. In order, it signals the start, clears the note,
        /// requires a selection (unless unneed_sel is set), optionally checks files, logs a title,
        /// and starts the timer. It then opens the writer and runs operate_fuc. Cleanup runs in
        /// finally, and any error message is shown only after the device has been released.
        /// operate_ok is not used in the shown body. The return value is true only if the worker
        /// succeeded.
        /// </summary>
        static async Task<bool> RunOperationAsync(WriterOperation operate_fuc, bool check_file, string operate_name, string operate_ng, string operate_ok, bool unneed_sel = false)
        {
            string info;
            bool done = false;
            bool act = false;
            string errStr = string.Empty;
            Flashing.FlashProgrammer? wr = null;
            OtpBurner.RaiseOperationStateChanged(true);
            PrileNia.Resources.UIInfo.Instance.NoteClear();
            // unneed_sel skips the selection requirement; lock-status reading uses it.
            if (CountSelectedOtp() > 0 || unneed_sel)
            {
                if (check_file)
                {
                    (bool p_ok, string p_fail) = CheckFiles();
                    // A file problem is logged, shown in a dialog and returned before the device
                    // is touched, so there is nothing to clean up.
                    if (!p_ok)
                    {
                        PrileNia.Resources.UIInfo.Instance.NoteAddLineString(p_fail);
                        await DialogHelpers.MessageDialogs.ShowMessageAsync(p_fail, null, null);
                        OtpBurner.RaiseOperationStateChanged(false);
                        return false;
                    }
                }

                info = $"{operate_name} {PrileNia.Resources.UIInfo.Instance.ChipName}{Localization.ResourceDecryptor.LoadString(unchecked(-(-1567113075)) ^ 1567143309)}";
                PrileNia.Resources.UIInfo.LogInsertTitle(info);
                ChipProgramming.ChipProgrammer.StartTimer();
                try
                {
                    try
                    {
                        // If setup fails after power-on (ok false, opened true), no exception is
                        // raised and errStr stays empty. The finally block still records a failure
                        // and closes the device, but no dialog appears.
                        var (ok, opened, wr1) = await OpenWriterAsync();
                        act = opened;
                        wr = wr1;
                        if (ok)
                        {
                            PrileNia.Resources.UIInfo.Instance.NoteAddLineString($"{operate_name} {PrileNia.Resources.UIInfo.Instance.ChipName}{Localization.ResourceDecryptor.LoadString(516902595 ^ 516932669)}");
                            if (await operate_fuc(wr1!))
                            {
                                done = true;
                            }

                            // Turning a failed step into an exception puts operate_ng into errStr,
                            // which the finally block shows to the user.
                            if (!done)
                                throw new Exception($"{operate_ng}  \r\n");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from opening or from the worker are caught here and kept as
                        // text; they are not rethrown to the caller.
                        errStr = ex.Message;
                    }
                }
                finally
                {
                    // The device is flagged, reset and closed only when power-on succeeded;
                    // otherwise there is no open session to end.
                    if (act)
                    {
                        if (done)
                        {
                            PrileNia.Resources.SoundPlayer.Play(PrileNia.Resources.SoundPlayer.SoundType.Success);
                            // The tertiary flag marks a pass and the secondary flag marks a
                            // failure, each paired with a matching sound.
                            wr?.TrySetTertiaryFlag();
                        }
                        else
                        {
                            PrileNia.Resources.SoundPlayer.Play(PrileNia.Resources.SoundPlayer.SoundType.Error);
                            wr?.TrySetSecondaryFlag();
                        }

                        // The mode command is sent after the result flag and before ResetAndClose.
                        wr?.SendModeCommand();
                        wr?.ResetAndClose();

                        PrileNia.Resources.UIInfo.Instance.NoteAddString($"  {ChipProgramming.ChipProgrammer.GetElapsedText()}");
                        // The elapsed time is appended to the note, and the whole note is then
                        // copied into the log.
                        PrileNia.Resources.UIInfo.LogAppendContent(PrileNia.Resources.UIInfo.Instance.Note, true);
                    }
                    // The timer stop and EndBusy run whether or not the device was opened.
                    ChipProgramming.ChipProgrammer.StopTimer();
                    ChipProgramming.ChipProgrammer.EndBusy();
                    if (errStr.Length > 0)
                    {
                        await DialogHelpers.MessageDialogs.ShowMessageAsync(errStr, null, null);
                    }
                }
            }
            else
            {
                // With nothing selected, only a note line is written; there is no dialog, no
                // device access, and the result is false.
                PrileNia.Resources.UIInfo.Instance.NoteAddLineString($"{PrileNia.Resources.Langs.no_otp_sel}  ");
            }
            OtpBurner.RaiseOperationStateChanged(false);
            return done;
        }

        /// <summary>
        /// Runs the enabled auto steps on a programmer the caller has already opened. If the auto
        /// parameters are invalid, it shows the problem and returns false without throwing. With no
        /// block selected, it throws. Steps run in this fixed order: erase, write, verify, lock.
        /// Each step is skipped once Stop is set, and a failed step throws with its failure
        /// message. If Stop is set after an erase that succeeded, the remaining steps are skipped
        /// and the method returns true; Auto then sees Stop and sets the stop flag instead of a
        /// pass.
        /// </summary>
        public async static Task<bool> RunBurnSequenceAsync(Flashing.FlashProgrammer writer)
        {
            bool ret = true;
            (bool p_ok, string p_fail) = CheckAutoParameters();
            if (!p_ok)
            {
                p_fail += Localization.ResourceDecryptor.LoadString(unchecked(-(-58892890)) ^ 58861732);
                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(p_fail);
                await DialogHelpers.MessageDialogs.ShowMessageAsync(p_fail, null, null);
            }
            // A parameter failure leaves ret false, so every step below is skipped.
            ret = p_ok;

            if (ret && CountSelectedOtp() == 0)
            {
                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.no_otp_sel + Localization.ResourceDecryptor.LoadString(-1839021762 ^ -1839013668));
                // Throwing here puts no_otp_sel into the caller's errStr, so it is shown as an
                // error.
                throw new Exception(PrileNia.Resources.Langs.no_otp_sel + Localization.ResourceDecryptor.LoadString(52982214 ^ 52973604));
            }

            if (ret && !PrileNia.Resources.BurnPara.Instance.Stop && IsAutoEraseEnabled())
            {
                ret = await EraseChipAsync(writer);
                if (!ret)
                    throw new Exception(PrileNia.Resources.Langs.erase_ng + Localization.ResourceDecryptor.LoadString(-1371482489 ^ -1371513463));
            }

            // Write runs after erase, and verify below reads back what this step wrote.
            if (ret && !PrileNia.Resources.BurnPara.Instance.Stop && IsAutoWriteEnabled())
            {
                ret = await WriteOtpAsync(writer);
                if (!ret)
                    throw new Exception(PrileNia.Resources.Langs.write_ng + Localization.ResourceDecryptor.LoadString(654642151 ^ 654672105));
            }

            if (ret && !PrileNia.Resources.BurnPara.Instance.Stop && IsAutoVerifyEnabled())
            {
                ret = await VerifyChipAsync(writer);
                if (!ret)
                    throw new Exception(PrileNia.Resources.Langs.verify_ng + Localization.ResourceDecryptor.LoadString(-1371482489 ^ -1371513463));
            }

            if (ret && !PrileNia.Resources.BurnPara.Instance.Stop && IsAutoLockEnabled())
            {
                ret = await LockChipAsync(writer);
                if (!ret)
                    throw new Exception(PrileNia.Resources.Langs.lock_ng + Localization.ResourceDecryptor.LoadString(1818153966 ^ 1818122464));
            }

            return ret;
        }

        /// <summary>
        /// Runs the burn sequence once, or repeatedly in bulk mode, until a run fails, Stop is set,
        /// bulk is turned off, or waiting for a chip fails. The auto parameters and selection are
        /// checked once before the loop. Each pass opens its own programmer and releases it in
        /// finally. The result reflects only the last pass.
        /// </summary>
        public async static Task<bool> Auto()
        {
            bool done = false;
            bool act = false;
            OtpBurner.RaiseAutoStateChanged(true);
            PrileNia.Resources.UIInfo.Instance.NoteClear();
            (bool p_ok, string p_fail) = CheckAutoParameters();
            if (p_ok)
            {
                if (CountSelectedOtp() > 0)
                {
                    // Each pass of this loop handles one chip.
                    while (true)
                    {
                        bool chipOn = true;
                        done = false;
                        bool completed = false;
                        string errStr = string.Empty;
                        // Stop is cleared at the start of each pass, so a stop left over from an
                        // earlier run does not cancel this one. Stop can be set again while the
                        // pass is running.
                        PrileNia.Resources.BurnPara.Instance.Stop = false;
                        PrileNia.Resources.UIInfo.Instance.NoteClear();

                        if (IsAutoBulkEnabled())
                        {
                            PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.wait_chip_on + Localization.ResourceDecryptor.LoadString(-757218276 ^ -757248492));
                            // In bulk mode, the pass waits here for a chip to be inserted; a false
                            // result ends the loop before any device access.
                            chipOn = await BinVerification.Verifier.WaitChipOnAsync();
                            if (!PrileNia.Resources.BurnPara.Instance.Stop & chipOn)
                                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.chip_on + Localization.ResourceDecryptor.LoadString(836871100 >> 6 ^ 13078326));
                        }

                        if (!chipOn)
                            break;

                        Flashing.FlashProgrammer? wr = null;
                        ChipProgramming.ChipProgrammer.StartTimer();
                        try
                        {
                            try
                            {
                                // As in RunOperationAsync, opened tells the finally block whether
                                // the device session must be ended.
                                var (ok, opened, wr1) = await OpenWriterAsync();
                                act = opened;
                                wr = wr1;
                                if (ok)
                                {
                                    PrileNia.Resources.UIInfo.LogInsertTitle($"{PrileNia.Resources.Langs.execute}{PrileNia.Resources.Langs.otp_auto_cfg}{Localization.ResourceDecryptor.LoadString(1190437848 ^ -705924065 ^ -1827092531)}{PrileNia.Resources.UIInfo.Instance.ChipName}{Localization.ResourceDecryptor.LoadString(unchecked(-(-1567113075)) ^ 1567143309)}");
                                    PrileNia.Resources.UIInfo.Instance.NoteAddLineString($"{PrileNia.Resources.Langs.execute}{PrileNia.Resources.Langs.otp_auto_cfg}{Localization.ResourceDecryptor.LoadString(2014206499 ^ 2014202409)}{PrileNia.Resources.UIInfo.Instance.ChipName}{Localization.ResourceDecryptor.LoadString(-2115655166 ^ -2115690244)}");

                                    if (await RunBurnSequenceAsync(wr1!))
                                    {
                                        // After a successful sequence, the pass waits one second
                                        // before marking it complete.
                                        await Task.Delay(1000);
                                        completed = true;
                                        done = true;
                                    }

                                    if (!done)
                                        throw new Exception(PrileNia.Resources.Langs.auto_ng + Localization.ResourceDecryptor.LoadString(1255192707 ^ 1255184737));
                                }
                            }
                            catch (Exception ex)
                            {
                                // Errors from opening or from the burn sequence are kept as text
                                // and shown in finally after the device has been released.
                                errStr = ex.Message;
                            }
                        }
                        finally
                        {
                            if (act)
                            {
                                // When Stop was set, the writer gets the stop flag instead of a
                                // pass or fail flag and sound. It is still mode-reset and closed
                                // after that.
                                if (PrileNia.Resources.BurnPara.Instance.Stop)
                                {
                                    wr?.TrySetStopFlag();
                                }
                                else if (done)
                                {
                                    PrileNia.Resources.SoundPlayer.Play(PrileNia.Resources.SoundPlayer.SoundType.Success);
                                    wr?.TrySetTertiaryFlag();
                                    PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.auto_ok + Localization.ResourceDecryptor.LoadString(unchecked(-(-1198704321)) ^ 1198712611));
                                }
                                else
                                {
                                    PrileNia.Resources.SoundPlayer.Play(PrileNia.Resources.SoundPlayer.SoundType.Error);
                                    wr?.TrySetSecondaryFlag();
                                    PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.auto_ng + Localization.ResourceDecryptor.LoadString(-407983072 ^ -407990846));
                                }

                                wr?.SendModeCommand();
                                wr?.ResetAndClose();

                                PrileNia.Resources.UIInfo.Instance.NoteAddString(Localization.ResourceDecryptor.LoadString(2014206499 ^ 2014236693) + ChipProgramming.ChipProgrammer.GetElapsedText());
                                PrileNia.Resources.UIInfo.LogAppendContent(PrileNia.Resources.UIInfo.Instance.Note, true);
                            }
                            else if (errStr.Length > 0)
                            {
                                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(errStr);
                            }

                            ChipProgramming.ChipProgrammer.StopTimer();
                            if (errStr.Length > 0)
                            {
                                await DialogHelpers.MessageDialogs.ShowMessageAsync(errStr, null, null);
                            }
                        }

                        // The loop goes on only when this pass completed, Stop is not set, and
                        // bulk mode is still on. Example: a successful run without bulk ends after
                        // one chip.
                        if (!(completed & done) || PrileNia.Resources.BurnPara.Instance.Stop || !IsAutoBulkEnabled())
                            break;

                        PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.wait_chip_off + Localization.ResourceDecryptor.LoadString(1404010539 ^ 1403980323));
                        // Waits for the finished chip to be removed; a false result ends the loop.
                        if (!await BinVerification.Verifier.ValidateChipAsync())
                            break;

                        // Short pause between the chip being removed and the next wait for
                        // insertion.
                        await Task.Delay(100);
                        PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.chip_off + Localization.ResourceDecryptor.LoadString(-592310293 ^ -592312749));
                    }

                    if (PrileNia.Resources.BurnPara.Instance.Stop)
                        PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.stop_manually);
                    // Busy is ended once after the loop, whatever way the loop ended.
                    ChipProgramming.ChipProgrammer.EndBusy();
                    // Stop is left true after the run ends; the next pass of Auto clears it at its
                    // start.
                    PrileNia.Resources.BurnPara.Instance.Stop = true;
                }
                else
                {
                    PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.no_otp_sel + Localization.ResourceDecryptor.LoadString(1255192707 ^ 1255184737));
                    await DialogHelpers.MessageDialogs.ShowMessageAsync(PrileNia.Resources.Langs.no_otp_sel + Localization.ResourceDecryptor.LoadString(-1438502636 ^ -1438510858), null, null);
                }
            }
            else
            {
                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(p_fail);
                await DialogHelpers.MessageDialogs.ShowMessageAsync(p_fail, null, null);
            }
            OtpBurner.RaiseAutoStateChanged(false);
            // done is reset at the start of each pass. In bulk mode the loop usually ends at the
            // insertion wait, after done has been cleared, so Auto returns false there even after
            // earlier chips passed.
            return done;
        }

        /// <summary>
        /// Sends the OTP address command, then the data with a 2000 ms timeout, on the thread pool.
        /// The result of the wait-until-ready call is not checked, so success depends only on the
        /// two sends.
        /// </summary>
        static async Task<bool> WriteBlockAsync(Flashing.FlashProgrammer writer, uint addr, byte[] buf, int length)
        {
            bool ret = false;
            ret = await Task.Run(async () =>
            {
                if (writer.TrySendAddressCommand(UsbSupport.UsbFlashProgrammer.AddressCommand.Otp, addr) && writer.TrySendWithTimeout(buf, length, 2000))
                {
                    writer.WaitUntilReady(2000u);
                    return true;
                }
                return false;
            });
            return ret;
        }

        /// <summary>
        /// Issues one read of length bytes at addr with a 1000 ms argument. The caller's buffer is
        /// passed in, and ReadAllOtpAsync treats its contents as the block data afterwards.
        /// </summary>
        static async Task<bool> ReadBlockAsync(Flashing.FlashProgrammer writer, uint addr, byte[] buf, int length)
        {
            bool ret = false;
            ret = await Task.Run(async () =>
            {
                if (writer.TrySendWithRetry(UsbSupport.UsbFlashProgrammer.AddressCommand.Otp, addr, buf, (uint)length, 1000))
                    return true;
                return false;
            });
            return ret;
        }

        /// <summary>
        /// Writes each selected block from its own file, reading at most the block's size from that
        /// file. A file that is empty, missing or unreadable gives zero bytes: it is logged with
        /// length 0 and skipped rather than treated as a failure. The loop stops at the first
        /// failed write. With no selection, it returns false.
        /// </summary>
        static async Task<bool> WriteEachFileAsync(Flashing.FlashProgrammer writer)
        {
            bool ret = false;
            if (CountSelectedOtp() > 0)
            {
                ret = await Task.Run(async () =>
                {
                    var ret = true;
                    for (int i = 0; i < PrileNia.Resources.UIInfo.Instance.OTP.Count; i++)
                    {
                        if (IsOtpSelected(i))
                        {
                            // ReadFile truncates to the block size, so a larger file would
                            // contribute only its first SizeDec bytes; CheckFiles rejects such
                            // files before writing.
                            byte[] data = ReadFile(PrileNia.Resources.UIInfo.Instance.OTP[i].FilePath, (int)PrileNia.Resources.UIInfo.Instance.OTP[i].SizeDec).data;
                            var info = $"{PrileNia.Resources.Langs.write} {PrileNia.Resources.UIInfo.Instance.OTP[i].AddrHex:X8}{Localization.ResourceDecryptor.LoadString(-1613032079 >> 2 ^ -403290466)}{PrileNia.Resources.UIInfo.Instance.OTP[i].FilePath}{Localization.ResourceDecryptor.LoadString(-1802567377 ^ -1802563291)}{data.Length}{Localization.ResourceDecryptor.LoadString(1533147923 >> 1 ^ 766538221)}";
                            PrileNia.Resources.UIInfo.Instance.NoteAddLineString(info);

                            if (data.Length != 0)
                            {
                                if (!await WriteBlockAsync(writer, PrileNia.Resources.UIInfo.Instance.OTP[i].AddrHex, data, data.Length))
                                {
                                    ret = false;
                                    break;
                                }
                            }
                        }
                    }
                    return ret;
                });
            }
            return ret;
        }

        /// <summary>
        /// Splits one merged file across the selected blocks in list order, giving each block its
        /// full size from consecutive bytes. Unselected blocks use none of the file. Example: two
        /// selected 256-byte blocks and a 300-byte file give bytes 0 to 255 to the first block and
        /// 44 bytes to the second, after which the loop stops.
        /// </summary>
        static async Task<bool> WriteMergedFileAsync(Flashing.FlashProgrammer writer)
        {
            bool ret = false;
            if (CountSelectedOtp() > 0)
            {
                ret = await Task.Run(async () =>
                {
                    var ret = true;
                    long totalsize_l = 0;
                    // The read limit adds up the sizes of all blocks, selected or not.
                    for (int i = 0; i < PrileNia.Resources.UIInfo.Instance.OTP.Count; i++)
                    {
                        totalsize_l += PrileNia.Resources.UIInfo.Instance.OTP[i].SizeDec;
                    }

                    var r_act = ReadFile(PrileNia.Resources.UIInfo.Instance.OTPMergeFilePath, (int)totalsize_l);
                    var read_len = r_act.len;
                    var act_data = r_act.data;

                    // read_len is the file's full length as returned by ReadFile, not the number
                    // of bytes read.
                    PrileNia.Resources.UIInfo.Instance.NoteAddLineString($"{PrileNia.Resources.Langs.write} {PrileNia.Resources.Langs.otp_merge_mode} {PrileNia.Resources.UIInfo.Instance.OTPMergeFilePath} {read_len}H");

                    // If no data was read, for example because the file is missing or empty, ret
                    // stays true and nothing is written.
                    if (act_data.Length > 0)
                    {
                        int total = 0;
                        for (int i = 0; i < PrileNia.Resources.UIInfo.Instance.OTP.Count; i++)
                        {
                            if (IsOtpSelected(i))
                            {
                                var size = (int)PrileNia.Resources.UIInfo.Instance.OTP[i].SizeDec;
                                // Clamps the last chunk to the bytes left in the file.
                                if (total + size > act_data.Length) // likely that file limited
                                    size = act_data.Length - total;

                                byte[] datas = new byte[size];
                                Array.Copy(act_data, total, datas, 0, size);

                                PrileNia.Resources.UIInfo.Instance.NoteAddLineString($"{PrileNia.Resources.Langs.write} {PrileNia.Resources.UIInfo.Instance.OTP[i].AddrHex:X8}h {size}H ");

                                if (size > 0)
                                {
                                    if (!await WriteBlockAsync(writer, PrileNia.Resources.UIInfo.Instance.OTP[i].AddrHex, datas, size))
                                    {
                                        ret = false;
                                        break;
                                    }
                                }
                                total += size;
                            }
                            // Once the file's data is used up, later blocks are left unwritten.
                            if (total >= act_data.Length)
                                break;
                        }
                    }
                    return ret;
                });
            }
            return ret;
        }

        static async Task<bool> WriteOtpAsync(Flashing.FlashProgrammer writer)
        {
            bool ret = false;
            // IsOTPMerge chooses between one merged file and one file per block. Both paths report
            // write_ok or write_ng.
            if (PrileNia.Resources.UIInfo.Instance.IsOTPMerge)
                ret = await WriteMergedFileAsync(writer);
            else
                ret = await WriteEachFileAsync(writer);

            if (ret)
                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.write_ok);
            else
                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.write_ng);
            return ret;
        }

        public async static Task<bool> WriteAsync()
        {
            // check_file is true, so CheckFiles validates the sources before the device is opened.
            return await RunOperationAsync(WriteOtpAsync, true, PrileNia.Resources.Langs.write, PrileNia.Resources.Langs.write_ng, PrileNia.Resources.Langs.write_ok);
        }

        /// <summary>
        /// Returns one entry per block in the OTP list, so entry i lines up with OTP[i]. Selected
        /// blocks get a buffer of SizeDec bytes filled from the device; unselected blocks get an
        /// empty array, so flattening the result gives only selected data in list order. On a
        /// failed read the loop stops, and entries after the failing block stay null; callers use
        /// the data only when ok is true. With nothing selected, the result is (false, empty
        /// array).
        /// </summary>
        static async Task<(bool ok, byte[][])> ReadAllOtpAsync(Flashing.FlashProgrammer writer)
        {
            bool ret = false;
            byte[][] otp_data = new byte[0][];
            if (CountSelectedOtp() > 0)
            {
                otp_data = new byte[PrileNia.Resources.UIInfo.Instance.OTP.Count][];
                ret = await Task.Run(async () =>
                {
                    var ret = true;
                    for (int i = 0; i < PrileNia.Resources.UIInfo.Instance.OTP.Count; i++)
                    {
                        if (IsOtpSelected(i))
                        {
                            otp_data[i] = new byte[(int)PrileNia.Resources.UIInfo.Instance.OTP[i].SizeDec];

                            if (showReadInfo)
                            {
                                var info2 = $"{PrileNia.Resources.Langs.read} {PrileNia.Resources.UIInfo.Instance.OTP[i].AddrHex:X8}h {PrileNia.Resources.UIInfo.Instance.OTP[i].SizeDec}H ";
                                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(info2);
                            }

                            if (!await ReadBlockAsync(writer, PrileNia.Resources.UIInfo.Instance.OTP[i].AddrHex, otp_data[i], (int)PrileNia.Resources.UIInfo.Instance.OTP[i].SizeDec))
                            {
                                ret = false;
                                break;
                            }
                        }
                        else
                        {
                            otp_data[i] = new byte[0];
                        }
                    }
                    return ret;
                });
            }
            return (ret, otp_data);
        }

        /// <summary>
        /// Turns per-block read logging back on, reads all selected blocks, and on success logs
        /// read_ok and offers to save. The save result is not checked, so a cancelled or failed
        /// save still counts as a successful read.
        /// </summary>
        static async Task<bool> ReadAndSaveAsync(Flashing.FlashProgrammer writer)
        {
            bool ret = false;
            showReadInfo = true;
            var (flag_ok, otp_data) = await ReadAllOtpAsync(writer);
            if (flag_ok)
            {
                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.read_ok);
                await SaveOtpDataAsync(otp_data);
                ret = true;
            }
            else
            {
                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.read_ng);
            }
            return ret;
        }

        public async static Task<bool> ReadAsync()
        {
            return await RunOperationAsync(ReadAndSaveAsync, false, PrileNia.Resources.Langs.read, PrileNia.Resources.Langs.read_ng, PrileNia.Resources.Langs.read_ok);
        }

        static string AskSavePath(string fileName = "", string filter = "")
        {
            // Shows a save dialog that asks before overwriting. It returns the chosen path, or an
            // empty string when cancelled. An empty filter argument uses a filter loaded from
            // resources.
            var dlg = new Microsoft.Win32.SaveFileDialog()
            {
                Title = Localization.ResourceDecryptor.LoadString(-2089129237 >> 6 ^ -32661455),
                Filter = string.IsNullOrEmpty(filter) ? Localization.ResourceDecryptor.LoadString(927825269 ^ 927806659) : filter,
                FileName = fileName,
                RestoreDirectory = true,
                CheckPathExists = true,
                OverwritePrompt = true,
            };

            if (dlg.ShowDialog() == true)
            {
                return dlg.FileName;
            }
            return String.Empty;
        }

        /// <summary>
        /// Saves read data after the user picks a base name. The extension is removed, and each
        /// block is written to base_ADDRESS.bin, where ADDRESS is eight hex digits. All selected
        /// data, joined in list order, goes to base_merge.bin. Example: picking dump.bin with one
        /// selected block at 0x1000 writes dump_00001000.bin and dump_merge.bin. Unselected blocks
        /// hold empty arrays, so WriteFile creates no file for them. Individual write results are
        /// ignored.
        /// </summary>
        async static Task<bool> SaveOtpDataAsync(byte[][] otpData)
        {
            bool ret = false;
            string path = string.Empty;
            try
            {
                ret = await Task.Run(async () =>
                {
                    // An empty path means the dialog was cancelled, and no file is written. The
                    // modal dialog needs the UI thread, so it is shown through the dispatcher.
                    path = System.Windows.Application.Current.Dispatcher.Invoke(() => OtpBurner.AskSavePath(PrileNia.Resources.UIInfo.Instance.ChipName, ""));
                    if (path.Length > 0)
                    {
                        // Passing null to ChangeExtension removes the extension, so the suffixes
                        // are added to the bare name.
                        path = System.IO.Path.ChangeExtension(path, null);

                        string outputPath;
                        for (int i = 0; i < otpData.Length; i++)
                        {
                            outputPath = $"{path}_{PrileNia.Resources.UIInfo.Instance.OTP[i].AddrHex:X8}.bin";
                            OtpBurner.WriteFile(outputPath, otpData[i]);
                        }

                        // SelectMany joins the block arrays in list order. Empty arrays for
                        // unselected blocks add nothing.
                        var merge = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.SelectMany(otpData, x => x));
                        outputPath = $"{path}_merge.bin";
                        OtpBurner.WriteFile(outputPath, merge);

                        return true;
                    }
                    return false;
                });
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Reads every selected block without per-block log lines and compares the data with the
        /// source files. In merge mode, all read data is joined and compared with the merged file.
        /// Otherwise, each selected block is compared with its own file, stopping at the first
        /// mismatch. CompareFile checks only the common prefix, so block bytes beyond a shorter
        /// file are not compared. The mismatch offset and bytes are returned but not logged. A
        /// failed read gives false.
        /// </summary>
        static async Task<bool> VerifyChipAsync(Flashing.FlashProgrammer writer)
        {
            bool ret = false;
            ret = await Task.Run(async () =>
            {
                var ret = false;
                if (PrileNia.Resources.UIInfo.Instance.IsOTPMerge)
                {
                    string info = $"{PrileNia.Resources.Langs.verify} {PrileNia.Resources.Langs.otp_merge_mode} {PrileNia.Resources.UIInfo.Instance.OTPMergeFilePath}";
                    PrileNia.Resources.UIInfo.Instance.NoteAddLineString(info);
                }

                showReadInfo = false;
                var (flag_ok, otp_data) = await ReadAllOtpAsync(writer);

                if (flag_ok)
                {
                    if (PrileNia.Resources.UIInfo.Instance.IsOTPMerge)
                    {
                        byte[] data = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.SelectMany(otp_data, x => x));
                        (bool ok, uint addr, byte realByte, byte expByte) = CompareFile(PrileNia.Resources.UIInfo.Instance.OTPMergeFilePath, data);
                        if (ok) ret = true;
                    }
                    else
                    {
                        ret = true;
                        for (int i = 0; i < PrileNia.Resources.UIInfo.Instance.OTP.Count; i++)
                        {
                            if (IsOtpSelected(i))
                            {
                                string info = $"{PrileNia.Resources.Langs.verify} {PrileNia.Resources.UIInfo.Instance.OTP[i].AddrHex:X8}  {PrileNia.Resources.UIInfo.Instance.OTP[i].FilePath}";
                                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(info);
                                (bool ok, uint addr, byte realByte, byte expByte) = CompareFile(PrileNia.Resources.UIInfo.Instance.OTP[i].FilePath, otp_data[i]);
                                if (!ok)
                                {
                                    ret = false;
                                    break;
                                }
                            }
                        }
                    }
                }

                if (ret)
                    PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.verify_ok);
                else
                    PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.verify_ng);

                return ret;
            });
            return ret;
        }

        public async static Task<bool> VerifyAsync()
        {
            // check_file is true, so a missing source file is reported before any read starts.
            return await RunOperationAsync(VerifyChipAsync, true, PrileNia.Resources.Langs.verify, PrileNia.Resources.Langs.verify_ng, PrileNia.Resources.Langs.verify_ok);
        }
    }

}

/*
 * Reads a flash chip's unique ID or its SFDP table through a programmer and shows the result in
 * the UI notes, and separately reads the programmer's firmware version. CheckSfdp and CheckUid
 * share one flow. They clear the previous result, open the writer through
 * OtpBurner.OpenWriterAsync and call ReadSfdp or ReadUid. The bytes go into UIInfo and the text
 * goes into the notes. Any failure becomes an exception whose message is held in a string and
 * shown only after the device cleanup and the busy-state reset in finally.
 */
using System;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Flashing;
using ChipProgramming;
using OtpBurnerApp;
using Localization;
using UsbSupport;
using DialogHelpers;
using PrileNia;
using PrileNia.Resources;

namespace ChipInfoReader
{
    internal class ChipIdentityProbe
    {
        /// <summary>
        /// Runs on the thread pool: it sends the enable command, then reads a counter byte as the
        /// UID length. For example, a length of 16 gives a 16-byte buffer, which the ReadUid
        /// address command fills from address 0 with 200 as its last argument. Every failure throws
        /// a localized message, so a returned tuple always has success set to true.
        /// </summary>
        public static async Task<(bool success, byte[] data)> ReadUid(FlashProgrammer writer)
        {
            return await Task.Run(async () =>
            {
                if (writer.SendEnableCommand())
                {
                    int length = writer.ReadCounterByte();
                    // A length of zero or less means the chip reports no UID, which is not the
                    // same error as a failed read.
                    if (length > 0)
                    {
                        byte[] data = new byte[length];
                        if (writer.TrySendWithRetry(UsbFlashProgrammer.AddressCommand.ReadUid, 0x0, data, (uint)length, 200)) return (true, data);
                        else throw new Exception(Langs.get_uqid_fail + ResourceDecryptor.LoadString(unchecked(482903496 - -1965013921) ^ -1847041909));
                    }
                    else
                        throw new Exception(Langs.chip_no_uqid + ResourceDecryptor.LoadString(654642151 ^ 654649861));
                }
                throw new Exception(Langs.chip_no_uqid + ResourceDecryptor.LoadString(1271448785 ^ 1271457075));
            });
        }

        /// <summary>
        /// Same shape as ReadUid, but it starts with the lock command, reads the length as a 16-bit
        /// value (at most 65535 bytes) and passes 500 instead of 200.
        /// </summary>
        public static async Task<(bool success, byte[] data)> ReadSfdp(FlashProgrammer writer)
        {
            return await Task.Run(async () =>
            {
                if (writer.SendLockCommand())
                {
                    int length = writer.ReadUInt16Value();
                    if (length > 0)
                    {
                        byte[] data = new byte[length];
                        if (writer.TrySendWithRetry(UsbFlashProgrammer.AddressCommand.ReadSfdp, 0x0, data, (uint)length, 500)) return (true, data);
                        else throw new Exception(Langs.get_sfdp_fail + ResourceDecryptor.LoadString(1190437848 ^ -705924065 ^ -1827080667));
                    }
                    else
                        throw new Exception(Langs.chip_no_sfdp + ResourceDecryptor.LoadString(-1340308933 ^ -1340300327));
                }
                throw new Exception(Langs.chip_no_sfdp + ResourceDecryptor.LoadString((-1738414805 - -375393201) ^ -1363029698));
            });
        }

        public static async Task CheckSfdp()
        {
            bool retry = false, sfdpRead = false;
            FlashProgrammer programmer = null;
            string message = "";
            // Cleared before anything else, so a failed run cannot leave bytes from an earlier
            // read on display.
            UIInfo.Instance.SfdpBytes = null;

            try
            {
                UIInfo.Instance.NoteClear();
                (bool result, bool retry, FlashProgrammer e) opened = await OtpBurner.OpenWriterAsync();
                // Power-on alone (retry) is enough to need the cleanup below, even when setup failed.
                retry = opened.retry;
                // The programmer is kept only when retry is set. If result is true but retry is
                // false, programmer stays null, and the check below reports the failure.
                if (retry)
                    programmer = opened.e;
                if (opened.result)
                {
                    if (programmer != null)
                    {
                        (bool s, byte[] d) read = await ReadSfdp(programmer);
                        // Stored before the success flag is checked. ReadSfdp throws on every
                        // failure, so reaching this line means the read succeeded.
                        UIInfo.Instance.SfdpBytes = read.d;
                        if (read.s)
                        {
                            if (UIInfo.Instance.SfdpBytes != null && UIInfo.Instance.SfdpBytes.Length > 0)
                            {
                                sfdpRead = true;
                                string info = UIInfo.Instance.SfdpContent;
                                UIInfo.Instance.NoteAddLineString(info);
                            }
                        }
                    }
                    // Covers a null programmer and empty data. Errors thrown by ReadSfdp skip this
                    // and keep their own message.
                    if (!sfdpRead)
                        throw new Exception(Langs.get_sfdp_fail + ResourceDecryptor.LoadString(-841032549 ^ -841024135));
                }
            }
            catch (Exception ex)
            {
                // Only the message survives; it is shown after cleanup in finally, not here.
                message = ex.Message;
            }
            finally
            {
                // The sound and device flags are sent only when the device was powered. The
                // tertiary flag follows a good read and the secondary flag any failure; either is
                // followed by the mode command.
                if (retry)
                {
                    if (sfdpRead)
                    {
                        SoundPlayer.Play(SoundPlayer.SoundType.Success);
                        programmer?.TrySetTertiaryFlag();
                    }
                    else
                    {
                        SoundPlayer.Play(SoundPlayer.SoundType.Error);
                        programmer?.TrySetSecondaryFlag();
                    }
                    programmer?.SendModeCommand();
                }

                // Runs whether or not retry is set; the null-conditional call skips it when no
                // programmer was kept.
                programmer?.ResetAndClose();

                // These run on every path, including exceptions, so the timer and busy state are
                // always released.
                ChipProgrammer.StopTimer();
                ChipProgrammer.EndBusy();

                // An empty message means success; otherwise the error is added to the notes and
                // also shown in a dialog.
                if (message.Length > 0)
                {
                    UIInfo.Instance.NoteAddLineString(message);
                    await MessageDialogs.ShowMessageAsync(message, null, null);
                }
            }
        }

        /// <summary>
        /// Mirrors CheckSfdp for the unique ID, storing the bytes in FileBytes and the text from
        /// FileContent.
        /// </summary>
        public static async Task CheckUid()
        {
            bool retry = false, uidRead = false;
            FlashProgrammer programmer = null;
            string message = "";
            // Cleared up front for the same reason as SfdpBytes, so stale UID bytes never remain
            // after a failure.
            UIInfo.Instance.FileBytes = null;

            try
            {
                UIInfo.Instance.NoteClear();
                (bool result, bool retry, FlashProgrammer e) opened = await OtpBurner.OpenWriterAsync();
                // Power-on alone (retry) is enough to need the cleanup below, even when setup failed.
                retry = opened.retry;
                if (retry)
                    programmer = opened.e;
                if (opened.result)
                {
                    if (programmer != null)
                    {
                        (bool s, byte[] d) read = await ReadUid(programmer);
                        UIInfo.Instance.FileBytes = read.d;
                        if (read.s)
                        {
                            if (UIInfo.Instance.FileBytes != null && UIInfo.Instance.FileBytes.Length > 0)
                            {
                                uidRead = true;
                                string info = UIInfo.Instance.FileContent;
                                UIInfo.Instance.NoteAddLineString(info);
                            }
                        }
                    }
                    // Reached when the programmer is null or the UID buffer came back empty.
                    if (!uidRead)
                        throw new Exception(Langs.get_uqid_fail + ResourceDecryptor.LoadString((-678031025 + -981251822) ^ -1659274365));
                }
            }
            catch (Exception ex)
            {
                message = ex.Message;
            }
            finally
            {
                if (retry)
                {
                    if (uidRead)
                    {
                        SoundPlayer.Play(SoundPlayer.SoundType.Success);
                        programmer?.TrySetTertiaryFlag();
                    }
                    else
                    {
                        SoundPlayer.Play(SoundPlayer.SoundType.Error);
                        programmer?.TrySetSecondaryFlag();
                    }
                    programmer?.SendModeCommand();
                }

                programmer?.ResetAndClose();

                ChipProgrammer.StopTimer();
                ChipProgrammer.EndBusy();

                if (message.Length > 0)
                {
                    UIInfo.Instance.NoteAddLineString(message);
                    await MessageDialogs.ShowMessageAsync(message, null, null);
                }
            }
        }

        /// <summary>
        /// Opens the selected device and stores its session info as the current firmware version.
        /// The session is closed only if opening succeeded. Any exception is swallowed, so the
        /// previous version value stays unchanged on failure.
        /// </summary>
        public static void InitFirmwareVersion()
        {
            try
            {
                ChipProgrammer programmer = new ChipProgrammer(ChipProgrammer.GetSelectedDevicePath());
                if (programmer.TryOpenDevice())
                {
                    VersionHelper.Instance.CurrentFirmVersion = programmer.GetSessionInfo();
                    programmer.CloseSession();
                }
            }
            catch (Exception) { }
        }
    }
}

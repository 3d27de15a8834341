/*
 * Reads a chip's unique ID through an SPI EEPROM programmer and shows it in the UI notes.
 * RunUidFlowAsync prepares a writer through IIdPageWorkflow, then reads the ID bytes on a
 * background thread and stores them in the shared UIInfo.Instance.FileBytes before adding
 * FileContent to the notes. Any thrown exception becomes an error message. The finally block then
 * signals the result, closes the writer and ends the busy state.
 */
using System;
using System.Threading.Tasks;
using PrileNia.Resources;
using ChipDriver;
using DialogHelpers;
using SpiEeprom;
using UsbSupport;

namespace ChipUid
{
    /// <summary>
    /// Reads the chip's unique ID.
    /// </summary>
    internal interface UidReader
    {
        /// <summary>
        /// Failures are reported by throwing, not by ret being false, so a completed task always
        /// carries ret true.
        /// </summary>
        public static async Task<(bool ret, byte[] data)> ReadUidBytesAsync(SpiEepromProgrammer writer)
        {
            return await Task.Run(() =>
            {
                // SpiIdPageFlag is used as the ID length in bytes; for example, a value of 16
                // gives a 16-byte buffer and a request length of 16.
                var uqidLen = UIInfo.Instance.SpiIdPageFlag;
                if (!UIInfo.Instance.IsSpiIdPageAvailable)
                    throw new Exception(Langs.chip_no_uqid + "[hwSupportUID == false]");
                else if (uqidLen <= 0)
                    throw new Exception(Langs.chip_no_uqid + "[uqidLen <= 0 ]");

                byte[] uqid = new byte[uqidLen];
                // Pre-filling with 0xFF means any byte the request does not write stays 0xFF.
                Array.Fill<byte>(uqid, 0xFF);

                if (!writer.TrySendWithRetry(UsbFlashProgrammer.AddressCommand.ReadUniqueId, 0x0000, uqid, (uint)uqidLen, 1000))
                {
                    throw new Exception(Langs.get_uqid_fail + "[!request(uqid)]");
                }

                return (true, uqid);
            }
                );
        }
        public static async Task RunUidFlowAsync()
        {
            bool deviceConnected = false;
            bool write_success = false;
            SpiEepromProgrammer writer = null;
            string error = "";
            // Cleared first so that a read that throws leaves FileBytes null rather than holding
            // stale bytes.
            UIInfo.Instance.FileBytes = null;

            try
            {
                UIInfo.Instance.NoteClear();

                var GetUqidResult = await IIdPageWorkflow.PrepareWriterAsync();
                bool identity_ok = GetUqidResult.Item1;
                deviceConnected = GetUqidResult.Item2;
                writer = GetUqidResult.Item3;

                // Returning here skips the final throw, so error stays empty and no dialog
                // appears, though the finally block still runs.
                if (!identity_ok)
                    return;
                if (writer != null)
                {
                    var uiinfo = UIInfo.Instance;

                    var wrise_result = await UidReader.ReadUidBytesAsync(writer);
                    bool ret = wrise_result.ret;
                    uiinfo.FileBytes = wrise_result.data;
                    uiinfo = null;

                    if (ret)
                    {
                        if (UIInfo.Instance.FileBytes != null && UIInfo.Instance.FileBytes.Length > 0)
                        {
                            write_success = true;
                            var notCont_UQID_Info = UIInfo.Instance.FileContent;
                            UIInfo.Instance.NoteAddLineString(notCont_UQID_Info);
                        }
                    }
                }

                // Also reached when writer is null, so a missing writer is reported as a read
                // failure.
                if (!write_success)
                    throw new Exception(Langs.get_uqid_fail + "[!write_success after reading (uqid)]");
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            finally
            {
                // Sound and flag are set only if a device connected: the tertiary flag on success,
                // the secondary flag on failure.
                if (deviceConnected)
                {
                    if (write_success)
                    {
                        SoundPlayer.Play(SoundPlayer.SoundType.Success);
                        writer?.TrySetTertiaryFlag();
                    }
                    else
                    {
                        SoundPlayer.Play(SoundPlayer.SoundType.Error);
                        writer?.TrySetSecondaryFlag();
                    }
                }

                // Runs whether or not a device connected; the null-conditional calls are skipped
                // when preparation returned no writer.
                writer?.SendLockBits();
                writer?.ResetAndClose();

                ChipProgramming.ChipProgrammer.StopTimer();
                ChipProgramming.ChipProgrammer.EndBusy();

                // Error is non-empty only when an exception was caught, and it is shown after the
                // writer has been closed.
                if (error.Length > 0)
                {
                    UIInfo.Instance.NoteAddLineString(error);
                    await MessageDialogs.ShowMessageAsync(error, null, null);
                }
            }
        }
    }
}

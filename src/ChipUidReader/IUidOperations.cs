/*
 * Reads a chip's unique ID through an I2C EEPROM programmer and reports it through the shared
 * UIInfo.Instance state. RunUidSession gets a writer from IIdPageWorkflow.PrepareAutoWriter,
 * passes it to ReadUid, stores the returned bytes in FileBytes and appends FileContent to the
 * note. Its finally block plays a sound and sets a chip flag according to the outcome. It then
 * releases the chip and the busy state, and shows any error message last.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using PrileNia;
using ChipProgramming;
using DialogHelpers;
using Localization;
using LockService;
using I2cEeprom;
using UsbSupport;
using System.Reflection.Emit;
using PrileNia.Resources;
using ChipUidReader;

namespace ChipUidReader
{
    interface IUidOperations
    {
        /// <summary>
        /// Runs on a worker thread, and the buffer length comes from SecondaryIdValue, so that
        /// value must be available and positive. Failure never returns false, because every failing
        /// path throws with a localized message.
        /// </summary>
        static async Task<(bool, byte[])> ReadUid(I2cEepromProgrammer writer)
        {
            return await Task.Run(async () =>

            {
                if (!UIInfo.Instance.IsSecondaryIdAvailable)
                {
                    throw new Exception(Langs.chip_no_uqid + ResourceDecryptor.LoadString(unchecked(-1006534657 - -990649699) ^ -15876992));
                }

                if (UIInfo.Instance.SecondaryIdValue <= 0)
                {
                    throw new Exception(Langs.chip_no_uqid + ResourceDecryptor.LoadString(unchecked(-1158809876 + -1054855268) ^ 2081294186));
                }

                int uid_id = (int)UIInfo.Instance.SecondaryIdValue;

                byte[] uid = new byte[UIInfo.Instance.SecondaryIdValue];

                // Bytes that the device does not overwrite stay 0xFF, not zero.
                Array.Fill<byte>(uid, 0xFF);


                // The request length equals the buffer length, so a SecondaryIdValue of 16 gives a
                // 16-byte buffer and a request for 16 bytes.
                if (writer.TrySendWithRetry(UsbFlashProgrammer.AddressCommand.ReadUniqueId, 0, uid, (uint)uid_id, 1000))
                {
                    return (true, uid);
                }


                throw new Exception(Langs.get_uqid_fail + ResourceDecryptor.LoadString(-1096483115 ^ -1096491209));
            });
        }

        static async Task RunUidSession()
        {
            bool ret1 = false;
            bool is_get_mcu_version = false;

            string error_msg = "";

            string mcu_version = "";

            I2cEepromProgrammer? chip_obj = null;

            // Cleared first so that a failed read leaves no earlier ID bytes in place.
            UIInfo.Instance.FileBytes = null;

            try
            {
                UIInfo.Instance.NoteClear();

                (bool res1, ret1, chip_obj) = await IIdPageWorkflow.PrepareAutoWriter();

                if (res1)
                {
                    if (chip_obj != null)
                    {
                        var uiInfo = UIInfo.Instance;

                        (bool is_success, byte[] version) = await ReadUid(chip_obj);

                        uiInfo.FileBytes = version;

                        if (is_success && UIInfo.Instance.FileBytes != null && UIInfo.Instance.FileBytes.Length > 0)
                        {
                            is_get_mcu_version = true;
                            mcu_version = UIInfo.Instance.FileContent;
                            UIInfo.Instance.NoteAddLineString(mcu_version);
                        }
                    }

                    // This check runs only when res1 is true, so a failed preparation ends without
                    // an error message.
                    if (!is_get_mcu_version)
                    {
                        throw new Exception(Langs.get_uqid_fail + ResourceDecryptor.LoadString(-1854600596 ^ -568796539 ^ 1332605195));
                    }
                }
            }
            catch (Exception e)
            {
                error_msg = e.Message;
            }
            finally
            {
                // ret1 alone decides the sound and the flag, so they apply even when res1 was
                // false or the read threw.
                if (ret1)
                {
                    if (is_get_mcu_version)
                    {
                        SoundPlayer.Play(SoundPlayer.SoundType.Success);

                        chip_obj?.TrySetTertiaryFlag();

                    }
                    else
                    {
                        SoundPlayer.Play(SoundPlayer.SoundType.Error);
                        chip_obj?.TrySetSecondaryFlag();

                    }
                }

                // These run on every path once a writer exists, with lock bits sent before the
                // reset and close.
                chip_obj?.SendLockBits();
                chip_obj?.ResetAndClose();

                ChipProgrammer.StopTimer();

                ChipProgrammer.EndBusy();

                // The error is noted and shown only after the timer and the busy state have ended.
                if (error_msg.Length > 0)
                {
                    UIInfo.Instance.NoteAddLineString(error_msg);
                    await MessageDialogs.ShowMessageAsync(error_msg, null, null);
                }
            }
        }
    }
}

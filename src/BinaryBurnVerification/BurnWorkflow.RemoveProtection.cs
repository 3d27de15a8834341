/*
 * Runs a protection-removal pass on the connected chip, choosing one of three paths by chip-type
 * flags in UIInfo: one drives a FlashProgrammer, the other two an I2C or SPI EEPROM programmer.
 * Each path opens its device and runs a fixed chain of calls, turning any false result into an
 * exception, so one catch block reports every failure by sound, note line and dialog. The finally
 * block then sends a closing command to whichever device was created, resets and closes it, ends
 * the busy state and writes the collected note to the log. The method returns true only when a
 * path reaches its end.
 */
using DialogHelpers;
using Flashing;
using I2cEeprom;
using PrileNia.Resources;
using Localization;
using ChipProgramming;
using SpiEeprom;
using System;
using System.Threading.Tasks;
using UsbSupport;

namespace BinaryBurnVerification;

partial class BurnWorkflow
{
    /// <summary>
    /// showRes only gates the final result dialog in finally; the error dialog from the catch block
    /// is shown regardless.
    /// </summary>
    static public async Task<bool> RemoveProtectionAsync(bool showRes = true)
    {
        // These flags drive the reporting in finally: attempted is set just before BeginBusy in
        // each path, and finished and succeeded are set together just before the path returns
        // true.
        bool attempted = false;
        bool finished = false;
        bool succeeded = false;
        // Returning before the try means a failed device or chip check skips the note clearing,
        // the logging and all the cleanup below.
        if (!await ChipProgrammer.CheckDeviceAndChipAsync())
        {
            return false;
        }

        // Declared outside the try and left null until created, so finally cleans up exactly the
        // device this call opened; at most one of the three is ever assigned.
        FlashProgrammer? protectionDevice = null;
        I2cEepromProgrammer? eepromDevice = null;
        SpiEepromProgrammer? flashDevice = null;
        // The note is cleared here, filled during the pass, and appended to the log in finally.
        PrileNia.Resources.UIInfo.Instance.NoteClear();

        try
        {
            if (UIInfo.Instance.IsFlashChipType)
            {
                // At least one of the two options must be selected; if neither is, nothing is
                // opened and the catch block reports the message.
                if (!CanRemoveQe() && !CanEnableRemoveWp())
                {
                    throw new Exception($"{Langs.none_sel_note}{ResourceDecryptor.LoadString(8674)}");
                }

                attempted = true;
                UIInfo.LogInsertTitle($"{Langs.pre_deal}{ResourceDecryptor.LoadString(18820)}{Langs.professional}");
                ChipProgrammer.BeginBusy();
#pragma warning disable CS0436 // 类型与导入的类型冲突
                protectionDevice = new FlashProgrammer(true);
#pragma warning restore CS0436 // 类型与导入的类型冲突
                // The device is already assigned when power-on fails, so finally still sends its
                // closing command and closes it.
                if (!await protectionDevice.TryPowerOnAsync())
                {
                    throw new Exception($"{Langs.dev_cannot_open}{ResourceDecryptor.LoadString(8674)}");
                }

                // Both setup calls run in this order before any protection change, and either one
                // returning false aborts the path.
                if (!protectionDevice.ProgramDevice())
                {
                    throw new Exception($"{Langs.pre_deal_ng}{ResourceDecryptor.LoadString(8674)}");
                }

                if (!protectionDevice.SendUiFlaggedCommand())
                {
                    throw new Exception($"{Langs.pre_deal_ng}{ResourceDecryptor.LoadString(8674)}");
                }

                UIInfo.Instance.NoteAddLineString($"{Langs.pre_deal}{ResourceDecryptor.LoadString(33730)}" +
                    $"{UIInfo.Instance.ChipName}{ResourceDecryptor.LoadString(2482)}" +
                    $"{UIInfo.Instance.ChipManufacturer}");

                // Builds one note line naming the selected actions, with the separator added only
                // when both are chosen. For example, WP alone gives just the
                // remove_write_protection text, while both give the WP text, the separator, the QE
                // text and its suffix.
                var removeSelStr = "";
                if (CanEnableRemoveWp())
                {
                    removeSelStr += $"{Langs.remove_write_protection}";
                }

                if (CanRemoveQe())
                {
                    if (removeSelStr.Length > 0)
                    {
                        removeSelStr += $"{ResourceDecryptor.LoadString(34614)}";
                    }
                    removeSelStr += $"{Langs.remove_qe}{ResourceDecryptor.LoadString(35382)}";
                }

                UIInfo.Instance.NoteAddLineString(removeSelStr);
                if (CanEnableRemoveWp())
                {
                    // The config starts from default, so every field other than
                    // ProtectEnable is written as zero or null along with it.
                    var config = default(UsbFlashProgrammer.VersionInfo2);
                    config.ProtectEnable = 0;

                    if (!protectionDevice.WriteConfig(config))
                    {
                        throw new Exception($"{Langs.pre_deal_ng}{ResourceDecryptor.LoadString(8674)}");
                    }
                }

                // When both options are set, this runs after the config write;
                // SendBooleanFlag(false) is the only QE step in this path.
                if (CanRemoveQe())
                {
                    if (!protectionDevice.SendBooleanFlag(false))
                    {
                        throw new Exception($"{Langs.pre_deal_ng}{ResourceDecryptor.LoadString(8674)}");
                    }
                }

                // With both flags set, finally reports success; the true result is held while
                // finally runs and awaits its dialog.
                finished = true;
                succeeded = true;
                return true;
            }
            else if (UIInfo.Instance.IsEeprom24ChipType)
            {
                // Both HasIdPageContent and IsEnableRemoveWP are required; otherwise the else
                // branch throws without opening a device.
                if (UIInfo.Instance.HasIdPageContent
                    && BurnPara.Instance.IsEnableRemoveWP)
                {
                    // The register text is checked and parsed before attempted is set, so a
                    // missing or rejected value throws with nothing opened and no outcome lines
                    // added in finally.
                    if (string.IsNullOrEmpty(UIInfo.Instance.IICEEPROMWPRegRemoveShow))
                    {
                        throw new Exception($"{Langs.wp_reg_remove_not_set}{ResourceDecryptor.LoadString(8674)}");
                    }

                    if (UIInfo.Instance.IICEEPROMWPRegRemoveShow.Equals(ResourceDecryptor.LoadString(2534), StringComparison.OrdinalIgnoreCase))
                    {
                        throw new Exception($"{Langs.wp_reg_remove_not_set}{ResourceDecryptor.LoadString(8674)}");
                    }

                    // Converted with HexHelper.StringToUint here, but used only in the final
                    // write, after the note lines.
                    uint wpRegisterValue = MyTool.HexHelper.StringToUint(UIInfo.Instance.IICEEPROMWPRegRemoveShow);

                    attempted = true;
                    UIInfo.LogInsertTitle($"{Langs.pre_deal}{ResourceDecryptor.LoadString(18820)}{Langs.professional}");
                    ChipProgrammer.BeginBusy();
#pragma warning disable CS0436 // 类型与导入的类型冲突
                    eepromDevice = new I2cEepromProgrammer();
#pragma warning restore CS0436 // 类型与导入的类型冲突
                    if (!await eepromDevice.TryPowerOnAsync())
                    {
                        throw new Exception($"{Langs.dev_cannot_open}{ResourceDecryptor.LoadString(8674)}");
                    }

                    if (!eepromDevice.WriteChipInfo())
                    {
                        throw new Exception($"{Langs.pre_deal_ng}{ResourceDecryptor.LoadString(8674)}");
                    }

                    if (!eepromDevice.ApplyProtectionSetting())
                    {
                        throw new Exception($"{Langs.pre_deal_ng}{ResourceDecryptor.LoadString(8674)}");
                    }

                    string chipName = UIInfo.Instance.ChipName;
                    UIInfo.Instance.NoteAddLineString($"{Langs.pre_deal}{ResourceDecryptor.LoadString(33730)}" +
                        $"{chipName}{ResourceDecryptor.LoadString(2482)}" +
                        $"{UIInfo.Instance.ChipManufacturer}");

                    // Echoes the register text exactly as the user set it, not the parsed number.
                    UIInfo.Instance.NoteAddLineString($"{Langs.remove_write_protection}" +
                        $"{ResourceDecryptor.LoadString(35424)}" +
                        $"{UIInfo.Instance.IICEEPROMWPRegRemoveShow}" +
                        $"{ResourceDecryptor.LoadString(4666)}");

                    // The final write carries the parsed register value, and its result decides
                    // whether the path completes.
                    if (!eepromDevice.WriteSerialNumber(wpRegisterValue))
                    {
                        throw new Exception($"{Langs.pre_deal_ng}{ResourceDecryptor.LoadString(8674)}");
                    }

                    finished = true;
                    succeeded = true;
                    return true;
                }
                else
                {
                    throw new Exception($"{Langs.none_sel_note}{ResourceDecryptor.LoadString(8674)}");
                }

            }
            else if (UIInfo.Instance.IsSpiEepromChipType)
            {
                // This path has the same shape as the I2C one, but it is gated on
                // IsSpiProtectionActive and reads no register text; its final write passes a fixed
                // zero.
                if (UIInfo.Instance.IsSpiProtectionActive
                    && BurnPara.Instance.IsEnableRemoveWP)
                {
                    attempted = true;
                    UIInfo.LogInsertTitle($"{Langs.pre_deal}{ResourceDecryptor.LoadString(18820)}{Langs.professional}");
                    ChipProgrammer.BeginBusy();
#pragma warning disable CS0436 // 类型与导入的类型冲突
                    flashDevice = new SpiEepromProgrammer();
#pragma warning restore CS0436 // 类型与导入的类型冲突
                    if (!await flashDevice.TryPowerOnAsync())
                    {
                        throw new Exception($"{Langs.dev_cannot_open}{ResourceDecryptor.LoadString(8674)}");
                    }

                    if (!flashDevice.WriteChipInfo())
                    {
                        throw new Exception($"{Langs.pre_deal_ng}{ResourceDecryptor.LoadString(8674)}");
                    }

                    if (!flashDevice.ApplyProtectionSetting())
                    {
                        throw new Exception($"{Langs.pre_deal_ng}{ResourceDecryptor.LoadString(8674)}");
                    }

                    string chipName = UIInfo.Instance.ChipName;
                    UIInfo.Instance.NoteAddLineString($"{Langs.pre_deal}{ResourceDecryptor.LoadString(33730)}" +
                        $"{chipName}{ResourceDecryptor.LoadString(2482)}" +
                        $"{UIInfo.Instance.ChipManufacturer}");

                    UIInfo.Instance.NoteAddLineString($"{Langs.remove_write_protection}");

                    if (!flashDevice.WriteVersion(0))
                    {
                        throw new Exception($"{Langs.pre_deal_ng}{ResourceDecryptor.LoadString(8674)}");
                    }

                    finished = true;
                    succeeded = true;
                    return true;
                }
                else
                {
                    throw new Exception($"{Langs.none_sel_note}{ResourceDecryptor.LoadString(8674)}");
                }
            }
        }
        catch (Exception e1)
        {
            // Every throw above lands here. The message goes into the note, so it also reaches the
            // log in finally, and it is shown in a dialog before cleanup runs.
            SoundPlayer.Play(SoundPlayer.SoundType.Error);
            UIInfo.Instance.NoteAddLineString(e1.Message);
            await MessageDialogs.ShowMessageAsync(e1.Message, null, null);
        }
        finally
        {
            // Each created device gets its closing command before it is reset and closed. The
            // null-conditional calls skip devices that were never created, including after an
            // early throw.
            protectionDevice?.SendModeCommand();
            eepromDevice?.SendLockBits();
            flashDevice?.SendLockBits();

            protectionDevice?.ResetAndClose();
            eepromDevice?.ResetAndClose();
            flashDevice?.ResetAndClose();

            // Runs on every exit from the try, including the cases where a path threw or no
            // chip-type flag matched before BeginBusy was called.
            ChipProgrammer.EndBusy();

            // Outcome lines are written only when a path passed its checks and set attempted;
            // earlier failures leave only the catch message in the note.
            if (attempted)
            {
                if (finished)
                {
                    if (succeeded)
                    {
                        SoundPlayer.Play(SoundPlayer.SoundType.Success);
                        UIInfo.Instance.NoteAddLineString($"{Langs.pre_deal_ok}{ResourceDecryptor.LoadString(2488)}");

                        // This checks the current CanRemoveQe state rather than the chip type, so
                        // any successful path adds the reminder while that option is set.
                        if (CanRemoveQe())
                        {
                            UIInfo.Instance.NoteAddLineString($"{ResourceDecryptor.LoadString(29738)}{Langs.qe_remove_remind}{ResourceDecryptor.LoadString(2488)}");
                        }
                    }
                    else
                    {
                        SoundPlayer.Play(SoundPlayer.SoundType.Error);
                        UIInfo.Instance.NoteAddLineString($"{Langs.pre_deal_ng}{ResourceDecryptor.LoadString(8674)}");
                    }
                }
            }

            // The whole note, including the error or outcome lines added above, is appended to the
            // log on every call that got past the device check.
            UIInfo.LogAppendContent(UIInfo.Instance.Note, true);
            // The result dialog appears only for a completed path with showRes true; failures have
            // already shown their own dialog in catch.
            if (finished
                && showRes)
            {
                if (succeeded)
                {
                    await MessageDialogs.ShowMessageAsync($"{Langs.pre_deal_ok}{ResourceDecryptor.LoadString(8674)}", null, null);

                }
                else
                {
                    await MessageDialogs.ShowMessageAsync($"{Langs.pre_deal_ng}{ResourceDecryptor.LoadString(8674)}", null, null);
                }
            }
        }

        // Reached when a caught exception ended a path, or when none of the three chip-type flags
        // was set.
        return false;
    }

}

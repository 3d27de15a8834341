/*
 * Runs the protection step that follows a burn, on the chip selected in UIInfo. After a device
 * check it takes one of three exclusive paths, for flash, 24-series I2C EEPROM or SPI EEPROM. The
 * chosen path powers a programmer on, writes chip info and protection settings, and records each
 * step as a line in the UIInfo note. Any failed step throws an exception with a localized message,
 * which one catch block reports. The finally block then sends closing commands to whichever
 * programmer was created, resets and closes it, ends the busy state and, if a title was logged,
 * copies the note into the log.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using DialogHelpers;
using Flashing;
using I2cEeprom;
using PrileNia.Resources;
using ChipProgramming;
using SpiEeprom;
using UsbSupport;

namespace BinaryBurnVerification
{
    internal partial class BurnWorkflow
    {
        /// <summary>
        /// Returns true only when one protection path finishes all its steps. It returns false when
        /// the device check fails, when an exception is caught, or when the chip type matches none
        /// of the three branches. showRes only controls the result dialog at the end; failure
        /// messages are shown as a dialog either way.
        /// </summary>
        public static async Task<bool> BurnGlbProcess(bool showRes)
        {
            // processed and succeeded are set together, and only just before a successful return.
            // titleLogged records that a log title was inserted and gates the whole log and dialog
            // section in finally.
            bool succeeded = false;
            bool processed = false;
            bool titleLogged = false;

            // This check runs before anything else, so a missing device or chip returns false
            // without clearing the note or writing to the log.
            if (false == await ChipProgrammer.CheckDeviceAndChipAsync())
            {
                return false;
            }

            // At most one of these is assigned per call, because the chip-type branches are
            // exclusive; the null-conditional calls in finally skip the ones left null.
            FlashProgrammer? blockProtector = null;
            I2cEepromProgrammer? eepromProtector = null;
            SpiEepromProgrammer? spiProtector = null;
            // The note is cleared here so that only the lines gathered during this run are
            // appended to the log in finally.
            PrileNia.Resources.UIInfo.Instance.NoteClear();

            // The outer try exists for the cleanup in finally; the inner catch handles all
            // reporting, so exceptions from the steps do not leave this method.
            try
            {
                try
                {
                    if (true == UIInfo.Instance.IsFlashChipType)
                    {
                        // The flash path continues if either QE or WP can be enabled; otherwise it
                        // throws none_sel_note before titleLogged is set, so that message is shown
                        // but not written to the log.
                        if (true == CanEnableQe() || true == CanEnableWp())
                        {
                            titleLogged = true;
                            UIInfo.LogInsertTitle(Langs.post_process + "..." + Langs.professional);
                            ChipProgrammer.BeginBusy();
                            // The programmer is created after BeginBusy, so if power-on or any
                            // later step throws, finally still calls EndBusy.
                            blockProtector = new FlashProgrammer(true);

                            if (true == await blockProtector.TryPowerOnAsync())
                            {
                                // ProgramDevice and then SendUiFlaggedCommand must both return
                                // true before any note line is written; either failure throws
                                // post_deal_ng.
                                if (false == blockProtector.ProgramDevice())
                                {
                                    // The message is the localized text, a colon, and the value
                                    // GetFileLineNumber returns for frame 0 of a new StackTrace;
                                    // the catch shows this text unchanged.
                                    throw new Exception(Langs.post_deal_ng + ":" + new StackTrace().GetFrame(0).GetFileLineNumber());
                                }

                                if (false == blockProtector.SendUiFlaggedCommand())
                                {
                                    throw new Exception(Langs.post_deal_ng + ":" + new StackTrace().GetFrame(0).GetFileLineNumber());
                                }

                                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(Langs.post_process + "[" + PrileNia.Resources.UIInfo.Instance.ChipName + "]" + PrileNia.Resources.UIInfo.Instance.ChipManufacturer);

                                // Builds the action label from the same conditions used below.
                                // With WP (block or global) and QE, the label is write_protect + "
                                // + " + enable_qe + "...". With only QE it is enable_qe + "...".
                                // With neither, the empty string is still added as a note line.
                                string WPTxt = "";
                                if (true == CanEnableWp() && (true == CanSelectWpBlock() || true == CanSelectWpGlobal()))
                                {
                                    WPTxt += Langs.write_protect;
                                }

                                if (true == CanEnableQe())
                                {
                                    if (WPTxt.Length > 0)
                                    {
                                        WPTxt += " + ";
                                    }
                                    WPTxt += Langs.enable_qe + "...";
                                }

                                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(WPTxt);

                                // The QE flag is sent before any write-protection configuration is
                                // written.
                                if (true == CanEnableQe())
                                {
                                    if (false == blockProtector.SendBooleanFlag(true))
                                    {
                                        throw new Exception(Langs.post_deal_ng + ":" + new StackTrace().GetFrame(0).GetFileLineNumber());
                                    }
                                }

                                // This is the same condition used for the label, so the note
                                // matches what is sent. The configuration is only written when
                                // block or global mode can be selected.
                                if (true == CanEnableWp() && (true == CanSelectWpBlock() || true == CanSelectWpGlobal()))
                                {
                                    UsbFlashProgrammer.VersionInfo2 jedecObj = new UsbFlashProgrammer.VersionInfo2();

                                    // ProtectEnable is 1 in both modes; the other fields keep
                                    // their defaults unless set below.
                                    jedecObj.ProtectEnable = 1;

                                    string strTmp = "";

                                    // Block mode is tested first, so it wins when both modes can
                                    // be selected: ProtectMode 0 is block and 1 is global.
                                    if (true == CanSelectWpBlock())
                                    {
                                        jedecObj.ProtectMode = 0;

                                        if (true == CanSelectWpBlockCmp())
                                        {
                                            jedecObj.Cmp = 1;
                                        }
                                        if (true == CanSelectWpBlockTb())
                                        {
                                            jedecObj.Tb = 1;
                                        }
                                        if (true == CanSelectWpBlockSec())
                                        {
                                            jedecObj.Sec = 1;
                                        }

                                        // The mask is sent to the device with WriteConfig and also
                                        // read back bit by bit for the note below.
                                        jedecObj.BlockMask = GetWpBlockMask();

                                        strTmp = Langs.block_protect + "";

                                        // Cmp, Tb and Sec are set whether or not their ranges are
                                        // valid. Each appears in the note as "[]" followed by 0 or
                                        // 1 only when its range is valid.
                                        if (true == UIInfo.Instance.IsSecondRangeValid)
                                        {
                                            strTmp += "[]" + jedecObj.Cmp.ToString();
                                        }
                                        if (true == UIInfo.Instance.IsThirdRangeValid)
                                        {
                                            strTmp += "[]" + jedecObj.Tb.ToString();
                                        }
                                        if (true == UIInfo.Instance.IsFourthRangeValid)
                                        {
                                            strTmp += "[]" + jedecObj.Sec.ToString();
                                        }

                                        // Appends "[i]" plus 1 or 0 for each of the first
                                        // ValidRangeCount mask bits. For example, BlockMask 5 with
                                        // ValidRangeCount 3 gives "[0]1[1]0[2]1". Bits at or above
                                        // the count are still written but not shown.
                                        for (int sri = 0; sri < UIInfo.Instance.ValidRangeCount; sri++)
                                        {
                                            strTmp += "[" + sri + "]"
                                                + (((jedecObj.BlockMask & (1 << sri)) != 0) ? 1 : 0);
                                        }
                                    }
                                    else if (true == CanSelectWpGlobal())
                                    {
                                        jedecObj.ProtectMode = 1;
                                        strTmp = Langs.glb_protect + "";
                                    }

                                    PrileNia.Resources.UIInfo.Instance.NoteAddLineString(strTmp);

                                    if (false == blockProtector.WriteConfig(jedecObj))
                                    {
                                        throw new Exception(Langs.post_deal_ng + ":" + new StackTrace().GetFrame(0).GetFileLineNumber());
                                    }
                                }

                                // This return still runs the finally block, including its awaited
                                // dialog, before the caller receives true.
                                processed = true;
                                succeeded = true;
                                return true;
                            }
                            else
                            {
                                // A failed power-on happens after the title was inserted, so the
                                // note holding this error is written to the log in finally.
                                throw new Exception(Langs.dev_cannot_open + ":" + new StackTrace().GetFrame(0).GetFileLineNumber());
                            }
                        }
                        else
                        {
                            throw new Exception(Langs.none_sel_note + ":" + new StackTrace().GetFrame(0).GetFileLineNumber());
                        }
                    }
                    else if (true == UIInfo.Instance.IsEeprom24ChipType)
                    {
                        // The I2C EEPROM path needs both HasIdPageContent and the IsEnableWP burn
                        // setting; otherwise it throws none_sel_note.
                        if (true == UIInfo.Instance.HasIdPageContent && true == BurnPara.Instance.IsEnableWP)
                        {
                            // The register text must be non-empty and not "--" (case ignored).
                            // Both checks run before titleLogged is set, so these rejections are
                            // shown but not logged.
                            if (string.IsNullOrEmpty(UIInfo.Instance.IICEEPROMWPRegEnableShow))
                            {
                                throw new Exception(Langs.wp_reg_enable_not_set + ":" + new StackTrace().GetFrame(0).GetFileLineNumber());
                            }

                            if (true == UIInfo.Instance.IICEEPROMWPRegEnableShow.Equals("--", StringComparison.OrdinalIgnoreCase))
                            {
                                throw new Exception(Langs.wp_reg_enable_not_set + ":" + new StackTrace().GetFrame(0).GetFileLineNumber());
                            }

                            // The register text is converted with StringToUint before the busy
                            // state begins; the value is used later by WriteSerialNumber.
                            UInt32 writePara = MyTool.HexHelper.StringToUint(UIInfo.Instance.IICEEPROMWPRegEnableShow);

                            titleLogged = true;
                            UIInfo.LogInsertTitle(Langs.post_process + "..." + Langs.professional);
                            ChipProgrammer.BeginBusy();
                            eepromProtector = new I2cEepromProgrammer();

                            if (true == await eepromProtector.TryPowerOnAsync())
                            {
                                // The order is WriteChipInfo, then ApplyProtectionSetting, then
                                // the note lines, then WriteSerialNumber. Because of this order,
                                // if the last write fails the note already holds the WP line,
                                // followed by the error message.
                                if (false == eepromProtector.WriteChipInfo())
                                {
                                    throw new Exception(Langs.post_deal_ng + ":" + new StackTrace().GetFrame(0).GetFileLineNumber());
                                }

                                if (false == eepromProtector.ApplyProtectionSetting())
                                {
                                    throw new Exception(Langs.post_deal_ng + ":" + new StackTrace().GetFrame(0).GetFileLineNumber());
                                }

                                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(Langs.post_process + "[" + PrileNia.Resources.UIInfo.Instance.ChipName + "]" + PrileNia.Resources.UIInfo.Instance.ChipManufacturer);

                                // The note records the register text as entered, not the converted
                                // number.
                                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(Langs.write_protect + "[" + UIInfo.Instance.IICEEPROMWPRegEnableShow + "]");

                                if (false == eepromProtector.WriteSerialNumber(writePara))
                                {
                                    throw new Exception(Langs.post_deal_ng + ":" + new StackTrace().GetFrame(0).GetFileLineNumber());
                                }

                                processed = true;
                                succeeded = true;
                                return true;
                            }
                            else
                            {
                                throw new Exception(Langs.dev_cannot_open + ":" + new StackTrace().GetFrame(0).GetFileLineNumber());
                            }
                        }
                        else
                        {
                            throw new Exception(Langs.none_sel_note + ":" + new StackTrace().GetFrame(0).GetFileLineNumber());
                        }
                    }
                    else if (true == UIInfo.Instance.IsSpiEepromChipType)
                    {
                        // The SPI path needs IsSpiProtectionActive and the IsEnableWP burn
                        // setting; otherwise it throws none_sel_note.
                        if (true == UIInfo.Instance.IsSpiProtectionActive && true == BurnPara.Instance.IsEnableWP)
                        {
                            titleLogged = true;
                            UIInfo.LogInsertTitle(Langs.post_process + "..." + Langs.professional);
                            ChipProgrammer.BeginBusy();
                            spiProtector = new SpiEepromProgrammer();

                            if (true == await spiProtector.TryPowerOnAsync())
                            {
                                if (false == spiProtector.WriteChipInfo())
                                {
                                    throw new Exception(Langs.post_deal_ng + ":" + new StackTrace().GetFrame(0).GetFileLineNumber());
                                }

                                if (false == spiProtector.ApplyProtectionSetting())
                                {
                                    throw new Exception(Langs.post_deal_ng + ":" + new StackTrace().GetFrame(0).GetFileLineNumber());
                                }

                                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(Langs.post_process + "[" + PrileNia.Resources.UIInfo.Instance.ChipName + "]" + PrileNia.Resources.UIInfo.Instance.ChipManufacturer);

                                // The note line starts with write_protect + "[" and gains "[]"
                                // plus 0 or 1 for each active block, in order BP0 to BP3.
                                string strTmp = Langs.write_protect + "[";
                                // Bit value per block: BP0 is 1, BP1 is 2, BP2 is 4, BP3 is 8. A
                                // block contributes only if it is active and selected. For
                                // example, with blocks 0 to 2 active and BP0 and BP2 selected, the
                                // byte is 5 and the note gains "[]1[]0[]1".
                                byte spieewpbp = 0;

                                if (true == UIInfo.Instance.IsSpiBlock0Active)
                                {
                                    strTmp += "[]" + (UIInfo.Instance.IsSPIEEPROMSelBP0 ? 1 : 0);

                                    spieewpbp |= (byte)((UIInfo.Instance.IsSPIEEPROMSelBP0 ? 1 : 0));
                                }
                                if (true == UIInfo.Instance.IsSpiBlock1Active)
                                {
                                    strTmp += "[]" + (UIInfo.Instance.IsSPIEEPROMSelBP1 ? 1 : 0);

                                    spieewpbp |= (byte)((UIInfo.Instance.IsSPIEEPROMSelBP1 ? 2 : 0));
                                }
                                if (true == UIInfo.Instance.IsSpiBlock2Active)
                                {
                                    strTmp += "[]" + (UIInfo.Instance.IsSPIEEPROMSelBP2 ? 1 : 0);

                                    spieewpbp |= (byte)((UIInfo.Instance.IsSPIEEPROMSelBP2 ? 4 : 0));
                                }
                                if (true == UIInfo.Instance.IsSpiBlock3Active)
                                {
                                    strTmp += "[]" + (UIInfo.Instance.IsSPIEEPROMSelBP3 ? 1 : 0);

                                    spieewpbp |= (byte)((UIInfo.Instance.IsSPIEEPROMSelBP3 ? 8 : 0));
                                }
                                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(strTmp);

                                // The byte is passed to WriteVersion after the note line is
                                // written, so the note shows the intended bits even if this write
                                // fails.
                                if (false == spiProtector.WriteVersion(spieewpbp))
                                {
                                    throw new Exception(Langs.post_deal_ng + ":" + new StackTrace().GetFrame(0).GetFileLineNumber());
                                }

                                processed = true;
                                succeeded = true;
                                return true;
                            }
                            else
                            {
                                throw new Exception(Langs.dev_cannot_open + ":" + new StackTrace().GetFrame(0).GetFileLineNumber());
                            }
                        }
                        else
                        {
                            throw new Exception(Langs.none_sel_note + ":" + new StackTrace().GetFrame(0).GetFileLineNumber());
                        }
                    }
                }
                catch (Exception re)
                {
                    // On any failure, the error sound plays, the message is added to the note, and
                    // the modal dialog is awaited before finally runs.
                    SoundPlayer.Play(SoundPlayer.SoundType.Error);

                    PrileNia.Resources.UIInfo.Instance.NoteAddLineString(re.Message);

                    await MessageDialogs.ShowMessageAsync(re.Message, null, null);
                }
            }
            finally
            {
                // Closing commands are sent while each programmer is still open, which is why they
                // come before ResetAndClose.
                blockProtector?.SendModeCommand();
                eepromProtector?.SendLockBits();
                spiProtector?.SendLockBits();

                blockProtector?.ResetAndClose();
                eepromProtector?.ResetAndClose();
                spiProtector?.ResetAndClose();

                // EndBusy runs on every path that enters the try, and after all the programmers
                // have been closed.
                ChipProgrammer.EndBusy();

                // If no title was inserted, the note is not written to the log and no result
                // dialog appears.
                if (true == titleLogged)
                {
                    // After a caught failure processed stays false, so no result line is added and
                    // the note ends with the exception message.
                    if (true == processed)
                    {
                        if (true == succeeded)
                        {
                            SoundPlayer.Play(SoundPlayer.SoundType.Success);
                            PrileNia.Resources.UIInfo.Instance.NoteAddLineString(Langs.post_deal_ok + "()");
                        }
                        else
                        {
                            SoundPlayer.Play(SoundPlayer.SoundType.Error);
                            PrileNia.Resources.UIInfo.Instance.NoteAddLineString(Langs.post_deal_ng + "()");
                        }
                    }

                    // The whole note gathered in this run is appended to the log, with the second
                    // argument set to true.
                    PrileNia.Resources.UIInfo.LogAppendContent(PrileNia.Resources.UIInfo.Instance.Note, true);
                    // The result dialog appears only when a path was processed and the caller
                    // asked for it through showRes.
                    if (true == processed && true == showRes)
                    {
                        if (true == succeeded)
                        {
                            await MessageDialogs.ShowMessageAsync(Langs.post_deal_ok, null, null);
                        }
                        else
                        {
                            await MessageDialogs.ShowMessageAsync(Langs.post_deal_ng, null, null);
                        }
                    }
                }
            }

            // This is reached after the catch has reported an exception, or when the chip type
            // matched none of the three branches.
            return false;
        }
    }
}

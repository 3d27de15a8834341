/*
 * Erases the selected chip in one of three ways, chosen by chip-type flags on UIInfo. Flash chips
 * get a device-side erase command whose status is then awaited. I2C and SPI EEPROMs are prepared
 * and then filled with 0xFF by a runner object on a thread-pool task. An EraseContext holds the
 * EEPROM programmer and each step's result, shared between EraseAsync and the runner. A failed
 * step throws, and the finally block flags, closes and reports whichever programmer was created.
 */
using System;
using System.Threading.Tasks;
using DialogHelpers;
using Flashing;
using I2cEeprom;
using PrileNia.Resources;
using ChipProgramming;
using SpiEeprom;
using static UsbSupport.UsbFlashProgrammer;

namespace BinVerification
{
    internal static partial class Verifier
    {
        /// <summary>
        /// Returns true only when the chosen path reached its own return with success. An
        /// exception, or no matching chip type, ends in the final return false. showRes only gates
        /// the closing result dialog; error dialogs still appear.
        /// </summary>
        public static async Task<bool> EraseAsync(bool showRes = true)
        {
            EraseContext context = new EraseContext();
            bool succeeded = false;
            // Set only when a path reaches its return without throwing. This keeps an error run
            // from showing a second result dialog after its error dialog.
            bool completed = false;
            // The finally block sends the stop, success or failure flag only when this is true.
            bool started = false;
            context.ReadSucceeded = true;
            string errorMessage = "";
            // This return comes before the try, so the finally block never runs here: no timer,
            // busy state, note or sound.
            if (!await ChipProgrammer.CheckDeviceAndChipAsync())
            {
                return false;
            }
            // Declared outside the try so the finally block can flag and close it. It stays null
            // on the EEPROM paths, which the ?. calls in finally rely on.
            FlashProgrammer primaryEraser = null;
            context.Port = null;
            context.Channel = null;
            // Clearing the note first means the note logged at the end holds only this run's
            // lines.
            UIInfo.Instance.NoteClear();
            try
            {
                ChipProgrammer.StartTimer();
                UIInfo.Instance.ProgressAuto  = true;
                BurnPara.Instance.Process     = 1;
                // Stop is cleared for this run and read in finally to detect a manual stop. Every
                // run ends by setting it back to true.
                BurnPara.Instance.Stop        = false;
                started = true;
                UIInfo.LogInsertTitle(Langs.erase + "[" + Langs.changgui);
                ChipProgrammer.BeginBusy();
                // The chip types are tested in order flash, I2C, SPI, and the first match wins. If
                // none match, the try exits with succeeded false and erase_ng is reported.
                // completed stays false, so no result dialog is shown.
                if (UIInfo.Instance.IsFlashChipType)
                {
                    primaryEraser = new FlashProgrammer(true);
                    if (!await primaryEraser.TryPowerOnAsync())
                    {
                        throw new global::System.Exception(Langs.dev_cannot_open + "！");
                    }
                    primaryEraser.TrySetPrimaryFlag();
                    // Each step's bool is stored in ReadSucceeded and turned into an exception on
                    // false, so every failure reaches the single catch.
                    context.ReadSucceeded = primaryEraser.ProgramDevice();
                    if (!context.ReadSucceeded)
                    {
                        throw new global::System.Exception(Langs.erase_ng + "！");
                    }
                    context.ReadSucceeded = primaryEraser.SendUiFlaggedCommand();
                    if (!context.ReadSucceeded)
                    {
                        throw new global::System.Exception(Langs.erase_ng + "！");
                    }
                    UIInfo.Instance.NoteAddLineString(Langs.erase_start  + "[" + UIInfo.Instance.ChipName + "-"
                                                             + UIInfo.Instance.ChipManufacturer);
                    UIInfo.Instance.NoteAddLineString(Langs.erasing ?? "");
                    // The awaited status is returned as is. completed is set even when it is
                    // false, so the result dialog then shows erase_ng.
                    succeeded = await primaryEraser.WaitStatusAsync();
                    completed = true;
                    return succeeded;
                }
                if (UIInfo.Instance.IsEeprom24ChipType)
                {
                    // Automatic progress is switched off on both EEPROM paths; the flash path
                    // leaves it on.
                    UIInfo.Instance.ProgressAuto  = false;
                    context.Port = new I2cEepromProgrammer();
                    if (!await context.Port.TryPowerOnAsync())
                    {
                        throw new global::System.Exception(Langs.dev_cannot_open + "！");
                    }
                    FirstPassRunner firstPass = new FirstPassRunner();
                    firstPass.Context = context;
                    // firstPass.Context is the same object as context, so the programmer opened at
                    // 69 is the one the runner uses and the finally block closes.
                    firstPass.Context.Port.TrySetPrimaryFlag();
                    firstPass.Context.ReadSucceeded = firstPass.Context.Port.WriteChipInfo();
                    if (!firstPass.Context.ReadSucceeded)
                    {
                        throw new global::System.Exception(Langs.erase_ng + "！");
                    }
                    firstPass.Context.ReadSucceeded = firstPass.Context.Port.ApplyProtectionSetting();
                    if (!firstPass.Context.ReadSucceeded)
                    {
                        throw new global::System.Exception(Langs.erase_ng + "！");
                    }
                    UIInfo.Instance.NoteAddLineString(Langs.erase_start  + "[" + UIInfo.Instance.ChipName + "-"
                                                             + UIInfo.Instance.ChipManufacturer);
                    // The I2C write command is sent at address 0 before the fill starts.
                    firstPass.Context.Port.TrySendAddressCommand(AddressCommand.I2cWrite, 0x0u);
                    firstPass.Buffer              = new byte[ChipProgrammer.MaxReadSize];
                    firstPass.Percent             = 0;
                    firstPass.LastReportedPercent = 0;
                    firstPass.TotalWritten        = 0L;
                    // Success needs TotalWritten to equal TotalLength, which the runner sets only
                    // when its payload call returns true. Example: ChipSize 32768 with a true
                    // result gives 32768 == 32768, so succeeded is true. A false result leaves
                    // TotalWritten at 0, so succeeded stays false.
                    firstPass.TotalLength         = UIInfo.Instance.ChipSize;
                    Array.Fill(firstPass.Buffer, (byte)0xFF);
                    // Task.Run runs the runner's method on a thread-pool thread, and this await
                    // resumes only after it finishes.
                    await Task.Run(firstPass.RunWriteAsync);
                    if (!firstPass.Context.ReadSucceeded)
                    {
                        throw new global::System.Exception(Langs.erase_ng + "！");
                    }
                    if (firstPass.TotalWritten == firstPass.TotalLength)
                    {
                        succeeded = true;
                    }
                    completed = true;
                    return succeeded;
                }
                if (UIInfo.Instance.IsSpiEepromChipType)
                {
                    UIInfo.Instance.ProgressAuto = false;
                    // This branch mirrors the I2C one, using Channel, the SpiWrite command and a
                    // MaxWriteSize buffer.
                    context.Channel = new SpiEepromProgrammer();
                    if (!await context.Channel.TryPowerOnAsync())
                    {
                        throw new global::System.Exception(Langs.dev_cannot_open + "！");
                    }
                    SecondPassRunner secondPass = new SecondPassRunner();
                    secondPass.Context = context;
                    secondPass.Context.Channel.TrySetPrimaryFlag();
                    secondPass.Context.ReadSucceeded = secondPass.Context.Channel.WriteChipInfo();
                    if (!secondPass.Context.ReadSucceeded)
                    {
                        throw new global::System.Exception(Langs.erase_ng + "！");
                    }
                    secondPass.Context.ReadSucceeded = secondPass.Context.Channel.ApplyProtectionSetting();
                    if (!secondPass.Context.ReadSucceeded)
                    {
                        throw new global::System.Exception(Langs.erase_ng + "！");
                    }
                    UIInfo.Instance.NoteAddLineString(Langs.erase_start  + "[" + UIInfo.Instance.ChipName + "-"
                                                             + UIInfo.Instance.ChipManufacturer);
                    secondPass.Context.Channel.TrySendAddressCommand(AddressCommand.SpiWrite, 0x0u);
                    secondPass.Buffer              = new byte[ChipProgrammer.MaxWriteSize];
                    secondPass.Percent             = 0;
                    secondPass.LastReportedPercent = 0;
                    secondPass.TotalWritten        = 0L;
                    secondPass.TotalLength         = UIInfo.Instance.ChipSize;
                    Array.Fill(secondPass.Buffer, (byte)0xFF);
                    await Task.Run(secondPass.RunWriteAsync);
                    if (!secondPass.Context.ReadSucceeded)
                    {
                        throw new global::System.Exception(Langs.erase_ng + "！");
                    }
                    if (secondPass.TotalWritten == secondPass.TotalLength)
                    {
                        succeeded = true;
                    }
                    completed = true;
                    return succeeded;
                }
            }
            catch (Exception e)
            {
                // Any exception from the three paths lands here. Its message is noted at once and
                // kept in errorMessage, which finally shows as a dialog after cleanup. The error
                // sound plays here and again in finally, because succeeded is still false.
                SoundPlayer.Play(SoundPlayer.SoundType.Error);
                UIInfo.Instance.NoteAddLineString(e.Message);
                errorMessage = e.Message;
            }
            finally
            {
                if (started)
                {
                    // The three branches differ only in the flag they send. Stop is tested first,
                    // so a manually stopped run gets the stop flag even if it succeeded.
                    if (BurnPara.Instance.Stop)
                    {
                        primaryEraser?.TrySetStopFlag();
                        context.Port?.TrySetStopFlag();
                        context.Channel?.TrySetStopFlag();

                        primaryEraser?.SendModeCommand();
                        context.Port?.SendLockBits();
                        context.Channel?.SendLockBits();
                    }
                    else if (succeeded)
                    {
                        primaryEraser?.TrySetTertiaryFlag();
                        context.Port?.TrySetTertiaryFlag();
                        context.Channel?.TrySetTertiaryFlag();

                        primaryEraser?.SendModeCommand();
                        context.Port?.SendLockBits();
                        context.Channel?.SendLockBits();
                    }
                    else
                    {
                        primaryEraser?.TrySetSecondaryFlag();
                        context.Port?.TrySetSecondaryFlag();
                        context.Channel?.TrySetSecondaryFlag();

                        primaryEraser?.SendModeCommand();
                        context.Port?.SendLockBits();
                        context.Channel?.SendLockBits();
                    }
                }
                // Closing happens whether or not started was set. Only the programmer created on
                // the taken path is non-null.
                primaryEraser?.ResetAndClose();
                context.Port?.ResetAndClose();
                context.Channel?.ResetAndClose();

                // Progress is forced to 100 and Process back to 0 on every outcome, including
                // errors.
                UIInfo.Instance.ProgressAuto    = false;
                UIInfo.Instance.ProgressValue   = 100;
                BurnPara.Instance.Process       = 0;
                ChipProgrammer.EndBusy();
                // errorMessage is non-empty only when the catch ran, so this dialog appears only
                // for failures raised as exceptions.
                if (errorMessage.Length > 0)
                {
                    await MessageDialogs.ShowMessageAsync(errorMessage, null, null);
                }
                if (BurnPara.Instance.Stop && started)
                {
                    UIInfo.Instance.NoteAddLineString(Langs.stop_manually);
                }
                if (succeeded)
                {
                    SoundPlayer.Play(SoundPlayer.SoundType.Success);
                    UIInfo.Instance.NoteAddLineString(Langs.erase_ok + "！");
                }
                else
                {
                    SoundPlayer.Play(SoundPlayer.SoundType.Error);
                    UIInfo.Instance.NoteAddLineString(Langs.erase_ng + "！");
                }
                // The elapsed time is read before StopTimer and appended to the note before the
                // note is logged.
                UIInfo.Instance.NoteAddString("\t\t\t[" + ChipProgrammer.GetElapsedText());
                ChipProgrammer.StopTimer();
                UIInfo.LogAppendContent(UIInfo.Instance.Note, true);
                // The result dialog needs a path that finished, showRes, and no manual stop.
                if (completed && showRes && !BurnPara.Instance.Stop)
                {
                    if (succeeded)
                    {
                        await MessageDialogs.ShowMessageAsync(Langs.erase_ok + "！", null, null);
                    }
                    else
                    {
                        await MessageDialogs.ShowMessageAsync(Langs.erase_ng + "！", null, null);
                    }
                }
                BurnPara.Instance.Stop = true;
            }
            // Reached after the catch, or when no chip-type branch matched.
            return false;
        }

        /// <summary>
        /// The programmers of one erase run; ReadSucceeded carries the result of each step.
        /// </summary>
        private sealed class EraseContext
        {
            /// <summary>
            /// At most one of Port and Channel is set in a run, matching the EEPROM path taken.
            /// </summary>
            public I2cEepromProgrammer Port;
            public SpiEepromProgrammer Channel;
            /// <summary>
            /// Every check in EraseAsync stores its result here before testing it, including write
            /// steps.
            /// </summary>
            public bool ReadSucceeded;
        }

        /// <summary>
        /// Fills the I2C EEPROM with 0xFF. The programmer's ReadPayloadAsync streams the 0xFF
        /// buffer over ChipSize bytes from address 0 and is true only when every byte went out.
        /// </summary>
        private sealed class FirstPassRunner
        {
            public EraseContext Context;
            public byte[] Buffer;
            public int Percent;
            public int LastReportedPercent;
            public long TotalWritten;
            public uint TotalLength;

            internal async Task RunWriteAsync()
            {
                // On false, TotalWritten stays at 0 and Context.ReadSucceeded is left unchanged.
                // EraseAsync therefore learns of the failure only through the length comparison.
                if (await Context.Port.ReadPayloadAsync())
                    TotalWritten = TotalLength;
            }
        }

        /// <summary>
        /// Same 0xFF fill as FirstPassRunner, through the SPI EEPROM programmer.
        /// </summary>
        private sealed class SecondPassRunner
        {
            public EraseContext Context;
            public byte[] Buffer;
            public int Percent;
            public int LastReportedPercent;
            public long TotalWritten;
            public uint TotalLength;

            internal async Task RunWriteAsync()
            {
                // Works like FirstPassRunner.RunWriteAsync, but through Channel. A false result
                // leaves TotalWritten at 0, which EraseAsync reads as failure.
                if (await Context.Channel.ReadPayloadAsync())
                    TotalWritten = TotalLength;
            }
        }
    }
}

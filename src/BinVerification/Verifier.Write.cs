using System;
using System.IO;
using System.Threading.Tasks;
using PrileNia.Resources;
using static PrileNia.Resources.SoundPlayer;
using static PrileNia.Resources.UIInfo;


namespace BinVerification
{
    internal static partial class Verifier { 
    /// <summary>
    /// Writes the file at UIInfo.Instance.BinPath to the chip. Returns true only when one of the
    /// three chip-family paths finishes and Offset equals the file length. Every other outcome
    /// returns false, including an error, a missing or oversized file, or an unmatched chip type.
    /// showRes only controls the final OK/NG dialog.
    /// </summary>
    public static async Task<bool> WriteBinAsync(bool showRes = true)
        {
            bool Succeeded = true; Flashing.FlashProgrammer FlashPort = null; I2cEeprom.I2cEepromProgrammer I2cPort = null; SpiEeprom.SpiEepromProgrammer SpiPort = null;  FileStream Output = null;
            string errorMessage = ""; bool fullyWritten = false, writeAttempted = false, burnStarted = false;
            // An empty path only prompts the user to open a file, and nothing reaches the device.
            if (PrileNia.Resources.UIInfo.Instance.BinPath.Length > 0)
            {
                // If the device or chip check fails, the method returns false with no sound or
                // message here.
                if (await ChipProgramming.ChipProgrammer.CheckDeviceAndChipAsync())
                {
                    FlashPort = null; I2cPort = null; SpiPort = null; Output = null;
                    // The note is cleared for each run, so the log entry appended at the end holds
                    // only this run.
                    UIInfo.Instance.NoteClear();
                    try
                    {
                        try
                        {
                            if (System.IO.File.Exists(PrileNia.Resources.UIInfo.Instance.BinPath))
                            {
                                UIInfo.Instance.NoteAddLineString(UIInfo.Instance.BinPath);
                                // FileShare.ReadWrite lets the file be opened even while another
                                // program has it open for writing.
                                Output = System.IO.File.Open(UIInfo.Instance.BinPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                // A file longer than UIInfo.Instance.ChipSize is refused before
                                // anything is sent. A file of exactly that length passes.
                                if (Output.Length > UIInfo.Instance.ChipSize)
                                {
                                    SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                                    UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.file_larger_than_chip + "chip埋め込みサイズではありません。");
                                    await DialogHelpers.MessageDialogs.ShowMessageAsync(PrileNia.Resources.Langs.file_larger_than_chip + "chip埋め込みサイズではありません。", null, null);
                                }
                                else
                                {
                                    // The timer starts before power-on, so the logged time
                                    // includes power-up and setup.
                                    ChipProgramming.ChipProgrammer.StartTimer();

                                    // From here on, burnStarted tells the finally block to set the
                                    // chip's final state. Stop is cleared so that a flag left true
                                    // by the previous run does not end the loop at once.
                                    PrileNia.Resources.BurnPara.Instance.Process = (byte)PrileNia.Resources.BurnPara.ProcessEnum.WRITE;
                                    PrileNia.Resources.BurnPara.Instance.Stop = false;
                                    burnStarted = true;
                                    UIInfo.LogInsertTitle(PrileNia.Resources.Langs.write + "chip" + PrileNia.Resources.Langs.changgui);
                                    UIInfo.Instance.ProgressValue = 0;
                                    // This is paired with EndBusy in the finally block, which runs
                                    // on every exit from this point.
                                    ChipProgramming.ChipProgrammer.BeginBusy();
                                    if (UIInfo.Instance.IsFlashChipType)
                                    {
                                        FlashPort = new Flashing.FlashProgrammer(true);
                                        if (await FlashPort.TryPowerOnAsync())
                                        {
                                            FlashPort.TrySetPrimaryFlag();
                                            Succeeded = FlashPort.ProgramDevice();
                                            if (!Succeeded)
                                            { throw new Exception(PrileNia.Resources.Langs.write_ng + "Si"); }
                                            Succeeded = FlashPort.SendUiFlaggedCommand();
                                            if (!Succeeded)
                                            { throw new Exception(PrileNia.Resources.Langs.write_ng + "ST"); }
                                            UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.write_start + " " + UIInfo.Instance.ChipName + " / " + UIInfo.Instance.ChipManufacturer);
                                            FlashPort.TrySendAddressCommand(UsbSupport.UsbFlashProgrammer.AddressCommand.WriteSIntegrated, 0u);
#if VERIFIER_INLINE_LOOPS
                                            // Left out of the build: the inline form of the loop that the #else part runs through its loop class; it calls members that exist nowhere.
                                            byte[] ChunkBuffer = new byte[100 * 4096];
                                            int Percent = 0;
                                            int LastPercent = 0;
                                            long Offset = 0;
                                            Output.Seek(0, System.IO.SeekOrigin.Begin);
                                            await Task.Run(async () =>
                                            {
                                                // RBp7eVdmj5Z fills Offset, which is the byte target
                                                // for the loop below. Percent counts the bytes
                                                // accepted so far, not a percentage.
                                                FlashPort.RBp7eVdmj5Z(out Offset);
                                                while (Percent < Offset)
                                                {
                                                    ChipProgramming.ChipProgrammer.c7eOPkjafd();
                                                    // The stop flag is polled once per chunk, so a stop
                                                    // takes effect only between chunks.
                                                    if (PrileNia.Resources.BurnPara.Instance.Stop) { break; }
                                                    if (Percent + 100 * 4096 > Offset)
                                                    {
                                                        LastPercent = (int)(Offset - Percent);
                                                    }
                                                    else
                                                    {
                                                        LastPercent = 100 * 4096;
                                                    }
                                                    Output.Read(ChunkBuffer, 0, LastPercent);
                                                    int count = FlashPort.IYi7OufAKvH(ChunkBuffer, LastPercent, out long address);
                                                    // A count of zero or less ends the loop without
                                                    // raising an error.
                                                    if (count > 0)
                                                    {
                                                        FlashPort.PcQ7OcyaJ12();
                                                        // After each accepted chunk, the same two steps as
                                                        // before the loop are repeated. A failure throws
                                                        // with "Si" or "ST", so the logged message tells the
                                                        // two steps apart.
                                                        Succeeded = FlashPort.ProgramDevice();
                                                        if (!Succeeded)
                                                        { throw new Exception(PrileNia.Resources.Langs.write_ng + "Si"); }
                                                        Succeeded = FlashPort.SendUiFlaggedCommand();
                                                        if (!Succeeded)
                                                        { throw new Exception(PrileNia.Resources.Langs.write_ng + "ST"); }
                                                        // Progress is the share of Offset done, so 250,000
                                                        // of 1,000,000 bytes gives 25. Offset is above zero
                                                        // inside the loop, because Percent starts at 0 and
                                                        // the loop requires Percent < Offset.
                                                        Percent += count; UIInfo.Instance.ProgressValue = (int)(100 * ((double)Percent) / Offset);
                                                    }
                                                    else
                                                    {
                                                        break;
                                                    }
                                                }
                                            });
                                            if (!Succeeded)
                                            { throw new Exception(PrileNia.Resources.Langs.write_ng + "Sd"); }
                                            // fullyWritten needs Offset to equal the file length
                                            // and Percent to have reached Offset.
                                            if (Offset == Output.Length && Percent >= Offset) fullyWritten = true;
#else
                                            FlashWriteContext writer = new FlashWriteContext();
                                            writer.Context = new WriteSession();
                                            writer.Context.Succeeded = true;
                                            writer.Context.Output = Output;
                                            writer.Context.FlashPort = FlashPort;
                                            writer.ChunkBuffer = new byte[4096];
                                            writer.Percent = 0;
                                            writer.LastPercent = 0;
                                            writer.Offset = 0;
                                            Output.Seek(0, System.IO.SeekOrigin.Begin);
                                            // The loop sends the file chunk by chunk and ends early on a failed send or a
                                            // stop; the stop flag is polled once per chunk.
                                            await Task.Run(writer.SendFileAsync);
                                            Succeeded = writer.Context.Succeeded;
                                            if (!Succeeded)
                                            { throw new Exception(PrileNia.Resources.Langs.write_ng + "Sd"); }
                                            // fullyWritten counts the bytes actually sent, so a loop that stopped early
                                            // is not reported as a full write.
                                            if (writer.Offset == Output.Length) fullyWritten = true;
#endif
                                            writeAttempted = true;
                                            // Returning here still runs the finally block first.
                                            // That block sets the chip's final state, closes the
                                            // device and file, and logs the result before the
                                            // value reaches the caller.
                                            return fullyWritten;
                                        }
                                        else
                                        { throw new Exception(PrileNia.Resources.Langs.dev_cannot_open + PrileNia.Resources.Langs.changgui); }
                                    }
                                    else if (PrileNia.Resources.UIInfo.Instance.IsEeprom24ChipType)
                                    {
                                        I2cPort = new I2cEeprom.I2cEepromProgrammer();
                                        if (await I2cPort.TryPowerOnAsync())
                                        {
                                            I2cPort.TrySetPrimaryFlag();
                                            Succeeded = I2cPort.WriteChipInfo();
                                            if (!Succeeded)
                                            { throw new Exception(PrileNia.Resources.Langs.write_ng + "Si"); }
                                            Succeeded = I2cPort.ApplyProtectionSetting();
                                            if (!Succeeded)
                                            { throw new Exception(PrileNia.Resources.Langs.write_ng + "ST"); }
                                            UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.write_start + " " + UIInfo.Instance.ChipName + " / " + UIInfo.Instance.ChipManufacturer);
                                            I2cPort.TrySendAddressCommand(UsbSupport.UsbFlashProgrammer.AddressCommand.WriteSplit, 0u);
#if VERIFIER_INLINE_LOOPS
                                            // Left out of the build: the inline form of the loop that the #else part runs through its loop class; it calls members that exist nowhere.
                                            byte[] Buffer = new byte[200 * ChipProgramming.ChipProgrammer.MaxReadSize];
                                            int Percent = 0;
                                            int LastPercent = 0;
                                            long Offset = 0;
                                            Output.Seek(0, System.IO.SeekOrigin.Begin);
                                            await Task.Run(async () =>
                                            {

                                                I2cPort.RBp7eVdmj5Z(out Offset);
                                                while (Percent < Offset)
                                                {
                                                    ChipProgramming.ChipProgrammer.c7eOPkjafd();
                                                    if (PrileNia.Resources.BurnPara.Instance.Stop) { break; }
                                                    if (Percent + 200 * ChipProgramming.ChipProgrammer.MaxReadSize > Offset)
                                                    {
                                                        LastPercent = (int)(Offset - Percent);
                                                    }
                                                    else
                                                    {
                                                        LastPercent = 200 * ChipProgramming.ChipProgrammer.MaxReadSize;
                                                    }
                                                    Output.Read(Buffer, 0, LastPercent);
                                                    int count = I2cPort.sHl7OZLOhtB(Buffer, LastPercent, out long address);
                                                    if (count > 0)
                                                    {
                                                        I2cPort.yNq7My6rxqf();
                                                        Succeeded = I2cPort.WriteChipInfo();
                                                        if (!Succeeded)
                                                        { throw new Exception(PrileNia.Resources.Langs.write_ng + "Si"); }
                                                        Succeeded = I2cPort.ApplyProtectionSetting();
                                                        if (!Succeeded)
                                                        { throw new Exception(PrileNia.Resources.Langs.write_ng + "ST"); }
                                                        Percent += count; UIInfo.Instance.ProgressValue = (int)(100 * ((double)Percent) / Offset);
                                                    }
                                                    else
                                                    {
                                                        break;
                                                    }
                                                }
                                            });
                                            if (!Succeeded)
                                            { throw new Exception(PrileNia.Resources.Langs.write_ng + "Sd"); }
                                            if (Offset == Output.Length && Percent >= Offset) fullyWritten = true;
#else
                                            I2cWriteContext writer = new I2cWriteContext();
                                            writer.Session = new WriteSession();
                                            writer.Session.Succeeded = true;
                                            writer.Session.Output = Output;
                                            writer.Session.I2cPort = I2cPort;
                                            writer.Buffer = new byte[ChipProgramming.ChipProgrammer.MaxReadSize];
                                            writer.Percent = 0;
                                            writer.LastPercent = 0;
                                            writer.Offset = 0;
                                            Output.Seek(0, System.IO.SeekOrigin.Begin);
                                            await Task.Run(writer.SendFileAsync);
                                            Succeeded = writer.Session.Succeeded;
                                            if (!Succeeded)
                                            { throw new Exception(PrileNia.Resources.Langs.write_ng + "Sd"); }
                                            if (writer.Offset == Output.Length) fullyWritten = true;
#endif
                                            writeAttempted = true;
                                            return fullyWritten;
                                        }
                                        else
                                        { throw new Exception(PrileNia.Resources.Langs.dev_cannot_open + "8"); }
                                    }
                                    else if (PrileNia.Resources.UIInfo.Instance.IsSpiEepromChipType)
                                    {
                                        SpiPort = new SpiEeprom.SpiEepromProgrammer();
                                        if (await SpiPort.TryPowerOnAsync())
                                        {
                                            SpiPort.TrySetPrimaryFlag();
                                            Succeeded = SpiPort.WriteChipInfo();
                                            if (!Succeeded)
                                            { throw new Exception(PrileNia.Resources.Langs.write_ng + "Si"); }
                                            Succeeded = SpiPort.ApplyProtectionSetting();
                                            if (!Succeeded)
                                            { throw new Exception(PrileNia.Resources.Langs.write_ng + "ST"); }
                                            UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.write_start + " " + UIInfo.Instance.ChipName + " / " + UIInfo.Instance.ChipManufacturer);
                                            SpiPort.TrySendAddressCommand(UsbSupport.UsbFlashProgrammer.AddressCommand.WriteSplit_0x14, 0u);
#if VERIFIER_INLINE_LOOPS
                                            // Left out of the build: the inline form of the loop that the #else part runs through its loop class; it calls members that exist nowhere.
                                            byte[] Buffer = new byte[50 * ChipProgramming.ChipProgrammer.MaxWriteSize];
                                            int Percent = 0;
                                            int LastPercent = 0;
                                            long Offset = 0;
                                            Output.Seek(0, System.IO.SeekOrigin.Begin);
                                            await Task.Run(async () =>
                                            {

                                                SpiPort.RBp7eVdmj5Z(out Offset);
                                                while (Percent < Offset)
                                                {
                                                    ChipProgramming.ChipProgrammer.c7eOPkjafd();
                                                    if (PrileNia.Resources.BurnPara.Instance.Stop) { break; }
                                                    if (Percent + 50 * ChipProgramming.ChipProgrammer.MaxWriteSize > Offset)
                                                    {
                                                        LastPercent = (int)(Offset - Percent);
                                                    }
                                                    else
                                                    {
                                                        LastPercent = 50 * ChipProgramming.ChipProgrammer.MaxWriteSize;
                                                    }
                                                    Output.Read(Buffer, 0, LastPercent);
                                                    int count = SpiPort.uPB7Y3cky1Y(Buffer, LastPercent, out long address);
                                                    if (count > 0)
                                                    {
                                                        SpiPort.LQm7YYr83Yc();
                                                        Succeeded = SpiPort.WriteChipInfo();
                                                        if (!Succeeded)
                                                        { throw new Exception(PrileNia.Resources.Langs.write_ng + "Si"); }
                                                        Succeeded = SpiPort.ApplyProtectionSetting();
                                                        if (!Succeeded)
                                                        { throw new Exception(PrileNia.Resources.Langs.write_ng + "ST"); }
                                                        Percent += count; UIInfo.Instance.ProgressValue = (int)(100 * ((double)Percent) / Offset);
                                                    }
                                                    else
                                                    {
                                                        break;
                                                    }
                                                }
                                            });
                                            if (!Succeeded)
                                            { throw new Exception(PrileNia.Resources.Langs.write_ng + "Sd"); }
                                            if (Offset == Output.Length && Percent >= Offset) fullyWritten = true;
#else
                                            SpiWriteContext writer = new SpiWriteContext();
                                            writer.Session = new WriteSession();
                                            writer.Session.Succeeded = true;
                                            writer.Session.Output = Output;
                                            writer.Session.SpiPort = SpiPort;
                                            writer.Buffer = new byte[ChipProgramming.ChipProgrammer.MaxWriteSize];
                                            writer.Percent = 0;
                                            writer.LastPercent = 0;
                                            writer.Offset = 0;
                                            Output.Seek(0, System.IO.SeekOrigin.Begin);
                                            await Task.Run(writer.SendFileAsync);
                                            Succeeded = writer.Session.Succeeded;
                                            if (!Succeeded)
                                            { throw new Exception(PrileNia.Resources.Langs.write_ng + "Sd"); }
                                            if (writer.Offset == Output.Length) fullyWritten = true;
#endif
                                            writeAttempted = true;
                                            return fullyWritten;
                                        }
                                        else
                                        { throw new Exception(PrileNia.Resources.Langs.dev_cannot_open + " A91b"); }
                                    }
                                    // This is reached only when no chip-type flag matched. No
                                    // programmer exists then, so the finally block has no device
                                    // to touch, and the method returns false.
                                    Output.Close();
                                }
                            }
                            else
                            {
                                SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                                UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.file_not_exist + "ファイルが見つかりません");
                                await DialogHelpers.MessageDialogs.ShowMessageAsync(PrileNia.Resources.Langs.file_not_exist + "ファイルが見つかりません", null, null);
                            }
                            return false;
                        }
                        catch (Exception e)
                        {
                            // Every failure above lands here, including those thrown inside
                            // Task.Run and rethrown by the await. The message is kept for the
                            // dialog shown after cleanup.
                            SoundPlayer.Play(SoundPlayer.SoundType.Error);
                            UIInfo.Instance.NoteAddLineString(e.Message);
                            errorMessage = e.Message;
                        }
                    }
                    finally
                    {
                        // The final chip state is set only once writing has begun, so an oversized
                        // or missing file leaves the chip untouched. On a stop TrySetStopFlag is
                        // sent. Otherwise the tertiary flag follows a full write and the secondary
                        // flag anything short of it. Only one programmer is ever created, so the
                        // null-conditional calls reach just that one.
                        if (burnStarted)
                        {
                            if (PrileNia.Resources.BurnPara.Instance.Stop)
                            {
                                FlashPort?.TrySetStopFlag();
                                I2cPort?.TrySetStopFlag();
                                SpiPort?.TrySetStopFlag();
                            }
                            else
                            {
                                if (fullyWritten)
                                {
                                    FlashPort?.TrySetTertiaryFlag();
                                    I2cPort?.TrySetTertiaryFlag();
                                    SpiPort?.TrySetTertiaryFlag();
                                }
                                else
                                {
                                    FlashPort?.TrySetSecondaryFlag();
                                    I2cPort?.TrySetSecondaryFlag();
                                    SpiPort?.TrySetSecondaryFlag();
                                }
                            }
                            // The flash family finishes with SendModeCommand, while both EEPROM
                            // families finish with SendLockBits. These run after the state flags
                            // on every started burn, whether it was stopped or not.
                            FlashPort?.SendModeCommand();
                            I2cPort?.SendLockBits();
                            SpiPort?.SendLockBits();
                        }
                        // This runs on every path past the device check, so the device and file
                        // are released even when an exception ended the write.
                        FlashPort?.ResetAndClose();
                        I2cPort?.ResetAndClose();
                        SpiPort?.ResetAndClose();
                        Output?.Close();
                        // Progress is forced to 100 on every exit, whether the write failed or
                        // not.
                        PrileNia.Resources.UIInfo.Instance.ProgressValue = 100;
                        PrileNia.Resources.BurnPara.Instance.Process = (byte)PrileNia.Resources.BurnPara.ProcessEnum.NO;
                        ChipProgramming.ChipProgrammer.EndBusy();
                        // The error dialog is shown only after the device is closed and the busy
                        // state has ended.
                        if (errorMessage.Length > 0)
                        {
                            await DialogHelpers.MessageDialogs.ShowMessageAsync(errorMessage, null, null);
                        }
                        if (PrileNia.Resources.BurnPara.Instance.Stop & burnStarted) { UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.stop_manually); };
                        // writeAttempted is set only when a write loop returned normally. After an
                        // exception no OK/NG line or elapsed time is logged, and the exception
                        // message is the only record.
                        if (writeAttempted)
                        {
                            if (fullyWritten)
                            {
                                SoundPlayer.Play(SoundPlayer.SoundType.Success);
                                UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.write_ok + "書込が完了しました");
                            }
                            else
                            {
                                SoundPlayer.Play(SoundPlayer.SoundType.Error);
                                UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.write_ng + "書込が失敗しました");
                            }
                            // The elapsed text is read before StopTimer below.
                            UIInfo.Instance.NoteAddString(PrileNia.Resources.Langs.sub_time_cost + ChipProgramming.ChipProgrammer.GetElapsedText());
                        }
                        ChipProgramming.ChipProgrammer.StopTimer();
                        PrileNia.Resources.UIInfo.LogAppendContent(PrileNia.Resources.UIInfo.Instance.Note, true);

                        // The result dialog appears only for a write that ran to its end without a
                        // stop, and only when showRes is true.
                        if (writeAttempted && showRes && !PrileNia.Resources.BurnPara.Instance.Stop)
                        {
                            if (fullyWritten) await DialogHelpers.MessageDialogs.ShowMessageAsync(PrileNia.Resources.Langs.write_ok + "OK! バイナリ化書き込みOKです。", null, null);
                            else await DialogHelpers.MessageDialogs.ShowMessageAsync(PrileNia.Resources.Langs.write_ng + "NG... バイナリ化書き込みが失敗しました", null, null);
                        }
                        // Stop is left true when the method ends. A later burn clears it before
                        // writing.
                        PrileNia.Resources.BurnPara.Instance.Stop = true;
                    }
                }
            }
            else
            {
                SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                await DialogHelpers.MessageDialogs.ShowMessageAsync(PrileNia.Resources.Langs.pls_open_bin_file + "書込みを行ってください", null, null);
            }
            return false;
        }
    }
}

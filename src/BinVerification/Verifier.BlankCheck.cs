using System;
using System.Threading.Tasks;
using System.Windows;
using DialogHelpers;
using Flashing;
using I2cEeprom;
using PrileNia.Resources;
using ChipProgramming;
using Microsoft.Win32;
using SpiEeprom;


namespace BinVerification
{
    internal static partial class Verifier
    {
        /// <summary>
        /// Returns true only when a chip of a known family was read to the end without a stop. The
        /// caller gets false on every error, on a stop and when no device or chip is found.
        /// </summary>
        public static async Task<bool> CheckBlankAsync(bool showRes)
        {
            bool res = false;    // return result
            bool bResult = false; // result available
            string content = ""; // error message
            bool bProc = false;  // burning process
            bool isBlank = false;
            string message = "";
            BlankCheckJob job = new BlankCheckJob();
            job.succeeded = true;
            job.message = "";

            // detect device
            if (!await ChipProgrammer.CheckDeviceAndChipAsync())
                return false;

            FlashProgrammer? primaryPort = null;
            I2cEepromProgrammer? secondaryPort = null;
            SpiEepromProgrammer? session = null;
            // Clears the note so that the log entry at the end holds only this run's lines.
            UIInfo.Instance.NoteClear();
            try
            {
                ChipProgrammer.StartTimer();
                BurnPara.Instance.Process = (byte)BurnPara.ProcessEnum.CHECK_BLANK;
                BurnPara.Instance.Stop = false;
                // From here on, the finally block cancels or flags the programmer and adds the
                // manual-stop line.
                bProc = true;

                UIInfo.LogInsertTitle(Langs.check_blank + ' ' + Langs.changgui);
                UIInfo.Instance.ProgressValue = 0;
                ChipProgrammer.BeginBusy();

                // At most one of the three programmers is created. The null-conditional calls in
                // finally therefore reach only that one.
                if (UIInfo.Instance.IsFlashChipType)
                {
                    primaryPort = new FlashProgrammer(true);
                    if (await primaryPort.TryPowerOnAsync())
                    {
                        primaryPort.TrySetPrimaryFlag();

                        // A failure in either setup step throws. The catch then plays the error
                        // sound, and finally shows the message in a dialog.
                        if (!primaryPort.ProgramDevice())
                            throw new Exception(Langs.check_blank_ng + Langs.no_response);
                        else if (!primaryPort.SendUiFlaggedCommand())
                            throw new Exception(Langs.check_blank_ng + Langs.blank_ng);

                        UIInfo.Instance.NoteAddLineString(Langs.check_blank_start + UIInfo.Instance.ChipName + " / " + UIInfo.Instance.ChipManufacturer); ;
#if VERIFIER_INLINE_LOOPS
                        // Left out of the build: the inline form of the loop that the #else part runs through its loop class; it calls members that exist nowhere.
                        byte[] ChunkBuffer = new byte[4096];
                        byte[] ReadBuffer = new byte[4096];
                        int Percent = 0, LastPercent = 0;
                        long Offset = 0;
                        // Pre-filled with 0xFF, the value an erased flash or EEPROM byte reads as.
                        Array.Fill<byte>(ChunkBuffer, 0xFF);
                        // Runs the read loop off the UI thread, so progress updates and a stop
                        // request can reach it. Offset is shared with the lambda and read after
                        // the await.
                        await Task.Run(() =>
                        {
                            while (Offset < (long)UIInfo.Instance.ChipSize && !BurnPara.Instance.Stop)
                            {
                                primaryPort.ReadChunk(ref ChunkBuffer, ref Percent);
                                primaryPort.CheckChunk(ref ReadBuffer, ref LastPercent);
                                Offset++;
                            }
                        });
                        // Blank only when the loop ran all ChipSize passes. A stop partway
                        // leaves Offset short, so the chip counts as not blank. An ChipSize of
                        // zero skips the loop and counts as blank.
                        if (Offset == (long)UIInfo.Instance.ChipSize)
                        {
                            isBlank = true;
                        }
#else
                        BlankCheckLoopOne loop = new BlankCheckLoopOne();
                        loop.Job = job;
                        loop.Job.primaryPort = primaryPort;
                        loop.ChunkBuffer = new byte[4096];
                        loop.ReadBuffer = new byte[4096];
                        loop.Percent = 0; loop.LastPercent = 0;
                        loop.Offset = 0;
                        // Pre-filled with 0xFF, the value an erased flash or EEPROM byte reads as.
                        Array.Fill<byte>(loop.ChunkBuffer, 0xFF);
                        // Runs the read loop off the UI thread, so progress updates and a stop
                        // request can reach it. The loop reads the chip chunk by chunk and
                        // compares each chunk against ChunkBuffer.
                        await Task.Run(loop.Run);
                        // Blank only when every chunk was read and matched. A stop, a read
                        // failure or a mismatch leaves Offset short or clears succeeded. An
                        // ChipSize of zero skips the loop and counts as blank.
                        if (job.succeeded && loop.Offset == UIInfo.Instance.ChipSize)
                        {
                            isBlank = true;
                        }
                        message = job.message;
#endif
                        bResult = true;
                        res = isBlank;
                    }
                    else
                        throw new Exception(Langs.dev_cannot_open + Langs.check);
                }
                else if (UIInfo.Instance.IsEeprom24ChipType)
                {
                    secondaryPort = new I2cEepromProgrammer();
                    if (await secondaryPort.TryPowerOnAsync())
                    {
                        secondaryPort.TrySetPrimaryFlag();

                        if (!secondaryPort.WriteChipInfo())
                            throw new Exception(Langs.check_blank_ng + Langs.no_response);
                        else if (!secondaryPort.ApplyProtectionSetting())
                            throw new Exception(Langs.check_blank_ng + Langs.blank_ng);

                        UIInfo.Instance.NoteAddLineString(Langs.check_blank_start + UIInfo.Instance.ChipName + " / " + UIInfo.Instance.ChipManufacturer); ;
#if VERIFIER_INLINE_LOOPS
                        // Left out of the build: the inline form of the loop that the #else part runs through its loop class; it calls members that exist nowhere.
                        byte[] ChunkBuffer = new byte[512];
                        byte[] ReadBuffer = new byte[512];
                        int Percent = 0, LastPercent = 0;
                        long Offset = 0;
                        System.Array.Fill<byte>(ChunkBuffer, 0xFF);
                        await Task.Run(() =>
                        {
                            while (Offset < (long)UIInfo.Instance.ChipSize && !BurnPara.Instance.Stop)
                            {
                                secondaryPort.ReadChunk(ref ChunkBuffer, ref Percent);
                                secondaryPort.CheckChunk(ref ReadBuffer, ref LastPercent);
                                Offset++;
                            }
                        });
                        if (Offset == (long)UIInfo.Instance.ChipSize)
                        {
                            isBlank = true;
                        }
#else
                        BlankCheckLoopTwo loop = new BlankCheckLoopTwo();
                        loop.Job = job;
                        loop.Job.secondaryPort = secondaryPort;
                        loop.ChunkBuffer = new byte[512];
                        loop.ReadBuffer = new byte[512];
                        loop.Percent = 0; loop.LastPercent = 0;
                        loop.Offset = 0;
                        System.Array.Fill<byte>(loop.ChunkBuffer, 0xFF);
                        await Task.Run(loop.Run);
                        if (job.succeeded && loop.Offset == UIInfo.Instance.ChipSize)
                        {
                            isBlank = true;
                        }
                        message = job.message;
#endif
                        bResult = true;
                        res = isBlank;
                    }
                    else
                        throw new Exception(Langs.dev_cannot_open + Langs.check);
                }
                else if (UIInfo.Instance.IsSpiEepromChipType)
                {
                    session = new SpiEepromProgrammer();
                    if (await session.TryPowerOnAsync())
                    {
                        session.TrySetPrimaryFlag();

                        if (!session.WriteChipInfo())
                            throw new Exception(Langs.check_blank_ng + Langs.no_response);
                        else if (!session.ApplyProtectionSetting())
                            throw new Exception(Langs.check_blank_ng + Langs.blank_ng);

                        UIInfo.Instance.NoteAddLineString(Langs.check_blank_start + UIInfo.Instance.ChipName + " / " + UIInfo.Instance.ChipManufacturer); ;
#if VERIFIER_INLINE_LOOPS
                        // Left out of the build: the inline form of the loop that the #else part runs through its loop class; it calls members that exist nowhere.
                        byte[] ChunkBuffer = new byte[512];
                        byte[] ReadBuffer = new byte[512];
                        int Percent = 0, LastPercent = 0;
                        long Offset = 0;
                        System.Array.Fill<byte>(ChunkBuffer, 0xFF);
                        await Task.Run(() =>
                        {
                            while (Offset < (long)UIInfo.Instance.ChipSize && !BurnPara.Instance.Stop)
                            {
                                session.ReadChunk(ref ChunkBuffer, ref Percent);
                                session.CheckChunk(ref ReadBuffer, ref LastPercent);
                                Offset++;
                            }
                        });
                        if (Offset == (long)UIInfo.Instance.ChipSize)
                        {
                            isBlank = true;
                        }
#else
                        BlankCheckLoopThree loop = new BlankCheckLoopThree();
                        loop.Job = job;
                        loop.Job.session = session;
                        loop.ChunkBuffer = new byte[512];
                        loop.ReadBuffer = new byte[512];
                        loop.Percent = 0; loop.LastPercent = 0;
                        loop.Offset = 0;
                        System.Array.Fill<byte>(loop.ChunkBuffer, 0xFF);
                        await Task.Run(loop.Run);
                        if (job.succeeded && loop.Offset == UIInfo.Instance.ChipSize)
                        {
                            isBlank = true;
                        }
                        message = job.message;
#endif
                        bResult = true;
                        res = isBlank;
                    }
                    else
                        throw new Exception(Langs.dev_cannot_open + Langs.check);
                }
                else
                    res = false;
            }
            catch (Exception e)
            {
                SoundPlayer.Play(SoundPlayer.SoundType.Error);
                UIInfo.Instance.NoteAddLineString(e.Message);
                content = e.Message;
            }
            finally
            {
                if (bProc)
                {
                    // A stop takes priority over the blank or not-blank flag. The mode or lock
                    // command is sent in all three cases.
                    if (BurnPara.Instance.Stop)
                    {
                        primaryPort?.CancelOperation();
                        secondaryPort?.CancelOperation();
                        session?.CancelOperation();
                    }
                    else if (isBlank)
                    {
                        primaryPort?.TrySetTertiaryFlag();
                        secondaryPort?.TrySetTertiaryFlag();
                        session?.TrySetTertiaryFlag();
                    }
                    else
                    {
                        primaryPort?.TrySetSecondaryFlag();
                        secondaryPort?.TrySetSecondaryFlag();
                        session?.TrySetSecondaryFlag();
                    }
                    primaryPort?.SendModeCommand();
                    secondaryPort?.SendLockBits();
                    session?.SendLockBits();
                }
                // Always closes whichever programmer was created, even after an exception.
                primaryPort?.ResetAndClose();
                secondaryPort?.ResetAndClose();
                session?.ResetAndClose();

                UIInfo.Instance.ProgressValue = 100;
                BurnPara.Instance.Process = (byte)BurnPara.ProcessEnum.NO;
                // The device is released before any dialog is awaited, so it is not held while the
                // user reads a message.
                ChipProgrammer.EndBusy();
                // error occurs
                if (content.Length > 0) { await MessageDialogs.ShowMessageAsync(content, null, null); }

                // user stop
                if (BurnPara.Instance.Stop && bProc) { UIInfo.Instance.NoteAddLineString(Langs.stop_manually); }
                // display result
                if (bResult)
                {
                    if (isBlank)
                    {
                        SoundPlayer.Play(SoundPlayer.SoundType.Success);
                        UIInfo.Instance.NoteAddLineString(Langs.check_blank_ok + Langs.no_write);
                    }
                    else
                    {
                        SoundPlayer.Play(SoundPlayer.SoundType.Error);
                        UIInfo.Instance.NoteAddLineString(Langs.check_blank_ng + Langs.blank_ng);
                    }
                    UIInfo.Instance.NoteAddString(Langs.total_failtime + ChipProgrammer.GetElapsedText());
                }
                ChipProgrammer.StopTimer();
                // Writes the whole note to the log once, after the result and the elapsed time are
                // added.
                UIInfo.LogAppendContent(UIInfo.Instance.Note, true);
                // dialogue
                if (bResult && showRes && !BurnPara.Instance.Stop)
                {
                    if (isBlank)
                        await MessageDialogs.ShowMessageAsync(Langs.check_blank_ok, null, null);
                    else
                        await MessageDialogs.ShowMessageAsync(Langs.check_blank_ng + " " + message, null, null);
                }
                BurnPara.Instance.Stop = true;
            }
            return res;
        }
    }
}

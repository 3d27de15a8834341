/*
 * Checks a connected chip against the opened bin image. Once a file is chosen and the device and
 * chip check passes, it opens the image read-only and powers on the programmer that matches the
 * chip type: flash, I2C EEPROM or SPI EEPROM. It then runs a worker on the thread pool over the
 * image from the file base address onward. A single VerifyContext carries the image stream, the
 * one opened programmer and the success flag. The finally block then sets a status flag, closes
 * the device and stream, resets shared progress and process state, and reports the result.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using DialogHelpers;
using Flashing;
using I2cEeprom;
using PrileNia.Resources;
using ChipProgramming;
using SpiEeprom;
using static PrileNia.Resources.BurnPara;
using static PrileNia.Resources.Langs;
using static PrileNia.Resources.UIInfo;

namespace BinaryBurnVerification
{
  internal partial class BurnWorkflow
  {
    /// <summary>
    /// When showRes is true, a result dialog is shown at the end, but only if a worker actually ran
    /// and the user did not stop the run.
    /// </summary>
    public static async Task<bool> VerifyAsync(bool showRes = false)
    {
      VerifyContext context;
      // With no bin path, the method only warns and returns false, without touching the device.
      if (UIInfo.Instance.BinPath.Length <= 0)
      {
        SoundPlayer.Play(SoundPlayer.SoundType.Warning);
        await MessageDialogs.ShowMessageAsync(Langs.pls_open_bin_file + "Please open a bin file.");
      }
      else if (await ChipProgrammer.CheckDeviceAndChipAsync())
      {
        // A fresh context is built for each run, and only one branch assigns Device, VerifyLink or
        // ProgramLink. The finally block can therefore call all three with ?. and reach just the
        // programmer that was opened.
        context = new VerifyContext();
        context.Succeeded = false;
        // verified marks that a worker ran to its end. started marks that shared state was
        // changed, so the finally block must restore it and report.
        bool verified = false;
        bool started = false;
        context.Message = "";
        string errorMessage = "";
        UIInfo.Instance.NoteClear();
        try
        {
          try
          {
            // If validation fails, nothing is opened and started stays false. The finally block
            // then only resets shared state, and the method returns false.
            if (ValidateBurn(BurnPara.ProcessEnum.VERIFY))
            {
              // FileShare.ReadWrite lets other handles keep the file open for writing while it is
              // read here.
              context.ImageStream = File.Open(UIInfo.Instance.BinPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
              ChipProgrammer.StartTimer();
              BurnPara.Instance.Process = (byte)BurnPara.ProcessEnum.VERIFY;
              // Stop is cleared before the run so that a stop request made during the run can be
              // detected in the finally block.
              BurnPara.Instance.Stop = false;
              started = true;
              UIInfo.LogInsertTitle(verify + "-" + professional);
              UIInfo.Instance.ProgressValue = 0;
              ChipProgrammer.BeginBusy();
              if (UIInfo.Instance.IsFlashChipType)
              {
                context.Device = new FlashProgrammer(true);
                if (await context.Device.TryPowerOnAsync())
                {
                  ChipWriteWorker fileContext = new ChipWriteWorker();
                  fileContext.Job = context;
                  // The primary flag is set before the two setup commands. If either command
                  // returns false, an exception is thrown, and the catch below records it.
                  fileContext.Job.Device.TrySetPrimaryFlag();
                  if (!fileContext.Job.Device.ProgramDevice())
                    throw new Exception(verify_ng + " sn rd ld fail.");
                  if (!fileContext.Job.Device.SendUiFlaggedCommand())
                    throw new Exception(verify_ng + " sn rd ld fail.");
                  // The note records chip, path, file length and both base addresses before any
                  // data is compared.
                  UIInfo.Instance.NoteAddLineString($"{verify_start}-{UIInfo.Instance.ChipName}-{UIInfo.Instance.ChipManufacturer}");
                  string str2 = UIInfo.Instance.BinPath ?? "";
                  UIInfo.Instance.NoteAddLineString(str2);
                  string str3 = $"{file_length}{UIInfo.Instance.BinFileLength}-{file_base_addr}{BurnPara.Instance.FileBaseAddr}-{chip_base_addr}{BurnPara.Instance.ChipBaseAddr}";
                  UIInfo.Instance.NoteAddLineString(str3);
                  fileContext.Buffer = new byte[4096];
                  fileContext.ReadBuffer = new byte[4096];
                  fileContext.Percent = 0;
                  fileContext.LastPercent = 0;
                  fileContext.Offset = BurnPara.Instance.FileBaseAddr;
                  fileContext.ChipOffset = 0L;
                  // Only the part of the image after the file base address is checked. For
                  // example, a 10000-byte file with base 256 gives a TotalLength of 9744.
                  fileContext.TotalLength = fileContext.Job.ImageStream.Length - BurnPara.Instance.FileBaseAddr;
                  // If the base address is at or past the end of the file, TotalLength is zero or
                  // less. The block is then skipped, verified stays false, and execution falls
                  // through to the final return false.
                  if (fileContext.TotalLength > 0L)
                  {
                    // The stream is positioned at the base address so the worker reads from there
                    // rather than from byte 0.
                    fileContext.Job.ImageStream.Seek(BurnPara.Instance.FileBaseAddr, SeekOrigin.Begin);
                    await Task.Run(fileContext.WriteAsync);
                    // Success is judged only by the worker's ChipOffset reaching TotalLength, for
                    // example 9744 in the case above. Stopping early leaves the two values
                    // unequal.
                    if (fileContext.ChipOffset == fileContext.TotalLength)
                      fileContext.Job.Succeeded = true;
                    // verified is set even on a mismatch, so the finally block reports NG instead
                    // of staying silent. The return still runs the finally block before the caller
                    // gets the value.
                    verified = true;
                    return fileContext.Job.Succeeded;
                  }
                }
                else
                  throw new Exception(dev_cannot_open + " sn rd ld fail.");
              }
              else if (UIInfo.Instance.IsEeprom24ChipType)
              {
                context.VerifyLink = new I2cEepromProgrammer();
                if (await context.VerifyLink.TryPowerOnAsync())
                {
                  ChipVerifyWorker secondContext = new ChipVerifyWorker();
                  secondContext.Job = context;
                  secondContext.Job.VerifyLink.TrySetPrimaryFlag();
                  if (!secondContext.Job.VerifyLink.WriteChipInfo())
                    throw new Exception(verify_ng + " sn rd ld fail.");
                  if (!secondContext.Job.VerifyLink.ApplyProtectionSetting())
                    throw new Exception(verify_ng + " sn rd ld fail.");
                  UIInfo.Instance.NoteAddLineString($"{verify_start}-{UIInfo.Instance.ChipName}-{UIInfo.Instance.ChipManufacturer}");
                  string str6 = UIInfo.Instance.BinPath ?? "";
                  UIInfo.Instance.NoteAddLineString(str6);
                  string str7 = $"{file_length}{UIInfo.Instance.BinFileLength}-{file_base_addr}{BurnPara.Instance.FileBaseAddr}-{chip_base_addr}{BurnPara.Instance.ChipBaseAddr}";
                  UIInfo.Instance.NoteAddLineString(str7);
                  // The I2C EEPROM path sizes its buffers with ChipProgrammer.BlockSize instead of
                  // a fixed 4096 bytes.
                  secondContext.Buffer = new byte[ChipProgrammer.BlockSize];
                  secondContext.ReadBuffer = new byte[ChipProgrammer.BlockSize];
                  secondContext.Percent = 0;
                  secondContext.LastPercent = 0;
                  secondContext.Offset = BurnPara.Instance.FileBaseAddr;
                  secondContext.ChipOffset = 0L;
                  secondContext.TotalLength = secondContext.Job.ImageStream.Length - BurnPara.Instance.FileBaseAddr;
                  if (secondContext.TotalLength > 0L)
                  {
                    secondContext.Job.ImageStream.Seek(BurnPara.Instance.FileBaseAddr, SeekOrigin.Begin);
                    await Task.Run(secondContext.ProgramAsync);
                    if (secondContext.ChipOffset == secondContext.TotalLength)
                      secondContext.Job.Succeeded = true;
                    verified = true;
                    return secondContext.Job.Succeeded;
                  }
                }
                else
                  throw new Exception(dev_cannot_open + " sn rd ld fail.");
              }
              else if (UIInfo.Instance.IsSpiEepromChipType)
              {
                context.ProgramLink = new SpiEepromProgrammer();
                if (await context.ProgramLink.TryPowerOnAsync())
                {
                  ChipCheckWorker thirdContext = new ChipCheckWorker();
                  thirdContext.Job = context;
                  thirdContext.Job.ProgramLink.TrySetPrimaryFlag();
                  if (!thirdContext.Job.ProgramLink.WriteChipInfo())
                    throw new Exception(verify_ng + " sn rd ld fail.");
                  if (!thirdContext.Job.ProgramLink.ApplyProtectionSetting())
                    throw new Exception(verify_ng + " sn rd ld fail.");
                  UIInfo.Instance.NoteAddLineString($"{verify_start}-{UIInfo.Instance.ChipName}-{UIInfo.Instance.ChipManufacturer}");
                  string str10 = UIInfo.Instance.BinPath ?? "";
                  UIInfo.Instance.NoteAddLineString(str10);
                  string str11 = $"{file_length}{UIInfo.Instance.BinFileLength}-{file_base_addr}{BurnPara.Instance.FileBaseAddr}-{chip_base_addr}{BurnPara.Instance.ChipBaseAddr}";
                  UIInfo.Instance.NoteAddLineString(str11);
                  // The SPI EEPROM path sizes its buffers with ChipProgrammer.SectorSize.
                  thirdContext.Buffer = new byte[ChipProgrammer.SectorSize];
                  thirdContext.ReadBuffer = new byte[ChipProgrammer.SectorSize];
                  thirdContext.Percent = 0;
                  thirdContext.LastPercent = 0;
                  thirdContext.Offset = BurnPara.Instance.FileBaseAddr;
                  thirdContext.ChipOffset = 0L;
                  thirdContext.TotalLength = thirdContext.Job.ImageStream.Length - BurnPara.Instance.FileBaseAddr;
                  if (thirdContext.TotalLength > 0L)
                  {
                    thirdContext.Job.ImageStream.Seek(BurnPara.Instance.FileBaseAddr, SeekOrigin.Begin);
                    await Task.Run(thirdContext.CompareAsync);
                    if (thirdContext.ChipOffset == thirdContext.TotalLength)
                      thirdContext.Job.Succeeded = true;
                    verified = true;
                    return thirdContext.Job.Succeeded;
                  }
                }
                else
                  throw new Exception(dev_cannot_open + " sn rd ld fail.");
              }
            }
          }
          catch (Exception ex1)
          {
            // The error sound and note line are issued at once. The dialog itself waits until the
            // finally block has closed the device and stream.
            SoundPlayer.Play(SoundPlayer.SoundType.Error);
            UIInfo.Instance.NoteAddLineString(ex1.Message);
            errorMessage = ex1.Message;
          }
        }
        finally
        {
          if (started)
          {
            // Stop is tested before Succeeded, so a stopped run gets the stop flag even if its
            // worker had already succeeded.
            if (BurnPara.Instance.Stop)
            {
              context.Device?.TrySetStopFlag();
              context.VerifyLink?.TrySetStopFlag();
              context.ProgramLink?.TrySetStopFlag();
            }
            else if (context.Succeeded)
            {
              context.Device?.TrySetTertiaryFlag();
              context.VerifyLink?.TrySetTertiaryFlag();
              context.ProgramLink?.TrySetTertiaryFlag();
            }
            else
            {
              context.Device?.TrySetSecondaryFlag();
              context.VerifyLink?.TrySetSecondaryFlag();
              context.ProgramLink?.TrySetSecondaryFlag();
            }
            // The mode command or lock bits are sent after the status flag and while the
            // programmer is still open, since ResetAndClose follows.
            context.Device?.SendModeCommand();
            context.VerifyLink?.SendLockBits();
            context.ProgramLink?.SendLockBits();
          }
          // These close calls run whether or not started was set. The null-conditional calls skip
          // any programmer that was never created.
          context.Device?.ResetAndClose();
          context.VerifyLink?.ResetAndClose();
          context.ProgramLink?.ResetAndClose();
          context.ImageStream?.Close();
          // Progress is forced to 100 and the process state is reset on every exit, including
          // failures and exceptions.
          UIInfo.Instance.ProgressValue = 100;
          BurnPara.Instance.Process = (byte)BurnPara.ProcessEnum.NO;
          ChipProgrammer.EndBusy();
          // errorMessage is filled only by the catch block, so this dialog appears only after an
          // exception.
          if (errorMessage.Length > 0)
            await MessageDialogs.ShowMessageAsync(errorMessage);
          if (started)
          {
            if (BurnPara.Instance.Stop)
              UIInfo.Instance.NoteAddLineString(stop_manually);
            if (verified)
            {
              if (context.Succeeded)
              {
                SoundPlayer.Play(SoundPlayer.SoundType.Success);
                UIInfo.Instance.NoteAddLineString(verify_ok + " - 100%");
              }
              else
              {
                SoundPlayer.Play(SoundPlayer.SoundType.Error);
                UIInfo.Instance.NoteAddLineString(verify_ng + " - 0%");
              }
              // Elapsed time is appended only when a worker ran to its end.
              UIInfo.Instance.NoteAddString($"\n{ChipProgrammer.GetElapsedText()}");
            }
            ChipProgrammer.StopTimer();
            UIInfo.LogAppendContent(UIInfo.Instance.Note, true);
            // For example, a completed run with showRes true and no stop shows the OK dialog or
            // the NG dialog with context.Message. A stopped run shows neither.
            if (verified && showRes && !BurnPara.Instance.Stop)
            {
              if (context.Succeeded)
                await MessageDialogs.ShowMessageAsync(verify_ok + "!");
              else
                await MessageDialogs.ShowMessageAsync(verify_ng + " - " + context.Message);
            }
          }
          // Stop is left set after every run, whatever its outcome.
          BurnPara.Instance.Stop = true;
        }
      }
      // Reached when the path is empty, the device check fails, validation fails, no chip type
      // matches, TotalLength is not positive, or an exception was caught.
      return false;
    }
  }
}

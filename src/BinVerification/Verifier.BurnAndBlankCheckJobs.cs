/*
 * Verifies a programmed image by reading the file in chunks, reading the same address range back
 * from the chip, encoding the chip's bytes by address and comparing them, and then checking two
 * extra segment lists on their own. The BurnJob state machine does this over the I2C EEPROM port
 * and SecondVerifyStep does it over the SPI channel. Both keep their position, buffers and
 * progress in fields, and write the outcome into a VerifyStep through its ErrorMessage and the
 * target's Flags.Confirmed. A first mismatch or a failed read stops the chunk loop and leaves
 * Confirmed false, which then skips the segment checks and the success notes.
 * BurnPara.Instance.Stop is polled between steps so that a run can be abandoned.
 */
#nullable disable
#pragma warning disable
namespace BinVerification
{
  internal static partial class Verifier
  {
    private sealed partial class BurnJob
    {
      private partial struct BurnStateMachine : System.Runtime.CompilerServices.IAsyncStateMachine
      {
        /// <summary>
        /// The body has no await, so a single call runs the whole verification and then completes
        /// Builder with either success or the caught exception.
        /// </summary>
        void System.Runtime.CompilerServices.IAsyncStateMachine.MoveNext()
        {
          // All loop state lives on the BurnJob rather than in locals, so the job keeps the final
          // offset, buffers and percent after MoveNext returns.
          Verifier.BurnJob job = Owner;
          // Any exception thrown inside goes to Builder.SetException, so the task faults instead
          // of the exception escaping MoveNext. That includes one raised by a null ErrorMessage at
          // the Length checks.
          try
          {
            // The loop ends at end of file, on Stop, or by break at the first mismatch or failed
            // device read. An empty file skips the loop, so the progress division by Length below
            // never sees zero.
            while (job.Offset < job.Result.Target.File.Length
              && !PrileNia.Resources.BurnPara.Instance.Stop)
            {
              // read is clipped to the bytes left in the file. For example, Length 10000, Offset
              // 8192 and a 4096-byte buffer give read 1808.
              job.read = job.ReadBuffer.Length;
              if (job.Offset + job.read > job.Result.Target.File.Length)
              {
                job.read = (int)(job.Result.Target.File.Length - job.Offset);
              }
              // File.Read can return fewer bytes than requested, and the count it returns is the
              // chunk length for every later step.
              job.read = job.Result.Target.File.Read(job.ReadBuffer, 0, job.read);
              // Both segment lists get the file chunk and its absolute offset before the compare,
              // so any bytes they write into ReadBuffer become part of what the chip is checked
              // against. The ID list goes first, then the UQID list.
              Verifier.FillBytesFromEntries(ref job.FillIdSegments, (uint)job.Offset, ref job.ReadBuffer, job.read);
              Verifier.FillBytesFromEntries(ref job.FillUqidSegments, (uint)job.Offset, ref job.ReadBuffer, job.read);
              // The code goes by the buffers, not their names: ExpectedBuffer receives read bytes
              // from the I2C EEPROM at the same offset, while ReadBuffer holds the file data. A
              // false return from the retry helper goes to the read-failure branch.
              if (job.Result.Target.Port.TrySendWithRetry(
                UsbSupport.UsbFlashProgrammer.AddressCommand.ReadI2cEeprom,
                (uint)job.Offset,
                job.ExpectedBuffer,
                (uint)job.read,
                2000))
              {
                // The chip's bytes go through EncodeBuffer, keyed by the chunk's start address,
                // before the compare. The same bytes at another offset would encode differently,
                // so the offset must match the one sent to ReadI2cEeprom.
                UqidChipEncoding.UqidChipHelper.EncodeBuffer(job.ExpectedBuffer, job.read, (uint)job.Offset);
                // A result of zero or more is taken as the chunk-relative index of a differing
                // byte and is used to index both buffers. A negative result means the chunk
                // matched.
                int mismatch = Verifier.CompareBytesFrom(ref job.ReadBuffer, ref job.ExpectedBuffer, 0, job.read);
                if (mismatch >= 0)
                {
                  // Clearing Confirmed here gates every later step, because the segment checks and
                  // the success notes all require it.
                  job.Result.Target.Flags.Confirmed = false;
                  Verifier.VerifyStep step = job.Result;
                  // The handler is sized for six formatted parts: verify_ng, the file label, the
                  // file byte, the chip label, the chip byte and the absolute address. Its literal
                  // pieces are loaded through ResourceDecryptor.
                  System.Runtime.CompilerServices.DefaultInterpolatedStringHandler handler =
                    new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(17, 6);
                  handler.AppendFormatted(PrileNia.Resources.Langs.verify_ng);
                  handler.AppendLiteral(Localization.ResourceDecryptor.LoadString(-353979580 ^ 2037036747 ^ -1819505557));
                  handler.AppendFormatted(PrileNia.Resources.Langs.@file);
                  handler.AppendLiteral(Localization.ResourceDecryptor.LoadString(~1545715533 ^ -1545680574));
                  handler.AppendFormatted<byte>(job.ReadBuffer[mismatch], Localization.ResourceDecryptor.LoadString(-1699884399 ^ -1699888493));
                  handler.AppendLiteral(Localization.ResourceDecryptor.LoadString(-1052518901 ^ -1052550601));
                  handler.AppendFormatted(PrileNia.Resources.Langs.chip);
                  handler.AppendLiteral(Localization.ResourceDecryptor.LoadString(unchecked(-2026151791 + 2146620343) ^ 120503736));
                  handler.AppendFormatted<byte>(job.ExpectedBuffer[mismatch], Localization.ResourceDecryptor.LoadString(-1181964359 >> 2 ^ -295486996));
                  handler.AppendLiteral(Localization.ResourceDecryptor.LoadString(-1995606112 ^ -1995571622));
                  // The address is the chunk start plus the index. For example, a chunk at 4096
                  // with a mismatch at index 17 reports 4113.
                  handler.AppendFormatted<long>(job.Offset + mismatch, Localization.ResourceDecryptor.LoadString(1533147923 >> 1 ^ 766571071));
                  step.ErrorMessage = handler.ToStringAndClear();
                  // break leaves Offset at the failing chunk's start, so progress never advances
                  // past the mismatch.
                  break;
                }
                // Offset advances only after a matching chunk, and only by the count File.Read
                // actually returned.
                job.Offset = job.Offset + job.read;
                // The product is taken in long so that large files cannot overflow int. For
                // example, Offset 150000 of Length 600000 gives 25.
                job.Percent = (int)(job.Offset * 100L / job.Result.Target.File.Length);
                // UIInfo is updated only when the percent rises, not on every chunk.
                if (job.Percent > job.LastPercent)
                {
                  PrileNia.Resources.UIInfo.Instance.ProgressValue = job.Percent;
                  job.LastPercent = job.Percent;
                }
              }
              else
              {
                job.Result.Target.Flags.Confirmed = false;
                // A failed device read ends the loop with a read-failure message, and no compare
                // is made for that chunk.
                job.Result.ErrorMessage = PrileNia.Resources.Langs.read_data_fail + Localization.ResourceDecryptor.LoadString(219438982 ^ 219446884);
                break;
              }
            }
            // The single & makes TryGetUnfilledAddress run every time, so SegmentOffset is updated
            // even when Confirmed is already false. The block runs only when that call returns
            // false, the target is still confirmed and no stop was requested.
            if (!Verifier.TryGetUnfilledAddress(job.FillIdSegments, ref job.SegmentOffset)
              & job.Result.Target.Flags.Confirmed
              && !PrileNia.Resources.BurnPara.Instance.Stop)
            {
              // A null array leaves the result untouched and nothing is read.
              byte[] array = Verifier.GetUnfilledBytes(job.FillIdSegments);
              if (array != null)
              {
                // The segment is read back at SegmentOffset for its own length into the same
                // ExpectedBuffer, then encoded with SegmentOffset so the encoding matches that
                // address.
                if (job.Result.Target.Port.TrySendWithRetry(
                  UsbSupport.UsbFlashProgrammer.AddressCommand.ReadI2cEeprom,
                  job.SegmentOffset,
                  job.ExpectedBuffer,
                  (uint)array.Length,
                  2000))
                {
                  UqidChipEncoding.UqidChipHelper.EncodeBuffer(job.ExpectedBuffer, array.Length, job.SegmentOffset);
                  // A differing byte fails the ID check with fillid_verify_fail. Unlike the chunk
                  // loop, no byte or address is reported.
                  if (Verifier.CompareBytesFrom(ref array, ref job.ExpectedBuffer, 0, array.Length) >= 0)
                  {
                    job.Result.Target.Flags.Confirmed = false;
                    job.Result.ErrorMessage = PrileNia.Resources.Langs.fillid_verify_fail +
                      Localization.ResourceDecryptor.LoadString(1184366890 ^ 1184374984);
                  }
                }
                else
                {
                  // A failed segment read gets the same fillid_verify_fail prefix as a mismatch,
                  // followed by a different suffix string.
                  job.Result.Target.Flags.Confirmed = false;
                  job.Result.ErrorMessage = PrileNia.Resources.Langs.fillid_verify_fail +
                    Localization.ResourceDecryptor.LoadString(unchecked(-1775327603 - 837083439) ^ 1682564284);
                }
              }
            }
            // After a stop, the device is pinged once following each segment check, whether or not
            // an error was already recorded.
            if (PrileNia.Resources.BurnPara.Instance.Stop)
            {
              job.Result.Target.Port.TryPingDevice();
            }
            // Success is noted only when there is no error text, the target is confirmed, an ID
            // list was supplied and no stop was requested. ErrorMessage must not be null here,
            // because its Length is read before the other tests.
            if (job.Result.ErrorMessage.Length == 0
              & job.Result.Target.Flags.Confirmed
              && job.FillIdSegments != null
              && !PrileNia.Resources.BurnPara.Instance.Stop)
            {
              PrileNia.Resources.UIInfo instance = PrileNia.Resources.UIInfo.Instance;
              System.Runtime.CompilerServices.DefaultInterpolatedStringHandler defaultInterpolatedStringHandler =
                new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(6, 3);
              defaultInterpolatedStringHandler.AppendFormatted(PrileNia.Resources.Langs.verified_id);
              defaultInterpolatedStringHandler.AppendLiteral(Localization.ResourceDecryptor.LoadString(unchecked(1769148973 + 1619025755) ^ -906756702));
              defaultInterpolatedStringHandler.AppendFormatted<uint>(PrileNia.Resources.BurnPara.Instance.FillID);
              defaultInterpolatedStringHandler.AppendLiteral(Localization.ResourceDecryptor.LoadString(69357950 ^ 69393740));
              defaultInterpolatedStringHandler.AppendFormatted(PrileNia.Resources.BurnPara.Instance.FillAddrStr);
              defaultInterpolatedStringHandler.AppendLiteral(Localization.ResourceDecryptor.LoadString(-1839021762 ^ -1839019898));
              // The note line joins verified_id, BurnPara's FillID and FillAddrStr.
              instance.NoteAddLineString(defaultInterpolatedStringHandler.ToStringAndClear());
            }
            // SegmentOffset is reused, so the UQID address overwrites the ID address; the ID check
            // above must finish first.
            if (!Verifier.TryGetUnfilledAddress(job.FillUqidSegments, ref job.SegmentOffset)
              & job.Result.Target.Flags.Confirmed
              && !PrileNia.Resources.BurnPara.Instance.Stop)
            {
              byte[] array = Verifier.GetUnfilledBytes(job.FillUqidSegments);
              if (array != null)
              {
                if (job.Result.Target.Port.TrySendWithRetry(
                  UsbSupport.UsbFlashProgrammer.AddressCommand.ReadI2cEeprom,
                  job.SegmentOffset,
                  job.ExpectedBuffer,
                  (uint)array.Length,
                  2000))
                {
                  UqidChipEncoding.UqidChipHelper.EncodeBuffer(job.ExpectedBuffer, array.Length, job.SegmentOffset);
                  if (Verifier.CompareBytesFrom(ref array, ref job.ExpectedBuffer, 0, array.Length) >= 0)
                  {
                    job.Result.Target.Flags.Confirmed = false;
                    job.Result.ErrorMessage = PrileNia.Resources.Langs.fill_uqid_verify_fail +
                      Localization.ResourceDecryptor.LoadString(-2106807245 ^ -2106815023);
                  }
                }
                else
                {
                  job.Result.Target.Flags.Confirmed = false;
                  job.Result.ErrorMessage = PrileNia.Resources.Langs.fill_uqid_verify_fail +
                    Localization.ResourceDecryptor.LoadString(-1311087088 << 5 ^ 994894818);
                }
              }
            }
            if (PrileNia.Resources.BurnPara.Instance.Stop)
            {
              job.Result.Target.Port.TryPingDevice();
            }
            if (job.Result.ErrorMessage.Length == 0
              & job.Result.Target.Flags.Confirmed
              && job.FillUqidSegments != null
              && !PrileNia.Resources.BurnPara.Instance.Stop)
            {
              // NoteVerifiedUqid receives Flags.Cancelled as it was before this success, and the
              // flag stays true afterwards.
              UqidChipEncoding.UqidChipHelper.NoteVerifiedUqid(job.Result.Target.Flags.Cancelled);
              job.Result.Target.Flags.Cancelled = true;
            }
          }
          catch (System.Exception exception)
          {
            // State -2 marks the machine finished before the builder is completed, on both the
            // fault path and the success path.
            State = -2;
            Builder.SetException(exception);
            return;
          }
          State = -2;
          Builder.SetResult();
        }

        [System.Diagnostics.DebuggerHidden]
        void System.Runtime.CompilerServices.IAsyncStateMachine.SetStateMachine(
          System.Runtime.CompilerServices.IAsyncStateMachine stateMachine)
        {
          Builder.SetStateMachine(stateMachine);
        }
      }
    }

    /// <summary>
    /// Runs the same verification against the SPI EEPROM through Channel with
    /// ReadSpiEeprom. The fields carry the loop state between awaits.
    /// </summary>
    private sealed class SecondVerifyStep
    {
      /// <summary>
      /// read holds the count File.Read returned, not the requested size.
      /// </summary>
      public int read;
      public byte[] chunk;
      public long offset;
      /// <summary>
      /// primaryHashes plays the role of the ID list, whose success note reports FillID.
      /// secondaryHashes plays the role of the UQID list, whose success calls NoteVerifiedUqid.
      /// </summary>
      public System.Collections.Generic.List<Verifier.FillEntry> primaryHashes;
      public System.Collections.Generic.List<Verifier.FillEntry> secondaryHashes;
      /// <summary>
      /// Receives the SPI read-back, while chunk holds the file data, matching the ExpectedBuffer
      /// and ReadBuffer roles in BurnJob.
      /// </summary>
      public byte[] deviceBuffer;
      public int percent;
      public int lastPercent;
      /// <summary>
      /// Shared by both segment checks, so the second TryGetUnfilledAddress call overwrites the
      /// first address.
      /// </summary>
      public uint hashOffset;
      public Verifier.VerifyStep verifyTarget;

      /// <summary>
      /// The method is declared async but contains no await, so the whole check runs synchronously
      /// on the caller's thread. The returned Task is already complete, or faulted if an exception
      /// was thrown.
      /// </summary>
      internal async System.Threading.Tasks.Task RunAsync()
      {
        // This is the same chunk loop as the I2C path, but reads go through Target.Channel rather
        // than Target.Port.
        while (offset < verifyTarget.Target.File.Length
          && !PrileNia.Resources.BurnPara.Instance.Stop)
        {
          read = chunk.Length;
          if (offset + read > verifyTarget.Target.File.Length)
          {
            read = (int)(verifyTarget.Target.File.Length - offset);
          }
          read = verifyTarget.Target.File.Read(chunk, 0, read);
          // primaryHashes is applied before secondaryHashes, matching FillIdSegments before
          // FillUqidSegments in BurnJob.
          Verifier.FillBytesFromEntries(ref primaryHashes, (uint)offset, ref chunk, read);
          Verifier.FillBytesFromEntries(ref secondaryHashes, (uint)offset, ref chunk, read);
          if (verifyTarget.Target.Channel.TrySendWithRetry(
            UsbSupport.UsbFlashProgrammer.AddressCommand.ReadSpiEeprom,
            (uint)offset,
            deviceBuffer,
            (uint)read,
            2000))
          {
            // The offset given here must equal the one sent with ReadSpiEeprom, because the
            // encoding depends on the address.
            UqidChipEncoding.UqidChipHelper.EncodeBuffer(deviceBuffer, read, (uint)offset);
            int mismatch = Verifier.CompareBytesFrom(ref chunk, ref deviceBuffer, 0, read);
            if (mismatch >= 0)
            {
              verifyTarget.Target.Flags.Confirmed = false;
              Verifier.VerifyStep step = verifyTarget;
              System.Runtime.CompilerServices.DefaultInterpolatedStringHandler handler =
                new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(17, 6);
              handler.AppendFormatted(PrileNia.Resources.Langs.verify_ng);
              handler.AppendLiteral(Localization.ResourceDecryptor.LoadString(-757218276 ^ -757248520));
              handler.AppendFormatted(PrileNia.Resources.Langs.@file);
              handler.AppendLiteral(Localization.ResourceDecryptor.LoadString(-353908947 ^ -353939747));
              handler.AppendFormatted<byte>(chunk[mismatch], Localization.ResourceDecryptor.LoadString(-47029932 ^ -47025834));
              handler.AppendLiteral(Localization.ResourceDecryptor.LoadString(unchecked(675316455 - 577594160) ^ 97751947));
              handler.AppendFormatted(PrileNia.Resources.Langs.chip);
              handler.AppendLiteral(Localization.ResourceDecryptor.LoadString(1428851069 ^ 1005646190 ^ 1859842531));
              handler.AppendFormatted<byte>(deviceBuffer[mismatch], Localization.ResourceDecryptor.LoadString(~1545715533 ^ -1545711440));
              handler.AppendLiteral(Localization.ResourceDecryptor.LoadString(-1311087088 << 5 ^ 994855930));
              // The reported address is the chunk's offset plus the chunk-relative mismatch index.
              handler.AppendFormatted<long>(offset + mismatch, Localization.ResourceDecryptor.LoadString(219438982 ^ 219435056));
              step.ErrorMessage = handler.ToStringAndClear();
              break;
            }
            offset = offset + read;
            percent = (int)(offset * 100L / verifyTarget.Target.File.Length);
            if (percent > lastPercent)
            {
              PrileNia.Resources.UIInfo.Instance.ProgressValue = percent;
              lastPercent = percent;
            }
          }
          else
          {
            verifyTarget.Target.Flags.Confirmed = false;
            verifyTarget.ErrorMessage = PrileNia.Resources.Langs.read_data_fail + Localization.ResourceDecryptor.LoadString(-384830946 ^ -384838660);
            break;
          }
        }
        // As before, the non-short-circuit & always evaluates TryGetUnfilledAddress, so hashOffset
        // is updated even when the run has already failed.
        if (!Verifier.TryGetUnfilledAddress(primaryHashes, ref hashOffset)
          & verifyTarget.Target.Flags.Confirmed
          && !PrileNia.Resources.BurnPara.Instance.Stop)
        {
          byte[] array = Verifier.GetUnfilledBytes(primaryHashes);
          if (array != null)
          {
            if (verifyTarget.Target.Channel.TrySendWithRetry(
              UsbSupport.UsbFlashProgrammer.AddressCommand.ReadSpiEeprom,
              hashOffset,
              deviceBuffer,
              (uint)array.Length,
              2000))
            {
              UqidChipEncoding.UqidChipHelper.EncodeBuffer(deviceBuffer, array.Length, hashOffset);
              if (Verifier.CompareBytesFrom(ref array, ref deviceBuffer, 0, array.Length) >= 0)
              {
                verifyTarget.Target.Flags.Confirmed = false;
                verifyTarget.ErrorMessage = PrileNia.Resources.Langs.fillid_verify_fail +
                  Localization.ResourceDecryptor.LoadString(unchecked(-1859969372 - -1089500070) ^ -770460760);
              }
            }
            else
            {
              verifyTarget.Target.Flags.Confirmed = false;
              verifyTarget.ErrorMessage = PrileNia.Resources.Langs.fillid_verify_fail +
                Localization.ResourceDecryptor.LoadString(577827703 ^ 577819285);
            }
          }
        }
        // On stop, the SPI channel is pinged rather than the I2C port.
        if (PrileNia.Resources.BurnPara.Instance.Stop)
        {
          verifyTarget.Target.Channel.TryPingDevice();
        }
        if (verifyTarget.ErrorMessage.Length == 0
          & verifyTarget.Target.Flags.Confirmed
          && primaryHashes != null
          && !PrileNia.Resources.BurnPara.Instance.Stop)
        {
          PrileNia.Resources.UIInfo instance = PrileNia.Resources.UIInfo.Instance;
          System.Runtime.CompilerServices.DefaultInterpolatedStringHandler defaultInterpolatedStringHandler =
            new System.Runtime.CompilerServices.DefaultInterpolatedStringHandler(6, 3);
          defaultInterpolatedStringHandler.AppendFormatted(PrileNia.Resources.Langs.verified_id);
          defaultInterpolatedStringHandler.AppendLiteral(Localization.ResourceDecryptor.LoadString(~-54183964 ^ 54150193));
          defaultInterpolatedStringHandler.AppendFormatted<uint>(PrileNia.Resources.BurnPara.Instance.FillID);
          defaultInterpolatedStringHandler.AppendLiteral(Localization.ResourceDecryptor.LoadString(unchecked(482903496 - -1965013921) ^ -1847014053));
          defaultInterpolatedStringHandler.AppendFormatted(PrileNia.Resources.BurnPara.Instance.FillAddrStr);
          defaultInterpolatedStringHandler.AppendLiteral(Localization.ResourceDecryptor.LoadString(1233770837 ^ 1233768685));
          instance.NoteAddLineString(defaultInterpolatedStringHandler.ToStringAndClear());
        }
        if (!Verifier.TryGetUnfilledAddress(secondaryHashes, ref hashOffset)
          & verifyTarget.Target.Flags.Confirmed
          && !PrileNia.Resources.BurnPara.Instance.Stop)
        {
          byte[] array = Verifier.GetUnfilledBytes(secondaryHashes);
          if (array != null)
          {
            if (verifyTarget.Target.Channel.TrySendWithRetry(
              UsbSupport.UsbFlashProgrammer.AddressCommand.ReadSpiEeprom,
              hashOffset,
              deviceBuffer,
              (uint)array.Length,
              2000))
            {
              UqidChipEncoding.UqidChipHelper.EncodeBuffer(deviceBuffer, array.Length, hashOffset);
              if (Verifier.CompareBytesFrom(ref array, ref deviceBuffer, 0, array.Length) >= 0)
              {
                verifyTarget.Target.Flags.Confirmed = false;
                verifyTarget.ErrorMessage = PrileNia.Resources.Langs.fill_uqid_verify_fail +
                  Localization.ResourceDecryptor.LoadString(unchecked(-(-1198704321)) ^ 1198712611);
              }
            }
            else
            {
              verifyTarget.Target.Flags.Confirmed = false;
              verifyTarget.ErrorMessage = PrileNia.Resources.Langs.fill_uqid_verify_fail +
                Localization.ResourceDecryptor.LoadString(45693035 << 6 ^ -1370604766);
            }
          }
        }
        if (PrileNia.Resources.BurnPara.Instance.Stop)
        {
          verifyTarget.Target.Channel.TryPingDevice();
        }
        if (verifyTarget.ErrorMessage.Length == 0
          & verifyTarget.Target.Flags.Confirmed
          && secondaryHashes != null
          && !PrileNia.Resources.BurnPara.Instance.Stop)
        {
          // As in BurnJob, the helper gets the old Cancelled value before the flag is set true.
          UqidChipEncoding.UqidChipHelper.NoteVerifiedUqid(verifyTarget.Target.Flags.Cancelled);
          verifyTarget.Target.Flags.Cancelled = true;
        }
      }
    }

    private sealed class BlankCheckJob
    {
      /// <summary>
      /// succeeded and message hold a blank-check outcome, beside a flash programmer, an I2C EEPROM
      /// programmer and an SPI EEPROM programmer.
      /// </summary>
      public bool succeeded;
      public string message;
      public Flashing.FlashProgrammer primaryPort;
      public I2cEeprom.I2cEepromProgrammer secondaryPort;
      public SpiEeprom.SpiEepromProgrammer session;
    }

    private sealed partial class BlankCheckLoopOne
    {
      /// <summary>
      /// Carries a blank-check pass's state in fields: the read count, two byte buffers, the
      /// position reached, a Percent and LastPercent pair, and the BlankCheckJob it belongs to.
      /// </summary>
      public int read;
      public byte[] ChunkBuffer;
      public long Offset;
      public byte[] ReadBuffer;
      public int Percent;
      public int LastPercent;
      /// <summary>
      /// Links this loop state to the job that holds succeeded and message.
      /// </summary>
      public Verifier.BlankCheckJob Job;
    }
  }
}

/*
 * Verifies a source stream against SPI flash contents chunk by chunk and stops at the first
 * differing byte, a failed chip read or the stop flag. CompareWithChipAsync fills Buffer from the
 * source, reads the same address range from the chip into CompareBuffer, compares the two, then
 * advances the shared Offset and progress. SectorMatcher tests whether an entry's address equals
 * BaseAddress plus Offset.
 */
using System;
using System.Threading.Tasks;

namespace BinVerification
{
    internal static partial class Verifier
    {
        private sealed partial class SpiVerifyState
        {
            internal async Task CompareWithChipAsync()
            {
                while (Offset < Job.Source.Length &&
                    !PrileNia.Resources.BurnPara.Instance.Stop)
                {
                    read = Buffer.Length;
                    // The last chunk is clamped to the remaining bytes, e.g. length 10000, buffer
                    // 4096, Offset 8192 gives 1808.
                    if (Offset + read > Job.Source.Length)
                    {
                        read = (int)(Job.Source.Length - Offset);
                    }
                    // The count the source actually returned is used for the chip read and the
                    // comparison.
                    read = Job.Source.Read(Buffer, 0, read);
                    // Read data from the chip
                    // If the read fails, display an error message
                    if (Job.SpiDrive.TrySendWithRetry(
                        UsbSupport.UsbFlashProgrammer.AddressCommand.ReadData, (uint)Offset, CompareBuffer, (uint)read, 2000))
                    {
                        // A non-negative result is the position of the differing byte within this
                        // chunk.
                        int mismatchIndex = CompareBytesFrom(ref Buffer, ref CompareBuffer, 0, read);
                        if (mismatchIndex >= 0)
                        {
                            Job.Succeeded = false;
                            // The message holds the file byte, the chip byte and the absolute
                            // address Offset plus index, in hex.
                            Job.ErrorMessage =
                                $"{PrileNia.Resources.Langs.verify_ng}{PrileNia.Resources.Langs.file}{Buffer[mismatchIndex]:X2}" +
                                $"{PrileNia.Resources.Langs.chip}{CompareBuffer[mismatchIndex]:X2}" +
                                $"{Offset + mismatchIndex:X8}";
                            PrileNia.Resources.UIInfo.Instance.NoteAddLineString(Job.ErrorMessage);
                            break;
                        }
                        Offset += read;
                        // Offset 5000 of 10000 gives 50.
                        Percent = (int)(Offset * 100 / Job.Source.Length);
                        // Progress is pushed to the UI only when it rises.
                        if (Percent > LastPercent)
                        {
                            PrileNia.Resources.UIInfo.Instance.ProgressValue = Percent;
                            LastPercent = Percent;
                        }
                    }
                    else
                    {
                        Job.ErrorMessage = PrileNia.Resources.Langs.read_data_fail + "";
                        PrileNia.Resources.UIInfo.Instance.NoteAddLineString(Job.ErrorMessage);
                        Job.Succeeded = false;
                        break;
                    }
                }

                // The device is pinged only when the loop ended on the stop flag.
                if (PrileNia.Resources.BurnPara.Instance.Stop)
                {
                    Job.SpiDrive.TryPingDevice();
                }
            }
        }

        private sealed class SectorMatcher
        {
            public uint Offset;
            public uint BaseAddress;
            public Predicate<FillEntry> MatchFilter;

            internal bool MatchesAddress(FillEntry item)
            {
                // BaseAddress 0x1000 with Offset 0x200 matches only entries whose addr is 0x1200.
                return item.addr == BaseAddress + Offset;
            }
        }
    }
}

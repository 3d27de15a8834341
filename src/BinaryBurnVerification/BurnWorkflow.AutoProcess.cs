/*
 * Runs the automatic erase, write and verify sequence for one chip at a time, looping in bulk mode
 * until a chip is not removed or a step fails. RunAutoProcessAsync first checks the settings once,
 * then on each pass waits for or checks a chip and rejects fill and UQID layouts that do not fit.
 * It then opens the image and runs the phases for whichever chip family UIInfo reports: SPI flash,
 * 24-series I2C EEPROM or SPI EEPROM. Each family has one programmer handle in an AutoBurnContext,
 * created on first use and reused by every later phase for that chip. runContext.Succeeded and
 * BurnPara.Instance.Stop gate every phase, and any failure throws into a single catch. The finally
 * block sends an outcome flag to each open handle, closes the handles and the stream, and writes
 * the result to notes, sounds, the log and dialogs.
 */
using BinVerification;
using DialogHelpers;
using Flashing;
using I2cEeprom;
using PrileNia.Resources;
using Localization;
using OtpBurnerApp;
using ChipProgramming;
using SpiEeprom;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using UqidChipEncoding;
using UsbSupport;

namespace BinaryBurnVerification
{
    partial class BurnWorkflow
    {
        /// <summary>
        /// showRes only controls the closing ok/ng dialog, which is also skipped in bulk mode or
        /// after a stop. Every return in this method yields false: the three setup checks return
        /// false directly, and the loop exit falls through to the final return false. Callers
        /// therefore learn the result of a run from the notes, sounds, dialogs and log, not from
        /// the returned value.
        /// </summary>
        public static async Task<bool> RunAutoProcessAsync(bool showRes)
        {
            // runContext is the single RunContext for this call. It is also stored as
            // burnContext.State, so the background transfer contexts, which get burnContext as
            // their owner, reach the same Succeeded flag. That is why runContext.Succeeded is
            // checked again after each Task.Run returns. Succeeded is set back to true at the top
            // of every pass, so a failed chip does not block the next pass.
            RunContext runContext = new RunContext();
            runContext.Succeeded = true;
            // These three outcome flags live outside the loop so that the finally block and the
            // bulk-mode check after the try can read them. They are reset at the start of each
            // pass. autoStarted becomes true once the timer starts. autoSucceeded and autoFinished
            // are only set together, after every enabled phase of the selected chip family has
            // finished with Succeeded still true.
            bool autoSucceeded = false;
            bool autoFinished = false;
            bool autoStarted = false;
            // errStr is a scratch string reused to build one note line after another, and it
            // carries no state between uses. errorMessage receives the text of any caught
            // exception. It is shown as a dialog only after the devices and the stream have been
            // closed in the finally block.
            string errStr = "";
            string errorMessage = "";

            // The first of three one-time guards that run before the loop. Each guard plays a
            // warning sound, shows a message and returns false without touching any device, so
            // none of them needs cleanup.
            if (!Verifier.IsAutoOperationEnabled())
            {
                SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                await MessageDialogs.ShowMessageAsync(Langs.auto_set_error + ResourceDecryptor.LoadString(-251686508 >> 2 ^ -62929529), null, null);
                return false;
            }
            // The second guard: the chip check configured elsewhere must be satisfied before
            // automatic mode can run.
            if (!Verifier.IsChipCheckSatisfied())
            {
                SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                await MessageDialogs.ShowMessageAsync(Langs.bulk_need_detect + ResourceDecryptor.LoadString(1818153966 ^ 1818161676), null, null);
                return false;
            }
            // When the auto settings include write or verify, an image path must be set. This
            // guard only rejects an empty path. Whether the file exists is checked later, inside
            // the loop, on every pass.
            if (Verifier.HasAutoWriteOrVerify() && UIInfo.Instance.BinPath.Length <= 0)
            {
                SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                await MessageDialogs.ShowMessageAsync(Langs.pls_open_bin_file + ResourceDecryptor.LoadString(2049325535 ^ 2049316925), null, null);
                return false;
            }
            // Each pass handles one chip. Outside bulk mode the body runs once and then reaches
            // the break at the bottom. In bulk mode the continue near the end starts another pass
            // only after a successful burn and a positive chip-removal check.
            while (true)
            {
                // Per-pass reset. Stop is cleared here so that a stop request from the previous
                // chip does not block this one, and ProcessAuto marks the automatic run as active
                // until the exit code at the bottom clears it.
                runContext.Succeeded = true;
                autoSucceeded = false;
                autoFinished = false;
                autoStarted = false;
                BurnPara.Instance.ProcessAuto = true;
                BurnPara.Instance.Stop = false;
                // protectInitialized, timerStarted and bufferReady are passed to the
                // UqidChipHelper calls in the write and verify phases. Each is false on the first
                // call of a pass and is set to true after that call, so the verify phase of the
                // same chip passes true. protectInitialized and bufferReady only become true when
                // the UQID read succeeds; timerStarted becomes true after the first
                // NoteEncodeAllInfo call regardless.
                bool protectInitialized = false;
                runContext.Finished = false;
                bool timerStarted = false;
                bool bufferReady = false;
                // The note pane is cleared for each chip. LogAppendContent near the end then
                // appends only this chip's lines to the log.
                UIInfo.Instance.NoteClear();

                // Bulk mode waits for a chip to be placed and notes chip_on only if the wait
                // succeeded and no stop was requested. Single mode instead checks the device and
                // the chip once. In both cases the result becomes runContext.Succeeded, which
                // decides whether any burning happens on this pass.
                if (BurnPara.Instance.IsBulk)
                {
                    UIInfo.Instance.NoteAddLineString(Langs.wait_chip_on + ResourceDecryptor.LoadString(unchecked(1707437377 - -504114613) ^ -2083450626));
                    runContext.Succeeded = await Verifier.WaitChipOnAsync();
                    if (!BurnPara.Instance.Stop && runContext.Succeeded)
                        UIInfo.Instance.NoteAddLineString(Langs.chip_on + ResourceDecryptor.LoadString(-3163241 ^ -3165649));
                }
                else
                    runContext.Succeeded = await ChipProgrammer.CheckDeviceAndChipAsync();

                // When the chip wait or check fails, the rest of the pass is skipped. autoStarted,
                // autoFinished and autoSucceeded all stay false, so the bulk check below does not
                // continue and the loop ends.
                if (runContext.Succeeded)
                {
                    // Three layout checks come before any device work: the fill address must fit
                    // the chip, the UQID must not sit too near the end, and the fill ID must not
                    // overlap the UQID. One warning sound plays, then each failing check shows its
                    // own dialog, in the order overlap, out-of-range, near-end. Nothing is burned
                    // and autoStarted stays false, so the loop ends after the dialogs.
                    if (Verifier.IsFillAddressOutOfRange() || UqidChipHelper.IsUqidNearEnd() || UqidChipHelper.IsFillIdNearUqid())
                    {
                        SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                        if (UqidChipHelper.IsFillIdNearUqid())
                        {
                            await MessageDialogs.ShowMessageAsync(Langs.id_uqid_overlap + ResourceDecryptor.LoadString(-1096483115 ^ -1096491209), null, null);
                        }
                        if (Verifier.IsFillAddressOutOfRange())
                        {
                            await MessageDialogs.ShowMessageAsync(Langs.fill_out_of_chip + ResourceDecryptor.LoadString(unchecked(-(-1567113075)) ^ 1567104657), null, null);
                        }
                        if (UqidChipHelper.IsUqidNearEnd())
                        {
                            await MessageDialogs.ShowMessageAsync(Langs.fill_uqid_out_of_cap + ResourceDecryptor.LoadString(654150816 ^ 654159170), null, null);
                        }
                    }
                    else
                    {
                        // burnContext holds at most one programmer handle per chip family plus the
                        // image stream. All start null and are created the first time a phase
                        // needs them. The finally block acts only on the handles that are not
                        // null, so a family that was never touched gets no flag or close call.
                        AutoBurnContext burnContext = new AutoBurnContext();
                        burnContext.State = runContext;
                        burnContext.FlashPort = null;
                        burnContext.I2cPort = null;
                        burnContext.SpiPort = null;
                        burnContext.Stream = null;
                        // The stopwatch is declared outside the try so that the finally block can
                        // stop whichever phase timer was running when an exception left the phase
                        // early.
                        Stopwatch stopwatch = null;
                        try
                        {
                            // ValidateBurn runs with the AUTO process before the file is checked
                            // or opened. Anything it throws goes to the catch below, like a phase
                            // failure, but autoStarted is still false at that point, so no outcome
                            // flags are sent and the timer is never touched.
                            ValidateBurn(BurnPara.ProcessEnum.AUTO);
                            // A missing image file produces a note and a dialog but no exception.
                            // errorMessage stays empty, autoStarted stays false and autoSucceeded
                            // stays false, so the pass ends without burning and the loop exits.
                            if (Verifier.HasAutoWriteOrVerify() && !File.Exists(UIInfo.Instance.BinPath))
                            {
                                UIInfo.Instance.NoteAddLineString(Langs.file_not_exist + ResourceDecryptor.LoadString(1354361084 ^ 1354352926));
                                await MessageDialogs.ShowMessageAsync(Langs.file_not_exist + ResourceDecryptor.LoadString(-1613032079 >> 2 ^ -403249986), null, null);
                            }
                            else
                            {
                                // The run header from BurnPara is noted after the auto label
                                // before any device work starts.
                                errStr = BurnPara.Instance.Header;
                                UIInfo.Instance.NoteAddLineString(Langs.auto + errStr);
                                // The image is opened only when the auto settings write or verify.
                                // In an erase-only run burnContext.Stream stays null, and the
                                // null-conditional Close in the finally block skips it.
                                if (Verifier.HasAutoWriteOrVerify())
                                {
                                    UIInfo.Instance.NoteAddLineString(UIInfo.Instance.BinPath);
                                    // The file is opened read-only, while FileShare.ReadWrite lets
                                    // other processes keep it open for reading or writing while
                                    // this run reads it.
                                    burnContext.Stream = File.Open(UIInfo.Instance.BinPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                    // The opened image may not be longer than
                                    // UIInfo.Instance.ChipSize bytes. A longer file aborts
                                    // here, before the timer starts and before any chip command is
                                    // sent.
                                    if (burnContext.Stream.Length > UIInfo.Instance.ChipSize)
                                        throw new Exception(Langs.file_larger_than_chip + ResourceDecryptor.LoadString(unchecked(-(450658404)) ^ -450666882));
                                    // Builds a summary line of the image length, file base address
                                    // and chip base address, each formatted with a format string
                                    // from ResourceDecryptor.LoadString. The length shown comes
                                    // from UIInfo.Instance.BinFileLength, not from the open
                                    // stream.
                                    errStr = Langs.file_length + ResourceDecryptor.LoadString(307943298 << 5 ^ 1264220690) + UIInfo.Instance.BinFileLength.ToString(ResourceDecryptor.LoadString(~-812546357 ^ 812545666)) + ResourceDecryptor.LoadString(-828968521 ^ -828972611) + Langs.file_base_addr + ResourceDecryptor.LoadString(~-54183964 ^ 54149705) +
                                        BurnPara.Instance.FileBaseAddr.ToString(ResourceDecryptor.LoadString(854772915 ^ 854770437)) + ResourceDecryptor.LoadString(-464039624 ^ -464043726) + Langs.chip_base_addr + ResourceDecryptor.LoadString(-1839021762 ^ -1839051924) + BurnPara.Instance.ChipBaseAddr.ToString(ResourceDecryptor.LoadString(-1839021762 ^ -1839018360));
                                    UIInfo.Instance.NoteAddLineString(errStr);
                                }
                                // The log title is written before the timer starts, so it appears
                                // even if the first phase fails at once.
                                UIInfo.LogInsertTitle(Langs.auto + ResourceDecryptor.LoadString(-1854600596 ^ -568796539 ^ 1332582765) + Langs.professional);
                                // StartTimer is called before autoStarted is set, and autoStarted
                                // from here on makes the finally send outcome flags, stop the
                                // timer and print the result. An exception thrown before this
                                // point skips all of that. BeginBusy is paired with the EndBusy
                                // call reached only when the loop exits.
                                ChipProgrammer.StartTimer();
                                autoStarted = true;
                                ChipProgrammer.BeginBusy();

                                // Flash branch. The phases run in this order: optional
                                // pre-processing that removes QE or write protection, erase,
                                // write, verify, fill-ID increment, optional OTP, and optional
                                // post-processing that enables QE or write protection. Each phase
                                // after the first also requires that no stop was requested and
                                // that runContext.Succeeded is still true.
                                if (UIInfo.Instance.IsFlashChipType)
                                {
                                    // Pre-processing runs only if removing QE or removing write
                                    // protection is allowed. Unlike the later phases, it does not
                                    // look at Stop.
                                    if ((CanRemoveQe() || CanEnableRemoveWp()) && runContext.Succeeded)
                                    {
                                        errStr = Langs.pre_deal + ResourceDecryptor.LoadString(unchecked(-1775327603 - 837083439) ^ 1682523804) + UIInfo.Instance.ChipName + ResourceDecryptor.LoadString(825176751 >> 1 ^ 412586213) + UIInfo.Instance.ChipManufacturer;
                                        UIInfo.Instance.NoteAddLineString(errStr);
                                        // The flash handle is created on first use, with the same
                                        // constructor argument in every phase, and then stays in
                                        // burnContext for the rest of this chip.
                                        if (burnContext.FlashPort == null)
                                            burnContext.FlashPort = new FlashProgrammer(true);
                                        // StartBulkCheckAsync opens a session on the handle and
                                        // receives the bulk flag and the stop token. If it fails,
                                        // the phase sets Succeeded to false and throws
                                        // dev_cannot_open.
                                        if (await burnContext.FlashPort.StartBulkCheckAsync(BurnPara.Instance.IsBulk, BurnPara.Instance.StopToken))
                                        {
                                            // Every flash phase opens its device work with the
                                            // same three calls: TrySetPrimaryFlag, ProgramDevice
                                            // and SendUiFlaggedCommand. A false result from either
                                            // of the last two throws the phase's own ng text; here
                                            // that is pre_deal_ng.
                                            burnContext.FlashPort.TrySetPrimaryFlag();
                                            runContext.Succeeded = burnContext.FlashPort.ProgramDevice();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.pre_deal_ng + ResourceDecryptor.LoadString(1012694057 ^ 1012686283));
                                            runContext.Succeeded = burnContext.FlashPort.SendUiFlaggedCommand();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.pre_deal_ng + ResourceDecryptor.LoadString(-251686508 >> 2 ^ -62929579));
                                            // Builds a note listing the chosen removal actions.
                                            // When both apply, write-protection removal comes
                                            // first and a separator string is inserted before the
                                            // QE removal text.
                                            errStr = "";
                                            if (CanEnableRemoveWp())
                                            {
                                                errStr += Langs.remove_write_protection;
                                            }
                                            if (CanRemoveQe())
                                            {
                                                if (errStr.Length > 0)
                                                    errStr += ResourceDecryptor.LoadString(unchecked(-436338850 + -1355224390) ^ -1791595218);
                                                errStr = errStr + Langs.remove_qe + ResourceDecryptor.LoadString(unchecked(-(-58892890)) ^ 58861676);
                                            }
                                            UIInfo.Instance.NoteAddLineString(errStr);
                                            // Removing write protection writes a VersionInfo2
                                            // config whose fields are all default except
                                            // ProtectEnable, which is explicitly 0.
                                            // Post-processing later writes the same structure with
                                            // ProtectEnable set to 1.
                                            if (CanEnableRemoveWp())
                                            {
                                                UsbFlashProgrammer.VersionInfo2 info = default;
                                                info.ProtectEnable = 0;
                                                runContext.Succeeded = burnContext.FlashPort.WriteConfig(info);
                                                if (!runContext.Succeeded)
                                                    throw new Exception(Langs.pre_deal_ng + ResourceDecryptor.LoadString(~-826153385 ^ 826161226));
                                            }
                                            // QE removal sends SendBooleanFlag(false).
                                            // Post-processing sends SendBooleanFlag(true) to
                                            // enable it again.
                                            if (CanRemoveQe())
                                            {
                                                runContext.Succeeded = burnContext.FlashPort.SendBooleanFlag(false);
                                                if (!runContext.Succeeded)
                                                    throw new Exception(Langs.pre_deal_ng + ResourceDecryptor.LoadString(unchecked(-1794573037 + 1899065036) ^ 104483389));
                                            }
                                            // pre_deal_ok is noted only after every chosen removal
                                            // action has returned true.
                                            UIInfo.Instance.NoteAddLineString(Langs.pre_deal_ok + ResourceDecryptor.LoadString(unchecked(-1859969372 - -1089500070) ^ -770466830));
                                        }
                                        else
                                        {
                                            runContext.Succeeded = false;
                                            throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(1533147923 >> 1 ^ 766565483));
                                        }
                                    }
                                    // Erase phase. The stopwatch restarts here and measures only
                                    // this phase.
                                    if (BurnPara.Instance.IsAutoErase && !BurnPara.Instance.Stop && runContext.Succeeded)
                                    {
                                        stopwatch = Stopwatch.StartNew();
                                        // Erase mode 0 turns on ProgressAuto. The other modes turn
                                        // it off and reset ProgressValue to 0 before erasing.
                                        if (BurnPara.Instance.EraseMode == 0)
                                            UIInfo.Instance.ProgressAuto = true;
                                        else
                                        {
                                            UIInfo.Instance.ProgressAuto = false;
                                            UIInfo.Instance.ProgressValue = 0;
                                        }
                                        // BurnPara.Instance.Process records the current phase. The
                                        // finally block sets it back to NO.
                                        BurnPara.Instance.Process = (byte)BurnPara.ProcessEnum.ERASE;
                                        if (burnContext.FlashPort == null)
                                            burnContext.FlashPort = new FlashProgrammer(true);
                                        // If pre-processing already opened a session on this
                                        // handle, the phase reuses it. Otherwise it opens a new
                                        // one with StartBulkCheckAsync. Every later phase of every
                                        // chip family uses the same pattern.
                                        if (burnContext.FlashPort.HasSession() || (!burnContext.FlashPort.HasSession() && await burnContext.FlashPort.StartBulkCheckAsync(BurnPara.Instance.IsBulk, BurnPara.Instance.StopToken)))
                                        {
                                            burnContext.FlashPort.TrySetPrimaryFlag();
                                            runContext.Succeeded = burnContext.FlashPort.ProgramDevice();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.erase_ng + ResourceDecryptor.LoadString(unchecked(-1125739698 - 739848275) ^ -1865596135));
                                            runContext.Succeeded = burnContext.FlashPort.SendUiFlaggedCommand();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.erase_ng + ResourceDecryptor.LoadString(unchecked(-436338850 + -1355224390) ^ -1791570950));
                                            // The erase start note names the chip and its
                                            // manufacturer and adds a label for erase modes 0 to
                                            // 3. Any other mode value gets no label but still goes
                                            // through the range erase below.
                                            errStr = Langs.erase_start + ResourceDecryptor.LoadString(-3163241 ^ -3196843) + UIInfo.Instance.ChipName + ResourceDecryptor.LoadString(-1096483115 ^ -1096485017) + UIInfo.Instance.ChipManufacturer;
                                            if (BurnPara.Instance.EraseMode == 0)
                                                errStr = errStr + ResourceDecryptor.LoadString(1504732530 << 1 ^ -1285537660) + Langs.chip_erase + ResourceDecryptor.LoadString(-353908947 ^ -353905385);
                                            else if (BurnPara.Instance.EraseMode == 1)
                                                errStr = errStr + ResourceDecryptor.LoadString(unchecked(675316455 - 577594160) ^ 97752535) + Langs.sector_erase + ResourceDecryptor.LoadString(874045265 ^ 874040683);
                                            else if (BurnPara.Instance.EraseMode == 2)
                                                errStr = errStr + ResourceDecryptor.LoadString(-464039624 ^ -464004264) + Langs.small_block_erase + ResourceDecryptor.LoadString(-1886415027 ^ -1886419593);
                                            else if (BurnPara.Instance.EraseMode == 3)
                                                errStr = errStr + ResourceDecryptor.LoadString(unchecked(-1125739698 - 739848275 ^ -1865553765)) + Langs.block_erase + ResourceDecryptor.LoadString(unchecked(1707437377 - -504114613 ^ -2083419956));
                                            UIInfo.Instance.NoteAddLineString(errStr);
                                            // Mode 0 sends no address range and only waits on the
                                            // device status. A failure throws erase_ng unless a
                                            // stop was requested. In that case Succeeded stays
                                            // false, the later phase gates skip everything, and
                                            // the finally sends the stop flag.
                                            if (BurnPara.Instance.EraseMode == 0)
                                            {
                                                UIInfo.Instance.NoteAddLineString(Langs.erasing ?? "");
                                                runContext.Succeeded = await burnContext.FlashPort.WaitStatusAsync();
                                                if (!runContext.Succeeded && !BurnPara.Instance.Stop)
                                                    throw new Exception(Langs.erase_ng + ResourceDecryptor.LoadString(-34406032 ^ -34398062));
                                            }
                                            else
                                            {
                                                // The erase unit defaults to 4096 bytes. That
                                                // default covers mode 1 and any mode value not
                                                // listed here. Mode 2 uses 32768 and mode 3 uses
                                                // 65536.
                                                uint eraseSize = 4096;
                                                bool isAlignmentChipEraseAddr = false;
                                                bool isAlignmentCapacity = false;
                                                if (BurnPara.Instance.EraseMode == 1)
                                                    eraseSize = 4096;
                                                else if (BurnPara.Instance.EraseMode == 2)
                                                    eraseSize = 32768;
                                                else if (BurnPara.Instance.EraseMode == 3)
                                                    eraseSize = 65536;

                                                // The range starts at ChipEraseAddr but its end is
                                                // computed from ChipBaseAddr plus the image length
                                                // past FileBaseAddr. Those two starting addresses
                                                // can differ.
                                                uint chipEraseStartAddr = BurnPara.Instance.ChipEraseAddr;
                                                uint Length = (uint)(UIInfo.Instance.BinFileLength - BurnPara.Instance.FileBaseAddr);
                                                uint chipEraseEndAddr = BurnPara.Instance.ChipBaseAddr + Length;
                                                // The end is rounded up to a whole erase unit.
                                                // Example with 4096: ChipBaseAddr 0x1000 plus length
                                                // 0x2345 gives 0x3345, then (0x3345 + 0xFFF) /
                                                // 0x1000 * 0x1000 = 4 * 0x1000 = 0x4000. An end
                                                // already on a multiple of the unit does not move.
                                                chipEraseEndAddr = (chipEraseEndAddr + eraseSize - 1) / eraseSize * eraseSize;

                                                // When a fill ID is written, its address must also
                                                // be erased. An address inside [start, end) is
                                                // already covered by the main erase. An address
                                                // below the start or at or past the end marks one
                                                // extra unit to erase.
                                                if (BurnPara.Instance.IsFillID)
                                                {
                                                    if (BurnPara.Instance.FillAddr < chipEraseStartAddr)
                                                        isAlignmentChipEraseAddr = true;
                                                    else if (BurnPara.Instance.FillAddr >= chipEraseEndAddr)
                                                        isAlignmentChipEraseAddr = true;
                                                }
                                                // The UQID insert address gets the same
                                                // inside/outside test when the UQID is inserted
                                                // automatically. Outside the main range, it marks
                                                // one extra unit to erase.
                                                if (UqidChipHelper.CanAutoInsertUqidToChip())
                                                {
                                                    if (UIInfo.Instance.UQIDInsertToChipAddr < chipEraseStartAddr)
                                                        isAlignmentCapacity = true;
                                                    else if (UIInfo.Instance.UQIDInsertToChipAddr >= chipEraseEndAddr)
                                                        isAlignmentCapacity = true;
                                                }
                                                // The note shows the erase area as a start, an
                                                // inclusive last byte (end minus 1) and a size (end
                                                // minus start). For the 0x1000 to 0x4000 example,
                                                // that is 0x1000, 0x3FFF and 0x3000.
                                                errStr = Langs.erase_area + ResourceDecryptor.LoadString(331120407 ^ 331150661) + BurnPara.Instance.ChipEraseAddr.ToString(ResourceDecryptor.LoadString(796418503 ^ 796421745)) + ResourceDecryptor.LoadString(unchecked(-1006534657 - -990649699) ^ -15919350) + (chipEraseEndAddr - 1).ToString(ResourceDecryptor.LoadString(unchecked(-1738414805 - -375393201) ^ -1363017878)) + ResourceDecryptor.LoadString(1428851069 ^ 1005646190 ^ 1859842625) +
                    (chipEraseEndAddr - BurnPara.Instance.ChipEraseAddr).ToString(ResourceDecryptor.LoadString(unchecked(-(-1567113075)) ^ 1567109317));
                                                UIInfo.Instance.NoteAddLineString(errStr);
                                                UIInfo.Instance.NoteAddLineString(Langs.erasing ?? "");
                                                // The main range is erased with the mode cast to
                                                // EraseModeEnum. The end passed is exclusive, which
                                                // matches the end minus 1 shown in the note. A
                                                // failure throws erase_ng unless Stop was set.
                                                runContext.Succeeded = await burnContext.FlashPort.EraseRangeAsync((EraseModeEnum)BurnPara.Instance.EraseMode, BurnPara.Instance.ChipEraseAddr, chipEraseEndAddr);
                                                if (!runContext.Succeeded && !BurnPara.Instance.Stop)
                                                    throw new Exception(Langs.erase_ng + ResourceDecryptor.LoadString(-1417103595 >> 2 ^ -354284505));

                                                // The extra erase covers exactly one unit around
                                                // FillAddr, found by rounding down. Example with
                                                // 32768: FillAddr 0x8010 gives 0x8010 / 0x8000 *
                                                // 0x8000 = 0x8000, so the erase runs from 0x8000 up
                                                // to 0x10000.
                                                if (isAlignmentChipEraseAddr)
                                                {
                                                    chipEraseStartAddr = BurnPara.Instance.FillAddr / eraseSize * eraseSize;
                                                    chipEraseEndAddr = chipEraseStartAddr + eraseSize;
                                                    UIInfo.Instance.NoteAddLineString(Langs.erase_id_area + ResourceDecryptor.LoadString(-1117173219 ^ 1409161443 ^ -292038484) + chipEraseStartAddr.ToString(ResourceDecryptor.LoadString(1012694057 ^ 1012691871)) + ResourceDecryptor.LoadString(-3163241 ^ -3198465) + (chipEraseEndAddr - 1).ToString(ResourceDecryptor.LoadString(-1250442747 ^ -1250439757)) + ResourceDecryptor.LoadString(-324242588 ^ -324208330) + (chipEraseEndAddr - chipEraseStartAddr).ToString(ResourceDecryptor.LoadString(unchecked(297633511 + 1624546972) ^ 1922181685)));
                                                    runContext.Succeeded = await burnContext.FlashPort.EraseRangeAsync((EraseModeEnum)BurnPara.Instance.EraseMode, chipEraseStartAddr, chipEraseEndAddr);
                                                    if (!runContext.Succeeded && !BurnPara.Instance.Stop)
                                                        throw new Exception(Langs.erase_ng + ResourceDecryptor.LoadString(unchecked(-(-58892890)) ^ 58885048));
                                                }
                                                // The UQID area gets the same one-unit extra erase
                                                // around UQIDInsertToChipAddr. If the fill ID and
                                                // the UQID fall in the same unit, both erases run
                                                // and that unit is erased twice.
                                                if (isAlignmentCapacity)
                                                {
                                                    chipEraseStartAddr = UIInfo.Instance.UQIDInsertToChipAddr / eraseSize * eraseSize;
                                                    chipEraseEndAddr = chipEraseStartAddr + eraseSize;
                                                    UIInfo.Instance.NoteAddLineString(Langs.erase_uqid_area + ResourceDecryptor.LoadString(-1001738732 ^ -1001774010) + chipEraseStartAddr.ToString(ResourceDecryptor.LoadString(-2106807245 ^ -2106809467)) + ResourceDecryptor.LoadString(-861180136 ^ -861149840) + (chipEraseEndAddr - 1).ToString(ResourceDecryptor.LoadString(unchecked(482903496 - -1965013921) ^ -1847046433)) + ResourceDecryptor.LoadString(2068523749 ^ 2068553911) + (chipEraseEndAddr - chipEraseStartAddr).ToString(ResourceDecryptor.LoadString(~37577878 ^ -37579553)));
                                                    runContext.Succeeded = await burnContext.FlashPort.EraseRangeAsync((EraseModeEnum)BurnPara.Instance.EraseMode, chipEraseStartAddr, chipEraseEndAddr);
                                                    if (!runContext.Succeeded && !BurnPara.Instance.Stop)
                                                        throw new Exception(Langs.erase_ng + ResourceDecryptor.LoadString(-757218276 ^ -757209602));
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // The erase phase could neither reuse an existing
                                            // session nor open a new one, so the run fails with
                                            // dev_cannot_open.
                                            runContext.Succeeded = false;
                                            throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(unchecked(297633511 + 1624546972) ^ 1922172001));
                                        }
                                        // The elapsed time is read before the stopwatch is
                                        // stopped. Only the TimeSpan Minutes and Seconds parts,
                                        // each 0 to 59, are formatted, so for 1 h 2 min 3 s the
                                        // note shows 2 and 3.
                                        TimeSpan ts = stopwatch.Elapsed;
                                        UIInfo.Instance.NoteAddLineString(Langs.erase_ok + ResourceDecryptor.LoadString(-374092585 ^ -374088483) + string.Format(ResourceDecryptor.LoadString(unchecked(200056804 + 555216278) ^ 755282954), ts.Minutes, ts.Seconds));
                                        stopwatch.Stop();
                                    }
                                    // Write phase. writeContext gets burnContext as its owner,
                                    // which gives the background transfer access to the flash
                                    // handle, the stream and the shared runContext.
                                    if (BurnPara.Instance.IsAutoWrite && !BurnPara.Instance.Stop && runContext.Succeeded)
                                    {
                                        WriteContext writeContext = new WriteContext();
                                        writeContext.Owner = burnContext;
                                        writeContext.ErrorMessage = "";
                                        stopwatch = Stopwatch.StartNew();
                                        BurnPara.Instance.Process = (byte)BurnPara.ProcessEnum.WRITE;
                                        UIInfo.Instance.ProgressAuto = false;
                                        UIInfo.Instance.ProgressValue = 0;
                                        if (burnContext.FlashPort == null)
                                            burnContext.FlashPort = new FlashProgrammer(true);
                                        if (burnContext.FlashPort.HasSession() || (!burnContext.FlashPort.HasSession() && await burnContext.FlashPort.StartBulkCheckAsync(BurnPara.Instance.IsBulk, BurnPara.Instance.StopToken)))
                                        {
                                            burnContext.FlashPort.TrySetPrimaryFlag();
                                            runContext.Succeeded = burnContext.FlashPort.ProgramDevice();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(796418503 ^ 796409893));
                                            runContext.Succeeded = burnContext.FlashPort.SendUiFlaggedCommand();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(-1181964359 >> 2 ^ -295459854));

                                            UIInfo.Instance.NoteAddLineString(Langs.write_start + ResourceDecryptor.LoadString(516902595 ^ 516934913) + UIInfo.Instance.ChipName + ResourceDecryptor.LoadString(2110299328 >> 2 ^ 527576706) + UIInfo.Instance.ChipManufacturer);

                                            // The flash write start address, ChipBaseAddr, is sent
                                            // before the data transfer. The result of this Try
                                            // call is not checked here.
                                            burnContext.FlashPort.TrySendAddressCommand(UsbFlashProgrammer.AddressCommand.FlashWrite, BurnPara.Instance.ChipBaseAddr);

                                            // The transfer state is set up here. The file is read
                                            // from FileBaseAddr, the chip is written from
                                            // ChipBaseAddr through a 4096-byte buffer, and
                                            // TotalLength is the stream length minus FileBaseAddr.
                                            // Example: a 0x2000-byte image with FileBaseAddr 0x100
                                            // gives TotalLength 0x1F00, which BytesDone must
                                            // reach.
                                            writeContext.Buffer = new byte[4096];
                                            writeContext.Percent = 0;
                                            writeContext.LastPercent = 0;
                                            writeContext.Position = BurnPara.Instance.FileBaseAddr;
                                            writeContext.chip_addr = BurnPara.Instance.ChipBaseAddr;
                                            writeContext.BytesDone = 0L;
                                            writeContext.TotalLength = burnContext.Stream.Length - BurnPara.Instance.FileBaseAddr;
                                            writeContext.FillId = 0u;
                                            // HeadBlocks holds the fill-ID entries from
                                            // Verifier.BuildFillIdEntries. The transfer runs only
                                            // if TotalLength is above zero. With FileBaseAddr at
                                            // or past the end of the file, nothing is written,
                                            // neither image nor fill ID, and the phase still notes
                                            // write_ok.
                                            writeContext.HeadBlocks = Verifier.BuildFillIdEntries();
                                            if (writeContext.TotalLength > 0)
                                            {
                                                writeContext.TailBlocks = null;
                                                // The UQID is read through the flash handle. Only a
                                                // successful read builds TailBlocks; otherwise
                                                // TailBlocks stays null for this transfer. Later
                                                // calls in the same pass see protectInitialized and
                                                // bufferReady as true.
                                                if (await UqidChipHelper.ReadUqidFromChipWriterCAsync(burnContext.FlashPort, protectInitialized))
                                                {
                                                    protectInitialized = true;
                                                    writeContext.TailBlocks = UqidChipHelper.BuildUqidChipBytes(bufferReady);
                                                    bufferReady = true;
                                                }
                                                UqidChipHelper.NoteEncodeAllInfo(timerStarted);
                                                timerStarted = true;
                                                // Each phase seeks the stream back to FileBaseAddr
                                                // before its background task starts, because an
                                                // earlier phase may have left the position
                                                // elsewhere.
                                                burnContext.Stream.Seek(BurnPara.Instance.FileBaseAddr, SeekOrigin.Begin);
                                                // The transfer runs on a pool thread through
                                                // Task.Run and is awaited. Afterwards, three results
                                                // are checked in order: a non-empty ErrorMessage, a
                                                // cleared runContext.Succeeded, then BytesDone not
                                                // equal to TotalLength.
                                                await Task.Run(writeContext.WriteFileAsync);
                                                if (writeContext.ErrorMessage.Length > 0)
                                                    throw new Exception(writeContext.ErrorMessage);
                                                if (!runContext.Succeeded)
                                                    throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(-828968521 ^ -828998741));
                                                // A short transfer marks the run failed. It throws
                                                // write_ng only if no stop was requested. After a
                                                // stop it leaves Succeeded false, so every later
                                                // phase is skipped and the finally block sends the
                                                // stop flag.
                                                if (writeContext.BytesDone != writeContext.TotalLength)
                                                {
                                                    runContext.Succeeded = false;
                                                    if (!BurnPara.Instance.Stop)
                                                        throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(-1727909401 ^ -1727874103));
                                                }
                                            }
                                        }
                                        else
                                        {
                                            runContext.Succeeded = false;
                                            throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(-1699884399 ^ -1699875981));
                                        }
                                        // The write time is noted in minutes and seconds from this
                                        // phase's own stopwatch, in the same way as the erase
                                        // phase.
                                        TimeSpan ts = stopwatch.Elapsed;
                                        UIInfo.Instance.NoteAddLineString(Langs.write_ok + ResourceDecryptor.LoadString(unchecked(-(450658404)) ^ -450662506) + string.Format(ResourceDecryptor.LoadString(963667126 ^ 963665350), ts.Minutes, ts.Seconds));
                                        stopwatch.Stop();
                                    }
                                    // Verify phase, with two 4096-byte buffers: one for the file
                                    // data and one for the data read back. The gate below differs
                                    // from the write phase: verify also runs with TotalLength zero
                                    // as long as BuildFillIdEntries returned entries, so a fill ID
                                    // can be checked on its own.
                                    if (BurnPara.Instance.IsAutoVerify && !BurnPara.Instance.Stop && runContext.Succeeded)
                                    {
                                        FlashVerifyContext verifyContext = new FlashVerifyContext();
                                        verifyContext.Owner = burnContext;
                                        verifyContext.ErrorMessage = "";
                                        stopwatch = Stopwatch.StartNew();
                                        UIInfo.Instance.ProgressAuto = false;
                                        UIInfo.Instance.ProgressValue = 0;
                                        BurnPara.Instance.Process = (byte)BurnPara.ProcessEnum.VERIFY;
                                        if (burnContext.FlashPort == null)
                                            burnContext.FlashPort = new FlashProgrammer(true);
                                        if (burnContext.FlashPort.HasSession() || (!burnContext.FlashPort.HasSession() && await burnContext.FlashPort.StartBulkCheckAsync(BurnPara.Instance.IsBulk, BurnPara.Instance.StopToken)))
                                        {
                                            burnContext.FlashPort.TrySetPrimaryFlag();
                                            runContext.Succeeded = burnContext.FlashPort.ProgramDevice();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(unchecked(-706879656 - 128537238) ^ -835408608));
                                            runContext.Succeeded = burnContext.FlashPort.SendUiFlaggedCommand();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(~-985133406 ^ 985103169));

                                            // The verify start note names the chip and
                                            // manufacturer once the opening command sequence has
                                            // succeeded.
                                            UIInfo.Instance.NoteAddLineString(Langs.verify_start + ResourceDecryptor.LoadString(-353908947 ^ -353942289) + UIInfo.Instance.ChipName + ResourceDecryptor.LoadString(-3163241 ^ -3165659) + UIInfo.Instance.ChipManufacturer);

                                            verifyContext.Buffer = new byte[4096];
                                            verifyContext.VerifyBuffer = new byte[4096];
                                            verifyContext.Percent = 0;
                                            verifyContext.LastPercent = 0;
                                            // Position, chip_addr and TotalLength start exactly as
                                            // in the write phase, so verify compares the same file
                                            // range at the same chip addresses. ChipOffset is the
                                            // counter that must reach TotalLength.
                                            verifyContext.Position = BurnPara.Instance.FileBaseAddr;
                                            verifyContext.chip_addr = BurnPara.Instance.ChipBaseAddr;
                                            verifyContext.ChipOffset = 0L;
                                            verifyContext.TotalLength = burnContext.Stream.Length - BurnPara.Instance.FileBaseAddr;
                                            verifyContext.FillId = 0u;
                                            verifyContext.HeadBlocks = Verifier.BuildFillIdEntries();
                                            if (verifyContext.TotalLength > 0 || verifyContext.HeadBlocks != null)
                                            {
                                                verifyContext.TailBlocks = null;
                                                // The UQID is read again with the flags as the write
                                                // phase left them. When the write phase ran and its
                                                // read succeeded, protectInitialized and bufferReady
                                                // are now true.
                                                if (await UqidChipHelper.ReadUqidFromChipWriterCAsync(burnContext.FlashPort, protectInitialized))
                                                {
                                                    protectInitialized = true;
                                                    verifyContext.TailBlocks = UqidChipHelper.BuildUqidChipBytes(bufferReady);
                                                    bufferReady = true;
                                                }
                                                UqidChipHelper.NoteEncodeAllInfo(timerStarted);
                                                timerStarted = true;
                                                burnContext.Stream.Seek(BurnPara.Instance.FileBaseAddr, SeekOrigin.Begin);
                                                // When the background verify reports an error
                                                // message, Succeeded is set to false before
                                                // throwing. A shortfall of ChipOffset against
                                                // TotalLength fails the run, throwing only if no
                                                // stop was requested.
                                                await Task.Run(verifyContext.VerifyAsync);
                                                if (verifyContext.ErrorMessage.Length > 0)
                                                {
                                                    runContext.Succeeded = false;
                                                    throw new Exception(verifyContext.ErrorMessage);
                                                }
                                                if (!runContext.Succeeded)
                                                    throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(unchecked(675316455 - 577594160) ^ 97752491));
                                                if (verifyContext.ChipOffset != verifyContext.TotalLength)
                                                {
                                                    runContext.Succeeded = false;
                                                    if (!BurnPara.Instance.Stop)
                                                        throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(2007197107 ^ 2007232413));
                                                }
                                            }
                                        }
                                        else
                                        {
                                            runContext.Succeeded = false;
                                            throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(-407983072 ^ -407990846));
                                        }
                                        TimeSpan ts = stopwatch.Elapsed;
                                        UIInfo.Instance.NoteAddLineString(Langs.verify_ok + ResourceDecryptor.LoadString(1404010539 ^ 1404014625) + string.Format(ResourceDecryptor.LoadString(unchecked(-1775327603 - 837083439) ^ 1682570286), ts.Minutes, ts.Seconds));
                                        stopwatch.Stop();
                                    }
                                    // The fill ID moves on only after a write in a run that was
                                    // not stopped, with every phase so far successful and IsFillID
                                    // on. A verify failure throws before this point, so it does
                                    // not advance the ID. Example: FillID 100 with Stepper 2
                                    // becomes 102, and Total grows by one.
                                    if (BurnPara.Instance.IsAutoWrite && !BurnPara.Instance.Stop && runContext.Succeeded && BurnPara.Instance.IsFillID)
                                    {
                                        BurnPara.Instance.FillID += BurnPara.Instance.Stepper;
                                        BurnPara.Instance.Total++;
                                    }
                                    // The OTP sequence runs only if a flash handle exists for this
                                    // chip. Its result replaces Succeeded without throwing, so an
                                    // OTP failure skips post-processing and the pass ends without
                                    // success.
                                    if (OtpBurner.IsAutoAddToNormEnabled() && !BurnPara.Instance.Stop && runContext.Succeeded && burnContext.FlashPort != null)
                                    {
                                        UIInfo.Instance.NoteAddLineString(Langs.exe_otp ?? "");
                                        runContext.Succeeded = await OtpBurner.RunBurnSequenceAsync(burnContext.FlashPort);
                                    }
                                    // Post-processing runs when QE or write protection may be
                                    // enabled. It uses the same session reuse and the same
                                    // three-call opening sequence as the other flash phases, with
                                    // post_deal_ng as the failure text.
                                    if (!BurnPara.Instance.Stop && runContext.Succeeded && (CanEnableQe() || CanEnableWp()))
                                    {
                                        errStr = Langs.post_process + ResourceDecryptor.LoadString(-1843188813 >> 4 ^ -115166855) + UIInfo.Instance.ChipName + ResourceDecryptor.LoadString(unchecked(-1006534657 - -990649699) ^ -15887152) + UIInfo.Instance.ChipManufacturer;
                                        UIInfo.Instance.NoteAddLineString(errStr);
                                        if (burnContext.FlashPort == null)
                                            burnContext.FlashPort = new FlashProgrammer(true);
                                        if (burnContext.FlashPort.HasSession() || (!burnContext.FlashPort.HasSession() && await burnContext.FlashPort.StartBulkCheckAsync(BurnPara.Instance.IsBulk, BurnPara.Instance.StopToken)))
                                        {
                                            burnContext.FlashPort.TrySetPrimaryFlag();
                                            runContext.Succeeded = burnContext.FlashPort.ProgramDevice();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.post_deal_ng + ResourceDecryptor.LoadString(unchecked(-2026151791 + 2146620343) ^ 120460714));
                                            runContext.Succeeded = burnContext.FlashPort.SendUiFlaggedCommand();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.post_deal_ng + ResourceDecryptor.LoadString(-317688746 << 2 ^ -1270746950));

                                            errStr = "";
                                            // The write-protect label is added only when block or
                                            // global protection is selected, the same condition
                                            // that later decides whether a config is written.
                                            if (CanEnableWp())
                                            {
                                                if (CanSelectWpBlock() || CanSelectWpGlobal())
                                                {
                                                    errStr += Langs.write_protect;
                                                }
                                            }
                                            if (CanEnableQe())
                                            {
                                                if (errStr.Length > 0)
                                                    errStr += ResourceDecryptor.LoadString(-251686508 >> 2 ^ -62954669);
                                                errStr = errStr + Langs.enable_qe + ResourceDecryptor.LoadString(1404010539 ^ 1403980317);
                                            }
                                            UIInfo.Instance.NoteAddLineString(errStr);

                                            // QE is enabled with SendBooleanFlag(true) before the
                                            // protection config is written. A failure throws
                                            // post_deal_ng.
                                            if (CanEnableQe())
                                            {
                                                runContext.Succeeded = burnContext.FlashPort.SendBooleanFlag(true);
                                                if (!runContext.Succeeded)
                                                    throw new Exception(Langs.post_deal_ng + ResourceDecryptor.LoadString(-1052518901 ^ -1052510231));
                                            }
                                            // The protection config starts from default values
                                            // with ProtectEnable set to 1. Block mode (ProtectMode
                                            // 0) takes precedence over global mode (ProtectMode
                                            // 1). Block mode also sets the Cmp, Tb and Sec bits
                                            // that are selected, plus the block mask from
                                            // GetWpBlockMask.
                                            if (CanEnableWp() && (CanSelectWpBlock() || CanSelectWpGlobal()))
                                            {
                                                UsbFlashProgrammer.VersionInfo2 info = default;
                                                info = default;
                                                info.ProtectEnable = 1;
                                                if (CanSelectWpBlock())
                                                {
                                                    info.ProtectMode = 0;
                                                    if (CanSelectWpBlockCmp())
                                                        info.Cmp = 1;
                                                    if (CanSelectWpBlockTb())
                                                        info.Tb = 1;
                                                    if (CanSelectWpBlockSec())
                                                        info.Sec = 1;
                                                    info.BlockMask = GetWpBlockMask();
                                                    errStr = Langs.block_protect ?? "";
                                                    // The Cmp, Tb and Sec values appear in the note only
                                                    // when UIInfo marks the second, third or fourth
                                                    // range as valid. Each appears as its numeric 0 or
                                                    // 1.
                                                    if (UIInfo.Instance.IsSecondRangeValid)
                                                    {
                                                        errStr += ResourceDecryptor.LoadString(963667126 ^ 963702464) + info.Cmp;
                                                    }
                                                    if (UIInfo.Instance.IsThirdRangeValid)
                                                    {
                                                        errStr += ResourceDecryptor.LoadString(unchecked(-1158809876 + -1054855268) ^ 2081336332) + info.Tb;
                                                    }
                                                    if (UIInfo.Instance.IsFourthRangeValid)
                                                    {
                                                        errStr += ResourceDecryptor.LoadString(516902595 ^ 516932691) + info.Sec;
                                                    }
                                                    // Lists one bit of BlockMask for each valid range,
                                                    // starting at bit 0. Example: mask 0b101 with
                                                    // ValidRangeCount 3 gives range 0 = 1, range 1 = 0,
                                                    // range 2 = 1. Bits at or above the count are not
                                                    // shown but are still written.
                                                    for (int i = 0; i < UIInfo.Instance.ValidRangeCount; i++)
                                                    {
                                                        errStr += ResourceDecryptor.LoadString(1404010539 ^ 1403980469) + i + ResourceDecryptor.LoadString(unchecked(-706879656 - 128537238) ^ -835415798) + ((info.BlockMask & 1 << i) != 0 ? 1 : 0);
                                                    }
                                                }
                                                else if (CanSelectWpGlobal())
                                                {
                                                    info.ProtectMode = 1;
                                                    errStr = Langs.glb_protect ?? "";
                                                }
                                                // The note is written before the config. If
                                                // WriteConfig fails, the note stays and post_deal_ng
                                                // is thrown. post_deal_ok follows only a successful
                                                // write.
                                                UIInfo.Instance.NoteAddLineString(errStr);
                                                runContext.Succeeded = burnContext.FlashPort.WriteConfig(info);
                                                if (!runContext.Succeeded)
                                                    throw new Exception(Langs.post_deal_ng + ResourceDecryptor.LoadString(1233770837 ^ 1233778871));
                                                UIInfo.Instance.NoteAddLineString(Langs.post_deal_ok + ResourceDecryptor.LoadString(-592310293 ^ -592312749));
                                            }
                                        }
                                        else
                                        {
                                            runContext.Succeeded = false;
                                            throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(unchecked(-(-58892890)) ^ 58885048));
                                        }
                                    }
                                }
                                else if (UIInfo.Instance.IsEeprom24ChipType)
                                {
                                    // Removing write protection needs ID-page content and
                                    // IsEnableRemoveWP. The register text must be non-empty and
                                    // must not match one string from ResourceDecryptor.LoadString,
                                    // compared ignoring case. Either rejection throws
                                    // wp_reg_remove_not_set before any device call.
                                    if (UIInfo.Instance.HasIdPageContent && BurnPara.Instance.IsEnableRemoveWP)
                                    {
                                        if (string.IsNullOrEmpty(UIInfo.Instance.IICEEPROMWPRegRemoveShow))
                                            throw new Exception(Langs.wp_reg_remove_not_set + ResourceDecryptor.LoadString(1404010539 ^ 1404019145));
                                        if (UIInfo.Instance.IICEEPROMWPRegRemoveShow.Equals(ResourceDecryptor.LoadString(836871100 >> 6 ^ 13078376), StringComparison.OrdinalIgnoreCase))
                                            throw new Exception(Langs.wp_reg_remove_not_set + ResourceDecryptor.LoadString(-1262215708 ^ -2129106480 ^ 903632342));
                                        // If the I2C session can neither be reused nor opened
                                        // here, the block is skipped without setting Succeeded to
                                        // false, and the erase phase then tries to open the
                                        // session itself.
                                        if (runContext.Succeeded)
                                        {
                                            if (burnContext.I2cPort == null)
                                                burnContext.I2cPort = new I2cEepromProgrammer();
                                            if (burnContext.I2cPort.HasSession() || (!burnContext.I2cPort.HasSession() && await burnContext.I2cPort.StartBulkCheckAsync(BurnPara.Instance.IsBulk, BurnPara.Instance.StopToken)))
                                            {
                                                burnContext.I2cPort.TrySetPrimaryFlag();
                                                runContext.Succeeded = burnContext.I2cPort.WriteChipInfo();
                                                if (!runContext.Succeeded)
                                                    throw new Exception(Langs.pre_deal_ng + ResourceDecryptor.LoadString(~1132270508 ^ -1132278351));
                                                runContext.Succeeded = burnContext.I2cPort.ApplyProtectionSetting();
                                                if (!runContext.Succeeded)
                                                    throw new Exception(Langs.pre_deal_ng + ResourceDecryptor.LoadString(~-1797655733 ^ 1797664086));
                                                // The removal register text is converted with
                                                // MyTool.HexHelper.StringToUint and sent through
                                                // WriteSerialNumber, after notes naming the chip and
                                                // showing the register text.
                                                uint remobeData = MyTool.HexHelper.StringToUint(UIInfo.Instance.IICEEPROMWPRegRemoveShow);
                                                UIInfo.Instance.NoteAddLineString(Langs.pre_deal + ResourceDecryptor.LoadString(-1001738732 ^ -1001771562) + UIInfo.Instance.ChipName + ResourceDecryptor.LoadString(unchecked(-436338850 + -1355224390) ^ -1791564886) + UIInfo.Instance.ChipManufacturer);
                                                UIInfo.Instance.NoteAddLineString(Langs.remove_write_protection + ResourceDecryptor.LoadString(~-812546357 ^ 812577620) + UIInfo.Instance.IICEEPROMWPRegRemoveShow + ResourceDecryptor.LoadString(-1417103595 >> 2 ^ -354271233));
                                                runContext.Succeeded = burnContext.I2cPort.WriteSerialNumber(remobeData);
                                                if (!runContext.Succeeded)
                                                    throw new Exception(Langs.pre_deal_ng + ResourceDecryptor.LoadString(-464039624 ^ -464031526));
                                            }
                                        }
                                    }
                                    // I2C erase phase. It does not reset ProgressValue. After two
                                    // notes from Langs, the erase work itself is ReadPayloadAsync
                                    // on the I2C handle. A failure throws erase_ng unless Stop was
                                    // set.
                                    if (BurnPara.Instance.IsAutoErase && !BurnPara.Instance.Stop && runContext.Succeeded)
                                    {
                                        stopwatch = Stopwatch.StartNew();
                                        UIInfo.Instance.ProgressAuto = false;
                                        BurnPara.Instance.Process = (byte)BurnPara.ProcessEnum.ERASE;
                                        if (burnContext.I2cPort == null)
                                            burnContext.I2cPort = new I2cEepromProgrammer();
                                        if (burnContext.I2cPort.HasSession() || (!burnContext.I2cPort.HasSession() && await burnContext.I2cPort.StartBulkCheckAsync(BurnPara.Instance.IsBulk, BurnPara.Instance.StopToken)))
                                        {
                                            UIInfo.Instance.NoteAddLineString(ResourceDecryptor.LoadString(unchecked(-(-58892890)) ^ 58861640) + Langs.eeprom_no_need_erase + ResourceDecryptor.LoadString(-1371482489 ^ -1371513707));
                                            UIInfo.Instance.NoteAddLineString(Langs.eeprom_erase_to_ff ?? "");
                                            burnContext.I2cPort.TrySetPrimaryFlag();
                                            runContext.Succeeded = burnContext.I2cPort.WriteChipInfo();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.erase_ng + ResourceDecryptor.LoadString(-34406032 ^ -34398062));
                                            runContext.Succeeded = burnContext.I2cPort.ApplyProtectionSetting();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.erase_ng + ResourceDecryptor.LoadString(-1032619251 ^ -1032627473));
                                            UIInfo.Instance.NoteAddLineString(Langs.erase_start + ResourceDecryptor.LoadString(-384830946 ^ -384863780) + UIInfo.Instance.ChipName + ResourceDecryptor.LoadString(-1262215708 ^ -2129106480 ^ 903642502) + UIInfo.Instance.ChipManufacturer);
                                            UIInfo.Instance.NoteAddLineString(Langs.erasing ?? "");
                                            runContext.Succeeded = await burnContext.I2cPort.ReadPayloadAsync();
                                            if (!runContext.Succeeded && !BurnPara.Instance.Stop)
                                                throw new Exception(Langs.erase_ng + ResourceDecryptor.LoadString(-1564476090 ^ -1564484444));
                                        }
                                        else
                                        {
                                            runContext.Succeeded = false;
                                            throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(~1545715533 ^ -1545707184));
                                        }

                                        TimeSpan ts = stopwatch.Elapsed;
                                        UIInfo.Instance.NoteAddLineString(Langs.erase_ok + ResourceDecryptor.LoadString(unchecked(-706879656 - 128537238 ^ -835412792)) + string.Format(ResourceDecryptor.LoadString(unchecked(-1794573037 + 1899065036 ^ 104485551)), ts.Minutes, ts.Seconds));
                                        stopwatch.Stop();
                                    }
                                    // I2C write phase. The buffer is ChipProgrammer.MaxReadSize
                                    // bytes, and the start address goes out with the
                                    // I2cEepromWrite address command. The background routine is
                                    // postWriteContext.ReadAsync. Its ChipOffset must reach
                                    // TotalLength for the phase to pass.
                                    if (BurnPara.Instance.IsAutoWrite && !BurnPara.Instance.Stop && runContext.Succeeded)
                                    {
                                        PostWriteContext postWriteContext = new PostWriteContext();
                                        postWriteContext.Owner = burnContext;
                                        postWriteContext.ErrorMessage = "";
                                        stopwatch = Stopwatch.StartNew();
                                        BurnPara.Instance.Process = (byte)BurnPara.ProcessEnum.WRITE;
                                        UIInfo.Instance.ProgressAuto = false;
                                        UIInfo.Instance.ProgressValue = 0;
                                        if (burnContext.I2cPort == null)
                                            burnContext.I2cPort = new I2cEepromProgrammer();
                                        if (burnContext.I2cPort.HasSession() || (!burnContext.I2cPort.HasSession() && await burnContext.I2cPort.StartBulkCheckAsync(BurnPara.Instance.IsBulk, BurnPara.Instance.StopToken)))
                                        {
                                            burnContext.I2cPort.TrySetPrimaryFlag();
                                            runContext.Succeeded = burnContext.I2cPort.WriteChipInfo();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(unchecked(-1794573037 + 1899065036) ^ 104483389));
                                            runContext.Succeeded = burnContext.I2cPort.ApplyProtectionSetting();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(-1886415027 ^ -1886446255));
                                            UIInfo.Instance.NoteAddLineString(Langs.write_start + ResourceDecryptor.LoadString(2139469925 ^ 2139437991) + UIInfo.Instance.ChipName + ResourceDecryptor.LoadString(unchecked(-2026151791 + 2146620343) ^ 120471034) + UIInfo.Instance.ChipManufacturer);

                                            burnContext.I2cPort.TrySendAddressCommand(UsbFlashProgrammer.AddressCommand.I2cEepromWrite, BurnPara.Instance.ChipBaseAddr);

                                            postWriteContext.Buffer = new byte[ChipProgrammer.MaxReadSize];
                                            postWriteContext.Percent = 0;
                                            postWriteContext.LastPercent = 0;
                                            postWriteContext.Position = BurnPara.Instance.FileBaseAddr;
                                            postWriteContext.chip_addr = BurnPara.Instance.ChipBaseAddr;
                                            postWriteContext.ChipOffset = 0L;
                                            postWriteContext.TotalLength = burnContext.Stream.Length - BurnPara.Instance.FileBaseAddr;
                                            postWriteContext.FillId = 0u;
                                            postWriteContext.HeadBlocks = Verifier.BuildFillIdEntries();
                                            if (postWriteContext.TotalLength > 0)
                                            {
                                                postWriteContext.TailBlocks = null;
                                                // On this branch the UQID is read through
                                                // ReadUqidFromWriterAsync with the I2C handle. The
                                                // flag handling matches the flash branch: the first
                                                // successful read in the pass builds the tail blocks
                                                // and sets both flags.
                                                if (await UqidChipHelper.ReadUqidFromWriterAsync(burnContext.I2cPort, protectInitialized))
                                                {
                                                    protectInitialized = true;
                                                    postWriteContext.TailBlocks = UqidChipHelper.BuildUqidChipBytes(bufferReady);
                                                    bufferReady = true;
                                                }
                                                UqidChipHelper.NoteEncodeAllInfo(timerStarted);
                                                timerStarted = true;
                                                burnContext.Stream.Seek(BurnPara.Instance.FileBaseAddr, SeekOrigin.Begin);
                                                await Task.Run(postWriteContext.ReadAsync);
                                                if (postWriteContext.ErrorMessage.Length > 0)
                                                    throw new Exception(postWriteContext.ErrorMessage);
                                                if (!runContext.Succeeded)
                                                    throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(-1727909401 ^ -1727874053));
                                                if (postWriteContext.ChipOffset != postWriteContext.TotalLength)
                                                {
                                                    runContext.Succeeded = false;
                                                    if (!BurnPara.Instance.Stop)
                                                        throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(-2089129237 >> 6 ^ -32676987));
                                                }
                                            }
                                        }
                                        else
                                        {
                                            runContext.Succeeded = false;
                                            throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(-1262215708 ^ -2129106480 ^ 903632342));
                                        }
                                        TimeSpan ts = stopwatch.Elapsed;
                                        UIInfo.Instance.NoteAddLineString(Langs.write_ok + ResourceDecryptor.LoadString(874045265 ^ 874041179) + string.Format(ResourceDecryptor.LoadString(~-32190109 ^ 32184300), ts.Minutes, ts.Seconds));
                                        stopwatch.Stop();
                                    }
                                    // I2C verify phase. Buffer and ScratchBuffer are
                                    // ChipProgrammer.BlockSize bytes. PrimaryBlocks holds the
                                    // fill-ID entries and SecondaryBlocks the UQID bytes. As on
                                    // the flash branch, verify still runs with TotalLength zero if
                                    // fill-ID entries exist.
                                    if (BurnPara.Instance.IsAutoVerify && !BurnPara.Instance.Stop && runContext.Succeeded)
                                    {
                                        PostVerifyContext postVerifyContext = new PostVerifyContext();
                                        postVerifyContext.Context = burnContext;
                                        postVerifyContext.ErrorMessage = "";
                                        stopwatch = Stopwatch.StartNew();
                                        UIInfo.Instance.ProgressAuto = false;
                                        UIInfo.Instance.ProgressValue = 0;
                                        BurnPara.Instance.Process = (byte)BurnPara.ProcessEnum.VERIFY;
                                        if (burnContext.I2cPort == null)
                                            burnContext.I2cPort = new I2cEepromProgrammer();
                                        if (burnContext.I2cPort.HasSession() || (!burnContext.I2cPort.HasSession() && await burnContext.I2cPort.StartBulkCheckAsync(BurnPara.Instance.IsBulk, BurnPara.Instance.StopToken)))
                                        {
                                            burnContext.I2cPort.TrySetPrimaryFlag();
                                            runContext.Succeeded = burnContext.I2cPort.WriteChipInfo();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(-905875672 >> 6 ^ -14146466));
                                            runContext.Succeeded = burnContext.I2cPort.ApplyProtectionSetting();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(-678963479 ^ -678994699));
                                            UIInfo.Instance.NoteAddLineString(Langs.verify_start + ResourceDecryptor.LoadString(unchecked(1707437377 - -504114613) ^ -2083448524) + UIInfo.Instance.ChipName + ResourceDecryptor.LoadString(1184366890 ^ 1184368792) + UIInfo.Instance.ChipManufacturer);

                                            postVerifyContext.Buffer = new byte[ChipProgrammer.BlockSize];
                                            postVerifyContext.ScratchBuffer = new byte[ChipProgrammer.BlockSize];
                                            postVerifyContext.Progress = 0;
                                            postVerifyContext.LastProgress = 0;
                                            postVerifyContext.Offset = BurnPara.Instance.FileBaseAddr;
                                            postVerifyContext.chip_addr = BurnPara.Instance.ChipBaseAddr;
                                            postVerifyContext.ChipOffset = 0L;
                                            postVerifyContext.TotalLength = burnContext.Stream.Length - BurnPara.Instance.FileBaseAddr;
                                            postVerifyContext.BlockAddress = 0u;
                                            postVerifyContext.PrimaryBlocks = Verifier.BuildFillIdEntries();
                                            if (postVerifyContext.TotalLength > 0 || postVerifyContext.PrimaryBlocks != null)
                                            {
                                                postVerifyContext.SecondaryBlocks = null;
                                                if (await UqidChipHelper.ReadUqidFromWriterAsync(burnContext.I2cPort, protectInitialized))
                                                {
                                                    protectInitialized = true;
                                                    postVerifyContext.SecondaryBlocks = UqidChipHelper.BuildUqidChipBytes(bufferReady);
                                                    bufferReady = true;
                                                }
                                                UqidChipHelper.NoteEncodeAllInfo(timerStarted);
                                                timerStarted = true;
                                                burnContext.Stream.Seek(BurnPara.Instance.FileBaseAddr, SeekOrigin.Begin);
                                                // The same three result checks follow the background
                                                // verify: error message, shared Succeeded flag, then
                                                // ChipOffset against TotalLength.
                                                await Task.Run(postVerifyContext.VerifyAsync);
                                                if (postVerifyContext.ErrorMessage.Length > 0)
                                                {
                                                    runContext.Succeeded = false;
                                                    throw new Exception(postVerifyContext.ErrorMessage);
                                                }
                                                if (!runContext.Succeeded)
                                                    throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(1404010539 ^ 1403980343));
                                                if (postVerifyContext.ChipOffset != postVerifyContext.TotalLength)
                                                {
                                                    runContext.Succeeded = false;
                                                    if (!BurnPara.Instance.Stop)
                                                        throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(unchecked(482903496 - -1965013921) ^ -1847014585));
                                                }
                                            }
                                        }
                                        else
                                        {
                                            runContext.Succeeded = false;
                                            throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(2053564406 ^ 2053555732));
                                        }
                                        TimeSpan ts = stopwatch.Elapsed;
                                        UIInfo.Instance.NoteAddLineString(Langs.verify_ok + ResourceDecryptor.LoadString(2014206499 ^ 2014202409) + string.Format(ResourceDecryptor.LoadString(unchecked(1707437377 - -504114613) ^ -2083413114), ts.Minutes, ts.Seconds));
                                        stopwatch.Stop();
                                    }
                                    // Fill-ID increment for the I2C branch, under the same
                                    // conditions as on the flash branch.
                                    if (BurnPara.Instance.IsAutoWrite && !BurnPara.Instance.Stop && runContext.Succeeded && BurnPara.Instance.IsFillID)
                                    {
                                        BurnPara.Instance.FillID += BurnPara.Instance.Stepper;
                                        BurnPara.Instance.Total++;
                                    }
                                    // The ID-page write, verify and lock sequence runs only if an
                                    // I2C handle exists. Its result replaces Succeeded without
                                    // throwing, which skips the protection step below on failure.
                                    if (UIInfo.Instance.IsEeprom24ChipType && LockService.IIdPageWorkflow.CanAutoInsertIdPage() && !BurnPara.Instance.Stop && runContext.Succeeded && burnContext.I2cPort != null)
                                    {
                                        UIInfo.Instance.NoteAddLineString(Langs.exe_idpage ?? "");
                                        runContext.Succeeded = await LockService.IIdPageWorkflow.RunWriteVerifyLock(burnContext.I2cPort);
                                    }
                                    // Enabling write protection checks the enable register text in
                                    // the same two ways as the removal text, throws
                                    // wp_reg_enable_not_set on either failure, then converts the
                                    // text and writes it with WriteSerialNumber.
                                    if (!BurnPara.Instance.Stop && runContext.Succeeded && UIInfo.Instance.HasIdPageContent && BurnPara.Instance.IsEnableWP)
                                    {
                                        if (string.IsNullOrEmpty(UIInfo.Instance.IICEEPROMWPRegEnableShow))
                                            throw new Exception(Langs.wp_reg_enable_not_set + ResourceDecryptor.LoadString(unchecked(675316455 - 577594160) ^ 97730133));
                                        if (UIInfo.Instance.IICEEPROMWPRegEnableShow.Equals(ResourceDecryptor.LoadString(1190437848 ^ -705924065 ^ -1827086815), StringComparison.OrdinalIgnoreCase))
                                            throw new Exception(Langs.wp_reg_enable_not_set + ResourceDecryptor.LoadString(unchecked(-(807198750)) ^ -807191040));
                                        if (burnContext.I2cPort == null)
                                            burnContext.I2cPort = new I2cEepromProgrammer();
                                        if (burnContext.I2cPort.HasSession() || (!burnContext.I2cPort.HasSession() && await burnContext.I2cPort.StartBulkCheckAsync(BurnPara.Instance.IsBulk, BurnPara.Instance.StopToken)))
                                        {
                                            burnContext.I2cPort.TrySetPrimaryFlag();
                                            runContext.Succeeded = burnContext.I2cPort.WriteChipInfo();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.post_deal_ng + ResourceDecryptor.LoadString(-1371482489 ^ -1371474075));
                                            runContext.Succeeded = burnContext.I2cPort.ApplyProtectionSetting();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.post_deal_ng + ResourceDecryptor.LoadString(796418503 ^ 796409893));
                                            uint wPData = MyTool.HexHelper.StringToUint(UIInfo.Instance.IICEEPROMWPRegEnableShow);
                                            UIInfo.Instance.NoteAddLineString(Langs.post_process + ResourceDecryptor.LoadString(~1545715533 ^ -1545682064) + UIInfo.Instance.ChipName + ResourceDecryptor.LoadString(-592310293 ^ -592312743) + UIInfo.Instance.ChipManufacturer);
                                            UIInfo.Instance.NoteAddLineString(Langs.write_protect + ResourceDecryptor.LoadString(874045265 ^ 874009905) + UIInfo.Instance.IICEEPROMWPRegEnableShow + ResourceDecryptor.LoadString(unchecked(-1859969372 - -1089500070) ^ -770473872));
                                            runContext.Succeeded = burnContext.I2cPort.WriteSerialNumber(wPData);
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.post_deal_ng + ResourceDecryptor.LoadString(-1371482489 ^ -1371474075));
                                        }
                                        else
                                        {
                                            runContext.Succeeded = false;
                                            throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(unchecked(-(-1785710936)) ^ 1785718970));
                                        }
                                    }
                                }
                                else if (UIInfo.Instance.IsSpiEepromChipType)
                                {
                                    // Removing write protection here writes 0 through
                                    // WriteVersion. As on the I2C branch, a session that cannot be
                                    // opened leaves this block silently, and the erase phase
                                    // retries the open.
                                    if (UIInfo.Instance.IsSpiProtectionActive && BurnPara.Instance.IsEnableRemoveWP && runContext.Succeeded)
                                    {
                                        if (burnContext.SpiPort == null)
                                            burnContext.SpiPort = new SpiEepromProgrammer();
                                        if (burnContext.SpiPort.HasSession() || (!burnContext.SpiPort.HasSession() && await burnContext.SpiPort.StartBulkCheckAsync(BurnPara.Instance.IsBulk, BurnPara.Instance.StopToken)))
                                        {
                                            burnContext.SpiPort.TrySetPrimaryFlag();
                                            runContext.Succeeded = burnContext.SpiPort.WriteChipInfo();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.pre_deal_ng + ResourceDecryptor.LoadString(unchecked(-436338850 + -1355224390) ^ -1791570950));
                                            runContext.Succeeded = burnContext.SpiPort.ApplyProtectionSetting();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.pre_deal_ng + ResourceDecryptor.LoadString(-317688746 << 2 ^ -1270746950));
                                            UIInfo.Instance.NoteAddLineString(Langs.pre_deal + ResourceDecryptor.LoadString(1504732530 << 1 ^ -1285535450) + UIInfo.Instance.ChipName + ResourceDecryptor.LoadString(1184366890 ^ 1184368792) + UIInfo.Instance.ChipManufacturer);
                                            UIInfo.Instance.NoteAddLineString(Langs.remove_write_protection ?? "");
                                            runContext.Succeeded = burnContext.SpiPort.WriteVersion(0);
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.pre_deal_ng + ResourceDecryptor.LoadString(796418503 ^ 796409893));
                                        }
                                    }
                                    // The SPI erase phase matches the I2C erase: two notes, the
                                    // opening sequence, then ReadPayloadAsync, throwing erase_ng
                                    // on failure unless Stop was set.
                                    if (BurnPara.Instance.IsAutoErase && !BurnPara.Instance.Stop && runContext.Succeeded)
                                    {
                                        stopwatch = Stopwatch.StartNew();
                                        UIInfo.Instance.ProgressAuto = false;
                                        BurnPara.Instance.Process = (byte)BurnPara.ProcessEnum.ERASE;
                                        if (burnContext.SpiPort == null)
                                            burnContext.SpiPort = new SpiEepromProgrammer();
                                        if (burnContext.SpiPort.HasSession() || (!burnContext.SpiPort.HasSession() && await burnContext.SpiPort.StartBulkCheckAsync(BurnPara.Instance.IsBulk, BurnPara.Instance.StopToken)))
                                        {
                                            UIInfo.Instance.NoteAddLineString(ResourceDecryptor.LoadString(unchecked(-272940524 + -1841268864) ^ -2114243706) + Langs.eeprom_no_need_erase + ResourceDecryptor.LoadString(-1262215708 ^ -2129106480 ^ 903675430));
                                            UIInfo.Instance.NoteAddLineString(Langs.eeprom_erase_to_ff ?? "");
                                            burnContext.SpiPort.TrySetPrimaryFlag();
                                            runContext.Succeeded = burnContext.SpiPort.WriteChipInfo();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.erase_ng + ResourceDecryptor.LoadString(-1001738732 ^ -1001746442));
                                            runContext.Succeeded = burnContext.SpiPort.ApplyProtectionSetting();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.erase_ng + ResourceDecryptor.LoadString(2139469925 ^ 2139462023));
                                            UIInfo.Instance.NoteAddLineString(Langs.erase_start + ResourceDecryptor.LoadString(1838232859 ^ 1838266073) + UIInfo.Instance.ChipName + ResourceDecryptor.LoadString(45693035 << 6 ^ -1370614926) + UIInfo.Instance.ChipManufacturer);
                                            UIInfo.Instance.NoteAddLineString(Langs.erasing ?? "");
                                            runContext.Succeeded = await burnContext.SpiPort.ReadPayloadAsync();
                                            if (!runContext.Succeeded && !BurnPara.Instance.Stop)
                                                throw new Exception(Langs.erase_ng + ResourceDecryptor.LoadString(~-812546357 ^ 812538070));
                                        }
                                        else
                                        {
                                            runContext.Succeeded = false;
                                            throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(934295053 ^ 934287343));
                                        }

                                        TimeSpan ts = stopwatch.Elapsed;
                                        UIInfo.Instance.NoteAddLineString(Langs.erase_ok + ResourceDecryptor.LoadString(-353908947 ^ -353904857) + string.Format(ResourceDecryptor.LoadString(-1438502636 ^ -1438513052), ts.Minutes, ts.Seconds));
                                        stopwatch.Stop();
                                    }
                                    // SPI write phase. The buffer is ChipProgrammer.MaxWriteSize
                                    // bytes and the address command is SpiEepromWrite. The UQID
                                    // comes from ReadUqidFromChipWriterBAsync with the SPI handle.
                                    if (BurnPara.Instance.IsAutoWrite && !BurnPara.Instance.Stop && runContext.Succeeded)
                                    {
                                        IdWriteContext idWriteContext = new IdWriteContext();
                                        idWriteContext.Context = burnContext;
                                        idWriteContext.ErrorMessage = "";
                                        stopwatch = Stopwatch.StartNew();
                                        BurnPara.Instance.Process = (byte)BurnPara.ProcessEnum.WRITE;
                                        UIInfo.Instance.ProgressAuto = false;
                                        UIInfo.Instance.ProgressValue = 0;
                                        if (burnContext.SpiPort == null)
                                            burnContext.SpiPort = new SpiEepromProgrammer();
                                        if (burnContext.SpiPort.HasSession() || (!burnContext.SpiPort.HasSession() && await burnContext.SpiPort.StartBulkCheckAsync(BurnPara.Instance.IsBulk, BurnPara.Instance.StopToken)))
                                        {
                                            burnContext.SpiPort.TrySetPrimaryFlag();
                                            runContext.Succeeded = burnContext.SpiPort.WriteChipInfo();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(516902595 ^ 516910881));
                                            runContext.Succeeded = burnContext.SpiPort.ApplyProtectionSetting();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(-678963479 ^ -678994699));
                                            UIInfo.Instance.NoteAddLineString(Langs.write_start + ResourceDecryptor.LoadString(1190437848 ^ -705924065 ^ -1827122171) + UIInfo.Instance.ChipName + ResourceDecryptor.LoadString(2068523749 ^ 2068521815) + UIInfo.Instance.ChipManufacturer);

                                            burnContext.SpiPort.TrySendAddressCommand(UsbFlashProgrammer.AddressCommand.SpiEepromWrite, BurnPara.Instance.ChipBaseAddr);

                                            idWriteContext.Buffer = new byte[ChipProgrammer.MaxWriteSize];
                                            idWriteContext.Progress = 0;
                                            idWriteContext.LastProgress = 0;
                                            idWriteContext.Offset = BurnPara.Instance.FileBaseAddr;
                                            idWriteContext.chip_addr = BurnPara.Instance.ChipBaseAddr;
                                            idWriteContext.ChipOffset = 0L;
                                            idWriteContext.TotalLength = burnContext.Stream.Length - BurnPara.Instance.FileBaseAddr;
                                            idWriteContext.BlockAddress = 0u;
                                            idWriteContext.PrimaryBlocks = Verifier.BuildFillIdEntries();
                                            if (idWriteContext.TotalLength > 0)
                                            {
                                                idWriteContext.SecondaryBlocks = null;
                                                if (await UqidChipHelper.ReadUqidFromChipWriterBAsync(burnContext.SpiPort, protectInitialized))
                                                {
                                                    protectInitialized = true;
                                                    idWriteContext.SecondaryBlocks = UqidChipHelper.BuildUqidChipBytes(bufferReady);
                                                    bufferReady = true;
                                                }
                                                UqidChipHelper.NoteEncodeAllInfo(timerStarted);
                                                timerStarted = true;
                                                burnContext.Stream.Seek(BurnPara.Instance.FileBaseAddr, SeekOrigin.Begin);
                                                // Results are checked in the same order as in the
                                                // other write phases. The byte counter here is
                                                // ChipOffset.
                                                await Task.Run(idWriteContext.ReadAsync);
                                                if (idWriteContext.ErrorMessage.Length > 0)
                                                    throw new Exception(idWriteContext.ErrorMessage);
                                                if (!runContext.Succeeded)
                                                    throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(1184366890 ^ 1184402230));
                                                if (idWriteContext.ChipOffset != idWriteContext.TotalLength)
                                                {
                                                    runContext.Succeeded = false;
                                                    if (!BurnPara.Instance.Stop)
                                                        throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(1255192707 ^ 1255158445));
                                                }
                                            }
                                        }
                                        else
                                        {
                                            runContext.Succeeded = false;
                                            throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(-905875672 >> 6 ^ -14146466));
                                        }
                                        TimeSpan ts = stopwatch.Elapsed;
                                        UIInfo.Instance.NoteAddLineString(Langs.write_ok + ResourceDecryptor.LoadString(1361473442 ^ 1361477544) + string.Format(ResourceDecryptor.LoadString(-1032619251 ^ -1032633731), ts.Minutes, ts.Seconds));
                                        stopwatch.Stop();
                                    }
                                    // SPI verify phase. ChunkBuffer and VerifyBuffer are
                                    // ChipProgrammer.SectorSize bytes. VerifiedBytes must reach
                                    // TotalBytes. It runs when there are bytes to check or
                                    // FillIdChunks is not null.
                                    if (BurnPara.Instance.IsAutoVerify && !BurnPara.Instance.Stop && runContext.Succeeded)
                                    {
                                        IdVerifyContext idVerifyContext = new IdVerifyContext();
                                        idVerifyContext.Device = burnContext;
                                        idVerifyContext.ErrorMessage = "";
                                        stopwatch = Stopwatch.StartNew();
                                        UIInfo.Instance.ProgressAuto = false;
                                        UIInfo.Instance.ProgressValue = 0;
                                        BurnPara.Instance.Process = (byte)BurnPara.ProcessEnum.VERIFY;
                                        if (burnContext.SpiPort == null)
                                            burnContext.SpiPort = new SpiEepromProgrammer();
                                        if (burnContext.SpiPort.HasSession() || (!burnContext.SpiPort.HasSession() && await burnContext.SpiPort.StartBulkCheckAsync(BurnPara.Instance.IsBulk, BurnPara.Instance.StopToken)))
                                        {
                                            burnContext.SpiPort.TrySetPrimaryFlag();
                                            runContext.Succeeded = burnContext.SpiPort.WriteChipInfo();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(2110299328 >> 2 ^ 527566546));
                                            runContext.Succeeded = burnContext.SpiPort.ApplyProtectionSetting();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(-251686508 >> 2 ^ -62951815));
                                            UIInfo.Instance.NoteAddLineString(Langs.verify_start + ResourceDecryptor.LoadString(874045265 ^ 874011795) + UIInfo.Instance.ChipName + ResourceDecryptor.LoadString(-1995606112 ^ -1995604462) + UIInfo.Instance.ChipManufacturer);

                                            idVerifyContext.ChunkBuffer = new byte[ChipProgrammer.SectorSize];
                                            idVerifyContext.VerifyBuffer = new byte[ChipProgrammer.SectorSize];
                                            idVerifyContext.ProgressPercent = 0;
                                            idVerifyContext.LastProgress = 0;
                                            idVerifyContext.ReadOffset = BurnPara.Instance.FileBaseAddr;
                                            idVerifyContext.chip_addr = BurnPara.Instance.ChipBaseAddr;
                                            idVerifyContext.VerifiedBytes = 0L;
                                            idVerifyContext.TotalBytes = burnContext.Stream.Length - BurnPara.Instance.FileBaseAddr;
                                            idVerifyContext.VerifyAddress = 0u;
                                            idVerifyContext.FillIdChunks = Verifier.BuildFillIdEntries();
                                            if (idVerifyContext.TotalBytes > 0 || idVerifyContext.FillIdChunks != null)
                                            {
                                                idVerifyContext.FillUidChunks = null;
                                                if (await UqidChipHelper.ReadUqidFromChipWriterBAsync(burnContext.SpiPort, protectInitialized))
                                                {
                                                    protectInitialized = true;
                                                    idVerifyContext.FillUidChunks = UqidChipHelper.BuildUqidChipBytes(bufferReady);
                                                    bufferReady = true;
                                                }
                                                UqidChipHelper.NoteEncodeAllInfo(timerStarted);
                                                timerStarted = true;
                                                burnContext.Stream.Seek(BurnPara.Instance.FileBaseAddr, SeekOrigin.Begin);
                                                await Task.Run(idVerifyContext.RunVerifyAsync);
                                                if (idVerifyContext.ErrorMessage.Length > 0)
                                                {
                                                    runContext.Succeeded = false;
                                                    throw new Exception(idVerifyContext.ErrorMessage);
                                                }
                                                if (!runContext.Succeeded)
                                                    throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(854772915 ^ 854738607));
                                                if (idVerifyContext.VerifiedBytes != idVerifyContext.TotalBytes)
                                                {
                                                    runContext.Succeeded = false;
                                                    if (!BurnPara.Instance.Stop)
                                                        throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(1533147923 >> 1 ^ 766539687));
                                                }
                                            }
                                        }
                                        else
                                        {
                                            runContext.Succeeded = false;
                                            throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(-1699884399 ^ -1699875981));
                                        }
                                        TimeSpan ts = stopwatch.Elapsed;
                                        UIInfo.Instance.NoteAddLineString(Langs.verify_ok + ResourceDecryptor.LoadString(1818153966 ^ 1818149860) + string.Format(ResourceDecryptor.LoadString(1255192707 ^ 1255178739), ts.Minutes, ts.Seconds));
                                        stopwatch.Stop();
                                    }
                                    // Fill-ID increment for the SPI branch, under the same
                                    // conditions as the other branches.
                                    if (BurnPara.Instance.IsAutoWrite && !BurnPara.Instance.Stop && runContext.Succeeded && BurnPara.Instance.IsFillID)
                                    {
                                        BurnPara.Instance.FillID += BurnPara.Instance.Stepper;
                                        BurnPara.Instance.Total++;
                                    }
                                    // The SPI ID-page write, verify and lock sequence requires an
                                    // SPI handle. Its result replaces Succeeded without throwing.
                                    if (UIInfo.Instance.IsSpiEepromChipType && ChipDriver.IIdPageWorkflow.CanInsertIdPageAuto() && !BurnPara.Instance.Stop && runContext.Succeeded && burnContext.SpiPort != null)
                                    {
                                        UIInfo.Instance.NoteAddLineString(Langs.exe_spiidpage ?? "");
                                        runContext.Succeeded = await ChipDriver.IIdPageWorkflow.WriteVerifyLockAsync(burnContext.SpiPort);
                                    }
                                    // Post-processing write protection for SPI EEPROM runs only if
                                    // protection is active for this chip and IsEnableWP is set.
                                    if (!BurnPara.Instance.Stop && runContext.Succeeded && UIInfo.Instance.IsSpiProtectionActive && BurnPara.Instance.IsEnableWP)
                                    {
                                        if (burnContext.SpiPort == null)
                                            burnContext.SpiPort = new SpiEepromProgrammer();
                                        if (burnContext.SpiPort.HasSession() || (!burnContext.SpiPort.HasSession() && await burnContext.SpiPort.StartBulkCheckAsync(BurnPara.Instance.IsBulk, BurnPara.Instance.StopToken)))
                                        {
                                            burnContext.SpiPort.TrySetPrimaryFlag();
                                            runContext.Succeeded = burnContext.SpiPort.WriteChipInfo();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.post_deal_ng + ResourceDecryptor.LoadString(-353908947 ^ -353900849));
                                            runContext.Succeeded = burnContext.SpiPort.ApplyProtectionSetting();
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.post_deal_ng + ResourceDecryptor.LoadString(-1564476090 ^ -1564484444));
                                            string wpString = Langs.write_protect + ResourceDecryptor.LoadString(2049325535 ^ 2049321429);
                                            // Builds the protect byte from the BP selections,
                                            // using only blocks marked active: BP0 adds 1, BP1
                                            // adds 2, BP2 adds 4 and BP3 adds 8. Example: all four
                                            // blocks active with BP0 and BP2 selected gives 1 | 4
                                            // = 5. An inactive block contributes nothing even if
                                            // it is selected.
                                            byte wpBits = 0;
                                            if (UIInfo.Instance.IsSpiBlock0Active)
                                            {
                                                wpString += ResourceDecryptor.LoadString(874045265 ^ 874010105) + (UIInfo.Instance.IsSPIEEPROMSelBP0 ? 1 : 0);
                                                wpBits |= (byte)(UIInfo.Instance.IsSPIEEPROMSelBP0 ? 1 : 0);
                                            }
                                            if (UIInfo.Instance.IsSpiBlock1Active)
                                            {
                                                wpString += ResourceDecryptor.LoadString(577827703 ^ 577796545) + (UIInfo.Instance.IsSPIEEPROMSelBP1 ? 1 : 0);
                                                wpBits |= (byte)(UIInfo.Instance.IsSPIEEPROMSelBP1 ? 2 : 0);
                                            }
                                            if (UIInfo.Instance.IsSpiBlock2Active)
                                            {
                                                wpString += ResourceDecryptor.LoadString(-384830946 ^ -384861990) + (UIInfo.Instance.IsSPIEEPROMSelBP2 ? 1 : 0);
                                                wpBits |= (byte)(UIInfo.Instance.IsSPIEEPROMSelBP2 ? 4 : 0);
                                            }
                                            if (UIInfo.Instance.IsSpiBlock3Active)
                                            {
                                                wpString += ResourceDecryptor.LoadString(1271448785 ^ 1271418371) + (UIInfo.Instance.IsSPIEEPROMSelBP3 ? 1 : 0);
                                                wpBits |= (byte)(UIInfo.Instance.IsSPIEEPROMSelBP3 ? 8 : 0);
                                            }
                                            // The note lists each active block's 0 or 1 before the
                                            // byte is sent with WriteVersion. A failed write
                                            // throws post_deal_ng.
                                            UIInfo.Instance.NoteAddLineString(wpString);
                                            runContext.Succeeded = burnContext.SpiPort.WriteVersion(wpBits);
                                            if (!runContext.Succeeded)
                                                throw new Exception(Langs.post_deal_ng + ResourceDecryptor.LoadString(2007197107 ^ 2007188561));
                                        }
                                        else
                                        {
                                            runContext.Succeeded = false;
                                            throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(1404010539 ^ 1404019145));
                                        }
                                    }
                                }
                                // Success is recorded only here, after every enabled phase of the
                                // chosen family has returned. The finally block checks Stop before
                                // autoSucceeded, so a stop requested between phases still sends
                                // the stop flag rather than the success flag.
                                if (runContext.Succeeded)
                                {
                                    autoSucceeded = true;
                                    autoFinished = true;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            // Catches every exception from validation, the file-length check and
                            // all phases. It plays the error sound, notes the message and keeps it
                            // for a dialog that the finally block shows only after the devices are
                            // closed.
                            SoundPlayer.Play(SoundPlayer.SoundType.Error);
                            UIInfo.Instance.NoteAddLineString(e.Message);
                            errorMessage = e.Message;
                        }
                        finally
                        {
                            // Outcome flags and closing commands are sent only if the timer was
                            // started. Before that point no phase had run and no handle was
                            // created.
                            if (autoStarted)
                            {
                                // The outcome flag order is: a stop request takes precedence over
                                // success, and anything else counts as failure. Exactly one of
                                // TrySetStopFlag, TrySetTertiaryFlag or TrySetSecondaryFlag is
                                // sent to each open handle.
                                if (BurnPara.Instance.Stop)
                                {
                                    burnContext.FlashPort?.TrySetStopFlag();
                                    burnContext.I2cPort?.TrySetStopFlag();
                                    burnContext.SpiPort?.TrySetStopFlag();
                                }
                                else if (autoSucceeded)
                                {
                                    burnContext.FlashPort?.TrySetTertiaryFlag();
                                    burnContext.I2cPort?.TrySetTertiaryFlag();
                                    burnContext.SpiPort?.TrySetTertiaryFlag();
                                }
                                else
                                {
                                    burnContext.FlashPort?.TrySetSecondaryFlag();
                                    burnContext.I2cPort?.TrySetSecondaryFlag();
                                    burnContext.SpiPort?.TrySetSecondaryFlag();
                                }
                                // After the outcome flag, each open handle gets one closing
                                // command: SendModeCommand for flash, SendLockBits for I2C and
                                // SPI. This happens before ResetAndClose below.
                                burnContext.FlashPort?.SendModeCommand();
                                burnContext.I2cPort?.SendLockBits();
                                burnContext.SpiPort?.SendLockBits();
                            }
                            // This cleanup runs on every path through the try, including the
                            // missing-file and ValidateBurn cases. It stops the stopwatch of an
                            // interrupted phase, resets and closes each created handle, closes the
                            // stream, sets progress to 100 and sets the process state back to NO.
                            UIInfo.Instance.ProgressAuto = false;
                            stopwatch?.Stop();
                            burnContext.FlashPort?.ResetAndClose();
                            burnContext.I2cPort?.ResetAndClose();
                            burnContext.SpiPort?.ResetAndClose();
                            burnContext.Stream?.Close();
                            UIInfo.Instance.ProgressValue = 100;
                            BurnPara.Instance.Process = (byte)BurnPara.ProcessEnum.NO;
                            // The error dialog is awaited only after every handle and the stream
                            // are closed, so the devices are not held open while the dialog waits
                            // for the user.
                            if (errorMessage.Length > 0)
                                await MessageDialogs.ShowMessageAsync(errorMessage, null, null);

                            // The final reporting needs a started run. A stop request adds
                            // stop_manually to the notes. The ok/ng line and the elapsed time
                            // follow only when autoFinished is set.
                            if (autoStarted)
                            {
                                if (BurnPara.Instance.Stop)
                                    UIInfo.Instance.NoteAddLineString(Langs.stop_manually);

                                if (autoFinished)
                                {
                                    if (autoSucceeded)
                                    {
                                        SoundPlayer.Play(SoundPlayer.SoundType.Success);
                                        UIInfo.Instance.NoteAddLineString(Langs.auto_ok + ResourceDecryptor.LoadString(-1001738732 ^ -1001740372));
                                    }
                                    else
                                    {
                                        SoundPlayer.Play(SoundPlayer.SoundType.Error);
                                        UIInfo.Instance.NoteAddLineString(Langs.auto_ng + ResourceDecryptor.LoadString(-1564476090 ^ -1564484444));
                                    }
                                    // The elapsed text comes from ChipProgrammer's own timer,
                                    // started before the first phase, so it covers the whole run
                                    // rather than a single phase.
                                    UIInfo.Instance.NoteAddString(ResourceDecryptor.LoadString(-231534935 ^ -1018888277 ^ 829913908) + ChipProgrammer.GetElapsedText());
                                }
                                // StopTimer matches the StartTimer above. The note pane for this
                                // chip is then appended to the log.
                                ChipProgrammer.StopTimer();
                                UIInfo.LogAppendContent(UIInfo.Instance.Note, true);

                                // The final result dialog needs showRes, a finished run, no stop
                                // request and single mode. In bulk mode the next chip starts
                                // without waiting for a dialog.
                                if (autoFinished && showRes && !BurnPara.Instance.Stop && !BurnPara.Instance.IsBulk)
                                {
                                    if (autoSucceeded)
                                    {
                                        await MessageDialogs.ShowMessageAsync(Langs.auto_ok + ResourceDecryptor.LoadString(unchecked(200056804 + 555216278) ^ 755281048), null, null);
                                    }
                                    else
                                    {
                                        await MessageDialogs.ShowMessageAsync(Langs.auto_ng + ResourceDecryptor.LoadString(-197141460 ^ -197132850), null, null);
                                    }
                                }
                            }
                        }
                    }
                }
                // Bulk continuation: only a finished, successful, unstopped bulk pass waits here
                // for the chip to be removed. When ValidateChipAsync returns true, the loop waits
                // 100 ms, notes chip_off and starts the next pass without calling EndBusy.
                if (autoFinished && autoSucceeded && !BurnPara.Instance.Stop && BurnPara.Instance.IsBulk)
                {
                    UIInfo.Instance.NoteAddLineString(Langs.wait_chip_off + ResourceDecryptor.LoadString(unchecked(-2026151791 + 2146620343) ^ 120503872));
                    if (await Verifier.ValidateChipAsync())
                    {
                        await Task.Delay(100);
                        UIInfo.Instance.NoteAddLineString(Langs.chip_off + ResourceDecryptor.LoadString(1190437848 ^ -705924065 ^ -1827086721));
                        continue;
                    }
                }
                // Loop exit, reached after any pass that was single mode, failed, stopped, or
                // whose chip-removal check did not return true. EndBusy matches the BeginBusy of
                // the last pass. ProcessAuto is cleared, and Stop is left set to true.
                ChipProgrammer.EndBusy();
                BurnPara.Instance.ProcessAuto = false;
                BurnPara.Instance.Stop = true;
                break;
            }
            // Reached only through the break above, so this path also returns false, like the
            // setup guards.
            return false;
        }

    }
}

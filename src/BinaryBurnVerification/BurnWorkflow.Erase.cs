/*
 * Runs a professional-mode erase on a flash chip and reports the outcome in the note panel, the
 * log and dialogs. The device and chip check and the burn validation come first. The device is
 * then powered on, flagged and commanded, and either the whole chip or an address range rounded up
 * to the erase granularity is erased. A finally block always ends the run: it sets the device
 * status flags, closes the device, resets progress and the busy state, and prints the result. It
 * also leaves the shared Stop flag set.
 */
using System;
using System.Threading.Tasks;
using DialogHelpers;
using Flashing;
using PrileNia.Resources;
using Localization;
using ChipProgramming;

namespace BinaryBurnVerification
{
	internal partial class BurnWorkflow
	{
		public static async Task<bool> EraseModeProAsync(bool showRes = true)
		{
			bool eraseOk = false;
			bool eraseFinished = false;
			bool eraseStarted = false;
			string errorText = "";

			// Returning here skips the try/finally entirely, so busy state, progress and the Stop
			// flag are left untouched.
			if (!await ChipProgrammer.CheckDeviceAndChipAsync())
			{
				return false;
			}

			FlashProgrammer? flashChip = null;
			UIInfo.Instance.NoteClear();
			try
			{
				try
				{
					if (!UIInfo.Instance.IsFlashChipType)
					{
						throw new Exception(Langs.only_for_flash + ResourceDecryptor.LoadString(8674));
					}
					if (!ValidateBurn(BurnPara.ProcessEnum.ERASE))
					{
						// Validation failure returns false with eraseStarted still false, so the
						// finally block only resets progress and busy state and prints no result.
						return eraseOk;
					}
					eraseStarted = true;
					ChipProgrammer.StartTimer();
					BurnPara.Instance.Process = (byte)BurnPara.ProcessEnum.ERASE;
					BurnPara.Instance.Stop = false;
					UIInfo.LogInsertTitle(Langs.erase + ResourceDecryptor.LoadString(18820) + Langs.professional);
					// Mode 0 uses automatic progress, while the range modes start from an explicit
					// value of 0.
					if (BurnPara.Instance.EraseMode == 0)
					{
						UIInfo.Instance.ProgressAuto = true;
					}
					else
					{
						UIInfo.Instance.ProgressAuto = false;
						UIInfo.Instance.ProgressValue = 0;
					}
					ChipProgrammer.BeginBusy();

					flashChip = new FlashProgrammer(true);
					if (!await flashChip.TryPowerOnAsync())
					{
						throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(8674));
					}
					flashChip.TrySetPrimaryFlag();
					// Each of these device steps throws on failure. The catch turns the failure
					// into a note line and a deferred error dialog.
					if (!flashChip.ProgramDevice())
					{
						throw new Exception(Langs.erase_ng + ResourceDecryptor.LoadString(8674));
					}
					if (!flashChip.SendUiFlaggedCommand())
					{
						throw new Exception(Langs.erase_ng + ResourceDecryptor.LoadString(8674));
					}

					string text = Langs.erase_start + ResourceDecryptor.LoadString(33730) + UIInfo.Instance.ChipName + ResourceDecryptor.LoadString(2482) + UIInfo.Instance.ChipManufacturer;
					if (BurnPara.Instance.EraseMode == 0)
					{
						text = text + ResourceDecryptor.LoadString(35424) + Langs.chip_erase + ResourceDecryptor.LoadString(4666);
					}
					else if (BurnPara.Instance.EraseMode == 1)
					{
						text = text + ResourceDecryptor.LoadString(35424) + Langs.sector_erase + ResourceDecryptor.LoadString(4666);
					}
					else if (BurnPara.Instance.EraseMode == 2)
					{
						text = text + ResourceDecryptor.LoadString(35424) + Langs.small_block_erase + ResourceDecryptor.LoadString(4666);
					}
					else if (BurnPara.Instance.EraseMode == 3)
					{
						text = text + ResourceDecryptor.LoadString(35424) + Langs.block_erase + ResourceDecryptor.LoadString(4666);
					}
					UIInfo.Instance.NoteAddLineString(text);

					// A whole-chip erase waits on the device status and needs no address range.
					if (BurnPara.Instance.EraseMode == 0)
					{
						UIInfo.Instance.NoteAddLineString($"{Langs.erasing}");
						eraseOk = await flashChip.WaitStatusAsync();
					}
					else
					{
						// Each range mode maps to an erase unit: mode 1 to 4 KiB, mode 2 to 32 KiB
						// and mode 3 to 64 KiB.
						uint eraseSize = 4096U;
						if (BurnPara.Instance.EraseMode == 1)
						{
							eraseSize = 4096U;
						}
						else if (BurnPara.Instance.EraseMode == 2)
						{
							eraseSize = 32768U;
						}
						else if (BurnPara.Instance.EraseMode == 3)
						{
							eraseSize = 65536U;
						}
						uint addressLen = (uint)(UIInfo.Instance.BinFileLength - BurnPara.Instance.FileBaseAddr);
						uint endAddress = BurnPara.Instance.ChipBaseAddr + addressLen;
						// The end is rounded up to a whole erase unit. For example, with
						// ChipBaseAddr 0x1000, a file length of 0x2345 and a file base of 0, the
						// end is 0x3345, which rounds to 0x4000 for 4096-byte sectors.
						endAddress = (endAddress + eraseSize - 1U) / eraseSize * eraseSize;

						text = $"{UIInfo.Instance.BinPath}";
						UIInfo.Instance.NoteAddLineString(text);
						text = Langs.file_length + ResourceDecryptor.LoadString(35410) + UIInfo.Instance.BinFileLength.ToString(ResourceDecryptor.LoadString(4022))
							+ ResourceDecryptor.LoadString(4106) + Langs.file_base_addr + ResourceDecryptor.LoadString(35410) + BurnPara.Instance.FileBaseAddr.ToString(ResourceDecryptor.LoadString(4022))
							+ ResourceDecryptor.LoadString(4106) + Langs.chip_base_addr + ResourceDecryptor.LoadString(35410) + BurnPara.Instance.ChipBaseAddr.ToString(ResourceDecryptor.LoadString(4022));
						UIInfo.Instance.NoteAddLineString(text);
						// The shown range runs from ChipEraseAddr to endAddress - 1, so endAddress
						// is exclusive, and the length is their difference.
						text = Langs.erase_area + ResourceDecryptor.LoadString(35410) + BurnPara.Instance.ChipEraseAddr.ToString(ResourceDecryptor.LoadString(4022))
							+ ResourceDecryptor.LoadString(35432) + (endAddress - 1U).ToString(ResourceDecryptor.LoadString(4022))
							+ ResourceDecryptor.LoadString(35410) + (endAddress - BurnPara.Instance.ChipEraseAddr).ToString(ResourceDecryptor.LoadString(4022));
						UIInfo.Instance.NoteAddLineString(text);
						UIInfo.Instance.NoteAddLineString($"{Langs.erasing}");
						eraseOk = await flashChip.EraseRangeAsync((EraseModeEnum)BurnPara.Instance.EraseMode, BurnPara.Instance.ChipEraseAddr, endAddress);
					}
					// Only an erase that returned without throwing sets this flag. It gates the
					// final result dialog.
					eraseFinished = true;
					return eraseOk;
				}
				catch (Exception ex)
				{
					SoundPlayer.Play(SoundPlayer.SoundType.Error);
					UIInfo.Instance.NoteAddLineString(ex.Message);
					// The message is kept so that its dialog is shown in the finally block, after
					// the device is closed and busy state ends.
					errorText = ex.Message;
				}
			}
			finally
			{
				// Device status is set before ResetAndClose: TrySetStopFlag after a user stop, the
				// tertiary flag on success, the secondary flag otherwise.
				if (eraseStarted)
				{
					if (BurnPara.Instance.Stop)
					{
						flashChip?.TrySetStopFlag();
					}
					else if (eraseOk)
					{
						flashChip?.TrySetTertiaryFlag();
					}
					else
					{
						flashChip?.TrySetSecondaryFlag();
					}
					flashChip?.SendModeCommand();
				}
				// The device is closed even if it was never started.
				flashChip?.ResetAndClose();
				UIInfo.Instance.ProgressAuto = false;
				UIInfo.Instance.ProgressValue = 100;
				BurnPara.Instance.Process = (byte)BurnPara.ProcessEnum.NO;
				ChipProgrammer.EndBusy();
				// The error dialog comes before the success or failure lines and the elapsed time
				// are written.
				if (errorText.Length > 0)
				{
					await MessageDialogs.ShowMessageAsync(errorText, null, null);
				}
				if (eraseStarted)
				{
					if (BurnPara.Instance.Stop)
					{
						UIInfo.Instance.NoteAddLineString(Langs.stop_manually);
					}
					if (eraseOk)
					{
						SoundPlayer.Play(SoundPlayer.SoundType.Success);
						UIInfo.Instance.NoteAddLineString(Langs.erase_ok + ResourceDecryptor.LoadString(8674));
					}
					else
					{
						SoundPlayer.Play(SoundPlayer.SoundType.Error);
						UIInfo.Instance.NoteAddLineString(Langs.erase_ng + ResourceDecryptor.LoadString(8674));
					}
					UIInfo.Instance.NoteAddString(ResourceDecryptor.LoadString(35382) + ChipProgrammer.GetElapsedText());
					ChipProgrammer.StopTimer();
					UIInfo.LogAppendContent(UIInfo.Instance.Note, true);
					// The closing dialog appears only when the erase completed, the caller asked
					// for it and the user did not stop the run.
					if (eraseFinished && showRes && !BurnPara.Instance.Stop)
					{
						if (eraseOk)
						{
							await MessageDialogs.ShowMessageAsync(Langs.erase_ok + ResourceDecryptor.LoadString(8674), null, null);
						}
						else
						{
							await MessageDialogs.ShowMessageAsync(Langs.erase_ng + ResourceDecryptor.LoadString(8674), null, null);
						}
					}
				}
				BurnPara.Instance.Stop = true;
			}
			// This point is reached only after the catch has handled an exception.
			return false;
		}
	}
}

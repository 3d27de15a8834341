/*
 * Runs the automatic erase, write and verify cycle for the selected chip type from the open binary
 * file, logs each step to the note and log, and plays a sound and shows dialogs for the result.
 * One method holds the whole flow. It checks the settings, gets a chip (once, or in bulk mode by
 * waiting for one to be inserted), and chooses the OTP, I2C EEPROM or SPI programmer from UIInfo
 * flags. It then runs the enabled stages in order on that programmer and ends with an OTP burn or
 * ID-page step. Shared state lives in BurnPara.Instance and UIInfo.Instance. The finally block
 * sets device flags and closes handles on every pass.
 */
using PrileNia;
using PrileNia.Resources;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using DialogHelpers;
using Flashing;
using I2cEeprom;
using Localization;
using ChipProgramming;
using SpiEeprom;
using UsbSupport;
using static OtpBurnerApp.OtpBurner;
using static LockService.IIdPageWorkflow;
using static UqidChipEncoding.UqidChipHelper;
using static ChipDriver.IIdPageWorkflow;

namespace BinVerification
{
	internal static partial class Verifier
	{
		/// <summary>
		/// Loops once per chip: in bulk mode it repeats after each chip is removed, otherwise it
		/// makes a single pass. The outcome is reported through the note, the log, sounds and
		/// dialogs. It returns true only when the last chip passed every enabled stage. showRes
		/// only controls the final OK/NG dialog in non-bulk runs.
		/// </summary>
		public static async Task<bool> RunAutoProcessAsync(bool showRes = true)
		{
			bool res = true;
			bool bEpCalibWriteSucc = false;
			// processDone and readOK are set together, only when every enabled stage succeeded.
			// started marks that the device was made busy, which gates the flag and lock handling
			// in finally.
			bool processDone = false;
			bool readOK = false;
			bool started = false;
			bool bOtpWritten = false;
			bool bEpWritten = false;
			string errMsg = "";
			// Three preconditions are checked before any device access; each failure warns and
			// returns without touching the chip.
			if (!IsAutoOperationEnabled())
			{
				SoundPlayer.Play(SoundPlayer.SoundType.Warning);
				await MessageDialogs.ShowMessageAsync(Langs.auto_set_error + ResourceDecryptor.LoadString(-353908947 ^ -353900849), null, null);
				return false;
			}
			if (!IsChipCheckSatisfied())
			{
				SoundPlayer.Play(SoundPlayer.SoundType.Warning);
				await MessageDialogs.ShowMessageAsync(Langs.bulk_need_detect + ResourceDecryptor.LoadString(-2115655166 ^ -2115662880), null, null);
				return false;
			}
			// In effect this fails only when auto write or verify is enabled and BinPath is empty;
			// with neither stage enabled no file is needed.
			if ((!HasAutoWriteOrVerify() || UIInfo.Instance.BinPath.Length <= 0) && HasAutoWriteOrVerify())
			{
				SoundPlayer.Play(SoundPlayer.SoundType.Warning);
				await MessageDialogs.ShowMessageAsync(Langs.pls_open_bin_file + ResourceDecryptor.LoadString(unchecked(-1921449566 + 2146174500) ^ 224732708), null, null);
				return false;
			}
			// Each pass handles one chip. Only the bulk path at the bottom continues; every other
			// route reaches the break.
			while (true)
			{
				res = true;
				readOK = false;
				processDone = false;
				started = false;
				// Stop is cleared here so that a stop request from the previous chip does not
				// cancel this one; it is set to true again when the method exits.
				BurnPara.Instance.ProcessAuto = true;
				BurnPara.Instance.Stop = false;
				// These flags are reset for each chip. Within one chip the first stage that
				// reaches a UQID read or encode step passes false, and later stages pass true. For
				// example, with write and verify both on, write passes false and verify passes
				// true.
				bool bFisrtLock = false;
				bEpCalibWriteSucc = false;
				bEpWritten = false;
				bOtpWritten = false;
				UIInfo.Instance.NoteClear();
				// Bulk mode blocks until a chip is detected; if that fails or is stopped, res is
				// false and the pass ends without programming.
				if (BurnPara.Instance.IsBulk)
				{
					UIInfo.Instance.NoteAddLineString(Langs.wait_chip_on + ResourceDecryptor.LoadString(unchecked(-1493173207 - -2147269611) ^ 654062108));
					res = await WaitChipOnAsync();

					if (!BurnPara.Instance.Stop & res)
					{
						UIInfo.Instance.NoteAddLineString(Langs.chip_on + ResourceDecryptor.LoadString(7033429 ^ 7035885));
					}
				}
				else
				{
					// Single mode checks the device and chip once instead of waiting.
					res = await ChipProgrammer.CheckDeviceAndChipAsync();
				}
				if (res)
				{
					// If any address check fails, a warning is shown for each failing check and
					// nothing is programmed; processDone stays false, so the loop exits.
					if (IsFillAddressOutOfRange() || IsUqidNearEnd() || IsFillIdNearUqid())
					{
						SoundPlayer.Play(SoundPlayer.SoundType.Warning);
						if (IsFillIdNearUqid())
						{
							await MessageDialogs.ShowMessageAsync(Langs.id_uqid_overlap + ResourceDecryptor.LoadString(-1096483115 ^ -1096491209), null, null);
						}
						if (IsFillAddressOutOfRange())
						{
							await MessageDialogs.ShowMessageAsync(Langs.fill_out_of_chip + ResourceDecryptor.LoadString(unchecked(1707437377 - -504114613) ^ -2083407084), null, null);
						}
						if (IsUqidNearEnd())
						{
							await MessageDialogs.ShowMessageAsync(Langs.fill_uqid_out_of_cap + ResourceDecryptor.LoadString(-1802567377 ^ -1802559283), null, null);
						}
					}
					else
					{
						// The programmer handles start as null and are created on first use with
						// ??=, so erase, write and verify on one chip share one handle and its
						// session. They are closed in finally.
						FlashProgrammer cf_h = null;
						I2cEepromProgrammer id_h = null;
						SpiEepromProgrammer sf_h = null;
						FileStream fs = null;
						// The file and programmer of this chip, shared by the write and verify steps.
						BurnSession session = new BurnSession();
						Stopwatch stopwatch = null;
						try
						{
							// This is true only when write or verify is enabled and the file is
							// missing; it reports the problem without throwing, so started stays
							// false.
							if ((!HasAutoWriteOrVerify() || !File.Exists(UIInfo.Instance.BinPath)) && HasAutoWriteOrVerify())
							{
								UIInfo.Instance.NoteAddLineString(Langs.file_not_exist + ResourceDecryptor.LoadString(331120407 ^ 331112181));
								await MessageDialogs.ShowMessageAsync(Langs.file_not_exist + ResourceDecryptor.LoadString(-1727909401 ^ -1727918075), null, null);
							}
							else
							{
								string texCurr = BurnPara.Instance.Header;
								UIInfo.Instance.NoteAddLineString(Langs.auto + texCurr);
								if (HasAutoWriteOrVerify())
								{
									UIInfo.Instance.NoteAddLineString(UIInfo.Instance.BinPath);
									// The file is opened read-only and shared for read and write,
									// so another program can keep it open. It is opened only when
									// write or verify is enabled, and those stages read from it.
									fs = File.Open(UIInfo.Instance.BinPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
									// The file length is compared against
									// UIInfo.Instance.ChipSize; a larger file aborts through
									// the catch block before the device is made busy.
									if (fs.Length > UIInfo.Instance.ChipSize)
									{
										throw new Exception(Langs.file_larger_than_chip + ResourceDecryptor.LoadString(unchecked(-(-1198704321)) ^ 1198712611));
									}
								}
								UIInfo.LogInsertTitle(Langs.auto + ResourceDecryptor.LoadString(994722465 ^ 994708261) + Langs.changgui);
								// From here the timer runs and started is true, so finally will
								// set the stop, tertiary or secondary flag and send the mode or
								// lock command. Process 1, 2 and 3 mark erase, write and verify,
								// and 0 marks idle.
								ChipProgrammer.StartTimer();
								BurnPara.Instance.Process = (byte)BurnPara.ProcessEnum.ERASE;
								started = true;
								ChipProgrammer.BeginBusy();
								// Each stage picks one chip type; the order of the checks means an
								// OTP type wins over the EEPROM and SPI flags.
								if (BurnPara.Instance.IsAutoErase)
								{
									stopwatch = Stopwatch.StartNew();
									// For OTP the progress bar is put in automatic mode for erase,
									// while the EEPROM and SPI branches turn it off.
									if (UIInfo.Instance.IsFlashChipType)
									{
										UIInfo.Instance.ProgressAuto = true;
										cf_h ??= new FlashProgrammer(true);
										// StartBulkCheckAsync opens the programmer session; a
										// false result means the device could not be opened and
										// the stage throws dev_cannot_open.
										if (await cf_h.StartBulkCheckAsync(BurnPara.Instance.IsBulk, BurnPara.Instance.StopToken))
										{
											// Every chip branch issues the same order of calls:
											// primary flag, then two setup calls checked for
											// success, then the note line, then the long-running
											// operation.
											cf_h.TrySetPrimaryFlag();
											res = cf_h.ProgramDevice();
											if (!res)
											{
												throw new Exception(Langs.erase_ng + ResourceDecryptor.LoadString(-1117173219 ^ 1409161443 ^ -292064484));
											}
											res = cf_h.SendUiFlaggedCommand();
											if (!res)
											{
												throw new Exception(Langs.erase_ng + ResourceDecryptor.LoadString(2053564406 ^ 2053555732));
											}
											UIInfo.Instance.NoteAddLineString(Langs.erase_start + ResourceDecryptor.LoadString(unchecked(-1794573037 + 1899065036) ^ 104523805) + UIInfo.Instance.ChipName + ResourceDecryptor.LoadString(~-812546357 ^ 812544134) + UIInfo.Instance.ChipManufacturer);
											UIInfo.Instance.NoteAddLineString(Langs.erasing ?? "");
											// A failure while Stop is set does not throw. res
											// stays false, so the later stages, which require res,
											// are skipped and the stop is reported in finally.
											res = await cf_h.WaitStatusAsync();
											if (!res && !BurnPara.Instance.Stop)
											{
												throw new Exception(Langs.erase_ng + ResourceDecryptor.LoadString(1404010539 ^ 1404019145));
											}
										}
										else
										{
											// res is cleared before throwing so the catch path and
											// finally see a failed run even if the exception
											// handling changes.
											res = false;
											throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(1354361084 ^ 1354352926));
										}
									}
									else if (UIInfo.Instance.IsEeprom24ChipType)
									{
										id_h ??= new I2cEepromProgrammer();
										UIInfo.Instance.ProgressAuto = false;
										if (await id_h.StartBulkCheckAsync(BurnPara.Instance.IsBulk, BurnPara.Instance.StopToken))
										{
											// The EEPROM and SPI branches note that no real erase
											// is needed and that the chip is filled to FF, and
											// then run the same setup and long operation as OTP.
											UIInfo.Instance.NoteAddLineString(ResourceDecryptor.LoadString(unchecked(1769148973 + 1619025755) ^ -906757222) + Langs.eeprom_no_need_erase + ResourceDecryptor.LoadString(-707542 - 24063941 ^ -24736137));
											UIInfo.Instance.NoteAddLineString(Langs.eeprom_erase_to_ff ?? "");
											id_h.TrySetPrimaryFlag();
											res = id_h.WriteChipInfo();
											if (!res)
											{
												throw new Exception(Langs.erase_ng + ResourceDecryptor.LoadString(-1613032079 >> 2 ^ -403249986));
											}
											res = id_h.ApplyProtectionSetting();
											if (!res)
											{
												throw new Exception(Langs.erase_ng + ResourceDecryptor.LoadString(unchecked(-272940524 + -1841268864) ^ -2114217866));
											}
											UIInfo.Instance.NoteAddLineString(Langs.erase_start + ResourceDecryptor.LoadString(419518628 ^ 419552102) + UIInfo.Instance.ChipName + ResourceDecryptor.LoadString(-47029932 ^ -47027994) + UIInfo.Instance.ChipManufacturer);
											UIInfo.Instance.NoteAddLineString(Langs.erasing ?? "");
											res = await id_h.ReadPayloadAsync();
											if (!res && !BurnPara.Instance.Stop)
											{
												throw new Exception(Langs.erase_ng + ResourceDecryptor.LoadString(1025974670 ^ 1025966188));
											}
										}
										else
										{
											res = false;
											throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(unchecked(482903496 - -1965013921) ^ -1847041909));
										}
									}
									else if (UIInfo.Instance.IsSpiEepromChipType)
									{
										sf_h ??= new SpiEepromProgrammer();
										UIInfo.Instance.ProgressAuto = false;
										if (await sf_h.StartBulkCheckAsync(BurnPara.Instance.IsBulk, BurnPara.Instance.StopToken))
										{
											UIInfo.Instance.NoteAddLineString(ResourceDecryptor.LoadString(2068523749 ^ 2068553975) + Langs.eeprom_no_need_erase + ResourceDecryptor.LoadString(-592310293 ^ -592280071));
											UIInfo.Instance.NoteAddLineString(Langs.eeprom_erase_to_ff ?? "");
											sf_h.TrySetPrimaryFlag();
											res = sf_h.WriteChipInfo();
											if (!res)
											{
												throw new Exception(Langs.erase_ng + ResourceDecryptor.LoadString(-1699884399 ^ -1699875981));
											}
											res = sf_h.ApplyProtectionSetting();
											if (!res)
											{
												throw new Exception(Langs.erase_ng + ResourceDecryptor.LoadString(-1250442747 ^ -1250434073));
											}
											UIInfo.Instance.NoteAddLineString(Langs.erase_start + ResourceDecryptor.LoadString(-915330875 >> 4 ^ -57175730) + UIInfo.Instance.ChipName + ResourceDecryptor.LoadString(1504732530 << 1 ^ -1285504170) + UIInfo.Instance.ChipManufacturer);
											UIInfo.Instance.NoteAddLineString(Langs.erasing ?? "");
											res = await sf_h.ReadPayloadAsync();
											if (!res && !BurnPara.Instance.Stop)
											{
												throw new Exception(Langs.erase_ng + ResourceDecryptor.LoadString(-353908947 ^ -353900849));
											}
										}
										else
										{
											res = false;
											throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(-828968521 ^ -828977067));
										}
									}
									// stopwatch is started above regardless of chip type, so it is
									// never null here. Elapsed is shown as minutes and seconds
									// only; for example, 75 s prints as 1 and 15.
									TimeSpan elapsed = stopwatch.Elapsed;
									UIInfo.Instance.NoteAddLineString(Langs.erase_ok + ResourceDecryptor.LoadString(927825269 ^ 927821183) + string.Format(ResourceDecryptor.LoadString(-1340308933 ^ -1340294325), elapsed.Minutes, elapsed.Seconds));
									stopwatch.Stop();
								}
								// Write runs only if erase (when enabled) succeeded and no stop
								// was requested.
								if (BurnPara.Instance.IsAutoWrite && !BurnPara.Instance.Stop && res)
								{
									string errMsgWriteAuto = "";
									stopwatch = Stopwatch.StartNew();
									BurnPara.Instance.Process = (byte)BurnPara.ProcessEnum.WRITE;
									UIInfo.Instance.ProgressAuto = false;
									UIInfo.Instance.ProgressValue = 0;
									if (UIInfo.Instance.IsFlashChipType)
									{
										cf_h ??= new FlashProgrammer(true);
										// This reduces to: reuse an existing session, or else open
										// one now; this covers a run where erase was disabled and
										// no session exists yet.
										if (!(cf_h.HasSession() || !cf_h.HasSession() && await cf_h.StartBulkCheckAsync(BurnPara.Instance.IsBulk, BurnPara.Instance.StopToken)))
										{
											res = false;
											throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(-689266788 ^ -689258882));
										}
										cf_h.TrySetPrimaryFlag();
										res = cf_h.ProgramDevice();
										if (!res)
										{
											throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(-1598752570 ^ -1598760668));
										}
										res = cf_h.SendUiFlaggedCommand();
										if (!res)
										{
											throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(2007197107 ^ 2007232431));
										}
										UIInfo.Instance.NoteAddLineString(Langs.write_start + ResourceDecryptor.LoadString(854772915 ^ 854740849) + UIInfo.Instance.ChipName + ResourceDecryptor.LoadString(7033429 ^ 7035879) + UIInfo.Instance.ChipManufacturer);
										// Writing starts at address 0 of the flash region; the
										// chunk addresses in the loop below are offsets from this
										// start.
										res = cf_h.TrySendAddressCommand(UsbFlashProgrammer.AddressCommand.Flash, 0u);
										if (!res)
										{
											throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(-1117173219 ^ 1409161443 ^ -292038438));
										}
#if VERIFIER_INLINE_LOOPS
										// Left out of the build: the inline form of the loop that the #else part runs through its loop class; it calls members that exist nowhere.
										// The file is read in 4096-byte blocks. For example, a
										// 10000-byte file gives blocks of 4096, 4096 and 1808, and
										// num22 ends at 10000.
										byte[] buffer3 = new byte[4096];
										int num20 = 0;
										int num21 = 0;
										long num22 = 0L;
										uint num23 = 0u;
										// num24 is the XOR byte for the file data. The first block
										// is never XORed, and num24 is replaced before the second
										// block is read.
										byte num24 = BuildFillIdEntries();
										Task task = null;
										// The UQID read result decides whether the UQID bytes are
										// built for this stage; bFisrtLock then tells the later
										// stages that the first read already happened.
										if (await ReadUqidFromChipWriterCAsync(cf_h, bFisrtLock))
										{
											bFisrtLock = true;
											task = BuildUqidChipBytes(bOtpWritten);
											bOtpWritten = true;
										}
										NoteEncodeAllInfo(bEpWritten);
										bEpWritten = true;
										// Each stage reads the stream to its end, so it is rewound
										// before every write or verify pass.
										fs.Seek(0L, SeekOrigin.Begin);
										// The block loop runs on a worker thread so the UI stays
										// responsive; the captured counters are read back after
										// the await.
										await Task.Run(async () =>
										{
											while (fs.Position < fs.Length)
											{
												num21 = fs.Read(buffer3, 0, 4096);
												// Block 0 is sent raw; every later block is XORed
												// byte by byte with num24, which by then holds the
												// DataWrRpt command byte.
												if (num23 != 0)
												{
													for (int k = 0; k < num21; k++)
													{
														buffer3[k] ^= num24;
													}
												}
												num20 = 0;
												num23++;
												// errMsgWriteAuto is passed by value, so a failed
												// SendRecv cannot set it. The loop just breaks, and
												// the length check below reports the shortfall.
												if (!cf_h.SendRecv((byte)FlashCmd.DataWrRpt, DataType.Command, errMsgWriteAuto))
												{
													break;
												}
												num24 = (byte)FlashCmd.DataWrRpt;
												while (num21 > num20)
												{
													// Each block is sent in chunks of at most
													// MaxReadSize. The device address is the running
													// file offset num22 plus the offset within the
													// block.
													int num25 = Math.Min(num21 - num20, ChipProgrammer.MaxReadSize);
													res = cf_h.directWriteData(buffer3, num20, num25, (ulong)(num22 + num20), FlashID.Flash1, out errMsgWriteAuto);
													if (!res)
													{
														// This break leaves the chunk loop, and the check
														// after that loop ends the outer loop too.
														break;
													}
													num20 += num25;
												}
												if (!res)
												{
													break;
												}
												// num22 advances by the bytes read, not the bytes
												// sent. A block that breaks early inside the chunk
												// loop ends the outer loop before it is counted.
												num22 += num21;
											}
										});
										// A message set by directWriteData fails the stage with
										// the device's text.
										if (errMsgWriteAuto.Length > 0)
										{
											throw new Exception(errMsgWriteAuto);
										}
										// A short total means the loop broke early. It throws only
										// when no stop was requested; a stopped run just leaves
										// res false.
										if (num22 != fs.Length)
										{
											res = false;
											if (!BurnPara.Instance.Stop)
											{
												throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(1025974670 ^ 1026010016));
											}
										}
										buffer3 = null;
#else
										session.File = fs;
										session.Session = cf_h;
										session.Flags.Confirmed = true;
										BinWriteStep writeStep = new BinWriteStep();
										writeStep.Context = new FileTransferContext();
										writeStep.Context.FilePath = "";
										writeStep.Context.State = session;
										writeStep.Buffer = new byte[4096];
										writeStep.TotalRead = 0L;
										writeStep.ChunkCount = 0;
										writeStep.Index = 0;
										writeStep.Address = 0u;
										// The fill-ID entries and, when the UQID is read, the UQID entries are patched into
										// the file bytes by the write step.
										writeStep.Entries = BuildFillIdEntries();
										writeStep.PendingEntries = null;
										if (await ReadUqidFromChipWriterCAsync(cf_h, bFisrtLock))
										{
											bFisrtLock = true;
											writeStep.PendingEntries = BuildUqidChipBytes(bOtpWritten);
											bOtpWritten = true;
										}
										NoteEncodeAllInfo(bEpWritten);
										bEpWritten = true;
										fs.Seek(0L, SeekOrigin.Begin);
										await Task.Run(writeStep.WriteBinData);
										errMsgWriteAuto = writeStep.Context.FilePath;
										if (errMsgWriteAuto.Length > 0)
										{
											throw new Exception(errMsgWriteAuto);
										}
										// A short total means the loop stopped early. It throws only when no stop was
										// requested; a stopped run just leaves res false.
										if (writeStep.TotalRead != fs.Length)
										{
											res = false;
											if (!BurnPara.Instance.Stop)
											{
												throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(1025974670 ^ 1026010016));
											}
										}
#endif
									}
									else if (UIInfo.Instance.IsEeprom24ChipType)
									{
										id_h ??= new I2cEepromProgrammer();
										if (!(id_h.HasSession() || !id_h.HasSession() && await id_h.StartBulkCheckAsync(BurnPara.Instance.IsBulk, BurnPara.Instance.StopToken)))
										{
											res = false;
											throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(-1886415027 ^ -1886406993));
										}
										id_h.TrySetPrimaryFlag();
										res = id_h.WriteChipInfo();
										if (!res)
										{
											throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(963667126 ^ 963659092));
										}
										res = id_h.ApplyProtectionSetting();
										if (!res)
										{
											throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(-1371482489 ^ -1371513701));
										}
										UIInfo.Instance.NoteAddLineString(Langs.write_start + ResourceDecryptor.LoadString(419518628 ^ 419552102) + UIInfo.Instance.ChipName + ResourceDecryptor.LoadString(2110299328 >> 2 ^ 527576706) + UIInfo.Instance.ChipManufacturer);
										// The I2C EEPROM write starts at address 0 of the
										// EepromINFO region and follows the same block loop, with
										// blocks and chunks of MaxReadSize.
										res = id_h.TrySendAddressCommand(UsbFlashProgrammer.AddressCommand.EepromINFO, 0u);
										if (!res)
										{
											throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(-34406032 ^ -34370732));
										}
#if VERIFIER_INLINE_LOOPS
										// Left out of the build: the inline form of the loop that the #else part runs through its loop class; it calls members that exist nowhere.
										byte[] buffer = new byte[ChipProgrammer.MaxReadSize];
										int num = 0;
										int num2 = 0;
										long num3 = 0L;
										uint num4 = 0u;
										byte num5 = BuildFillIdEntries();
										Task task3 = null;
										if (await ReadUqidFromWriterAsync(id_h, bFisrtLock))
										{
											bFisrtLock = true;
											task3 = BuildUqidChipBytes(bOtpWritten);
											bOtpWritten = true;
										}
										NoteEncodeAllInfo(bEpWritten);
										bEpWritten = true;
										fs.Seek(0L, SeekOrigin.Begin);
										await Task.Run(async () =>
										{
											while (fs.Position < fs.Length)
											{
												num2 = fs.Read(buffer, 0, ChipProgrammer.MaxReadSize);
												if (num4 != 0)
												{
													for (int i = 0; i < num2; i++)
													{
														buffer[i] ^= num5;
													}
												}
												num = 0;
												num4++;
												if (!id_h.SendRecv((byte)FlashCmd.DataWrRpt, DataType.Command, errMsgWriteAuto))
												{
													break;
												}
												num5 = (byte)FlashCmd.DataWrRpt;
												while (num2 > num)
												{
													int num6 = Math.Min(num2 - num, ChipProgrammer.MaxReadSize);
													res = id_h.directWriteData(buffer, num, num6, (ulong)(num3 + num), FlashID.Flash1, out errMsgWriteAuto);
													if (!res)
													{
														break;
													}
													num += num6;
												}
												if (!res)
												{
													break;
												}
												num3 += num2;
											}
										});
										if (errMsgWriteAuto.Length > 0)
										{
											throw new Exception(errMsgWriteAuto);
										}
										if (num3 != fs.Length)
										{
											res = false;
											if (!BurnPara.Instance.Stop)
											{
												throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(unchecked(-(807198750)) ^ -807168564));
											}
										}
										buffer = null;
#else
										session.File = fs;
										session.Port = id_h;
										session.Flags.Confirmed = true;
										EepromWriteStep writeStep = new EepromWriteStep();
										writeStep.Session = new FileTransferContext();
										writeStep.Session.FilePath = "";
										writeStep.Session.State = session;
										writeStep.ChunkBuffer = new byte[ChipProgrammer.MaxReadSize];
										writeStep.BytesWritten = 0L;
										writeStep.PercentDone = 0;
										writeStep.LastReportedPercent = 0;
										writeStep.Crc = 0u;
										// The fill-ID entries and, when the UQID is read, the UQID entries are patched into
										// the file bytes by the write step.
										writeStep.PrimaryBlocks = BuildFillIdEntries();
										writeStep.SecondaryBlocks = null;
										if (await ReadUqidFromWriterAsync(id_h, bFisrtLock))
										{
											bFisrtLock = true;
											writeStep.SecondaryBlocks = BuildUqidChipBytes(bOtpWritten);
											bOtpWritten = true;
										}
										NoteEncodeAllInfo(bEpWritten);
										bEpWritten = true;
										fs.Seek(0L, SeekOrigin.Begin);
										await Task.Run(writeStep.WriteBlocksAsync);
										errMsgWriteAuto = writeStep.Session.FilePath;
										if (errMsgWriteAuto.Length > 0)
										{
											throw new Exception(errMsgWriteAuto);
										}
										// A short total means the loop stopped early. It throws only when no stop was
										// requested; a stopped run just leaves res false.
										if (writeStep.BytesWritten != fs.Length)
										{
											res = false;
											if (!BurnPara.Instance.Stop)
											{
												throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(unchecked(-(807198750)) ^ -807168564));
											}
										}
#endif
									}
									else if (UIInfo.Instance.IsSpiEepromChipType)
									{
										// The SPI write mirrors the other two. It starts at the
										// SpiFlash region and uses MaxWriteSize for both the block
										// size and the chunk size.
										sf_h ??= new SpiEepromProgrammer();
										if (!(sf_h.HasSession() || !sf_h.HasSession() && await sf_h.StartBulkCheckAsync(BurnPara.Instance.IsBulk, BurnPara.Instance.StopToken)))
										{
											res = false;
											throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(2014206499 ^ 2014215105));
										}
										sf_h.TrySetPrimaryFlag();
										res = sf_h.WriteChipInfo();
										if (!res)
										{
											throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(2014206499 ^ 2014215105));
										}
										res = sf_h.ApplyProtectionSetting();
										if (!res)
										{
											throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(-47029932 ^ -46994616));
										}
										UIInfo.Instance.NoteAddLineString(Langs.write_start + ResourceDecryptor.LoadString(-1181964359 >> 2 ^ -295458260) + UIInfo.Instance.ChipName + ResourceDecryptor.LoadString(-1727909401 ^ -1727907755) + UIInfo.Instance.ChipManufacturer);
										res = sf_h.TrySendAddressCommand(UsbFlashProgrammer.AddressCommand.SpiFlash, 0u);
										if (!res)
										{
											throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(unchecked(-1775327603 - 837083439) ^ 1682526074));
										}
#if VERIFIER_INLINE_LOOPS
										// Left out of the build: the inline form of the loop that the #else part runs through its loop class; it calls members that exist nowhere.
										byte[] buffer2 = new byte[ChipProgrammer.MaxWriteSize];
										int num7 = 0;
										int num8 = 0;
										long num9 = 0L;
										uint num10 = 0u;
										byte num11 = BuildFillIdEntries();
										Task task2 = null;
										if (await ReadUqidFromChipWriterBAsync(sf_h, bFisrtLock))
										{
											bFisrtLock = true;
											task2 = BuildUqidChipBytes(bOtpWritten);
											bOtpWritten = true;
										}
										NoteEncodeAllInfo(bEpWritten);
										bEpWritten = true;
										fs.Seek(0L, SeekOrigin.Begin);
										await Task.Run(async () =>
										{
											while (fs.Position < fs.Length)
											{
												num8 = fs.Read(buffer2, 0, ChipProgrammer.MaxWriteSize);
												if (num10 != 0)
												{
													for (int j = 0; j < num8; j++)
													{
														buffer2[j] ^= num11;
													}
												}
												num7 = 0;
												num10++;
												if (!sf_h.SendRecv((byte)FlashCmd.DataWrRpt, DataType.Command, errMsgWriteAuto))
												{
													break;
												}
												num11 = (byte)FlashCmd.DataWrRpt;
												while (num8 > num7)
												{
													int num12 = Math.Min(num8 - num7, ChipProgrammer.MaxWriteSize);
													res = sf_h.directWriteData(buffer2, num7, num12, (ulong)(num9 + num7), FlashID.Flash1, out errMsgWriteAuto);
													if (!res)
													{
														break;
													}
													num7 += num12;
												}
												if (!res)
												{
													break;
												}
												num9 += num8;
											}
										});
										if (errMsgWriteAuto.Length > 0)
										{
											throw new Exception(errMsgWriteAuto);
										}
										if (num9 != fs.Length)
										{
											res = false;
											if (!BurnPara.Instance.Stop)
											{
												throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(2139469925 ^ 2139435595));
											}
										}
										buffer2 = null;
#else
										session.File = fs;
										session.Channel = sf_h;
										session.Flags.Confirmed = true;
										ChipWriteStep writeStep = new ChipWriteStep();
										writeStep.Session = new FileTransferContext();
										writeStep.Session.FilePath = "";
										writeStep.Session.State = session;
										writeStep.ChunkBuffer = new byte[ChipProgrammer.MaxWriteSize];
										writeStep.BytesWritten = 0L;
										writeStep.PercentDone = 0;
										writeStep.LastReportedPercent = 0;
										writeStep.UnfilledAddress = 0u;
										// The fill-ID entries and, when the UQID is read, the UQID entries are patched into
										// the file bytes by the write step.
										writeStep.PrimaryBlocks = BuildFillIdEntries();
										writeStep.SecondaryBlocks = null;
										if (await ReadUqidFromChipWriterBAsync(sf_h, bFisrtLock))
										{
											bFisrtLock = true;
											writeStep.SecondaryBlocks = BuildUqidChipBytes(bOtpWritten);
											bOtpWritten = true;
										}
										NoteEncodeAllInfo(bEpWritten);
										bEpWritten = true;
										fs.Seek(0L, SeekOrigin.Begin);
										await Task.Run(writeStep.WriteTailAsync);
										errMsgWriteAuto = writeStep.Session.FilePath;
										if (errMsgWriteAuto.Length > 0)
										{
											throw new Exception(errMsgWriteAuto);
										}
										// A short total means the loop stopped early. It throws only when no stop was
										// requested; a stopped run just leaves res false.
										if (writeStep.BytesWritten != fs.Length)
										{
											res = false;
											if (!BurnPara.Instance.Stop)
											{
												throw new Exception(Langs.write_ng + ResourceDecryptor.LoadString(2139469925 ^ 2139435595));
											}
										}
#endif
									}
									// Reached only after a write stage with no exception; the time
									// shown covers the whole write including the setup calls.
									TimeSpan elapsed2 = stopwatch.Elapsed;
									UIInfo.Instance.NoteAddLineString(Langs.write_ok + ResourceDecryptor.LoadString(-552801000 ^ -552796910) + string.Format(ResourceDecryptor.LoadString(-1001738732 ^ -1001744540), elapsed2.Minutes, elapsed2.Seconds));
									stopwatch.Stop();
								}
								// Verify repeats the session, setup and UQID steps and then reads
								// the chip back block by block against the file. Like write, it
								// ends with a total-length check.
								if (BurnPara.Instance.IsAutoVerify && !BurnPara.Instance.Stop && res)
								{
									string errMsgVerifyAuto = "";
									stopwatch = Stopwatch.StartNew();
									UIInfo.Instance.ProgressAuto = false;
									UIInfo.Instance.ProgressValue = 0;
									BurnPara.Instance.Process = (byte)BurnPara.ProcessEnum.VERIFY;
									if (UIInfo.Instance.IsFlashChipType)
									{
										cf_h ??= new FlashProgrammer(true);
										if (!(cf_h.HasSession() || !cf_h.HasSession() && await cf_h.StartBulkCheckAsync(BurnPara.Instance.IsBulk, BurnPara.Instance.StopToken)))
										{
											res = false;
											throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(-905875672 >> 6 ^ -14146466));
										}
										cf_h.TrySetPrimaryFlag();
										res = cf_h.ProgramDevice();
										if (!res)
										{
											throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(~-54183964 ^ 54192633));
										}
										res = cf_h.SendUiFlaggedCommand();
										if (!res)
										{
											throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(~-812546357 ^ 812538070));
										}
										UIInfo.Instance.NoteAddLineString(Langs.verify_start + ResourceDecryptor.LoadString(~-32190109 ^ 32222558) + UIInfo.Instance.ChipName + ResourceDecryptor.LoadString(-1995606112 ^ -1995604462) + UIInfo.Instance.ChipManufacturer);
#if VERIFIER_INLINE_LOOPS
										// Left out of the build: the inline form of the loop that the #else part runs through its loop class; it calls members that exist nowhere.
										// buffer6 receives each file block and buffer7 is passed
										// alongside it to directReadAndCheck for the same chunk.
										byte[] buffer6 = new byte[4096];
										byte[] buffer7 = new byte[4096];
										int num33 = 0;
										int num34 = 0;
										long num35 = 0L;
										uint num36 = 0u;
										byte num37 = BuildFillIdEntries();
										Task task6 = null;
										if (await ReadUqidFromChipWriterCAsync(cf_h, bFisrtLock))
										{
											bFisrtLock = true;
											task6 = BuildUqidChipBytes(bOtpWritten);
											bOtpWritten = true;
										}
										NoteEncodeAllInfo(bEpWritten);
										bEpWritten = true;
										fs.Seek(0L, SeekOrigin.Begin);
										await Task.Run(async () =>
										{
											while (fs.Position < fs.Length)
											{
												num34 = fs.Read(buffer6, 0, 4096);
												if (num36 != 0)
												{
													for (int m = 0; m < num34; m++)
													{
														buffer6[m] ^= num37;
													}
												}
												num33 = 0;
												num36++;
												if (!cf_h.SendRecv((byte)FlashCmd.DataWrRpt, DataType.Command, errMsgVerifyAuto))
												{
													break;
												}
												num37 = (byte)FlashCmd.DataWrRpt;
												while (num34 > num33)
												{
													int len2 = Math.Min(num34 - num33, ChipProgrammer.MaxReadSize);
													// The compare uses the same addressing as the write
													// (running offset plus chunk offset) and the same
													// XOR of blocks after the first, so the expected
													// bytes match what was written.
													res = cf_h.directReadAndCheck(buffer7, buffer6, num33, len2, (ulong)(num35 + num33), FlashID.Flash1, out errMsgVerifyAuto);
													if (!res)
													{
														break;
													}
													num33 += len2;
												}
												if (!res)
												{
													break;
												}
												num35 += num34;
											}
										});
										// A message from directReadAndCheck fails verify; a loop
										// that broke on SendRecv leaves the message empty and is
										// caught by the length check.
										if (errMsgVerifyAuto.Length > 0)
										{
											res = false;
											throw new Exception(errMsgVerifyAuto);
										}
										if (num35 != fs.Length)
										{
											res = false;
											if (!BurnPara.Instance.Stop)
											{
												throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(~-54183964 ^ 54192633));
											}
										}
										buffer6 = null;
										buffer7 = null;
#else
										session.File = fs;
										session.Session = cf_h;
										session.Flags.Confirmed = true;
										BinVerifyStep verifyStep = new BinVerifyStep();
										verifyStep.Result = new VerifyStep();
										verifyStep.Result.ErrorMessage = "";
										verifyStep.Result.Target = session;
										verifyStep.buffer = new byte[4096];
										verifyStep.ExpectedBuffer = new byte[4096];
										verifyStep.Offset = 0L;
										verifyStep.Percent = 0;
										verifyStep.LastPercent = 0;
										verifyStep.SegmentOffset = 0u;
										// The same fill entries as the write step, so the expected bytes match what was
										// written.
										verifyStep.l_addr = BuildFillIdEntries();
										verifyStep.FillUqidSegments = null;
										if (await ReadUqidFromChipWriterCAsync(cf_h, bFisrtLock))
										{
											bFisrtLock = true;
											verifyStep.FillUqidSegments = BuildUqidChipBytes(bOtpWritten);
											bOtpWritten = true;
										}
										NoteEncodeAllInfo(bEpWritten);
										bEpWritten = true;
										fs.Seek(0L, SeekOrigin.Begin);
										await Task.Run(verifyStep.VerifyAsync);
										errMsgVerifyAuto = verifyStep.Result.ErrorMessage;
										if (errMsgVerifyAuto.Length > 0)
										{
											res = false;
											throw new Exception(errMsgVerifyAuto);
										}
										// Verify passes only when every byte of the file was read back and compared.
										if (verifyStep.Offset != fs.Length)
										{
											res = false;
											if (!BurnPara.Instance.Stop)
											{
												throw new Exception(Langs.verify_ng);
											}
										}
#endif
									}
									else if (UIInfo.Instance.IsEeprom24ChipType)
									{
										id_h ??= new I2cEepromProgrammer();
										if (!(id_h.HasSession() || !id_h.HasSession() && await id_h.StartBulkCheckAsync(BurnPara.Instance.IsBulk, BurnPara.Instance.StopToken)))
										{
											res = false;
											throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(~-1797655733 ^ 1797664086));
										}
										id_h.TrySetPrimaryFlag();
										res = id_h.WriteChipInfo();
										if (!res)
										{
											throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(-841032549 ^ -841024135));
										}
										res = id_h.ApplyProtectionSetting();
										if (!res)
										{
											throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(-1032619251 ^ -1032627473));
										}
										UIInfo.Instance.NoteAddLineString(Langs.verify_start + ResourceDecryptor.LoadString(-861180136 ^ -861147942) + UIInfo.Instance.ChipName + ResourceDecryptor.LoadString(52982214 ^ 52983924) + UIInfo.Instance.ChipManufacturer);
#if VERIFIER_INLINE_LOOPS
										// Left out of the build: the inline form of the loop that the #else part runs through its loop class; it calls members that exist nowhere.
										// EEPROM verify uses BlockSize for both the block and the
										// chunk, so each block is checked in one call.
										byte[] buffer4 = new byte[ChipProgrammer.BlockSize];
										byte[] buffer5 = new byte[ChipProgrammer.BlockSize];
										int num26 = 0;
										int num27 = 0;
										long num28 = 0L;
										uint num29 = 0u;
										byte num30 = BuildFillIdEntries();
										Task task4 = null;
										if (await ReadUqidFromWriterAsync(id_h, bFisrtLock))
										{
											bFisrtLock = true;
											task4 = BuildUqidChipBytes(bOtpWritten);
											bOtpWritten = true;
										}
										NoteEncodeAllInfo(bEpWritten);
										bEpWritten = true;
										fs.Seek(0L, SeekOrigin.Begin);
										await Task.Run(async () =>
										{
											while (fs.Position < fs.Length)
											{
												num27 = fs.Read(buffer4, 0, ChipProgrammer.BlockSize);
												if (num29 != 0)
												{
													for (int k = 0; k < num27; k++)
													{
														buffer4[k] ^= num30;
													}
												}
												num26 = 0;
												num29++;
												if (!id_h.SendRecv((byte)FlashCmd.DataWrRpt, DataType.Command, errMsgVerifyAuto))
												{
													break;
												}
												num30 = (byte)FlashCmd.DataWrRpt;
												while (num27 > num26)
												{
													int len = Math.Min(num27 - num26, ChipProgrammer.BlockSize);
													res = id_h.directReadAndCheck(buffer5, buffer4, num26, len, (ulong)(num28 + num26), FlashID.Flash1, out errMsgVerifyAuto);
													if (!res)
													{
														break;
													}
													num26 += len;
												}
												if (!res)
												{
													break;
												}
												num28 += num27;
											}
										});
										if (errMsgVerifyAuto.Length > 0)
										{
											res = false;
											throw new Exception(errMsgVerifyAuto);
										}
										if (num28 != fs.Length)
										{
											res = false;
											if (!BurnPara.Instance.Stop)
											{
												throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(-841032549 ^ -841024135));
											}
										}
										buffer4 = null;
										buffer5 = null;
#else
										session.File = fs;
										session.Port = id_h;
										session.Flags.Confirmed = true;
										BurnJob verifyStep = new BurnJob();
										verifyStep.Result = new VerifyStep();
										verifyStep.Result.ErrorMessage = "";
										verifyStep.Result.Target = session;
										verifyStep.ReadBuffer = new byte[ChipProgrammer.BlockSize];
										verifyStep.ExpectedBuffer = new byte[ChipProgrammer.BlockSize];
										verifyStep.Offset = 0L;
										verifyStep.Percent = 0;
										verifyStep.LastPercent = 0;
										verifyStep.SegmentOffset = 0u;
										// The same fill entries as the write step, so the expected bytes match what was
										// written.
										verifyStep.FillIdSegments = BuildFillIdEntries();
										verifyStep.FillUqidSegments = null;
										if (await ReadUqidFromWriterAsync(id_h, bFisrtLock))
										{
											bFisrtLock = true;
											verifyStep.FillUqidSegments = BuildUqidChipBytes(bOtpWritten);
											bOtpWritten = true;
										}
										NoteEncodeAllInfo(bEpWritten);
										bEpWritten = true;
										fs.Seek(0L, SeekOrigin.Begin);
										await Task.Run(verifyStep.BurnAsync);
										errMsgVerifyAuto = verifyStep.Result.ErrorMessage;
										if (errMsgVerifyAuto.Length > 0)
										{
											res = false;
											throw new Exception(errMsgVerifyAuto);
										}
										// Verify passes only when every byte of the file was read back and compared.
										if (verifyStep.Offset != fs.Length)
										{
											res = false;
											if (!BurnPara.Instance.Stop)
											{
												throw new Exception(Langs.verify_ng);
											}
										}
#endif
									}
									else if (UIInfo.Instance.IsSpiEepromChipType)
									{
										sf_h ??= new SpiEepromProgrammer();
										if (!(sf_h.HasSession() || !sf_h.HasSession() && await sf_h.StartBulkCheckAsync(BurnPara.Instance.IsBulk, BurnPara.Instance.StopToken)))
										{
											res = false;
											throw new Exception(Langs.dev_cannot_open + ResourceDecryptor.LoadString(1364179761 >> 4 ^ 85252689));
										}
										sf_h.TrySetPrimaryFlag();
										res = sf_h.WriteChipInfo();
										if (!res)
										{
											throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(-1699884399 ^ -1699875981));
										}
										res = sf_h.ApplyProtectionSetting();
										if (!res)
										{
											throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(-861180136 ^ -861188358));
										}
										UIInfo.Instance.NoteAddLineString(Langs.verify_start + ResourceDecryptor.LoadString(unchecked(297633511 + 1624546972) ^ 1922213441) + UIInfo.Instance.ChipName + ResourceDecryptor.LoadString(587062985 ^ 587061115) + UIInfo.Instance.ChipManufacturer);
#if VERIFIER_INLINE_LOOPS
										// Left out of the build: the inline form of the loop that the #else part runs through its loop class; it calls members that exist nowhere.
										// SPI verify reads SectorSize blocks, prepares each with
										// PrepareSectorRead instead of the DataWrRpt command, and
										// checks them in chunks of up to 4096 bytes.
										byte[] buffer8 = new byte[ChipProgrammer.SectorSize];
										byte[] buffer9 = new byte[ChipProgrammer.SectorSize];
										int num38 = 0;
										int num39 = 0;
										long num40 = 0L;
										uint num41 = 0u;
										byte num42 = BuildFillIdEntries();
										Task task7 = null;
										if (await ReadUqidFromChipWriterBAsync(sf_h, bFisrtLock))
										{
											bFisrtLock = true;
											task7 = BuildUqidChipBytes(bOtpWritten);
											bOtpWritten = true;
										}
										NoteEncodeAllInfo(bEpWritten);
										bEpWritten = true;
										await Task.Delay(50);
										fs.Seek(0L, SeekOrigin.Begin);
										await Task.Run(async () =>
										{
											while (fs.Position < fs.Length)
											{
												num39 = fs.Read(buffer8, 0, ChipProgrammer.SectorSize);
												if (num41 != 0)
												{
													for (int j = 0; j < num39; j++)
													{
														buffer8[j] ^= num42;
													}
												}
												num38 = 0;
												num41++;
												if (!sf_h.PrepareSectorRead(num39))
												{
													break;
												}
												// Blocks after the first are XORed with 160 in this
												// branch, not with the command byte used by the
												// other verify loops.
												num42 = 160;
												while (num39 > num38)
												{
													int len3 = Math.Min(num39 - num38, 4096);
													res = sf_h.directReadAndCheck(buffer9, buffer8, num38, len3, (ulong)(num40 + num38), FlashID.Flash1, out errMsgVerifyAuto);
													if (!res)
													{
														break;
													}
													num38 += len3;
												}
												if (!res)
												{
													break;
												}
												num40 += num39;
											}
										});
										if (errMsgVerifyAuto.Length > 0)
										{
											res = false;
											throw new Exception(errMsgVerifyAuto);
										}
										if (num40 != fs.Length)
										{
											res = false;
											if (!BurnPara.Instance.Stop)
											{
												throw new Exception(Langs.verify_ng + ResourceDecryptor.LoadString(-1699884399 ^ -1699875981));
											}
										}
										buffer8 = null;
										buffer9 = null;
#else
										session.File = fs;
										session.Channel = sf_h;
										session.Flags.Confirmed = true;
										SecondVerifyStep verifyStep = new SecondVerifyStep();
										verifyStep.verifyTarget = new VerifyStep();
										verifyStep.verifyTarget.ErrorMessage = "";
										verifyStep.verifyTarget.Target = session;
										verifyStep.chunk = new byte[ChipProgrammer.SectorSize];
										verifyStep.deviceBuffer = new byte[ChipProgrammer.SectorSize];
										verifyStep.offset = 0L;
										verifyStep.percent = 0;
										verifyStep.lastPercent = 0;
										verifyStep.hashOffset = 0u;
										// The same fill entries as the write step, so the expected bytes match what was
										// written.
										verifyStep.primaryHashes = BuildFillIdEntries();
										verifyStep.secondaryHashes = null;
										if (await ReadUqidFromChipWriterBAsync(sf_h, bFisrtLock))
										{
											bFisrtLock = true;
											verifyStep.secondaryHashes = BuildUqidChipBytes(bOtpWritten);
											bOtpWritten = true;
										}
										NoteEncodeAllInfo(bEpWritten);
										bEpWritten = true;
										await Task.Delay(50);
										fs.Seek(0L, SeekOrigin.Begin);
										await Task.Run(verifyStep.RunAsync);
										errMsgVerifyAuto = verifyStep.verifyTarget.ErrorMessage;
										if (errMsgVerifyAuto.Length > 0)
										{
											res = false;
											throw new Exception(errMsgVerifyAuto);
										}
										// Verify passes only when every byte of the file was read back and compared.
										if (verifyStep.offset != fs.Length)
										{
											res = false;
											if (!BurnPara.Instance.Stop)
											{
												throw new Exception(Langs.verify_ng);
											}
										}
#endif
									}
									TimeSpan elapsed3 = stopwatch.Elapsed;
									UIInfo.Instance.NoteAddLineString(Langs.verify_ok + ResourceDecryptor.LoadString(796418503 ^ 796422605) + string.Format(ResourceDecryptor.LoadString(unchecked(-(-1785710936)) ^ 1785720872), elapsed3.Minutes, elapsed3.Seconds));
									stopwatch.Stop();
								}
								// The fill ID moves forward by Stepper only after a successful
								// write on this chip; for example, FillID 100 with Stepper 1
								// becomes 101 and Total goes up by one. This happens before the
								// OTP or ID-page step below, so it happens even if that step
								// fails.
								if (BurnPara.Instance.IsAutoWrite && !BurnPara.Instance.Stop && res && BurnPara.Instance.IsFillID)
								{
									BurnPara.Instance.FillID += BurnPara.Instance.Stepper;
									BurnPara.Instance.Total++;
								}
								// The final step depends on the chip type and runs only on a
								// successful, unstopped run whose handle was created by an earlier
								// stage.
								if (UIInfo.Instance.IsFlashChipType)
								{
									if (IsAutoAddToNormEnabled() && !BurnPara.Instance.Stop && res && cf_h != null)
									{
										UIInfo.Instance.NoteAddLineString(Langs.exe_otp ?? "");
										res = await RunBurnSequenceAsync(cf_h);
									}
								}
								else if (UIInfo.Instance.IsEeprom24ChipType)
								{
									if (CanAutoInsertIdPage() && !BurnPara.Instance.Stop && res && id_h != null)
									{
										UIInfo.Instance.NoteAddLineString(Langs.exe_idpage ?? "");
										res = await RunWriteVerifyLock(id_h);
									}
								}
								else if (UIInfo.Instance.IsSpiEepromChipType && CanInsertIdPageAuto() && !BurnPara.Instance.Stop && res && sf_h != null)
								{
									// For SPI the ID page is written, verified and locked, and its
									// result replaces res.
									UIInfo.Instance.NoteAddLineString(Langs.exe_spiidpage ?? "");
									res = await WriteVerifyLockAsync(sf_h);
								}
								// Success is recorded only here, after every enabled stage and the
								// final step returned true.
								if (res)
								{
									readOK = true;
									processDone = true;
								}
							}
						}
						catch (Exception ex)
						{
							// Any stage failure lands here. The message goes to the note now, and
							// a dialog is shown later in finally, after the device is released.
							Exception ex2 = ex;
							res = false;
							SoundPlayer.Play(SoundPlayer.SoundType.Error);
							UIInfo.Instance.NoteAddLineString(ex2.Message);
							errMsg = ex2.Message;
						}
						finally
						{
							// The device flags are set only if the device was made busy. Stop
							// takes priority, then success sets the tertiary flag, and every other
							// case sets the secondary flag.
							if (started)
							{
								if (BurnPara.Instance.Stop)
								{
									cf_h?.TrySetStopFlag();
									id_h?.TrySetStopFlag();
									sf_h?.TrySetStopFlag();
								}
								else if (readOK)
								{
									cf_h?.TrySetTertiaryFlag();
									id_h?.TrySetTertiaryFlag();
									sf_h?.TrySetTertiaryFlag();
								}
								else
								{
									cf_h?.TrySetSecondaryFlag();
									id_h?.TrySetSecondaryFlag();
									sf_h?.TrySetSecondaryFlag();
								}
								// The OTP handle sends a mode command while the EEPROM and SPI
								// handles send lock bits; null handles are skipped.
								cf_h?.SendModeCommand();
								id_h?.SendLockBits();
								sf_h?.SendLockBits();
							}
							UIInfo.Instance.ProgressAuto = false;
							stopwatch?.Stop();
							// Every created handle is reset and closed on every path, so the next
							// chip starts with fresh sessions.
							cf_h?.ResetAndClose();
							id_h?.ResetAndClose();
							sf_h?.ResetAndClose();
							fs?.Close();
							UIInfo.Instance.ProgressValue = 100;
							BurnPara.Instance.Process = (byte)BurnPara.ProcessEnum.NO;
							// The error dialog waits until cleanup is done, so the device is
							// already closed while the user reads it.
							if (errMsg.Length > 0)
							{
								await MessageDialogs.ShowMessageAsync(errMsg, null, null);
							}
							// The manual-stop note is added only if a run had begun; a stop during
							// the bulk wait leaves no note.
							if (BurnPara.Instance.Stop & started)
							{
								UIInfo.Instance.NoteAddLineString(Langs.stop_manually);
							}
							if (processDone)
							{
								if (readOK)
								{
									SoundPlayer.Play(SoundPlayer.SoundType.Success);
									UIInfo.Instance.NoteAddLineString(Langs.auto_ok + ResourceDecryptor.LoadString(577827703 ^ 577829583));
								}
								else
								{
									SoundPlayer.Play(SoundPlayer.SoundType.Error);
									UIInfo.Instance.NoteAddLineString(Langs.auto_ng + ResourceDecryptor.LoadString(1025974670 ^ 1025966188));
								}
								// The total elapsed time comes from ChipProgrammer's timer, which
								// started before erase and is stopped just below.
								UIInfo.Instance.NoteAddString(ResourceDecryptor.LoadString(-1802567377 ^ -1802532071) + ChipProgrammer.GetElapsedText());
							}
							ChipProgrammer.StopTimer();
							// The whole note of this chip, including errors and timings, is
							// appended to the log once per pass.
							UIInfo.LogAppendContent(UIInfo.Instance.Note, true);
							// Bulk mode and stopped runs skip the final dialog so production does
							// not pause after each chip.
							if (processDone & showRes && !BurnPara.Instance.Stop && !BurnPara.Instance.IsBulk)
							{
								if (readOK)
								{
									await MessageDialogs.ShowMessageAsync(Langs.auto_ok + ResourceDecryptor.LoadString(577827703 ^ 577819285), null, null);
								}
								else
								{
									await MessageDialogs.ShowMessageAsync(Langs.auto_ng + ResourceDecryptor.LoadString(unchecked(-706879656 - 128537238) ^ -835408608), null, null);
								}
							}
						}
					}
				}
				// Only a successful, unstopped bulk chip leads to the next one; every other
				// outcome falls through to break.
				if (processDone & readOK && !BurnPara.Instance.Stop && BurnPara.Instance.IsBulk)
				{
					UIInfo.Instance.NoteAddLineString(Langs.wait_chip_off + ResourceDecryptor.LoadString(-1839021762 ^ -1839051978));
					// The loop waits for the chip to be removed before waiting for the next
					// insertion; if this returns false the loop ends.
					if (await ValidateChipAsync())
					{
						UIInfo.Instance.NoteAddLineString(Langs.chip_off + ResourceDecryptor.LoadString(-1438502636 ^ -1438500692));
						continue;
					}
				}
				break;
			}
			// Leaving the loop clears busy and auto state, and sets Stop so that any pending waits
			// see the run as finished.
			ChipProgrammer.EndBusy();
			BurnPara.Instance.ProcessAuto = false;
			BurnPara.Instance.Stop = true;
			// True only when the last chip ran every enabled stage to success.
			return readOK;
		}

	}
}

/*
 * Drives a USB chip programmer: a verify or probe method opens a UsbFlashProgrammer on a device
 * path, checks it through the bootloader and a stored header, and keeps it as the session. Vendor
 * commands on that session then power the socket, read chip ids, move data and set result flags.
 * Every Try* wrapper returns false without a session and shows any exception in a message box.
 * Static helpers poll the selected path on a worker thread, using short-lived programmers that are
 * powered off and closed in finally, and run chip checks back on the UI dispatcher. The busy flag
 * and stopwatch are static, so all instances share them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using PrileNia;
using PrileNia.Resources;
using Localization;
using DialogHelpers;
using UsbSupport;

namespace ChipProgramming
{
	internal partial class ChipProgrammer
	{
		public static readonly int MaxTransferSize = 4096;
		public static readonly int BlockSize = 512;
		public static readonly int MaxReadSize = 4096;
		public static readonly int SectorSize = 512;
		public static readonly int MaxWriteSize = 4096;
		private static DateTime startTime;
		protected string devicePath;
		protected string displayName;
		protected string statusText;
		protected Task runningTask;
		protected CancellationTokenSource cancellationSource;
		public UsbFlashProgrammer session;
		/// <summary>
		/// Header read from Writer.RegInfAddr by the verify and probe methods; each of them resets
		/// it to null first, so after a failed call it is null or holds a header that did not
		/// validate.
		/// </summary>
		public UsbFlashProgrammer.ImageHeader? regInfo;
		/// <summary>
		/// Shared by every instance; set by BeginBusy and cleared by EndBusy or by any
		/// CloseSession, which sends no global message.
		/// </summary>
		private static bool isBusy;
		private static Stopwatch stopwatch;

		/// <summary>
		/// What GetIdState reads from a socket's chip ID: an I2C EEPROM reports PreAssocated, an
		/// SPI EEPROM AssocatedByMe.
		/// </summary>
		public enum IdState
		{
			Null,
			PreAssocated,
			AssocatedByMe,
			AssocatedByOthers
		}

		public string GetSessionInfo()
		{
			return session?.StatusMessage ?? "";
		}

		public static bool IsBusy()
		{
			return isBusy;
		}

		public string DevicePath
		{
			get
			{
				return devicePath;
			}
			set
			{
				devicePath = value;
			}
		}

		public string DisplayName
		{
			get
			{
				return displayName;
			}
			set
			{
				displayName = value;
			}
		}

		public string StatusText
		{
			get
			{
				return statusText;
			}
			set
			{
				statusText = value;
			}
		}

		public ChipProgrammer()
		{
		}

		public ChipProgrammer(string path)
		{
			DevicePath = path;
		}

		protected void SetProgress(int value)
		{
			UIInfo.Instance.ProgressValue = value;
		}

		public void CancelOperation()
		{
			cancellationSource?.Cancel();
		}

		/// <summary>
		/// Clears the static busy flag as well, so closing any instance ends the busy state for all
		/// of them.
		/// </summary>
		public void CloseSession()
		{
			session?.CloseDevice();
			session = null;
			isBusy = false;
		}

		public bool HasSession()
		{
			return session != null;
		}

		/// <summary>
		/// Broadcasts the busy message before setting the flag, and EndBusy does the same in
		/// reverse.
		/// </summary>
		public static void BeginBusy()
		{
			App.SendGlobalMessage(null, GlobalCommands.usb_start_busy);
			isBusy = true;
		}

		public static void EndBusy()
		{
			App.SendGlobalMessage(null, GlobalCommands.usb_stop_busy);
			isBusy = false;
		}

		/// <summary>
		/// Returns true when the device is NOT ready. With no selected path it plays a warning and
		/// shows a dialog; when busy it only plays the warning.
		/// </summary>
		public static async Task<bool> CheckDeviceReadyAsync()
		{
			if (string.IsNullOrEmpty(GetSelectedDevicePath()))
			{
				SoundPlayer.Play(SoundPlayer.SoundType.Warning);
				await MessageDialogs.ShowMessageAsync(Langs.no_device, null, null);
				return true;
			}
			if (IsBusy())
			{
				SoundPlayer.Play(SoundPlayer.SoundType.Warning);
				return true;
			}
			return false;
		}

		public static bool IsDeviceUnavailable()
		{
			if (string.IsNullOrEmpty(GetSelectedDevicePath()))
			{
				return true;
			}
			if (IsBusy())
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// With auto-check turned off this returns true without checking; otherwise deepSilence
		/// picks between the two silent checks.
		/// </summary>
		public static async Task<bool> CheckChipAsync(bool deepSilence = false)
		{
			bool flag = true;
			if (BurnPara.Instance.IsAutoCheckChip)
			{
				if (deepSilence)
				{
					flag = await ShareFuc.CheckChipDeepSilence();
				}
				else
				{
					flag = await ShareFuc.CheckChipSilence();
				}
			}
			return flag;
		}

		public static bool IsDeviceReady()
		{
			return UIInfo.Instance.IsChipCheckIndexValid;
		}

		/// <summary>
		/// ChipCheckIndex -1 and -2 get their own messages; any other value shows nothing.
		/// </summary>
		public static async Task WarnCheckNotFoundAsync()
		{
			if (UIInfo.Instance.ChipCheckIndex == -1)
			{
				await MessageDialogs.ShowMessageAsync(Langs.check_not_find, null, null);
				return;
			}
			if (UIInfo.Instance.ChipCheckIndex == -2)
			{
				await MessageDialogs.ShowMessageAsync(Langs.not_sup_two, null, null);
			}
		}

		/// <summary>
		/// Stops any running stopwatch before replacing it, so repeated calls restart the count
		/// from zero.
		/// </summary>
		public static void StartTimer()
		{
			stopwatch?.Stop();
			stopwatch = Stopwatch.StartNew();
			startTime = DateTime.Now;
		}

		/// <summary>
		/// Passes the Minutes and Seconds components, not the totals, so an hour or more wraps: 62
		/// min 5 s gives 2 and 5.
		/// </summary>
		public static string GetElapsedText()
		{
			if (stopwatch == null)
			{
				return ResourceDecryptor.LoadString(-324242588 ^ -324253178);
			}
			TimeSpan elapsed = stopwatch.Elapsed;
			return string.Format(ResourceDecryptor.LoadString(-828968521 ^ -828979001), elapsed.Minutes, elapsed.Seconds);
		}

		public static int GetElapsedSeconds()
		{
			if (stopwatch == null)
			{
				return 0;
			}
			// Truncates toward zero, so 4.9 s reports 4.
			return (int)stopwatch.Elapsed.TotalSeconds;
		}

		public static void StopTimer()
		{
			stopwatch?.Stop();
			stopwatch = null;
		}

		/// <summary>
		/// True only when the device is ready and CheckChipAsync passes; a missing or busy device
		/// gives false before any chip check.
		/// </summary>
		public static async Task<bool> CheckDeviceAndChipAsync()
		{
			if (await CheckDeviceReadyAsync())
			{
				return false;
			}
			if (await CheckChipAsync(false))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// No chip in either slot gives false; a chip in exactly one slot gives true; chips in both
		/// slots show the two-chip message and give false.
		/// </summary>
		private static async Task<bool> ValidateIdsAsync(uint[] id)
		{
			bool result;
			if (GetIdState(id[0]) == IdState.Null && GetIdState(id[1]) == IdState.Null)
			{
				result = false;
			}
			else
			{
				if (GetIdState(id[0]) == IdState.Null || GetIdState(id[1]) == IdState.Null)
				{
					result = true;
				}
				else
				{
					await MessageDialogs.ShowMessageAsync(Langs.not_sup_two, null, null);
					result = false;
				}
			}
			return result;
		}

		/// <summary>
		/// Needs retryCount successful reads in a row; the first failed or rejected read ends the
		/// loop. With retryCount 3 and delayMs 50 there are three reads and two 50 ms waits,
		/// because no delay follows the last read. A retryCount of 0 returns true without reading.
		/// </summary>
		private static async Task<bool> ReadIdWithRetryAsync(ChipProgrammer writer, int delayMs, int retryCount)
		{
			int num = 0;
			int i = 0;
			while (i < retryCount)
			{
				uint[] array;
				if (writer.TryReadDeviceIds(out array) && (await ValidateIdsAsync(array)))
				{
					num++;
					if (num < retryCount)
					{
						await Task.Delay(delayMs);
					}
				}
				else
				{
					break;
				}
				i++;
			}
			return retryCount == num;
		}

		/// <summary>
		/// Uses a throwaway programmer: probe opens the session, the socket is powered, the ids are
		/// read three times, and finally powers off and closes whatever was opened. Any exception
		/// yields false.
		/// </summary>
		public static async Task<bool> ConnectDeviceAsync(string devPath, bool waitPowerReady = true)
		{
			if (string.IsNullOrEmpty(devPath))
			{
				return false;
			}
			ChipProgrammer dev_inf = null;
			try
			{
				dev_inf = new ChipProgrammer(devPath);
				if (dev_inf == null)
				{
					return false;
				}
				if (!(await dev_inf.ProbeDeviceIdAsync()) || !dev_inf.TryPowerCycle(waitPowerReady))
				{
					return false;
				}
				return await ReadIdWithRetryAsync(dev_inf, 50, 3);
			}
			catch (Exception)
			{
			}
			finally
			{
				dev_inf?.ResetAndClose();
			}
			return false;
		}

		/// <summary>
		/// Returns false only when a chip id was read in at least one slot; an empty path, any
		/// failed step or an exception all count as blank.
		/// </summary>
		public static async Task<bool> IsBlankDeviceAsync(string devPath)
		{
			bool result;
			if (string.IsNullOrEmpty(devPath))
			{
				result = true;
			}
			else
			{
				bool flag = false;
				ChipProgrammer dev_inf = null;
				try
				{
					dev_inf = new ChipProgrammer(devPath);
					uint[] array;
					if (dev_inf != null && (await dev_inf.ProbeDeviceIdAsync()) && dev_inf.TryPowerCycle(true) && dev_inf.TryReadDeviceIds(out array))
					{
						if (GetIdState(array[0]) != IdState.Null || GetIdState(array[1]) != IdState.Null)
						{
							flag = true;
						}
					}
				}
				catch (Exception)
				{
				}
				finally
				{
					dev_inf?.ResetAndClose();
				}
				result = !flag;
			}
			return result;
		}

		/// <summary>
		/// Polls the selected path every 50 ms on the thread pool until a device connects. settled
		/// records whether a path was present on the previous pass, so a path that has just
		/// appeared waits 500 ms before the first connect; a path present at the start skips that
		/// wait.
		/// </summary>
		public static async Task<bool> WaitForDeviceAsync(CancellationToken token)
		{
			return await Task.Run(async () =>
			{
				bool settled = !string.IsNullOrEmpty(BurnPara.Instance.SelDevicePath);
				while (!token.IsCancellationRequested)
				{
					try
					{
						bool chipOk = true;
						bool connected = false;
						if (!string.IsNullOrEmpty(BurnPara.Instance.SelDevicePath))
						{
							if (!settled)
							{
								await Task.Delay(500, token);
							}
							settled = true;
							if (await ConnectDeviceAsync(BurnPara.Instance.SelDevicePath, true))
							{
								connected = true;
								// The chip check must run on the UI thread; Invoke returns the
								// async lambda's Task, which is awaited here.
								await Application.Current.Dispatcher.Invoke(async () =>
								{
									if (!IsDeviceUnavailable())
									{
										chipOk = await CheckChipAsync(true);
									}
								});
							}
						}
						else
						{
							settled = false;
						}
						if (connected)
						{
							// chipOk stays true if the device became unavailable before the check
							// ran.
							return chipOk;
						}
						await Task.Delay(50, token);
					}
					catch (OperationCanceledException)
					{
						// Cancellation or any other error ends the wait with false.
						break;
					}
					catch (Exception)
					{
						break;
					}
				}
				return false;
			}, token);
		}

		/// <summary>
		/// Waits for the chip to be removed: it returns true once IsBlankDeviceAsync reports blank
		/// or the selected path goes away. It returns true at once when no path is selected, and
		/// false only on cancellation or error.
		/// </summary>
		public static async Task<bool> WaitForDeviceReadyAsync(CancellationToken token)
		{
			return await Task.Run(async () =>
			{
				if (string.IsNullOrEmpty(BurnPara.Instance.SelDevicePath))
				{
					return true;
				}
				bool settled = true;
				while (!token.IsCancellationRequested)
				{
					try
					{
						bool done = false;
						if (!string.IsNullOrEmpty(BurnPara.Instance.SelDevicePath))
						{
							if (!settled)
							{
								await Task.Delay(500, token);
							}
							settled = true;
							if (await IsBlankDeviceAsync(BurnPara.Instance.SelDevicePath))
							{
								await Application.Current.Dispatcher.Invoke(async () =>
								{
									if (!IsDeviceUnavailable())
									{
										await CheckChipAsync(true);
									}
								});
								done = true;
							}
						}
						else
						{
							settled = false;
							done = true;
						}
						if (done)
						{
							return true;
						}
						await Task.Delay(50, token);
					}
					catch (OperationCanceledException)
					{
						break;
					}
					catch (Exception)
					{
						break;
					}
				}
				return false;
			}, token);
		}

		/// <summary>
		/// Without bulkMode this makes one attempt and returns false on failure. With bulkMode it
		/// keeps polling every 100 ms, including while no path is selected, until a probe and
		/// power-up succeed. On success the session stays open for the caller.
		/// </summary>
		public async Task<bool> StartBulkCheckAsync(bool bulkMode, CancellationToken token)
		{
			return await Task.Run(async () =>
			{
				bool settled = false;
				if (!string.IsNullOrEmpty(BurnPara.Instance.SelDevicePath))
				{
					settled = true;
				}
				else if (!bulkMode)
				{
					return false;
				}
				while (!token.IsCancellationRequested)
				{
					try
					{
						if (!string.IsNullOrEmpty(BurnPara.Instance.SelDevicePath))
						{
							if (!settled)
							{
								// A path that has just appeared gets 200 ms before probing.
								await Task.Delay(200, token);
							}
							settled = true;
							if (await ProbeDeviceIdAsync())
							{
								if (TryPowerCycle(true))
								{
									return true;
								}
								// Probe succeeded but power failed, so the session it opened is
								// closed before the next attempt.
								CloseSession();
							}
							if (!bulkMode)
							{
								return false;
							}
						}
						else
						{
							settled = false;
							if (!bulkMode)
							{
								return false;
							}
						}
						await Task.Delay(100, token);
					}
					catch (OperationCanceledException)
					{
						break;
					}
					catch (Exception)
					{
						break;
					}
				}
				return false;
			}, token);
		}

		/// <summary>
		/// Returns false when there is no session or the command fails; an exception is shown in a
		/// message box rather than thrown.
		/// </summary>
		public bool TrySendCommand(UsbFlashProgrammer.UsbCommand command, byte code, int timeout = 1000)
		{
			bool result = false;
			if (session != null)
			{
				try
				{
					if (session.ExecuteCommandWithRetry(command, code, timeout))
					{
						result = true;
					}
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
			return result;
		}

		public bool TrySendData(UsbFlashProgrammer.UsbCommand command, byte code, byte[] data, byte length, int timeout = 100)
		{
			bool result = false;
			if (session != null)
			{
				try
				{
					if (session.ExecuteDataCommand(command, code, data, length, timeout))
					{
						result = true;
					}
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
			return result;
		}

		public bool TryReceiveData(UsbFlashProgrammer.UsbCommand command, byte code, out byte[] data, byte length)
		{
			bool result = false;
			// data starts empty so callers get a non-null array even when there is no session.
			data = Array.Empty<byte>();
			if (session != null)
			{
				try
				{
					result = session.ReceiveDataCommand(command, code, out data, length);
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
			return result;
		}

		/// <summary>
		/// Only flushes the pipe; nothing is sent to the device.
		/// </summary>
		public bool TryResetDevice()
		{
			bool result = false;
			if (session != null)
			{
				try
				{
					session.FlushPipe();
					result = true;
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
			return result;
		}

		public bool TrySendRaw(byte[] data, int length, int timeout = 1000)
		{
			bool result = false;
			if (session != null)
			{
				try
				{
					if (session.WriteAckBytes(data, length, timeout))
					{
						result = true;
					}
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
			return result;
		}

		public bool TryReadBuffer(ref byte[] buffer, uint length, int timeout = 5000)
		{
			bool result = false;
			if (session != null)
			{
				try
				{
					// A length larger than the buffer throws here, and the catch below shows it
					// and returns false.
					if ((long)(ulong)length > buffer.Length)
					{
						throw new Exception(ResourceDecryptor.LoadString(854772915 ^ 854783293));
					}
					if (session.ReadBytes(ref buffer, length, timeout))
					{
						result = true;
					}
				}
				catch (Exception ex)
				{
					MessageBox.Show(ex.Message);
				}
			}
			return result;
		}

		/// <summary>
		/// The chain to success is: open, recover, enter bootloader, QueryLockStatus reporting
		/// ready and DFU, a readable header at Writer.RegInfAddr, and device info that the header
		/// validates. Each failing step shows a dialog. A failed open also shows the busy message.
		/// </summary>
		public async Task<bool> VerifyDeviceAsync()
		{
			bool verified = false;
			bool use_bulk = false;
			regInfo = null;
			UsbFlashProgrammer dev = new UsbFlashProgrammer();
			try
			{
				if (string.IsNullOrEmpty(devicePath))
				{
					throw new InvalidOperationException(Langs.no_device + ResourceDecryptor.LoadString(385148715 ^ 385140425));
				}
				if (dev.OpenDevice(devicePath))
				{
					RecoverLostDevice(dev);
					PrepareDevice(dev);
					// From here on the device is open, so finally must close it unless it became
					// the session.
					use_bulk = true;
					if (dev.EnterBootloader())
					{
						var (isReady, isInDfu) = dev.QueryLockStatus();
						if (isReady)
						{
							if (isInDfu)
							{
								regInfo = dev.ReadHeader(Writer.RegInfAddr);
								if (regInfo.HasValue)
								{
									var buffer7 = dev.ReadDeviceInfo(regInfo.Value.InfoAddress);
									var header = regInfo.Value;
									if (buffer7 != null && header.Validate(buffer7))
									{
										verified = true;
									}
									else
									{
										await MessageDialogs.ShowMessageAsync(Langs.dev_inf_access_fail, null, null);
									}
								}
								else
								{
									await MessageDialogs.ShowMessageAsync(Langs.dev_inf_access_fail, null, null);
								}
							}
							else
							{
								await MessageDialogs.ShowMessageAsync(Langs.dev_not_in_dfu, null, null);
							}
						}
						else
						{
							await MessageDialogs.ShowMessageAsync(Langs.dev_busy, null, null);
						}
					}
					else
					{
						await MessageDialogs.ShowMessageAsync(Langs.dev_busy, null, null);
					}
				}
				else
				{
					await MessageDialogs.ShowMessageAsync(Langs.dev_busy, null, null);
				}
			}
			catch (Exception ex)
			{
				await MessageDialogs.ShowMessageAsync(ex.Message.ToString(), null, null);
			}
			finally
			{
				// A verified device is kept open because it becomes the session below.
				if (use_bulk && !verified)
				{
					dev.CloseDevice();
				}
			}
			if (verified)
			{
				session = dev;
			}
			return verified;
		}

		/// <summary>
		/// Runs only when Writer reports this device lost; the three calls go in this order between
		/// StartCommand and ResetCommand.
		/// </summary>
		private void RecoverLostDevice(UsbFlashProgrammer device)
		{
			if (Writer.IsThisDeviceLost())
			{
				device.StartCommand();
				device.CheckAlignedWrite(Writer.MarkAddr, 512u, 539171208u);
				device.ResetCommand();
			}
		}

		private void PrepareDevice(UsbFlashProgrammer device)
		{
		}

		/// <summary>
		/// Same chain as VerifyDeviceAsync but uses QueryLockFailure and needs its second value
		/// true, showing the DFU message when it is false. A failed open shows nothing.
		/// </summary>
		public async Task<bool> ReadRegInfoWithCheckAsync()
		{
			bool verified = false;
			bool use_bulk = false;
			regInfo = null;
			UsbFlashProgrammer dev = new UsbFlashProgrammer();
			try
			{
				if (string.IsNullOrEmpty(devicePath))
				{
					throw new InvalidOperationException(Langs.no_device + ResourceDecryptor.LoadString(-34406032 ^ -34398062));
				}
				if (dev.OpenDevice(devicePath))
				{
					RecoverLostDevice(dev);
					PrepareDevice(dev);
					use_bulk = true;
					if (dev.EnterBootloader())
					{
						var (isReady, isNormalMode) = dev.QueryLockFailure();
						if (isReady)
						{
							if (isNormalMode)
							{
								regInfo = dev.ReadHeader(Writer.RegInfAddr);
								if (regInfo.HasValue)
								{
									var buffer7 = dev.ReadDeviceInfo(regInfo.Value.InfoAddress);
									var header = regInfo.Value;
									if (buffer7 != null && header.Validate(buffer7))
									{
										verified = true;
									}
									else
									{
										await MessageDialogs.ShowMessageAsync(Langs.dev_inf_access_fail, null, null);
									}
								}
								else
								{
									await MessageDialogs.ShowMessageAsync(Langs.dev_inf_access_fail, null, null);
								}
							}
							else
							{
								await MessageDialogs.ShowMessageAsync(Langs.dev_in_dfu, null, null);
							}
						}
						else
						{
							await MessageDialogs.ShowMessageAsync(Langs.dev_busy, null, null);
						}
					}
					else
					{
						await MessageDialogs.ShowMessageAsync(Langs.dev_busy, null, null);
					}
				}
			}
			catch (Exception ex)
			{
				await MessageDialogs.ShowMessageAsync(ex.Message.ToString(), null, null);
			}
			finally
			{
				if (use_bulk && !verified)
				{
					dev.CloseDevice();
				}
			}
			if (verified)
			{
				session = dev;
			}
			return verified;
		}

		/// <summary>
		/// Silent form of ReadRegInfoWithCheckAsync: any failed step just returns false, and only
		/// an exception shows a dialog. On success the opened device replaces session.
		/// </summary>
		public async Task<bool> ProbeDeviceIdAsync()
		{
			bool verified = false;
			bool use_bulk = false;
			regInfo = null;
			UsbFlashProgrammer dev = new UsbFlashProgrammer();
			try
			{
				if (string.IsNullOrEmpty(devicePath))
				{
					throw new InvalidOperationException(Langs.no_device + ResourceDecryptor.LoadString(-184040408 >> 5 ^ -5759037));
				}
				if (dev.OpenDevice(devicePath))
				{
					RecoverLostDevice(dev);
					PrepareDevice(dev);
					use_bulk = true;
					if (dev.EnterBootloader())
					{
						var (isReady, isNormalMode) = dev.QueryLockFailure();
						if (isReady && isNormalMode)
						{
							regInfo = dev.ReadHeader(Writer.RegInfAddr);
							if (regInfo.HasValue)
							{
								var buffer7 = dev.ReadDeviceInfo(regInfo.Value.InfoAddress);
								var header = regInfo.Value;
								if (buffer7 != null && header.Validate(buffer7))
								{
									verified = true;
								}
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				await MessageDialogs.ShowMessageAsync(ex.Message.ToString(), null, null);
			}
			finally
			{
				if (use_bulk && !verified)
				{
					dev.CloseDevice();
				}
			}
			if (verified)
			{
				session = dev;
			}
			return verified;
		}

		/// <summary>
		/// Reads 8 bytes on vendor code 1 and block-copies them as raw bytes into two uints, one
		/// per slot, so each id is in the host's byte order. An id equal to exactly 0xFFFFFF
		/// becomes 0.
		/// </summary>
		public bool TryReadDeviceIds(out uint[] ids)
		{
			ids = Array.Empty<uint>();
			byte[] data;
			if (TryReceiveData(UsbFlashProgrammer.UsbCommand.Vendor, 1, out data, 8) && data.Length == 8)
			{
				ids = new uint[2];
				Buffer.BlockCopy(data, 0, ids, 0, 8);
				if (ids[0] == 0xFFFFFFu)
				{
					ids[0] = 0u;
				}
				if (ids[1] == 0xFFFFFFu)
				{
					ids[1] = 0u;
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Sends payload 1 on vendor code 2; TryPowerOff sends 0 on the same code. With
		/// waitPowerReady the thread blocks for 50 ms after success.
		/// </summary>
		public bool TryPowerCycle(bool waitPowerReady = true)
		{
			byte[] array = new byte[1];
			array[0] = 1;
			byte b = 1;
			if (TrySendData(UsbFlashProgrammer.UsbCommand.Vendor, 2, array, b))
			{
				if (waitPowerReady)
				{
					Thread.Sleep(50);
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Opens and checks a session, then powers the socket; if powering fails the new session is
		/// closed again.
		/// </summary>
		public async Task<bool> TryPowerOnAsync()
		{
			if (await ReadRegInfoWithCheckAsync())
			{
				if (TryPowerCycle(true))
				{
					return true;
				}
				CloseSession();
			}
			return false;
		}

		public bool TryPowerOff()
		{
			byte[] array = new byte[1];
			array[0] = 0;
			byte b = 1;
			if (TrySendData(UsbFlashProgrammer.UsbCommand.Vendor, 2, array, b))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Order matters: power off is sent while the session exists, the read pipe is flushed, and
		/// only then is the session dropped.
		/// </summary>
		public void ResetAndClose()
		{
			TryPowerOff();
			session?.FlushReadPipe();
			CloseSession();
		}

		public bool IsSupported()
		{
			return true;
		}

		public bool IsAvailable()
		{
			return true;
		}

		/// <summary>
		/// Needs a chip in exactly one slot; none or both gives false without sending. Vendor code
		/// 5 gets 0 when the chip is in the first slot and 1 when it is in the second. For example,
		/// ids {0x02000010, 0} send 0.
		/// </summary>
		public bool TrySwitchBootMode(in uint[] id)
		{
			if (GetIdState(id[0]) == IdState.Null && GetIdState(id[1]) == IdState.Null)
			{
				return false;
			}
			if (GetIdState(id[0]) != IdState.Null && GetIdState(id[1]) != IdState.Null)
			{
				return false;
			}
			byte[] array = new byte[1];
			if (GetIdState(id[0]) != IdState.Null)
			{
				array[0] = 0;
			}
			else
			{
				array[0] = 1;
			}
			byte b = 1;
			return TrySendData(UsbFlashProgrammer.UsbCommand.Vendor, 5, array, b);
		}

		/// <summary>
		/// With no session the nullable tuple defaults to (false, null), so the result is an empty
		/// string.
		/// </summary>
		public string GetDeviceVersion()
		{
			(bool, string) result = (session?.ReadVersion()).GetValueOrDefault();
			if (result.Item1)
			{
				return result.Item2;
			}
			return "";
		}

		/// <summary>
		/// The top byte is tested before the null test, so 0x01FFFFFF is PreAssocated and
		/// 0x02000000 is AssocatedByMe. Any other value is Null when it is 0 or its low 24 bits are
		/// all ones (0x03FFFFFF). Everything else, such as 0x03000001, is AssocatedByOthers.
		/// </summary>
		public static IdState GetIdState(uint id)
		{
			if ((id & 0xFF000000u) == 16777216)
			{
				return IdState.PreAssocated;
			}
			if ((id & 0xFF000000u) == 33554432)
			{
				return IdState.AssocatedByMe;
			}
			if (id == 0 || (id & 0xFFFFFF) == 16777215)
			{
				return IdState.Null;
			}
			return IdState.AssocatedByOthers;
		}

		/// <summary>
		/// True when both ids are AssocatedByOthers and share their low 24 bits; for example,
		/// 0x03123456 and 0x04123456 match.
		/// </summary>
		public static bool IsDuplicateId(uint[] ids)
		{
			if (GetIdState(ids[0]) == IdState.AssocatedByOthers && GetIdState(ids[1]) == IdState.AssocatedByOthers && (ids[0] & 0xFFFFFF) == (ids[1] & 0xFFFFFF))
			{
				return true;
			}
			return false;
		}

		public static string GetSelectedDevicePath()
		{
			return BurnPara.Instance.SelDevicePath;
		}

		/// <summary>
		/// 60 zero bytes, ready for TryAppendRecord; a zero first byte means no records.
		/// </summary>
		public byte[] CreateEmptyBuffer()
		{
			byte[] array = new byte[60];
			Array.Fill(array, (byte)0);
			return array;
		}

		/// <summary>
		/// Records are a length byte followed by that many bytes, and a zero length byte ends the
		/// list. Walking [2,a,b,1,c,0,...] moves the offset 0, 3, 5 and stops at 5. A length byte
		/// that points past the end leaves the result above buffer.Length.
		/// </summary>
		private int GetUsedLength(ref byte[] buffer)
		{
			int num = 0;
			for (int i = 0; i < buffer.Length; i = num)
			{
				if (buffer[i] == 0)
				{
					break;
				}
				num += buffer[i] + 1;
			}
			return num;
		}

		/// <summary>
		/// Goes negative if the last length byte points past the end, so any append then fails.
		/// </summary>
		private int GetFreeLength(ref byte[] buffer)
		{
			return buffer.Length - GetUsedLength(ref buffer);
		}

		private int GetAppendOffset(ref byte[] buffer)
		{
			return GetUsedLength(ref buffer);
		}

		/// <summary>
		/// Needs room for the length byte plus the data; in a 60-byte buffer using 5, a 54-byte
		/// record fits and a 55-byte one does not. An empty para writes a zero length byte, which
		/// reads as the end marker, so nothing is added.
		/// </summary>
		public bool TryAppendRecord(ref byte[] buffer, params byte[] para)
		{
			if (GetFreeLength(ref buffer) >= para.Length + 1)
			{
				int num = GetAppendOffset(ref buffer);
				buffer[num] = (byte)para.Length;
				Array.Copy(para, 0, buffer, num + 1, para.Length);
				return true;
			}
			return false;
		}

		public void ClearBuffer(ref byte[] buffer)
		{
			Array.Clear(buffer, 0, buffer.Length);
		}

		/// <summary>
		/// Packs the command byte and the address low byte first: address 0x00012345 gives command,
		/// 45, 23, 01, 00, sent on vendor code 6.
		/// </summary>
		public bool TrySendAddressCommand(UsbFlashProgrammer.AddressCommand command, uint address)
		{
			byte[] array = new byte[5];
			array[0] = (byte)command;
			array[1] = (byte)address;
			array[2] = (byte)(address >> 8);
			array[3] = (byte)(address >> 16);
			array[4] = (byte)(address >> 24);
			byte[] para = array;
			return TrySendData(UsbFlashProgrammer.UsbCommand.Vendor, 6, para, (byte)para.Length);
		}

		/// <summary>
		/// Reads 4 bytes on vendor code 9 and converts them in the host's byte order; status is
		/// left unchanged when the read fails.
		/// </summary>
		public bool TryReadStatus(ref uint status)
		{
			byte[] array = new byte[4];
			byte length = (byte)array.Length;
			if (TryReceiveData(UsbFlashProgrammer.UsbCommand.Vendor, 9, out array, length))
			{
				status = BitConverter.ToUInt32(array, 0);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Polls every 50 ms until status reads 0 or timeout milliseconds pass; with 1000 that is
		/// about 20 polls. Subtracting unsigned tick counts keeps the elapsed time correct when
		/// Environment.TickCount wraps. A failed status read ends the wait with false at once.
		/// </summary>
		public bool WaitUntilReady(uint timeout)
		{
			bool result = false;
			uint num = (uint)Environment.TickCount;
			while ((uint)Environment.TickCount - num < timeout)
			{
				uint status = 0u;
				if (!TryReadStatus(ref status))
				{
					break;
				}
				if (status == 0)
				{
					result = true;
					break;
				}
				Thread.Sleep(50);
			}
			return result;
		}

		/// <summary>
		/// Command byte, then address and length, each low byte first, sent on vendor code 7. The
		/// pipe is flushed first so stale data is not read as the reply.
		/// </summary>
		public bool TrySendAddressAndLength(UsbFlashProgrammer.AddressCommand command, uint address, uint length)
		{
			byte[] array = new byte[9];
			array[0] = (byte)command;
			array[1] = (byte)address;
			array[2] = (byte)(address >> 8);
			array[3] = (byte)(address >> 16);
			array[4] = (byte)(address >> 24);
			array[5] = (byte)length;
			array[6] = (byte)(length >> 8);
			array[7] = (byte)(length >> 16);
			array[8] = (byte)(length >> 24);
			byte[] para = array;
			TryResetDevice();
			return TrySendData(UsbFlashProgrammer.UsbCommand.Vendor, 7, para, (byte)para.Length);
		}

		public bool TrySendWithTimeout(byte[] data, int length, int timeout = 2000)
		{
			return TrySendRaw(data, length, timeout);
		}

		/// <summary>
		/// Makes at most two request-and-read attempts, each sending address and length before
		/// reading into buffer. The thread runs at Highest priority during the transfer and is then
		/// set to Normal, not to the priority it had before.
		/// </summary>
		public bool TrySendWithRetry(UsbFlashProgrammer.AddressCommand command, uint address, byte[] buffer, uint length, int timeout = 5000)
		{
			int num = 0;
			bool flag = false;
			Thread.CurrentThread.Priority = ThreadPriority.Highest;
			while (num++ < 2 && !flag)
			{
				if (TrySendAddressAndLength(command, address, length))
				{
					flag = TryReadBuffer(ref buffer, length, timeout);
				}
			}
			Thread.CurrentThread.Priority = ThreadPriority.Normal;
			return flag;
		}

		public bool TryPingDevice()
		{
			return TrySendCommand(UsbFlashProgrammer.UsbCommand.Vendor, 8, 1000);
		}

		/// <summary>
		/// primary wins: when it is set, the other two flags are sent as 0 whatever was passed. The
		/// serialized header goes out on vendor code 4. For example, TrySetTertiaryFlag sends flags
		/// 0, 0, 1.
		/// </summary>
		public bool TrySetFlags(bool primary, bool secondary, bool tertiary)
		{
			UsbFlashProgrammer.ResponseHeader header = default(UsbFlashProgrammer.ResponseHeader);
			header.PrimaryFlag = (byte)(primary ? 1 : 0);
			if (primary)
			{
				header.SecondaryFlag = 0;
				header.ok = 0;
			}
			else
			{
				header.SecondaryFlag = (byte)(secondary ? 1 : 0);
				header.ok = (byte)(tertiary ? 1 : 0);
			}
			byte[] para = Serialization.ByteSerializer.Serialize(header);
			return TrySendData(UsbFlashProgrammer.UsbCommand.Vendor, 4, para, (byte)para.Length);
		}

		public bool TrySetPrimaryFlag()
		{
			return TrySetFlags(true, false, false);
		}

		public bool TrySetTertiaryFlag()
		{
			return TrySetFlags(false, false, true);
		}

		public bool TrySetSecondaryFlag()
		{
			return TrySetFlags(false, true, false);
		}

		/// <summary>
		/// Neither pass nor fail: the state a stopped job leaves.
		/// </summary>
		public bool TrySetStopFlag()
		{
			return TrySetFlags(false, false, false);
		}

		public byte[] ReadBlockIfReady()
		{
			// EnterBootloader must succeed five times in a row; the && chain stops at the first
			// failure and returns null.
			if (session != null && session.EnterBootloader() && session.EnterBootloader() && session.EnterBootloader() && session.EnterBootloader() && session.EnterBootloader())
			{
				return session?.ReadBlock();
			}
			return null;
		}

		/// <summary>
		/// Returns true only when the device was ready, not in DFU, and ExitBootloader succeeded.
		/// Being ready and already in DFU returns false. The device is always closed: explicitly
		/// after the checks, or in finally if an exception came after opening. Exceptions are
		/// swallowed.
		/// </summary>
		public async Task<bool> CheckDeviceModeAsync()
		{
			bool flag = false;
			bool flag2 = false;
			bool flag3 = false;
			UsbFlashProgrammer dev = new UsbFlashProgrammer();
			try
			{
				if (string.IsNullOrEmpty(devicePath))
				{
					throw new InvalidOperationException(Langs.no_device + ResourceDecryptor.LoadString(unchecked(-1775327603 - 837083439) ^ 1682564284));
				}
				if (dev.OpenDevice(devicePath))
				{
					RecoverLostDevice(dev);
					PrepareDevice(dev);
					flag2 = true;
					if (dev.EnterBootloader())
					{
						var (isReady, isInDfu) = dev.QueryLockStatus();
						if (isReady)
						{
							if (isInDfu)
							{
								flag = true;
							}
							else if (dev.ExitBootloader())
							{
								flag = true;
								flag3 = true;
							}
						}
					}
					dev.CloseDevice();
					// Cleared after the explicit close so finally does not close the device a
					// second time.
					flag2 = false;
				}
			}
			catch (Exception)
			{
			}
			finally
			{
				if (flag2 && !flag)
				{
					dev.CloseDevice();
				}
			}
			return flag3;
		}

		/// <summary>
		/// Only opens the device, with no bootloader or header checks, and keeps it as the session
		/// on success; exceptions give false.
		/// </summary>
		public bool TryOpenDevice()
		{
			bool result = false;
			UsbFlashProgrammer dev = new UsbFlashProgrammer();
			try
			{
				if (string.IsNullOrEmpty(devicePath))
				{
					throw new InvalidOperationException(Langs.no_device + ResourceDecryptor.LoadString(52982214 ^ 52973604));
				}
				if (dev.OpenDevice(devicePath))
				{
					result = true;
				}
			}
			catch (Exception)
			{
			}
			if (result)
			{
				session = dev;
			}
			return result;
		}
	}

	/// <summary>
	/// Disposing resets and closes the session, so a programmer can be used in a using block.
	/// </summary>
	internal partial class ChipProgrammer : IDisposable
	{
		public void Dispose()
		{
			ResetAndClose();
		}
	}
}

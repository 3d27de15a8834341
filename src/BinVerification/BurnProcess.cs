/*
 * Streams a bin file to a chip programmer and then reads the chip back to compare it with the same
 * file. Two fill lists, ID and UQID, are applied to every chunk in both passes. The write step
 * reads the file chunk by chunk, encodes each chunk with its file offset and sends it through
 * Channel. It then writes each list's leftover bytes at a separate address. The verify step reads
 * the same ranges through the flash Session, encodes them the same way and compares, while the
 * shared BurnSession flag Confirmed, cleared by the first failure, makes every later stage skip
 * and BurnPara.Instance.Stop ends either pass between chunks.
 */
using PrileNia.Resources;
using Microsoft.Win32.SafeHandles;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Shell;
using System.Windows.Threading;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media.Animation;
using Newtonsoft.Json.Linq;
using System.Threading.Channels;
using System.Reflection.Emit;


namespace BinVerification
{
    internal static partial class Verifier
    {
private sealed partial class ChipWriteStep
{
	/// <summary>
	/// Streams the file through Channel, then writes the ID and UQID entries at their own
	/// addresses; a failure clears Confirmed and leaves the message in FilePath.
	/// </summary>
	[AsyncStateMachine(typeof(TailWriteMachine))]
	internal Task WriteTailAsync()
	{
		TailWriteMachine stateMachine = default(TailWriteMachine);
		stateMachine.Builder = AsyncTaskMethodBuilder.Create();
		stateMachine.Owner = this;
		stateMachine.State = -1;
		// Start runs MoveNext at once on the calling thread, and MoveNext has no await, so the
		// whole write has finished or failed before this Task is returned.
		stateMachine.Builder.Start(ref stateMachine);
		return stateMachine.Builder.Task;
	}

	[StructLayout(LayoutKind.Auto)]
	private partial struct TailWriteMachine : IAsyncStateMachine
	{
		public int State;

		public AsyncTaskMethodBuilder Builder;

		public ChipWriteStep Owner;

		void IAsyncStateMachine.MoveNext()
		{
			ChipWriteStep step = Owner;
			try
			{
				// Loops until BytesWritten reaches the file length or Stop is set; leaving because
				// of Stop does not touch Confirmed.
				while (step.BytesWritten < step.Session.State.File.Length && !BurnPara.Instance.Stop)
				{
					// Chunk size is the buffer length cut to what remains: with a 10000-byte file
					// and a 4096-byte buffer the reads are 4096, 4096, then 1808.
					step.read = step.ChunkBuffer.Length;
					if (step.BytesWritten + step.read > step.Session.State.File.Length)
					{
						step.read = (int)(step.Session.State.File.Length - step.BytesWritten);
					}
					// read takes the count Read actually returned, and the stream is never sought,
					// so its position must equal BytesWritten when the step starts.
					step.read = step.Session.State.File.Read(step.ChunkBuffer, 0, step.read);
					// Both fill lists get the chunk by ref with its file offset and real length
					// before encoding, so whatever they change in it is what gets encoded and
					// sent.
					Verifier.FillBytesFromEntries(ref step.PrimaryBlocks, (uint)step.BytesWritten, ref step.ChunkBuffer, step.read);
					Verifier.FillBytesFromEntries(ref step.SecondaryBlocks, (uint)step.BytesWritten, ref step.ChunkBuffer, step.read);
					// The encoding is keyed by the chunk's file offset; the verify step encodes
					// its read-back bytes with the same offset before comparing.
					UqidChipEncoding.UqidChipHelper.EncodeBuffer(step.ChunkBuffer, step.read, (uint)step.BytesWritten);
					// A send not done within 2000 clears Confirmed, sets the write error text and
					// ends the loop without advancing BytesWritten.
					if (!step.Session.State.Channel.TrySendWithTimeout(step.ChunkBuffer, step.read, 2000))
					{
						step.Session.State.Flags.Confirmed = false;
						step.Session.FilePath = Langs.write_ng + Localization.ResourceDecryptor.LoadString(unchecked(-(-1198704321)) ^ 1198672599);
						break;
					}
					step.BytesWritten += step.read;
					// The 100L keeps the multiplication in long; the UI only changes when the
					// integer percent rises, e.g. 40, 81, 100 for the 10000-byte file above.
					step.PercentDone = (int)(step.BytesWritten * 100L / step.Session.State.File.Length);
					if (step.PercentDone > step.LastReportedPercent)
					{
						UIInfo.Instance.ProgressValue = step.PercentDone;
						step.LastReportedPercent = step.PercentDone;
					}
				}
				// Waits up to 2000 for the programmer to be ready before the fill stages, even
				// after a failed or stopped loop.
				step.Session.State.Channel.WaitUntilReady(2000u);
				// The ID fill runs only when TryGetUnfilledAddress returns false, nothing has
				// failed and Stop is unset; the value it leaves in UnfilledAddress is used for
				// both the address command and the encoding.
				if (!Verifier.TryGetUnfilledAddress(step.PrimaryBlocks, ref step.UnfilledAddress) && step.Session.State.Flags.Confirmed && !BurnPara.Instance.Stop)
				{
					step.Session.State.Flags.Confirmed = step.Session.State.Channel.TrySendAddressCommand(UsbSupport.UsbFlashProgrammer.AddressCommand.SPIEEPROM_Address, step.UnfilledAddress);
					if (!step.Session.State.Flags.Confirmed)
					{
						step.Session.FilePath = Langs.fill_id_fail + Localization.ResourceDecryptor.LoadString(654642151 ^ 654639711);
					}
					// GetUnfilledBytes is called even after a failed address command, but its
					// bytes are only encoded and sent while Confirmed holds and the result is
					// non-null.
					byte[] bytes = Verifier.GetUnfilledBytes(step.PrimaryBlocks);
					if (bytes != null && step.Session.State.Flags.Confirmed)
					{
						UqidChipEncoding.UqidChipHelper.EncodeBuffer(bytes, bytes.Length, step.UnfilledAddress);
						step.Session.State.Flags.Confirmed = step.Session.State.Channel.TrySendWithTimeout(bytes, bytes.Length, 1000);
						if (!step.Session.State.Flags.Confirmed)
						{
							step.Session.FilePath = Langs.fill_id_fail + Localization.ResourceDecryptor.LoadString(unchecked(-(450658404)) ^ -450628674);
						}
						// A 300 readiness wait follows each fill send.
						step.Session.State.Channel.WaitUntilReady(300u);
					}
				}
				// This note depends only on Confirmed and an existing ID list, so it is also
				// written when TryGetUnfilledAddress returned true and no ID write took place.
				if (step.Session.State.Flags.Confirmed && step.PrimaryBlocks != null)
				{
					UIInfo instance = UIInfo.Instance;
					DefaultInterpolatedStringHandler line = new DefaultInterpolatedStringHandler(6, 3);
					line.AppendFormatted(Langs.filled_id);
					line.AppendLiteral(Localization.ResourceDecryptor.LoadString(~-812546357 ^ 812578078));
					line.AppendFormatted(BurnPara.Instance.FillID);
					line.AppendLiteral(Localization.ResourceDecryptor.LoadString(~-32190109 ^ 32219822));
					line.AppendFormatted(BurnPara.Instance.FillAddrStr);
					line.AppendLiteral(Localization.ResourceDecryptor.LoadString(825176751 >> 1 ^ 412586223));
					instance.NoteAddLineString(line.ToStringAndClear());
				}
				// Same sequence for the UQID list, reusing UnfilledAddress; it is skipped once the
				// loop or the ID stage has cleared Confirmed.
				if (!Verifier.TryGetUnfilledAddress(step.SecondaryBlocks, ref step.UnfilledAddress) && step.Session.State.Flags.Confirmed && !BurnPara.Instance.Stop)
				{
					step.Session.State.Flags.Confirmed = step.Session.State.Channel.TrySendAddressCommand(UsbSupport.UsbFlashProgrammer.AddressCommand.SPIEEPROM_Address, step.UnfilledAddress);
					if (!step.Session.State.Flags.Confirmed)
					{
						step.Session.FilePath = Langs.fill_uqid_fail + Localization.ResourceDecryptor.LoadString(963667126 ^ 963669262);
					}
					byte[] bytes2 = Verifier.GetUnfilledBytes(step.SecondaryBlocks);
					if (bytes2 != null && step.Session.State.Flags.Confirmed)
					{
						UqidChipEncoding.UqidChipHelper.EncodeBuffer(bytes2, bytes2.Length, step.UnfilledAddress);
						step.Session.State.Flags.Confirmed = step.Session.State.Channel.TrySendWithTimeout(bytes2, bytes2.Length, 1000);
						if (!step.Session.State.Flags.Confirmed)
						{
							step.Session.FilePath = Langs.fill_uqid_fail + Localization.ResourceDecryptor.LoadString(963667126 ^ 963700884);
						}
						step.Session.State.Channel.WaitUntilReady(300u);
					}
				}
				if (step.Session.State.Flags.Confirmed && step.SecondaryBlocks != null)
				{
					// NoteFilledUqid gets the old Cancelled value before it is set true, so the
					// first call for this chip passes false and any later one passes true.
					UqidChipEncoding.UqidChipHelper.NoteFilledUqid(step.Session.State.Flags.Cancelled);
					step.Session.State.Flags.Cancelled = true;
				}
			}
			catch (Exception exception)
			{
				// Any exception from the stream, programmer or helpers faults the returned Task;
				// the catch leaves Confirmed as it was.
				State = -2;
				Builder.SetException(exception);
				return;
			}
			State = -2;
			Builder.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			Builder.SetStateMachine(stateMachine);
		}
	}
}

private sealed partial class BurnJob
{
	/// <summary>
	/// Holds the same kinds of per-run state as BinVerifyStep: chunk count, chunk buffer, file
	/// offset, two fill lists, second buffer, progress pair, fill address and result.
	/// </summary>
	public int read;

	public byte[] ReadBuffer;

	public long Offset;

	public List<FillEntry> FillIdSegments;

	public List<FillEntry> FillUqidSegments;

	public byte[] ExpectedBuffer;

	public int Percent;

	public int LastPercent;

	public uint SegmentOffset;

	public VerifyStep Result;

	public BurnJob()
	{
	}

	/// <summary>
	/// The returned Task completes when the machine calls SetResult or SetException on its builder.
	/// </summary>
	[AsyncStateMachine(typeof(BurnStateMachine))]
	internal Task BurnAsync()
	{
		BurnStateMachine stateMachine = default(BurnStateMachine);
		stateMachine.Builder = AsyncTaskMethodBuilder.Create();
		stateMachine.Owner = this;
		stateMachine.State = -1;
		stateMachine.Builder.Start(ref stateMachine);
		return stateMachine.Builder.Task;
	}

	[StructLayout(LayoutKind.Auto)]
	private partial struct BurnStateMachine : IAsyncStateMachine
	{
		public int State;

		public AsyncTaskMethodBuilder Builder;

		public BurnJob Owner;
	}
}

/// <summary>
/// One chip's file and programmers, shared by the write and verify steps of an auto run. Only
/// the programmer of the chosen chip type is set: Port for the I2C EEPROM, Channel for the SPI
/// EEPROM, Session for the flash.
/// </summary>
private sealed class BurnSession
{
	/// <summary>
	/// Both steps read it forward from its current position up to Length and neither seeks.
	/// </summary>
	public FileStream File;

	public I2cEeprom.I2cEepromProgrammer Port;

	public SpiEeprom.SpiEepromProgrammer Channel;

	public Flashing.FlashProgrammer Session;

	/// <summary>
	/// A struct held in a field, so the steps change its members in place through the session
	/// reference they share.
	/// </summary>
	public BurnFlags Flags;
}

/// <summary>
/// Confirmed is cleared by the first failed step. Cancelled turns true once the UQID note has
/// been written for this chip.
/// </summary>
private struct BurnFlags
{
	public bool Confirmed;

	public bool Cancelled;
}

/// <summary>
/// State of a write step; FilePath receives the error text of a failed write or fill.
/// </summary>
private sealed class FileTransferContext
{
	public string FilePath;

	public BurnSession State;
}

/// <summary>
/// ErrorMessage must be non-null before verification because its Length is read; it holds the text
/// of the failure that cleared Confirmed, and at most one stage sets it since each later stage
/// needs Confirmed.
/// </summary>
private sealed class VerifyStep
{
	public string ErrorMessage;

	public BurnSession Target;

	public VerifyStep()
	{
	}
}

/// <summary>
/// buffer holds file bytes with the fill lists applied, ExpectedBuffer receives what the chip
/// returns, and Offset is the file position of the next chunk.
/// </summary>
private sealed class BinVerifyStep
{
	public int read;

	public byte[] buffer;

	public long Offset;

	public List<FillEntry> l_addr;

	public List<FillEntry> FillUqidSegments;

	public byte[] ExpectedBuffer;

	public int Percent;

	public int LastPercent;

	public uint SegmentOffset;

	public VerifyStep Result;

	public BinVerifyStep()
	{
	}

	[AsyncStateMachine(typeof(VerifyStateMachine))]
	internal Task VerifyAsync()
	{
		// 读取芯片数据并校验
		VerifyStateMachine stateMachine = default(VerifyStateMachine);
		// As with the write step, MoveNext has no await, so the whole verification has run by the
		// time the Task is returned.
		stateMachine.Builder = AsyncTaskMethodBuilder.Create();
		stateMachine.Owner = this;
		stateMachine.State = -1;
		stateMachine.Builder.Start(ref stateMachine);
		return stateMachine.Builder.Task;
	}

	[StructLayout(LayoutKind.Auto)]
	private struct VerifyStateMachine : IAsyncStateMachine
	{
		public int State;

		public AsyncTaskMethodBuilder Builder;

		public BinVerifyStep Owner;

		void IAsyncStateMachine.MoveNext()
		{
			BinVerifyStep step = Owner;
			try
			{
				// The stream must be positioned at Offset when the step starts, since Read is used
				// without seeking.
				while (step.Offset < step.Result.Target.File.Length && !BurnPara.Instance.Stop)
				{
					step.read = step.buffer.Length;
					if (step.Offset + step.read > step.Result.Target.File.Length)
					{
						step.read = (int)(step.Result.Target.File.Length - step.Offset);
					}
					step.read = step.Result.Target.File.Read(step.buffer, 0, step.read);
					Verifier.FillBytesFromEntries(ref step.l_addr, (uint)step.Offset, ref step.buffer, step.read);
					Verifier.FillBytesFromEntries(ref step.FillUqidSegments, (uint)step.Offset, ref step.buffer, step.read);
					// Reads read bytes from the chip at the chunk's file offset into
					// ExpectedBuffer with a 2000 timeout; false leads to the read-failure branch
					// below.
					if (step.Result.Target.Session.TrySendWithRetry(UsbSupport.UsbFlashProgrammer.AddressCommand.ReadFlash, (uint)step.Offset, step.ExpectedBuffer, (uint)step.read, 2000))
					{
						UqidChipEncoding.UqidChipHelper.EncodeBuffer(step.ExpectedBuffer, step.read, (uint)step.Offset);
						// A non-negative result is used as the index of a differing byte: for a
						// chunk at Offset 8192 and index 5 the message shows the file byte, the
						// chip byte and address 8197.
						int num2 = Verifier.CompareBytesFrom(ref step.buffer, ref step.ExpectedBuffer, 0, step.read);
						if (num2 >= 0)
						{
							step.Result.Target.Flags.Confirmed = false;
							VerifyStep obj = step.Result;
							DefaultInterpolatedStringHandler handler = new DefaultInterpolatedStringHandler(17, 6);
							handler.AppendFormatted(Langs.verify_ng);
							handler.AppendLiteral(Localization.ResourceDecryptor.LoadString(-1839021762 ^ -1839052582));
							handler.AppendFormatted(Langs.file);
							handler.AppendLiteral(Localization.ResourceDecryptor.LoadString(2049325535 ^ 2049355823));
							handler.AppendFormatted(step.buffer[num2], Localization.ResourceDecryptor.LoadString(unchecked(-(450658404)) ^ -450662498));
							handler.AppendLiteral(Localization.ResourceDecryptor.LoadString(-47029932 ^ -46994072));
							handler.AppendFormatted(Langs.chip);
							handler.AppendLiteral(Localization.ResourceDecryptor.LoadString(-562420263 ^ -562385879));
							handler.AppendFormatted(step.ExpectedBuffer[num2], Localization.ResourceDecryptor.LoadString(-1438502636 ^ -1438506730));
							handler.AppendLiteral(Localization.ResourceDecryptor.LoadString(-47029932 ^ -46995282));
							handler.AppendFormatted(step.Offset + num2, Localization.ResourceDecryptor.LoadString(1361473442 ^ 1361469460));
							obj.ErrorMessage = handler.ToStringAndClear();
							break;
						}
						step.Offset += step.read;
						// Same rising-only progress rule as the write loop.
						step.Percent = (int)(step.Offset * 100 / step.Result.Target.File.Length);
						if (step.Percent > step.LastPercent)
						{
							UIInfo.Instance.ProgressValue = step.Percent;
							step.LastPercent = step.Percent;
						}
						continue;
					}
					// A failed read clears Confirmed and ends the loop, which also skips both fill
					// checks.
					step.Result.Target.Flags.Confirmed = false;
					step.Result.ErrorMessage = Langs.read_data_fail + Localization.ResourceDecryptor.LoadString(unchecked(1707437377 - -504114613) ^ -2083407084);
					break;
				}
				// Reads as many bytes at SegmentOffset as GetUnfilledBytes returns, encodes them
				// with that address and compares; a null result skips the check and leaves
				// Confirmed unchanged.
				if (!Verifier.TryGetUnfilledAddress(step.l_addr, ref step.SegmentOffset) && step.Result.Target.Flags.Confirmed && !BurnPara.Instance.Stop)
				{
					byte[] bytes = Verifier.GetUnfilledBytes(step.l_addr);
					if (bytes != null)
					{
						if (!step.Result.Target.Session.TrySendWithRetry(UsbSupport.UsbFlashProgrammer.AddressCommand.ReadFlash, step.SegmentOffset, step.ExpectedBuffer, (uint)bytes.Length, 2000))
						{
							step.Result.Target.Flags.Confirmed = false;
							step.Result.ErrorMessage = Langs.fillid_verify_fail + Localization.ResourceDecryptor.LoadString(1025974670 ^ 1025966188);
						}
						else
						{
							UqidChipEncoding.UqidChipHelper.EncodeBuffer(step.ExpectedBuffer, bytes.Length, step.SegmentOffset);
							if (Verifier.CompareBytesFrom(ref bytes, ref step.ExpectedBuffer, 0, bytes.Length) >= 0)
							{
								step.Result.Target.Flags.Confirmed = false;
								step.Result.ErrorMessage = Langs.fillid_verify_fail + Localization.ResourceDecryptor.LoadString(unchecked(-(-58892890)) ^ 58885048);
							}
						}
					}
				}
				// When stopped, the flash programmer is pinged after each fill check.
				if (BurnPara.Instance.Stop)
				{
					step.Result.Target.Session.TryPingDevice();
				}
				// The verified-ID note needs no error text, Confirmed, an ID list and no Stop.
				if (step.Result.ErrorMessage.Length == 0 && step.Result.Target.Flags.Confirmed && step.l_addr != null && !BurnPara.Instance.Stop)
				{
					UIInfo instance = UIInfo.Instance;
					DefaultInterpolatedStringHandler line = new DefaultInterpolatedStringHandler(6, 3);
					line.AppendFormatted(Langs.verified_id);
					line.AppendLiteral(Localization.ResourceDecryptor.LoadString(-2115655166 ^ -2115688920));
					line.AppendFormatted(BurnPara.Instance.FillID);
					line.AppendLiteral(Localization.ResourceDecryptor.LoadString(-47029932 ^ -46994074));
					line.AppendFormatted(BurnPara.Instance.FillAddrStr);
					line.AppendLiteral(Localization.ResourceDecryptor.LoadString(-757218276 ^ -757215836));
					instance.NoteAddLineString(line.ToStringAndClear());
				}
				// Same read-back check for the UQID list, reusing SegmentOffset.
				if (!Verifier.TryGetUnfilledAddress(step.FillUqidSegments, ref step.SegmentOffset) && step.Result.Target.Flags.Confirmed && !BurnPara.Instance.Stop)
				{
					byte[] bytes2 = Verifier.GetUnfilledBytes(step.FillUqidSegments);
					if (bytes2 != null)
					{
						if (!step.Result.Target.Session.TrySendWithRetry(UsbSupport.UsbFlashProgrammer.AddressCommand.ReadFlash, step.SegmentOffset, step.ExpectedBuffer, (uint)bytes2.Length, 2000))
						{
							step.Result.Target.Flags.Confirmed = false;
							step.Result.ErrorMessage = Langs.fill_uqid_verify_fail + Localization.ResourceDecryptor.LoadString(1838232859 ^ 1838224633);
						}
						else
						{
							UqidChipEncoding.UqidChipHelper.EncodeBuffer(step.ExpectedBuffer, bytes2.Length, step.SegmentOffset);
							if (Verifier.CompareBytesFrom(ref bytes2, ref step.ExpectedBuffer, 0, bytes2.Length) >= 0)
							{
								step.Result.Target.Flags.Confirmed = false;
								step.Result.ErrorMessage = Langs.fill_uqid_verify_fail + Localization.ResourceDecryptor.LoadString(-905875672 >> 6 ^ -14146466);
							}
						}
					}
				}
				if (BurnPara.Instance.Stop)
				{
					step.Result.Target.Session.TryPingDevice();
				}
				if (step.Result.ErrorMessage.Length == 0 && step.Result.Target.Flags.Confirmed && step.FillUqidSegments != null && !BurnPara.Instance.Stop)
				{
					// Flags is shared with the write step, so when the write step has already
					// noted this chip's UQID, true is passed here.
					UqidChipEncoding.UqidChipHelper.NoteVerifiedUqid(step.Result.Target.Flags.Cancelled);
					step.Result.Target.Flags.Cancelled = true;
				}
			}
			catch (Exception exception)
			{
				// Exceptions fault the returned Task without setting ErrorMessage or clearing
				// Confirmed.
				State = -2;
				Builder.SetException(exception);
				return;
			}
			State = -2;
			Builder.SetResult();
		}

		[DebuggerHidden]
		void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
		{
			Builder.SetStateMachine(stateMachine);
		}
	}
}
}
}

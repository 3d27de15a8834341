/*
 * Writes a binary image to a chip over I2C, verifies it by reading it back, and wraps an ID write
 * in a task. PostWriteContext.ReadStateMachine reads the stream in Buffer-sized chunks. It patches
 * each chunk from the head and tail fill lists, encodes it by chip address and sends it, then
 * writes any leftover head and tail fill bytes. PostVerifyContext.VerifyAsync reads the same
 * ranges back, applies the same encoding and compares them with the file bytes. Both share
 * BurnPara.Instance.Stop, the UIInfo progress bar and the owner's State.Succeeded and
 * State.Finished flags; each step after a failure checks Succeeded and skips sending.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using BinVerification;
using PrileNia.Resources;
using Localization;
using UqidChipEncoding;
using UsbSupport;

namespace BinaryBurnVerification
{
	internal partial class BurnWorkflow
	{
		private sealed partial class PostWriteContext
		{
			private partial struct ReadStateMachine : IAsyncStateMachine
			{
				/// <summary>
				/// Runs the whole post-write sequence in one call: stream write, head fill,
				/// progress note, tail fill, finish flag. Any exception thrown inside, such as an
				/// I/O error or a zero TotalLength in the percent division, is caught below and
				/// faults the task.
				/// </summary>
				void IAsyncStateMachine.MoveNext()
				{
					PostWriteContext context = Owner;
					try
					{
						// The stream is read without seeking, so the stream's own position must
						// match context.Position when this starts. Setting BurnPara.Instance.Stop
						// ends the loop before the next chunk.
						while (context.Position < context.Owner.Stream.Length && !BurnPara.Instance.Stop)
						{
							context.read = context.Buffer.Length;
							// Clamps the last chunk: with a 4096-byte Buffer, Length 10000 and
							// Position 8192, read becomes 10000 - 8192 = 1808.
							if (context.Position + context.read > context.Owner.Stream.Length)
							{
								context.read = (int)(context.Owner.Stream.Length - context.Position);
							}
							// Read may return fewer bytes than asked, so read is reassigned and
							// only that many bytes are patched, encoded, sent and counted.
							context.read = context.Owner.Stream.Read(context.Buffer, 0, context.read);
							// Both fill lists are applied to the raw chunk at its chip address
							// before encoding, so fill bytes that land in this range go out in
							// place of the file bytes.
							Verifier.FillBytesFromEntries(ref context.HeadBlocks, (uint)context.chip_addr, ref context.Buffer, context.read);
							Verifier.FillBytesFromEntries(ref context.TailBlocks, (uint)context.chip_addr, ref context.Buffer, context.read);
							UqidChipHelper.EncodeBuffer(context.Buffer, context.read, (uint)context.chip_addr);
							// A send failure stores an error and breaks out of the loop; Position
							// and the counters are not advanced for the failed chunk.
							context.Owner.State.Succeeded = context.Owner.I2cPort.TrySendWithTimeout(context.Buffer, context.read, 2000);
							if (!context.Owner.State.Succeeded)
							{
								context.ErrorMessage = Langs.write_ng + ResourceDecryptor.LoadString(unchecked(297633511 + 1624546972) ^ 1922214293);
								break;
							}
							context.Position += context.read;
							// chip_addr and ChipOffset advance together. chip_addr locates fill
							// entries and the encoding address, and ChipOffset drives progress.
							context.chip_addr += context.read;
							context.ChipOffset += context.read;
							// Example: ChipOffset 5000 of TotalLength 20000 gives 25. The UI is
							// only updated when the integer percent rises, so it changes at most
							// once per percent.
							context.Percent = (int)(context.ChipOffset * 100 / context.TotalLength);
							if (context.Percent > context.LastPercent)
							{
								UIInfo.Instance.ProgressValue = context.Percent;
								context.LastPercent = context.Percent;
							}
						}
						// Runs even after a failed send or a stop, so the port is always waited on
						// before any fill write.
						context.Owner.I2cPort.WaitUntilReady(2000u);
						// The head fill block is written only when TryGetUnfilledAddress returns
						// false, using the FillId it leaves behind, and only if nothing has failed
						// or stopped.
						if (!Verifier.TryGetUnfilledAddress(context.HeadBlocks, ref context.FillId) && context.Owner.State.Succeeded && !BurnPara.Instance.Stop)
						{
							// The address command must succeed before the data send. If it fails,
							// the message is set and the Succeeded check below skips the send.
							context.Owner.State.Succeeded = context.Owner.I2cPort.TrySendAddressCommand(UsbFlashProgrammer.AddressCommand.Flash, context.FillId);
							if (!context.Owner.State.Succeeded)
							{
								context.ErrorMessage = Langs.fill_id_fail + ResourceDecryptor.LoadString(1364179761 >> 4 ^ 85258763);
							}
							byte[] array = Verifier.GetUnfilledBytes(context.HeadBlocks);
							if (array != null && context.Owner.State.Succeeded)
							{
								// The leftover fill bytes are encoded with their own target
								// address (FillId), not the streaming chip_addr.
								UqidChipHelper.EncodeBuffer(array, array.Length, context.FillId);
								context.Owner.State.Succeeded = context.Owner.I2cPort.TrySendWithTimeout(array, array.Length, 2000);
								if (!context.Owner.State.Succeeded)
								{
									context.ErrorMessage = Langs.fill_id_fail + ResourceDecryptor.LoadString(-1854600596 ^ -568796539 ^ 1332567243);
								}
								context.Owner.I2cPort.WaitUntilReady(300u);
							}
						}
						// The filled-ID line is only logged when a head fill list exists and
						// everything so far succeeded. It reports the configured FillID and
						// FillAddrStr from BurnPara.
						if (context.Owner.State.Succeeded && context.HeadBlocks != null && !BurnPara.Instance.Stop)
						{
							UIInfo instance = UIInfo.Instance;
							DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new DefaultInterpolatedStringHandler(6, 3);
							defaultInterpolatedStringHandler.AppendFormatted(Langs.filled_id);
							defaultInterpolatedStringHandler.AppendLiteral(ResourceDecryptor.LoadString(-1802567377 ^ -1802531579));
							defaultInterpolatedStringHandler.AppendFormatted(BurnPara.Instance.FillID);
							defaultInterpolatedStringHandler.AppendLiteral(ResourceDecryptor.LoadString(unchecked(-1493173207 - -2147269611) ^ 654062630));
							defaultInterpolatedStringHandler.AppendFormatted(BurnPara.Instance.FillAddrStr);
							defaultInterpolatedStringHandler.AppendLiteral(ResourceDecryptor.LoadString(569067482 ^ -113728984 ^ -657200054));
							instance.NoteAddLineString(defaultInterpolatedStringHandler.ToStringAndClear());
						}
						// Same pattern as the head fill, applied to the tail list, with the
						// fill_uqid_fail messages.
						if (!Verifier.TryGetUnfilledAddress(context.TailBlocks, ref context.FillId) && context.Owner.State.Succeeded && !BurnPara.Instance.Stop)
						{
							context.Owner.State.Succeeded = context.Owner.I2cPort.TrySendAddressCommand(UsbFlashProgrammer.AddressCommand.Flash, context.FillId);
							if (!context.Owner.State.Succeeded)
							{
								context.ErrorMessage = Langs.fill_uqid_fail + ResourceDecryptor.LoadString(-689266788 ^ -689269212);
							}
							byte[] array2 = Verifier.GetUnfilledBytes(context.TailBlocks);
							if (array2 != null && context.Owner.State.Succeeded)
							{
								UqidChipHelper.EncodeBuffer(array2, array2.Length, context.FillId);
								context.Owner.State.Succeeded = context.Owner.I2cPort.TrySendWithTimeout(array2, array2.Length, 2000);
								if (!context.Owner.State.Succeeded)
								{
									context.ErrorMessage = Langs.fill_uqid_fail + ResourceDecryptor.LoadString(-384830946 ^ -384860612);
								}
								context.Owner.I2cPort.WaitUntilReady(300u);
							}
						}
						if (context.Owner.State.Succeeded && context.TailBlocks != null && !BurnPara.Instance.Stop)
						{
							// NoteFilledUqid receives the previous Finished value before it is set
							// to true, so this order must be kept.
							UqidChipHelper.NoteFilledUqid(context.Owner.State.Finished);
							context.Owner.State.Finished = true;
						}
					}
					catch (Exception exception)
					{
						// -2 marks the state machine as completed before the builder is faulted or
						// completed.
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

			[AsyncStateMachine(typeof(ReadStateMachine))]
			internal Task ReadAsync()
			{
				// As with IdWriteContext.ReadAsync, MoveNext never awaits, so Start runs the whole
				// I2C write at once and the returned task is already complete or faulted.
				ReadStateMachine stateMachine = default(ReadStateMachine);
				// Start runs MoveNext synchronously on the copy it is given, so Owner and State
				// must be set first.
				stateMachine.Builder = AsyncTaskMethodBuilder.Create();
				stateMachine.Owner = this;
				stateMachine.State = -1;
				stateMachine.Builder.Start(ref stateMachine);
				return stateMachine.Builder.Task;
			}

			[StructLayout(LayoutKind.Auto)]
			private partial struct ReadStateMachine
			{
				public int State;

				public AsyncTaskMethodBuilder Builder;

				public PostWriteContext Owner;
			}
		}

		/// <summary>
		/// Holds the read-back state for verification. Buffer holds file bytes, ScratchBuffer
		/// receives chip bytes, and Offset tracks the file position while ChipOffset tracks the
		/// chip offset from ChipBaseAddr.
		/// </summary>
		private sealed class PostVerifyContext
		{
			public string ErrorMessage;

			public int read;

			public byte[] Buffer;

			public long Offset;

			public List<Verifier.FillEntry> PrimaryBlocks;

			public long chip_addr;

			public long ChipOffset;

			public byte[] ScratchBuffer;

			public int Progress;

			public long TotalLength;

			public int LastProgress;

			public uint BlockAddress;

			public List<Verifier.FillEntry> SecondaryBlocks;

			public AutoBurnContext Context;

			/// <summary>
			/// ErrorMessage must be a non-null string before this runs, since its Length is read
			/// after both fill checks. A zero TotalLength throws in the progress division and
			/// faults the task.
			/// </summary>
			internal async Task VerifyAsync()
			{
				while (Offset < Context.Stream.Length && !BurnPara.Instance.Stop)
				{
					read = Buffer.Length;
					if (Offset + read > Context.Stream.Length)
					{
						read = (int)(Context.Stream.Length - Offset);
					}
					read = Context.Stream.Read(Buffer, 0, read);
					Verifier.FillBytesFromEntries(ref PrimaryBlocks, (uint)chip_addr, ref Buffer, read);
					Verifier.FillBytesFromEntries(ref SecondaryBlocks, (uint)chip_addr, ref Buffer, read);
					// Reads read bytes from ChipBaseAddr + ChipOffset into ScratchBuffer, then
					// passes them through the same EncodeBuffer call with that address before
					// comparing.
					if (Context.I2cPort.TrySendWithRetry(UsbFlashProgrammer.AddressCommand.Flash, BurnPara.Instance.ChipBaseAddr + (uint)ChipOffset, ScratchBuffer, (uint)read, 2000))
					{
						UqidChipHelper.EncodeBuffer(ScratchBuffer, read, BurnPara.Instance.ChipBaseAddr + (uint)ChipOffset);
						// A non-negative result is used as the index of a differing byte; a
						// negative one lets the chunk count as verified.
						int num = Verifier.CompareBytesFrom(ref Buffer, ref ScratchBuffer, 0, read);
						if (num >= 0)
						{
							Context.State.Succeeded = false;
							// The mismatch message gives the file byte and its file offset (Offset
							// + num), then the chip byte and its chip address. Both bytes and
							// positions use format strings.
							DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new DefaultInterpolatedStringHandler(22, 7);
							defaultInterpolatedStringHandler.AppendFormatted(Langs.verify_ng);
							defaultInterpolatedStringHandler.AppendLiteral(ResourceDecryptor.LoadString(2007197107 ^ 2007231575));
							defaultInterpolatedStringHandler.AppendFormatted(Langs.@file);
							defaultInterpolatedStringHandler.AppendLiteral(ResourceDecryptor.LoadString(1025974670 ^ 1026009214));
							defaultInterpolatedStringHandler.AppendFormatted(Buffer[num], ResourceDecryptor.LoadString(-384830946 ^ -384835044));
							defaultInterpolatedStringHandler.AppendLiteral(ResourceDecryptor.LoadString(7033429 ^ 7068591));
							defaultInterpolatedStringHandler.AppendFormatted(Offset + num, ResourceDecryptor.LoadString(~-1797655733 ^ 1797653250));
							defaultInterpolatedStringHandler.AppendLiteral(ResourceDecryptor.LoadString(unchecked(-(-593038006)) ^ 593069706));
							defaultInterpolatedStringHandler.AppendFormatted(Langs.chip);
							defaultInterpolatedStringHandler.AppendLiteral(ResourceDecryptor.LoadString(-1854600596 ^ -568796539 ^ 1332566297));
							defaultInterpolatedStringHandler.AppendFormatted(ScratchBuffer[num], ResourceDecryptor.LoadString(-34406032 ^ -34401934));
							defaultInterpolatedStringHandler.AppendLiteral(ResourceDecryptor.LoadString(2139469925 ^ 2139435423));
							defaultInterpolatedStringHandler.AppendFormatted(BurnPara.Instance.ChipBaseAddr + (uint)ChipOffset + num, ResourceDecryptor.LoadString(-592310293 ^ -592314275));
							ErrorMessage = defaultInterpolatedStringHandler.ToStringAndClear();
							break;
						}
						Offset += read;
						chip_addr += read;
						ChipOffset += read;
						Progress = (int)(ChipOffset * 100 / TotalLength);
						if (Progress > LastProgress)
						{
							UIInfo.Instance.ProgressValue = Progress;
							LastProgress = Progress;
						}
					}
					else
					{
						// A failed chip read stops verification at once, without advancing Offset.
						ErrorMessage = Langs.read_data_fail + ResourceDecryptor.LoadString(-841032549 ^ -841024135);
						Context.State.Succeeded = false;
						break;
					}
				}
				// Verifies the leftover head fill bytes at the BlockAddress that
				// TryGetUnfilledAddress leaves, under the same false-return condition the write
				// side uses.
				if (!Verifier.TryGetUnfilledAddress(PrimaryBlocks, ref BlockAddress) && Context.State.Succeeded && !BurnPara.Instance.Stop)
				{
					byte[] array = Verifier.GetUnfilledBytes(PrimaryBlocks);
					if (array != null)
					{
						if (Context.I2cPort.TrySendWithRetry(UsbFlashProgrammer.AddressCommand.Flash, BlockAddress, ScratchBuffer, (uint)array.Length, 2000))
						{
							UqidChipHelper.EncodeBuffer(ScratchBuffer, array.Length, BlockAddress);
							// Any differing byte in the fill block fails the whole verify.
							if (Verifier.CompareBytesFrom(ref array, ref ScratchBuffer, 0, array.Length) >= 0)
							{
								Context.State.Succeeded = false;
								ErrorMessage = Langs.fillid_verify_fail + ResourceDecryptor.LoadString(~-54183964 ^ 54192633);
							}
						}
						else
						{
							Context.State.Succeeded = false;
							ErrorMessage = Langs.fillid_verify_fail + ResourceDecryptor.LoadString(654642151 ^ 654649861);
						}
					}
				}
				// When a stop was requested, the port's stop flag is set after each fill phase.
				if (BurnPara.Instance.Stop)
				{
					Context.I2cPort.TrySetStopFlag();
				}
				// The ID is reported as verified only with no error message, continued success, an
				// existing head list and no stop request.
				if (ErrorMessage.Length == 0 && Context.State.Succeeded && PrimaryBlocks != null && !BurnPara.Instance.Stop)
				{
					UIInfo instance = UIInfo.Instance;
					DefaultInterpolatedStringHandler defaultInterpolatedStringHandler = new DefaultInterpolatedStringHandler(6, 3);
					defaultInterpolatedStringHandler.AppendFormatted(Langs.verified_id);
					defaultInterpolatedStringHandler.AppendLiteral(ResourceDecryptor.LoadString(-1032619251 ^ -1032587481));
					defaultInterpolatedStringHandler.AppendFormatted(BurnPara.Instance.FillID);
					defaultInterpolatedStringHandler.AppendLiteral(ResourceDecryptor.LoadString(1184366890 ^ 1184402712));
					defaultInterpolatedStringHandler.AppendFormatted(BurnPara.Instance.FillAddrStr);
					defaultInterpolatedStringHandler.AppendLiteral(ResourceDecryptor.LoadString(unchecked(-2026151791 + 2146620343) ^ 120471024));
					instance.NoteAddLineString(defaultInterpolatedStringHandler.ToStringAndClear());
				}
				// Same check for the tail fill list, with the fill_uqid_verify_fail messages.
				if (!Verifier.TryGetUnfilledAddress(SecondaryBlocks, ref BlockAddress) && Context.State.Succeeded && !BurnPara.Instance.Stop)
				{
					byte[] array2 = Verifier.GetUnfilledBytes(SecondaryBlocks);
					if (array2 != null)
					{
						if (Context.I2cPort.TrySendWithRetry(UsbFlashProgrammer.AddressCommand.Flash, BlockAddress, ScratchBuffer, (uint)array2.Length, 2000))
						{
							UqidChipHelper.EncodeBuffer(ScratchBuffer, array2.Length, BlockAddress);
							if (Verifier.CompareBytesFrom(ref array2, ref ScratchBuffer, 0, array2.Length) >= 0)
							{
								Context.State.Succeeded = false;
								ErrorMessage = Langs.fill_uqid_verify_fail + ResourceDecryptor.LoadString(-45802091 ^ -45794185);
							}
						}
						else
						{
							Context.State.Succeeded = false;
							ErrorMessage = Langs.fill_uqid_verify_fail + ResourceDecryptor.LoadString(1190437848 ^ -705924065 ^ -1827080667);
						}
					}
				}
				if (BurnPara.Instance.Stop)
				{
					Context.I2cPort.TrySetStopFlag();
				}
				if (ErrorMessage.Length == 0 && Context.State.Succeeded && SecondaryBlocks != null && !BurnPara.Instance.Stop)
				{
					// As on the write side, the note gets Finished's prior value before it is set.
					UqidChipHelper.NoteVerifiedUqid(Context.State.Finished);
					Context.State.Finished = true;
				}
			}
		}

		private sealed partial class IdWriteContext
		{
			public string ErrorMessage;

			public int read;

			public byte[] Buffer;

			public long Offset;

			public List<Verifier.FillEntry> PrimaryBlocks;

			public long chip_addr;

			public long ChipOffset;

			public int Progress;

			public long TotalLength;

			public int LastProgress;

			public uint BlockAddress;

			public List<Verifier.FillEntry> SecondaryBlocks;

			public AutoBurnContext Context;

			[AsyncStateMachine(typeof(ReadStateMachine))]
			internal Task ReadAsync()
			{
				ReadStateMachine stateMachine = default(ReadStateMachine);
				stateMachine.Builder = AsyncTaskMethodBuilder.Create();
				stateMachine.Owner = this;
				stateMachine.State = -1;
				stateMachine.Builder.Start(ref stateMachine);
				return stateMachine.Builder.Task;
			}

			[StructLayout(LayoutKind.Auto)]
			private partial struct ReadStateMachine : IAsyncStateMachine
			{
				public int State;

				public AsyncTaskMethodBuilder Builder;

				public IdWriteContext Owner;

				void IAsyncStateMachine.MoveNext()
				{
					// The body is IdWriteContext.RunWriteAsync, which never awaits, so it has
					// finished when the call returns.
					try
					{
						// GetResult rethrows any exception from RunWriteAsync, so the catch below
						// moves it onto this task.
						Owner.RunWriteAsync().GetAwaiter().GetResult();
					}
					catch (Exception exception)
					{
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

/*
 * Holds the state for writing an open image file to a flash programmer and for reading it back to
 * verify it. AutoBurnContext bundles the file stream, the programmer ports and a shared
 * RunContext. WriteContext and FlashVerifyContext each reach that bundle through Owner. Each reads
 * the file in Buffer-sized chunks, patches bytes from head and tail fill entries at the current
 * chip address, and encodes the data before sending or comparing. Both record failures in the
 * shared Succeeded flag plus their own ErrorMessage, stop early when BurnPara.Instance.Stop is
 * set, and then handle head entries before tail entries.
 */
using BinVerification;
using PrileNia.Resources;
using Localization;
using UqidChipEncoding;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UsbSupport;
using Flashing;
using I2cEeprom;
using SpiEeprom;

namespace BinaryBurnVerification
{
	internal partial class BurnWorkflow
	{
		/// <summary>
		/// Outcome shared by the write and verify passes through AutoBurnContext.State, so the
		/// verify pass can see what the write pass did.
		/// </summary>
		private sealed class RunContext
		{
			/// <summary>
			/// Each device call overwrites this flag, and every later step checks it, so one
			/// failure skips the remaining fill and verify steps.
			/// </summary>
			public bool Succeeded;

			/// <summary>
			/// Set once tail entries are filled or verified, and passed to the UqidChipHelper note
			/// calls before it is set, so the first such call gets false.
			/// </summary>
			public bool Finished;
		}

		/// <summary>
		/// One bundle per burn, shared by the write and verify contexts through their Owner field.
		/// Only FlashPort is used by the code here.
		/// </summary>
		private sealed class AutoBurnContext
		{
			public FileStream Stream;

			public FlashProgrammer FlashPort;

			public I2cEepromProgrammer I2cPort;

			public SpiEepromProgrammer SpiPort;

			public BurnWorkflow.RunContext State;
		}

		private sealed class WriteContext
		{
			/// <summary>
			/// Buffer, TotalLength, ErrorMessage, Position and chip_addr must be set before the
			/// call; TotalLength must be non-zero for the percent division.
			/// </summary>
			internal async Task WriteFileAsync()
			{
				while (this.Position < this.Owner.Stream.Length && !BurnPara.Instance.Stop)
				{
					// The read size is clamped to what is left in the file; with a Buffer of 256,
					// a Stream.Length of 1000 and a Position of 768, read becomes 232.
					this.read = this.Buffer.Length;
					if (this.Position + read > this.Owner.Stream.Length)
					{
						this.read = (int)(this.Owner.Stream.Length - this.Position);
					}
					this.read = this.Owner.Stream.Read(this.Buffer, 0, this.read);
					// Fill entries overwrite bytes of this chunk by chip address before encoding,
					// so the encoded data already carries the IDs.
					Verifier.FillBytesFromEntries(ref this.HeadBlocks, (uint)this.chip_addr, ref this.Buffer, this.read);
					Verifier.FillBytesFromEntries(ref this.TailBlocks, (uint)this.chip_addr, ref this.Buffer, this.read);
					UqidChipHelper.EncodeBuffer(this.Buffer, this.read, (uint)this.chip_addr);
					// The result goes into the shared state, so a timeout here also blocks the
					// fill steps below and any later use of the state.
					this.Owner.State.Succeeded = this.Owner.FlashPort.TrySendWithTimeout(this.Buffer, this.read, 1000);
					bool succeeded = this.Owner.State.Succeeded;
					if (!succeeded)
					{
						this.ErrorMessage = Langs.write_ng + ResourceDecryptor.LoadString(~-826153385 ^ 826185150);
						break;
					}
					this.Position += read;
					this.chip_addr += read;
					this.BytesDone += read;
					// Integer percent, for example 1024 * 100 / 4096 = 25. The UI is updated only
					// when the value rises, to avoid repeated updates at the same value.
					this.Percent = (int)(this.BytesDone * 100L / this.TotalLength);
					if (this.Percent > this.LastPercent)
					{
						UIInfo.Instance.ProgressValue = this.Percent;
						this.LastPercent = this.Percent;
					}
				}
				// Waits on the programmer after the last chunk, before any address command is
				// sent.
				this.Owner.FlashPort.WaitUntilReady(2000u);
				// The non-short-circuit & always runs TryGetUnfilledAddress, so FillId is updated
				// even when the write has already failed.
				if (!Verifier.TryGetUnfilledAddress(this.HeadBlocks, ref this.FillId) & this.Owner.State.Succeeded && !BurnPara.Instance.Stop)
				{
					// Sets the device address to FillId and then sends the head bytes that no
					// chunk covered, encoded with that same address.
					this.Owner.State.Succeeded = this.Owner.FlashPort.TrySendAddressCommand(UsbFlashProgrammer.AddressCommand.Flash, this.FillId);
					if (!this.Owner.State.Succeeded)
					{
						// The message is set, but execution continues; the send below is skipped
						// because Succeeded is now false.
						this.ErrorMessage = Langs.fill_id_fail + ResourceDecryptor.LoadString(1025974670 ^ 1025976374);
					}
					byte[] array = Verifier.GetUnfilledBytes(this.HeadBlocks);
					if (array != null && this.Owner.State.Succeeded)
					{
						UqidChipHelper.EncodeBuffer(array, array.Length, this.FillId);
						this.Owner.State.Succeeded = this.Owner.FlashPort.TrySendWithTimeout(array, array.Length, 1000);
						if (!this.Owner.State.Succeeded)
						{
							this.ErrorMessage = Langs.fill_id_fail + ResourceDecryptor.LoadString(1025974670 ^ 1026010540);
						}
						this.Owner.FlashPort.WaitUntilReady(300u);
					}
				}
				// The fill note is added only when head entries exist and no step failed.
				if (this.Owner.State.Succeeded && this.HeadBlocks != null && !BurnPara.Instance.Stop)
				{
					UIInfo instance = UIInfo.Instance;
					instance.NoteAddLineString(
						Langs.filled_id
						+ ResourceDecryptor.LoadString(-3163241 ^ -3196995)
						+ BurnPara.Instance.FillID.ToString()
						+ ResourceDecryptor.LoadString(unchecked(-1738414805 - -375393201) ^ -1363051282)
						+ BurnPara.Instance.FillAddrStr
						+ ResourceDecryptor.LoadString(unchecked(-1158809876 + -1054855268) ^ 2081304368));
				}
				// Same address-then-data sequence as the head block, applied to tail entries with
				// their own error text.
				if (!Verifier.TryGetUnfilledAddress(this.TailBlocks, ref this.FillId) & this.Owner.State.Succeeded && !BurnPara.Instance.Stop)
				{
					this.Owner.State.Succeeded = this.Owner.FlashPort.TrySendAddressCommand(UsbFlashProgrammer.AddressCommand.Flash, this.FillId);
					if (!this.Owner.State.Succeeded)
					{
						this.ErrorMessage = Langs.fill_uqid_fail + ResourceDecryptor.LoadString(unchecked(297633511 + 1624546972) ^ 1922182203);
					}
					byte[] array2 = Verifier.GetUnfilledBytes(this.TailBlocks);
					if (array2 != null && this.Owner.State.Succeeded)
					{
						UqidChipHelper.EncodeBuffer(array2, array2.Length, this.FillId);
						this.Owner.State.Succeeded = this.Owner.FlashPort.TrySendWithTimeout(array2, array2.Length, 1000);
						if (!this.Owner.State.Succeeded)
						{
							this.ErrorMessage = Langs.fill_uqid_fail + ResourceDecryptor.LoadString(unchecked(-(-1198704321)) ^ 1198672611);
						}
						this.Owner.FlashPort.WaitUntilReady(300u);
					}
				}
				if (this.Owner.State.Succeeded && this.TailBlocks != null && !BurnPara.Instance.Stop)
				{
					UqidChipHelper.NoteFilledUqid(this.Owner.State.Finished);
					this.Owner.State.Finished = true;
				}
			}

			/// <summary>
			/// Holds only the last failure message, because each failure assignment replaces the
			/// one before it.
			/// </summary>
			public string ErrorMessage;

			public int read;

			public byte[] Buffer;

			public long Position;

			/// <summary>
			/// Passed by ref to the fill helpers, so those helpers may change this list while
			/// chunks are processed.
			/// </summary>
			public List<Verifier.FillEntry> HeadBlocks;

			/// <summary>
			/// Absolute chip address of the current chunk; it advances with Position and is cast to
			/// uint for the fill and encode calls.
			/// </summary>
			public long chip_addr;

			public long BytesDone;

			public int Percent;

			public long TotalLength;

			public int LastPercent;

			public uint FillId;

			public List<Verifier.FillEntry> TailBlocks;

			public BurnWorkflow.AutoBurnContext Owner;
		}

		private sealed class FlashVerifyContext
		{
			/// <summary>
			/// Reads back the same ranges the write covered. ErrorMessage must be non-null, because
			/// its Length is read after the loop.
			/// </summary>
			internal async Task VerifyAsync()
			{
				while (this.Position < this.Owner.Stream.Length && !BurnPara.Instance.Stop)
				{
					this.read = this.Buffer.Length;
					if (this.Position + read > this.Owner.Stream.Length)
					{
						this.read = (int)(this.Owner.Stream.Length - this.Position);
					}
					this.read = this.Owner.Stream.Read(this.Buffer, 0, this.read);
					Verifier.FillBytesFromEntries(ref this.HeadBlocks, (uint)this.chip_addr, ref this.Buffer, this.read);
					Verifier.FillBytesFromEntries(ref this.TailBlocks, (uint)this.chip_addr, ref this.Buffer, this.read);
					// Reads from ChipBaseAddr + ChipOffset into VerifyBuffer, so VerifyBuffer must
					// be at least as long as read and as each fill array.
					if (this.Owner.FlashPort.TrySendWithRetry(UsbFlashProgrammer.AddressCommand.Flash, BurnPara.Instance.ChipBaseAddr + (uint)this.ChipOffset, this.VerifyBuffer, (uint)this.read, 2000))
					{
						// The read-back bytes go through EncodeBuffer with the chip address, and
						// the file bytes are left as plain patched data for the comparison.
						UqidChipHelper.EncodeBuffer(this.VerifyBuffer, this.read, BurnPara.Instance.ChipBaseAddr + (uint)this.ChipOffset);
						// A non-negative result counts as a mismatch and serves as the offset into
						// both buffers, into the file position and into the chip address in the
						// message.
						int num = Verifier.CompareBytesFrom(ref this.Buffer, ref this.VerifyBuffer, 0, this.read);
						if (num >= 0)
						{
							this.Owner.State.Succeeded = false;
							this.ErrorMessage =
								Langs.verify_ng
								+ ResourceDecryptor.LoadString(-1311087088 << 5 ^ 994855908)
								+ Langs.file
								+ ResourceDecryptor.LoadString(1364179761 >> 4 ^ 85226051)
								+ this.Buffer[num].ToString(ResourceDecryptor.LoadString(-1032619251 ^ -1032623345))
								+ ResourceDecryptor.LoadString(-251686508 >> 2 ^ -62952033)
								+ (this.Position + num).ToString(ResourceDecryptor.LoadString(unchecked(-678031025 + -981251822) ^ -1659284009))
								+ ResourceDecryptor.LoadString(unchecked(-1738414805 - -375393201) ^ -1363051296)
								+ Langs.chip
								+ ResourceDecryptor.LoadString(1184366890 ^ 1184401626)
								+ this.VerifyBuffer[num].ToString(ResourceDecryptor.LoadString(~-54183964 ^ 54188057))
								+ ResourceDecryptor.LoadString(654642151 ^ 654672413)
								+ (BurnPara.Instance.ChipBaseAddr + (uint)this.ChipOffset + num).ToString(ResourceDecryptor.LoadString(307943298 << 5 ^ 1264254966));
							break;
						}
						this.Position += read;
						this.chip_addr += read;
						this.ChipOffset += read;
						// Progress here is based on ChipOffset, not on a byte count.
						this.Percent = (int)(this.ChipOffset * 100L / this.TotalLength);
						if (this.Percent > this.LastPercent)
						{
							UIInfo.Instance.ProgressValue = this.Percent;
							this.LastPercent = this.Percent;
						}
					}
					else
					{
						this.ErrorMessage = Langs.read_data_fail + ResourceDecryptor.LoadString(-353979580 ^ 2037036747 ^ -1819532179);
						this.Owner.State.Succeeded = false;
						break;
					}
				}
				// Verifies the head fill bytes at FillId in the same way as the main loop, marking
				// failure if the read fails or the bytes differ.
				if (!Verifier.TryGetUnfilledAddress(this.HeadBlocks, ref this.FillId) & this.Owner.State.Succeeded && !BurnPara.Instance.Stop)
				{
					byte[] array = Verifier.GetUnfilledBytes(this.HeadBlocks);
					if (array != null)
					{
						if (this.Owner.FlashPort.TrySendWithRetry(UsbFlashProgrammer.AddressCommand.Flash, this.FillId, this.VerifyBuffer, (uint)array.Length, 2000))
						{
							UqidChipHelper.EncodeBuffer(this.VerifyBuffer, array.Length, this.FillId);
							if (Verifier.CompareBytesFrom(ref array, ref this.VerifyBuffer, 0, array.Length) >= 0)
							{
								this.Owner.State.Succeeded = false;
								this.ErrorMessage = Langs.fillid_verify_fail + ResourceDecryptor.LoadString(-1843188813 >> 4 ^ -115207335);
							}
						}
						else
						{
							this.Owner.State.Succeeded = false;
							this.ErrorMessage = Langs.fillid_verify_fail + ResourceDecryptor.LoadString(-2106807245 ^ -2106815023);
						}
					}
				}
				// After a stop request, the device is pinged once the head stage has been handled.
				if (BurnPara.Instance.Stop)
				{
					this.Owner.FlashPort.TryPingDevice();
				}
				// The note needs an unchanged ErrorMessage as well as Succeeded, because an
				// earlier failure message may remain.
				if (this.ErrorMessage.Length == 0 & this.Owner.State.Succeeded && this.HeadBlocks != null && !BurnPara.Instance.Stop)
				{
					UIInfo instance = UIInfo.Instance;
					instance.NoteAddLineString(
						Langs.verified_id
						+ ResourceDecryptor.LoadString(577827703 ^ 577797981)
						+ BurnPara.Instance.FillID.ToString()
						+ ResourceDecryptor.LoadString(-1262215708 ^ -2129106480 ^ 903673862)
						+ BurnPara.Instance.FillAddrStr
						+ ResourceDecryptor.LoadString(-231534935 ^ -1018888277 ^ 829946042));
				}
				if (!Verifier.TryGetUnfilledAddress(this.TailBlocks, ref this.FillId) & this.Owner.State.Succeeded && !BurnPara.Instance.Stop)
				{
					byte[] array2 = Verifier.GetUnfilledBytes(this.TailBlocks);
					if (array2 != null)
					{
						if (this.Owner.FlashPort.TrySendWithRetry(UsbFlashProgrammer.AddressCommand.Flash, this.FillId, this.VerifyBuffer, (uint)array2.Length, 2000))
						{
							UqidChipHelper.EncodeBuffer(this.VerifyBuffer, array2.Length, this.FillId);
							if (Verifier.CompareBytesFrom(ref array2, ref this.VerifyBuffer, 0, array2.Length) >= 0)
							{
								this.Owner.State.Succeeded = false;
								this.ErrorMessage = Langs.fill_uqid_verify_fail + ResourceDecryptor.LoadString(-1340308933 ^ -1340300327);
							}
						}
						else
						{
							this.Owner.State.Succeeded = false;
							this.ErrorMessage = Langs.fill_uqid_verify_fail + ResourceDecryptor.LoadString(-353908947 ^ -353900849);
						}
					}
				}
				if (BurnPara.Instance.Stop)
				{
					this.Owner.FlashPort.TryPingDevice();
				}
				if (this.ErrorMessage.Length == 0 & this.Owner.State.Succeeded && this.TailBlocks != null && !BurnPara.Instance.Stop)
				{
					// Marks the run finished only after the tail entries pass verification.
					UqidChipHelper.NoteVerifiedUqid(this.Owner.State.Finished);
					this.Owner.State.Finished = true;
				}
			}

			public string ErrorMessage;

			public int read;

			public byte[] Buffer;

			public long Position;

			public List<Verifier.FillEntry> HeadBlocks;

			public long chip_addr;

			public long ChipOffset;

			/// <summary>
			/// Receives read-back data; reused for each chunk and for each fill block.
			/// </summary>
			public byte[] VerifyBuffer;

			public int Percent;

			public long TotalLength;

			public int LastPercent;

			public uint FillId;

			public List<Verifier.FillEntry> TailBlocks;

			public BurnWorkflow.AutoBurnContext Owner;
		}

		private sealed partial class PostWriteContext
		{
			public string ErrorMessage;

			public int read;

			public byte[] Buffer;

			public long Position;

			public List<Verifier.FillEntry> HeadBlocks;

			public long chip_addr;

			public long ChipOffset;

			public int Percent;

			public long TotalLength;

			public int LastPercent;

			public uint FillId;

			public List<Verifier.FillEntry> TailBlocks;

			public BurnWorkflow.AutoBurnContext Owner;
		}
	}
}

/*
 * Decides from flags on the shared UIInfo singleton whether a unique chip ID may be inserted,
 * reads it through one of three programmer types, and writes it into a chip image and an
 * XOR-encoded data buffer. Three predicates give layered preconditions: IsUqidInsertEnabled is the
 * base, CanAutoInsertUqidToChip adds the insert flag, and IsEncodeAllEnabled adds the encode-all
 * modes. A read fills FileBytes, and GetUqidValue later derives the value from FileChecksum and
 * the optional user key. BuildUqidChipBytes and EncodeBuffer turn that state into bytes, and the
 * Note methods append matching text to the UI log.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using static BinVerification.Verifier;

namespace UqidChipEncoding
{
    internal class UqidChipHelper
    {
        /// <summary>
        /// Each of the three branches pairs a chip type with its ID-availability flag, and all
        /// three also need IsSelUQIDInsertToAuto, so with that flag off the result is always false.
        /// Every other public check in this class builds on this one.
        /// </summary>
        public static bool IsUqidInsertEnabled()
        {
            if (PrileNia.Resources.UIInfo.Instance.IsFlashChipType &&
                PrileNia.Resources.UIInfo.Instance.IsSelUqidAvailable &&
                PrileNia.Resources.UIInfo.Instance.IsSelUQIDInsertToAuto)
                return true;
            if (PrileNia.Resources.UIInfo.Instance.IsEeprom24ChipType &&
                PrileNia.Resources.UIInfo.Instance.IsSecondaryIdAvailable &&
                PrileNia.Resources.UIInfo.Instance.IsSelUQIDInsertToAuto)
                return true;
            if (PrileNia.Resources.UIInfo.Instance.IsSpiEepromChipType &&
                PrileNia.Resources.UIInfo.Instance.IsSpiIdPageAvailable &&
                PrileNia.Resources.UIInfo.Instance.IsSelUQIDInsertToAuto)
                return true;
            return false;
        }

        /// <summary>
        /// Adds the insert-to-chip selection on top of the base check; BuildUqidChipBytes,
        /// IsUqidNearEnd and IsFillIdNearUqid are gated by it.
        /// </summary>
        public static bool CanAutoInsertUqidToChip()
        {
            if (IsUqidInsertEnabled() &&
                PrileNia.Resources.UIInfo.Instance.IsAutoSelInsertUQIDToChip
                )
                return true;
            return false;
        }

        /// <summary>
        /// True only when the base check passes and at least one encode-all mode (ID, user key or
        /// address) is selected; EncodeBuffer, GetEncodeAllKey and the note text switch on this.
        /// </summary>
        public static bool IsEncodeAllEnabled()
        {
            if (IsUqidInsertEnabled())
                if (PrileNia.Resources.UIInfo.Instance.IsAutoSelEncodeAllByUQID ||
                    PrileNia.Resources.UIInfo.Instance.IsAutoSelEncodeAllByUsrKey ||
                    PrileNia.Resources.UIInfo.Instance.IsAutoSelEncodeAllByAddr
                    )
                    return true;
            return false;
        }

        /// <summary>
        /// Runs only when insertion is enabled and either insert-to-chip or encode-all-by-ID is
        /// selected; otherwise it returns false and leaves FileBytes untouched. FileBytes is null
        /// while the read is awaited. The result is true only when the reader reports success, and
        /// haveshow set to true suppresses the log line.
        /// </summary>
        public static async Task<bool> ReadUqidFromWriterAsync(I2cEeprom.I2cEepromProgrammer writer, bool haveshow = false)
        {
            if (IsUqidInsertEnabled())
                if (PrileNia.Resources.UIInfo.Instance.IsAutoSelInsertUQIDToChip ||
                    PrileNia.Resources.UIInfo.Instance.IsAutoSelEncodeAllByUQID)
                {
                    PrileNia.Resources.UIInfo.Instance.FileBytes = null;
                    PrileNia.Resources.UIInfo uI = PrileNia.Resources.UIInfo.Instance;
                    var ret = await ChipUidReader.IUidOperations.ReadUid(writer);
                    // Stored even when the read fails, so FileBytes reflects whatever the reader
                    // returned.
                    uI.FileBytes = ret.Item2;
                    if (ret.Item1)
                    {
                        if (!haveshow)
                            PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.get + PrileNia.Resources.UIInfo.Instance.FileContent);
                        return true;
                    }
                }
            return false;
        }

        /// <summary>
        /// Same gating, clearing and logging as the I2C variant, but the ID comes from the SPI
        /// EEPROM reader.
        /// </summary>
        public static async Task<bool> ReadUqidFromChipWriterBAsync(SpiEeprom.SpiEepromProgrammer writer, bool haveshow = false)
        {
            if (IsUqidInsertEnabled())
                if (PrileNia.Resources.UIInfo.Instance.IsAutoSelInsertUQIDToChip ||
                    PrileNia.Resources.UIInfo.Instance.IsAutoSelEncodeAllByUQID)
                {
                    PrileNia.Resources.UIInfo.Instance.FileBytes = null;
                    PrileNia.Resources.UIInfo uI = PrileNia.Resources.UIInfo.Instance;
                    var ret = await ChipUid.UidReader.ReadUidBytesAsync(writer);
                    uI.FileBytes = ret.Item2;
                    if (ret.Item1)
                    {
                        if (!haveshow)
                            PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.get + PrileNia.Resources.UIInfo.Instance.FileContent);
                        return true;
                    }
                }
            return false;
        }

        /// <summary>
        /// Same flow again for the flash programmer, with ChipIdentityProbe supplying the ID bytes.
        /// </summary>
        public static async Task<bool> ReadUqidFromChipWriterCAsync(Flashing.FlashProgrammer writer, bool haveshow = false)
        {
            if (IsUqidInsertEnabled())
                if (PrileNia.Resources.UIInfo.Instance.IsAutoSelInsertUQIDToChip ||
                    PrileNia.Resources.UIInfo.Instance.IsAutoSelEncodeAllByUQID)
                {
                    PrileNia.Resources.UIInfo.Instance.FileBytes = null;
                    PrileNia.Resources.UIInfo uI = PrileNia.Resources.UIInfo.Instance;
                    var ret = await ChipInfoReader.ChipIdentityProbe.ReadUid(writer);
                    uI.FileBytes = ret.Item2;
                    if (ret.Item1)
                    {
                        if (!haveshow)
                            PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.get + PrileNia.Resources.UIInfo.Instance.FileContent);
                        return true;
                    }
                }
            return false;
        }

        /// <summary>
        /// With the user-key option, the result is FileChecksum XOR key. Applying the same key again
        /// restores the raw ID, e.g. 0x12345678 ^ 0x0000FFFF = 0x1234A987.
        /// </summary>
        public static UInt32 GetUqidValue()
        {
            UInt32 encodeuqid = PrileNia.Resources.UIInfo.Instance.FileChecksum;
            // Without the user-key option, FileChecksum is returned unchanged.
            if (PrileNia.Resources.UIInfo.Instance.IsAutoSelInsertUQIDToChipEncodeByUsrKey)
                encodeuqid ^= PrileNia.Resources.UIInfo.Instance.UqidEncodeUsrKey;
            return encodeuqid;
        }

        /// <summary>
        /// Returns null rather than an empty list when auto-insert is off, so callers must test for
        /// null before using the result.
        /// </summary>
        public static List<FillEntry> BuildUqidChipBytes(bool bTmp = false)
        {
            List<FillEntry> BLKEEncList = null;
            if (CanAutoInsertUqidToChip())
            {
                UInt32 encodeuqid = GetUqidValue();
                // bTmp suppresses only this log entry; the returned bytes are the same either way.
                if (PrileNia.Resources.UIInfo.Instance.IsAutoSelInsertUQIDToChipEncodeByUsrKey && !bTmp)
                    PrileNia.Resources.UIInfo.Instance.NoteAddLineString(PrileNia.Resources.Langs.compress_uqid + System.Environment.NewLine +
                        PrileNia.Resources.UIInfo.Instance.ChecksumStr + System.Environment.NewLine +
                        PrileNia.Resources.Langs.encode_by_usr_key + " " +
                        "0x" + PrileNia.Resources.UIInfo.Instance.UQIDEncodeUsrKeyStr + System.Environment.NewLine +
                        "0x" + encodeuqid.ToString("X8") + System.Environment.NewLine
                        );
                // The four bytes are laid out little-endian from the insert address. For example,
                // 0x1234A987 at address A gives A=0x87, A+1=0xA9, A+2=0x34, A+3=0x12. No bounds
                // check is done here; IsUqidNearEnd reports that case separately.
                BLKEEncList = new List<FillEntry> {
                    new FillEntry(PrileNia.Resources.UIInfo.Instance.UQIDInsertToChipAddr, (byte)(encodeuqid & 0xff)),
                    new FillEntry(PrileNia.Resources.UIInfo.Instance.UQIDInsertToChipAddr + 1, (byte)((encodeuqid >> 8) & 0xff)),
                    new FillEntry(PrileNia.Resources.UIInfo.Instance.UQIDInsertToChipAddr + 2, (byte)((encodeuqid >> 16) & 0xff)),
                    new FillEntry(PrileNia.Resources.UIInfo.Instance.UQIDInsertToChipAddr + 3, (byte)((encodeuqid >> 24) & 0xff))
                };
            }
            return BLKEEncList;
        }

        /// <summary>
        /// With bTmp true, the encode-all hints are skipped but the filled value is still logged.
        /// The encode_before line appears only when encode-all is enabled. The value is recomputed
        /// through GetUqidValue, so it matches the bytes BuildUqidChipBytes produced from the same
        /// state.
        /// </summary>
        public static void NoteFilledUqid(bool bTmp = false)
        {
            if (!bTmp)
                NoteEncodeAllHints();
            if (IsEncodeAllEnabled())
                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(
                    PrileNia.Resources.Langs.filled_uqid + System.Environment.NewLine +
                    "0x" + GetUqidValue().ToString("X8") + System.Environment.NewLine +
                    PrileNia.Resources.Langs.encode_before + System.Environment.NewLine +
                    "0x" + PrileNia.Resources.UIInfo.Instance.UQIDInsertToChipAddrStr + System.Environment.NewLine
                    );
            else
                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(
                    PrileNia.Resources.Langs.filled_uqid + System.Environment.NewLine +
                    "0x" + GetUqidValue().ToString("X8") + System.Environment.NewLine +
                    "0x" + PrileNia.Resources.UIInfo.Instance.UQIDInsertToChipAddrStr + System.Environment.NewLine
                    );
        }

        /// <summary>
        /// Mirrors NoteFilledUqid, with the verified_uqid heading instead of filled_uqid.
        /// </summary>
        public static void NoteVerifiedUqid(bool bTmp = false)
        {
            if (!bTmp)
                NoteEncodeAllHints();
            if (IsEncodeAllEnabled())
                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(
                    PrileNia.Resources.Langs.verified_uqid + System.Environment.NewLine +
                    "0x" + GetUqidValue().ToString("X8") + System.Environment.NewLine +
                    PrileNia.Resources.Langs.encode_before + System.Environment.NewLine +
                    "0x" + PrileNia.Resources.UIInfo.Instance.UQIDInsertToChipAddrStr + System.Environment.NewLine
                    );
            else
                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(
                    PrileNia.Resources.Langs.verified_uqid + System.Environment.NewLine +
                    "0x" + GetUqidValue().ToString("X8") + System.Environment.NewLine +
                    "0x" + PrileNia.Resources.UIInfo.Instance.UQIDInsertToChipAddrStr + System.Environment.NewLine
                    );
        }

        /// <summary>
        /// Emits nothing unless encode-all is enabled. The second hint appears only when the user
        /// key is also applied to the inserted ID.
        /// </summary>
        private static void NoteEncodeAllHints()
        {
            if (IsEncodeAllEnabled())
            {
                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(
                    PrileNia.Resources.Langs.compress_uqid + " " +
                    PrileNia.Resources.Langs.compress_uqid_note_in_encode_all + System.Environment.NewLine
                    );
                if (PrileNia.Resources.UIInfo.Instance.IsAutoSelInsertUQIDToChipEncodeByUsrKey)
                    PrileNia.Resources.UIInfo.Instance.NoteAddLineString(
                        PrileNia.Resources.Langs.encode_by_usr_key + " " +
                        PrileNia.Resources.Langs.uqid_encode_too_more_note + System.Environment.NewLine
                        );
            }
        }

        /// <summary>
        /// The ID takes four bytes from UQIDInsertToChipAddr, so an address above ChipSize - 4
        /// is flagged.
        /// </summary>
        public static bool IsUqidNearEnd()
        {
            // For example, with ChipSize 256 the limit is 252. Address 252 covers 252..255 and
            // passes, while 253 would need byte 256 and is flagged.
            if (CanAutoInsertUqidToChip() &&
                PrileNia.Resources.UIInfo.Instance.UQIDInsertToChipAddr > PrileNia.Resources.UIInfo.Instance.ChipSize - 4)
                return true;
            return false;
        }

        public static bool IsFillIdNearUqid()
        {
            // Flags a fill address within three bytes on either side of the ID address, where the
            // two writes could overlap. For example, fill 0x100 with ID 0x102 is a distance of 2
            // and is flagged, while ID 0x104 is a distance of 4 and is not. Both the fill option
            // and auto-insert must be on.
            if (PrileNia.Resources.BurnPara.Instance.IsFillID &&
                CanAutoInsertUqidToChip() &&
                Math.Abs((int)(PrileNia.Resources.BurnPara.Instance.FillAddr - PrileNia.Resources.UIInfo.Instance.UQIDInsertToChipAddr)) < 4
                )
                return true;
            return false;
        }

        /// <summary>
        /// Returns "" when encode-all is off. When both the ID and user-key modes are selected, it
        /// lists each part plus the combined key from GetEncodeAllKey; otherwise it lists just the
        /// one selected.
        /// </summary>
        private static string BuildEncodeAllInfo()
        {
            if (IsEncodeAllEnabled())
            {
                Boolean hasAuto = false;
                string tmpStr = PrileNia.Resources.Langs.you_sel_encode_all + System.Environment.NewLine;
                if (PrileNia.Resources.UIInfo.Instance.IsAutoSelEncodeAllByUQID &&
                    PrileNia.Resources.UIInfo.Instance.IsAutoSelEncodeAllByUsrKey)
                {
                    hasAuto = true;
                    tmpStr += PrileNia.Resources.Langs.encode_all_by_uqid + " " +
                        "0x" + PrileNia.Resources.UIInfo.Instance.FileChecksum.ToString("X8") + System.Environment.NewLine +
                        PrileNia.Resources.Langs.encode_all_by_usr_key + " " +
                        "0x" + PrileNia.Resources.UIInfo.Instance.UQIDEncodeUsrKeyStr + System.Environment.NewLine +
                        PrileNia.Resources.Langs.final_key + " " +
                        "0x" + GetEncodeAllKey().ToString("X8") + System.Environment.NewLine;
                }
                else if (PrileNia.Resources.UIInfo.Instance.IsAutoSelEncodeAllByUQID)
                {
                    hasAuto = true;
                    tmpStr += PrileNia.Resources.Langs.encode_all_by_uqid + " " +
                        "0x" + PrileNia.Resources.UIInfo.Instance.FileChecksum.ToString("X8") + System.Environment.NewLine;
                }
                else if (PrileNia.Resources.UIInfo.Instance.IsAutoSelEncodeAllByUsrKey)
                {
                    hasAuto = true;
                    tmpStr += PrileNia.Resources.Langs.encode_all_by_usr_key + " " +
                        "0x" + PrileNia.Resources.UIInfo.Instance.UQIDEncodeUsrKeyStr + System.Environment.NewLine;
                }
                // The address mode line comes after any key lines. The extra newline is added only
                // to separate it from a preceding key block.
                if (PrileNia.Resources.UIInfo.Instance.IsAutoSelEncodeAllByAddr)
                {
                    if (hasAuto)
                        tmpStr += System.Environment.NewLine;
                    tmpStr += PrileNia.Resources.Langs.encode_all_by_addr;
                }
                return tmpStr;
            }
            return "";
        }

        /// <summary>
        /// Logs the summary only when encode-all is on and bTmp is false.
        /// </summary>
        public static void NoteEncodeAllInfo(bool bTmp = false)
        {
            if (!bTmp && IsEncodeAllEnabled())
                PrileNia.Resources.UIInfo.Instance.NoteAddLineString(BuildEncodeAllInfo());
        }

        /// <summary>
        /// XORs together whichever key sources are selected; the address mode adds nothing here and
        /// is applied in EncodeBuffer instead. For example, checksum 0xAABBCCDD with user key
        /// 0x11111111 gives 0xBBAADDCC.
        /// </summary>
        public static UInt32 GetEncodeAllKey()
        {
            if (IsEncodeAllEnabled())
            {
                UInt32 allKeyValue = 0;
                if (PrileNia.Resources.UIInfo.Instance.IsAutoSelEncodeAllByUQID)
                    allKeyValue ^= PrileNia.Resources.UIInfo.Instance.FileChecksum;
                if (PrileNia.Resources.UIInfo.Instance.IsAutoSelEncodeAllByUsrKey)
                    allKeyValue ^= PrileNia.Resources.UIInfo.Instance.UqidEncodeUsrKey;
                return allKeyValue;
            }
            return 0;
        }

        /// <summary>
        /// data holds len bytes that belong at chip address at, and len must not exceed
        /// data.Length. The key byte is picked by absolute address modulo 4, so a chunk gives the
        /// same result however the image is split. Because every step is an XOR, running the same
        /// call again with the same at and settings restores the input.
        /// </summary>
        public static void EncodeBuffer(byte[] data, Int32 len, UInt32 at)
        {
            if (IsEncodeAllEnabled())
            {
                Boolean Ai_sel = PrileNia.Resources.UIInfo.Instance.IsAutoSelEncodeAllByAddr;
                // BitConverter.GetBytes follows machine byte order; on a little-endian host,
                // ekByte[0] is the key's low byte.
                byte[] ekByte = BitConverter.GetBytes(GetEncodeAllKey());
                for (Int32 i = 0; i < len; i++)
                {
                    // For example, at=6 and i=0 use ekByte[2], and i=2 wraps to ekByte[0].
                    data[i] ^= ekByte[(at + i) % 4];
                    if (Ai_sel)
                    {
                        // The byte cast keeps the low 8 bits of the address, so this extra pattern
                        // repeats every 256 bytes. For example, address 0x1234 XORs the byte with
                        // 0x34.
                        data[i] ^= (byte)(at + i);
                    }
                }
            }
        }
    }
}

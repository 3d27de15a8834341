/*
 * Checks burn settings against the selected chip and streams an image file to a programmer.
 * ValidateBurn reads the shared UIInfo and BurnPara singletons and looks the chip up in the
 * registry for its type: flash, 24-series EEPROM or SPI EEPROM. It throws with a localized message
 * at the first setting the chip or file can't support, and otherwise returns true. The Can...
 * predicates and GetWpBlockMask count a protection feature only when a UIInfo chip flag and a
 * BurnPara option both allow it. BurnContext holds the open source stream and the programmer ports
 * shared by ChunkReader and ChunkVerifier; ChunkReader sends the file in buffer-sized chunks,
 * updates UIInfo progress and stops on BurnPara.Stop.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace BinaryBurnVerification
{
    partial class BurnWorkflow
    {
        /// <summary>
        /// True only when the UIInfo OTP flag and the BurnPara remove-QE option are both set.
        /// ValidateBurn uses it, together with CanEnableQe, to reject QE changes on a chip whose
        /// Registers.HasOtp() is 0.
        /// </summary>
        private static bool CanRemoveQe()
        {
            if (PrileNia.Resources.UIInfo.Instance.IsOtpPresent && PrileNia.Resources.BurnPara.Instance.IsRemoveQE)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Same pairing as CanRemoveQe, but for the enable-QE option. Either predicate being true
        /// is enough to trigger the QE support check in ValidateBurn.
        /// </summary>
        private static bool CanEnableQe()
        {
            if (PrileNia.Resources.UIInfo.Instance.IsOtpPresent && PrileNia.Resources.BurnPara.Instance.IsEnableQE)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Pairs ChipDataValid with the IsEnableRemoveWP option, in the same shape as CanEnableWp.
        /// </summary>
        private static bool CanEnableRemoveWp()
        {
            if (PrileNia.Resources.UIInfo.Instance.ChipDataValid && PrileNia.Resources.BurnPara.Instance.IsEnableRemoveWP)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Gates every write-protect check in ValidateBurn. When it is false, neither the global
        /// nor the block selections are validated, whatever their own options say.
        /// </summary>
        private static bool CanEnableWp()
        {
            if (PrileNia.Resources.UIInfo.Instance.ChipDataValid && PrileNia.Resources.BurnPara.Instance.IsEnableWP)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Block selection also needs the IsRPMC_INC_Repeat chip flag. CanSelectWpBlockCmp,
        /// CanSelectWpBlockTb and CanSelectWpBlockSec repeat both of its chip conditions and each
        /// add a per-range valid flag.
        /// </summary>
        private static bool CanSelectWpBlock()
        {
            if (PrileNia.Resources.UIInfo.Instance.ChipDataValid && PrileNia.Resources.UIInfo.Instance.IsRPMC_INC_Repeat && PrileNia.Resources.BurnPara.Instance.IsWPSelBlock)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Adds IsSecondRangeValid. When this is true, ValidateBurn requires a nonzero
        /// SecondRangeId in the chip's RangeBlock.
        /// </summary>
        private static bool CanSelectWpBlockCmp()
        {
            if (PrileNia.Resources.UIInfo.Instance.ChipDataValid && PrileNia.Resources.UIInfo.Instance.IsRPMC_INC_Repeat && PrileNia.Resources.UIInfo.Instance.IsSecondRangeValid && PrileNia.Resources.BurnPara.Instance.IsWPBlockSelCmp)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Adds IsThirdRangeValid. When this is true, ValidateBurn requires a nonzero ThirdRangeId
        /// in the chip's RangeBlock.
        /// </summary>
        private static bool CanSelectWpBlockTb()
        {
            if (PrileNia.Resources.UIInfo.Instance.ChipDataValid && PrileNia.Resources.UIInfo.Instance.IsRPMC_INC_Repeat && PrileNia.Resources.UIInfo.Instance.IsThirdRangeValid && PrileNia.Resources.BurnPara.Instance.IsWPBlockSelTB)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Adds IsFourthRangeValid. When this is true, ValidateBurn requires a nonzero
        /// FourthRangeId in the chip's RangeBlock.
        /// </summary>
        private static bool CanSelectWpBlockSec()
        {
            if (PrileNia.Resources.UIInfo.Instance.ChipDataValid && PrileNia.Resources.UIInfo.Instance.IsRPMC_INC_Repeat && PrileNia.Resources.UIInfo.Instance.IsFourthRangeValid && PrileNia.Resources.BurnPara.Instance.IsWPBlockSelSec)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        private static byte GetWpBlockMask()
        {
            byte mask = 0;
            // Returns 0 unless the chip data is valid and the IsRPMC_INC_Repeat flag is set. Any
            // other result has bit n set for each ticked BPn.
            if (PrileNia.Resources.UIInfo.Instance.ChipDataValid && PrileNia.Resources.UIInfo.Instance.IsRPMC_INC_Repeat)
            {
                if (PrileNia.Resources.BurnPara.Instance.IsWPBlockSelBP0)
                    mask |= 1 << 0;

                if (PrileNia.Resources.BurnPara.Instance.IsWPBlockSelBP1)
                    mask |= 1 << 1;

                if (PrileNia.Resources.BurnPara.Instance.IsWPBlockSelBP2)
                    mask |= 1 << 2;

                if (PrileNia.Resources.BurnPara.Instance.IsWPBlockSelBP3)
                    mask |= 1 << 3;

                if (PrileNia.Resources.BurnPara.Instance.IsWPBlockSelBP4)
                    mask |= 1 << 4;

                if (PrileNia.Resources.BurnPara.Instance.IsWPBlockSelBP5)
                    mask |= 1 << 5;

                if (PrileNia.Resources.BurnPara.Instance.IsWPBlockSelBP6)
                    mask |= 1 << 6;

                if (PrileNia.Resources.BurnPara.Instance.IsWPBlockSelBP7)
                    mask |= 1 << 7;

                // Clears every bit at or above ValidRangeCount. Example: with BP0, BP2 and BP5
                // ticked the mask is 0x25, and a count of 3 clears bits 3 to 7, leaving 0x05. A
                // count of 8 or more keeps all bits, and a count of 0 clears them all.
                for (int i = PrileNia.Resources.UIInfo.Instance.ValidRangeCount; i < 8; i++)
                {
                    mask &= (byte)~(1 << i);
                }
            }

            return mask;
        }
        /// <summary>
        /// Needs IsSpecialRangeValid instead of the RPMC flag. When this is true, ValidateBurn then
        /// requires SpecialBlock.SpecialFlag() to be nonzero.
        /// </summary>
        private static bool CanSelectWpGlobal()
        {
            if (PrileNia.Resources.UIInfo.Instance.ChipDataValid && PrileNia.Resources.UIInfo.Instance.IsSpecialRangeValid && PrileNia.Resources.BurnPara.Instance.IsWPSelGlobal)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Never returns false: every rejection is thrown as an Exception whose message joins a
        /// Langs text with a loaded string, so callers must catch it to learn the reason. If none
        /// of the three chip-type flags is set, no check runs. Only the flash branch treats erase
        /// settings or distinguishes ERASE.
        /// </summary>
        public static bool ValidateBurn(PrileNia.Resources.BurnPara.ProcessEnum process)
        {
            // bRead means a source file is needed and bWrite means the chip base address must fit.
            // bErase marks an erase step, and bSel marks an erase step with an EraseMode other
            // than 0, whose command support must be checked.
            bool bRead = true, bWrite = true, bErase = false, bSel = false;

            ChipDescriptors.ChipInfo? spi24_detail = null;
            IICEEPROMLib.EEPROM24ChipDetailType? iic24_detail = null;
            SPIEEPROMLib.SPIEEPROMChipDetailType? spiEeprom_detail = null;


            if (PrileNia.Resources.UIInfo.Instance.IsFlashChipType)
            {
                // A missing registry entry stops validation at once, because every later flash
                // check reads spi24_detail.Value.
                spi24_detail = ChipData.FlashVendorRegistry.Instance.FindChip(PrileNia.Resources.UIInfo.Instance.ChipManufacturer, PrileNia.Resources.UIInfo.Instance.ChipName);
                if (!spi24_detail.HasValue)
                {
                    throw new Exception(PrileNia.Resources.Langs.flash_inf_cannot_get + Localization.ResourceDecryptor.LoadString(2007197107 ^ 2007188561));
                }
                // AUTO with erase, write and verify all off has nothing to do, so it is rejected.
                if (PrileNia.Resources.BurnPara.ProcessEnum.AUTO == process && !PrileNia.Resources.BurnPara.Instance.IsAutoErase && !PrileNia.Resources.BurnPara.Instance.IsAutoWrite && !PrileNia.Resources.BurnPara.Instance.IsAutoVerify)
                {
                    throw new Exception(PrileNia.Resources.Langs.auto_set_error + Localization.ResourceDecryptor.LoadString(-1096483115 ^ -1096491209));
                }




                // Plain ERASE with EraseMode 0 clears bRead and bWrite, so no bin file or chip
                // base check follows. Other erase modes keep both checks.
                if (PrileNia.Resources.BurnPara.ProcessEnum.ERASE == process)
                {
                    bErase = true;
                    if (0 == PrileNia.Resources.BurnPara.Instance.EraseMode)
                    {
                        bRead = false;
                        bWrite = false;
                    }
                }
                else if (PrileNia.Resources.BurnPara.ProcessEnum.AUTO == process)
                {
                    if (PrileNia.Resources.BurnPara.Instance.IsAutoErase)
                    {
                        bErase = true;
                    }

                    // Example: AUTO with only erase ticked and EraseMode 0 skips the file and base
                    // checks. Adding write or verify, or choosing a nonzero EraseMode, keeps them.
                    if (PrileNia.Resources.BurnPara.Instance.IsAutoErase && !PrileNia.Resources.BurnPara.Instance.IsAutoWrite && !PrileNia.Resources.BurnPara.Instance.IsAutoVerify && 0 == PrileNia.Resources.BurnPara.Instance.EraseMode)
                    {
                        bRead = false;
                        bWrite = false;
                    }
                }

                // Other processes leave bErase false, so bSel is set only for an erase step with a
                // nonzero EraseMode.
                if (bErase && 0 != PrileNia.Resources.BurnPara.Instance.EraseMode)
                {
                    bSel = true;
                }

                // The chip base must stay below ChipSize minus one, where ChipSize is used
                // here as the chip size. With ChipSize 256, a base of 254 passes and 255 is
                // rejected.
                if (bWrite && PrileNia.Resources.BurnPara.Instance.ChipBaseAddr + 1u >= PrileNia.Resources.UIInfo.Instance.ChipSize)
                {
                    throw new Exception(PrileNia.Resources.Langs.chip_base_addr_out_of_cap + Localization.ResourceDecryptor.LoadString(-562420263 ^ -562428869));
                }


                // The file must hold at least one byte past FileBaseAddr, and the bytes from there
                // on must fit in the chip starting at ChipBaseAddr.
                if (bRead)
                {
                    if (!PrileNia.Resources.UIInfo.Instance.IsHaveSelValidBinFile)
                    {
                        throw new Exception(PrileNia.Resources.Langs.pls_open_bin_file + Localization.ResourceDecryptor.LoadString(unchecked(-1493173207 - -2147269611) ^ 654088694));
                    }
                    if (PrileNia.Resources.UIInfo.Instance.BinFileLength <= PrileNia.Resources.BurnPara.Instance.FileBaseAddr)
                    {
                        throw new Exception(PrileNia.Resources.Langs.file_base_addr_out_of_cap + Localization.ResourceDecryptor.LoadString(2007197107 ^ 2007188561));
                    }
                    // Example: a 1000-byte file with FileBaseAddr 200 leaves 800 bytes, while a
                    // 512-byte chip with ChipBaseAddr 0 leaves 512, so 800 > 512 throws. Equal
                    // remainders pass.
                    int fileRemain = (int)(PrileNia.Resources.UIInfo.Instance.BinFileLength - PrileNia.Resources.BurnPara.Instance.FileBaseAddr);
                    int chipRemain = (int)(PrileNia.Resources.UIInfo.Instance.ChipSize - PrileNia.Resources.BurnPara.Instance.ChipBaseAddr);
                    if (fileRemain > chipRemain)
                    {
                        throw new Exception(PrileNia.Resources.Langs.file_area_larger_than_chip + Localization.ResourceDecryptor.LoadString(-1854600596 ^ -568796539 ^ 1332605195));
                    }
                }


                if (bSel)
                {
                    // EraseMode 1, 2 and 3 need a nonzero GetSizeCode, GetBlockCode or
                    // GetSectorCode respectively. Any other nonzero mode passes without a check.
                    if (1 == PrileNia.Resources.BurnPara.Instance.EraseMode)
                    {
                        if (0 == spi24_detail.Value.GetSizeCode())
                        {
                            throw new Exception(PrileNia.Resources.Langs.not_sup_erase_4K + Localization.ResourceDecryptor.LoadString(-2106807245 ^ -2106815023));
                        }
                    }
                    else if (2 == PrileNia.Resources.BurnPara.Instance.EraseMode)
                    {
                        if (0 == spi24_detail.Value.GetBlockCode())
                        {
                            throw new Exception(PrileNia.Resources.Langs.not_sup_erase_32K + Localization.ResourceDecryptor.LoadString(-552801000 ^ -552809222));
                        }
                    }
                    else if (3 == PrileNia.Resources.BurnPara.Instance.EraseMode)
                    {
                        if (0 == spi24_detail.Value.GetSectorCode())
                        {
                            throw new Exception(PrileNia.Resources.Langs.not_sup_erase_64K + Localization.ResourceDecryptor.LoadString(unchecked(1707437377 - -504114613) ^ -2083407084));
                        }
                    }
                }
                // This QE check runs for every flash process, including ones that neither erase
                // nor write.
                if (0 == spi24_detail.Value.Registers.HasOtp())
                {
                    if (CanRemoveQe() || CanEnableQe())
                    {
                        throw new Exception(PrileNia.Resources.Langs.not_sup_qe + Localization.ResourceDecryptor.LoadString(-1613032079 >> 2 ^ -403249986));
                    }
                }


                // The global check and the block checks are independent: both can run, and the
                // first unsupported feature throws.
                if (CanEnableWp())
                {
                    if (CanSelectWpGlobal())
                    {
                        if (0 == spi24_detail.Value.ExtendedBlock.SpecialBlock.SpecialFlag())
                        {
                            throw new Exception(PrileNia.Resources.Langs.not_sup_glb_wp + Localization.ResourceDecryptor.LoadString(1190437848 ^ -705924065 ^ -1827080667));
                        }
                    }
                    // Within block selection, the CMP, TB and Sec checks run in that order, each
                    // against its own range id in RangeBlock.
                    if (CanSelectWpBlock())
                    {
                        if (CanSelectWpBlockCmp())
                        {
                            if (0 == spi24_detail.Value.ExtendedBlock.RangeBlock.SecondRangeId)
                            {

                                throw new Exception(PrileNia.Resources.Langs.not_sup_cmp_bit + Localization.ResourceDecryptor.LoadString(unchecked(-1006534657 - -990649699) ^ -15876992));
                            }
                        }
                        if (CanSelectWpBlockTb())
                        {
                            if (0 == spi24_detail.Value.ExtendedBlock.RangeBlock.ThirdRangeId)
                            {

                                throw new Exception(PrileNia.Resources.Langs.not_sup_TB_bit + Localization.ResourceDecryptor.LoadString(385148715 ^ 385140425));
                            }
                        }

                        if (CanSelectWpBlockSec())
                        {
                            if (0 == spi24_detail.Value.ExtendedBlock.RangeBlock.FourthRangeId)
                            {
                                throw new Exception(PrileNia.Resources.Langs.not_sup_Sec_bit + Localization.ResourceDecryptor.LoadString(-1262215708 ^ -2129106480 ^ 903632342));
                            }
                        }
                    }
                }
            }
            else if (PrileNia.Resources.UIInfo.Instance.IsEeprom24ChipType)
            {
                // The 24-series EEPROM branch has no erase step, so all of its checks run for
                // every process.
                iic24_detail = EepromVendors.VendorRegistry.Instance.FindChip(PrileNia.Resources.UIInfo.Instance.ChipManufacturer,
                                                                               PrileNia.Resources.UIInfo.Instance.ChipName);
                if (!iic24_detail.HasValue)
                {
                    throw new Exception(PrileNia.Resources.Langs.iiceeprom_inf_cannot_get + Localization.ResourceDecryptor.LoadString(unchecked(-553806688 + -340370096) ^ -894185454));
                }
                // AUTO here needs write or verify; IsAutoErase is not considered.
                if (PrileNia.Resources.BurnPara.ProcessEnum.AUTO == process && !PrileNia.Resources.BurnPara.Instance.IsAutoWrite && !PrileNia.Resources.BurnPara.Instance.IsAutoVerify)
                {
                    throw new Exception(PrileNia.Resources.Langs.auto_set_error + Localization.ResourceDecryptor.LoadString(unchecked(- (-1198704321)) ^ 1198712611));
                }
                // Unlike in the flash branch, the chip base check here is not conditional on a
                // write step.
                if (PrileNia.Resources.BurnPara.Instance.ChipBaseAddr + 1u >= PrileNia.Resources.UIInfo.Instance.ChipSize)
                {
                    throw new Exception(PrileNia.Resources.Langs.chip_base_addr_out_of_cap + Localization.ResourceDecryptor.LoadString(1428851069 ^ 1005646190 ^ 1859803633));
                }
                if (!PrileNia.Resources.UIInfo.Instance.IsHaveSelValidBinFile)
                {
                    throw new Exception(PrileNia.Resources.Langs.pls_open_bin_file + Localization.ResourceDecryptor.LoadString(~-32190109 ^ 32182142));
                }
                if (PrileNia.Resources.UIInfo.Instance.BinFileLength <= PrileNia.Resources.BurnPara.Instance.FileBaseAddr)
                {
                    throw new Exception(PrileNia.Resources.Langs.file_base_addr_out_of_cap + Localization.ResourceDecryptor.LoadString(-1311087088 << 5 ^ 994894818));
                }
                // Uses the same remainder comparison as the flash branch: the file bytes after
                // FileBaseAddr must not exceed the chip bytes after ChipBaseAddr.
                int fileRemain = (int)(PrileNia.Resources.UIInfo.Instance.BinFileLength - PrileNia.Resources.BurnPara.Instance.FileBaseAddr);
                int chipRemain = (int)(PrileNia.Resources.UIInfo.Instance.ChipSize - PrileNia.Resources.BurnPara.Instance.ChipBaseAddr);
                if (fileRemain > chipRemain)
                {
                    throw new Exception(PrileNia.Resources.Langs.file_area_larger_than_chip + Localization.ResourceDecryptor.LoadString(-1117173219 ^ 1409161443 ^ -292064484));
                }
            }
            else if (PrileNia.Resources.UIInfo.Instance.IsSpiEepromChipType)
            {
                // Applies the same checks in the same order as the 24-series EEPROM branch, only
                // against its own catalog.
                spiEeprom_detail = SpiEepromCatalog.VendorCatalog.Instance.FindChip(PrileNia.Resources.UIInfo.Instance.ChipManufacturer,
                                                                                    PrileNia.Resources.UIInfo.Instance.ChipName);

                if (!spiEeprom_detail.HasValue)
                {
                    throw new Exception(PrileNia.Resources.Langs.spieeprom_inf_cannot_get + Localization.ResourceDecryptor.LoadString(-3163241 ^ -3171723));
                }
                if (PrileNia.Resources.BurnPara.ProcessEnum.AUTO == process && !PrileNia.Resources.BurnPara.Instance.IsAutoWrite && !PrileNia.Resources.BurnPara.Instance.IsAutoVerify)
                {
                    throw new Exception(PrileNia.Resources.Langs.auto_set_error + Localization.ResourceDecryptor.LoadString(1818153966 ^ 1818161676));
                }
                if (PrileNia.Resources.BurnPara.Instance.ChipBaseAddr + 1u >= PrileNia.Resources.UIInfo.Instance.ChipSize)
                {
                    throw new Exception(PrileNia.Resources.Langs.chip_base_addr_out_of_cap + Localization.ResourceDecryptor.LoadString(-374092585 ^ -374084299));
                }
                if (!PrileNia.Resources.UIInfo.Instance.IsHaveSelValidBinFile)
                {
                    throw new Exception(PrileNia.Resources.Langs.pls_open_bin_file + Localization.ResourceDecryptor.LoadString(-374092585 ^ -374084299));
                }
                if (PrileNia.Resources.UIInfo.Instance.BinFileLength <= PrileNia.Resources.BurnPara.Instance.FileBaseAddr)
                {
                    throw new Exception(PrileNia.Resources.Langs.file_base_addr_out_of_cap + Localization.ResourceDecryptor.LoadString(7033429 ^ 7041975));
                }
                int fileRemain = (int)(PrileNia.Resources.UIInfo.Instance.BinFileLength - PrileNia.Resources.BurnPara.Instance.FileBaseAddr);
                int chipRemain = (int)(PrileNia.Resources.UIInfo.Instance.ChipSize - PrileNia.Resources.BurnPara.Instance.ChipBaseAddr);
                if (fileRemain > chipRemain)
                {
                    throw new Exception(PrileNia.Resources.Langs.file_area_larger_than_chip + Localization.ResourceDecryptor.LoadString(331120407 ^ 331112181));
                }
            }
            // Reached only when no check threw, including when none of the three chip-type flags
            // is set.
            return true;



        }



        /// <summary>
        /// State shared by one transfer: the source file stream, the three programmer ports and the
        /// accept flag that the chunk loop writes.
        /// </summary>
        private sealed class BurnContext
        {
            /// <summary>
            /// After ChunkReader's loop, this is false if a chunk was rejected. A stop or a normal
            /// end leaves the value from the last accepted send.
            /// </summary>
            public bool IsChunkAccepted;

            public FileStream SourceStream;

            public Flashing.FlashProgrammer FlashPort;

            public I2cEeprom.I2cEepromProgrammer I2cPort;

            public SpiEeprom.SpiEepromProgrammer SpiPort;
        }

        /// <summary>
        /// Streams SourceStream to FlashPort in chunks of Buffer.Length bytes. Progress is reported
        /// against Length.
        /// </summary>
        private sealed class ChunkReader
        {
            /// <summary>
            /// Bytes in the current chunk: first the requested count, then what Stream.Read
            /// actually returned, which is the count that gets sent.
            /// </summary>
            public int read;

            public byte[] Buffer;

            /// <summary>
            /// Must start equal to the stream's own position, because the loop compares it with the
            /// stream length while Read advances the stream itself.
            /// </summary>
            public long Position;

            /// <summary>
            /// Bytes sent so far, used as the numerator for Percent. It grows with Position but
            /// starts from its own value.
            /// </summary>
            public long TotalBytes;

            public int Percent;

            /// <summary>
            /// Denominator for Percent. It must be nonzero once a chunk is sent, or the long
            /// division throws.
            /// </summary>
            public long Length;

            /// <summary>
            /// Highest percent already pushed to UIInfo, so that ProgressValue is set only when the
            /// value rises.
            /// </summary>
            public int LastPercent;

            public BurnWorkflow.BurnContext Context;

            /// <summary>
            /// Contains no await, so it runs to completion on the calling thread and returns an
            /// already completed task.
            /// </summary>
            internal async Task ReadChunksAsync()
            {
                // Stop is checked once per chunk, so a stop request takes effect only after the
                // current send returns.
                while (Position < Context.SourceStream.Length && !PrileNia.Resources.BurnPara.Instance.Stop)
                {
                    // Example: a 256-byte Buffer, a 600-byte stream and Position 0 give chunks of
                    // 256, 256 and 88 bytes.
                    read = Buffer.Length;
                    if (Position + read > Context.SourceStream.Length)
                    {
                        read = (int)(Context.SourceStream.Length - Position);
                    }
                    read = Context.SourceStream.Read(Buffer, 0, read);

                    // Only the first read bytes of Buffer are passed on. A send not accepted
                    // within the 1000 timeout ends the loop without advancing Position or
                    // progress.
                    Context.IsChunkAccepted = Context.FlashPort.TrySendWithTimeout(Buffer, read, 1000);
                    if (!Context.IsChunkAccepted)
                    {
                        break;
                    }
                    Position += read;
                    TotalBytes += read;
                    // Example: Length 10000 and TotalBytes 2560 give 25. A later total of 2599
                    // still gives 25, so nothing is set.
                    Percent = (int)((TotalBytes * 100) / Length);
                    if (Percent > LastPercent)
                    {
                        PrileNia.Resources.UIInfo.Instance.ProgressValue = Percent;
                        LastPercent = Percent;
                    }
                }
                // Runs after every exit from the loop, whether the stream ended, Stop was set or a
                // chunk was rejected.
                Context.FlashPort.WaitUntilReady(2000u);
            }
        }

        private sealed partial class ChunkVerifier
        {
            /// <summary>
            /// The fields mirror ChunkReader's: chunk size, buffer, stream offset, byte count,
            /// progress values and the shared context.
            /// </summary>
            public int read;

            public byte[] Buffer;

            public long Position;

            public long TotalBytes;

            public int Percent;

            public long Length;

            public int LastPercent;

            public BurnWorkflow.BurnContext Context;

            /// <summary>
            /// Streams SourceStream to the I2C I2cPort (ReadLoopStateMachine.MoveNext holds the
            /// loop). MoveNext never awaits, so the whole transfer runs inside Start.
            /// </summary>
            [System.Runtime.CompilerServices.AsyncStateMachine(typeof(ReadLoopStateMachine))]
            internal Task VerifyChunksAsync()
            {
                // State -1 marks the machine as not started, and Owner gives its steps access to
                // this object's fields. All three must be set before Start, which takes the struct
                // by reference and runs its first step on this thread. Builder.Task is the task
                // that callers wait on.
                ReadLoopStateMachine stateMachine = default(ReadLoopStateMachine);
                stateMachine.Builder = System.Runtime.CompilerServices.AsyncTaskMethodBuilder.Create();
                stateMachine.Owner = this;
                stateMachine.State = -1;
                stateMachine.Builder.Start(ref stateMachine);
                return stateMachine.Builder.Task;
            }

            private partial struct ReadLoopStateMachine
            {
                /// <summary>
                /// Step marker for the machine; VerifyChunksAsync sets it to -1 before starting.
                /// </summary>
                public int State;

                /// <summary>
                /// Must be created before Builder.Start is called; its Task is what
                /// VerifyChunksAsync returns.
                /// </summary>
                public System.Runtime.CompilerServices.AsyncTaskMethodBuilder Builder;

                /// <summary>
                /// Link back to the ChunkVerifier whose buffer, counters and context the steps use.
                /// </summary>
                public ChunkVerifier Owner;
            }
        }
    }
}

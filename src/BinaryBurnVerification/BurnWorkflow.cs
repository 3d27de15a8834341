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
        private static bool CanSelectWpBlock()
        {
            if (PrileNia.Resources.UIInfo.Instance.ChipDataValid && PrileNia.Resources.UIInfo.Instance.WW1RS4ObmQoijGSnunD && PrileNia.Resources.BurnPara.Instance.IsWPSelBlock)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        private static bool CanSelectWpBlockCmp()
        {
            if (PrileNia.Resources.UIInfo.Instance.ChipDataValid && PrileNia.Resources.UIInfo.Instance.WW1RS4ObmQoijGSnunD && PrileNia.Resources.UIInfo.Instance.IsSecondRangeValid && PrileNia.Resources.BurnPara.Instance.IsWPBlockSelCmp)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        private static bool CanSelectWpBlockTb()
        {
            if (PrileNia.Resources.UIInfo.Instance.ChipDataValid && PrileNia.Resources.UIInfo.Instance.WW1RS4ObmQoijGSnunD && PrileNia.Resources.UIInfo.Instance.IsThirdRangeValid && PrileNia.Resources.BurnPara.Instance.IsWPBlockSelTB)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        private static bool CanSelectWpBlockSec()
        {
            if (PrileNia.Resources.UIInfo.Instance.ChipDataValid && PrileNia.Resources.UIInfo.Instance.WW1RS4ObmQoijGSnunD && PrileNia.Resources.UIInfo.Instance.IsFourthRangeValid && PrileNia.Resources.BurnPara.Instance.IsWPBlockSelSec)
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
            byte mask = (byte)0;
            // Returns 0 unless the chip data is valid and the WW1RS4ObmQoijGSnunD flag is set. Any
            // other result has bit n set for each ticked BPn.
            if (PrileNia.Resources.UIInfo.Instance.ChipDataValid && PrileNia.Resources.UIInfo.Instance.WW1RS4ObmQoijGSnunD)
            {
                if (PrileNia.Resources.BurnPara.Instance.IsWPBlockSelBP0)
                    mask |= (byte)(1 << 0);

                if (PrileNia.Resources.BurnPara.Instance.IsWPBlockSelBP1)
                    mask |= (byte)(1 << 1);

                if (PrileNia.Resources.BurnPara.Instance.IsWPBlockSelBP2)
                    mask |= (byte)(1 << 2);

                if (PrileNia.Resources.BurnPara.Instance.IsWPBlockSelBP3)
                    mask |= (byte)(1 << 3);

                if (PrileNia.Resources.BurnPara.Instance.IsWPBlockSelBP4)
                    mask |= (byte)(1 << 4);

                if (PrileNia.Resources.BurnPara.Instance.IsWPBlockSelBP5)
                    mask |= (byte)(1 << 5);

                if (PrileNia.Resources.BurnPara.Instance.IsWPBlockSelBP6)
                    mask |= (byte)(1 << 6);

                if (PrileNia.Resources.BurnPara.Instance.IsWPBlockSelBP7)
                    mask |= (byte)(1 << 7);

                // Bits at or above ValidRangeCount are cleared, so only the chip's valid ranges
                // stay selectable. With ValidRangeCount 3 and BP0 to BP7 all ticked, the mask goes
                // from 0xFF to 0x07. With 8 or more, nothing is cleared.
                for (int i = PrileNia.Resources.UIInfo.Instance.ValidRangeCount; i < 8; i++)
                {
                    mask &= (byte)~(1 << i);
                }
            }

            return mask;
        }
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
        /// Reports failure by throwing Exception with a localized message. It never returns false.
        /// The chip-type branches are tried in order: flash, I2C EEPROM, SPI EEPROM. If none
        /// matches, it returns true with no checks.
        /// </summary>
        public static bool ValidateBurn(PrileNia.Resources.BurnPara.ProcessEnum process)
        {
            bool bRead = true, bWrite = true, bErase = false, bSel = false;

            Cryptography2.ChipInfo? spi24_detail = null;
            IICEEPROMLib.EEPROM24ChipDetailType? iic24_detail = null;
            SPIEEPROMLib.SPIEEPROMChipDetailType? spiEeprom_detail = null;


            if (PrileNia.Resources.UIInfo.Instance.IsOtpChipType)
            {
                spi24_detail = ChipData.FlashVendorRegistry.Instance.FindChip(PrileNia.Resources.UIInfo.Instance.ChipManufacturer, PrileNia.Resources.UIInfo.Instance.ChipName);
                if (!spi24_detail.HasValue)
                {
                    throw new Exception(PrileNia.Resources.Langs.flash_inf_cannot_get + Localization.ResourceDecryptor.LoadString(2007197107 ^ 2007188561));
                }
                // An automatic run with no step ticked is rejected before any address or file
                // check.
                if (PrileNia.Resources.BurnPara.ProcessEnum.AUTO == process && !PrileNia.Resources.BurnPara.Instance.IsAutoErase && !PrileNia.Resources.BurnPara.Instance.IsAutoWrite && !PrileNia.Resources.BurnPara.Instance.IsAutoVerify)
                {
                    throw new Exception(PrileNia.Resources.Langs.auto_set_error + Localization.ResourceDecryptor.LoadString(-1096483115 ^ -1096491209));
                }




                if (PrileNia.Resources.BurnPara.ProcessEnum.ERASE == process)
                {
                    bErase = true;
                    // EraseMode 0 with a plain erase skips every file check below, so a full erase
                    // needs no file selected.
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

                    // In an automatic run, only erase-only with EraseMode 0 skips the file checks.
                    // Any write or verify step keeps them.
                    if (PrileNia.Resources.BurnPara.Instance.IsAutoErase && !PrileNia.Resources.BurnPara.Instance.IsAutoWrite && !PrileNia.Resources.BurnPara.Instance.IsAutoVerify && 0 == PrileNia.Resources.BurnPara.Instance.EraseMode)
                    {
                        bRead = false;
                        bWrite = false;
                    }
                }

                // Erase modes other than 0 are checked against the chip's erase support below.
                // Mode 1 uses the size code, 2 the block code and 3 the sector code. A code of 0
                // means the mode is rejected.
                if (bErase && 0 != PrileNia.Resources.BurnPara.Instance.EraseMode)
                {
                    bSel = true;
                }

                // The chip base must stay below IdleTimeout minus one, where IdleTimeout is used
                // here as the chip size. With IdleTimeout 256, a base of 254 passes and 255 is
                // rejected.
                if (bWrite && PrileNia.Resources.BurnPara.Instance.ChipBaseAddr + 1u >= PrileNia.Resources.UIInfo.Instance.IdleTimeout)
                {
                    throw new Exception(PrileNia.Resources.Langs.chip_base_addr_out_of_cap + Localization.ResourceDecryptor.LoadString(-562420263 ^ -562428869));
                }


                if (bRead)
                {
                    if (!PrileNia.Resources.UIInfo.Instance.IsHaveSelValidBinFile)
                    {
                        throw new Exception(PrileNia.Resources.Langs.pls_open_bin_file + Localization.ResourceDecryptor.LoadString(unchecked(-1493173207 - -2147269611) ^ 654088694));
                    }
                    // This check must come before the subtraction below. An equal or larger base
                    // would leave nothing or less than nothing to program.
                    if (PrileNia.Resources.UIInfo.Instance.BinFileLength <= PrileNia.Resources.BurnPara.Instance.FileBaseAddr)
                    {
                        throw new Exception(PrileNia.Resources.Langs.file_base_addr_out_of_cap + Localization.ResourceDecryptor.LoadString(2007197107 ^ 2007188561));
                    }
                    // Both remainders are measured from the chosen base addresses. File 0x10000
                    // long from base 0x100 leaves 0xFF00 bytes, and chip 0x10000 from base 0x200
                    // leaves 0xFE00, so this is rejected.
                    int fileRemain = (int)(PrileNia.Resources.UIInfo.Instance.BinFileLength - PrileNia.Resources.BurnPara.Instance.FileBaseAddr);
                    int chipRemain = (int)(PrileNia.Resources.UIInfo.Instance.IdleTimeout - PrileNia.Resources.BurnPara.Instance.ChipBaseAddr);
                    if (fileRemain > chipRemain)
                    {
                        throw new Exception(PrileNia.Resources.Langs.file_area_larger_than_chip + Localization.ResourceDecryptor.LoadString(-1854600596 ^ -568796539 ^ 1332605195));
                    }
                }


                // bSel is only true for an erase with EraseMode other than 0.
                if (bSel)
                {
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
                // The QE options only count when IsOtpPresent is set. A chip reporting 0 here
                // rejects both removing and enabling QE.
                if (0 == spi24_detail.Value.Registers.nQlrmgXLwO())
                {
                    if (CanRemoveQe() || CanEnableQe())
                    {
                        throw new Exception(PrileNia.Resources.Langs.not_sup_qe + Localization.ResourceDecryptor.LoadString(-1613032079 >> 2 ^ -403249986));
                    }
                }


                // Global and block write-protect support is only checked when WP enabling is
                // ticked. The CMP, TB and Sec bits are only checked inside block selection.
                if (CanEnableWp())
                {
                    if (CanSelectWpGlobal())
                    {
                        if (0 == spi24_detail.Value.ExtendedBlock.SGsJOuSAyH.psb82WPNpN())
                        {
                            throw new Exception(PrileNia.Resources.Langs.not_sup_glb_wp + Localization.ResourceDecryptor.LoadString(1190437848 ^ -705924065 ^ -1827080667));
                        }
                    }
                    if (CanSelectWpBlock())
                    {
                        if (CanSelectWpBlockCmp())
                        {
                            if (0 == spi24_detail.Value.ExtendedBlock.H7FJe4KX5X.xNf8sgtkdI)
                            {

                                throw new Exception(PrileNia.Resources.Langs.not_sup_cmp_bit + Localization.ResourceDecryptor.LoadString(unchecked(-1006534657 - -990649699) ^ -15876992));
                            }
                        }
                        if (CanSelectWpBlockTb())
                        {
                            if (0 == spi24_detail.Value.ExtendedBlock.H7FJe4KX5X.U308hSbAyq)
                            {

                                throw new Exception(PrileNia.Resources.Langs.not_sup_TB_bit + Localization.ResourceDecryptor.LoadString(385148715 ^ 385140425));
                            }
                        }

                        if (CanSelectWpBlockSec())
                        {
                            if (0 == spi24_detail.Value.ExtendedBlock.H7FJe4KX5X.F3i8cHDXVR)
                            {
                                throw new Exception(PrileNia.Resources.Langs.not_sup_Sec_bit + Localization.ResourceDecryptor.LoadString(-1262215708 ^ -2129106480 ^ 903632342));
                            }
                        }
                    }
                }
            }
            else if (PrileNia.Resources.UIInfo.Instance.IsEeprom24ChipType)
            {
                iic24_detail = EepromVendors.VendorRegistry.Instance.FindChip(PrileNia.Resources.UIInfo.Instance.ChipManufacturer,
                                                                               PrileNia.Resources.UIInfo.Instance.ChipName);
                if (!iic24_detail.HasValue)
                {
                    throw new Exception(PrileNia.Resources.Langs.iiceeprom_inf_cannot_get + Localization.ResourceDecryptor.LoadString(unchecked(-553806688 + -340370096) ^ -894185454));
                }
                // EEPROM automatic runs have no erase step, so write or verify must be ticked.
                // These chips always need a selected file and in-range bases, whatever the
                // process.
                if (PrileNia.Resources.BurnPara.ProcessEnum.AUTO == process && !PrileNia.Resources.BurnPara.Instance.IsAutoWrite && !PrileNia.Resources.BurnPara.Instance.IsAutoVerify)
                {
                    throw new Exception(PrileNia.Resources.Langs.auto_set_error + Localization.ResourceDecryptor.LoadString(unchecked(- (-1198704321)) ^ 1198712611));
                }
                if (PrileNia.Resources.BurnPara.Instance.ChipBaseAddr + 1u >= PrileNia.Resources.UIInfo.Instance.IdleTimeout)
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
                int fileRemain = (int)(PrileNia.Resources.UIInfo.Instance.BinFileLength - PrileNia.Resources.BurnPara.Instance.FileBaseAddr);
                int chipRemain = (int)(PrileNia.Resources.UIInfo.Instance.IdleTimeout - PrileNia.Resources.BurnPara.Instance.ChipBaseAddr);
                if (fileRemain > chipRemain)
                {
                    throw new Exception(PrileNia.Resources.Langs.file_area_larger_than_chip + Localization.ResourceDecryptor.LoadString(-1117173219 ^ 1409161443 ^ -292064484));
                }
            }
            else if (PrileNia.Resources.UIInfo.Instance.IsSpiChipType)
            {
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
                if (PrileNia.Resources.BurnPara.Instance.ChipBaseAddr + 1u >= PrileNia.Resources.UIInfo.Instance.IdleTimeout)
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
                int chipRemain = (int)(PrileNia.Resources.UIInfo.Instance.IdleTimeout - PrileNia.Resources.BurnPara.Instance.ChipBaseAddr);
                if (fileRemain > chipRemain)
                {
                    throw new Exception(PrileNia.Resources.Langs.file_area_larger_than_chip + Localization.ResourceDecryptor.LoadString(331120407 ^ 331112181));
                }
            }
            return true;



        }
        /// <summary>
        /// There is no await inside, so this completes synchronously. PreDeal calls it for the
        /// auto-erase step.
        /// </summary>
        public static async Task<bool> ValidateAsync(bool showRes = true)
        {
            // Fails when WRITE or PROGRAM is selected with no valid file, unless IsRealTimeUpdate
            // is set.
            if ((PrileNia.Resources.BurnPara.ProcessEnum.WRITE == PrileNia.Resources.BurnPara.Instance.m6B7jyOnVelKWZN2bUF7 || PrileNia.Resources.BurnPara.ProcessEnum.PROGRAM == PrileNia.Resources.BurnPara.Instance.m6B7jyOnVelKWZN2bUF7) && !PrileNia.Resources.UIInfo.Instance.IsHaveSelValidBinFile && !PrileNia.Resources.BurnPara.Instance.IsRealTimeUpdate)
            {
                return false;
            }
            // In trust mode, with any of these flags set, a valid file is required.
            if (PrileNia.Resources.BurnPara.Instance.IsTrustMode && (OGfQf77YJVa5yZVV9badc.PeSDud7YcNRt.SSIXQHdku2y || OGfQf77YJVa5yZVV9badc.PeSDud7YcNRt.YC4PBN7Yczv || OGfQf77YJVa5yZVV9badc.PeSDud7YcNRt.EDY7qdCRxPk || OGfQf77YJVa5yZVV9badc.PeSDud7YcNRt.v1o7qQPUAZg || OGfQf77YJVa5yZVV9badc.PeSDud7YcNRt.Bub7qyFxMeo))
            {
                if (!PrileNia.Resources.UIInfo.Instance.IsHaveSelValidBinFile)
                {
                    return false;
                }
                if (PrileNia.Resources.BurnPara.Instance.IsProcessTransFile && !PrileNia.Resources.BurnPara.Instance.IsTrustMode)
                {
                    return false;
                }
            }
            // The selected file paths are moved into the Empty* fields, and their sources are left
            // empty. IsEnableCopyCfgBin is cleared during the move and set again after it, so it
            // ends true. EraseAsync repeats this block, and the two must stay in step.
            if (PrileNia.Resources.BurnPara.Instance.IsEnableCopyCfgBin && PrileNia.Resources.UIInfo.Instance.IsHaveSelCfgBinFile)
            {
                PrileNia.Resources.BurnPara.Instance.IsEnableCopyCfgBin = false;
                PrileNia.Resources.UIInfo.Instance.EmptyBinFilePath = PrileNia.Resources.UIInfo.Instance.ursCSxWoaFbksTenDY;
                PrileNia.Resources.UIInfo.Instance.ursCSxWoaFbksTenDY = string.Empty;
                PrileNia.Resources.BurnPara.Instance.IsEnableCopyCfgBin = true;
                PrileNia.Resources.UIInfo.Instance.Emptyuyz96j5cPGiK = PrileNia.Resources.UIInfo.Instance.SB1iLqq8EEVQESwWY;
                PrileNia.Resources.UIInfo.Instance.SB1iLqq8EEVQESwWY = string.Empty;

                PrileNia.Resources.UIInfo.Instance.EmptyCfgBinFilePath = PrileNia.Resources.UIInfo.Instance.MnKbAEybLauQvCG4oQiT;
                PrileNia.Resources.UIInfo.Instance.MnKbAEybLauQvCG4oQiT = string.Empty;
                PrileNia.Resources.UIInfo.Instance.Emptyja86Fb7TCJ = PrileNia.Resources.UIInfo.Instance.vKn84nuTFJ;
                PrileNia.Resources.UIInfo.Instance.vKn84nuTFJ = string.Empty;
            }
            return true;
        }

        /// <summary>
        /// There is no await inside. PreDeal calls this for the auto-write step. The path move
        /// matches ValidateAsync.
        /// </summary>
        public static async Task<bool> EraseAsync(bool showRes = true)
        {
            if ((PrileNia.Resources.BurnPara.ProcessEnum.WRITE == PrileNia.Resources.BurnPara.Instance.m6B7jyOnVelKWZN2bUF7 || PrileNia.Resources.BurnPara.ProcessEnum.PROGRAM == PrileNia.Resources.BurnPara.Instance.m6B7jyOnVelKWZN2bUF7) && !PrileNia.Resources.UIInfo.Instance.IsHaveSelValidBinFile && !PrileNia.Resources.BurnPara.Instance.IsRealTimeUpdate)
            {
                return false;
            }
            if (PrileNia.Resources.BurnPara.Instance.IsEnableCopyCfgBin && PrileNia.Resources.UIInfo.Instance.IsHaveSelCfgBinFile)
            {
                PrileNia.Resources.BurnPara.Instance.IsEnableCopyCfgBin = false;
                PrileNia.Resources.UIInfo.Instance.EmptyBinFilePath = PrileNia.Resources.UIInfo.Instance.ursCSxWoaFbksTenDY;
                PrileNia.Resources.UIInfo.Instance.ursCSxWoaFbksTenDY = string.Empty;
                PrileNia.Resources.BurnPara.Instance.IsEnableCopyCfgBin = true;
                PrileNia.Resources.UIInfo.Instance.Emptyuyz96j5cPGiK = PrileNia.Resources.UIInfo.Instance.SB1iLqq8EEVQESwWY;
                PrileNia.Resources.UIInfo.Instance.SB1iLqq8EEVQESwWY = string.Empty;

                PrileNia.Resources.UIInfo.Instance.EmptyCfgBinFilePath = PrileNia.Resources.UIInfo.Instance.MnKbAEybLauQvCG4oQiT;
                PrileNia.Resources.UIInfo.Instance.MnKbAEybLauQvCG4oQiT = string.Empty;
                PrileNia.Resources.UIInfo.Instance.Emptyja86Fb7TCJ = PrileNia.Resources.UIInfo.Instance.vKn84nuTFJ;
                PrileNia.Resources.UIInfo.Instance.vKn84nuTFJ = string.Empty;
            }
            return true;
        }

        /// <summary>
        /// There is no await inside. PreDeal calls this for the auto-verify step.
        /// </summary>
        public static async Task<bool> WriteAsync(bool showRes = true)
        {
            if ((PrileNia.Resources.BurnPara.ProcessEnum.WRITE == PrileNia.Resources.BurnPara.Instance.m6B7jyOnVelKWZN2bUF7 || PrileNia.Resources.BurnPara.ProcessEnum.PROGRAM == PrileNia.Resources.BurnPara.Instance.m6B7jyOnVelKWZN2bUF7) && !PrileNia.Resources.UIInfo.Instance.IsHaveSelValidBinFile && !PrileNia.Resources.BurnPara.Instance.IsRealTimeUpdate)
            {
                return false;
            }
            if (PrileNia.Resources.BurnPara.Instance.IsTrustMode && (OGfQf77YJVa5yZVV9badc.PeSDud7YcNRt.SSIXQHdku2y || OGfQf77YJVa5yZVV9badc.PeSDud7YcNRt.YC4PBN7Yczv || OGfQf77YJVa5yZVV9badc.PeSDud7YcNRt.EDY7qdCRxPk || OGfQf77YJVa5yZVV9badc.PeSDud7YcNRt.v1o7qQPUAZg || OGfQf77YJVa5yZVV9badc.PeSDud7YcNRt.Bub7qyFxMeo))
            {
                if (!PrileNia.Resources.UIInfo.Instance.IsHaveSelValidBinFile)
                {
                    return false;
                }
                if (PrileNia.Resources.BurnPara.Instance.IsProcessTransFile && !PrileNia.Resources.BurnPara.Instance.IsTrustMode)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// On success the info string is empty. The message is only set when no valid file is
        /// selected.
        /// </summary>
        public static async Task<(bool ret, string info)> CheckAsync()
        {
            if (!PrileNia.Resources.UIInfo.Instance.IsHaveSelValidBinFile)
            {
                return (false, PrileNia.Resources.Langs.please_select_validate_file);
            }
            return (true, "");
        }

        /// <summary>
        /// Process starts at ERASE and moves one step only when the matching step passes: WRITE,
        /// then VERIFY, then NONE. A step that is not ticked leaves Process where it was.
        /// </summary>
        public static async Task<bool> PreDeal(bool showRes = true)
        {
            PrileNia.Resources.UIInfo.Instance.Process = PrileNia.Resources.BurnPara.ProcessEnum.ERASE;

            switch (PrileNia.Resources.BurnPara.Instance.CfgMode)
            {
                // CfgMode values other than these two leave IsAutoCRC and IsEnableCopyCfgBin
                // unchanged.
                case PrileNia.Resources.BurnPara.RWCfgMode.CHECK_SECTION_CRC:
                    PrileNia.Resources.BurnPara.Instance.IsAutoCRC = true;
                    break;
                case PrileNia.Resources.BurnPara.RWCfgMode.UPDATE_AREA_CRC:
                    PrileNia.Resources.BurnPara.Instance.IsAutoCRC = false;
                    // Config copying is enabled only when the selected path has the bin extension.
                    // The lowercase comparison makes the extension case-insensitive.
                    if (PrileNia.Resources.Define.SupportedFilesBackup.bin == Path.GetExtension(PrileNia.Resources.UIInfo.Instance.ursCSxWoaFbksTenDY).ToLower())
                    {
                        PrileNia.Resources.BurnPara.Instance.IsEnableCopyCfgBin = true;
                    }
                    else
                    {
                        PrileNia.Resources.BurnPara.Instance.IsEnableCopyCfgBin = false;
                    }
                    break;
            }
            if (PrileNia.Resources.BurnPara.Instance.IsAutoErase)
            {
                if (!await ValidateAsync(showRes))
                    return false;
                else
                    PrileNia.Resources.UIInfo.Instance.Process = PrileNia.Resources.BurnPara.ProcessEnum.WRITE;
            }
            if (PrileNia.Resources.BurnPara.Instance.IsAutoWrite)
            {
                if (!await EraseAsync(showRes))
                    return false;
                else
                    PrileNia.Resources.UIInfo.Instance.Process = PrileNia.Resources.BurnPara.ProcessEnum.VERIFY;
            }
            if (PrileNia.Resources.BurnPara.Instance.IsAutoVerify)
            {
                if (!await WriteAsync(showRes))
                    return false;
                else
                    PrileNia.Resources.UIInfo.Instance.Process = PrileNia.Resources.BurnPara.ProcessEnum.NONE;
            }
            return true;
        }
        /// <summary>
        /// With neither copying nor transfer, this succeeds without checking paths. Otherwise a bin
        /// target path is needed. The config bin path is needed only outside trust mode.
        /// </summary>
        public static async Task<bool> PostProcessAsync(bool showRes = true)
        {
            if (!PrileNia.Resources.BurnPara.Instance.IsEnableCopyCfgBin && !PrileNia.Resources.BurnPara.Instance.IsProcessTransFile)
            {
                return true;
            }
            if (string.IsNullOrWhiteSpace(PrileNia.Resources.UIInfo.Instance.EmptyBinFilePath) || PrileNia.Resources.Define.SupportedFilesBackup.bin != Path.GetExtension(PrileNia.Resources.UIInfo.Instance.EmptyBinFilePath).ToLower())
            {
                return false;
            }
            if (!PrileNia.Resources.BurnPara.Instance.IsTrustMode && PrileNia.Resources.BurnPara.Instance.IsEnableCopyCfgBin)
            {
                if (string.IsNullOrWhiteSpace(PrileNia.Resources.UIInfo.Instance.EmptyCfgBinFilePath) || PrileNia.Resources.Define.SupportedFilesBackup.bin != Path.GetExtension(PrileNia.Resources.UIInfo.Instance.EmptyCfgBinFilePath).ToLower())
                {
                    return false;
                }
            }

            if (PrileNia.Resources.BurnPara.Instance.IsProcessTransFile)
            {
                if (PrileNia.Resources.BurnPara.Instance.IsTrustMode)
                    PrileNia.Resources.UIInfo.Instance.Process = PrileNia.Resources.BurnPara.ProcessEnum.TRUST;
                else
                    PrileNia.Resources.UIInfo.Instance.Process = PrileNia.Resources.BurnPara.ProcessEnum.TRANS;

            }
            return true;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure wins. Messages appear only when
        /// showRes is set. A wrong extension on the first path fails silently.
        /// </summary>
        public static async Task<bool> Auto(bool showRes = true)
        {
            if (PrileNia.Resources.Define.SupportedFilesBackup.bin != Path.GetExtension(PrileNia.Resources.UIInfo.Instance.ursCSxWoaFbksTenDY).ToLower())
            {
                return false;
            }
            else
            {
                if (!PrileNia.Resources.UIInfo.Instance.IsHaveSelValidBinFile)
                {
                    if (showRes) MessageBox.Show(PrileNia.Resources.Langs.pls_open_org_bin_file);
                    return false;
                }
            }

            // In trust mode, IsEnableCopyCfgBin follows whether SB1iLqq8EEVQESwWY names a bin
            // file. Outside trust mode it keeps its current value.
            if (PrileNia.Resources.BurnPara.Instance.IsTrustMode)
            {
                if (string.IsNullOrWhiteSpace(PrileNia.Resources.UIInfo.Instance.SB1iLqq8EEVQESwWY) || PrileNia.Resources.Define.SupportedFilesBackup.bin != Path.GetExtension(PrileNia.Resources.UIInfo.Instance.SB1iLqq8EEVQESwWY).ToLower())
                {
                    PrileNia.Resources.BurnPara.Instance.IsEnableCopyCfgBin = false;
                }
                else
                {
                    PrileNia.Resources.BurnPara.Instance.IsEnableCopyCfgBin = true;
                }
            }

            // The report file is only required when copying or transfer is active. This early
            // return skips that check.
            if (!PrileNia.Resources.BurnPara.Instance.IsEnableCopyCfgBin && !PrileNia.Resources.BurnPara.Instance.IsProcessTransFile)
            {
                return true;
            }
            if (string.IsNullOrWhiteSpace(PrileNia.Resources.UIInfo.Instance.EmptyBinFilePath) || PrileNia.Resources.Define.SupportedFilesBackup.bin != Path.GetExtension(PrileNia.Resources.UIInfo.Instance.EmptyBinFilePath).ToLower())
            {
                if (showRes)
                {
                    if (PrileNia.Resources.BurnPara.Instance.IsProcessTransFile)
                        MessageBox.Show(PrileNia.Resources.Langs.please_select_target_bin);
                    else if (PrileNia.Resources.BurnPara.Instance.IsEnableCopyCfgBin)
                        MessageBox.Show(PrileNia.Resources.Langs.pls_selete_target_bin);
                }
                return false;
            }
            if (!PrileNia.Resources.BurnPara.Instance.IsTrustMode && PrileNia.Resources.BurnPara.Instance.IsEnableCopyCfgBin)
            {
                if (string.IsNullOrWhiteSpace(PrileNia.Resources.UIInfo.Instance.EmptyCfgBinFilePath) || PrileNia.Resources.Define.SupportedFilesBackup.bin != Path.GetExtension(PrileNia.Resources.UIInfo.Instance.EmptyCfgBinFilePath).ToLower())
                {
                    if (showRes) MessageBox.Show(PrileNia.Resources.Langs.pls_selete_cfg_bin);
                    return false;
                }
            }

            // Source and target files must be the same length for copying or transfer. A one-byte
            // difference fails.
            if ((PrileNia.Resources.BurnPara.Instance.IsEnableCopyCfgBin || PrileNia.Resources.BurnPara.Instance.IsProcessTransFile) && PrileNia.Resources.UIInfo.Instance.IsHaveSelValidBinFile)
            {
                if (PrileNia.Resources.UIInfo.Instance.BinFileLength != PrileNia.Resources.UIInfo.Instance.EmptyBinFileLength)
                {
                    if (showRes) MessageBox.Show(PrileNia.Resources.Langs.binfiles_lenth_different);
                    return false;
                }
            }

            // Process is set before the report check. A false return from a missing report still
            // leaves Process changed to TRUST or TRANS.
            if (PrileNia.Resources.BurnPara.Instance.IsProcessTransFile)
            {
                if (PrileNia.Resources.BurnPara.Instance.IsTrustMode)
                    PrileNia.Resources.UIInfo.Instance.Process = PrileNia.Resources.BurnPara.ProcessEnum.TRUST;
                else
                    PrileNia.Resources.UIInfo.Instance.Process = PrileNia.Resources.BurnPara.ProcessEnum.TRANS;

            }

            // The report path must carry the report extension, compared in lowercase.
            if (string.IsNullOrWhiteSpace(PrileNia.Resources.UIInfo.Instance.RNkpFyhFOEcPs5XVqs) || PrileNia.Resources.Define.SupportedFilesBackup.report != Path.GetExtension(PrileNia.Resources.UIInfo.Instance.RNkpFyhFOEcPs5XVqs).ToLower())
            {
                if (showRes) MessageBox.Show(PrileNia.Resources.Langs.pls_selete_xml);
                return false;
            }
            return true;
        }



        /// <summary>
        /// State shared by one burn. IsChunkAccepted holds the result of the last chunk send, and
        /// callers read it after the loop.
        /// </summary>
        private sealed class BurnContext
        {
            public bool IsChunkAccepted;

            public FileStream SourceStream;

            public Flashing.FlashProgrammer Transport;

            public I2cEeprom.I2cEepromProgrammer Connection;

            public SpiEeprom.SpiEepromProgrammer Session;
        }

        /// <summary>
        /// Streams SourceStream to Transport in chunks of Buffer.Length bytes. Progress is reported
        /// against Length.
        /// </summary>
        private sealed class ChunkReader
        {
            public int read;

            public byte[] Buffer;

            public long Position;

            public long TotalBytes;

            public int Percent;

            public long Length;

            public int LastPercent;

            public BurnWorkflow.BurnContext Context;

            /// <summary>
            /// There is no await inside, so the whole transfer runs synchronously on the calling
            /// thread.
            /// </summary>
            internal async Task ReadChunksAsync()
            {
                // The stop flag is only checked between chunks, so a chunk already being sent is
                // finished first.
                while (Position < Context.SourceStream.Length && !PrileNia.Resources.BurnPara.Instance.Stop)
                {
                    read = Buffer.Length;
                    // The last chunk is cut to what is left. For a 10,000-byte stream with a
                    // 4,096-byte buffer, the chunks are 4,096, 4,096 and 1,808.
                    if (Position + read > Context.SourceStream.Length)
                    {
                        read = (int)(Context.SourceStream.Length - Position);
                    }
                    // Read may return fewer bytes than asked, so only the count it returns is sent
                    // and counted.
                    read = Context.SourceStream.Read(Buffer, 0, read);

                    // 1000 is passed as the send timeout. A refused chunk stops the loop before
                    // Position moves, and IsChunkAccepted stays false.
                    Context.IsChunkAccepted = Context.Transport.TrySendWithTimeout(Buffer, read, 1000);
                    if (!Context.IsChunkAccepted)
                    {
                        break;
                    }
                    Position += read;
                    TotalBytes += read;
                    // Percent is measured against Length, not the stream length, and TotalBytes is
                    // not reset here. A 4,096-byte chunk of a 1,000,000-byte Length gives 0
                    // percent, so nothing is shown yet.
                    Percent = (int)((TotalBytes * 100) / Length);
                    // The UI is only updated when the percent rises, which caps updates at about
                    // 100 per run.
                    if (Percent > LastPercent)
                    {
                        PrileNia.Resources.UIInfo.Instance.ProgressValue = Percent;
                        LastPercent = Percent;
                    }
                }
                // This runs after every exit from the loop, including a stop or a refused chunk.
                Context.Transport.WaitUntilReady(2000u);
            }
        }

        private sealed partial class ChunkVerifier
        {
            /// <summary>
            /// These fields match ChunkReader's, with the same roles for position, totals and
            /// percent.
            /// </summary>
            public int read;

            public byte[] Buffer;

            public long Position;

            public long TotalBytes;

            public int Percent;

            public long Length;

            public int LastPercent;

            public BurnWorkflow.BurnContext Context;
        }
    }
}

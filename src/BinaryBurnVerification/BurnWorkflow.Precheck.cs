// Left out of the build (FOREIGN_PRECHECK is never defined). These methods were lines 406-686 of
// BurnWorkflow.cs: a config-bin copy / trust / trans / report pre-check workflow that reads members
// which exist nowhere in the program (see the README). Its WriteAsync(bool) repeated the write
// operation of BurnWorkflow.Write.cs; the pages call the device operations instead.
#if FOREIGN_PRECHECK
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace BinaryBurnVerification
{
    partial class BurnWorkflow
    {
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
    }
}
#endif

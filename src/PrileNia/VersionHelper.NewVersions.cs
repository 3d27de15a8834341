/*
 * Public entry points that run update downloads inside Task.Run. DownloadNewSoft gets software
 * mirrors and metadata from GetDownloadInfoWithRetry, then checks isSoftwareNew. It asks for a
 * save path on the WPF dispatcher and writes the file through DownloadWithMultipleUrls.
 * DownloadNewFirm2Buf gets firmware mirrors and returns the downloaded bytes without asking for a
 * path.
 */
using System;
using System.IO;
using HttpDownload;
using System.Windows;
using System.Threading.Tasks;
using System.Net.NetworkInformation;
using static System.Net.Mime.MediaTypeNames;
using System.Windows.Forms;
using Path = System.IO.Path;
using ComboBox = System.Windows.Controls.ComboBox;

namespace PrileNia
{
    public partial class VersionHelper
    {
        public async Task<(bool success, bool needUpdate)> DownloadNewSoft(IProgress<HttpDownload.DownloadProgress> progress = null)
        {
            // Task.Run moves the awaited work off the caller's thread, which is why the dialog
            // below has to be marshalled back to the UI dispatcher.
            return await System.Threading.Tasks.Task.Run(async () =>
            {
                // 初始化下载器并获取版本信息（带重试机制）
                var (success, rawUrls, versionInfo, download) = await GetDownloadInfoWithRetry(type: 0);
                if (!success)
                {
                    return (false, false);
                }
                //判断是否需要更新
                if (!isSoftwareNew())
                {
                    // Returns the same tuple as a failed lookup when isSoftwareNew is false, so no
                    // dialog is shown.
                    return (false, false);
                }
                
                // 在UI线程显示文件位置选择对话框
                string fileName = null;
                // The lambda assigns the captured fileName, which is read only after the
                // dispatcher call completes. rawUrls[0] exists because GetDownloadInfoWithRetry
                // succeeds only with a non-empty list.
                await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    fileName = PrileNia.Resources.FolderFile.ShowSaveFileDialog(
                        PrileNia.Resources.Langs.saveas, "All files (*.*)|*.*", "",
                        versionInfo.GetFileNameFromUrl(rawUrls[0]));
                });
                // A null path from the dialog ends the call without downloading.
                if (fileName == null)
                {
                    return (false, false);
                }

                // 使用支持多URL的下载方法（带进度）
                var result = await DownloadWithMultipleUrls(rawUrls, versionInfo, download, Path.GetFileName(fileName), Path.GetDirectoryName(fileName) ?? "", PrileNia.Resources.Langs.download_new_soft, progress);
                
                // The save path was split into file name and directory, with an empty directory
                // string when the path has none.
                return (result, false);
            });
        }

        public async Task<(bool success, byte[] resultBytes)> DownloadNewFirm2Buf(IProgress<HttpDownload.DownloadProgress> progress = null)
        {
            return await System.Threading.Tasks.Task.Run(async () =>
            {
                // 初始化下载器并获取版本信息（带重试机制）
                var (success, rawUrls, versionInfo, download) = await GetDownloadInfoWithRetry(type: 1);
                if (!success)
                {
                    // Firmware failure returns an empty array, never null.
                    return (false, new byte[0]);
            }
                    
                // 使用支持多URL的下载方法，但不指定文件路径
                var result = await DownloadWithMultipleUrls2Buf(rawUrls, versionInfo, download, PrileNia.Resources.Langs.download_new_firm, progress);
                
                return result;
            });
        }
    }
}

/*
 * Picks a server that serves valid version metadata, then a working download mirror. Each time, a
 * URL that fails is removed from a local copy of the list and the next pass tries again.
 * GetDownloadInfoWithRetry works through Url.DefaultUrls and fetches and deserializes VersionInfo.
 * It stores the new software and firmware versions and NewURL on the shared class properties, then
 * returns the software or firmware mirror list together with the same Download instance. The two
 * DownloadWithMultipleUrls methods take that list and instance. Before each pass they replace the
 * downloader's URL set, expand the chosen raw entry through versionInfo.GetCompleteUrl, and
 * download either to a file or into a byte array.
 */
using System;
using System.IO;
using HttpDownload;
using System.Windows;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading;
using static System.Net.Mime.MediaTypeNames;
using System.Windows.Forms;
using Path = System.IO.Path;

namespace PrileNia
{
    public partial class VersionHelper
    {
        /// <summary>
        /// 获取下载信息（失败时依次尝试其余URL）
        /// </summary>
        public async Task<(bool success, List<string> urls, VersionInfo versionInfo, Download download)> GetDownloadInfoWithRetry(int type)
        {
            // The copy keeps removals below from touching Url.DefaultUrls, and this same list
            // object is the downloader's initial set.
            var currentUrls = new List<string>(Url.DefaultUrls);
            var downloader = new Download(currentUrls);

            // Each failing pass removes the URL it just tried, so the candidate set shrinks. For
            // example, three defaults allow at most three passes.
            while (currentUrls.Count > 0)
            {
                // 设置当前可用的URL列表
                downloader.SetUrls(currentUrls);

                // 获取最快的URL
                var fastestUrlResult = await downloader.GetFastestUrlWithDetailsAsync();
                // A null selection ends the search at once, even if untried URLs remain, and falls
                // through to the failure tuple.
                if (fastestUrlResult == null)
                {
                    break;
                }

                // 从最快URL获取版本信息
                var jsonString = await Download.GetVersionJsonContent(fastestUrlResult.Url);
                if (jsonString == null)
                {
                    // A missing JSON body counts against this server, so the next pass chooses
                    // only among the remaining URLs.
                    currentUrls.Remove(fastestUrlResult.Url);
                    continue;
                }

                var versionInfo = JSONHelper.Deserialize<VersionInfo>(jsonString);
                // Metadata with an empty UrlCount is rejected the same way as metadata that failed
                // to deserialize.
                if (versionInfo == null || string.IsNullOrEmpty(versionInfo.UrlCount))
                {
                    currentUrls.Remove(fastestUrlResult.Url);
                    continue;
                }

                // These properties are set before the mirror list is checked, so they can keep
                // values from a server whose list later turns out empty.
                NewSoftVersion = versionInfo.SoftVersion;
                NewFirmVersion = versionInfo.FirmVersion;
                NewURL = versionInfo.NewURL;
                List<string> rawUrls;
                // 准备下载URL列表
                if (type == 0)
                { 
                    // Only type 0 selects software mirrors; any other value falls to the firmware
                    // branch.
                    rawUrls = versionInfo.GetSoftAvailableUrls();
                }
                else
                {
                    rawUrls = versionInfo.GetFirmAvailableUrls();
                }
                
                if (rawUrls.Count == 0)
                {
                    currentUrls.Remove(fastestUrlResult.Url);
                    continue;
                }

                // The returned downloader still holds currentUrls as its set, which is why the
                // download methods call SetUrls with the mirror list before selecting.
                return (true, rawUrls, versionInfo, downloader);
            }

            // On failure both versionInfo and download are null, so callers must test success
            // before using them.
            return (false, new List<string>(), null, null); // 所有URL都失败了
        }

        private async Task<bool> DownloadWithMultipleUrls(List<string> rawUrls, VersionInfo versionInfo, Download download, string fileName, string dirName, string taskName, IProgress<HttpDownload.DownloadProgress> progress)
        {
            // This is a working copy of the raw mirror entries from the metadata, so the caller's
            // list is never shortened.
            var currentRawUrls = new List<string>(rawUrls);
            
            while (currentRawUrls.Count > 0)
            {
                // 设置当前可用的URL列表
                download.SetUrls(currentRawUrls);

                // 获取最快的URL
                var fastestUrlResult = await download.GetFastestUrlWithDetailsAsync();
                if (fastestUrlResult == null)
                {
                    break;
                }

                // Selection runs on raw entries but the download uses the completed URL, while
                // removal below uses the raw entry so that it matches the list.
                var fastestUr = versionInfo.GetCompleteUrl(fastestUrlResult.Url);

                // 尝试下载
                var ret = await download.SmartDownloadAsync(fastestUr, fileName, dirName, CancellationToken.None, progress);
                // A false result counts as a failed mirror. CancellationToken.None means nothing
                // here can stop a download in progress.
                if (ret)
                {
                    return true; // 下载成功
                }

                // 下载失败，从列表中移除这个URL
                currentRawUrls.Remove(fastestUrlResult.Url);
            }

            // Also reached when the selection returns null before every mirror has been tried.
            return false; // 所有URL都失败了
        }

        /// <summary>
        /// Runs the same mirror loop as DownloadWithMultipleUrls, but keeps the downloaded data in
        /// memory instead of writing a file.
        /// </summary>
        private async Task<(bool success, byte[] resultBytes)> DownloadWithMultipleUrls2Buf(List<string> rawUrls, VersionInfo versionInfo, Download download, string fileName, IProgress<HttpDownload.DownloadProgress> progress)
        {
            var currentRawUrls = new List<string>(rawUrls);
            
            while (currentRawUrls.Count > 0)
            {
                // 设置当前可用的URL列表
                download.SetUrls(currentRawUrls);

                // 获取最快的URL
                var fastestUrlResult = await download.GetFastestUrlWithDetailsAsync();
                if (fastestUrlResult == null)
                {
                    break;
                }

                var fastestUr = versionInfo.GetCompleteUrl(fastestUrlResult.Url);

                // 尝试下载
                var result = await download.SmartDownloadAsync2Buf(fastestUr, CancellationToken.None, progress);
                if (result.success)
                {
                    return (true, result.data); // 下载成功
                }

                // 下载失败，从列表中移除这个URL
                currentRawUrls.Remove(fastestUrlResult.Url);
            }

            // Failure yields an empty array rather than null.
            return (false, new byte[0]); // 所有URL都失败了
        }
    }
}

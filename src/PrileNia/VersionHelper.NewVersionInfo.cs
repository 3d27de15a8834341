/*
 * Checks for a new version without downloading anything. Only the single URL selected from
 * Url.DefaultUrls is tried. Any failure throws an exception carrying the localized check_new_fail
 * text: no selection, no JSON, or metadata without UrlCount. This differs from
 * GetDownloadInfoWithRetry, which moves on to another URL. On success it stores the software and
 * firmware versions and NewURL on the shared properties and returns true. Failures never produce
 * false, so callers must catch the exception to tell them apart.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using static System.Net.Mime.MediaTypeNames;
using System.Windows;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using HttpDownload;

namespace PrileNia
{
    public partial class VersionHelper
    {
        /// <summary>
        /// 查询新版本信息的具体实现
        /// </summary>
        private async Task<bool> GetNewVersionInfo()
        {
            // 获取版本信息
            var defaultUrls = HttpDownload.Url.DefaultUrls;
            var downloader = new HttpDownload.Download(defaultUrls);
            
            // 获取最快的URL
            var fastestUrlResult = await downloader.GetFastestUrlWithDetailsAsync();
            if (fastestUrlResult == null)
            {
                throw new Exception($"{PrileNia.Resources.Langs.check_new_fail}");
            }

            // 从最快的URL获取版本信息
            var jsonString = await HttpDownload.Download.GetVersionJsonContent(fastestUrlResult.Url);
            if (jsonString == null)
            {
                throw new Exception($"{PrileNia.Resources.Langs.check_new_fail}");
            }
            
            var versionInfo = HttpDownload.JSONHelper.Deserialize<HttpDownload.VersionInfo>(jsonString);
            if (versionInfo == null || string.IsNullOrEmpty(versionInfo.UrlCount))
            {
                throw new Exception($"{PrileNia.Resources.Langs.check_new_fail}");
            }

            NewSoftVersion = versionInfo.SoftVersion;
            NewFirmVersion = versionInfo.FirmVersion;
            NewURL = versionInfo.NewURL;

            return true;
        }
    }
}

using System.IO;
using Newtonsoft.Json;

namespace HttpDownload
{
    /// <summary>
    /// The version information the server gives: the newest software and firmware versions, their mirrors
    /// and the number of parts the software download is split into (UrlCount).
    /// </summary>
    public class VersionInfo
    {
        public string UrlCount { get; set; } = string.Empty;
        public string SoftVersion { get; set; } = string.Empty;
        public string FirmVersion { get; set; } = string.Empty;
        public List<string> SoftUrls { get; set; } = new List<string>();
        public List<string> FirmUrls { get; set; } = new List<string>();
        /// <summary>The page that offers the new software in a browser.</summary>
        public string NewURL { get; set; } = string.Empty;

        public List<string> GetSoftAvailableUrls() => SoftUrls.Where(u => !string.IsNullOrWhiteSpace(u)).ToList();

        public List<string> GetFirmAvailableUrls() => FirmUrls.Where(u => !string.IsNullOrWhiteSpace(u)).ToList();

        /// <summary>
        /// The address to download from a mirror: the software, when split into UrlCount parts, is a JSON array
        /// of the parts "&lt;url&gt;.1" … "&lt;url&gt;.n"; anything else is the mirror's address itself.
        /// </summary>
        public string GetCompleteUrl(string rawUrl)
        {
            if (!SoftUrls.Contains(rawUrl) || !int.TryParse(UrlCount, out int parts) || parts <= 1)
            {
                return rawUrl;
            }
            return JsonConvert.SerializeObject(Enumerable.Range(1, parts).Select(i => $"{rawUrl}.{i}").ToList());
        }

        public string GetFileNameFromUrl(string rawUrl)
        {
            return Path.GetFileName(new Uri(rawUrl).LocalPath);
        }
    }
}

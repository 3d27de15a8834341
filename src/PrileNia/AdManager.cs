/*
 * Fetches a remote ad record, parses it into AdInfo, keeps a JSON-array file of ad IDs already
 * seen, and picks the ad text for the current UI culture. FetchAdAsync starts one request per
 * configured URL; the first response that parses to a valid ad wins, and the shared linked token
 * cancels the rest. LoadHistoryIds and SaveId both run under _historyLock, so a save's
 * read-modify-write of the history file cannot interleave with another load or save. GetText
 * chooses between the Cn and En texts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WPFLocalizeExtension.Engine;
using PrileNia.Resources;

namespace PrileNia
{
    /// <summary>
    /// Plain record filled by Parse; every property defaults to empty, and Parse never returns an
    /// instance whose Id is empty.
    /// </summary>
    public class AdInfo
    {
        public string Id { get; set; } = string.Empty;
        public string Show { get; set; } = string.Empty;
        public string Cn { get; set; } = string.Empty;
        public string En { get; set; } = string.Empty;
    }

    public static class AdManager
    {
        /// <summary>
        /// One client is reused for all fetches, and each request is abandoned after 10 seconds.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private static readonly object _historyLock = new object();

        /// <summary>
        /// Fetch an ad by racing all sources: the first non-null response wins and the rest are cancelled.
        /// </summary>
        public static async Task<AdInfo?> FetchAdAsync(CancellationToken cancellationToken = default)
        {
            // Linked source, so either the caller's token or the winner's Cancel stops every
            // request still running.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var token = cts.Token;

            // ToList starts all requests at once, each tagged with its URL.
            var tasks = HttpDownload.Url.ADUrls.Select(url => (url, FetchSingleAdAsync(url, token))).ToList();
            var pendingTasks = tasks.Select(t => t.Item2).ToList();

            while (pendingTasks.Count > 0)
            {
                // WhenAny also returns faulted or cancelled tasks; removing each one once it
                // finishes ensures the loop ends after every source has been tried.
                var finishedTask = await Task.WhenAny(pendingTasks);
                pendingTasks.Remove(finishedTask);

                var (sourceUrl, taskObj) = tasks.First(t => t.Item2 == finishedTask);

                try
                {
                    // Awaiting rethrows a network error, timeout or cancellation. The catches
                    // below swallow it, and a null result also falls through, so the next finished
                    // source is tried.
                    var result = await taskObj;
                    if (result != null)
                    {
                        cts.Cancel();
                        return result;
                    }
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception)
                {
                }
            }

            // Reached when no source gave a valid ad, including when the URL list is empty.
            return null;
        }

        private static async Task<AdInfo?> FetchSingleAdAsync(string url, CancellationToken cancellationToken)
        {
            // GetStringAsync throws on a non-success status; FetchAdAsync catches it.
            string json = await SharedHttpClient.GetStringAsync(url, cancellationToken);
            return Parse(json);
        }

        /// <summary>
        /// Parse JSON response into AdInfo.
        /// </summary>
        public static AdInfo? Parse(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return null;
            }

            try
            {
                // ToString on a string element yields its value and on a number its raw text, so
                // "id": 42 becomes "42".
                using var doc = JsonDocument.Parse(json.Trim());
                var root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                {
                    return null;
                }

                var ad = new AdInfo();

                // Missing properties keep their empty default.
                if (root.TryGetProperty("id", out var idElement))
                {
                    ad.Id = idElement.ToString().Trim();
                }

                if (root.TryGetProperty("show", out var showElement))
                {
                    ad.Show = showElement.ToString().Trim();
                }

                if (root.TryGetProperty("cn", out var cnElement))
                {
                    ad.Cn = cnElement.ToString().Trim();
                }

                if (root.TryGetProperty("en", out var enElement))
                {
                    ad.En = enElement.ToString().Trim();
                }

                // Id is required: {"id":"  ","cn":"x"} trims to empty and yields null.
                if (string.IsNullOrEmpty(ad.Id))
                {
                    return null;
                }

                return ad;
            }
            catch (JsonException)
            {
                // Malformed JSON yields null instead of throwing.
                return null;
            }
        }

        /// <summary>
        /// Load ad history IDs from file.
        /// </summary>
        public static List<string> LoadHistoryIds()
        {
            lock (_historyLock)
            {
                return LoadHistoryIdsCore();
            }
        }

        /// <summary>
        /// Caller must hold _historyLock; both public entry points call this inside the lock.
        /// </summary>
        private static List<string> LoadHistoryIdsCore()
        {
            var ids = new List<string>();
            try
            {
                if (!File.Exists(WriterPath.ADFile))
                {
                    return ids;
                }

                string content = File.ReadAllText(WriterPath.ADFile).Trim();
                if (string.IsNullOrEmpty(content))
                {
                    return ids;
                }

                using var doc = JsonDocument.Parse(content);
                var root = doc.RootElement;
                // A non-array root reads as empty history; blank entries are dropped and the rest
                // are stored trimmed.
                if (root.ValueKind == JsonValueKind.Array)
                {
                    foreach (var el in root.EnumerateArray())
                    {
                        string? v = el.ToString();
                        if (!string.IsNullOrWhiteSpace(v))
                        {
                            ids.Add(v.Trim());
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Any I/O or JSON error is swallowed, so an unreadable file reads as empty history.
            return ids;
        }

        /// <summary>
        /// Check whether the given ad ID exists in the history.
        /// </summary>
        public static bool ContainsId(string id)
        {
            // Lookup trims the input to match the trimmed stored IDs; the match is ordinal and
            // case-sensitive.
            if (string.IsNullOrWhiteSpace(id))
            {
                return false;
            }

            var history = LoadHistoryIds();
            return history.Contains(id.Trim());
        }

        /// <summary>
        /// Save an ad ID to the history file.
        /// </summary>
        public static bool SaveId(string id)
        {
            if (string.IsNullOrWhiteSpace(id))
            {
                return false;
            }

            id = id.Trim();

            lock (_historyLock)
            {
                try
                {
                    // Load, append and write all happen under one lock, so two concurrent saves
                    // cannot drop each other's ID. A duplicate still rewrites the file and returns
                    // true.
                    var history = LoadHistoryIdsCore();
                    if (!history.Contains(id))
                    {
                        history.Add(id);
                    }

                    string? dir = Path.GetDirectoryName(WriterPath.ADFile);
                    // An empty directory name means the path has no folder part, so nothing needs
                    // creating.
                    if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }

                    // The whole list is rewritten: ["a","b"] plus "c" gives ["a","b","c"].
                    string json = JsonSerializer.Serialize(history);
                    File.WriteAllText(WriterPath.ADFile, json);
                    return true;
                }
                catch (Exception)
                {
                    // Any I/O or serialization failure is reported as false, not thrown.
                    return false;
                }
            }
        }

        /// <summary>
        /// Get an ad from the configured sources.
        /// </summary>
        public static async Task<AdInfo?> GetNewAdAsync(CancellationToken cancellationToken = default)
        {
            // Forwards to FetchAdAsync without checking the history.
            var ad = await FetchAdAsync(cancellationToken);
            if (ad != null)
            {
                return ad;
            }
            return null;
        }

        /// <summary>
        /// Extract the display text based on the current culture.
        /// </summary>
        public static string GetText(AdInfo? ad)
        {
            if (ad == null)
            {
                return string.Empty;
            }

            // A null culture falls back to en-US. Any zh-prefixed culture (zh-CN, zh-TW) prefers
            // Cn, the others prefer En, and each falls back to the other text when its own is
            // empty.
            string culture = LocalizeDictionary.Instance.Culture?.Name ?? "en-US";
            if (culture.StartsWith("zh", StringComparison.OrdinalIgnoreCase))
            {
                return !string.IsNullOrEmpty(ad.Cn) ? ad.Cn : ad.En;
            }
            return !string.IsNullOrEmpty(ad.En) ? ad.En : ad.Cn;
        }
    }
}

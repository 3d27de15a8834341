/*
 * Fetches a list of unsigned integers from several URLs at once and returns the first non-empty
 * result. LoadLostInfoAsync starts one LoadAndParseAsync per URL, all sharing one cancellation
 * token and one static HttpClient, then checks the tasks as they finish. A source that fails or
 * yields nothing is skipped, and the first success cancels the rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
#nullable enable
namespace HttpDownload
{
    public class LostInfoLoader
    {
        /// <summary>
        /// Shared by every request; a request running past 20 seconds fails and counts as a failed
        /// source.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        // Load from all available sources, first valid wins
        public static async Task<List<uint>> LoadLostInfoAsync()
        {
            using var cancelSource = new CancellationTokenSource();
            // ToList runs the Select, so every request starts here, before any is awaited.
            var tasks = Url.LostUrls
                .Select(url => (url, LoadAndParseAsync(url, cancelSource.Token)))
                .ToList();

            // Race all sources, return as soon as one succeeds
            var remainingTasks = tasks.Select(t => t.Item2).ToList();
            while (remainingTasks.Count > 0)
            {
                var firstCompleted = await Task.WhenAny(remainingTasks);
                remainingTasks.Remove(firstCompleted);
                var source = tasks.First(t => t.Item2 == firstCompleted);

                try
                {
                    // The task is already finished, so this await only rethrows its exception into
                    // the catches below.
                    var result = await source.Item2;

                    // Cancel remaining tasks
                    cancelSource.Cancel();

                    return result;
                }
                catch (OperationCanceledException)
                {
                    // Ignore cancellation
                }
                catch (Exception)
                {
                    // Try next source
                }
            }

            // Reached when there are no URLs or every source failed.
            return new List<uint>();
        }

        private static async Task<List<uint>> LoadAndParseAsync(string url, CancellationToken cancellationToken)
        {
            string json = await _httpClient.GetStringAsync(url, cancellationToken);
            json = json.Trim();

            // Try JSON object format first: {"lost": [...]}
            using var doc = JsonDocument.Parse(json);
            // JsonDocument.Parse above throws on malformed text, so that source fails before
            // either format is tried.
            if (doc.RootElement.ValueKind == JsonValueKind.Object &&
                doc.RootElement.TryGetProperty("lost", out var lostArray) &&
                lostArray.ValueKind == JsonValueKind.Array)
            {
                var result = new List<uint>();
                foreach (var item in lostArray.EnumerateArray())
                {
                    // Elements that are not whole numbers in uint range are skipped, and if none
                    // remain the bare-array form is tried next.
                    if (item.TryGetUInt32(out uint val))
                    {
                        result.Add(val);
                    }
                }
                if (result.Count > 0) return result;
            }

            // Try direct array format: [...]
            if (json.StartsWith("[") && json.EndsWith("]"))
            {
                // Unlike the object path, a single element outside uint range makes this throw and
                // fails the source.
                var array = JsonSerializer.Deserialize<uint[]>(json);
                if (array != null && array.Length > 0)
                    return new List<uint>(array);
            }

            throw new InvalidOperationException($"Invalid format from: {url}");
        }
    }
}

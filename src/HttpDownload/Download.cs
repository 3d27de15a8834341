/*
 * Probes a list of URLs with HEAD requests to choose one, and downloads content by GET to a file
 * or to a byte array. There are two ways to choose a URL: one waits for every probe and keeps the
 * quickest success, the other returns the first success to arrive. SmartDownloadAsync passes its
 * input to JSONHelper.ParseUrlFormat. If that yields one URL, the body is streamed straight to
 * disk. If it yields several, each URL is fetched in parallel into a numbered temporary file, and
 * the files are joined in list order. Each request uses its own HttpClient with its own timeout.
 * The instance URL list is the only state the probing methods share.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.IO;

namespace HttpDownload
{
    /// <summary>
    /// HTTP下载类库主类，支持版本检测和批量文件下载
    /// </summary>
    public class Download
    {
        /// <summary>
        /// Backing list for the instance probing methods. The list constructor and SetUrls copy the
        /// caller's items in, and GetUrls copies them out, so no outside list aliases this one.
        /// </summary>
        private readonly List<string> _urls;

        /// <summary>
        /// 初始化Download类的新实例
        /// </summary>
        public Download()
        {
            _urls = new List<string>();
        }

        /// <summary>
        /// 初始化Download类的新实例
        /// </summary>
        /// <param name="url">版本信息URL（JSON格式）</param>
        public Download(string url)
        {
            _urls = new List<string> { url };
        }

        /// <summary>
        /// 初始化Download类的新实例
        /// </summary>
        /// <param name="urls">批量URL</param>
        public Download(List<string> urls)
        {
            // Copies the caller's list, so later changes to it do not reach this instance.
            _urls = new List<string>(urls);

        }

        /// <summary>
        /// Nothing is validated or de-duplicated here, so a URL added twice is probed twice.
        /// </summary>
        public void AddUrl(string url)
        {
            _urls.Add(url);
        }

        public void ClearUrls()
        {
            _urls.Clear();
        }

        /// <summary>
        /// Returns a snapshot, so changing the returned list leaves _urls untouched.
        /// </summary>
        public List<string> GetUrls()
        {
            return new List<string>(_urls);
        }

        /// <summary>
        /// Replaces the contents in place; the readonly field keeps the same list object.
        /// </summary>
        public void SetUrls(List<string> urls)
        {
            _urls.Clear();
            _urls.AddRange(urls);
        }

        /// <summary>
        /// 获取指定URL的JSON内容
        /// </summary>
        /// <param name="url">JSON数据源URL</param>
        /// <returns>JSON内容，失败返回null</returns>
        public static async Task<string?> GetVersionJsonContent(string url, int timeoutSeconds = 5)
        {
            // Bad URLs, timeouts, non-success statuses and read errors all collapse into null, so
            // the caller cannot tell these causes apart.
            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);
                var response = await client.GetAsync(url);
                // A non-2xx status throws here and is caught below, so only a successful body is
                // ever returned.
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// 获取当前程序集版本
        /// </summary>
        /// <returns>当前版本字符串</returns>
        public static string GetCurrentVersion()
        {
            try
            {
                // Reads the file version of the executing assembly's file on disk. It falls back
                // to "0.0.0" when FileVersion is null or when the lookup throws.
                return FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion ?? "0.0.0";
            }
            catch (Exception)
            {
                return "0.0.0";
            }
        }

        /// <summary>
        /// 从当前URL列表中获取最快的URL（异步）
        /// </summary>
        /// <param name="timeoutSeconds">超时时间（秒）</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>最快URL的Task，失败返回null</returns>
        public async Task<string?> GetFastestUrlAsync(int timeoutSeconds = 5, CancellationToken cancellationToken = default)
        {
            // Uses the instance list; the overload below holds the selection logic.
            return await GetFastestUrlAsync(_urls, timeoutSeconds, cancellationToken);
        }

        /// <summary>
        /// 从URL列表中获取最快的URL（异步）
        /// </summary>
        /// <param name="list_urls">URL列表</param>
        /// <param name="timeoutSeconds">超时时间（秒）</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>最快URL的Task，失败返回null</returns>
        public async Task<string?> GetFastestUrlAsync(List<string> list_urls, int timeoutSeconds = 5, CancellationToken cancellationToken = default)
        {
            // An empty list returns null without any network traffic.
            if (list_urls.Count == 0)
                return null;

            // A single URL is still probed, so an unreachable URL yields null instead of being
            // returned unchecked.
            if (list_urls.Count == 1)
            {
                // 单个URL直接返回
                var result = await TestUrlWithDetailsAsync(list_urls[0], timeoutSeconds, cancellationToken);
                return result.Success ? list_urls[0] : null;
            }

            // 并发测试所有URL
            var testTasks = list_urls.Select(url => TestUrlWithDetailsAsync(url, timeoutSeconds, cancellationToken));
            // WhenAll waits for the slowest probe, which is bounded by timeoutSeconds. Probes
            // never throw, so this never faults and every result arrives.
            var results = await Task.WhenAll(testTasks);

            // 返回响应最快的成功URL
            return results
                .Where(r => r.Success)
                .OrderBy(r => r.ResponseTime)
                .Select(r => r.Url)
                .FirstOrDefault();
        }

        /// <summary>
        /// Returns one result per URL, in the same order as _urls, failures included. Task.WhenAll
        /// keeps the order of its input tasks.
        /// </summary>
        public async Task<List<UrlSpeedResult>> GetAllUrlSpeedResultsAsync(int timeoutSeconds = 5, CancellationToken cancellationToken = default)
        {
            if (_urls.Count == 0)
                return new List<UrlSpeedResult>();

            var testTasks = _urls.Select(url => TestUrlWithDetailsAsync(url, timeoutSeconds, cancellationToken));
            var results = await Task.WhenAll(testTasks);
            return results.ToList();
        }

        /// <summary>
        /// 从URL列表中获取第一个成功响应的URL的详细结果（异步）
        /// </summary>
        /// <param name="timeoutSeconds">超时时间（秒）</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>最快URL的详细结果Task，失败返回null</returns>
        public async Task<UrlSpeedResult?> GetFastestUrlWithDetailsAsync(int timeoutSeconds = 5, CancellationToken cancellationToken = default)
        {
            if (_urls.Count == 0)
                return null;

            // Unlike GetFastestUrlAsync, a single URL's result comes back even when Success is
            // false, so callers must check Success rather than only checking for null.
            if (_urls.Count == 1)
            {
                // 单个URL直接返回
                return await TestUrlWithDetailsAsync(_urls[0], timeoutSeconds, cancellationToken);
            }

            // 并发测试所有URL，返回最先成功的结果
            return await GetFirstSuccessfulResultAsync(_urls, timeoutSeconds, cancellationToken);
        }

        /// <summary>
        /// 并发测试URL列表，返回最先完成且成功的结果
        /// </summary>
        private async Task<UrlSpeedResult?> GetFirstSuccessfulResultAsync(List<string> urlList, int timeoutSeconds, CancellationToken cancellationToken)
        {
            // ToList starts every probe once and fixes the task objects. Without it, each WhenAny
            // would re-run the lazy Select and send new requests, and Remove would never find the
            // task it was given.
            var pendingTasks = urlList.Select(url => TestUrlWithDetailsAsync(url, timeoutSeconds, cancellationToken)).ToList();

            while (pendingTasks.Count > 0)
            {
                // WhenAny hands back whichever probe finished first. Awaiting that task cannot
                // throw, because probes catch their own exceptions.
                var completedTask = await Task.WhenAny(pendingTasks);
                var result = await completedTask;
                if (result.Success)
                    return result;

                // Dropping the failed probe makes the next WhenAny wait only on the rest. Probes
                // still pending when a success returns keep running, and their results are
                // ignored.
                pendingTasks.Remove(completedTask);
            }

            // Reached only after every probe has reported a failure.
            return null;
        }

        /// <summary>
        /// 获取最快的URL（优化版本）
        /// </summary>
        public async Task<UrlSpeedResult?> GetFastestUrlWithDetailsAsync_Optimized(int timeoutSeconds = 5, CancellationToken cancellationToken = default)
        {
            if (_urls.Count == 0)
                return null;

            // As in the method above, a single URL's failed result is returned as-is rather than
            // as null.
            if (_urls.Count == 1)
                return await TestUrlWithDetailsAsync(_urls[0], timeoutSeconds, cancellationToken);

            // 创建任务完成源，用于快速返回第一个成功结果
            var tcs = new TaskCompletionSource<UrlSpeedResult?>();
            // The linked source is cancelled when the caller's token is cancelled, when the first
            // success arrives, or when this method exits. Cancelling it aborts the other probes'
            // pending requests.
            var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);

            // Continuations run concurrently on pool threads, so the counter is only changed
            // through Interlocked. It lets the last failing probe know that nothing is left to
            // wait for.
            int completedCount = 0;
            int totalCount = _urls.Count;

            // 并发测试所有URL
            foreach (var url in _urls)
            {
                // The continuation is registered without a token, so it still runs after cts is
                // cancelled and every test is counted towards totalCount.
                TestUrlWithDetailsAsync(url, timeoutSeconds, cts.Token)
                    .ContinueWith(t =>
                    {
                        // TrySetResult makes the first success win; later successes are ignored.
                        if (t.IsCompletedSuccessfully && t.Result.Success)
                        {
                            // 找到成功的结果，立即返回
                            tcs.TrySetResult(t.Result);
                            // Cancelling makes the other probes' SendAsync throw. Each probe turns
                            // that into a failed result, and its continuation still counts it.
                            cts.Cancel(); // 取消其他正在进行的测试
                            // This increment skips the totalCount comparison, because the result
                            // is already set.
                            Interlocked.Increment(ref completedCount);
                        }
                        else if (Interlocked.Increment(ref completedCount) == totalCount)
                        {
                            // 所有都完成了仍然没有成功的
                            if (!tcs.Task.IsCompleted)
                                tcs.TrySetResult(null);
                        }
                    });
            }

            // 添加超时保护
            _ = Task.Delay(TimeSpan.FromSeconds(timeoutSeconds * 2), cts.Token)
                .ContinueWith(_ =>
                {
                    // The delay is twice the probe timeout, so 10 seconds for the default of 5.
                    // This continuation runs whether the delay elapses or is cancelled through
                    // cts. Cancelling the caller's token therefore resolves the result to null at
                    // once, instead of waiting for the probes.
                    if (!tcs.Task.IsCompleted)
                        tcs.TrySetResult(null);
                });

            try
            {
                // Completes with the first success, or null when all probes fail or the delay
                // continuation fires first.
                return await tcs.Task;
            }
            catch (OperationCanceledException)
            {
                return null;
            }
            finally
            {
                // Runs on every exit path, stopping any probes and the delay that are still
                // pending.
                cts.Cancel();
            }
        }

        /// <summary>
        /// 从URL列表中获取最快的URL
        /// </summary>
        /// <param name="urls">URL列表</param>
        /// <param name="timeoutSeconds">超时时间（秒）</param>
        /// <returns>最快URL的Task，失败返回null</returns>
        public static async Task<string?> GetFastestUrlFromListAsync(List<string> urls, int timeoutSeconds = 5, CancellationToken cancellationToken = default)
        {
            // A temporary instance holding a copy of the list lets the static helper reuse the
            // instance overload.
            var tester = new Download(urls);
            return await tester.GetFastestUrlAsync(timeoutSeconds, cancellationToken); ;
        }

        /// <summary>
        /// 测试单个URL的响应时间和详细信息
        /// </summary>
        private async Task<UrlSpeedResult> TestUrlWithDetailsAsync(string url, int timeoutSeconds, CancellationToken cancellationToken)
        {
            try
            {
                // The client's Timeout turns a server that does not answer within timeoutSeconds
                // into a failed result.
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromSeconds(timeoutSeconds);

                // Elapsed wall-clock time covers sending the request and receiving the headers; a
                // HEAD response has no body to wait for.
                var startTime = DateTime.Now;

                // 使用HEAD请求来减少数据传输量
                using var request = new HttpRequestMessage(HttpMethod.Head, url);
                // Cancellation through the token throws here and is reported below as a failed
                // result.
                var response = await client.SendAsync(request, cancellationToken);

                // A non-success status becomes a failure carrying the exception message.
                // StatusCode is filled in only on success.
                response.EnsureSuccessStatusCode();

                var responseTime = DateTime.Now - startTime;

                return new UrlSpeedResult
                {
                    Url = url,
                    Success = true,
                    ResponseTime = responseTime,
                    StatusCode = response.StatusCode
                };
            }
            catch (Exception ex)
            {
                // On any exception, ResponseTime and StatusCode keep their defaults. Callers that
                // sort must filter on Success first.
                return new UrlSpeedResult
                {
                    Url = url,
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// 智能下载：自动判断是URL还是JSON，并选择最佳策略下载
        /// </summary>
        /// <param name="urlOrJson">直接URL或JSON内容</param>
        /// <param name="fileName">保存文件名</param>
        /// <param name="SaveDirectory">保存目录</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <param name="progress">进度报告器</param>
        /// <returns>是否下载成功</returns>
        public async Task<bool> SmartDownloadAsync(string urlOrJson, string fileName, string SaveDirectory, CancellationToken cancellationToken = default, IProgress<DownloadProgress>? progress = null)
        {
            // The number of URLs that JSONHelper.ParseUrlFormat returns picks the strategy. None
            // fails, one is streamed directly, and several are fetched in parallel and joined. The
            // instance URL list and the probing methods play no part here.
            try
            {
                // 解析输入
                var urlList = JSONHelper.ParseUrlFormat(urlOrJson);

                if (urlList.Count == 0)
                    return false;

                if (urlList.Count == 1)
                {
                    // 单个URL，直接下载
                    return await DownloadFileAsync(urlList[0], fileName, SaveDirectory, cancellationToken, progress);
                }
                else
                {
                    // 多个URL，分段下载后合并
                    return await DownloadFileFromMultipleUrlsAsync(urlList, fileName, SaveDirectory, cancellationToken, progress);
                }
            }
            catch (Exception)
            {
                // Exceptions from parsing or from the download end as false.
                return false;
            }
        }

        /// <summary>
        /// 智能下载到内存：自动判断是URL还是JSON，并返回字节数组
        /// </summary>
        /// <param name="urlOrJson">直接URL或JSON内容</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <param name="progress">进度报告器</param>
        /// <returns>下载成功返回true和字节数组，失败返回false和空数组</returns>
        public async Task<(bool success, byte[] data)> SmartDownloadAsync2Buf(string urlOrJson, CancellationToken cancellationToken = default, IProgress<DownloadProgress>? progress = null)
        {
            try
            {
                // 解析输入
                var urlList = JSONHelper.ParseUrlFormat(urlOrJson);

                if (urlList.Count == 0)
                    return (false, Array.Empty<byte>());

                // Joining parts happens only in DownloadFileFromMultipleUrlsAsync, which works on
                // files, so the memory path accepts exactly one URL.
                if (urlList.Count > 1)
                {
                    // 多个URL不支持下载到内存
                    return (false, Array.Empty<byte>());
                }

                // 单个URL，直接下载到内存
                return await DownloadFileWithBufferAsync(urlList[0], cancellationToken, progress);
            }
            catch (Exception)
            {
                return (false, Array.Empty<byte>());
            }
        }

        /// <summary>
        /// 从多个URL分段下载并合并为一个文件
        /// </summary>
        private async Task<bool> DownloadFileFromMultipleUrlsAsync(List<string> urls, string FileName, string SaveDirectory, CancellationToken cancellationToken, IProgress<DownloadProgress>? progress)
        {
            try
            {
                // Both checks throw into the outer catch, so the caller only sees false. The
                // directory is never created here.
                if (string.IsNullOrWhiteSpace(SaveDirectory))
                    throw new ArgumentException("下载目录不能为空", nameof(SaveDirectory));

                if (!Directory.Exists(SaveDirectory))
                    throw new ArgumentException("下载目录不存在", nameof(SaveDirectory));

                // The final file is opened with FileMode.Create later, which overwrites any
                // existing file of that name.
                var outputPath = Path.Combine(SaveDirectory, FileName);

                // 创建临时文件名
                var tempFiles = new string[urls.Count];
                // Each part stores its running byte count under its own index, so concurrent
                // writers never share a key.
                var downloadProgress = new ConcurrentDictionary<int, long>(); // 线程安全
                var tasks = new List<Task>();
                var exceptions = new ConcurrentBag<Exception>();
                for (int i = 0; i < urls.Count; i++)
                {
                    // The for-loop variable is shared across iterations, so each lambda needs its
                    // own copy. Otherwise a part could read the final value of i.
                    int index = i; // 捕获循环变量
                    // For example, FileName "app.zip" and part 2 give "app.zip_temp_2.tmp" in
                    // SaveDirectory.
                    var tempFile = Path.Combine(SaveDirectory, $"{FileName}_temp_{index}.tmp");
                    tempFiles[index] = tempFile;

                    // 并发下载所有部分
                    var downloadTask = Task.Run(async () =>
                    {
                        try
                        {
                            // Failures are collected rather than thrown, so WhenAll waits for
                            // every part. If any part fails, the merge is abandoned.
                            await DownloadPartToFile(urls[index], tempFile, index, downloadProgress, cancellationToken);
                        }
                        catch (Exception ex)
                        {
                            exceptions.Add(ex);
                        }
                    }, cancellationToken);
                    // If the token is already cancelled, Task.Run never starts the work and the
                    // task is cancelled. WhenAll then throws, and the outer catch returns false.
                    tasks.Add(downloadTask);
                }

                // 等待所有下载完成
                await Task.WhenAll(tasks);

                // 如果有异常，抛出
                if (exceptions.Count > 0)
                    throw new AggregateException(exceptions);


                // The output is opened only after every part has downloaded without error.
                using (var outputStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    long totalWritten = 0;

                    // Parts are appended in list order, so the order of the URLs decides the byte
                    // layout of the result.
                    for (int i = 0; i < tempFiles.Length; i++)
                    {
                        var tempFile = tempFiles[i];

                        if (!File.Exists(tempFile))
                            throw new FileNotFoundException($"临时文件不存在: {tempFile}");

                        using (var inputStream = new FileStream(tempFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // The length is read before copying and counts this part's bytes
                            // toward the running total.
                            var bytesCopied = inputStream.Length;
                            await inputStream.CopyToAsync(outputStream, cancellationToken);
                            totalWritten += bytesCopied;

                            // 报告进度
                            progress?.Report(new DownloadProgress
                            {
                                TotalBytes = -1, // 因为是分段下载，总大小未知
                                BytesDownloaded = totalWritten,
                                Percentage = (double)(i + 1) / urls.Count * 100.0
                            });
                        }
                    }

                    // 清理临时文件
                    foreach (var tempFile in tempFiles)
                    {
                        // Cleanup happens only after a complete merge, and delete errors are
                        // swallowed. When a part or the merge fails, the temporary files remain in
                        // SaveDirectory.
                        try
                        {
                            if (File.Exists(tempFile))
                                File.Delete(tempFile);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }


                return true;
            }
            catch (Exception)
            {
                // Argument, download, missing-file and I/O errors all come back as false.
                return false;
            }
        }

        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="url">下载URL</param>
        /// <param name="FileName">保存文件名</param>
        /// <param name="SaveDirectory">保存目录</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <param name="progress">进度报告器</param>
        /// <returns>是否下载成功</returns>
        private async Task<bool> DownloadFileAsync(string url, string FileName, string SaveDirectory, CancellationToken cancellationToken, IProgress<DownloadProgress>? progress)
        {
            try
            {
                // Unlike the multi-URL path, this one does not check the directory; a missing
                // directory surfaces as an exception and then false.
                var saveFilePath = Path.Combine(SaveDirectory, FileName);
                using var client = new HttpClient();
                // The 30-minute limit covers the whole transfer, not each read.
                client.Timeout = TimeSpan.FromMinutes(30); // 设置较长的超时时间用于大文件下载


                // ResponseHeadersRead returns once the headers arrive, so the body is streamed
                // instead of buffered whole in memory.
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();

                // Without a Content-Length header, for example a chunked response, totalBytes is
                // -1 and Percentage stays 0.
                var totalBytes = response.Content.Headers.ContentLength ?? -1;
                // The file is created only after a success status, so an error response leaves any
                // existing file untouched.
                using var fileStream = new FileStream(saveFilePath, FileMode.Create, FileAccess.Write, FileShare.None);
                using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                {
                    var buffer = new byte[80 * 1024]; // 80KB缓冲区
                    long totalRead = 0;
                    int bytesRead;

                    // ReadAsync returns 0 only at the end of the stream, which ends the loop.
                    while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);
                        totalRead += bytesRead;

                        // One report per chunk. For a 1,000,000-byte body, the first full chunk of
                        // 81,920 bytes reports 8.192.
                        progress?.Report(new DownloadProgress
                        {
                            TotalBytes = totalBytes,
                            BytesDownloaded = totalRead,
                            Percentage = totalBytes > 0 ? (double)totalRead / totalBytes * 100.0 : 0
                        });
                    }
                }
                return true;

            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// 下载文件到内存
        /// </summary>
        /// <param name="url">下载URL</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <param name="progress">进度报告器</param>
        /// <returns>下载成功返回true和字节数组，失败返回false和空数组</returns>
        private async Task<(bool success, byte[] data)> DownloadFileWithBufferAsync(string url, CancellationToken cancellationToken, IProgress<DownloadProgress>? progress)
        {
            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromMinutes(30); // 设置较长的超时时间用于大文件下载
                // Same streaming approach as DownloadFileAsync, but the bytes accumulate in a
                // MemoryStream instead of a file.
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();
                var totalBytes = response.Content.Headers.ContentLength ?? -1;
                using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                {
                    //文件
                    using var file_buffer = new MemoryStream();
                    var buffer = new byte[80 * 1024]; // 80KB缓冲区
                    long totalRead = 0;
                    int bytesRead;
                    while ((bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                    {
                        // A synchronous write is enough, because the MemoryStream only copies into
                        // memory.
                        file_buffer.Write(buffer, 0, bytesRead);
                        totalRead += bytesRead;
                        progress?.Report(new DownloadProgress
                        {
                            TotalBytes = totalBytes,
                            BytesDownloaded = totalRead,
                            Percentage = totalBytes > 0 ? (double)totalRead / totalBytes * 100.0 : 0
                        });
                    }
                    // ToArray copies the buffer, so for a moment the whole body is held twice.
                    return (true, file_buffer.ToArray());
                }

            }
            catch (Exception)
            {
                // On failure the array is empty rather than null, so callers must read the success
                // flag.
                return (false, Array.Empty<byte>());
            }
        }

        /// <summary>
        /// 下载文件部分到临时文件
        /// </summary>
        private async Task DownloadPartToFile(string url, string outputPath, int partIndex, ConcurrentDictionary<int, long> downloadProgress, CancellationToken cancellationToken)
        {
            try
            {
                using var client = new HttpClient();
                client.Timeout = TimeSpan.FromMinutes(30);

                // Each part gets its own client and a 30-minute limit, independent of the other
                // parts.
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
                response.EnsureSuccessStatusCode();

                using var fileStream = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.None);
                using var contentStream = await response.Content.ReadAsStreamAsync(cancellationToken);
                {
                    var buffer = new byte[80 * 1024]; // 80KB缓冲区
                    long bytesRead = 0;
                    int count;
                    while ((count = await contentStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, count, cancellationToken);
                        bytesRead += count;
                        // The indexer overwrites this part's entry with its running total, which
                        // ConcurrentDictionary allows from several threads.
                        downloadProgress[partIndex] = bytesRead; // 报告进度
                    }
                }
            }
            catch (Exception)
            {
                // Rethrows unchanged, so the lambda in DownloadFileFromMultipleUrlsAsync records
                // the exception.
                throw;
            }
        }
    }
}

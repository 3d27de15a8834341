using System.Net;

namespace HttpDownload
{
    /// <summary>The answer of one mirror to a HEAD request.</summary>
    public class UrlSpeedResult
    {
        public string Url { get; set; } = string.Empty;
        public bool Success { get; set; }
        public TimeSpan ResponseTime { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public string ErrorMessage { get; set; } = string.Empty;
    }
}

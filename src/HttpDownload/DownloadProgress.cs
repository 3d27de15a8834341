namespace HttpDownload
{
    /// <summary>Progress of a download; TotalBytes is -1 when the size is unknown.</summary>
    public class DownloadProgress
    {
        public long TotalBytes { get; set; }
        public long BytesDownloaded { get; set; }
        public double Percentage { get; set; }
    }
}

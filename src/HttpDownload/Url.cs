namespace HttpDownload
{
    /// <summary>
    /// The mirror addresses of the version information, the announcement and the lost-device list.
    /// They are built from the server setting (one or more base addresses separated by ';').
    /// </summary>
    public static class Url
    {
        public static List<string> DefaultUrls => Combine("version.json");

        public static List<string> ADUrls => Combine("ad.json");

        public static List<string> LostUrls => Combine("lost.json");

        private static List<string> Combine(string fileName)
        {
            return PrileNia.Resources.Config.Instance.Default.UpdateServer
                .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(baseUrl => baseUrl.TrimEnd('/') + "/" + fileName)
                .ToList();
        }
    }
}

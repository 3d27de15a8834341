using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PrileNia.Resources
{
    /// <summary>
    /// The recently opened files, newest first, kept one path per line in recent.txt beside the
    /// settings.
    /// </summary>
    public static class RecentFilesManager
    {
        private const int MaxCount = 10;

        internal static string FilePath = Path.Combine(WriterPath.BaseFolder, "recent.txt");

        /// <summary>
        /// Never null; a missing or unreadable list gives an empty one.
        /// </summary>
        public static List<string> LoadRecentFiles()
        {
            try
            {
                if (File.Exists(FilePath))
                    return File.ReadAllLines(FilePath).Where(l => l.Length > 0).ToList();
            }
            catch (System.Exception)
            {
            }
            return [];
        }

        /// <summary>
        /// Moves the path to the top (case-insensitively, as on Windows) and keeps the newest ten.
        /// </summary>
        public static void AddRecentFile(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;
            List<string> files = LoadRecentFiles();
            files.RemoveAll(f => string.Equals(f, path, System.StringComparison.OrdinalIgnoreCase));
            files.Insert(0, path);
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllLines(FilePath, files.Take(MaxCount));
            }
            catch (System.Exception)
            {
            }
        }
    }
}

/*
 * Builds each path once, when the class is first used, from the current user's application-data
 * folder, so the paths stay fixed for the run. CreateFolderAndFiles makes the base and doc
 * folders, then has FolderFile create the error and log files as UTF8. The settings, announcement
 * and cache files are only named here.
 */
using System.IO;

namespace PrileNia.Resources
{
    /// <summary>
    /// Where the program keeps its files: all under one folder in the user's application-data
    /// folder.
    /// </summary>
    public static class WriterPath
    {
        public static readonly string BaseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrileNia");

        public static readonly string SettingsFile = Path.Combine(BaseFolder, "settings.json");

        public static readonly string ErrorFile = Path.Combine(BaseFolder, "error.log");

        public static readonly string LogFile = Path.Combine(BaseFolder, "log.txt");

        public static readonly string ADFile = Path.Combine(BaseFolder, "announcement.json");

        public static readonly string CacheReadFile = Path.Combine(BaseFolder, "read_cache.bin");

        public static readonly string DocFolder = Path.Combine(BaseFolder, "doc");

        public static void CreateFolderAndFiles()
        {
            // CreateDirectory succeeds when the folder already exists, so repeated calls are
            // harmless.
            Directory.CreateDirectory(BaseFolder);
            Directory.CreateDirectory(DocFolder);
            FolderFile.CheckAndCreateFile(ErrorFile, FolderFile.FileType.UTF8);
            FolderFile.CheckAndCreateFile(LogFile, FolderFile.FileType.UTF8);
        }
    }
}

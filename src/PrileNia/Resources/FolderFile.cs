using System.IO;
using System.Text;

namespace PrileNia.Resources
{
    /// <summary>
    /// File helpers: the save dialog, making sure a file exists, and copying.
    /// </summary>
    public static class FolderFile
    {
        public enum FileType
        {
            Binary,
            UTF8
        }

        /// <summary>
        /// filter is a dialog filter ("Text|*.txt") or a bare extension ("bin", "*.bin");
        /// returns the chosen path, or null when the dialog is cancelled.
        /// </summary>
        public static string? ShowSaveFileDialog(string title, string filter, string initialDir, string defaultName)
        {
            if (string.IsNullOrEmpty(filter))
            {
                filter = "*.*";
            }
            if (!filter.Contains('|'))
            {
                string pattern = filter.Contains('*') ? filter : "*." + filter.TrimStart('.');
                filter = pattern + "|" + pattern;
            }
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = title,
                Filter = filter,
                FileName = defaultName ?? "",
                OverwritePrompt = true
            };
            if (!string.IsNullOrEmpty(initialDir) && Directory.Exists(initialDir))
            {
                dialog.InitialDirectory = initialDir;
            }
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }

        /// <summary>
        /// Creates the file (and its folder) when it does not exist; a new UTF-8 file starts with
        /// init. Returns whether the file exists afterwards.
        /// </summary>
        public static bool CheckAndCreateFile(string path, FileType type, string init = "")
        {
            try
            {
                if (File.Exists(path))
                {
                    return true;
                }
                string? dir = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                if (type == FileType.UTF8)
                {
                    File.WriteAllText(path, init ?? "", new UTF8Encoding(true));
                }
                else
                {
                    File.WriteAllBytes(path, Array.Empty<byte>());
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool CopyFileWithAPI(string source, string dest)
        {
            try
            {
                File.Copy(source, dest, true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

using PrileNia.Resources;

namespace PrileNia.Properties
{
    /// <summary>
    /// Shared texts of the file dialogs.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// Open-dialog filter that lists every file.
        /// </summary>
        public static string AllFileFilter => Langs.all_files + "(*.*)|*.*";
    }
}

/*
 * Reads and writes settings as JSON, returning a default AppConfig when the file is missing,
 * unreadable, malformed or null.
 */
using System.IO;
using Newtonsoft.Json;

namespace PrileNia.Resources
{
    public static class ConfigManager
    {
        public static AppConfig LoadSettings(string path)
        {
            if (!File.Exists(path))
            {
                return new AppConfig();
            }

            try
            {
                // A file whose text is just "null" deserializes to null, so the coalesce still
                // hands back defaults.
                return JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(path)) ?? new AppConfig();
            }
            catch (System.Exception)
            {
                return new AppConfig();
            }
        }

        public static void SaveSettings(AppConfig settings, string path)
        {
            // Failures in serializing or writing are swallowed, so callers get no sign the file
            // was not written.
            try
            {
                string text = JsonConvert.SerializeObject(settings, Formatting.Indented);
                File.WriteAllText(path, text);
            }
            catch (System.Exception)
            {
            }
        }
    }
}

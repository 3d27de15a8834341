
/*
 * Keeps one lazily created shared settings object, loaded from the settings file when constructed
 * and written back to it only by Save.
 */
namespace PrileNia.Resources
{
    public class Config
    {
        public AppConfig Default;

        private static Config instance;

        public static Config Instance => instance ?? (instance = new Config());

        public Config()
        {
            Default = ConfigManager.LoadSettings(WriterPath.SettingsFile);
        }

        public void Save()
        {
            ConfigManager.SaveSettings(Default, WriterPath.SettingsFile);
        }

        public void Reset()
        {
            // Changes memory only; the file keeps its old values until Save is called.
            Default = new AppConfig();
        }
    }
}

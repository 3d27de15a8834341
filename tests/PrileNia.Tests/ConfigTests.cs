using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using PrileNia.Resources;
using Xunit;

namespace PrileNia.Tests
{
    /// <summary>
    /// Points the user's application-data folder (where WriterPath keeps the settings, logs and
    /// cache) at a temporary folder before any test runs, so no test writes into the home folder.
    /// </summary>
    internal static class TestAppData
    {
        [ModuleInitializer]
        internal static void Init()
        {
            string dir = Path.Combine(Path.GetTempPath(), "prilenia_tests_" + Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
            Environment.SetEnvironmentVariable("APPDATA", dir);
        }
    }

    /// <summary>
    /// The settings file (Config / ConfigManager at WriterPath.SettingsFile) and the language switch
    /// (Lang.Set) that the Langs strings follow. In the Config collection with OnlineTests, so the
    /// tests that write the settings file run one after another.
    /// </summary>
    [Collection("Config")]
    public class ConfigTests
    {
        [Fact]
        public void SavedSettingIsReadBackAndMissingOrBrokenFileGivesDefaults()
        {
            WriterPath.CreateFolderAndFiles();
            File.Delete(WriterPath.SettingsFile);
            var defaults = new AppConfig();
            Assert.Equal(defaults.Erase_max_time, new Config().Default.Erase_max_time);

            var config = new Config();
            config.Default.Erase_max_time = 1234;
            config.Default.Theme = "#FF112233";
            config.Save();
            var reread = new Config();
            Assert.Equal(1234, reread.Default.Erase_max_time);
            Assert.Equal("#FF112233", reread.Default.Theme);

            File.WriteAllText(WriterPath.SettingsFile, "{ \"Erase_max_time\": ");
            Assert.Equal(defaults.Erase_max_time, new Config().Default.Erase_max_time);
            Assert.Equal(defaults.Theme, new Config().Default.Theme);
        }

        [Fact]
        public void LangsStringsFollowTheLanguageLangSetChooses()
        {
            // The program makes its folders at start-up, before anything saves a setting.
            WriterPath.CreateFolderAndFiles();
            CultureInfo saved = CultureInfo.CurrentUICulture;
            try
            {
                Lang.Set(LangsIdx.zh_CN);
                Assert.Equal("擦除", Langs.erase);
                Lang.Set(LangsIdx.zh_TW);
                Assert.Equal("抹除", Langs.erase);
                Lang.Set(LangsIdx.en_US);
                Assert.Equal("Erase", Langs.erase);
                Assert.Equal((int)LangsIdx.en_US, new Config().Default.Lang);
            }
            finally
            {
                CultureInfo.CurrentUICulture = saved;
            }
        }
    }
}

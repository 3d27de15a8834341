// Stand-in for the WPFLocalizeExtension package (not served here): only what the program calls.
// LocalizeDictionary.Instance.Culture switches the UI thread's culture, which the Langs resource reads.
using System.Globalization;
using System.Reflection;

namespace WPFLocalizeExtension.Engine
{
    public class LocalizeDictionary
    {
        public static LocalizeDictionary Instance { get; } = new LocalizeDictionary();

        public CultureInfo Culture
        {
            get => CultureInfo.CurrentUICulture;
            set
            {
                CultureInfo.CurrentCulture = value;
                CultureInfo.CurrentUICulture = value;
                CultureInfo.DefaultThreadCurrentCulture = value;
                CultureInfo.DefaultThreadCurrentUICulture = value;
            }
        }
    }
}

namespace WPFLocalizeExtension.Providers
{
    public class ResxLocalizationProvider
    {
        public static ResxLocalizationProvider Instance { get; } = new ResxLocalizationProvider();

        public static string DefaultAssembly { get; private set; }

        public static void SetDefaultAssembly(System.Windows.DependencyObject obj, string value) => DefaultAssembly = value;
    }
}

/*
 * Keeps the list of selectable UI languages and switches the localization culture, persisting the
 * choice and notifying listeners.
 */
using System.Collections.Generic;
using System.Globalization;
using WPFLocalizeExtension.Engine;

namespace PrileNia.Resources
{
    public static class Lang
    {
        public static event Action? LanguageChanged;

        public static List<string> GetLangsList()
        {
            return new List<string> { "简体中文", "繁體中文", "English" };
        }

        /// <summary>
        /// The culture is switched and the index saved to config before LanguageChanged fires, so
        /// handlers see the new culture. Unknown indexes fall back to en-us, but the raw index is
        /// still stored.
        /// </summary>
        public static void Set(LangsIdx idx)
        {
            switch (idx)
            {
                case LangsIdx.zh_CN:
                    LocalizeDictionary.Instance.Culture = CultureInfo.GetCultureInfo("zh-cn");
                    break;

                case LangsIdx.zh_TW:
                    LocalizeDictionary.Instance.Culture = CultureInfo.GetCultureInfo("zh-tw");
                    break;

                case LangsIdx.en_US:
                default:
                    LocalizeDictionary.Instance.Culture = CultureInfo.GetCultureInfo("en-us");
                    break;
            }

            Config.Instance.Default.Lang = (int)idx;
            Config.Instance.Save();
            LanguageChanged?.Invoke();
        }
    }
}

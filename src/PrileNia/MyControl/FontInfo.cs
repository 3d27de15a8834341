/*
 * Wraps a font family with the names a font picker needs: an English name, a Chinese name if the
 * font has one, and a display name that prefers the Chinese one. All names are resolved once in
 * the constructor from the family's localized name table.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

namespace PrileNia.MyControl
{
    public class FontInfo : INotifyPropertyChanged
    {
        public FontFamily FontFamily { get; set; }
        public string? DisplayName { get; set; }
        public string? EnglishName { get; set; }
        public string? ChineseName { get; set; }

        /// <summary>
        /// True only when both names exist and differ, so a font with only an English name, or with
        /// identical names, shows a single name.
        /// </summary>
        public bool ShowEnglishName { get { return !string.IsNullOrEmpty(ChineseName) && !string.IsNullOrEmpty(EnglishName) && ChineseName != EnglishName; } }

        public FontInfo(FontFamily fontFamily)
        {
            FontFamily = fontFamily;
            EnglishName = GetEnglishName(fontFamily);
            ChineseName = GetChineseName(fontFamily);
            // An empty Chinese name counts as missing, so DisplayName falls back to the English
            // name.
            DisplayName = !string.IsNullOrEmpty(ChineseName) ? ChineseName : EnglishName;
        }

        /// <summary>
        /// Tries en-US, then en, then en-GB; if none is present it returns Source, the family name
        /// the FontFamily was created from.
        /// </summary>
        private string GetEnglishName(FontFamily fontFamily)
        {
            var languages = new[] { XmlLanguage.GetLanguage("en-US"), XmlLanguage.GetLanguage("en"), XmlLanguage.GetLanguage("en-GB") };
            foreach (var lang in languages)
            {
                if (fontFamily.FamilyNames.ContainsKey(lang))
                    return fontFamily.FamilyNames[lang];
            }
            return fontFamily.Source;
        }

        /// <summary>
        /// Simplified Chinese tags are tried before zh-Hant, so a font with both gets the
        /// simplified name; null means no Chinese name.
        /// </summary>
        private string? GetChineseName(FontFamily fontFamily)
        {
            var chineseLanguages = new[]
            {
                XmlLanguage.GetLanguage("zh-CN"),
                XmlLanguage.GetLanguage("zh-Hans-CN"),
                XmlLanguage.GetLanguage("zh"),
                XmlLanguage.GetLanguage("zh-Hans"),
                XmlLanguage.GetLanguage("zh-Hant")
            };

            foreach (var lang in chineseLanguages)
            {
                if (fontFamily.FamilyNames.ContainsKey(lang))
                    return fontFamily.FamilyNames[lang];
            }
            return null;
        }
        public event PropertyChangedEventHandler? PropertyChanged;
    }
}

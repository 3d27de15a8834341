/*
 * Fills the font picker with every installed font family that has a non-empty display name, sorted
 * by that name, and preselects one. The preselection tries the configured family, then a fixed
 * list of fallback names, then the first entry. When a choice is made, that family is applied and
 * its display name is written back to the config and saved.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PrileNia.MyControl
{
    /// <summary>
    /// FontSet.xaml 的交互逻辑
    /// </summary>
    public partial class FontSet : UserControl
    {
        public FontSet()
        {
            InitializeComponent();
            InitFonts();
        }
        private void InitFonts()
        {
            try
            {
                var all = Fonts.SystemFontFamilies
                    .Select(f => new FontInfo(f))
                    .Where(f => !string.IsNullOrEmpty(f.DisplayName))
                    .OrderBy(f => f.DisplayName)
                    .ToList();

                // The source is set before the selection so the selected object is one of the
                // list's own FontInfo entries; with no fonts the chain below ends in null and
                // nothing is selected.
                font.ItemsSource = all;

                var selected =
                    all.FirstOrDefault(f => f.DisplayName.Equals(PrileNia.Resources.Config.Instance.Default.Fontfamily)) ??
                    all.FirstOrDefault(f => f.DisplayName.Equals("Segoe UI")) ??
                    all.FirstOrDefault(f => f.DisplayName.Equals("PingFang SC")) ??
                    all.FirstOrDefault(f => f.DisplayName.Equals("Hiragino Sans GB")) ??
                    all.FirstOrDefault(f => f.DisplayName.Equals("STHeiti")) ??
                    all.FirstOrDefault();

                font.SelectedItem = selected;
            }
            catch (Exception ex)
            {
                MessageBox.Show("错误：" + ex.Message);
            }
        }

        private void font_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (font.SelectedItem is FontInfo selected)
            {
                PrileNia.Resources.FontFamilySet.SetFontFamily(selected.DisplayName);

                PrileNia.Resources.Config.Instance.Default.Fontfamily = selected.DisplayName;
                PrileNia.Resources.Config.Instance.Save();
            }
        }
    }
}

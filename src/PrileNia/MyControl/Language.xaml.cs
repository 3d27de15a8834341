/*
 * Shows the language list with the configured index selected and applies each later pick by
 * casting its list index to LangsIdx, so the list order must match that enumeration.
 */
using PrileNia.Resources;
using System.Windows;
using System.Windows.Controls;

namespace PrileNia.MyControl
{
    /// <summary>
    /// Language.xaml 的交互逻辑
    /// </summary>
    public partial class Language : UserControl
    {
        private bool loaded = false;
        public Language()
        {
            InitializeComponent();
            this.Loaded += Language_Loaded;
        }

        private void Language_Loaded(object sender, RoutedEventArgs e)
        {
            if (!loaded)
            {
                loaded = true;
                //初始化
                langset.ItemsSource = Lang.GetLangsList();
                langset.SelectedIndex = Config.Instance.Default.Lang;
                // Hooked only after the saved index is set, so restoring it does not call
                // Lang.Set.
                langset.SelectionChanged += Langset_SelectionChanged;
            }
        }

        private void Langset_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Lang.Set((LangsIdx)langset.SelectedIndex);
        }
    }
}

/*
 * Reports each selection change of the list as its index through NavSelected, starting from the
 * first entry.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PrileNia.MyControl
{
    /// <summary>
    /// LeftNav.xaml 的交互逻辑
    /// </summary>
    public partial class LeftNav : UserControl
    {
        public LeftNav()
        {
            InitializeComponent();
            list.SelectedIndex = 0;
            // Attached after the initial index is set, so construction raises no NavSelected.
            list.SelectionChanged += Navlist_SelectionChanged;
        }

        public event Action<int> NavSelected;

        private void Navlist_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            NavSelected?.Invoke(list.SelectedIndex);
        }
    }
}

/*
 * Reports each selection change of the list as its index through NavSelected, with the second
 * entry selected at start.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PrileNia.MyControl
{
    /// <summary>
    /// LeftNav2.xaml 的交互逻辑
    /// </summary>
    public partial class LeftNav2 : UserControl
    {
        public LeftNav2()
        {
            InitializeComponent();
            list.SelectedIndex = 1;
            // Attached after index 1 is set, so construction raises no NavSelected.
            list.SelectionChanged += List_SelectionChanged;
        }

        public event Action<int> NavSelected;

        private void List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            NavSelected?.Invoke(list.SelectedIndex);
        }
    }
}

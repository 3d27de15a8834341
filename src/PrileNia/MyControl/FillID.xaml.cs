/*
 * Code-behind that keeps the detail control enabled only while the enable check box is checked.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PrileNia.MyControl
{
    /// <summary>
    /// FillID.xaml 的交互逻辑
    /// </summary>
    public partial class FillID : UserControl
    {
        public FillID()
        {
            InitializeComponent();
        }
        /// <summary>
        /// The same rule also runs at initialization, so the starting state matches the box; an
        /// unchecked or indeterminate box disables detail.
        /// </summary>
        private void chc(object? sender, RoutedEventArgs e)
        {
            if (enable.IsChecked == true)
                detail.IsEnabled = true;
            else detail.IsEnabled = false;
        }

        private void UserControl_Initialized(object? sender, EventArgs e)
        {
            if (enable.IsChecked == true)
                detail.IsEnabled = true;
            else detail.IsEnabled = false;
        }
    }
}

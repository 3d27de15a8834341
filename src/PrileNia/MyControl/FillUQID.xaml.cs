/*
 * Code-behind for a user control whose one handler awaits the rules dialog from MessageDialogs.
 */
using DialogHelpers;
using System.Windows;
using System.Windows.Controls;

namespace PrileNia.MyControl
{
    /// <summary>
    /// FillUQID.xaml 的交互逻辑
    /// </summary>
    public partial class FillUQID : UserControl
    {
        public FillUQID()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Being async void, an exception from the awaited dialog is not caught here.
        /// </summary>
        private async void select_rule(object? sender, RoutedEventArgs e)
        {
            await MessageDialogs.ShowRulesAsync();
        }
    }
}

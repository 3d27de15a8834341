/*
 * Popup content for a color choice shown inside a DialogHost. Its button closes the enclosing
 * dialog with the result true.
 */
using System.Windows;
using System.Windows.Controls;

namespace MyPopDlg
{
    /// <summary>
    /// MyPopColorSel.xaml 的交互逻辑
    /// </summary>
    public partial class MyPopColorSel : UserControl
    {
        public MyPopColorSel()
        {
            InitializeComponent();
        }



        private void Button_Click(object sender, RoutedEventArgs e)
        {
            MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(true, null!);
        }
    }
}

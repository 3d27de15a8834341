/*
 * Code-behind for a dialog's content: the close button closes the enclosing MaterialDesign
 * DialogHost with result true, and dragging the title bar moves the window that hosts the control.
 */
using PrileNia.Resources;
using MaterialDesignThemes.Wpf;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MyPopDlg
{
    /// <summary>
    /// UQIDRulesBox.xaml 的交互逻辑
    /// </summary>
    public partial class UQIDRulesBox : UserControl
    {
        #region UQIDRulesBox
        public UQIDRulesBox()
        {
            InitializeComponent();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogHost.CloseDialogCommand.Execute(true, null);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so it is only called while the
            // button is pressed.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                if (Window.GetWindow(this) is Window win)
                {
                    win.DragMove();
                }
            }
        }
        #endregion
    }
}

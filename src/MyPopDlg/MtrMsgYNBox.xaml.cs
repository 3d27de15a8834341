/*
 * A yes/no dialog body shown inside a MaterialDesign DialogHost: callers set Title and Message,
 * and the two buttons close the host with true for confirm or false for cancel.
 */
using System.Windows.Controls;

namespace MyPopDlg
{
    /// <summary>
    /// MtrMsgYNBox.xaml 的交互逻辑
    /// </summary>
    public partial class MtrMsgYNBox : UserControl
    {
        public string Title { get => ctrl_title.Text; set => ctrl_title.Text = value; }
        public string Message { get => ctrl_inf.Text; set => ctrl_inf.Text = value; }

        public MtrMsgYNBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chains to the parameterless constructor first, because Title and Message write into XAML
        /// elements that exist only after InitializeComponent.
        /// </summary>
        public MtrMsgYNBox(string title, string message) : this()
        {
            Title = title;
            Message = message;
        }

        public MtrMsgYNBox(string message) : this("提示", message)
        {

        }


        private void ConfirmButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(true, null);
        }

        private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(false, null);
        }
    }
}

/*
 * A single-button message dialog: Title and Message set the text of two XAML elements, and the
 * confirm button closes the enclosing MaterialDesign DialogHost with true as the result, so the
 * caller sees true whenever this button closes it.
 */
using System.Windows.Controls;

namespace MyPopDlg
{
    /// <summary>
    /// MtrMsgbox.xaml 的交互逻辑
    /// </summary>
    public partial class MtrMsgbox : UserControl
    {
        public string Title { get => ctrl_title.Text; set => ctrl_title.Text = value; }
        public string Message { get => ctrl_inf.Text; set => ctrl_inf.Text = value; }

        public MtrMsgbox()
        {
            InitializeComponent();
        }

        public MtrMsgbox(string title, string message) : this()
        {
            Title = title;
            Message = message;
        }

        public MtrMsgbox(string message) : this("提示", message)
        {

        }

        private void ConfirmButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(true, null);
        }

    }
}

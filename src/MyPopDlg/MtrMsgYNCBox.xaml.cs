/*
 * A three-way dialog body for a MaterialDesign DialogHost: the Yes, No and Cancel handlers close
 * the host with the matching value of the nested MsgBoxYNCResult enum, and the code that opened
 * the dialog receives that value as the result. Title and Message read and write the text of two
 * XAML elements.
 */
using System.Windows.Controls;

namespace MyPopDlg
{
    /// <summary>
    /// MtrMsgYNCBox.xaml 的交互逻辑
    /// </summary>
    public partial class MtrMsgYNCBox : UserControl
    {
        public string Title { get => ctrl_title.Text; set => ctrl_title.Text = value; }
        public string Message { get => ctrl_inf.Text; set => ctrl_inf.Text = value; }

        public MtrMsgYNCBox()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs the parameterless constructor first so the XAML elements that Title and Message
        /// write to already exist.
        /// </summary>
        public MtrMsgYNCBox(string title, string message) : this()
        {
            Title = title;
            Message = message;
        }

        public MtrMsgYNCBox(string message) : this("提示", message)
        {

        }

        private void YesButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(MsgBoxYNCResult.Yes, null);
        }

        private void NoButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(MsgBoxYNCResult.No, null);
        }

        private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            MaterialDesignThemes.Wpf.DialogHost.CloseDialogCommand.Execute(MsgBoxYNCResult.Cancel, null);
        }

        /// <summary>
        /// Declared inside the control, so callers name it MtrMsgYNCBox.MsgBoxYNCResult when they
        /// test the returned object.
        /// </summary>
        public enum MsgBoxYNCResult
        {
            Yes,
            No,
            Cancel
        }
    }
}

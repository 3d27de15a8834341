/*
 * Tracks which radio button was last checked, using each button's Tag as its index, and raises
 * NavSelected with that index.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PrileNia.MyControl
{
    /// <summary>
    /// LeftNav3.xaml 的交互逻辑
    /// </summary>
    public partial class LeftNav3 : UserControl
    {
        public LeftNav3()
        {
            InitializeComponent();
            SelectedIndex = 0;
        }

        int SelectedIndex;
        public event Action<int> NavSelected;

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if(sender is RadioButton rb)
            {
                // A Tag of "2" gives 2, a null Tag gives 0, and a non-numeric string throws
                // FormatException.
                SelectedIndex = Convert.ToInt32(rb.Tag);
                NavSelected?.Invoke(SelectedIndex);
            }
        }
    }
}

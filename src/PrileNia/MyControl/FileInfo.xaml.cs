/*
 * Code-behind for a user control that only loads its XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace PrileNia.MyControl
{
    /// <summary>
    /// FileInfo.xaml 的交互逻辑
    /// </summary>
    public partial class FileInfo : UserControl
    {
        public FileInfo()
        {
            InitializeComponent();
        }
    }
}

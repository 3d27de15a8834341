/*
 * Shows the ColorSet control, writes each colour the user picks into the Theme setting as a hex
 * string, and saves it immediately.
 */
using PrileNia.MyControl;
using PrileNia.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PrileNia
{
    /// <summary>
    /// ColorWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ColorWindow : Window
    {
        public ColorWindow()
        {
            InitializeComponent();
            // Subscribes here because the color field is assigned inside InitializeComponent.
            color.ColorChanged += Colorset_ColorChanged;
        }

        private void Colorset_ColorChanged(object? sender, ColorChangedEventArgs e)
        {
            Color c = e.SelectedColor;
            Config.Instance.Default.Theme = ColorSwitch.ToHexString(c);
            Config.Instance.Save();
        }
    }
}

/*
 * Settings panel that shows the saved dark-mode flag in its checkbox, toggles a colour popup, and
 * writes each colour pick and dark-mode change to Config, saving at once.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PrileNia.Resources;
using Brush = System.Windows.Media.Brush;
using Pen = System.Windows.Media.Pen;
using Brushes = System.Windows.Media.Brushes;

namespace PrileNia.MyControl;

public partial class ThemeColor
{
    public ThemeColor()
    {
        InitializeComponent();
        if (Config.Instance.Default.Dark)
        {
            this.dark.IsChecked = true;
        }
        else
        {
            this.dark.IsChecked = false;
        }
    }

    private void color_btn_Click(object sender, RoutedEventArgs e)
    {
        PopupColor.IsOpen = !PopupColor.IsOpen;
    }

    /// <summary>
    /// ColorSet has already applied the colour; it is kept in the Theme setting.
    /// </summary>
    private void ColorSet_ColorChanged(object? sender, ColorChangedEventArgs e)
    {
        // Stored as text through ColorSwitch.ToHexString rather than as a Color value.
        Config.Instance.Default.Theme = ColorSwitch.ToHexString(e.SelectedColor);
        Config.Instance.Save();
    }

    private void dark_Click(object sender, RoutedEventArgs e)
    {
        // The theme is applied first, then the same checked state is stored and saved.
        ThemeSet.SetDark(dark.IsChecked.Value);
        Config.Instance.Default.Dark = dark.IsChecked.Value;
        Config.Instance.Save();
    }
}

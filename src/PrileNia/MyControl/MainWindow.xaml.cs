using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MaterialDesignThemes.Wpf;
using PrileNia.Resources;

namespace PrileNia.MyControl;

public partial class TitleBar
{
    private bool _adminStatusChecked;

    /// <summary>
    /// show inf and change inf
    /// </summary>
    public string? Inf
    {
        get { return this.inf.Content as string; }
        set { this.inf.Content = value; }
    }

    public TitleBar()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Minimize window implementation
    /// </summary>
    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        window.WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Maximize/Restore window implementation
    /// </summary>
    private void MaximizeRestoreButton_Click(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        ToggleWindowState(window);
    }

    /// <summary>
    /// Close window implementation
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        var window = Window.GetWindow(this);
        window.Close();
    }

    /// <summary>
    /// The main window has no system title bar, so it is moved by dragging this one.
    /// </summary>
    private void TitleBarBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            Window.GetWindow(this)?.DragMove();
        }
    }

    /// <summary>
    /// Toggle window state between Normal and Maximized
    /// </summary>
    private void ToggleWindowState(Window window)
    {
        if (window.WindowState == WindowState.Maximized)
        {
            window.WindowState = WindowState.Normal;
        }
        else
        {
            window.WindowState = WindowState.Maximized;
        }
    }

    /// <summary>
    /// Menu button click handler - toggle popup visibility
    /// </summary>
    private void menu_Click(object sender, RoutedEventArgs e)
    {
        menucontent.IsOpen = !menucontent.IsOpen;
    }

    /// <summary>
    /// Log menu item click handler - open the log file with the default application
    /// </summary>
    private void log_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var processStartInfo = new ProcessStartInfo
            {
                FileName = WriterPath.LogFile,
                UseShellExecute = true
            };
            // UseShellExecute opens the log with its associated application instead of running it.
            // Errors are swallowed so the menu keeps working.
            Process.Start(processStartInfo);
        }
        catch (Exception)
        {
            // Silently fail if log file cannot be opened
        }
    }

    /// <summary>
    /// Returns nulls when the folder is missing or holds no matching file.
    /// </summary>
    public static (string? singlePath, string? doublePath) GetHelpManualPaths()
    {
        string? singlePath = null;
        string? doublePath = null;
        if (Directory.Exists(WriterPath.DocFolder))
        {
            var exts = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { Strings.Ext_Pdf };
            foreach (var f in Directory.GetFiles(WriterPath.DocFolder))
            {
                if (exts.Contains(Path.GetExtension(f)))
                {
                    // A file whose name contains any character in U+4E00..U+9FFF fills the first
                    // slot, and any other name fills the second. The first file of each kind wins,
                    // in Directory.GetFiles order, which is not guaranteed to be sorted.
                    bool isChinese = Path.GetFileNameWithoutExtension(f).Any(c => c >= 0x4e00 && c <= 0x9FFF);
                    if (isChinese)
                    {
                        if (singlePath == null)
                        {
                            singlePath = f;
                        }
                    }
                    else
                    {
                        if (doublePath == null)
                        {
                            doublePath = f;
                        }
                    }
                }
            }
        }
        return (singlePath, doublePath);
    }

    /// <summary>
    /// Help menu item click handler - open help manual based on current language
    /// </summary>
    private void help_Click(object sender, RoutedEventArgs e)
    {
        var (singlePath, doublePath) = GetHelpManualPaths();
        var zhPath = singlePath;
        var enPath = doublePath;

        string? selectedPath = null;
        // Lang 2 prefers the second path and every other value prefers the first. Each falls back
        // to the other, and nothing opens when both are null.
        if (Config.Instance.Default.Lang == 2)
        {
            selectedPath = enPath ?? zhPath;
        }
        else
        {
            selectedPath = zhPath ?? enPath;
        }

        if (selectedPath != null)
        {
            Process.Start(new ProcessStartInfo { FileName = selectedPath, UseShellExecute = true });
        }
    }

    /// <summary>
    /// Initialize admin indicator after UI fully loaded
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the control is re-attached, so the flag limits the admin
        // check to one run.
        if (!_adminStatusChecked)
        {
            _adminStatusChecked = true;
            bool isAdmin = PowerManagementHelper.IsRunAsAdministrator();
            admin.Kind = isAdmin ? PackIconKind.Account : PackIconKind.AccountRemoveOutline;
        }
    }
}

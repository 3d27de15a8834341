/*
 * Backs a hex-viewer page: the hex control raises edit, file-change and drop events, and the page
 * answers by refreshing the checksum and size in the shared UIInfo.Instance state. Open, drop,
 * recent-file and save-as actions do not load anything themselves; they write the path into
 * UIInfo.Instance.BinPath and add it to the recent-files list. Global app messages re-tint the
 * selection brushes on theme changes and lock or unlock the editing controls while USB work is
 * busy. Page_Loaded hooks the open button's inner toggle once so the recent-files list is reloaded
 * each time that menu opens.
 */
using HexControl;
using MaterialDesignThemes.Wpf;
using PrileNia.MyControl;
using PrileNia.Resources;
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace PrileNia
{
    /// <summary>
    /// Interaction logic for HexEditPage.xaml
    /// </summary>
    public partial class HexEditPage : Page
    {

        /// <summary>
        /// Guards Page_Loaded, because WPF can raise Loaded more than once; without it the menu's
        /// Checked handler would be subscribed again on each load.
        /// </summary>
        bool menuHooked = false;
        public HexEditPage()
        {
            InitializeComponent();
            App.GlobalMessageReceived += AppGlobal_MessageReceived;
            // Editing starts off and is only switched on through the edit_ctrl toggle.
            hex.EnableEdit = false;
            hex.OnHexEdit += editControl_OnHexEdit;
            hex.OnFileChange += Hex_OnFileChange;
            hex.OnDropFile += Hex_OnDropFile;
        }

        private void Hex_OnFileChange()
        {
            // Invoke runs the update on this page's dispatcher thread, whatever thread raised the
            // event, so the UI-bound properties are set safely there.
            Dispatcher.Invoke(() =>
            {
                UpdateCheckSum();
                UIInfo.Instance.FileSize = hex.GetFileLength();
            });
        }

        private void editControl_OnHexEdit()
        {
            UpdateCheckSum();
        }

        private void AppGlobal_MessageReceived(object arg1, string arg2)
        {
            // Theme messages only rebuild brushes; the two USB messages disable and then re-enable
            // the hex view and the file buttons together, so file actions cannot start while the
            // device is busy.
            if (arg2 == GlobalCommands.base_theme_changed || arg2 == GlobalCommands.base_theme_color_changed)
            {
                FixSelectRangeColor();
            }else if(arg2 == GlobalCommands.usb_start_busy)
            {
                hex.IsEnabled= false;
                save.IsEnabled = false;
                save_as.IsEnabled = false;
                open_bin.IsEnabled = false;
            }else if(arg2 == GlobalCommands.usb_stop_busy)
            {
                hex.IsEnabled = true;
                save.IsEnabled = true;
                save_as.IsEnabled = true;
                open_bin.IsEnabled = true;
            }
        }

        private void open_bin_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog
            {
                Filter = Langs.all_files + @"(*.*)|*.*",
                Title = Langs.pls_open_bin_file,
                Multiselect = false,
            };
            if (openFileDialog.ShowDialog() == true)
            {
                string sourceFilePath = openFileDialog.FileName;
                // Only the shared path and recent list are updated here; the file is not read in
                // this handler.
                UIInfo.Instance.BinPath = sourceFilePath;
                RecentFilesManager.AddRecentFile(sourceFilePath);
            }

        }

        private void UpdateCheckSum()
        {
            UIInfo.Instance.FileSum = hex.GetCheckSum();
        }

        private void bin_file_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Each new BinPath is opened in the view; the checksum is recomputed only when
            // BinPath passes IsBinFile.
            if (!hex.label.Window.IsBinFile(UIInfo.Instance.BinPath))
            {
                hex.label.Window.OpenFile(UIInfo.Instance.BinPath);
                UIInfo.Instance.FileSize = hex.GetFileLength();
            }
            if (hex.label.Window.IsBinFile(UIInfo.Instance.BinPath))
            {
                UpdateCheckSum();
            }
        }

        private void FixSelectRangeColor()
        {
            // Color is a struct, so each change to color.A changes only the local copy and each
            // brush keeps the alpha it was built with: dark theme gives 100, 100, 255 and light
            // gives 50, 80, 255 for row/column, text selection and flash.
            Color color = ThemeSet.GetColor();
            if (ThemeSet.GetBaseTheme() == BaseTheme.Dark)
            {
                color.A = 100;
            }
            else
            {
                color.A = 50;
            }
            hex.SelRowColBgBrush = new SolidColorBrush(color);
            if (ThemeSet.GetBaseTheme() == BaseTheme.Dark)
            {
                color.A = 100;
            }
            else
            {
                color.A = 80;
            }
            hex.TextSelBgBrush = new SolidColorBrush(color);

            if (ThemeSet.GetBaseTheme() == BaseTheme.Dark)
            {
                color.A = 255;
            }
            else
            {
                color.A = 255;
            }
            hex.TextSelFlashBgBrush = new SolidColorBrush(color);
        }

        private void edit_ctrl_Click(object sender, RoutedEventArgs e)
        {
            if (edit_ctrl != null)
            {
                // IsChecked is nullable; .Value would throw if the toggle ever reported the
                // indeterminate null state.
                if (edit_ctrl.IsChecked.Value)
                {
                    hex.EnableEdit = true;
                }
                else
                {
                    hex.EnableEdit = false;
                }
            }
        }

        private void save_Click(object sender, RoutedEventArgs e)
        {
            // The checksum is only refreshed when SaveModify reports success, so a failed save
            // leaves the shown sum as it was.
            if (hex.SaveModify())
            {
                UpdateCheckSum();
            }
        }

        /// <summary>
        /// 打开文件保存对话框
        /// </summary>
        /// <param name="defaultFileName">默认文件名（可选）</param>
        /// <returns>选择的路径，取消返回null</returns>
        public string? SelectSaveFile(string defaultFileName = "*.bin")
        {
            var dialog = new SaveFileDialog
            {
                Title = Langs.sel_save_path,
                FileName = defaultFileName,
                Filter = "Bin File | *.bin",
            };

            // A cancelled or closed dialog returns null instead of a path.
            return dialog.ShowDialog() == true ? dialog.FileName : null;
        }
        private void save_as_Click(object sender, RoutedEventArgs e)
        {
            // Save-as needs an open file: with a null or empty Path the button does nothing.
            if (hex.label.Window.Path != null && hex.label.Window.Path != "")
            {
                string? filePath = SelectSaveFile("del.bin");
                if (filePath != null)
                {
                    // BinPath moves to the new file only after SaveAs succeeds, so the page then
                    // shows the copy instead of the source.
                    if (hex.SaveAs(filePath))
                    {
                        UIInfo.Instance.BinPath = filePath;
                        RecentFilesManager.AddRecentFile(filePath);
                    }
                }
            }
        }

        bool initialized = false;
        private void HexEditPage_Initialized(object sender, EventArgs e)
        {
            initialized = true;
            addr.NumberChanged += Addr_NumberChanged;
        }

        private void Addr_NumberChanged(object? sender, TextChangedEventArgs e)
        {
            // The initialized flag and the null check keep early NumberChanged events from
            // reaching hex before setup is done.
            if (initialized && addr != null)
            {
                // The address value is narrowed to an unsigned 32-bit base address for the hex
                // display.
                UInt32 addrv = (UInt32)addr.GetValue();
                hex.SetShowBaseAddr(addrv);
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree, returning the first match in pre-order. A null
        /// name matches any element of type T; with a name given, a child that is not a
        /// FrameworkElement never matches because its Name reads as null.
        /// </summary>
        private T? FindChildOfType<T>(DependencyObject parent, string? name) where T : DependencyObject
        {
            if (parent == null)
                return null;

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T && (name == null || (child as FrameworkElement)?.Name == name))
                    return child as T;

                T? result = FindChildOfType<T>(child, name);
                if (result != null)
                    return result;
            }
            return null;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            if (!menuHooked)
            {
                // The ToggleButton inside open_bin's template exists only once the template is
                // applied, which is why the lookup waits for Loaded.
                var button = FindChildOfType<ToggleButton>(open_bin, null);
                if (button != null)
                {
                    button.Checked += OnMenuChecked;
                }
                // Copies the checksum border's colours so the popup matches it.
                popupborder.Background = cksumborder.Background;
                popupborder.BorderBrush = cksumborder.BorderBrush;
                menuHooked = true;
            }
        }

        private void OnMenuChecked(object sender, RoutedEventArgs e)
        {
            // Reloaded on every open so entries added since the last open appear.
            var files = RecentFilesManager.LoadRecentFiles();
            recent.ItemsSource = files;
        }

        private void ListViewItem_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            string path = "";
            if (recent.SelectedItem != null)
            {
                // The path is the selected item's ToString; with nothing selected the handler does
                // nothing.
                path = recent.SelectedItem.ToString();
                UIInfo.Instance.BinPath = path;
                RecentFilesManager.AddRecentFile(path);
            }
        }

        private void addr_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter applies the address again; passing null is harmless because the handler
                // never reads its event args.
                Addr_NumberChanged(sender, null);
            }
        }

        private void Hex_OnDropFile(object? sender, string c)
        {
            // Empty paths and paths that do not name an existing file are ignored, so neither
            // BinPath nor the recent list change.
            if (string.IsNullOrEmpty(c) || !File.Exists(c))
            {
                return;
            }
            UIInfo.Instance.BinPath = c;
            RecentFilesManager.AddRecentFile(c);
        }
    }
}

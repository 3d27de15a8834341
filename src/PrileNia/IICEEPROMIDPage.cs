/*
 * Drives a WPF page for working on an ID page over a chip programmer: the buttons, the F-key
 * hotkeys and a file picker all hand off to the static IIdPageWorkflow. On load the page finds its
 * hosting Frame and subscribes to the frame's navigation and the workflow's two busy events, which
 * enable or disable the controls. A window-level key handler is attached only while this page is
 * the visible content of the frame in the active window. It is re-evaluated on load and on each
 * navigation, and removed on unload.
 */
using PrileNia.Resources;
using LockService;
using ChipProgramming;
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace PrileNia
{
    /// <summary>
    /// IICEEPROMIDPage.xaml 的交互逻辑
    /// </summary>
    public partial class IICEEPROMIDPage : Page
    {
        /// <summary>
        /// Cached on load; while it is null, hotkeys can be neither attached nor removed.
        /// </summary>
        private System.Windows.Window? _window;
        /// <summary>
        /// Nearest Frame ancestor. If the page is not hosted in one, no events are subscribed and
        /// hotkeys are never attached, because updateSubToPage requires a frame.
        /// </summary>
        private System.Windows.Controls.Frame? _parentFrame;

        public IICEEPROMIDPage()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Mirrors the condition in OnLoaded, so handlers are only removed when they were
            // added.
            if (_parentFrame != null)
            {
                _parentFrame.Navigated -= _parentFrame_Navigated;
                IIdPageWorkflow.OperationBusyChanged -= OnLockStateChanged;
                IIdPageWorkflow.BurnBusyChanged -= OnAutoModeChanged;
            }
            UnsubscribeHotkeys();
        }

        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            _window = Window.GetWindow(this);
            // Resolved on each load, so a page reloaded into another frame picks up the new host.
            _parentFrame = FindParent<Frame>(this);
            if (_parentFrame != null)
            {
                _parentFrame.Navigated += _parentFrame_Navigated;
                IIdPageWorkflow.OperationBusyChanged += OnLockStateChanged;
                IIdPageWorkflow.BurnBusyChanged += OnAutoModeChanged;
                // Applies the current run state on load, so a run in progress keeps the controls
                // disabled. The label starts as the not-auto text.
                OnAutoModeChanged(false);
                OnLockStateChanged(!BurnPara.Instance.Stop);
            }
            // Runs even without a frame, so that any hotkey handler is removed in that case.
            updateSubToPage();
        }


        /// <summary>
        /// RemoveHandler matches by delegate equality (same target and method), so a fresh delegate
        /// removes the one added in SubscribeHotkeys. Removing when none is attached does nothing.
        /// </summary>
        private void UnsubscribeHotkeys()
        {
            if (_window != null)
                _window.RemoveHandler(Window.KeyDownEvent, new KeyEventHandler(Window_KeyDown));
        }

        private void _parentFrame_Navigated(object? sender, NavigationEventArgs e)
        {
            updateSubToPage();
        }
        /// <summary>
        /// isLocked true disables the same seven controls that OnAutoModeChanged toggles. Whichever
        /// of the two handlers runs last decides their enabled state.
        /// </summary>
        private void OnLockStateChanged(bool isLocked)
        {
            if (isLocked)
            {
                filegrid.IsEnabled = false;
                option_cfg.IsEnabled = false;
                write.IsEnabled = false;
                verify.IsEnabled = false;
                read.IsEnabled = false;
                lock_btn.IsEnabled = false;
                check_chip.IsEnabled = false;
            }
            else
            {
                filegrid.IsEnabled = true;
                option_cfg.IsEnabled = true;
                write.IsEnabled = true;
                verify.IsEnabled = true;
                read.IsEnabled = true;
                lock_btn.IsEnabled = true;
                check_chip.IsEnabled = true;
            }
        }
        /// <summary>
        /// Besides enabling or disabling the controls, switches the auto button label between the
        /// stop text and the auto text.
        /// </summary>
        private void OnAutoModeChanged(bool isAuto)
        {
            if (isAuto)
            {
                filegrid.IsEnabled = false;
                option_cfg.IsEnabled = false;
                write.IsEnabled = false;
                verify.IsEnabled = false;
                read.IsEnabled = false;
                lock_btn.IsEnabled = false;
                check_chip.IsEnabled = false;
                otp_go.Content = OtpBurnerApp.BurnOTPControl.UITitle_OTP_Stop;
            }
            else
            {
                filegrid.IsEnabled = true;
                option_cfg.IsEnabled = true;
                write.IsEnabled = true;
                verify.IsEnabled = true;
                read.IsEnabled = true;
                lock_btn.IsEnabled = true;
                check_chip.IsEnabled = true;
                otp_go.Content = OtpBurnerApp.BurnOTPControl.UITitle_AUTO_OTP;
            }
        }
        /// <summary>
        /// The hotkeys call the click handlers directly with the button as sender. Each handler's
        /// IsEnabled guard therefore stops a hotkey from starting work while the controls are
        /// locked. Keys other than F2, F3, F4, F7 and F8 are ignored.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.F2)
            {
                write_Click(write, new System.Windows.RoutedEventArgs());
                return;
            }
            if (e.Key == System.Windows.Input.Key.F3)
            {
                verify_Click(verify, new System.Windows.RoutedEventArgs());
                return;
            }
            if (e.Key == System.Windows.Input.Key.F4)
            {
                read_Click(read, new System.Windows.RoutedEventArgs());
                return;
            }
            if (e.Key == System.Windows.Input.Key.F7)
            {
                checkSlabChip_Click(check_chip, new System.Windows.RoutedEventArgs());
                return;
            }
            if (e.Key == System.Windows.Input.Key.F8)
            {
                lock_btn_Click(lock_btn, new System.Windows.RoutedEventArgs());
                return;
            }
        }
        /// <summary>
        /// Walks up the visual tree recursively and returns the nearest ancestor of type T, or null
        /// once the root is passed. The child itself is never tested.
        /// </summary>
        private T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(child);
            if (parent == null) return null;
            if (parent is T typedParent) return typedParent;
            return FindParent<T>(parent);
        }

        private void SubscribeHotkeys()
        {
            if (_window != null)
                _window.AddHandler(Window.KeyDownEvent,
                    new KeyEventHandler(Window_KeyDown), handledEventsToo: true);
        }

        private void updateSubToPage()
        {
            if (_window == null) return;

            // 只有当：窗口激活 && 控件确实在页面上（IsVisible）
            // 并且 Frame 的当前内容就是这个 Page 时，才订阅
            if (IsVisible && _window.IsActive
                && (_parentFrame != null && ReferenceEquals(_parentFrame.Content, this)))
            {
                // Removing first keeps at most one handler attached, even though this method runs
                // on every navigation.
                UnsubscribeHotkeys();
                SubscribeHotkeys();
            }
            else
            {
                UnsubscribeHotkeys();
            }
        }

        private void SelIDPage_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var openFile = new OpenFileDialog();
            // Starts the dialog in the folder of the last chosen file. When no path is stored, the
            // dialog's own default folder is used.
            if (!string.IsNullOrEmpty(UIInfo.Instance.IDPageFilePath))
            {
                openFile.InitialDirectory = Path.GetDirectoryName(UIInfo.Instance.IDPageFilePath);
            }
            openFile.Filter = Langs.bin_file + "(*.bin)|*.bin|" + Langs.all_files + "(*.*)|*.*";
            openFile.RestoreDirectory = true;
            // A cancelled or closed dialog returns false or null, and both leave the stored path
            // unchanged.
            bool dr = openFile.ShowDialog().GetValueOrDefault();
            if (dr)
            {
                UIInfo.Instance.IDPageFilePath = openFile.FileName;
            }
        }

        private async void auto_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && !btn.IsEnabled)
                return;
            // When Stop is false a run is active, so this button acts as a stop request: it sets
            // the shared flag and returns without starting anything.
            if (!BurnPara.Instance.Stop)
            {
                BurnPara.Instance.Stop = true;
                return;
            }

            // The check runs on the UI thread and its task is awaited. Auto mode is only offered
            // when the result is exactly true.
            var chip_res = await Dispatcher.Invoke(() => ChipProgrammer.CheckDeviceAndChipAsync());
            if (chip_res == true)
            {
                var res = await IIdPageWorkflow.ConfirmLockInAutoWarning();
                if (res == true)
                {
                    await IIdPageWorkflow.Auto();
                }
            }
        }

        private async void write_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Guards against calls from the hotkey while the button is disabled.
            if (sender is Button btn && !btn.IsEnabled)
                return;
            await IIdPageWorkflow.RunWriteIdPage();
        }

        private async void read_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is Button btn && !btn.IsEnabled)
                return;

            await IIdPageWorkflow.RunReadIdPage();
        }


        private async void verify_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is Button btn && !btn.IsEnabled)
                return;
            await IIdPageWorkflow.RunVerifyIdPage();
        }


        private async void checkSlabChip_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is Button btn && !btn.IsEnabled)
                return;
            await IIdPageWorkflow.RunGetLockStatus();
        }

        private async void lock_btn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is Button btn && !btn.IsEnabled)
                return;
            // Locking needs the user's confirmation. If it is declined, nothing is sent to the
            // chip.
            var res = await IIdPageWorkflow.ConfirmLockWarning();
            if (res)
            {
                await IIdPageWorkflow.RunLockIdPage();
            }
        }
        private async void lock_ckb_Click(object sender, RoutedEventArgs e)
        {
            // Only checking the box asks for confirmation, and unchecking is accepted silently.
            // Declining the warning reverts the box to unchecked.
            if ((bool)lock_ckb.IsChecked)
            {
                var res = await IIdPageWorkflow.ConfirmLockWarning();
                if (!res)
                {
                    lock_ckb.IsChecked = false;
                }
            }
        }
    }
}

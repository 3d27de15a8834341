/*
 * Code-behind for a WPF page whose buttons and F-key shortcuts pass through to async operations on
 * IIdPageWorkflow, while its controls are enabled or disabled from the workflow's run and
 * auto-verify events. On Loaded it finds the hosting window and Frame and subscribes to navigation
 * and workflow events; Unloaded removes those subscriptions. Shortcuts are attached to the window
 * only while this page is visible, the window is active and the Frame shows this page, and this is
 * re-checked on load and after each navigation. Each action handler ignores calls whose sender
 * button is disabled, so shortcuts obey the busy state too.
 */
using Microsoft.Win32;
using MaterialDesignThemes.Wpf;

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;

using ChipDriver;
using ChipProgramming;
using PrileNia.Resources;


namespace PrileNia
{

    public partial class SPIEEPROMIDPage : Page
    {
        /// <summary>
        /// Set on each Loaded and used only to attach or detach the window-level key handler; while
        /// it is null, shortcut registration does nothing.
        /// </summary>
        Window? mainWindow;
        /// <summary>
        /// Found by walking up the visual tree; if the page is not inside a Frame, no navigation or
        /// workflow events are subscribed.
        /// </summary>
        Frame? parentFrame;

        public SPIEEPROMIDPage()
        {
            InitializeComponent();
            // Subscribing in Loaded and removing in Unloaded keeps the handlers paired if the page
            // leaves and re-enters the tree.
            Loaded += WindowLoaded;
            Unloaded += OnUnloaded;
        }

        // ---------------------------------------------------------- //
        // ------------------------ 页面激活处理 ---------------------- //
        void OnUnloaded(object? sender, RoutedEventArgs e)
        {
            // Mirrors the condition in WindowLoaded, so only handlers that were actually added get
            // removed; the workflow events are reached through the type, not this page, so they
            // would otherwise keep calling into an unloaded page.
            if (parentFrame != null)
            {
                parentFrame.Navigated -= OnNavigated;
                IIdPageWorkflow.AutoRunChanged -= UpdateState;
                IIdPageWorkflow.AutoVerifyChanged -= UpdateAutoVerifyState;
            }
            // 取消应用级快捷键监听
            UnregisterGlobalShortcuts();
        }

        // 只负责“注册/清理”，不再负责判断是否激活
        void WindowLoaded(object? sender, RoutedEventArgs e)
        {
            mainWindow = Window.GetWindow(this);

            // 监听 Frame 导航，用于感知“页面切换”
            parentFrame = FindParent<Frame>(this);
            if (parentFrame != null)
            {
                parentFrame.Navigated += OnNavigated;
                IIdPageWorkflow.AutoRunChanged += UpdateState;
                IIdPageWorkflow.AutoVerifyChanged += UpdateAutoVerifyState;
                // Applies the current run state on load so a run in progress keeps controls disabled.
                UpdateAutoVerifyState(false);
                // Stop being false means a run is in progress, which is passed as busy=true. This
                // call comes after the auto-verify reset because both methods set the same
                // controls, so the run state is the one that takes effect.
                UpdateState(!BurnPara.Instance.Stop);
            }

            // 初始化当前状态
            UpdateActivationState();
        }

        // 页面切换回调：重新评估当前页是否激活
        void OnNavigated(object? sender, NavigationEventArgs e)
        {
            UpdateActivationState();
        }

        /// <summary>
        /// Sets the same seven controls to one shared enabled value: busy disables all of them and
        /// not busy enables all of them.
        /// </summary>
        void UpdateState(bool busy)
        {
            // 1. 禁用/允许 页面上所有交互控件
            if (busy)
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
        /// Changes the same controls as UpdateState and also swaps the one-key button's label
        /// between its busy text and its normal text.
        /// </summary>
        void UpdateAutoVerifyState(bool busy)
        {
            if (busy)
            {
                filegrid.IsEnabled = false;
                option_cfg.IsEnabled = false;
                write.IsEnabled = false;
                verify.IsEnabled = false;
                read.IsEnabled = false;
                lock_btn.IsEnabled = false;
                check_chip.IsEnabled = false;

                otp_go.Content = "一键(忙)";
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

                otp_go.Content = "一键";
            }
        }

        // 根据 Window 是否处于前台（IsActive）以及当前 Frame.Content 是否是本页
        // 来决定是否需要启用/禁用快捷键
        void UpdateActivationState()
        {
            if (mainWindow == null)
                return;

            // All three conditions must hold: the page is visible, the main window has focus, and
            // the Frame's current content is this instance.
            var isActive = IsVisible && mainWindow.IsActive &&
                            (parentFrame != null && parentFrame.Content == this);
            if (isActive)
            {
                // Removing before adding keeps a single handler attached. A new delegate for the
                // same method and target compares equal, so RemoveHandler finds the one added
                // earlier.
                UnregisterGlobalShortcuts();
                RegisterGlobalShortcuts();
            }
            else
            {
                UnregisterGlobalShortcuts();
            }
        }

        // ---------------------------------------------------------- //
        // ----------------------- 应用级快捷键逻辑 ------------------ //
        void MainWindow_KeyDown(object? sender, KeyEventArgs e)
        {
            // F2 writes, F3 verifies, F4 reads, F7 queries lock status and F8 locks. Each handler
            // receives the matching button as sender, so a disabled button blocks its shortcut.
            if (e.Key == Key.F2)
            {
                Write_Click(write, new RoutedEventArgs());
            }
            else if (e.Key == Key.F3)
            {
                Verify_Click(verify, new RoutedEventArgs());
            }
            else if (e.Key == Key.F4)
            {
                LearnButton(read, new RoutedEventArgs());
            }
            else if (e.Key == Key.F7)
            {
                OneCode_Click(check_chip, new RoutedEventArgs());
            }
            else if (e.Key == Key.F8)
            {
                Lock_Click(lock_btn, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Climbs one visual parent per call and returns the first ancestor of type T, or null once
        /// the root is passed.
        /// </summary>
        static T? FindParent<T>(DependencyObject? child) where T : DependencyObject
        {
            var parentObject = VisualTreeHelper.GetParent(child);

            if (parentObject == null)
                return null;

            if (parentObject is T parent)
            {
                return parent;
            }

            return FindParent<T>(parentObject);
        }

        void RegisterGlobalShortcuts()
        {
            if (mainWindow != null)
            {
                // handledEventsToo lets the F-keys fire even when a focused control inside the
                // window has already marked the key event handled.
                mainWindow.AddHandler(KeyDownEvent, new KeyEventHandler(MainWindow_KeyDown),
                    handledEventsToo: true);
            }
        }

        // 取消监听应用级快捷键
        void UnregisterGlobalShortcuts()
        {
            if (mainWindow != null)
            {
                mainWindow.RemoveHandler(KeyDownEvent, new KeyEventHandler(MainWindow_KeyDown));
            }
        }

        /// <summary>
        /// Works as a toggle: while a run is active it only asks for a stop by setting Stop.
        /// Otherwise it starts Auto only after the device and chip check passes and the auto-lock
        /// warning is confirmed.
        /// </summary>
        async void AutoButton(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && !button.IsEnabled)
                return;

            if (!BurnPara.Instance.Stop)
            {
                BurnPara.Instance.Stop = true;
            }
            else
            {
                // Invoking the async lambda on the dispatcher returns its Task<bool>, which is
                // then awaited for the check result.
                var colorResult = await Dispatcher.Invoke(async () => await ChipProgrammer.CheckDeviceAndChipAsync());

                if (colorResult)
                {
                    var colorResult2 = await IIdPageWorkflow.ConfirmAutoLockWarningAsync();
                    if (colorResult2)
                    {
                        await IIdPageWorkflow.Auto();
                    }
                }
            }
        }

        async void Write_Click(object sender, RoutedEventArgs e)
        {
            // Checks the button's enabled state here because keyboard shortcuts call this method
            // directly, bypassing the disabled button.
            if (sender is Button button && !button.IsEnabled)
                return;

            await IIdPageWorkflow.WriteAsync();
        }

        async void Verify_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && !button.IsEnabled)
                return;

            await IIdPageWorkflow.VerifyAsync();
        }

        async void LearnButton(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && !button.IsEnabled)
                return;

            await IIdPageWorkflow.ReadAsync();
        }

        async void OneCode_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && !button.IsEnabled)
                return;

            await IIdPageWorkflow.LockStatusAsync();
        }

        async void Lock_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && !button.IsEnabled)
                return;

            // Locking goes ahead only when the warning dialog is confirmed; declining does
            // nothing.
            if (await IIdPageWorkflow.ConfirmLockWarningAsync())
                await IIdPageWorkflow.LockAsync();
        }

        private void SelectButton(object sender, RoutedEventArgs e)
        {
            // Cancelling the dialog leaves the stored path unchanged. Only a confirmed selection
            // overwrites IDPageFilePath.
            var openFileDialog = new OpenFileDialog();

            // 如果有历史记录属性，设置默认显示目录
            if (!string.IsNullOrEmpty(UIInfo.Instance.IDPageFilePath))
            {
                // 获取上次文件所在的文件夹路径
                openFileDialog.InitialDirectory = System.IO.Path.GetDirectoryName(UIInfo.Instance.IDPageFilePath);
            }

            // 设置文件过滤器，只显示 bin 文件
            openFileDialog.Filter = "固件文件 (*.bin)|*.bin|所有文件 (*.*)|*.*";

            // Restores the process working directory after the dialog closes, so browsing does not
            // change relative paths elsewhere.
            openFileDialog.RestoreDirectory = true;

            // 打开文件对话框
            if (openFileDialog.ShowDialog() == true)
            {
                // 获取选择的文件路径
                string selectedFilePath = openFileDialog.FileName;

                // 将文件路径保存到属性中
                UIInfo.Instance.IDPageFilePath = selectedFilePath;
            }
        }

        /// <summary>
        /// Runs only when the lock box is checked; if the user declines the lock warning, the box
        /// is unchecked again, so it stays checked only after confirmation.
        /// </summary>
        async void ReadOptConfig_Click(object sender, RoutedEventArgs e)
        {
            if (lock_ckb.IsChecked == true)
            {
                var msgResult = await IIdPageWorkflow.ConfirmLockWarningAsync();

                if (!msgResult)
                {
                    lock_ckb.IsChecked = false;
                }
            }
        }
    }
}

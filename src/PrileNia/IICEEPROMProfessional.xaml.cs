/*
 * Drives a programming page whose write, verify and auto buttons, and the F2, F3 and F6 hotkeys,
 * start BurnWorkflow runs. A press made while BurnPara.Instance.Stop is false only sets Stop to
 * true and starts nothing. Button enabling and icons follow the shared BurnPara.Instance state
 * through its property-change notifications. Global busy and idle messages lock and unlock the
 * pre-process, post-process and parameter controls. Hotkeys come from a KeyDown handler on the
 * whole window, which is attached only while this page is the visible, active frame content. That
 * check is repeated on load and on every frame navigation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Diagnostics;
using PrileNia.Resources;
using PrileNia.MyControl;
using System.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using MaterialDesignThemes.Wpf;
using BinaryBurnVerification;
using OtpBurnerApp;
using ChipProgramming;

namespace PrileNia
{
    /// <summary>
    /// IICEEPROMProfessional.xaml 的交互逻辑
    /// </summary>
    public partial class IICEEPROMProfessional : Page
    {
        private Window? m_MainWindow;
        private Frame? m_MainFrame;
        private Button[] BtnArray;
        private PackIcon[] PackIconArray;
        /// <summary>
        /// Holds the icon kinds the XAML first gave each icon, so they can be restored after a
        /// step's icon is swapped to Refresh.
        /// </summary>
        private PackIconKind[] PackIconKindArray;

        public IICEEPROMProfessional()
        {
            InitializeComponent();
            // The three arrays share one order (write, verify, auto). The last index is always the
            // auto button, which the Process handler relies on.
            this.BtnArray = [this.write, this.verify, this.auto];
            this.PackIconArray = [this.write_icon, this.verify_icon, this.auto_icon];
            this.InitPackIconKindArray();
            Loaded += OnPageLoaded;
            Unloaded += OnPageUnloaded;
            BurnPara.Instance.PropertyChanged += OnBurnParaChanged;
            App.GlobalMessageReceived += OnGlobalMessage;
        }
        private void InitPackIconKindArray()
        {
            // Takes its snapshot right after InitializeComponent, before any handler has changed
            // an icon, so it records the designed kinds.
            this.PackIconKindArray = new PackIconKind[this.PackIconArray.Length];
            for (int i = 0; i < this.PackIconArray.Length; i++)
            {
                this.PackIconKindArray[i] = this.PackIconArray[i].Kind;
            }
        }
        private void OnGlobalMessage(object? sender, string e)
        {
            // Invoke runs the changes on the page's UI thread, as WPF controls require, and blocks
            // the raiser until they are done. Messages other than the two busy commands are
            // ignored.
            this.Dispatcher.Invoke(() =>
            {
                if (e == GlobalCommands.usb_start_busy)
                {
                    //工作中
                    this.preprocess.IsEnabled = false;
                    this.postprocess.IsEnabled = false;
                    this.para_area.IsEnabled = false;
                }
                else if (e == GlobalCommands.usb_stop_busy)
                {
                    //完成工作
                    this.preprocess.IsEnabled = true;
                    this.postprocess.IsEnabled = true;
                    this.para_area.IsEnabled = true;
                }
            });
        }

        private void OnBurnParaChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Process")
            {
                // 专业烧录 单按钮流程 模式
                // 流程运行中，需要单独使能指定按钮
                if (BurnPara.Instance.Process > 0)
                {
                    for (int i = 0; i < this.BtnArray.Length; i++)
                    {
                        // Button i is enabled only when Process equals i + 2. For example, Process
                        // 2 enables write, 3 enables verify and 4 enables auto, and each gets a
                        // Refresh icon. Process 1 leaves every step button disabled.
                        if (BurnPara.Instance.Process - 1 == i + 1)
                        {
                            this.BtnArray[i].IsEnabled = true;
                            this.PackIconArray[i].Kind = PackIconKind.Refresh;
                        }
                        else
                        {
                            this.BtnArray[i].IsEnabled = false;
                            this.PackIconArray[i].Kind = this.PackIconKindArray[i];
                        }
                    }
                }
                else
                {
                    //流程未运行

                    //专业烧录 一键流程 模式
                    if (BurnPara.Instance.ProcessAuto == true)
                    {
                        //一键流程启用，则关闭三个流程按钮的使能信号
                        foreach (var btn in this.BtnArray)
                        {
                            btn.IsEnabled = false;
                        }
                    }
                    else
                    {
                        //一键流程未使能，则打开三个流程按钮的使能信号
                        foreach (var btn in this.BtnArray)
                        {
                            btn.IsEnabled = true;
                        }
                    }

                    //因流程未运行，则恢复所有的按钮的图标模式
                    for (int i = 0; i < this.PackIconArray.Length; i++)
                    {
                        this.PackIconArray[i].Kind = this.PackIconKindArray[i];
                    }
                }
                // 专业烧录 一键流程模式
                //一键模式下，使能一键流程按钮
                if (BurnPara.Instance.ProcessAuto == true)
                {
                    this.auto.IsEnabled = true;
                    this.PackIconArray[this.PackIconArray.Length - 1].Kind = PackIconKind.Refresh;
                }
                else
                {
                    //当前工序不是0的时候，关闭一键使能按钮。
                    if (BurnPara.Instance.Process > 0)
                    {
                        this.auto.IsEnabled = false;
                    }
                    else
                    {
                        this.auto.IsEnabled = true;
                    }
                    this.PackIconArray[this.PackIconArray.Length - 1].Kind = this.PackIconKindArray[this.PackIconKindArray.Length - 1];
                }
            }
        }
        private void OnPageLoaded(object sender, RoutedEventArgs e)
        {
            this.m_MainWindow = Window.GetWindow(this);
            // Keeps the hosting Frame so that navigations can re-check whether this page still
            // owns the window hotkeys.
            this.m_MainFrame = FindParent<Frame>(this);
            if (this.m_MainFrame != null)
            {
                this.m_MainFrame.Navigated += OnFrameNavigated;
            }

            UpdateHandlerRegistration();
        }
        private void OnPageUnloaded(object sender, RoutedEventArgs e)
        {
            if (this.m_MainFrame != null)
            {
                this.m_MainFrame.Navigated -= OnFrameNavigated;
            }
            RemoveWindowKeyHandler();
        }
        /// <summary>
        /// Climbs VisualTreeHelper.GetParent recursively and returns the nearest ancestor of type
        /// T. It never returns the child itself, and it returns null when the root is reached
        /// without a match.
        /// </summary>
        private T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject? parent = VisualTreeHelper.GetParent(child);

            if (parent == null)
                return null;

            if (parent is T typedParent)
                return typedParent;

            // 递归向上查找
            return FindParent<T>(parent);
        }
        // Frame.Navigated 事件处理
        private void OnFrameNavigated(object? sender, NavigationEventArgs e)
        {
            UpdateHandlerRegistration();
        }
        private void UpdateHandlerRegistration()
        {
            if (this.m_MainWindow == null)
                return;

            // All three must hold. The Frame test matters because a page that has been navigated
            // away from may not yet have been unloaded.
            bool shouldHandle = this.IsVisible
                && this.m_MainWindow.IsActive
                && this.m_MainFrame?.Content == this;

            if (shouldHandle)
            {
                // Removing first keeps re-evaluations from stacking duplicate handlers.
                // RemoveHandler matches a fresh delegate because delegates compare by target and
                // method.
                RemoveWindowKeyHandler();
                AddWindowKeyHandler();
            }
            else
            {
                RemoveWindowKeyHandler();
            }
        }
        private void AddWindowKeyHandler()
        {
            if (this.m_MainWindow != null)
            {
                // Passing true for handledEventsToo lets the hotkeys fire even after a focused
                // control, such as a text box, has already marked the key as handled.
                this.m_MainWindow.AddHandler(
                    UIElement.KeyDownEvent,
                    new KeyEventHandler(OnWindowKeyDown),
                    true
                );
            }
        }
        private void RemoveWindowKeyHandler()
        {
            if (this.m_MainWindow != null)
            {
                this.m_MainWindow.RemoveHandler(
                    UIElement.KeyDownEvent,
                    new KeyEventHandler(OnWindowKeyDown)
                );
            }
        }
        private void OnWindowKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.Key == Key.F2)
            {
                // The handlers are called with the real button as sender, so their IsEnabled check
                // blocks a hotkey exactly as it would block a click.
                write_Click(this.write, new RoutedEventArgs());
            }
            else if (e.Key == Key.F3)
            {
                verify_Click(this.verify, new RoutedEventArgs());
            }
            else if (e.Key == Key.F6)
            {
                speedTestBtn_Click(this.auto, new RoutedEventArgs());
            }
        }
        private void reg_reset_Click(object sender, RoutedEventArgs e)
        {
            // Resets both addresses and both write-protect flags in the shared parameters, then
            // resets the write-protect register display.
            BurnPara.Instance.FileBaseAddrStr = "0x0000";
            BurnPara.Instance.ChipBaseAddrStr = "0x0000";
            BurnPara.Instance.IsEnableWP = false;
            BurnPara.Instance.IsEnableRemoveWP = false;
            UIInfo.Instance.IICEEPROMWPRegShowReset();
        }

        private async void write_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                if (btn.IsEnabled == false)
                {
                    return;
                }
            }
            // A false Stop makes this press a stop request. A new write starts only when Stop is
            // already true.
            if (BurnPara.Instance.Stop == false)
            {
                BurnPara.Instance.Stop = true;
                return;
            }
            await BurnWorkflow.WriteAsync(true);
        }

        private async void verify_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                if (btn.IsEnabled == false)
                {
                    return;
                }
            }
            if (BurnPara.Instance.Stop == false)
            {
                BurnPara.Instance.Stop = true;
                return;
            }
            await BurnWorkflow.VerifyAsync(true);
        }

        private async void speedTestBtn_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn)
            {
                if (btn.IsEnabled == false)
                {
                    return;
                }
            }
            if (BurnPara.Instance.Stop == false)
            {
                BurnPara.Instance.Stop = true;
                return;
            }
            // The async lambda makes Invoke return a Task<bool>, so the device and chip check
            // starts on the UI thread and its result is awaited here.
            bool canWorking = await this.Dispatcher.Invoke(async () => await ChipProgrammer.CheckDeviceAndChipAsync());
            if (canWorking)
            {
                // Short-circuiting means the lock warning is shown only when auto-add is enabled.
                // The run goes ahead if the feature is off, or if it is on and the warning returns
                // true.
                bool result = !OtpBurner.IsAutoAddToNormEnabled()
                    || (OtpBurner.IsAutoAddToNormEnabled() && await OtpBurner.ShowAutoLockWarningAsync());
                if (result == false)
                {
                    return;
                }
                await BurnWorkflow.RunAutoProcessAsync(true);
            }
        }
        private async void preprocess_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the step buttons, this handler has no IsEnabled or Stop check. It relies on
            // the busy messages disabling the button.
            await BurnWorkflow.RemoveProtectionAsync(true);
        }
        private async void postprocess_Click(object sender, RoutedEventArgs e)
        {
            await BurnWorkflow.BurnGlbProcess(true);
        }
        private async void readreg_Click(object sender, RoutedEventArgs e)
        {
            var (success, value) = await BurnWorkflow.ReadChipSerialAsync();
            if (success)
            {
                // On failure the box keeps its previous text, so a stale value can remain visible.
                readvalue.Text = value;
            }
        }
    }
}

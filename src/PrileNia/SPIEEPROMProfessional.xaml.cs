/*
 * Code-behind for the SPI EEPROM programming page: it starts or stops write, verify and automatic
 * runs through BurnWorkflow and keeps the three action buttons in step with the shared BurnPara
 * state. BurnPara.Process changes decide which single button stays enabled and shows a Stop icon,
 * and the XAML icons are restored afterwards. Global USB busy messages lock the pre-process,
 * post-process and parameter areas. F2, F3 and F6 are caught on the parent window only while this
 * page is the visible content of its frame in the active window, and they reuse the click
 * handlers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using System.Windows.Navigation;
using System.Windows.Threading;
using PrileNia.Resources;
using System.Diagnostics;
using MaterialDesignThemes.Wpf;
using BinaryBurnVerification;
using OtpBurnerApp;
using ChipProgramming;


namespace PrileNia
{
    /// <summary>
    /// SPIEEPROMProfessional.xaml 的交互逻辑
    /// </summary>
    public partial class SPIEEPROMProfessional : Page
    {
        /// <summary>
        /// Set on Loaded; until then it is null and the key-subscription helpers do nothing.
        /// </summary>
        private Window? _parentWindow;
        private Frame? _parentFrame;

        // 按钮样式控制数组

        private Button[] _buttons;
        /// <summary>
        /// The same order as _buttons, so an index picks a button and its icon; the last entry must
        /// be the auto icon.
        /// </summary>
        private PackIcon[] _icons;
        private PackIconKind[] _defaultIconKinds;

        public SPIEEPROMProfessional()
        {
            InitializeComponent();

            // These arrays must be filled before InitializeDefaultIconKinds, which copies the icon
            // kinds set in the XAML.
            _buttons = new Button[] { write, verify, auto };
            _icons = new PackIcon[] { this.write_icon, this.verify_icon, this.auto_icon };
            InitializeDefaultIconKinds();

            this.Loaded += SPIEEPROMProfessional_Loaded;
            this.Unloaded += SPIEEPROMProfessional_Unloaded; 
            // 订阅进度变化事件
            BurnPara.Instance.PropertyChanged += BurnParaInstance_PropertyChanged;
            App.GlobalMessageReceived += SPIEEPROMProfessional_GlobalMessageReceived; ;
        }

        /// <summary>
        /// Saves each icon's starting Kind so it can be put back after a Stop icon has been shown.
        /// </summary>
        private void InitializeDefaultIconKinds()
        {
            _defaultIconKinds = new PackIconKind[_icons.Length];
            for (int i = 0; i < _icons.Length; i++)
            {
                _defaultIconKinds[i] = _icons[i].Kind;
            }
        }

        private void SPIEEPROMProfessional_GlobalMessageReceived(object sender, string msg)
        {
            // Invoke runs the body on the page's dispatcher thread, so the controls are changed
            // safely whichever thread raises the message.
            this.Dispatcher.Invoke(new Action(() =>
            {
                if (msg == GlobalCommands.usb_start_busy)
                {
                    this.preprocess.IsEnabled = false;
                    this.postprocess.IsEnabled = false;
                    this.para_area.IsEnabled = false;
                }
                else if (msg == GlobalCommands.usb_stop_busy)
                {
                    this.preprocess.IsEnabled = true;
                    this.postprocess.IsEnabled = true;
                    this.para_area.IsEnabled = true;
                }
            }));
        }

        private void BurnParaInstance_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(BurnPara.Process))
            {
                // Process maps to a button by Process - 2: 2 is write, 3 is verify, 4 is auto. At
                // 1, no index matches, so all three buttons are disabled.
                if (BurnPara.Instance.Process > 0)
                {
                    for (int i = 0; i < _buttons.Length; i++)
                    {
                        if (BurnPara.Instance.Process - 1 == i + 1)
                        {
                            // Only the running step stays clickable, and its Stop icon lets a
                            // second click cancel it.
                            _buttons[i].IsEnabled = true;
                            _icons[i].Kind = PackIconKind.Stop;
                        }
                        else
                        {
                            _buttons[i].IsEnabled = false;
                            _icons[i].Kind = _defaultIconKinds[i];
                        }
                    }
                }
                else
                {
                    // With no step running, an automatic run still disables every button; the auto
                    // button is enabled again below.
                    if (BurnPara.Instance.ProcessAuto)
                    {
                        foreach (var button in _buttons)
                        {
                            button.IsEnabled = false;
                        }
                    }
                    else
                    {
                        foreach (var button in _buttons)
                        {
                            button.IsEnabled = true;
                        }
                    }
                    for (int i = 0; i < _icons.Length; i++)
                    {
                        _icons[i].Kind = _defaultIconKinds[i];
                    }
                }

                // This overrides the loop for the auto button, so it stays enabled with a Stop
                // icon during an automatic run.
                if (BurnPara.Instance.ProcessAuto)
                {
                    this.auto.IsEnabled = true;
                    this._icons[this._icons.Length -1].Kind = PackIconKind.Stop;
                }
                else
                {
                    if (BurnPara.Instance.Process > 0)
                    {
                        this.auto.IsEnabled = false;
                    }
                    else
                    {
                        this.auto.IsEnabled = true;
                    }
                    this._icons[this._icons.Length - 1].Kind = _defaultIconKinds[_icons.Length - 1];
                }
            }
        }

        // 窗口和Frame引用
        private void SPIEEPROMProfessional_Loaded(object sender, RoutedEventArgs e)
        {
            _parentWindow = Window.GetWindow(this);
            // Null when the page is not hosted in a Frame; CheckPageVisibility then treats the
            // page as hidden.
            _parentFrame = FindParent<Frame>(this);
            if (_parentFrame != null)
            {
                _parentFrame.Navigated += ParentFrame_Navigated;
            }
            // Loaded can come after navigation has finished, so visibility is checked once here as
            // well.
            CheckPageVisibility();
        }

        private void SPIEEPROMProfessional_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_parentFrame != null)
            {
                _parentFrame.Navigated -= ParentFrame_Navigated;
            }
            // 页面卸载时确保取消订阅
            UnsubscribeKeyEvent();
        }

        // 查找父Frame的辅助方法
        private T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            // Walks up the visual tree one parent at a time and returns the nearest ancestor of
            // type T, or null at the root.
            var parent = VisualTreeHelper.GetParent(child);
            if (parent == null) return null;

            if (parent is T typedParent)
                return typedParent;
            return FindParent<T>(parent);
        }

        // Frame导航事件处理
        private void ParentFrame_Navigated(object sender, NavigationEventArgs e)
        {
            CheckPageVisibility();
        }

        // 检查页面是否可见
        private void CheckPageVisibility()
        {
            if (_parentWindow == null) return;

            // Shortcuts are active only if the page is shown, the window has focus and the frame's
            // current content is this page.
            if (this.IsVisible &&
                _parentWindow.IsActive &&
                (_parentFrame?.Content == this))
            {
                // Removing the handler first keeps repeated checks from registering the same
                // handler twice.
                UnsubscribeKeyEvent();
                SubscribeKeyEvent();
            }
            else
            {
                UnsubscribeKeyEvent();
            }
        }

        // 订阅按键事件
        private void SubscribeKeyEvent()
        {
            // With handledEventsToo set to true, the handler runs even after a focused control has
            // marked the key event as handled.
            _parentWindow?.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(ParentWindow_RawKeyDown), true);
        }

        // 取消订阅按键事件
        private void UnsubscribeKeyEvent()
        {
            // A new delegate to the same method on the same instance compares equal, so this
            // removes the handler added above.
            _parentWindow?.RemoveHandler(UIElement.KeyDownEvent, new KeyEventHandler(ParentWindow_RawKeyDown));
        }

        // 添加按键事件处理方法
        private void ParentWindow_RawKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F2)
            {
                // The real button is passed as sender, so a shortcut is ignored while that button
                // is disabled.
                write_Click(this.write, new RoutedEventArgs());
            }
            else if (e.Key == Key.F3)
            {
                verify_Click(this.verify, new RoutedEventArgs());
            }
            else if (e.Key == Key.F6)
            {
                auto_Click(this.auto, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Puts the file and chip base addresses back to "0" and clears both write-protect options
        /// and the BP0–BP3 selections.
        /// </summary>
        private void ResetBtn_Click(object sender, RoutedEventArgs e)
        {
            BurnPara.Instance.FileBaseAddrStr = "0";
            BurnPara.Instance.ChipBaseAddrStr = "0";
            BurnPara.Instance.IsEnableWP = false;
            BurnPara.Instance.IsEnableRemoveWP = false;
            UIInfo.Instance.IsSPIEEPROMSelBP0 = false;
            UIInfo.Instance.IsSPIEEPROMSelBP1 = false;
            UIInfo.Instance.IsSPIEEPROMSelBP2 = false;
            UIInfo.Instance.IsSPIEEPROMSelBP3 = false;
        }

        private async void write_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null)
            {
                if (!btn.IsEnabled)
                    return;
            }
            // One button both starts and stops: while a run is active (Stop is false), a click
            // only requests a stop.
            if (!BurnPara.Instance.Stop)
            {
                BurnPara.Instance.Stop = true;
            }
            else
            {
                await BurnWorkflow.WriteAsync(true);
            }
        }

        private async void verify_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null)
            {
                if (!btn.IsEnabled)
                    return;
            }
            if (!BurnPara.Instance.Stop)
            {
                BurnPara.Instance.Stop = true;
            }
            else
            {
                await BurnWorkflow.VerifyAsync(true);
            }
        }

        private async void auto_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null)
            {
                if (!btn.IsEnabled)
                    return;
            }
            if (!BurnPara.Instance.Stop)
            {
                BurnPara.Instance.Stop = true;
            }
            else
            {
                // Invoke on an async lambda returns its Task, which is awaited; the run is dropped
                // unless the device and chip check passes.
                bool isActivated = await Dispatcher.Invoke(async () => await ChipProgrammer.CheckDeviceAndChipAsync());
                if (!isActivated)
                    return;
                // Without auto-add, the run goes ahead; with it, the lock warning must return true
                // first.
                bool canProceed = !OtpBurner.IsAutoAddToNormEnabled()
                    || (OtpBurner.IsAutoAddToNormEnabled() && await OtpBurner.ShowAutoLockWarningAsync());
                if (!canProceed)
                    return;
                await BurnWorkflow.RunAutoProcessAsync(true);
            }
        }

        /// <summary>
        /// No enabled check is made here; the button is kept from clicking by the USB-busy message
        /// handler.
        /// </summary>
        private async void PreBtn_Click(object sender, RoutedEventArgs e)
        {
            await BurnWorkflow.RemoveProtectionAsync(true);
        }

        private async void PostBtn_Click(object sender, RoutedEventArgs e)
        {
            await BurnWorkflow.BurnGlbProcess(true);
        }
    }
}

/*
 * The page drives six chip operations (erase, write, verify, read, blank check and auto) from its
 * buttons or from the F1–F6 keys, through the shared BurnPara singleton and the Verifier,
 * ChipProgrammer and OtpBurner calls. Each handler either asks a running job to stop by setting
 * BurnPara's Stop flag, or starts its own operation when Stop is already true. Changes to
 * BurnPara's Process and ProcessAuto are mirrored into the buttons: the running operation keeps
 * its button enabled and shows a spinner, and the other buttons are disabled. A window-level key
 * handler is attached only while this page is visible, its window is active and its parent frame
 * shows it; Loaded, Unloaded and frame navigation re-check this.
 */
using MaterialDesignThemes.Wpf;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;

namespace PrileNia
{
    /// <summary>
    /// HomeNormal.xaml 的交互逻辑
    /// </summary>
    public partial class HomeNormal : Page
    {
        private Window _window;
        private Frame? _parentFrame;

        /// <summary>
        /// buttons and icons are parallel arrays. Index i in both belongs to the same operation,
        /// and Process values 1 to 6 select index Process - 1.
        /// </summary>
        private Button[] buttons;
        private PackIcon[] icons;
        /// <summary>
        /// Holds each icon's Kind as captured at construction, so that a spinner can be turned back
        /// into the icon it replaced.
        /// </summary>
        private PackIconKind[] iconsType;

        public HomeNormal()
        {
            InitializeComponent();
            // This order sets the index mapping used by Process, and auto must stay last because
            // the auto-specific code reads the final element.
            buttons = [erase, write, verify, read, check_blank, auto];
            icons = [erase_icon, write_icon, verify_icon, read_icon, blank_icon, auto_icon];
            // Must run after icons is filled and before any spinner is applied, since it snapshots
            // the icons' current kinds.
            SetIconType();
            Loaded += HomeNormal_Loaded;
            Unloaded += HomeNormal_Unloaded;

            PrileNia.Resources.BurnPara.Instance.PropertyChanged += Instance_PropertyChanged;

        }

        void SetIconType()
        {
            iconsType = new PackIconKind[icons.Length];
            for (int i = 0; i < icons.Length; i++)
            {
                iconsType[i] = icons[i].Kind;
            }
        }

        /// <summary>
        /// Only Process changes are acted on. The loop or the idle branch sets every button and
        /// icon, and the final block then overrides the auto button, so the auto button's state
        /// always comes from that last block.
        /// </summary>
        void Instance_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PrileNia.Resources.BurnPara.Process))
            {
                if (PrileNia.Resources.BurnPara.Instance.Process > 0)
                {
                    for (int i = 0; i < buttons.Length; i++)
                    {
                        // Process = 3 keeps index 2 (verify) enabled with a spinner, while erase,
                        // write, read, blank check and auto are disabled and get their original
                        // icons back.
                        if ((PrileNia.Resources.BurnPara.Instance.Process - 1) == i)
                        {
                            buttons[i].IsEnabled = true;
                            icons[i].Kind = PackIconKind.LoadingSpinner;
                        }
                        else
                        {
                            buttons[i].IsEnabled = false;
                            icons[i].Kind = iconsType[i];
                        }
                    }
                }
                else
                {
                    // When no single step is running, auto mode locks every button and normal idle
                    // unlocks them all; the auto button is handled separately below.
                    if (PrileNia.Resources.BurnPara.Instance.ProcessAuto)
                    {
                        foreach (var button in buttons)
                        {
                            button.IsEnabled = false;
                        }
                    }
                    else
                    {
                        foreach (var button in buttons)
                        {
                            button.IsEnabled = true;
                        }
                    }
                    for (int i = 0; i < icons.Length; i++)
                    {
                        icons[i].Kind = iconsType[i];
                    }
                }

                // During auto, the auto button stays enabled so it can be clicked to stop, and it
                // shows a spinner. Otherwise it is disabled while any single step runs, including
                // Process = 6, which the loop had just enabled.
                if (PrileNia.Resources.BurnPara.Instance.ProcessAuto)
                {
                    auto.IsEnabled = true;
                    icons[icons.Length - 1].Kind = PackIconKind.LoadingSpinner;
                }
                else
                {
                    if (PrileNia.Resources.BurnPara.Instance.Process > 0)
                    {
                        auto.IsEnabled = false;
                    }
                    else
                    {
                        auto.IsEnabled = true;
                    }
                    icons[icons.Length - 1].Kind = iconsType[iconsType.Length - 1];
                }
            }
        }
        void HomeNormal_Loaded(object sender, RoutedEventArgs e)
        {
            // The host window and parent frame are looked up here rather than in the constructor,
            // because the page only sits in a window's visual tree once it is loaded.
            _window = Window.GetWindow(this);
            _parentFrame = FindParent<Frame>(this);
            if (_parentFrame != null)
            {
                _parentFrame.Navigated += OnFrameNavigated;
            }
            UpdateKeyBinding();
        }

        void HomeNormal_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_parentFrame != null)
            {
                _parentFrame.Navigated -= OnFrameNavigated;
            }
            // Removing the handler on unload keeps the window from calling into a page that has
            // left the frame.
            UnhookKeyHandler();
        }

        void OnFrameNavigated(object sender, NavigationEventArgs e)
        {
            UpdateKeyBinding();
        }
        void UpdateKeyBinding()
        {
            if (_window == null)
            {
                return;
            }

            // All four conditions must hold for the F-keys to act on this page; failing any one of
            // them removes the handler.
            if (IsVisible && _window.IsActive && _parentFrame != null && _parentFrame.Content == this)
            {
                // Removing before adding keeps repeated calls from Loaded and from each navigation
                // from stacking up duplicate handlers. RemoveHandler matches a new delegate for
                // the same method and target.
                UnhookKeyHandler();
                HookKeyHandler();
            }
            else
            {
                UnhookKeyHandler();
            }
        }

        void HookKeyHandler()
        {
            if (_window != null)
            {
                // Passing true for handledEventsToo makes the F-keys reach this page even when a
                // focused control has already marked the key event handled.
                _window.AddHandler(KeyDownEvent, new KeyEventHandler(Window_KeyDown), true);
            }
        }

        void UnhookKeyHandler()
        {
            if (_window != null)
            {
                _window.RemoveHandler(KeyDownEvent, new KeyEventHandler(Window_KeyDown));
            }
        }

        /// <summary>
        /// Climbs the visual tree one parent at a time and returns the nearest ancestor of type T,
        /// or null at the root. The search starts at the parent, so obj itself never matches.
        /// </summary>
        T? FindParent<T>(DependencyObject obj) where T : DependencyObject
        {
            DependencyObject? parent = VisualTreeHelper.GetParent(obj);
            if (parent == null)
            {
                return null;
            }
            if (parent is T matched)
            {
                return matched;
            }
            return FindParent<T>(parent);
        }

        /// <summary>
        /// Each key passes the matching button as sender, so the IsEnabled guard in the handlers
        /// blocks keys for disabled buttons just as it blocks clicks.
        /// </summary>
        void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F1)
            {
                erase_Click(erase, new RoutedEventArgs());
            }
            else if (e.Key == Key.F2)
            {
                write_Click(write, new RoutedEventArgs());
            }
            else if (e.Key == Key.F3)
            {
                verify_Click(verify, new RoutedEventArgs());
            }
            else if (e.Key == Key.F4)
            {
                read_Click(read, new RoutedEventArgs());
            }
            else if (e.Key == Key.F5)
            {
                check_blank_Click(check_blank, new RoutedEventArgs());
            }
            else if (e.Key == Key.F6)
            {
                auto_Click(auto, new RoutedEventArgs());
            }
        }

        /// <summary>
        /// Writes size random bytes from 0 to 255 into the start of array, because Next's upper
        /// bound is exclusive. size must not be larger than array.Length.
        /// </summary>
        public void FillRandomNumbers(ref byte[] array, int size)
        {
            Random random = new Random();

            for (int i = 0; i < size; i++)
            {
                array[i] = (byte)random.Next(0, 256);
            }
        }

        /// <summary>
        /// Stop set to false means a job is running, so this click only requests a stop. With Stop
        /// true, the erase starts and its result is discarded.
        /// </summary>
        private async void erase_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                if (!button.IsEnabled)
                {
                    return;
                }
            }
            if (!PrileNia.Resources.BurnPara.Instance.Stop)
            {
                PrileNia.Resources.BurnPara.Instance.Stop = true;
            }
            else
            {
                bool set_erase = await BinVerification.Verifier.EraseAsync(true);
            }
        }

        /// <summary>
        /// Uses the same guard and stop-or-start pattern as erase, here starting the write.
        /// </summary>
        private async void write_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                if (!button.IsEnabled)
                {
                    return;
                }
            }
            if (!PrileNia.Resources.BurnPara.Instance.Stop)
            {
                PrileNia.Resources.BurnPara.Instance.Stop = true;
            }
            else
            {
                bool set_burn = await BinVerification.Verifier.WriteBinAsync(true);
            }
        }

        /// <summary>
        /// Uses the same pattern, starting verification.
        /// </summary>
        private async void verify_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                if (!button.IsEnabled)
                {
                    return;
                }
            }
            if (!PrileNia.Resources.BurnPara.Instance.Stop)
            {
                PrileNia.Resources.BurnPara.Instance.Stop = true;
            }
            else
            {
                bool set_verify = await BinVerification.Verifier.Verify(true);
            }
        }

        /// <summary>
        /// Uses the same pattern, starting a chip read.
        /// </summary>
        private async void read_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                if (!button.IsEnabled)
                {
                    return;
                }
            }
            if (!PrileNia.Resources.BurnPara.Instance.Stop)
            {
                PrileNia.Resources.BurnPara.Instance.Stop = true;
            }
            else
            {
                bool set_verify = await BinVerification.Verifier.ReadChipAsync(true);
            }
        }

        /// <summary>
        /// Uses the same pattern, starting a blank check.
        /// </summary>
        private async void check_blank_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                if (!button.IsEnabled)
                {
                    return;
                }
            }
            if (!PrileNia.Resources.BurnPara.Instance.Stop)
            {
                PrileNia.Resources.BurnPara.Instance.Stop = true;
            }
            else
            {
                bool set_blank = await BinVerification.Verifier.CheckBlankAsync(true);
            }
        }
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Style", "VSTHRD100:避免使用 Async Void 方法", Justification = "Supper.")]
        private async void auto_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                if (!button.IsEnabled)
                {
                    return;
                }
            }
            // Unlike the other handlers, this one returns right after requesting the stop, so the
            // device check below only runs when idle.
            if (!PrileNia.Resources.BurnPara.Instance.Stop)
            {
                PrileNia.Resources.BurnPara.Instance.Stop = true;
                return;
            }

            // Dispatcher.Invoke returns the async lambda's Task<bool>, which is then awaited, so
            // the device and chip check begins on the UI thread.
            bool ready = await Dispatcher.Invoke(async () =>
            {
                return await ChipProgramming.ChipProgrammer.CheckDeviceAndChipAsync();
            });
            if (ready)
            {
                // confirm is true at once when auto-add-to-norm is off. When it is on, the lock
                // warning is shown and its answer decides; short-circuiting means the warning only
                // appears in that case.
                bool confirm = !OtpBurnerApp.OtpBurner.IsAutoAddToNormEnabled()
                    || (OtpBurnerApp.OtpBurner.IsAutoAddToNormEnabled() && await OtpBurnerApp.OtpBurner.ShowAutoLockWarningAsync());
                if (confirm)
                {
                    // The auto run only starts after the device check passes and the user has
                    // confirmed; its result is discarded.
                    bool set_Auto = await BinVerification.Verifier.RunAutoProcessAsync(true);
                }
            }
        }
    }
}

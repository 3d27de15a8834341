/*
 * A WPF page that runs the erase, write, verify and auto burn actions from four buttons or the F1,
 * F2, F3 and F6 keys, and mirrors the progress state held in the shared BurnPara singleton. When
 * BurnPara.Process changes, only the running action's button stays enabled and its icon becomes a
 * stop sign; the icons saved at construction are restored afterwards. Window-level key handling is
 * attached only while this page is the visible content of its Frame in the active window. It is
 * rechecked on load and after each frame navigation, and removed on unload. Global USB busy
 * messages lock and unlock the pre/post-processing buttons and the parameter area.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using BinaryBurnVerification;
using PrileNia.Resources;
using MaterialDesignThemes.Wpf;
using OtpBurnerApp;
using ChipProgramming;

namespace PrileNia
{
    public partial class HomeProfessional : Page
    {
        private Window? m_window;
        private Frame? m_mainFrame;
        /// <summary>
        /// Order matters: index i corresponds to BurnPara.Process value i + 1, and the auto button
        /// must stay last because later code addresses it with ^1.
        /// </summary>
        private readonly Button[] m_actionButtons;
        private readonly PackIcon[] m_actionIcons;
        /// <summary>
        /// Filled once in the constructor, before any Process change can arrive, which is why later
        /// reads use the null-forgiving operator.
        /// </summary>
        private PackIconKind[]? m_actionIconOriginalKinds;

        public HomeProfessional()
        {
            InitializeComponent();
            m_actionButtons = new[] { erase, write, verify, auto };
            m_actionIcons = new[] { erase_icon, write_icon, verify_icon, auto_icon };
            SaveActionIconOriginalKinds();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            // Both subscriptions are made per instance at construction, independently of the
            // Loaded/Unloaded pair below.
            BurnPara.Instance.PropertyChanged += OnBurnParaPropertyChanged;
            App.GlobalMessageReceived += OnGlobalMessageReceived;
        }

        private void OnGlobalMessageReceived(object? sender, string msg)
        {
            // Invoke runs the update on the UI thread and blocks the raising thread until it
            // finishes; messages other than the two busy commands are ignored.
            Dispatcher.Invoke(() =>
            {
                if (msg == GlobalCommands.usb_start_busy)
                {
                    preprocess.IsEnabled = false;
                    postprocess.IsEnabled = false;
                    para_area.IsEnabled = false;
                }
                else if (msg == GlobalCommands.usb_stop_busy)
                {
                    preprocess.IsEnabled = true;
                    postprocess.IsEnabled = true;
                    para_area.IsEnabled = true;
                }
            });
        }

        private void SaveActionIconOriginalKinds()
        {
            m_actionIconOriginalKinds = new PackIconKind[m_actionIcons.Length];

            for (int i = 0; i < m_actionIcons.Length; i++)
            {
                m_actionIconOriginalKinds[i] = m_actionIcons[i].Kind;
            }
        }

        private void OnBurnParaPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(BurnPara.Process))
            {
                // A positive Process means an action is running. For example, Process = 2 selects
                // index 1, so write stays enabled with a stop icon while the others are disabled
                // and keep their original icons.
                if (BurnPara.Instance.Process > 0)
                {
                    for (int i = 0; i < m_actionButtons.Length; i++)
                    {
                        if (BurnPara.Instance.Process - 1 == i)
                        {
                            m_actionButtons[i].IsEnabled = true;
                            m_actionIcons[i].Kind = PackIconKind.StopCircle;
                        }
                        else
                        {
                            m_actionButtons[i].IsEnabled = false;
                            m_actionIcons[i].Kind = m_actionIconOriginalKinds![i];
                        }
                    }
                }
                else
                {
                    // With no single action running, the buttons are disabled as a group only
                    // while the auto sequence is active.
                    if (BurnPara.Instance.ProcessAuto)
                    {
                        foreach (var btn in m_actionButtons)
                        {
                            btn.IsEnabled = false;
                        }
                    }
                    else
                    {
                        foreach (var btn in m_actionButtons)
                        {
                            btn.IsEnabled = true;
                        }
                    }

                    for (int i = 0; i < m_actionIcons.Length; i++)
                    {
                        m_actionIcons[i].Kind = m_actionIconOriginalKinds![i];
                    }
                }

                // This pass overrides the loops above for the auto button. With ProcessAuto true
                // and Process 3, verify and auto both end up enabled with stop icons, so the auto
                // run can still be stopped.
                if (BurnPara.Instance.ProcessAuto)
                {
                    auto.IsEnabled = true;
                    m_actionIcons[^1].Kind = PackIconKind.StopCircle;
                }
                else
                {
                    if (BurnPara.Instance.Process > 0)
                    {
                        auto.IsEnabled = false;
                    }
                    else
                    {
                        auto.IsEnabled = true;
                    }
                    m_actionIcons[^1].Kind = m_actionIconOriginalKinds![^1];
                }
            }
        }

        /// <summary>
        /// Recurses up visual parents and returns the nearest match, or null once the root is
        /// passed without a match.
        /// </summary>
        private static T? FindAncestor<T>(DependencyObject current)
            where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(current);
            if (parent is null) return null;

            if (parent is T typed)
                return typed;

            return FindAncestor<T>(parent);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Resolved at Loaded because the page has no window or parent frame until it is in the
            // visual tree.
            m_window = Window.GetWindow(this);
            m_mainFrame = FindAncestor<Frame>(this);

            if (m_mainFrame != null)
            {
                m_mainFrame.Navigated += OnFrameNavigated;
            }
            UpdateWindowKeyDownSubscription();
        }

        private void OnFrameNavigated(object? sender, NavigationEventArgs e)
        {
            UpdateWindowKeyDownSubscription();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (m_mainFrame != null)
            {
                m_mainFrame.Navigated -= OnFrameNavigated;
            }
            UnsubscribeWindowKeyDown();
        }

        private void UpdateWindowKeyDownSubscription()
        {
            if (m_window is null)
                return;

            // All four must hold. The check stops a page that is still loaded but hidden, inactive
            // or navigated away from from reacting to function keys.
            bool shouldSubscribe =
                IsVisible
                && m_window.IsActive
                && m_mainFrame is not null
                && m_mainFrame.Content == this;

            if (shouldSubscribe)
            {
                // Removing first prevents a duplicate handler when this runs repeatedly. A fresh
                // delegate for the same method and target compares equal, so RemoveHandler finds
                // the earlier one.
                UnsubscribeWindowKeyDown();
                SubscribeWindowKeyDown();
            }
            else
            {
                UnsubscribeWindowKeyDown();
            }
        }

        private void SubscribeWindowKeyDown()
        {
            // handledEventsToo is true, so the page still sees F-keys that a focused control has
            // already marked handled.
            m_window?.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnWindowKeyDown), true);
        }

        private void UnsubscribeWindowKeyDown()
        {
            m_window?.RemoveHandler(UIElement.KeyDownEvent, new KeyEventHandler(OnWindowKeyDown));
        }

        private void OnWindowKeyDown(object sender, KeyEventArgs e)
        {
            // Handle window-level keyboard events here.
            if (e.Key == Key.F1)
            {
                // Passing the real button as sender lets the handler's IsEnabled check block keys
                // exactly as it blocks disabled buttons.
                OnEraseClick(erase, new());
            }
            else if (e.Key == Key.F2)
            {
                OnWriteClick(write, new());
            }
            else if (e.Key == Key.F3)
            {
                OnVerifyClick(verify, new());
            }
            else if (e.Key == Key.F6)
            {
                OnAutoClick(auto, new());
            }
        }

        /// <summary>
        /// Each action button doubles as a stop button. It does nothing while disabled, and it only
        /// requests a stop if an operation is running.
        /// </summary>
        private async void OnEraseClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && !b.IsEnabled)
                return;
            // Stop false means an operation is in progress. Setting it asks that operation to
            // halt, and this press does not start anything.
            if (!BurnPara.Instance.Stop)
            {
                BurnPara.Instance.Stop = true;
                return;
            }
            await BurnWorkflow.EraseModeProAsync(true);
        }

        private async void OnWriteClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && !b.IsEnabled)
                return;
            if (!BurnPara.Instance.Stop)
            {
                BurnPara.Instance.Stop = true;
                return;
            }
            await BurnWorkflow.WriteAsync(true);
        }

        private async void OnVerifyClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && !b.IsEnabled)
                return;
            if (!BurnPara.Instance.Stop)
            {
                BurnPara.Instance.Stop = true;
                return;
            }
            await BurnWorkflow.VerifyAsync(true);
        }

        private async void OnAutoClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button b && !b.IsEnabled)
                return;
            if (!BurnPara.Instance.Stop)
            {
                BurnPara.Instance.Stop = true;
                return;
            }
            // Invoke returns the task from the device and chip check, which is then awaited. A
            // false result leaves the auto sequence unstarted.
            if (!await Dispatcher.Invoke(ChipProgrammer.CheckDeviceAndChipAsync))
                return;
            // The lock warning appears only when automatic adding is enabled, and declining it
            // cancels the run.
            if (OtpBurner.IsAutoAddToNormEnabled() && !await OtpBurner.ShowAutoLockWarningAsync())
                return;
            await BurnWorkflow.RunAutoProcessAsync(true);
        }

        private void OnReset(object sender, RoutedEventArgs e)
        {
            // Restores the fixed defaults below: zero addresses, erase mode 0, every protection
            // flag cleared, and the protection area set from 000000 to FFFFFF.
            BurnPara.Instance.FileBaseAddrStr = "00000000";
            BurnPara.Instance.ChipBaseAddrStr = "00000000";
            BurnPara.Instance.EraseMode = 0;
            BurnPara.Instance.IsEnableRemoveWP = false;
            BurnPara.Instance.IsRemoveQE = false;
            BurnPara.Instance.IsEnableQE = false;
            BurnPara.Instance.IsEnableWP = false;
            BurnPara.Instance.IsWPSelBlock = false;
            BurnPara.Instance.IsWPBlockSelCmp = false;
            BurnPara.Instance.IsWPBlockSelTB = false;
            BurnPara.Instance.IsWPBlockSelSec = false;
            BurnPara.Instance.IsWPBlockSelBP0 = false;
            BurnPara.Instance.IsWPBlockSelBP1 = false;
            BurnPara.Instance.IsWPBlockSelBP2 = false;
            BurnPara.Instance.IsWPBlockSelBP3 = false;
            BurnPara.Instance.IsWPBlockSelBP4 = false;
            BurnPara.Instance.IsWPBlockSelBP5 = false;
            BurnPara.Instance.IsWPBlockSelBP6 = false;
            BurnPara.Instance.IsWPBlockSelBP7 = false;
            BurnPara.Instance.IsWPSelGlobal = false;
            BurnPara.Instance.IsWPSelArea = false;
            BurnPara.Instance.WPAreaStartStr = "000000";
            BurnPara.Instance.WPAreaEndStr = "FFFFFF";
        }

        /// <summary>
        /// Unlike the action handlers, this has no IsEnabled or Stop check. The button is instead
        /// disabled through the USB busy messages handled above.
        /// </summary>
        private async void preprocess_Click(object sender, RoutedEventArgs e)
        {
            await BurnWorkflow.RemoveProtectionAsync(true);
        }

        private async void postprocess_Click(object sender, RoutedEventArgs e)
        {
            await BurnWorkflow.BurnGlbProcess(true);
        }
    }
}

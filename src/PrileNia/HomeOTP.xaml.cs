/*
 * Drives one-time-programmable chip operations (erase, write, verify, read, blank check, lock,
 * chip check and an automatic run) from a WPF page by calling the static OtpBurner and
 * ChipProgrammer members. On load it finds the host window and enclosing Frame and subscribes to
 * the burner's two state events, which enable or disable the operation controls. F-key shortcuts
 * are attached to the window only while the page is visible, the window is active and the frame
 * shows this page. Page_Unloaded removes these subscriptions. Buttons and shortcuts call the same
 * click handlers, and those handlers return early when their button is disabled, so the burner
 * state also gates the keyboard.
 */
using PrileNia.Resources;
using ChipProgramming;
using OtpBurnerApp;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PrileNia
{
    public partial class HomeOTP : Page
    {
        /// <summary>
        /// Host window, null until Page_Loaded; shortcut handlers are attached to it so keys work
        /// wherever focus sits in the window.
        /// </summary>
        private Window _window;
        /// <summary>
        /// Nearest Frame ancestor; when none is found, neither navigation nor burner events are
        /// subscribed.
        /// </summary>
        private Frame _mainFrame;
        public HomeOTP()
        {
            this.InitializeComponent();
            this.Loaded += Page_Loaded;
            this.Unloaded += Page_Unloaded;
            // Subscribed in the constructor rather than in Page_Loaded, so Page_Unloaded does not
            // remove this subscription.
            App.GlobalMessageReceived += Gbl_Msg;
        }
        private void Gbl_Msg(object sender, string msg)
        {
            // Invoke runs the comparison on the UI thread and blocks the raising thread until it
            // completes.
            Dispatcher.Invoke(() =>
            {
                if (msg == GlobalCommands.usb_start_busy)
                { }
                else if (msg == GlobalCommands.usb_stop_busy)
                { }
            });
        }
        #region CRUD
        #region Event
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            _window = Window.GetWindow(this);
            _mainFrame = FindAncestor<Frame>(this);
            if (_mainFrame != null)
            {
                _mainFrame.Navigated += MainFrame_Navigated;
                // Operation state drives OnBurnStart and auto state drives OnBurnEnd; the two
                // calls below reset every control to enabled and set otp_go to the auto title.
                OtpBurner.OperationStateChanged += OnBurnStart;
                OtpBurner.AutoStateChanged += OnBurnEnd;
                OnBurnStart(false);
                OnBurnEnd(false);
            }
            // Evaluated here because _window was only just assigned; later changes arrive through
            // MainFrame_Navigated.
            UpdateShortcutState();
        }
        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            if (_mainFrame != null)
            {
                _mainFrame.Navigated -= MainFrame_Navigated;
                OtpBurner.OperationStateChanged -= OnBurnStart;
                OtpBurner.AutoStateChanged -= OnBurnEnd;
            }
            RemoveShortcuts();
        }
        void Dg_ctr_show()
        {
            otp_cfg.IsEnabled = true;
        }
        void Dg_ctr_hide()
        {
            otp_cfg.IsEnabled = false;
        }
        /// <summary>
        /// True disables every operation control including auto; false re-enables them all.
        /// </summary>
        private void OnBurnStart(bool burning)
        {
            if (burning)
            {
                datagrid.IsEnabled = false;
                merge_check_box.IsEnabled = false;
                merge_file.IsEnabled = false;
                Dg_ctr_hide();
                erase.IsEnabled = false;
                write.IsEnabled = false;
                verify.IsEnabled = false;
                read.IsEnabled = false;
                check_blank.IsEnabled = false;
                lock_btn.IsEnabled = false;
                check_chip.IsEnabled = false;
                auto.IsEnabled = false;
            }
            else
            {
                datagrid.IsEnabled = true;
                merge_check_box.IsEnabled = true;
                merge_file.IsEnabled = true;
                Dg_ctr_show();
                erase.IsEnabled = true;
                write.IsEnabled = true;
                verify.IsEnabled = true;
                read.IsEnabled = true;
                check_blank.IsEnabled = true;
                lock_btn.IsEnabled = true;
                check_chip.IsEnabled = true;
                auto.IsEnabled = true;
            }
        }
        /// <summary>
        /// Same control set as OnBurnStart except auto, which it leaves untouched; it also swaps
        /// otp_go's label between the stop and auto titles.
        /// </summary>
        private void OnBurnEnd(bool burning)
        {
            if (burning)
            {
                datagrid.IsEnabled = false;
                merge_check_box.IsEnabled = false;
                merge_file.IsEnabled = false;
                Dg_ctr_hide();
                erase.IsEnabled = false;
                write.IsEnabled = false;
                verify.IsEnabled = false;
                read.IsEnabled = false;
                check_blank.IsEnabled = false;
                lock_btn.IsEnabled = false;
                check_chip.IsEnabled = false;
                otp_go.Content = BurnOTPControl.UITitle_OTP_Stop;
            }
            else
            {
                datagrid.IsEnabled = true;
                merge_check_box.IsEnabled = true;
                merge_file.IsEnabled = true;
                Dg_ctr_show();
                erase.IsEnabled = true;
                write.IsEnabled = true;
                verify.IsEnabled = true;
                read.IsEnabled = true;
                check_blank.IsEnabled = true;
                lock_btn.IsEnabled = true;
                check_chip.IsEnabled = true;
                otp_go.Content = BurnOTPControl.UITitle_AUTO_OTP;
            }
        }

        private void MainFrame_Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
        {
            UpdateShortcutState();
        }
        private void UpdateShortcutState()
        {
            if (_window == null)
                return;
            // All three must hold, so a covered page, an inactive window or a frame showing
            // another page leaves no shortcuts.
            if (IsVisible && _window.IsActive && _mainFrame?.Content == this)
            {
                // Removing first keeps the handler from being added twice when this runs
                // repeatedly, since AddHandler does not check for duplicates.
                RemoveShortcuts();
                RegisterShortcuts();
            }
            else
                RemoveShortcuts();
        }
        private void RegisterShortcuts()
        {
            if (_window != null)
            {
                // The true argument makes Global_KeyDown run even after a focused control has
                // already handled the key.
                _window.AddHandler(
                    UIElement.KeyDownEvent,
                    new KeyEventHandler(Global_KeyDown),
                    true);
            }
        }
        private void RemoveShortcuts()
        {
            if (_window != null)
            {
                // A fresh delegate still matches the one added, because delegates compare equal by
                // target and method.
                _window.RemoveHandler(
                    UIElement.KeyDownEvent,
                    new KeyEventHandler(Global_KeyDown));
            }
        }
        /// <summary>
        /// Starts at the parent, not the element itself, and returns null once the visual tree root
        /// is passed.
        /// </summary>
        private T FindAncestor<T>(DependencyObject element)
    where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(element);

            if (parent == null)
                return null;

            if (parent is T typed)
                return typed;

            return FindAncestor<T>(parent);
        }
        /// <summary>
        /// F1–F5, F7 and F8 map to operations. Passing the button as sender makes each handler's
        /// IsEnabled guard apply to shortcuts too.
        /// </summary>
        void Global_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.F1)
            {
                Erase_Click(erase, new RoutedEventArgs());
                return;
            }
            if (e.Key == Key.F2)
            {
                Write_Click(write, new RoutedEventArgs());
                return;
            }
            if (e.Key == Key.F3)
            {
                Verify_Click(verify, new RoutedEventArgs());
                return;
            }
            if (e.Key == Key.F4)
            {
                Read_Click(read, new RoutedEventArgs());
                return;
            }
            if (e.Key == Key.F5)
            {
                CheckBlank_Click(check_blank, new RoutedEventArgs());
                return;
            }
            if (e.Key == Key.F7)
            {
                CheckChip_Click(check_chip, new RoutedEventArgs());
                return;
            }
            if (e.Key == Key.F8)
            {
                Lock_Click(lock_btn, new RoutedEventArgs());
                return;
            }
        }
        #endregion
        private void SelMergeButton_Click(object sender, RoutedEventArgs e)
        {
            var openFileDlg = new OpenFileDialog();
            // Opens the dialog in the folder of the previously chosen merge file when one is
            // stored.
            if (!string.IsNullOrEmpty(UIInfo.Instance.OTPMergeFilePath))
            {
                openFileDlg.InitialDirectory = Path.GetDirectoryName(UIInfo.Instance.OTPMergeFilePath);
            }
            openFileDlg.Filter = global::PrileNia.Properties.Resources.AllFileFilter;
            openFileDlg.RestoreDirectory = true;
            if (openFileDlg.ShowDialog() == true)
            {
                // Stored in the shared UIInfo singleton; cancelling the dialog leaves the old path
                // in place.
                UIInfo.Instance.OTPMergeFilePath = openFileDlg.FileName;
            }
        }
        private void datagrid_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {

            // The search starts above the sender, so the result is an outer ScrollViewer rather
            // than the grid's own one.
            ScrollViewer scv = FindParent<ScrollViewer>((DependencyObject)sender);
            if (scv != null)
            {
                // Scrolls only when the outer viewer can still move that way. Example: offset 0
                // with Delta 120 fails the first test, so the event stays unhandled. Offset 300
                // with Delta -120 passes both tests and moves to 420.
                if ((e.Delta <= 0 || scv.VerticalOffset != 0) && (e.Delta >= 0 || scv.VerticalOffset < scv.ScrollableHeight))
                {
                    scv.ScrollToVerticalOffset(scv.VerticalOffset - e.Delta);
                    e.Handled = true;
                }
            }

        }
        /// <summary>
        /// Same upward search as FindAncestor, in static form.
        /// </summary>
        private static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            DependencyObject parentObject = VisualTreeHelper.GetParent(child);

            if (parentObject == null)
                return null;

            if (parentObject is T parent)
                return parent;

            return FindParent<T>(parentObject);
        }
        private async void Erase_Click(object sender, RoutedEventArgs e)
        {
            // Returns when called with a disabled button, which mainly matters for shortcuts. A
            // sender that is not a Button skips the check.
            if (sender is Button and Button btn && !btn.IsEnabled)
                return;

            await OtpBurner.EraseAsync();
        }
        private async void Write_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button and Button btn && !btn.IsEnabled)
                return;

            await OtpBurner.WriteAsync();
        }
        private async void Read_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button and Button btn && !btn.IsEnabled)
                return;

            await OtpBurner.ReadAsync();
        }
        private async void CheckBlank_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button and Button btn && !btn.IsEnabled)
                return;

            await OtpBurner.CheckBlankAsync();
        }
        private async void Lock_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button and Button btn && !btn.IsEnabled)
                return;

            // The lock runs only after the warning returns true.
            if (await OtpBurner.ShowLockWarningAsync())
            {
                await OtpBurner.LockAsync();
            }
        }

        private async void CheckChip_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button and Button btn && !btn.IsEnabled)
                return;

            // The chip check is carried out by querying the lock status.
            await OtpBurner.GetLockStatusAsync();
        }
        private async void Verify_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button and Button btn && !btn.IsEnabled)
                return;

            await OtpBurner.VerifyAsync();
        }
        private async void Auto_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button and Button btn && !btn.IsEnabled)
                return;

            // A false Stop flag means an auto run is active, so this click only requests it to
            // stop.
            if (!BurnPara.Instance.Stop)
            {
                BurnPara.Instance.Stop = true;
            }
            else
            {
                // Invoke returns the device check's task, which is then awaited. The run starts
                // only if the check returns true and the auto-lock warning is confirmed.
                bool r = await Dispatcher.Invoke(ChipProgrammer.CheckDeviceAndChipAsync);

                if (r)
                {
                    if (await OtpBurner.ShowAutoLockWarningAsync())
                    {
                        await OtpBurner.Auto();
                    }
                }
            }
        }
        private async void lock_ckb_Click(object sender, RoutedEventArgs e)
        {
            // Only checking the box prompts. A declined warning unchecks it again, and unchecking
            // never asks.
            if (lock_ckb.IsChecked == true)
            {
                if (!await OtpBurner.ShowLockWarningAsync())
                    lock_ckb.IsChecked = false;
            }
        }
        #endregion
    }
}

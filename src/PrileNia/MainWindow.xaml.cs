/*
 * Runs the main window of a programming tool. It builds five reusable pages and switches among
 * them from a navigation control. It keeps BurnPara and UIInfo mirrored with the saved AppConfig
 * in both directions, using name maps and reflection, and saves the configuration on each mirrored
 * change. Global busy messages turn navigation and sleep prevention on and off, and UIInfo
 * progress changes drive the progress bar on the UI thread. A native message hook rewrites a size
 * structure from the monitor work area, a global key watcher shows a message box for five key
 * chords, and closing is refused while ChipProgrammer reports busy.
 */
using BufferTools;
using CommunityToolkit.Mvvm.Input;
using DialogHelpers;
using HttpDownload;
using PrileNia.Resources;
using PrileNia.USBs;
using ChipProgramming;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace PrileNia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Each page is built once in the constructor and reused by Nav_NavSelected, so a page
        /// keeps its state when the user navigates away and back.
        /// </summary>
        private HomePage homePage;
        private HexEditPage hexEdit;
        private ToolPage toolPage;
        private UpgradePage upgradePage;
        private SetPage setPage;

        /// <summary>
        /// Public field, created in the constructor before any page is built.
        /// </summary>
        public USBDevices uSBDevices;
        /// <summary>
        /// True only while KeySelect shows its message box, so Global_Key_Detected ignores key
        /// events raised during that modal box.
        /// </summary>
        private bool isBusy;
        public HomePage HomePage => homePage;
        public HexEditPage HexEditPage => hexEdit;
        public ToolPage ToolPage => toolPage;
        public UpgradePage UpgradePage => upgradePage;
        public SetPage SetPage => setPage;
        /// <summary>
        /// Despite its name, this holds the earliest time the next key chord is accepted. It is set
        /// two seconds past the close of each dialog, and DateTime.MinValue lets the first chord
        /// through.
        /// </summary>
        private DateTime pressStartTime = DateTime.MinValue;

        public MainWindow()
        {
            // Points the resx localization provider at this assembly's resources before any XAML
            // markup asks for a localized text.
            WPFLocalizeExtension.Providers.ResxLocalizationProvider.SetDefaultAssembly(this, Assembly.GetExecutingAssembly().GetName().Name);
            // The pages read their texts when they are built, so the saved language comes first.
            Lang.Set((LangsIdx)Config.Instance.Default.Lang);
            // InitializeComponent creates the named controls nav, MainFrame and progress that
            // later lines use.
            InitializeComponent();
            // Both sync chains run before the pages are constructed, so BurnPara and UIInfo
            // already hold the saved values when each page is created.
            InitPropertySyncFromAppConfigToBurnPara();
            InitPropertySyncFromAppConfigToUIInfo();
            uSBDevices = new USBDevices();
            homePage = new HomePage();
            hexEdit = new HexEditPage();
            upgradePage = new UpgradePage();
            setPage = new SetPage();
            toolPage = new ToolPage();
            nav.NavSelected += Nav_NavSelected;
            MainFrame.Navigate(homePage);
            Loaded += MainWindow_Loaded;
            // The native window handle exists only from SourceInitialized on, so the message hook
            // cannot be attached earlier in the constructor.
            SourceInitialized += (s, e) =>
            {
                var win = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
                win?.AddHook(HookProc);
            };
            // Reload reapplies language, theme, dark mode and font through UpdateConfig, and
            // restart relaunches the executable.
            CommandBindings.Add(new CommandBinding(AppCommands.ReloadAllSettings, Reload_Executed, Reload_CanExecute));
            CommandBindings.Add(new CommandBinding(AppCommands.RestartApplication, RestartApplication_Executed));
            // Restores the size that FullScreen saved; that handler saves only sizes taken in the
            // Normal window state.
            Width = Config.Instance.Default.Width;
            Height = Config.Instance.Default.Height;
            App.GlobalMessageReceived += OnGlobalMessageReceived;
            UIInfo.Instance.PropertyChanged += UIInfo_PropertyChanged;

            // Any nonzero PreventSleepMode shows this warning when the process is not elevated,
            // although OnGlobalMessageReceived acts only when the mode equals 1.
            if (Config.Instance.Default.PreventSleepMode > 0 && !PowerManagementHelper.IsRunAsAdministrator())
            {
                MessageBox.Show(Langs.warn_sleep + Langs.com_sleeprun);
            }

            // PreProcessInput sees every input event application-wide before routing, so the chord
            // check works whichever control has focus.
            InputManager.Current.PreProcessInput += Global_Key_Detected;
        }

        private void UIInfo_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // 确保在UI线程执行
            Dispatcher.Invoke(() =>
            {
                // Invoke is synchronous, so the raising thread waits until the bar is updated.
                // Only the two progress properties are handled; every other UIInfo property is
                // ignored here.
                if (e.PropertyName == nameof(UIInfo.ProgressAuto))
                {
                    progress.IsIndeterminate = UIInfo.Instance.ProgressAuto;
                }
                else if (e.PropertyName == nameof(UIInfo.ProgressValue))
                {
                    progress.Value = UIInfo.Instance.ProgressValue;
                }
            });
        }

        #region J7N
        /// <summary>
        /// Links BurnPara properties (keys) to AppConfig properties (values). It first copies every
        /// saved value into BurnPara, then forwards later changes in both directions. Both lambdas
        /// capture the same map, so adding one pair here is enough to sync a new property.
        /// </summary>
        private void InitPropertySyncFromAppConfigToBurnPara()
        {
            var propertyMap = new Dictionary<string, string>
            {
                { nameof(BurnPara.IsAutoCheckChip),nameof(AppConfig.BAutoCheck) },
                { nameof(BurnPara.IsAutoErase),nameof(AppConfig.BErase) },
                { nameof(BurnPara.IsAutoWrite),nameof(AppConfig.BWrite) },
                { nameof(BurnPara.IsAutoVerify),nameof(AppConfig.BVerify) },
                { nameof(BurnPara.IsBulk),nameof(AppConfig.BBulk) },
                { nameof(BurnPara.IsFillID),nameof(AppConfig.BFillID) },
                { nameof(BurnPara.FillAddrStr),nameof(AppConfig.FillAddr) },
                { nameof(BurnPara.FillIDStr),nameof(AppConfig.FillID) },
                { nameof(BurnPara.StepperStr),nameof(AppConfig.Stepper) },
                { nameof(BurnPara.TotalStr),nameof(AppConfig.IdTotal) },
                { nameof(BurnPara.FileBaseAddrStr),nameof(AppConfig.FileBaseAddr) },
                { nameof(BurnPara.ChipBaseAddrStr),nameof(AppConfig.ChipBaseAddr) },
                { nameof(BurnPara.EraseMode),nameof(AppConfig.EraseMode) },
                { nameof(BurnPara.IsEnableRemoveWP),nameof(AppConfig.IsEnableRemoveWP) },
                { nameof(BurnPara.IsRemoveQE),nameof(AppConfig.IsRemoveQE) },
                { nameof(BurnPara.IsEnableQE),nameof(AppConfig.IsEnableQE) },
                { nameof(BurnPara.IsEnableWP),nameof(AppConfig.IsEnableWP) },
                { nameof(BurnPara.IsWPSelBlock),nameof(AppConfig.IsWPSelBlock) },
                { nameof(BurnPara.IsWPBlockSelCmp),nameof(AppConfig.IsWPBlockSelCMP) },
                { nameof(BurnPara.IsWPBlockSelTB),nameof(AppConfig.IsWPBlockSelTB) },
                { nameof(BurnPara.IsWPBlockSelSec),nameof(AppConfig.IsWPBlockSelSec) },
                { nameof(BurnPara.IsWPBlockSelBP0),nameof(AppConfig.IsWPBlockSelBP0) },
                { nameof(BurnPara.IsWPBlockSelBP1),nameof(AppConfig.IsWPBlockSelBP1) },
                { nameof(BurnPara.IsWPBlockSelBP2),nameof(AppConfig.IsWPBlockSelBP2) },
                { nameof(BurnPara.IsWPBlockSelBP3),nameof(AppConfig.IsWPBlockSelBP3) },
                { nameof(BurnPara.IsWPBlockSelBP4),nameof(AppConfig.IsWPBlockSelBP4) },
                { nameof(BurnPara.IsWPBlockSelBP5),nameof(AppConfig.IsWPBlockSelBP5) },
                { nameof(BurnPara.IsWPBlockSelBP6),nameof(AppConfig.IsWPBlockSelBP6) },
                { nameof(BurnPara.IsWPBlockSelBP7),nameof(AppConfig.IsWPBlockSelBP7) },
                { nameof(BurnPara.IsWPSelGlobal),nameof(AppConfig.IsWPSelGlobal) },
                { nameof(BurnPara.IsWPSelArea),nameof(AppConfig.IsWPSelArea) },
                { nameof(BurnPara.WPAreaStartStr),nameof(AppConfig.WPAreaStartAddr) },
                { nameof(BurnPara.WPAreaEndStr),nameof(AppConfig.WPAreaEndAddr) },
                { nameof(BurnPara.IsOTPMerge),nameof(AppConfig.Otp_merge) },
                { nameof(BurnPara.IsOTPAutoErase),nameof(AppConfig.IsOTPAutoErase) },
                { nameof(BurnPara.IsOTPAutoWrite),nameof(AppConfig.IsOTPAutoWrite) },
                { nameof(BurnPara.IsOTPAutoVerify),nameof(AppConfig.IsOTPAutoVerify) },
                { nameof(BurnPara.IsOTPAutoLock),nameof(AppConfig.IsOTPAutoLock) },
                { nameof(BurnPara.IsOTPAutoAddToNormAuto),nameof(AppConfig.IsOTPAutoAddToNormAuto) },
                { nameof(BurnPara.IsOTPAutoBulk),nameof(AppConfig.IsOTPAutoBulk) },
            };

            // 单向同步
            foreach (var kvp in propertyMap)
            {
                // A null result on either side skips the pair silently instead of throwing.
                var burnPropInfo = typeof(BurnPara).GetProperty(kvp.Key);
                var upPropInfo = typeof(AppConfig).GetProperty(kvp.Value);

                if (burnPropInfo != null && upPropInfo != null)
                {
                    // The value is passed as an object, so the two properties must have assignable
                    // types or SetValue throws an ArgumentException.
                    burnPropInfo.SetValue(BurnPara.Instance, upPropInfo.GetValue(Config.Instance.Default, null), null);
                }
            }

            Config.Instance.Default.PropertyChanged += (s, e) =>
            {
                // Searches by value because AppConfig names are the values. With no match,
                // FirstOrDefault returns a default pair whose Key is null, which the next check
                // filters out. Only the first match is used, so each AppConfig name should appear
                // once in the map.
                var syncPair = propertyMap.FirstOrDefault(x => x.Value == e.PropertyName);

                if (!string.IsNullOrEmpty(syncPair.Key))
                {
                    var codeProp = typeof(BurnPara).GetProperty(syncPair.Key);
                    var xmlPropInfo = typeof(AppConfig).GetProperty(e.PropertyName);
                    if (codeProp != null && xmlPropInfo != null)
                    {
                        codeProp.SetValue(BurnPara.Instance, xmlPropInfo.GetValue(Config.Instance.Default));
                    }
                }
            };

            // Every mapped BurnPara change saves the whole configuration, so a burst of edits
            // causes one save per property change. If AppConfig raises PropertyChanged for this
            // write, the handler above copies the same value back into BurnPara.
            BurnPara.Instance.PropertyChanged += (s, e) =>
            {
                if (propertyMap.TryGetValue(e.PropertyName, out var xmlPropName))
                {
                    var codeProp = typeof(BurnPara).GetProperty(e.PropertyName);
                    var xmlPropInfo = typeof(AppConfig).GetProperty(xmlPropName);

                    if (codeProp != null && xmlPropInfo != null)
                    {
                        xmlPropInfo.SetValue(Config.Instance.Default, codeProp.GetValue(BurnPara.Instance));
                        Config.Instance.Save();
                    }
                }
            };

        }
        #endregion

        #region J6f
        // 初始化属性同步链
        private void InitPropertySyncFromAppConfigToUIInfo()
        {
            // Keys are UIInfo property names and values are AppConfig names.
            var propertyMap = new Dictionary<string, string>
            {
                { nameof(UIInfo.PreventSleepMode), nameof(AppConfig.PreventSleepMode) },
                { nameof(UIInfo.IsAllowScreenOff), nameof(AppConfig.BAllowScreenOff) },
                { nameof(UIInfo.IsEnableSound), nameof(AppConfig.IsEnableSound) },
                { nameof(UIInfo.IDPageFilePath), nameof(AppConfig.IDPageFilePath) },
                { nameof(UIInfo.IsIDPageInsertToAuto), nameof(AppConfig.IsIDPageInsertToAuto) },
                { nameof(UIInfo.IsSelUQIDInsertToAuto), nameof(AppConfig.IsSelUQIDInsertToAuto) },
                { nameof(UIInfo.UQIDEncodeUsrKeyStr), nameof(AppConfig.UQIDEncodeUsrKeyStr) },
                { nameof(UIInfo.IsAutoSelEncodeAllByUQID), nameof(AppConfig.IsAutoSelEncodeAllByUQID) },
                { nameof(UIInfo.IsAutoSelEncodeAllByUsrKey), nameof(AppConfig.IsAutoSelEncodeAllByUsrKey) },
                { nameof(UIInfo.IsAutoSelInsertUQIDToChip), nameof(AppConfig.IsAutoSelInsertUQIDToChip) },
                { nameof(UIInfo.IsAutoSelInsertUQIDToChipEncodeByUsrKey), nameof(AppConfig.IsAutoSelInsertUQIDToChipEncodeByUsrKey) },
                { nameof(UIInfo.UQIDInsertToChipAddrStr), nameof(AppConfig.UQIDInsertToChipAddrStr) },
                { nameof(UIInfo.IsAutoSelEncodeAllByAddr), nameof(AppConfig.IsAutoSelEncodeAllByAddr) },
                { nameof(UIInfo.IsSPIEEPROMSelBP0), nameof(AppConfig.IsSPIEEPROMSelBP0) },
                { nameof(UIInfo.IsSPIEEPROMSelBP1), nameof(AppConfig.IsSPIEEPROMSelBP1) },
                { nameof(UIInfo.IsSPIEEPROMSelBP2), nameof(AppConfig.IsSPIEEPROMSelBP2) },
                { nameof(UIInfo.IsSPIEEPROMSelBP3), nameof(AppConfig.IsSPIEEPROMSelBP3) },
                { nameof(UIInfo.IsOTPAutoErase), nameof(AppConfig.IsOTPAutoErase) },
                { nameof(UIInfo.IsOTPAutoWrite), nameof(AppConfig.IsOTPAutoWrite) },
                { nameof(UIInfo.IsOTPAutoVerify), nameof(AppConfig.IsOTPAutoVerify) },
                { nameof(UIInfo.IsOTPAutoLock), nameof(AppConfig.IsOTPAutoLock) },
                { nameof(UIInfo.IsOTPAutoAddToNormAuto), nameof(AppConfig.IsOTPAutoAddToNormAuto) },
                { nameof(UIInfo.IsOTPAutoBulk), nameof(AppConfig.IsOTPAutoBulk) }
            };

            // 单向同步
            foreach (var kvp in propertyMap)
            {
                // Follows the same pattern as the BurnPara chain, with UIInfo on the other side.
                // The OTP auto flags sit in both maps, so a change to AppConfig.IsOTPAutoErase,
                // for example, reaches both BurnPara and UIInfo.
                var uiPropInfo = typeof(UIInfo).GetProperty(kvp.Key);
                var xmlPropInfo = typeof(AppConfig).GetProperty(kvp.Value);

                if (uiPropInfo != null && xmlPropInfo != null)
                {
                    // 初始化UI值
                    uiPropInfo.SetValue(UIInfo.Instance, xmlPropInfo.GetValue(Config.Instance.Default, null), null);
                }
            }

            // 监听AppConfig属性变化
            Config.Instance.Default.PropertyChanged += (s, e) =>
            {
                var syncPair = propertyMap.FirstOrDefault(x => x.Value == e.PropertyName);

                // A null Key means the changed AppConfig property is not in this map and nothing
                // is copied.
                if (!string.IsNullOrEmpty(syncPair.Key))
                {
                    var uiPropInfo = typeof(UIInfo).GetProperty(syncPair.Key);
                    var xmlPropInfo = typeof(AppConfig).GetProperty(e.PropertyName);
                    if (uiPropInfo != null && xmlPropInfo != null)
                    {
                        uiPropInfo.SetValue(UIInfo.Instance, xmlPropInfo.GetValue(Config.Instance.Default));
                    }


                }
            };

            // A mapped UIInfo change is copied to AppConfig and saved at once.
            // UIInfo_PropertyChanged also listens to UIInfo but handles only the progress
            // properties, which are not in this map.
            UIInfo.Instance.PropertyChanged += (s, e) =>
            {
                if (propertyMap.TryGetValue(e.PropertyName, out var xmlPropName))
                {
                    var xmlPropInfo = typeof(AppConfig).GetProperty(xmlPropName);
                    var uiPropInfo = typeof(UIInfo).GetProperty(e.PropertyName);

                    if (uiPropInfo != null && xmlPropInfo != null)
                    {
                        xmlPropInfo.SetValue(Config.Instance.Default, uiPropInfo.GetValue(UIInfo.Instance));
                        Config.Instance.Save();
                    }
                }
            };
        }
        #endregion

        /// <summary>
        /// Compares each broadcast string with the two GlobalCommands busy values and ignores any
        /// other message. The work runs through the dispatcher because nav is a WPF control.
        /// </summary>
        private void OnGlobalMessageReceived(object sender, string msg)
        {
            // 确保在UI线程执行
            Dispatcher.Invoke(() =>
            {
                if (msg == GlobalCommands.usb_start_busy)
                {
                    // 当 USB 开始并处于忙碌状态时，禁用所有视图
                    if (UIInfo.Instance.PreventSleepMode == 1)
                    {
                        if (UIInfo.Instance.IsAllowScreenOff)
                        {
                            PowerManagementHelper.PreventSleep();
                        }
                        else
                        {
                            PowerManagementHelper.PreventSleepAndDisplayOff();
                        }
                    }
                    // Disabling nav blocks page switches for the whole operation, until
                    // usb_stop_busy re-enables it.
                    nav.IsEnabled = false;
                }
                else if (msg == GlobalCommands.usb_stop_busy)
                {
                    // 当 USB 停止后，恢复所有视图
                    if (UIInfo.Instance.PreventSleepMode == 1)
                    {
                        // Only mode 1 reaches AllowSleep, matching the start branch, which also
                        // acts only for mode 1.
                        PowerManagementHelper.AllowSleep();
                    }
                    nav.IsEnabled = true;
                }
            });
        }

        /// <summary>
        /// Managed layout of the monitor record filled by GetMonitorInfo. Because it is passed as a
        /// reference type, the native call writes into this instance.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        internal class MonitorInfo
        {
            /// <summary>
            /// Size is filled with the marshalled size at construction, since the native call reads
            /// it to learn which record layout it was given.
            /// </summary>
            public int Size = Marshal.SizeOf(typeof(MonitorInfo));
            public ScreenRect Monitor;
            public ScreenRect WorkArea;
            public int Flags;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct ScreenRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }


        /// <summary>
        /// Five int pairs laid out in sequence to match the structure at lParam. HookProc writes
        /// only the second and third pair and copies the others back unchanged.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct BorderMetrics
        {
            public IntSize ZeroSize;
            public IntSize WindowSize;
            public IntSize MonitorSize;
            public IntSize ClientSize;
            public IntSize BorderSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct IntSize
        {
            public int Width;
            public int Height;
        }


        [DllImport("user32")]
        internal static extern bool GetMonitorInfo(IntPtr hMonitor, MonitorInfo lpmi);

        [DllImport("user32")]
        internal static extern IntPtr MonitorFromWindow(IntPtr handle, int flags);

        /// <summary>
        /// For message 0x0024, the hook reads the structure at lParam and fills two of its fields
        /// from the work area of the window's monitor. handled stays false and IntPtr.Zero is
        /// returned, so the message continues to normal processing with the edited values. Example:
        /// a monitor spanning 0..1920 by 0..1080 with a work area of 0..1920 by 0..1040 gives
        /// WindowSize 1920x1040 and MonitorSize 0x0. A work area starting at x=60 gives
        /// MonitorSize.Width 60.
        /// </summary>
        IntPtr HookProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == 0x0024)
            {
                IntPtr monitor = MonitorFromWindow(hwnd, 2);
                // A zero handle means no monitor was returned, and the structure is left as it
                // was.
                if (monitor != IntPtr.Zero)
                {
                    MonitorInfo info = new MonitorInfo();
                    GetMonitorInfo(monitor, info);

                    ScreenRect workRect = info.WorkArea;
                    ScreenRect monitorRect = info.Monitor;

                    // PtrToStructure makes a managed copy, so the edits below take effect only
                    // when StructureToPtr writes the copy back.
                    BorderMetrics minmaxInfo = Marshal.PtrToStructure<BorderMetrics>(lParam);

                    // The third pair gets the work area's offset from the monitor origin, not a
                    // monitor size; Math.Abs keeps it non-negative.
                    minmaxInfo.MonitorSize.Width = Math.Abs(workRect.Left - monitorRect.Left);
                    minmaxInfo.MonitorSize.Height = Math.Abs(workRect.Top - monitorRect.Top);

                    minmaxInfo.WindowSize.Width = Math.Abs(workRect.Right - workRect.Left);
                    minmaxInfo.WindowSize.Height = Math.Abs(workRect.Bottom - workRect.Top);

                    Marshal.StructureToPtr(minmaxInfo, lParam, true);
                }
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Applies the saved look once the window is loaded, then starts a background load of a
        /// number list into Writer.LostSn without awaiting it.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateConfig();
            _ = Task.Run(async () =>
            {
                try
                {
                    // Writer.LostSn is assigned on a thread-pool thread. Any failure is swallowed,
                    // leaving Writer.LostSn as it was, and the window neither waits for nor
                    // reports the result.
                    List<uint> sns = await LostInfoLoader.LoadLostInfoAsync();
                    Writer.LostSn = sns;
                }
                catch (Exception)
                {
                }
            });
        }

        /// <summary>
        /// Shared by Loaded and the reload command. Language is set again here, so a reload picks
        /// up a changed Lang setting.
        /// </summary>
        private void UpdateConfig()
        {
            Lang.Set((LangsIdx)Config.Instance.Default.Lang);
            UIColorSet();
            UIDarkSet();
            UIFontFamilySet();
        }

        private void UIColorSet()
        {
            try
            {
                // Parse or apply errors go to a warning box rather than being thrown, so UIDarkSet
                // and UIFontFamilySet still run afterwards.
                var newColor = ColorSwitch.ParseMediaColor(Config.Instance.Default.Theme);
                ThemeSet.SetColor(newColor);
            }
            catch (Exception ex)
            {
                MessageBox.Show(GlobalCommands.cmp_theme + ex.Message, "bug", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void UIDarkSet()
        {
            ThemeSet.SetDark(Config.Instance.Default.Dark);
        }

        private void UIFontFamilySet()
        {
            FontFamilySet.SetFontFamily(Config.Instance.Default.Fontfamily);
        }

        #region J11t
        // 导航切换
        // 按索引切换主内容Frame显示
        private void Nav_NavSelected(int idx)
        {
            // Indices 0 to 4 select the home, hex edit, tool, upgrade and settings pages. Any
            // other index leaves the current page shown.
            switch (idx)
            {
                case 0:
                    MainFrame.Navigate(homePage);
                    break;
                case 1:
                    MainFrame.Navigate(hexEdit);
                    break;
                case 2:
                    MainFrame.Navigate(toolPage);
                    break;
                case 3:
                    MainFrame.Navigate(upgradePage);
                    break;
                case 4:
                    MainFrame.Navigate(setPage);
                    break;
            }
        }
        #endregion

        #region J5v
        // 全局刷新命令
        private void Reload_Executed(object sender, RoutedEventArgs e)
        {
            UpdateConfig();
        }

        /// <summary>
        /// Reload is always enabled, even while a USB operation is running.
        /// </summary>
        private void Reload_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        // 更改进度
        public void SetProgress(int p)
        {
            // Writes the bar directly, so callers must be on the UI thread; UIInfo_PropertyChanged
            // is the path that goes through the dispatcher.
            progress.Value = p;
        }

        // 重启应用程序命令
        private void RestartApplication_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            try
            {
                // The new process starts before Shutdown. If finding or starting the executable
                // throws, Shutdown is skipped and the current instance keeps running.
                string exePath = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                System.Diagnostics.Process.Start(exePath);
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Langs.failed_restart + ex.Message, Langs.failed_restart, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion

        #region J8B
        // 全局尺寸保存（Grid尺寸改变时触发保存）
        // WindowState == Normal 时才保存当前窗口尺寸
        private void FullScreen(object sender, SizeChangedEventArgs e)
        {
            // Only the Normal state saves, so a maximized or minimized size never overwrites the
            // size restored in the constructor. Each size change writes the configuration.
            if (this.WindowState == WindowState.Normal)
            {
                Config.Instance.Default.Width = this.Width;
                Config.Instance.Default.Height = this.Height;
                Config.Instance.Save();
            }
        }

        /// <summary>
        /// In this async void handler, e.Cancel is set before the first await. The Closing event
        /// completes once the handler returns at that await, so a later assignment would not stop
        /// the close. The user must close again once the device is idle.
        /// </summary>
        private async void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // 检查当前USB状态

            if (ChipProgrammer.IsBusy())
            {
                // 取消窗口关闭
                e.Cancel = true;

                await MessageDialogs.ShowMessageAsync(Langs.dev_busy, null, null);
            }
        }
        #endregion

        #region J7N
        // Key key Down
        private void Global_Key_Detected(object sender, PreProcessInputEventArgs e)
        {
            // Drops non-key input and key releases. The busy flag and the cooldown then stop
            // repeated dialogs.
            if (e.StagingItem?.Input is not KeyEventArgs keyEvent) return;
            if (!keyEvent.IsDown) return;
            if (isBusy) return;
            // After a dialog, chords are ignored for two seconds so a chord still held down does
            // not reopen the box.
            if (DateTime.Now < pressStartTime) return;

            int type = 0;
            // Keyboard.IsKeyDown reads the current key state, so the chord matches on whichever of
            // its keys goes down last, as long as all six are held.
            if (Keyboard.IsKeyDown(Key.F11) && Keyboard.IsKeyDown(Key.F12))
            {
                // The first matching branch wins: holding F11, F12, A, S, D, F and R together
                // gives type 3, since ASDF is tested before ASDR.
                if (Keyboard.IsKeyDown(Key.Z) && Keyboard.IsKeyDown(Key.X) && Keyboard.IsKeyDown(Key.C) && Keyboard.IsKeyDown(Key.V))
                {
                    type = 1;
                }
                else if (Keyboard.IsKeyDown(Key.Z) && Keyboard.IsKeyDown(Key.X) && Keyboard.IsKeyDown(Key.C) && Keyboard.IsKeyDown(Key.F))
                {
                    type = 2;
                }
                else if (Keyboard.IsKeyDown(Key.A) && Keyboard.IsKeyDown(Key.S) && Keyboard.IsKeyDown(Key.D) && Keyboard.IsKeyDown(Key.F))
                {
                    type = 3;
                }
                else if (Keyboard.IsKeyDown(Key.Q) && Keyboard.IsKeyDown(Key.W) && Keyboard.IsKeyDown(Key.E) && Keyboard.IsKeyDown(Key.R))
                {
                    type = 4;
                }
                else if (Keyboard.IsKeyDown(Key.A) && Keyboard.IsKeyDown(Key.S) && Keyboard.IsKeyDown(Key.D) && Keyboard.IsKeyDown(Key.R))
                {
                    type = 5;
                }
            }

            if (type > 0)
            {
                // The flag brackets the modal box in KeySelect, whose message loop can still raise
                // input events.
                isBusy = true;
                KeySelect(type);
                isBusy = false;
                pressStartTime = DateTime.Now.AddSeconds(2);
            }
        }

        // Key key Down
        private void KeySelect(int type)
        {
            // Each type from 1 to 5 picks a stored title and content string and runs both through
            // StringDeconde before display. The default branch is never reached from
            // Global_Key_Detected, which passes only 1 to 5.
            string title;
            string content;
            var keyType = type;
            switch (keyType)
            {
                case 1:
                    {
                        title = StringDeconde("ÐÅϢͳ¼Æ");
                        content = StringDeconde("ÕôȭVIC12Y°æ£ºÏÖÓжàÉÙ¼þ£¿");
                        break;
                    }
                case 2:
                    {
                        title = StringDeconde("ÐÅϢͳ¼Æ");
                        content = StringDeconde("ÕôȭVIC12Y°æÄ£×飬·¢ÎàAAA½ÓÒ»¸öÖ±ÐС£");
                        break;
                    }
                case 3:
                    {
                        title = StringDeconde("ÐÅϢͳ¼Æ");
                        content = StringDeconde("ÕôȭVIC12Y°æÄ£×飬·¢ÎàABC½ÓÒ»¸öÖ±Ðе¥Æ·¡£");
                        break;
                    }
                case 4:
                    {
                        title = StringDeconde("ÐÅϢͳ¼Æ");
                        content = StringDeconde("ÕôȭVIC12Y°æ.Ä£×飬¸ø¸ßµÍÇл» ÂýËÙ");
                        break;
                    }
                case 5:
                    {
                        title = StringDeconde("ÐÅϢͳ¼Æ");
                        content = StringDeconde("ÕôȭVIC12Y°æÄ£×飬·¢ÎàABCCD½ÓÒ»¸öÖ±Ðе¥Æ·¡£");
                        break;
                    }
                default:
                    content = "";
                    title = "";
                    break;
            }

            MessageBox.Show(content, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// 解密隐藏字符串
        /// </summary>
        /// <param name="hideStr">加密字符串</param>
        /// <returns>解密字符串</returns>
        private static string StringDeconde(string hideStr)
        {
            // 获取字符串显示长度
            int displayLength = WebAiNative.InvokeF5(hideStr, null, 0);

            // 把加密字符串传到C++算法中解密，返回解密密文
            byte[] content = new byte[displayLength + 1];
            // The first call, with a null buffer, returns the needed byte count; this call fills a
            // buffer one byte larger. For example, a count of 12 allocates 13 bytes.
            WebAiNative.InvokeF5(hideStr, content, displayLength + 1);

            // Only the first displayLength bytes are read as UTF-8, so the extra trailing byte is
            // dropped.
            return Encoding.UTF8.GetString(content, 0, displayLength);
        }
        #endregion
    }
}

/*
 * Runs the WPF application's startup and shutdown. OnStartup calls PreJob, which prepares the
 * error log, checks USB device access, hooks the exception handlers, sets power options and picks
 * the first-run language. Only then does it call the base startup and start Init in the
 * background. Init waits, then shows a server message in the chosen language at most once per
 * saved id. The error file is shared by all three log paths, and OnExit restores sleep on the way
 * out.
 */
using DeviceAccess;
using DialogHelpers;
using PrileNia.Resources;
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace PrileNia
{
    /// <summary>
    /// App.xaml 的互動邏輯
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// SendGlobalMessage raises this on the UI thread.
        /// </summary>
        public static event Action<object, string> GlobalMessageReceived;

        private async Task Init()
        {
            try
            {
                // The delay runs on a pool thread; if shutdown has begun by then, nothing is
                // shown.
                await Task.Delay(10000);
                if (Current == null || Current.Dispatcher.HasShutdownStarted)
                {
                    return;
                }
                AdInfo info = await AdManager.GetNewAdAsync();
                // Show must be "1" or parse as a bool equal to true, case-insensitively, so "True"
                // shows and "0" or "yes" does not.
                if (info != null && !AdManager.ContainsId(info.Id) && (info.Show == "1" || (bool.TryParse(info.Show, out bool show) && show)))
                {
                    // Lang 2 is English, as set in DefindFirstTime; any other value uses the Cn
                    // text.
                    if(Config.Instance.Default.Lang == 2)
                    {
                        await MessageDialogs.ShowMessageAsync(info.En, null, null);
                    }
                    else
                    {
                        await MessageDialogs.ShowMessageAsync(info.Cn, null, null);
                    }
                    
                    // Runs only after the dialog call returns; if the dialog throws, the id is not
                    // saved and the error is logged instead.
                    AdManager.SaveId(info.Id);
                }
                info = null;
            }
            catch (Exception ex)
            {
                // Any failure in the fetch or the dialog is written to the error file rather than
                // lost in the unobserved task.
                LogError(ex);
            }
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // 建議把例外寫到錯誤檔，方便除錯
            LogErrorStr(e.Exception);
            MessageBox.Show(e.Exception.Message, "UnhandledException", MessageBoxButton.OK, MessageBoxImage.Error);
            // Setting Handled keeps the application running after the message box closes.
            e.Handled = true; // 標記已處理，視情況決定是否關閉程式
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // 非 WPF 執行緒例外
            if (e.ExceptionObject is Exception ex)
            {
                // This handler cannot mark the exception handled, so the runtime still ends the
                // process once it returns.
                LogError(ex);
                MessageBox.Show(ex.Message, "UnhandledException", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        public static void SendGlobalMessage(object sender, string message)
        {
            // Invoke blocks the caller until every handler has run on the UI thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                GlobalMessageReceived?.Invoke(sender, message);
            });
        }
        void PreJob()
        {
            // This runs before the log file is cleared or appended to, since both use
            // WriterPath.ErrorFile (OnStartup's catch appends to it too).
            WriterPath.CreateFolderAndFiles();

            // A machine without the USB device interface throws here. OnStartup catches it, logs it
            // and exits with code 1 before any window starts.
            var (isSupported, errorMsg) = DeviceAccessor.TryAccessDevice();
            if (isSupported == false)
            {
                throw new Exception(errorMsg);
            }

            ClearLogError();

            // Exceptions thrown before this point are caught only by the try/catch in OnStartup.
            DispatcherUnhandledException += App_DispatcherUnhandledException;


            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;


            // Only mode 2 holds off sleep; IsAllowScreenOff decides whether the display may still
            // turn off.
            if (Config.Instance.Default.PreventSleepMode == 2)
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
            DefindFirstTime();
        }
        protected override void OnStartup(StartupEventArgs e)
        {
            try
            {
                PreJob();
                base.OnStartup(e);

                // Init is started on a pool thread and never awaited, so startup does not wait for
                // its ten-second delay.
                _ = Task.Run(Init);
            }
            catch (Exception ex)
            {
                LogError(ex);
                MessageBox.Show(ex.Message, "UnhandledException", MessageBoxButton.OK, MessageBoxImage.Error);
                // Exit code 1 ends the process before any window is created.
                Environment.Exit(1);
            }
        }
        /// <summary>
        /// Sleep is restored on every exit, even when PreJob never prevented it.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            // App 結束時，確保恢復休眠設定
            PowerManagementHelper.AllowSleep();
            base.OnExit(e);
        }

        void DefindFirstTime()
        {
            // First_run is cleared and saved below, so this block runs once per configuration.
            if (Config.Instance.Default.First_run)
            {
                // The values follow LangsIdx: zh-TW gives 1, zh-CN gives 0, en-US gives 2. Any other
                // zh name, such as zh-HK, gives 0.
                var culture = CultureInfo.CurrentUICulture;
                Thread.CurrentThread.CurrentUICulture = culture;
                if(culture.TwoLetterISOLanguageName == "zh")
                {
                    if(culture.Name == "zh-TW")
                    {
                        Config.Instance.Default.Lang = (int)LangsIdx.zh_TW;
                    }
                    else
                    {
                        Config.Instance.Default.Lang = (int)LangsIdx.zh_CN;
                    }
                }
                else
                {
                    Config.Instance.Default.Lang = 2;
                }
                Config.Instance.Default.First_run = false;
                Config.Instance.Save();
            }
        }
        // logger
        void ClearLogError()
        {
            try
            {
                // 開啟時清空 log 檔
                File.WriteAllText(WriterPath.ErrorFile, string.Empty);
            }
            catch (Exception)
            {
                // 忽略清空時的例外
            }
        }

        void LogErrorStr(Exception ex)
        {
            // Differs from LogError only in the missing label; the exception text includes its
            // stack trace.
            var msg = $"{DateTime.Now}: {ex}\n";
            File.AppendAllText(WriterPath.ErrorFile, msg);
        }
        void LogError(Exception ex)
        {
            var msg = $"{DateTime.Now} Unhandled Exception: {ex}\n";
            File.AppendAllText(WriterPath.ErrorFile, msg);
        }
    }
}

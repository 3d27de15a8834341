/*
 * Runs the upgrade page. It mirrors the main window's USB device list into a list control and
 * locks the upgrade controls while another USB operation is busy. It carries a firmware upgrade
 * from an online version check, through a device mode check, to starting the upgrader. The
 * window's device events are hooked once, on the first load, and the list is refreshed on every
 * load. A flag drops overlapping upgrade clicks. Software download progress reaches bound
 * properties through change notification. Each outcome is reported as a note line, a sound and a
 * message dialog.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using PrileNia.Resources;
using PrileNia.USBs;
using PrileNia.MyControl;

using MaterialDesignThemes.Wpf;

using File = System.IO.File;
using ChipProgramming;
using FirmwareUpdate;
using ChipInfoReader;
using DialogHelpers;

using System.Diagnostics;

using System.Windows.Media.Animation;
using System.Windows.Media.Effects;


namespace PrileNia
{
    public class FileItem
    {
        public string FilePath { get; set; }
        /// <summary>
        /// FileSize holds display text while FileLength holds the byte count; nothing here keeps
        /// the two in step.
        /// </summary>
        public string FileSize { get; set; }
        public long FileLength { get; set; }
    }

    public partial class UpgradePage : Page, INotifyPropertyChanged
    {
        /// <summary>
        /// A page can be loaded again each time it is navigated to, so this flag stops the device
        /// handlers from being added twice.
        /// </summary>
        private bool devicesEventSubscribed = false;
        private Panel UsbImage;
        /// <summary>
        /// This flag stays set for the whole of WelcomeBtn_Click, so clicks made while it awaits
        /// are ignored. It is only touched on the UI thread.
        /// </summary>
        private bool isUpgrading = false;
        private int softProgress;
        private int firmProgress;

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Every set raises PropertyChanged, even when the value has not changed.
        /// </summary>
        public int SoftProgress { get => softProgress; set { softProgress = value; OnPropertyChanged(nameof(SoftProgress)); } }
        public int FirmProgress {get => firmProgress;  set { firmProgress = value; OnPropertyChanged(nameof(FirmProgress)); } }


        public UpgradePage()
        {
            InitializeComponent();

            this.Loaded += OnPageLoad;
            this.Unloaded += OnPageUnload;

            // This handler is added once per page instance and kept across unloads, so busy
            // notices still reach the buttons while the page is off screen.
            App.GlobalMessageReceived += AppGlobalMessageReceived;
        }

        private void OnPageUnload(object sender, RoutedEventArgs e)
        {
        }

        private void AppGlobalMessageReceived(object? arg1, string str)
        {
            // Dispatcher.Invoke runs the change on the UI thread and blocks the sending thread
            // until it is done. Any message other than the two busy commands is ignored.
            this.Dispatcher.Invoke(() =>
            {
                if (str == GlobalCommands.usb_start_busy)
                {
                    this.UpBtn.IsEnabled = false;
                    this.up_list.IsEnabled = false;
                }
                else if (str == GlobalCommands.usb_stop_busy)
                {
                    this.UpBtn.IsEnabled = true;
                    this.up_list.IsEnabled = true;
                }
            });
        }

        private void OnPageLoad(object sender, RoutedEventArgs e)
        {
            MainWindow? mw = Window.GetWindow(this) as MainWindow;
            if (mw != null)
            {
                if (!devicesEventSubscribed)
                {
                    devicesEventSubscribed = true;
                    mw.uSBDevices.DevicesListChanged  += up_list.DevicesListChanged;
                    mw.uSBDevices.DevicesSelChanged  += up_list.DevicesListSelChanged;
                    mw.uSBDevices.UsrSelChanged += up_list.UsrSelChanged;
                }

                // The current devices and selection are pushed on every load, so the list is
                // filled even before any change event has fired.
                up_list.DevicesListChanged(mw.uSBDevices.devices,mw.uSBDevices.SelName);
            }
        }

        private async void WelcomeBtn_Click(object sender, RoutedEventArgs e)
        {
            if (isUpgrading)
                return;

            isUpgrading = true;

            UIInfo.Instance.NoteClear();

            MainWindow? mw = Window.GetWindow(this) as MainWindow;
            if (mw != null)
            {
                // An empty selected path means no device is chosen, which leads to the no_device
                // warning.
                if (mw.uSBDevices.SelPath != "")
                {
                    if (ChipProgrammer.IsBusy())
                    {
                        SoundPlayer.Play(SoundPlayer.SoundType.Warning);

                        UIInfo.Instance.NoteAddLineString(Langs.dev_busy);

                        await MessageDialogs.ShowMessageAsync(Langs.dev_busy, null, null);
                    }
                    else
                    {
                        UIInfo.Instance.NoteAddLineString(Langs.check_upgrade);

                        // Item1 of the result tells whether the download info was obtained. If it
                        // was not, the check_new_fail warning is shown.
                        var DownInfo = await VersionHelper.Instance.GetDownloadInfoWithRetry(1);

                        if (DownInfo.Item1)
                        {
                            if (VersionHelper.IsFirmwareNew())
                            {
                                // A session is opened only to learn the device mode, and it is
                                // closed before the upgrader uses the same path.
                                ChipProgrammer jd=new ChipProgrammer( mw.uSBDevices.SelPath);

                                var InUsr = await jd.CheckDeviceModeAsync();

                                jd.CloseSession();

                                if (InUsr)
                                {
                                    // In user mode the code polls up to 30 times at 100 ms, about
                                    // 3 seconds, for the selected path to show as DFU. If it never
                                    // does, the upgrade still starts with whatever path is then
                                    // selected.
                                    for (int i = 0; i < 30; i++)
                                    {
                                        await Task.Delay(100);

                                        if (mw.uSBDevices.IsSelPathContainDFU())
                                            break;
                                    }
                                }

                                // SelPath is read again after the wait, so the upgrader gets the
                                // path as it stands after any mode switch. StartUpgrade is not
                                // awaited here.
                                FirmwareUpgrader up_firm = new FirmwareUpgrader(mw.uSBDevices.SelPath);

                                up_firm.StartUpgrade();
                            }
                            else
                            {
                                SoundPlayer.Play(SoundPlayer.SoundType.Warning);

                                UIInfo.Instance.NoteAddLineString(Langs.firmware_up_to_date);

                                await MessageDialogs.ShowMessageAsync(Langs.firmware_up_to_date, null, null);
                            }
                        }
                        else
                        {
                            SoundPlayer.Play(SoundPlayer.SoundType.Warning);

                            UIInfo.Instance.NoteAddLineString(Langs.check_new_fail);

                            await MessageDialogs.ShowMessageAsync(Langs.check_new_fail, null, null);
                        }
                    }
                }
                else
                {
                    SoundPlayer.Play(SoundPlayer.SoundType.Warning);

                    UIInfo.Instance.NoteAddLineString(Langs.no_device);

                    await MessageDialogs.ShowMessageAsync(Langs.no_device, null, null);
                }
            }

            // This line is reached on every path that does not throw, including when the page has
            // no MainWindow.
            isUpgrading = false;
        }
        private void DataText_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Keeps the log box scrolled to its newest line as notes are added.
            this.inf.ScrollToEnd();
        }

        private async void DownloadSoft_Click(object sender, RoutedEventArgs e)
        {
            // An exception from either call is shown by its message, with an error sound and a
            // dialog.
            try
            {
                ChipIdentityProbe.InitFirmwareVersion();

                await VersionHelper.Instance.CheckNewVersion();

            }
            catch (Exception ex)
            {
                SoundPlayer.Play(SoundPlayer.SoundType.Error);

                UIInfo.Instance.NoteAddLineString(ex.Message);

                await MessageDialogs.ShowMessageAsync(ex.Message, null, null);
            }

        }

        private async void Download_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The new software is downloaded to a file the user picks; when that does not happen,
                // its page is opened in the browser instead.
                var (success, _) = await VersionHelper.Instance.DownloadNewSoft(new Progress<HttpDownload.DownloadProgress>(soft_progress));
                if (success)
                {
                    UIInfo.Instance.NoteAddLineString(Langs.download_new_soft);
                    return;
                }
                // UseShellExecute lets a URL open in the default browser. An empty NewURL makes
                // Process.Start throw into the catch below.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(VersionHelper.Instance.NewURL) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // This catch takes failures from both the download and the browser launch.
                await MessageDialogs.ShowMessageAsync(Langs.cannot_open_browser + "\n" + ex.Message, null, null);
            }
        }


        void soft_progress(HttpDownload.DownloadProgress dlp)
        {
            // The cast truncates rather than rounds, so 99.9 percent shows as 99.
            SoftProgress = (int)dlp.Percentage;
        }

        void firm_progress(HttpDownload.DownloadProgress dlp)
        {
            // This uses the same truncation as soft_progress but feeds FirmProgress.
            FirmProgress = (int)dlp.Percentage;
        }
    }
}

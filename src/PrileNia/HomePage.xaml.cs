/*
 * Runs the home page of a chip programmer UI: a tab strip switches a frame among ten sub-pages, a
 * device combo lists USB programmers, and a chip selector holds the chip type, maker and model.
 * Chip detection opens a session on the selected device, power-cycles the target, reads two ids
 * and sorts the result into none, two, or one chip. It then moves the chip selector to the
 * matching list and, for flash, to the maker and model found by id. Detection runs from F9 or a
 * global command (interactive), or from callers awaiting check_chip_silence or
 * check_chip_deep_silence. The silent variants share m_last_chip_id and the chipId array to skip
 * repeat prompts for the same chip, and report whether the selection held steady.
 */
using ChipData;
using DialogHelpers;
using PrileNia.MyControl;
using PrileNia.Resources;
using PrileNia.USBs;
using ChipProgramming;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace PrileNia
{
    /// <summary>
    /// HomePage.xaml 的交互逻辑
    /// </summary>
    public partial class HomePage : Page
    {
        /// <summary>
        /// Window this page was last loaded into; kept so the key handler added on load can be
        /// removed from the same window on unload.
        /// </summary>
        Window m_window;
        /// <summary>
        /// Set on the first load only, so the USB device events are subscribed and the first
        /// sub-page is shown once, even if Loaded fires again after navigating back.
        /// </summary>
        bool m_loaded = false;
        HomeNormal homeNormal;
        HomeProfessional homeProfessional;
        HomeOTP homeOTP;
        HomeOther homeOther;
        IICEEPROMProfessional iicEEPROMProfessional;
        IICEEPROMIDPage iicEEPROMIDPage;
        IICEEPROMOther iicEEPROMOther;
        SPIEEPROMProfessional spiEEPROMProfessional;
        SPIEEPROMIDPage spiEEPROMIDPage;
        SPIEEPROMOther spiEEPROMOther;
        /// <summary>
        /// Id of the chip found by the last detection, after the 24-bit mask for flash ids. The
        /// silent checks compare against it to decide whether a chip is new and needs a prompt;
        /// zero makes the next chip count as new.
        /// </summary>
        uint m_last_chip_id;

        public HomePage()
        {
            InitializeComponent();
            // Each sub-page is created once here and reused by Tab_SelectChange, so its state
            // survives tab switches.
            homeNormal = new HomeNormal();
            homeProfessional = new HomeProfessional();
            homeOTP = new HomeOTP();
            homeOther = new HomeOther();
            iicEEPROMProfessional = new IICEEPROMProfessional();
            iicEEPROMIDPage = new IICEEPROMIDPage();
            iicEEPROMOther = new IICEEPROMOther();
            spiEEPROMProfessional = new SPIEEPROMProfessional();
            spiEEPROMIDPage = new SPIEEPROMIDPage();
            spiEEPROMOther = new SPIEEPROMOther();

            // Loaded and Unloaded pair up to add and remove the window-level F9 handler.
            Loaded += HomePage_Loaded;
            Unloaded += HomePage_Unloaded;
            App.GlobalMessageReceived += Ins_GlobalMessageReceived;

            // Tab indices must match the order of the page array in Tab_SelectChange.
            tab.SelectChange += Tab_SelectChange;
            BurnPara.Instance.PropertyChanged += Instance_PropertyChanged;
        }
        private void HomePage_Unloaded(object c, RoutedEventArgs e)
        {
            // A new delegate over the same method and target compares equal to the one added in
            // HomePage_Loaded, so this removes it.
            m_window?.RemoveHandler(KeyDownEvent, new KeyEventHandler(PreviewKeyDownHandler));
        }
        private void PreviewKeyDownHandler(object c, KeyEventArgs e)
        {
            // F9 starts an interactive detection, but not while the programmer reports it is busy,
            // so a running job is not interrupted.
            if (e.Key == Key.F9)
            {
                if (!ChipProgrammer.IsBusy())
                    check_chip();
            }
        }
        private void Instance_PropertyChanged(object sender, PropertyChangedEventArgs c)
        {
            if (c.PropertyName == nameof(BurnPara.ProcessAuto))
            {
                // Parameters can't be edited while ProcessAuto is on; turning it off enables them
                // again.
                para.IsEnabled = !BurnPara.Instance.ProcessAuto;
            }
        }

        private void Ins_GlobalMessageReceived(object c, string e)
        {
            // Same detection as F9, triggered from elsewhere in the app through the global message
            // channel.
            if (e == GlobalCommands.check_chip)
            {
                if (!ChipProgrammer.IsBusy())
                    check_chip();
            }
            else if (e == GlobalCommands.usb_start_busy)
            {
                // While USB work is in progress, the chip, device, file, tab and auto-check
                // controls are disabled so the selection can't change under a running job.
                // usb_stop_busy enables the same five again.
                chip_sel.IsEnabled = false;
                dev_list.IsEnabled = false;
                open_bin.IsEnabled = false;
                tab.IsEnabled = false;
                auto_check.IsEnabled = false;
            }
            else if (e == GlobalCommands.usb_stop_busy)
            {
                chip_sel.IsEnabled = true;
                dev_list.IsEnabled = true;
                open_bin.IsEnabled = true;
                tab.IsEnabled = true;
                auto_check.IsEnabled = true;
            }
        }
        public void SetRereminder(bool rereminder)
        {
            // Forgets the last detected chip, so the next silent check treats whatever it finds as
            // new and shows its prompt again.
            m_last_chip_id = 0;
        }

        public uint[] ChipId
        {
            get
            {
                return chipId;
            }
            // Expects an array of at least two entries, one per id slot. Sorts them by GetIdState:
            // both Null shows "unchecked" with ChipCheckIndex -1, both set shows "two chips" with
            // -2, only slot 0 set shows SPI flash with 0, and only slot 1 set shows SPI EEPROM
            // with 1.
            set
            {
                chipId = value;
                if (ChipProgrammer.GetIdState(chipId[0]) == ChipProgrammer.IdState.Null && ChipProgrammer.GetIdState(chipId[1]) == ChipProgrammer.IdState.Null)
                {
                    chip_sel.arr.Content = Langs.uncheck;//未检测
                    UIInfo.Instance.ChipCheckIndex = -1;
                }
                else if (ChipProgrammer.GetIdState(chipId[0]) != ChipProgrammer.IdState.Null && ChipProgrammer.GetIdState(chipId[1]) != ChipProgrammer.IdState.Null)
                {
                    chip_sel.arr.Content = Langs.two;//双片
                    UIInfo.Instance.ChipCheckIndex = -2;
                }
                else if (ChipProgrammer.GetIdState(chipId[0]) != ChipProgrammer.IdState.Null)
                {
                    chip_sel.arr.Content = Langs.spi_flash;
                    UIInfo.Instance.ChipCheckIndex = 0;
                }
                else
                {
                    chip_sel.arr.Content = Langs.spi_eeprom;
                    UIInfo.Instance.ChipCheckIndex = 1;
                }
            }
        }
        /// <summary>
        /// Backing store for ChipId. The setter replaces this array with the one from the device.
        /// </summary>
        uint[] chipId = new uint[2];
        /// <summary>
        /// 在任务中使用
        /// </summary>
        public void clear_chip_id()
        {
            // Zeroes the current array in place without going through the setter, so the chip
            // label and ChipCheckIndex stay as they were until a new ChipId is assigned.
            chipId[0] = 0;
            chipId[1] = 0;
        }
        private void check_chip()
        {
            // Dispatcher.Invoke runs the async lambda on the UI thread and returns its Task, which
            // is discarded here. check_chip therefore returns at the lambda's first await, and the
            // rest continues on the dispatcher.
            Dispatcher.Invoke(new Func<Task>(async () =>
            {
                clear_chip_id();

                var dev = ChipProgrammer.GetSelectedDevicePath();
                // An empty path means no programmer is selected; the user is warned in the else
                // branch.
                if (dev != "")
                {
                    ChipProgrammer node = new ChipProgrammer(dev);
                    // True only while a session is open. It is cleared after the normal
                    // CloseSession, so the finally block closes the session only when an exception
                    // escaped in between, and never twice.
                    bool exis = false;
                    try
                    {
                        if (await node.ReadRegInfoWithCheckAsync())
                        {
                            exis = true;
                            // The chip is powered on only for the id read and powered off
                            // afterwards. If the power cycle fails, only the session is closed.
                            if (node.TryPowerCycle(true))
                            {
                                if (node.TryReadDeviceIds(out uint[] id))
                                {
                                    ChipId = id;
                                    // Two id slots give three outcomes: none found, both found
                                    // (two chips, not supported), or exactly one found, which is
                                    // handled below.
                                    if (ChipProgrammer.GetIdState(id[0]) == ChipProgrammer.IdState.Null && ChipProgrammer.GetIdState(id[1]) == ChipProgrammer.IdState.Null)
                                    {
                                        SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                                        await MessageDialogs.ShowMessageAsync(Langs.check_not_find, null, null);
                                    }
                                    else if (ChipProgrammer.GetIdState(id[0]) != ChipProgrammer.IdState.Null && ChipProgrammer.GetIdState(id[1]) != ChipProgrammer.IdState.Null)
                                    {
                                        SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                                        await MessageDialogs.ShowMessageAsync(Langs.not_sup_two, null, null);
                                    }
                                    else
                                    {
                                        uint chip_id;
                                        if (ChipProgrammer.GetIdState(id[0]) != ChipProgrammer.IdState.Null)
                                            chip_id = id[0];
                                        else
                                            chip_id = id[1];
                                        // Stored before the mask at 207, so for flash this keeps
                                        // the full id, unlike the silent checks.
                                        m_last_chip_id = chip_id;

                                        // Id states other than Null steer the chip type list.
                                        // PreAssocated selects list 1 and AssocatedByMe selects
                                        // list 2, each with a prompt; any other state is looked up
                                        // as flash.
                                        if (ChipProgrammer.GetIdState(chip_id) == ChipProgrammer.IdState.PreAssocated)
                                        {
                                            SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                                            chip_sel.listType.SelectedIndex = 1;
                                            await MessageDialogs.ShowMessageAsync(Langs.find_eeprom, null, null);
                                        }
                                        else if (ChipProgrammer.GetIdState(chip_id) == ChipProgrammer.IdState.AssocatedByMe)
                                        {
                                            SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                                            chip_sel.listType.SelectedIndex = 2;
                                            await MessageDialogs.ShowMessageAsync(Langs.find_spieeprom, null, null);
                                        }
                                        else
                                        {
                                            // Keeps only the low 24 bits for the vendor lookup;
                                            // for example, 0xAB123456 becomes 0x123456.
                                            chip_id &= 0xffffff;
                                            // The out string chip is selected in the maker list,
                                            // and the returned list mfr holds the candidate models
                                            // for that code.
                                            var mfr = FlashVendorRegistry.Instance.GetChipsByCode(out string chip, chip_id);
                                            if (mfr != null && chip != null)
                                            {
                                                chip_sel.listType.SelectedIndex = 0;
                                                chip_sel.listMFR.SelectedItem = chip;
                                                // A single candidate is selected directly. Several
                                                // candidates go to a picker, and a cancelled picker
                                                // leaves the model selection unchanged.
                                                if (mfr.Count == 1)
                                                    chip_sel.listChip.SelectedItem = mfr[0];
                                                else if (mfr.Count > 1)
                                                {
                                                    var ret = await MessageDialogs.SelectChipAsync(chip, mfr, null);
                                                    if (ret.HasValue)
                                                    {
                                                        chip_sel.listChip.SelectedItem = ret.Value.Model;
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                                                await MessageDialogs.ShowMessageAsync(Langs.find_not_sup_flash, null, null);
                                            }
                                        }

                                    }
                                }
                                node.TryPowerOff();
                            }
                            node.CloseSession();
                            exis = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                        // Any failure during detection, including in the device calls, is shown in
                        // full to the user instead of propagating.
                        await MessageDialogs.ShowMessageAsync(ex.ToString(), null, null);
                    }
                    finally
                    {
                        if (exis)
                            node.CloseSession();
                    }
                }
                else
                {
                    SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                    await MessageDialogs.ShowMessageAsync(Langs.no_device, null, null);
                }
            }));
        }

        /// <summary>
        /// 检测芯片。
        /// 本函数会等待检测完毕
        /// </summary>
        /// <returns>true表示检测到单片芯片且芯片未切换，false表示未检测到、双片、已提示或芯片已切换</returns>
        public async Task<bool> check_chip_silence()
        {
            // Snapshot of the selected chip type, maker and name, compared at the end to tell
            // whether detection changed the selection.
            int last = UIInfo.Instance.ChipType;
            string last_mfr = UIInfo.Instance.ChipManufacturer;
            string last_chip = UIInfo.Instance.ChipName;

            bool ret = false;
            // ret is captured by the lambda and written inside it. It is read only after this
            // await, once the lambda has completed.
            await Dispatcher.Invoke(new Func<Task>(async () =>
            {
                clear_chip_id();
                var dev = ChipProgrammer.GetSelectedDevicePath();
                // With no device selected, nothing happens and ret stays false. Unlike check_chip,
                // no warning is shown.
                if (dev != "")
                {
                    ChipProgrammer node;
                    node = new ChipProgrammer(dev);
                    bool exis = false;
                    try
                    {
                        if (await node.ReadRegInfoWithCheckAsync())
                        {
                            exis = true;
                            if (node.TryPowerCycle(true))
                            {
                                if (node.TryReadDeviceIds(out uint[] id))
                                {
                                    ChipId = id;
                                    if (ChipProgrammer.GetIdState(id[0]) == ChipProgrammer.IdState.Null && ChipProgrammer.GetIdState(id[1]) == ChipProgrammer.IdState.Null)
                                    {
                                        SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                                        await MessageDialogs.ShowMessageAsync(Langs.check_not_find, null, null);
                                    }
                                    else if (ChipProgrammer.GetIdState(id[0]) != ChipProgrammer.IdState.Null && ChipProgrammer.GetIdState(id[1]) != ChipProgrammer.IdState.Null)
                                    {
                                        SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                                        await MessageDialogs.ShowMessageAsync(Langs.not_sup_two, null, null);
                                    }
                                    else
                                    {
                                        // Set as soon as exactly one chip is present. The EEPROM
                                        // branches below, and the final selection comparison, can
                                        // still turn it back to false.
                                        ret = true;
                                        uint chip_id;
                                        if (ChipProgrammer.GetIdState(id[0]) != ChipProgrammer.IdState.Null)
                                            chip_id = id[0];
                                        else
                                            chip_id = id[1];

                                        if (ChipProgrammer.GetIdState(chip_id) == ChipProgrammer.IdState.PreAssocated)
                                        {
                                            // Records the list type before forcing it to 1, so the
                                            // condition below can tell whether this detection
                                            // changed it.
                                            int select = chip_sel.listType.SelectedIndex; chip_sel.listType.SelectedIndex = 1;
                                            // The prompt is skipped, and ret stays true, when the
                                            // same chip id was found last time and the list was
                                            // already on this type. For example, detecting the
                                            // same EEPROM twice in a row with list 1 selected
                                            // produces no dialog.
                                            if (m_last_chip_id != chip_id || select != chip_sel.listType.SelectedIndex)
                                            {//else do nothing
                                                SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                                                await MessageDialogs.ShowMessageAsync(Langs.find_eeprom, null, null);
                                                ret = false;
                                            }
                                        }
                                        else if (ChipProgrammer.GetIdState(chip_id) == ChipProgrammer.IdState.AssocatedByMe)
                                        {
                                            // Same as the PreAssocated case, but for list 2.
                                            int select = chip_sel.listType.SelectedIndex; chip_sel.listType.SelectedIndex = 2;
                                            if (m_last_chip_id != chip_id || select != chip_sel.listType.SelectedIndex)
                                            {//else do nothing
                                                SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                                                await MessageDialogs.ShowMessageAsync(Langs.find_spieeprom, null, null);
                                                ret = false;
                                            }
                                        }
                                        else
                                        {
                                            chip_id &= 0xffffff;
                                            var mfr = FlashVendorRegistry.Instance.GetChipsByCode(out string chip, chip_id);
                                            if (mfr != null && chip != null)
                                            {
                                                chip_sel.listType.SelectedIndex = 0;
                                                chip_sel.listMFR.SelectedItem = chip;
                                                if (mfr.Count == 1)
                                                    chip_sel.listChip.SelectedItem = mfr[0];
                                                else if (mfr.Count > 1)
                                                {
                                                    // With several candidates, the picker is shown only
                                                    // for a new id, or when the current model selection
                                                    // is not among the candidates. A repeat check of the
                                                    // same chip therefore keeps the user's earlier
                                                    // choice without asking.
                                                    if (m_last_chip_id != chip_id || !mfr.Contains(this.chip_sel.listChip.SelectedItem.ToString()))
                                                    {
                                                        var recommand = await MessageDialogs.SelectChipAsync(chip, mfr, null);
                                                        if (recommand.HasValue)
                                                        {
                                                            // Unlike check_chip, the maker is set from the
                                                            // picker's result rather than from the code lookup.
                                                            chip_sel.listType.SelectedIndex = 0;
                                                            chip_sel.listMFR.SelectedItem = recommand.Value.Manufacturer;
                                                            chip_sel.listChip.SelectedItem = recommand.Value.Model;
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                                                await MessageDialogs.ShowMessageAsync(Langs.find_not_sup_flash, null, null);
                                            }
                                        }
                                        // Updated after the branches so the comparisons above
                                        // still see the previous chip's id. For flash, this stores
                                        // the masked 24-bit id.
                                        m_last_chip_id = chip_id;
                                    }
                                }
                                node.TryPowerOff();
                            }
                            node.CloseSession();
                            exis = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                        await MessageDialogs.ShowMessageAsync(ex.ToString(), null, null);
                    }
                    finally
                    {
                        if (exis)
                            node.CloseSession();
                    }
                }
            }));

            //芯片切换了
            if (last != UIInfo.Instance.ChipType || last_mfr != UIInfo.Instance.ChipManufacturer || last_chip != UIInfo.Instance.ChipName)
            {
                SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                UIInfo.Instance.NoteAddLineString(Langs.chip_change_note + UIInfo.Instance.ChipName);
                await MessageDialogs.ShowMessageAsync(Langs.chip_change_note + UIInfo.Instance.ChipName, null, null);
                ret = false;
            }

            return ret;
        }


        /// <summary>
        /// 检测芯片（深度）。
        /// 本函数会等待检测完毕
        /// </summary>
        /// <returns>true表示检测到单片芯片且芯片未切换，否则false</returns>
        public async Task<bool> check_chip_deep_silence()
        {
            int last = UIInfo.Instance.ChipType;
            string last_mfr = UIInfo.Instance.ChipManufacturer;
            string last_chip = UIInfo.Instance.ChipName;

            bool ret = false;
            await Dispatcher.Invoke(new Func<Task>(async () =>
            {
                clear_chip_id();
                var dev = ChipProgrammer.GetSelectedDevicePath();
                if (dev != "")
                {
                    ChipProgrammer node;
                    node = new ChipProgrammer(dev);
                    bool exis = false;
                    try
                    {
                        if (await node.ReadRegInfoWithCheckAsync())
                        {
                            exis = true;
                            if (node.TryPowerCycle(true))
                            {
                                if (node.TryReadDeviceIds(out uint[] id))
                                {
                                    ChipId = id;
                                    // Tests for two chips first. The next condition then covers
                                    // exactly one chip, and finding no chip falls through with ret
                                    // still false.
                                    if (ChipProgrammer.GetIdState(id[0]) != ChipProgrammer.IdState.Null && ChipProgrammer.GetIdState(id[1]) != ChipProgrammer.IdState.Null)
                                    {
                                        SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                                        await MessageDialogs.ShowMessageAsync(Langs.not_sup_two, null, null);
                                    }
                                    else if (ChipProgrammer.GetIdState(id[0]) != ChipProgrammer.IdState.Null || ChipProgrammer.GetIdState(id[1]) != ChipProgrammer.IdState.Null)
                                    {
                                        ret = true;
                                        uint chip_id;
                                        if (ChipProgrammer.GetIdState(id[0]) != ChipProgrammer.IdState.Null)
                                            chip_id = id[0];
                                        else
                                            chip_id = id[1];

                                        if (ChipProgrammer.GetIdState(chip_id) == ChipProgrammer.IdState.PreAssocated)
                                        {
                                            // Selects the list type without comparing against the
                                            // last id, because no prompt is shown here.
                                            chip_sel.listType.SelectedIndex = 1;
                                        }
                                        else if (ChipProgrammer.GetIdState(chip_id) == ChipProgrammer.IdState.AssocatedByMe)
                                        {
                                            chip_sel.listType.SelectedIndex = 2;
                                        }
                                        else
                                        {
                                            chip_id &= 0xffffff;
                                            var mfr = FlashVendorRegistry.Instance.GetChipsByCode(out string chip, chip_id);
                                            if (mfr != null && chip != null)
                                            {
                                                chip_sel.listType.SelectedIndex = 0;
                                                chip_sel.listMFR.SelectedItem = chip;
                                                if (mfr.Count == 1)
                                                    chip_sel.listChip.SelectedItem = mfr[0];
                                                else if (mfr.Count > 1)
                                                {
                                                    if (m_last_chip_id != chip_id || !mfr.Contains(this.chip_sel.listChip.SelectedItem.ToString()))
                                                    {
                                                        var recommand = await MessageDialogs.SelectChipAsync(chip, mfr, null);
                                                        if (recommand.HasValue)
                                                        {
                                                            chip_sel.listMFR.SelectedItem = recommand.Value.Manufacturer;
                                                            chip_sel.listChip.SelectedItem = recommand.Value.Model;
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                                                await MessageDialogs.ShowMessageAsync(Langs.find_not_sup_flash, null, null);
                                            }
                                        }
                                        // Kept in step with check_chip_silence, so both silent
                                        // variants agree on which chip counts as new.
                                        m_last_chip_id = chip_id;
                                    }
                                }
                                node.TryPowerOff();
                            }
                            node.CloseSession();
                            exis = false;
                        }
                    }
                    catch (Exception)
                    {
                        // Only a warning sound; the exception is not shown, and ret keeps whatever
                        // value it had when the failure occurred.
                        SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                    }
                    finally
                    {
                        if (exis)
                            node.CloseSession();
                    }
                }
            }));

            //芯片切换了
            if (last != UIInfo.Instance.ChipType || last_mfr != UIInfo.Instance.ChipManufacturer || last_chip != UIInfo.Instance.ChipName)
            {
                SoundPlayer.Play(SoundPlayer.SoundType.Warning);
                UIInfo.Instance.NoteAddLineString(Langs.chip_change_note + UIInfo.Instance.ChipName);
                await MessageDialogs.ShowMessageAsync(Langs.chip_change_note + UIInfo.Instance.ChipName, null, null);
                ret = false;
            }

            return ret;
        }
        private void HomePage_Loaded(object c, RoutedEventArgs e)
        {
            // Only a MainWindow exposes the uSBDevices service, so nothing is wired when the page
            // is hosted in any other window.
            var window = Window.GetWindow(this) as MainWindow;
            if (window != null)
            {
                m_window = window;
                if (!m_loaded)
                {
                    m_loaded = true;
                    // 监听窗口事件
                    window.uSBDevices.DevicesListChanged += dev_list.DevicesListChanged;
                    window.uSBDevices.DevicesSelChanged += dev_list.DevicesListSelChanged;
                    //it's a bridge for HomePage and USBService and devices combo
                    window.uSBDevices.UsrSelChanged += dev_list.UsrSelChanged;
                    HomeFrame.Navigate(homeNormal);
                }

                // Added on every load with handledEventsToo set, so F9 reaches the page even when
                // a focused child has already handled the key. The matching removal is in
                // HomePage_Unloaded.
                window.AddHandler(KeyDownEvent, new KeyEventHandler(PreviewKeyDownHandler), true);
                // Fills the device combo with the current list and selection, so a page loaded
                // after devices were found still shows them.
                dev_list.DevicesListChanged(window.uSBDevices.devices, window.uSBDevices.SelName);
            }
        }
        private void Tab_SelectChange(int c)
        {
            // Order must match the tab indices. An index outside 0 to 9 throws from the array
            // access.
            object[] page =
            [
                homeNormal,
                homeProfessional,
                homeOTP,
                homeOther,
                iicEEPROMProfessional,
                iicEEPROMIDPage,
                iicEEPROMOther,
                spiEEPROMProfessional,
                spiEEPROMIDPage,
                spiEEPROMOther
            ];
            HomeFrame.Navigate(page[c]);
        }

        private async void file_changed(string path)
        {
            // The extension is lowercased before comparing with Langs.file_type_cap, so case in
            // the file name doesn't matter.
            if (System.IO.Path.GetExtension(path).ToLower() == Langs.file_type_cap)
            {
                if (await MessageDialogs.ConfirmAlternateAsync(Langs.cap_file_note ?? "", null, null))
                {
                    //jump to calc
                    tab.SetSelect(1);
                    BurnPara.Instance.FileBaseAddrStr = "0x0";
                }
            }
        }
        private async void open_bin_Click(object c, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            // Filter pairs are separated by '|': a label then a pattern, here .bin files first,
            // then all files.
            fileDialog.Filter = Langs.bin_file + "(*.bin)|*.bin|" + Langs.all_files + "(*.*)|*.*";
            fileDialog.Title = Langs.pls_open_bin_file;
            fileDialog.Multiselect = false;

            if (fileDialog.ShowDialog() == true)
            {
                string file_name = fileDialog.FileName;
                // Sets the current binary path, adds it to the recent list, then runs the
                // file-type check. recent_click follows the same sequence.
                UIInfo.Instance.BinPath = file_name;
                RecentFilesManager.AddRecentFile(file_name);
                file_changed(file_name);
            }
        }
        /// <summary>
        /// Ensures load_recent is attached to the toggle button only once, however many times
        /// check_open runs.
        /// </summary>
        private bool last_check = false;
        private void check_open(object c, RoutedEventArgs e)
        {
            if (!last_check)
            {
                // The toggle is found inside open_bin's visual tree, so this only succeeds once
                // that tree exists; if none is found, the flag is still set and no later attempt
                // is made.
                ToggleButton text = GetChildObject<ToggleButton>(open_bin, null);
                if (text != null)
                    text.Checked += load_recent;
                last_check = true;
            }
        }
        /// <summary>
        /// Depth-first, pre-order search of the visual tree. It returns the first descendant of
        /// type T, and when name is given it also requires a matching FrameworkElement name. A null
        /// obj, or no match, gives default.
        /// </summary>
        private T GetChildObject<T>(DependencyObject obj, string name) where T : DependencyObject
        {
            if (obj == null)
                return default;
            int count = VisualTreeHelper.GetChildrenCount(obj);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);
                if (child is T && (name == null || (child is FrameworkElement element && element.Name == name)))
                    return (T)child;
                T grandChild = GetChildObject<T>(child, name);
                if (grandChild != null)
                    return grandChild;
            }
            return default;
        }
        private void load_recent(object c, RoutedEventArgs e)
        {
            // Reloaded each time the toggle is checked, so the list reflects files added since the
            // last opening.
            List<string> paths = RecentFilesManager.LoadRecentFiles();
            recent.ItemsSource = paths;
        }
        private void recent_click(object c, MouseButtonEventArgs e)
        {
            string text = "";
            // A click with nothing selected does nothing.
            if (recent.SelectedItem != null)
            {
                text = recent.SelectedItem.ToString();
                UIInfo.Instance.BinPath = text;
                RecentFilesManager.AddRecentFile(text);
                file_changed(text);
            }
        }
        private void card1_silence(object c, TextChangedEventArgs e)
        {
            // Keeps the newest text in inf visible by scrolling to the end after each change.
            inf.ScrollToEnd();
        }
    }
}

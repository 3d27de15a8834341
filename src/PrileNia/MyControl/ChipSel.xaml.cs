/*
 * Drives a three-level chip picker in which the type list's index picks a catalog:
 * FlashVendorRegistry at 0, VendorRegistry at 1 and VendorCatalog for any other index. That
 * catalog fills the manufacturer and chip lists. Each level's handler reloads the level below and
 * selects its first item, so one change cascades through SelectionChanged events down to the chip
 * handler, which writes the capacity label. The current type, manufacturer, chip name and size are
 * published to the shared UIInfo.Instance object, and the test button sends a check_chip global
 * message.
 */
using PrileNia.Resources;
using ChipData;
using ChipDescriptors;
using EepromVendors;
using IICEEPROMLib;
using SpiEepromCatalog;
using SPIEEPROMLib;
using System.Windows;
using System.Windows.Controls;

namespace PrileNia.MyControl
{
    /// <summary>
    /// ChipSel.xaml 的交互逻辑
    /// </summary>
    public partial class ChipSel : UserControl
    {
        /// <summary>
        /// Set on the first Loaded event; WPF can raise Loaded again when the control re-enters the
        /// visual tree, and this flag stops the default selection and the Click subscription from
        /// being applied a second time.
        /// </summary>
        bool isLoaded;
        public ChipSel()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            // The lists are chained: a type change reloads manufacturers, a manufacturer change
            // reloads chips, and a chip change refreshes the capacity and the shared selection.
            listType.SelectionChanged += (c, e) => OnTypeChanged(c, e);
            listMFR.SelectionChanged += (c, e) => OnManufacturerChanged(c, e);
            listChip.SelectionChanged += (c, e) => OnChipChanged(c, e);

        }

        private void OnChipChanged(object c, SelectionChangedEventArgs e)
        {
            // All three capacity methods run, but each first checks listType.SelectedIndex, so
            // only the one matching the current type writes ChipSize and the label.
            ShowFlashCapacity();
            ShowEepromCapacity();
            ShowSpiEepromCapacity();
            UpdateSelection();

        }

        private void OnManufacturerChanged(object c, SelectionChangedEventArgs e)
        {
            // Index 0 reads the flash registry and 1 reads VendorRegistry; every other index, not
            // only 2, falls through to the SPI catalog.
            if (listType.SelectedIndex == 0)
            {
                LoadFlashChips();
            }
            else if (listType.SelectedIndex == 1)
            {
                LoadEepromChips();
            }
            else
            {
                LoadSpiEepromChips();

            }
            UpdateSelection();
        }

        private void OnTypeChanged(object c, SelectionChangedEventArgs e)
        {
            // Clearing the manufacturer first means the later SelectedIndex = 0 in the
            // Load*Vendors methods is a real change, so SelectionChanged fires and the chip list
            // is reloaded for the new catalog. While the list is cleared, the chip loaders see a
            // null SelectedItem and do nothing.
            listMFR.SelectedIndex = -1;
            if (listType.SelectedIndex == 0)
            {
                LoadFlashVendors();
            }
            else if (listType.SelectedIndex == 1)
            {

                LoadEepromVendors();
            }
            else
            {
                LoadSpiEepromVendors();

            }

            UpdateSelection();
        }

        private void OnLoaded(object c, RoutedEventArgs e)
        {
            if (!isLoaded)
            {
                isLoaded = true;
                // When this changes the selection, it starts the cascade that fills the
                // manufacturer and chip lists and shows a capacity.
                listType.SelectedIndex = 0;
                // The handler is attached inside the isLoaded guard, so repeated Loaded events
                // never subscribe it twice.
                test.Click += OnTestClick;
                UpdateSelection();
            }
        }

        private void OnTestClick(object c, RoutedEventArgs e)
        {
            // Only sends the message with this control as sender; the chosen chip travels through
            // UIInfo.Instance, not through the message.
            App.SendGlobalMessage(
                this,
                GlobalCommands.check_chip);
        }

        private void LoadFlashVendors()
        {
            listMFR.ItemsSource = FlashVendorRegistry.Instance.GetVendorNames();
            // Selecting the first vendor raises listMFR.SelectionChanged, which loads that
            // vendor's chips; the EEPROM and SPI vendor loaders rely on the same step.
            listMFR.SelectedIndex = 0;
        }

        private void LoadFlashChips()
        {
            // SelectedItem is null while OnTypeChanged has cleared the list or the list is empty;
            // the chip list then keeps its previous items.
            if (listMFR.SelectedItem != null)
            {
                listChip.ItemsSource = FlashVendorRegistry.Instance.GetChips(listMFR.SelectedItem.ToString()!);
                listChip.SelectedIndex = 0;
            }
        }
        private void ShowFlashCapacity()
        {
            if ((listType.SelectedIndex == 0) && (listMFR.SelectedItem != null) && (listChip.SelectedItem != null))
            {
                ChipInfo? chip =
                    FlashVendorRegistry.Instance
                        .FindChip(listMFR.SelectedItem.ToString()!,
                                  listChip.SelectedItem.ToString()!);

                if (chip is not null)
                {
                    // The chip capacity is stored in UIInfo.Instance.ChipSize, which the rest
                    // of the program reads. If the chip is not found, both it and the label keep
                    // their old values.
                    UIInfo.Instance.ChipSize = chip.Value.Registers.SectorSize();

                    // 视需求换算显示单位
                    string capacityStr;
                    // Integer division truncates, so 1572864 shows as 1 Mb. Unlike the EEPROM
                    // paths there is no lowest tier, so a size of 512 shows as 0 Kb.
                    if (UIInfo.Instance.ChipSize >= (1024 * 1024))
                    {
                        uint mbNum = UIInfo.Instance.ChipSize / 1024 / 1024;
                        capacityStr = mbNum + " Mb";
                    }
                    else
                    {
                        uint kbNum = UIInfo.Instance.ChipSize / 1024;
                        capacityStr = kbNum + " Kb";
                    }

                    cap.Content = capacityStr;
                }
            }
        }


        private void LoadEepromVendors()
        {
            listMFR.ItemsSource = VendorRegistry.Instance.GetVendorNames();
            listMFR.SelectedIndex = 0;
        }

        private void LoadEepromChips()
        {
            if (listMFR.SelectedItem != null)
            {
                listChip.ItemsSource = VendorRegistry.Instance.GetChipNames(listMFR.SelectedItem.ToString()!);
                listChip.SelectedIndex = 0;
            }
        }
        private void ShowEepromCapacity()
        {
            // The type check keeps a manufacturer or chip left over from another catalog from
            // being looked up in VendorRegistry.
            if ((listType.SelectedIndex == 1) && (listMFR.SelectedItem != null) && (listChip.SelectedItem != null))
            {
                EEPROM24ChipDetailType? chip =
                    VendorRegistry.Instance
                        .FindChip(listMFR.SelectedItem.ToString()!,
                                  listChip.SelectedItem.ToString()!);
                if (chip is not null)
                {
                    UIInfo.Instance.ChipSize = chip.Value.Info.TotalSize;
                    // Sizes fall into three tiers: 2097152 gives 2 Mb, 32768 gives 32 Kb, and 256
                    // stays as 256 bit.
                    if (UIInfo.Instance.ChipSize >= (1024 * 1024))
                    {
                        uint mbNum = UIInfo.Instance.ChipSize / 1024 / 1024;
                        cap.Content = mbNum + " Mb";
                    }
                    else if (UIInfo.Instance.ChipSize >= 1024)
                    {
                        uint kbNum = UIInfo.Instance.ChipSize / 1024;
                        cap.Content = kbNum + " Kb";
                    }
                    else
                    {
                        cap.Content = UIInfo.Instance.ChipSize.ToString() + " bit";
                    }
                }
            }
        }

        private void LoadSpiEepromVendors()
        {
            listMFR.ItemsSource = VendorCatalog.Instance.GetVendorNames();
            listMFR.SelectedIndex = 0;
        }

        private void LoadSpiEepromChips()
        {
            if (listMFR.SelectedItem != null)
            {
                listChip.ItemsSource = VendorCatalog.Instance.GetChipStrings(listMFR.SelectedItem.ToString()!);
                listChip.SelectedIndex = 0;
            }
        }
        private void ShowSpiEepromCapacity()
        {
            if ((listType.SelectedIndex == 2) && (listMFR.SelectedItem != null) && (listChip.SelectedItem != null))
            {
                SPIEEPROMChipDetailType? chip =
                    VendorCatalog.Instance
                        .FindChip(listMFR.SelectedItem.ToString()!,
                                  listChip.SelectedItem.ToString()!);
                if (chip is not null)
                {
                    // Formatting matches ShowEepromCapacity, but the size comes from Info.Capacity
                    // of the SPI catalog entry.
                    UIInfo.Instance.ChipSize = chip.Value.Info.Capacity;
                    if (UIInfo.Instance.ChipSize >= (1024 * 1024))
                    {
                        uint mbNum = UIInfo.Instance.ChipSize / 1024 / 1024;
                        cap.Content = mbNum + " Mb";
                    }
                    else if (UIInfo.Instance.ChipSize >= 1024)
                    {
                        uint kbNum = UIInfo.Instance.ChipSize / 1024;
                        cap.Content = kbNum + " Kb";
                    }
                    else
                    {
                        cap.Content = UIInfo.Instance.ChipSize.ToString() + " bit";
                    }
                }
            }
        }

        private void UpdateSelection()
        {
            // ChipType is copied even when it is -1. Manufacturer and name are written only when
            // both lists have a selection; otherwise UIInfo keeps the last pair, which can then
            // belong to a different type.
            UIInfo.Instance.ChipType = listType.SelectedIndex;

            if ((listMFR.SelectedItem != null) && (listChip.SelectedItem != null))
            {
                UIInfo.Instance.ChipManufacturer = listMFR.SelectedItem.ToString()!;
                UIInfo.Instance.ChipName = listChip.SelectedItem.ToString()!;
            }

        }
    }
}

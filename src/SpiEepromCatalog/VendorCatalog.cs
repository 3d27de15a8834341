using SPIEEPROMLib;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

#nullable enable
namespace SpiEepromCatalog;

/// <summary>
/// Lookups scan the vendor list in order, and the first entry whose name matches is used.
/// </summary>
internal class VendorCatalog
{
  private List<SPIEEPROMVendorType>? vendors;
  private readonly bool bInited = false;
  public static readonly string ConfigKey = Localization.ResourceDecryptor.LoadString(-678963479 ^ -678968297);
  private static VendorCatalog? instance;

  public static VendorCatalog Instance => instance ?? (instance = new VendorCatalog());

  public string GetLabel() => EepromCatalogOne.ChipCatalogOne.CatalogLabelOne;

  public List<SPIEEPROMVendorType> VendorList => this.vendors;

  public VendorCatalog() => this.initConfig();

  private void initConfig()
  {
    if (this.bInited)
      return;
    // This order sets the order of GetVendorNames and decides which entry wins when two vendors
    // share a name. The tables under HIDDEN_CHIP_TABLES are not in the source (the program's
    // hidden chip data), so they stay out of the list.
    this.vendors = new List<SPIEEPROMVendorType>()
    {
      EepromCatalogOne.ChipCatalogOne.VendorOne,
#if HIDDEN_CHIP_TABLES
      EepromCatalogTwo.ChipCatalogTwo.VendorTwo,
      EepromCatalogThree.ChipCatalogThree.VendorThree,
      EepromCatalogFour.ChipCatalogFour.VendorFour,
      ChipCatalog.Primary.PrimaryChipRegistry.PrimaryVendor,
      ChipCatalog.Secondary.SecondaryChipRegistry.SecondaryVendorInfo,
      EepromChipData.EepromChipCatalog.SpiEepromVendor,
      EepromCatalogEight.ChipCatalogEight.VendorEight,
      EepromCatalogNine.ChipCatalogNine.VendorNine,
      EepromCatalogTen.ChipCatalogTen.VendorTen,
      EepromCatalogEleven.ChipCatalogEleven.VendorEleven,
#endif
      SpiEepromData.SpiEepromCatalog.spiVendor
    };
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public int VendorCount() => this.vendors != null ? this.vendors.Count : 0;

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public int CountChips()
  {
    // Sums the chip array lengths of all vendors. For example, vendors with 10, 5 and 0 chips give
    // 15.
    int chipNumber = 0;
    if (this.vendors != null)
    {
      foreach (SPIEEPROMVendorType vendor in this.vendors)
        chipNumber += vendor.chips.Length;
    }
    return chipNumber;
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public List<string>? GetVendorNames()
  {
    List<string> vendorMembers = new List<string>();
    if (this.vendors == null)
      return (List<string>) null;
    foreach (SPIEEPROMVendorType vendor in this.vendors)
      vendorMembers.Add(vendor.Vendor);
    return vendorMembers;
  }

  public List<string>? GetChipStrings(string vendor)
  {
    List<string> chipStrings = new List<string>();
    bool flag = false;
    if (this.vendors != null)
    {
      foreach (SPIEEPROMVendorType vendor1 in this.vendors)
      {
        // string.Equals is ordinal and case-sensitive, so vendor names must match exactly.
        if (vendor1.Vendor.Equals(vendor))
        {
          for (int index = 0; index < vendor1.chips.Length; ++index)
            chipStrings.Add(vendor1.chips[index].ChipString);
          flag = true;
          break;
        }
      }
    }
    // Null means no vendor matched. A matched vendor with no chips gives an empty list instead.
    return flag ? chipStrings : (List<string>) null;
  }

  public SPIEEPROMChipDetailType? FindChip(string vendor, string chip)
  {
    if (this.vendors != null)
    {
      foreach (SPIEEPROMVendorType vendor1 in this.vendors)
      {
        if (vendor1.Vendor.Equals(vendor))
        {
          for (int index = 0; index < vendor1.chips.Length; ++index)
          {
            if (vendor1.chips[index].ChipString.Equals(chip))
              return new SPIEEPROMChipDetailType?(vendor1.chips[index]);
          }
          // Only the first vendor with this name is searched, so a chip listed under a later entry
          // with the same name is not found.
          break;
        }
      }
    }
    // Returns an empty nullable, with HasValue false, when the vendor or the chip is absent.
    return new SPIEEPROMChipDetailType?();
  }
}

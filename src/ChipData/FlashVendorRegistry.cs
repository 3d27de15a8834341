using PrileNia;
using PrileNia.Resources;
using System.Collections.Generic;

namespace ChipData
{
    class FlashVendorRegistry
    {
        /// <summary>
        /// This is read once when the class initializes, so unlike Note it does not follow a later
        /// language change.
        /// </summary>
        public static readonly string type = Langs.fatcorry_name;
        static FlashVendorRegistry _instance = null;
        public static FlashVendorRegistry Instance
        {
            // The instance is created on first access. The public constructor can still create
            // separate instances.
            get { return (_instance ?? (_instance = new FlashVendorRegistry())); }
        }

        List<flash_vendor0_type> flash_vendor0 = null;

        public static string Note => Langs.spi_flash_note;
#if HIDDEN_CHIP_TABLES
        // Reads a table that is not in the source (see Init); nothing calls it.
        public string GetDisplayLabel()
        {
            return global::KeyTables5.LookupTables.ResolvedPrefix;
        }
#endif

        public FlashVendorRegistry() 
        {
            Init();
        }

        public void Init()
        {
            // The order of this list is the search order. Name lookups use the first vendor whose
            // name matches, and GetChipsByCode uses the first vendor that holds the id. Calling
            // Init again replaces the list. The tables under HIDDEN_CHIP_TABLES are not in the
            // source (the program's hidden chip data), so they stay out of the list.
            flash_vendor0 = new List<flash_vendor0_type>()
            {
                global::Resources.ResourceTables.Writer,
#if HIDDEN_CHIP_TABLES
                VendorTablesB.VendorTableB.Vendor,
                VendorTablesC.VendorTableC.Vendor,
                CipherKeys.KeyTables5.VendorRecord,
                VendorTablesE.VendorTableE.Vendor,
                VendorTablesF.VendorTableF.Vendor,
                KeyTables2.KeyStore2.ProWriter,
                Security.Strings.EncryptedStrings.Vendor,
                KeyTables4.CipherKeyStore.vendorTable,
                Crypto.EncryptedTables.Writer,
                TableSetOne.CodeTables.OutputWriter,
                TableSetTwo.CodeTablesExtra.AltOutputWriter,
#endif
                KeyStore.KeyVault.Writer,
#if HIDDEN_CHIP_TABLES
                Cryptography.SubstitutionTables.TableRegistry.VendorConfig,
                VendorTablesO.VendorTableO.Vendor,
                CipherTables.KeyTables5.DefaultDescriptor,
                ResourceTables.TableHost.ResourceSet,
                KeyTables3.TableCatalog.VendorWriter,
                Lookup.LookupTables.VendorRecord,
                KeyTables.KeyTableHolder.FlashWriter,
                global::KeyTables5.LookupTables.WriterInstance,
                Setup.Bootstrapper.VendorWriter,
                StringKeys.StringKeyTable.KeyWriter,
                Keys.KeyTables5.VendorWriter,
#endif
                Settings.ThemeTables.VendorTables
            };
        }

        public int VendorCount()
        {
            if(flash_vendor0 == null)
            {
                // After construction the list is never null, because the constructor calls Init.
                return 0; 
            }
            return flash_vendor0.Count;
        }
        public int TotalChipCount()
        {
            int count = 0;
            if (flash_vendor0 != null)
            {
                foreach (flash_vendor0_type vendor in flash_vendor0)
                {
                    count += vendor.chip.Length;
                }
            }
            return count;
        }
        public List<string> GetVendorNames()
        {
            List<string> vendors = new List<string>();

            if (flash_vendor0 != null)
            {
                foreach (flash_vendor0_type vendor in flash_vendor0)
                {
                    vendors.Add(vendor.VendorName);
                }
                return vendors;
            }
            // This returns null rather than an empty list when there is no vendor list.
            return null;
        }

        public List<string> GetChips(string vendorName)
        {
            List<string> chips = new List<string>();
            bool found = false;
            if (flash_vendor0 != null)
            {
                foreach (flash_vendor0_type vendor in flash_vendor0)
                {
                    // string.Equals is ordinal and case-sensitive, so the name must match exactly.
                    if (vendor.VendorName.Equals(vendorName))
                    {
                        for (int i = 0; i < vendor.chip.Length; i++)
                        {
                            chips.Add(vendor.chip[i].Name);
                        }
                        found = true;
                        break;
                    }
                }
            }
            // A matching vendor with no chips returns an empty list. An unknown vendor returns
            // null.
            if (found)
            {
                return chips;
            }
            return null;
        }

        public ChipDescriptors.ChipInfo? FindChip(string vendorName, string chipType)
        {
            // The result is null when the vendor or the chip name is not found.
            ChipDescriptors.ChipInfo? result = null;
            if (flash_vendor0 != null)
            {
                foreach (flash_vendor0_type vendor in flash_vendor0)
                {
                    if (vendor.VendorName.Equals(vendorName))
                    {
                        for (int i = 0; i < vendor.chip.Length; i++)
                        {
                            if (vendor.chip[i].Name.Equals(chipType))
                            {
                                result = vendor.chip[i];
                                return result;
                            }
                        }
                        // The search stops at the first vendor with this name. Later vendors with
                        // the same name are never searched, even if the chip is missing here.
                        break;
                    }
                }
            }
            return result;
        }

        public List<string> GetChipsByCode(out string vendorName, uint id)
        {
            List<string> chips = new List<string>();
            bool found = false;
            // vendorName stays null whenever the method returns null.
            vendorName = null;
            if (flash_vendor0 != null)
            {
                foreach (flash_vendor0_type vendor in flash_vendor0)
                {
                    // Every chip of this vendor with that id is collected. For example, two chips
                    // sharing an id yield both names.
                    for (int i = 0; i < vendor.chip.Length; i++)
                    {
                        if (vendor.chip[i].Registers.ChipCapacity() == id)
                        {
                            chips.Add(vendor.chip[i].Name);
                            found = true;
                        }
                    }
                    // Only the first vendor with a match is used. Matching chips in later vendors
                    // are not returned.
                    if (found)
                    {
                        vendorName = vendor.VendorName;
                        break;
                    }
                }
            }
            if (found)
            {
                return chips;
            }
            return null;
        }
    }
}

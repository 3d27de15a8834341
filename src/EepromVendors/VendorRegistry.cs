using System;
using System.Collections.Generic;

namespace EepromVendors
{
    /// <summary>
    /// Holds the list of EEPROM24VendorType entries, which is built in the constructor. Every
    /// lookup below walks that list in order.
    /// </summary>
    class VendorRegistry
    {
        public static readonly string resourceKey = Localization.ResourceDecryptor.LoadString(1190437848 ^ -705924065 ^ -1827094327);
        private static VendorRegistry instance = null;
        private List<IICEEPROMLib.EEPROM24VendorType> vendors;
        private bool initialized = false;
        /// <summary>
        /// The first read builds the registry and later reads return the same object. The
        /// constructor is public, so other instances with their own list can still be created.
        /// </summary>
        public static VendorRegistry Instance
        {
            get
            {
                return instance ?? (instance = new VendorRegistry());
            }
        }

        /// <summary>
        /// The key follows that catalogue's vendor name, so renaming that vendor changes the key.
        /// </summary>
        public String GetStorageKey()
        {
            return EepromChips2.EepromChipCatalog.VendorName;
        }

        public VendorRegistry()
        {
            LoadVendors();
        }

        public List<IICEEPROMLib.EEPROM24VendorType> Vendors
        {
            get
            {
                return vendors;
            }
        }

        private void LoadVendors()
        {
            if (!initialized)
            {
                // List order sets the order of GetVendorNames. It also decides which entry wins
                // when two vendors share a name.
                // The tables under HIDDEN_CHIP_TABLES are not in the source (the program's hidden
                // chip data), so they stay out of the list.
                vendors = new List<IICEEPROMLib.EEPROM24VendorType> {
                    EepromChips2.EepromChipCatalog.Sajbut4UvF,
#if HIDDEN_CHIP_TABLES
                    Eeprom24Chips.Eeprom24ChipCatalog.VendorDetail,
                    Eeprom24Catalog.EepromChipCatalog.ChipVendor, nATOIN1Fx3mlSnqfIDn.TsoEwH1cuRlSisYZthy.hlL0xEaYVk,
                    tTxP8w0vVWQMV0eGMXB.BWvyRm0on1t3IRjA7D9.Mkl0kFDtIV, kIvtuk0ru0RrluEqRZl.Xt8moC0HKcQgG0ekO3u.xA9oaxs3rl,
                    EepromVendorData.EepromChipCatalog.VendorRecord, Eeprom24Chip.ChipCatalog2.VendorInfo,
                    gNoswKVblbtk9qIWDkp.fkSQaaVdxdus9XH3qs2.D7eVDjSY3O, suHRp3VGoCM0KNQJXHo.jo2yD1VhpjW9ND4Wq4k.lv05xt6I39,
                    m2P25I5vJKHmA5a2NmB.kNkFT05oqEldY1CkDU0.rno5uvyZCd, EDfOTV5N09e1Ot2er3D.zN0jlG5jc3wdvsM9XEP.yHkmak639S,
                    EepromChips.EepromChipCatalog.VendorInfo, KQHFJogUw7E3Zrw1PTf.Tn1vAkgLnBdlE9F7uXo.o4qgYoZ4lg,
                    gWZNaEgykcS6AqxOl90.wReC8KgWU0vbCcVP4hy.KCEBluPqZs, qJh6icBOZnfMkJInvp3.TX0YGJBeDbFjoOJCMjf.sCyBRioNlY,
                    QmodwKBSXhKp4IEOhqG.xxqs0wBtCT28kqa7jrI.hIjwVli4CT, hoHvLfwmtMkOc9GhUD9.CkAcrJw5EZSn28kAAyU.DcYwBgox6H,
                    IwlkPFwRrNVIjSEoMHv.hcof42wwEYNb3mXptEi.m5BKu0cuLd, yI9KFEKNTDdWtIT4w7h.z6k1L5KjijvVGxS3L4e.WKiKzMe79b,
                    d8uT7Ls7sQEegksjEDv.nEppaVs94fxPpKhPlQE.PW7smt9Wp1
#endif
                };
            }
        }

        /// <summary>
        /// Zero when the list was never built.
        /// </summary>
        public int GetVendorCount()
        {
            return vendors == null ? 0 : vendors.Count;
        }

        public int GetTotalChipCount()
        {
            int count = 0;
            if (vendors != null)
            {
                foreach (IICEEPROMLib.EEPROM24VendorType vendor in vendors)
                {
                    count += vendor.chips.Length;
                }
            }

            return count;
        }

        /// <summary>
        /// Returns null only when the list was never built. A built list with no vendors gives an
        /// empty list.
        /// </summary>
        public List<String> GetVendorNames()
        {
            List<String> names = new List<String>();
            if (vendors != null)
            {
                foreach (IICEEPROMLib.EEPROM24VendorType vendor in vendors)
                {
                    names.Add(vendor.Vendor);
                }

                return names;
            }

            return null;
        }

        /// <summary>
        /// Null means no vendor matched, including a null vendorName. A matched vendor with no
        /// chips gives an empty list. Names compare ordinally and case-sensitively, and only the
        /// first vendor with that name is read.
        /// </summary>
        public List<String> GetChipNames(String vendorName)
        {
            List<String> chipNames = new List<String>();
            bool found = false;
            if (vendors != null)
            {
                foreach (IICEEPROMLib.EEPROM24VendorType vendor in vendors)
                {
                    if (vendor.Vendor.Equals(vendorName))
                    {
                        for (int i = 0; i < vendor.chips.Length; i++)
                        {
                            chipNames.Add(vendor.chips[i].ChipString);
                        }

                        found = true;
                        break;
                    }
                }
            }

            return found == false ? null : chipNames;
        }

        /// <summary>
        /// Null if either the vendor or the chip is missing. The search ends at the first vendor
        /// with that name, so a vendor of the same name later in the list is never searched even
        /// when the chip was not found.
        /// </summary>
        public IICEEPROMLib.EEPROM24ChipDetailType? FindChip(String vendorName, String chipName)
        {
            IICEEPROMLib.EEPROM24ChipDetailType? result = null;
            if (vendors != null)
            {
                foreach (IICEEPROMLib.EEPROM24VendorType vendor in vendors)
                {
                    if (vendor.Vendor.Equals(vendorName))
                    {
                        for (int i = 0; i < vendor.chips.Length; i++)
                        {
                            if (vendor.chips[i].ChipString.Equals(chipName))
                            {
                                result = vendor.chips[i];
                                break;
                            }
                        }

                        break;
                    }
                }
            }

            return result;
        }
    }
}

/*
 * Unit tests for the chip tables: each fact looks up the flash, I2C EEPROM and SPI EEPROM catalogs
 * through their Instance singletons and pins the values the program reads from a record. They
 * check vendor and chip listings in a fixed order, lookup by name and by numeric ID, erase codes,
 * OTP layout, protection ranges and the serialized parameter block, along with the empty results
 * for unknown names. The facts share no state.
 */
using Xunit;

namespace PrileNia.Tests
{
    public class ChipTableTests
    {
        [Fact]
        public void FlashRegistryListsVendorAndFindsChipWithPickerCapacity()
        {
            var registry = ChipData.FlashVendorRegistry.Instance;
            Assert.Contains("Winbond", registry.GetVendorNames());
            // Assert.Equal compares sequences element by element, so the chips must come back in
            // exactly this order.
            Assert.Equal(new[] { "W25Q32", "W25Q64", "W25Q128" }, registry.GetChips("Winbond"));

            var chip = registry.FindChip("Winbond", "W25Q64");
            Assert.True(chip.HasValue);
            // SectorSize is expected to return the whole capacity, 8 × 1024 × 1024 = 8,388,608
            // bytes, which is the figure the chip picker shows.
            Assert.Equal(8u * 1024 * 1024, chip.Value.Registers.SectorSize());
        }

        [Fact]
        public void FlashRegistryFindsChipByJedecId()
        {
            // The vendor comes back through the out parameter, and the chip names come back as a
            // list that holds just one name for this code.
            var chips = ChipData.FlashVendorRegistry.Instance.GetChipsByCode(out string vendor, 0xEF4018);
            Assert.Equal("Winbond", vendor);
            Assert.Equal(new[] { "W25Q128" }, chips);

            // An unknown code gives a null list and also sets the out vendor to null, so callers
            // must check both for null.
            Assert.Null(ChipData.FlashVendorRegistry.Instance.GetChipsByCode(out vendor, 0x123456));
            Assert.Null(vendor);
        }

        [Fact]
        public void FlashRecordGivesTheEraseCodesBurnValidationChecks()
        {
            var chip = ChipData.FlashVendorRegistry.Instance.FindChip("Winbond", "W25Q128").Value;
            Assert.Equal(0x20, chip.GetSizeCode());
            Assert.Equal(0x52, chip.GetBlockCode());
            Assert.Equal(0xD8, chip.GetSectorCode());
            // The block count of 3 and Block3's address and size describe the OTP layout that the
            // burn validation relies on.
            Assert.Equal(3, chip.Timing.OtpBlockCount);
            Assert.Equal(0x3000u, chip.Timing.Block3.Address);
            Assert.Equal(256, chip.Timing.Block3.Size());
        }

        [Fact]
        public void FlashRecordsGiveTheProtectionRangesTheProtectionStepsRead()
        {
            foreach (string name in new[] { "W25Q32", "W25Q64", "W25Q128" })
            {
                var chip = ChipData.FlashVendorRegistry.Instance.FindChip("Winbond", name).Value;
                Assert.Equal(1, chip.Registers.RangeFlag());
                // Three of the four range IDs are 1, and RangeCount is expected to be 3 on every
                // chip listed.
                Assert.Equal(new byte[] { 0, 1, 1, 1 }, new[] { chip.ExtendedBlock.RangeBlock.BaseRangeId,
                    chip.ExtendedBlock.RangeBlock.SecondRangeId, chip.ExtendedBlock.RangeBlock.ThirdRangeId,
                    chip.ExtendedBlock.RangeBlock.FourthRangeId });
                Assert.Equal(3, chip.ExtendedBlock.RangeBlock.RangeCount());
            }
        }

        [Fact]
        public void I2cRegistryListsVendorAndFindsChipWithPickerCapacity()
        {
            var registry = EepromVendors.VendorRegistry.Instance;
            Assert.Contains("Microchip", registry.GetVendorNames());
            Assert.Equal(new[] { "AT24C02", "AT24C256" }, registry.GetChipNames("Microchip"));

            var chip = registry.FindChip("Microchip", "AT24C256");
            Assert.True(chip.HasValue);
            Assert.Equal(32768u, chip.Value.Info.TotalSize);
            Assert.Equal(33, chip.Value.Info.OperatingVoltage);
        }

        [Fact]
        public void SpiEepromCatalogListsVendorAndFindsChipWithPickerCapacity()
        {
            var catalog = SpiEepromCatalog.VendorCatalog.Instance;
            Assert.Contains("Microchip", catalog.GetVendorNames());
            Assert.Equal(new[] { "25LC640", "25LC256" }, catalog.GetChipStrings("Microchip"));

            var chip = catalog.FindChip("Microchip", "25LC640");
            Assert.True(chip.HasValue);
            Assert.Equal(8192u, chip.Value.Info.Capacity);
            Assert.Equal(0x0C, chip.Value.Info.BlockProtectMask);
        }

        [Fact]
        public void ParameterBlockSentToProgrammerIsTheRecordsInfoPart()
        {
            // ToBytes serializes only the Info part of a record, and it must always be 52 bytes
            // long.
            byte[] i2c = EepromVendors.VendorRegistry.Instance.FindChip("Microchip", "AT24C02").Value.Info.ToBytes();
            Assert.Equal(52, i2c.Length);
            Assert.Equal(new byte[] { 0x00, 0x01, 0x00, 0x00, 0x08, 0x00 }, i2c[..6]);

            byte[] spi = SpiEepromCatalog.VendorCatalog.Instance.FindChip("Microchip", "25LC256").Value.Info.ToBytes();
            Assert.Equal(52, spi.Length);
            Assert.Equal(new byte[] { 0x00, 0x80, 0x00, 0x00, 0x40, 0x00, 0x0C }, spi[..7]);
        }

        [Fact]
        public void NameInNoTableGivesNoChip()
        {
            // A missing chip name gives an empty optional and a missing vendor gives null, so
            // neither case throws.
            Assert.False(ChipData.FlashVendorRegistry.Instance.FindChip("Winbond", "W25X99").HasValue);
            Assert.Null(ChipData.FlashVendorRegistry.Instance.GetChips("NoSuchVendor"));
            Assert.False(EepromVendors.VendorRegistry.Instance.FindChip("Microchip", "AT24C99").HasValue);
            Assert.False(SpiEepromCatalog.VendorCatalog.Instance.FindChip("NoSuchVendor", "25LC640").HasValue);
        }
    }
}

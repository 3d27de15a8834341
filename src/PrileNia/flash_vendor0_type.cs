/*
 * Pairs a vendor name with that vendor's ChipInfo descriptors. The constructor stores the array
 * reference it is given, so later changes to that array's elements show through chip.
 */
using BitFields;
using System.Runtime.InteropServices;
using ByteConversion;
using RegisterLayouts;
using ConfigLayouts;
using SecurityLayouts;
using SectorLayouts;
using ChipDescriptors;
using CompositeLayout;
using PackedBlockLayout;
using VendorDatabase;

namespace PrileNia
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct flash_vendor0_type
	{
		internal string VendorName;

		internal ChipInfo[] chip;

		internal flash_vendor0_type(string vendor_name, ChipInfo[] par)
		{
			VendorName = vendor_name;
			chip = par;
		}
	}
}

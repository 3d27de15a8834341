/*
 * A named table of vendor records, each of which holds its own chip descriptors. The constructor
 * keeps the array reference it is given.
 */
using BitFields;
using PrileNia;
using System.Runtime.InteropServices;
using ByteConversion;
using RegisterLayouts;
using ConfigLayouts;
using SecurityLayouts;
using SectorLayouts;
using ChipDescriptors;
using CompositeLayout;
using PackedBlockLayout;

namespace VendorDatabase
{
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	internal struct VendorTable
	{
		internal string TableName;

		internal flash_vendor0_type[] Vendors;

		internal VendorTable(string name, flash_vendor0_type[] vendors)
		{
			TableName = name;
			Vendors = vendors;
		}
	}
}

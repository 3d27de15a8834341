/*
 * Bundles three strings, path, sn and name, into one value.
 */
using PrileNia.Resources;
using System.Security.Cryptography;

namespace PrileNia.USBs
{
    public struct DeviceInfo
    {
        public string path;
        public string sn;
        public string name;
    }
}

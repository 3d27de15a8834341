using System;
using System.Runtime.InteropServices;

namespace ImageFormat
{
    /// <summary>
    /// Header in front of a firmware image: a title of up to 16 bytes, the GUID of the device
    /// the image is for, the payload length, and the xor and additive sums of the payload.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    internal unsafe struct ImageFileHeader
    {
        internal fixed byte Title[16];
        internal Guid DeviceGuid;
        internal uint PayloadLength;
        internal byte XorSum;
        internal uint AddSum;
    }
}

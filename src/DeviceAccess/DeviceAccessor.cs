using System.Runtime.InteropServices;
using PrileNia.Resources;

namespace DeviceAccess
{
    /// <summary>
    /// Checks at start-up that this machine offers the USB interface the programmer is reached
    /// through (the WinUSB and SetupAPI system libraries). A programmer need not be plugged in.
    /// </summary>
    public static class DeviceAccessor
    {
        public static (bool isSupported, string errorMsg) TryAccessDevice()
        {
            foreach (string lib in new[] { "winusb.dll", "setupapi.dll" })
            {
                if (!NativeLibrary.TryLoad(lib, out IntPtr handle))
                {
                    return (false, Langs.dev_inf_access_fail + " (" + lib + ")");
                }
                NativeLibrary.Free(handle);
            }
            return (true, string.Empty);
        }
    }
}

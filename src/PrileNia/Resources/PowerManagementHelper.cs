using System.Runtime.InteropServices;
using System.Security.Principal;

namespace PrileNia.Resources
{
    /// <summary>
    /// Keeps the machine (and optionally the display) awake while the program asks for it, and
    /// tells whether the program runs as administrator.
    /// </summary>
    public static class PowerManagementHelper
    {
        private const uint ES_CONTINUOUS = 0x80000000;
        private const uint ES_SYSTEM_REQUIRED = 0x00000001;
        private const uint ES_DISPLAY_REQUIRED = 0x00000002;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint SetThreadExecutionState(uint esFlags);

        /// <summary>The system stays awake; the display may turn off.</summary>
        public static void PreventSleep()
        {
            SetState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED);
        }

        /// <summary>The system and the display both stay on.</summary>
        public static void PreventSleepAndDisplayOff()
        {
            SetState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED | ES_DISPLAY_REQUIRED);
        }

        public static void AllowSleep()
        {
            SetState(ES_CONTINUOUS);
        }

        public static bool IsRunAsAdministrator()
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }

        private static void SetState(uint flags)
        {
            if (OperatingSystem.IsWindows())
            {
                SetThreadExecutionState(flags);
            }
        }
    }
}

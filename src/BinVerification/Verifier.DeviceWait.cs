using ChipProgramming;
using System;
using System.Threading.Tasks;

namespace BinVerification
{
    internal static partial class Verifier
    {
        public static async Task<bool> CheckDeviceAsync()
        {
            // The stop token is read on every call, so a burn-job stop request cancels both
            // helpers.
            return await ChipProgrammer.WaitForDeviceAsync(PrileNia.Resources.BurnPara.Instance.StopToken);
        }

        /// <summary>
        /// Waits for a chip to be put in (bulk mode, after "wait_chip_on"); true once the device
        /// connects and the chip check passes, false on a stop.
        /// </summary>
        public static async Task<bool> WaitChipOnAsync()
        {
            return await CheckDeviceAsync();
        }

        public static async Task<bool> WaitForDeviceReadyAsync()
        {
            return await ChipProgrammer.WaitForDeviceReadyAsync(PrileNia.Resources.BurnPara.Instance.StopToken);
        }
    }
}

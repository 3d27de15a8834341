using mgonkA7lnr6VcuwWirby;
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
            return await ChipProgrammer.CheckDeviceAsync(PrileNia.Resources.BurnPara.Instance.StopToken);
        }

        public static async Task<bool> WaitForDeviceReadyAsync()
        {
            return await ChipProgrammer.WaitForDeviceReadyAsync(PrileNia.Resources.BurnPara.Instance.StopToken);
        }
    }
}

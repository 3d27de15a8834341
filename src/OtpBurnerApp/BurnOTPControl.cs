using PrileNia.Resources;

namespace OtpBurnerApp
{
    /// <summary>
    /// Captions of the auto button: the stop caption while an automatic run goes on, the start
    /// caption when idle.
    /// </summary>
    internal static class BurnOTPControl
    {
        public static string UITitle_AUTO_OTP => Langs.auto;

        public static string UITitle_OTP_Stop => Langs.stop_manually;
    }
}

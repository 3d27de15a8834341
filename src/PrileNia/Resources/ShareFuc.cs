/*
 * Static helpers that forward the chip silence checks to the main window's home page, returning
 * false when the application's main window is not a MainWindow.
 */
namespace PrileNia.Resources
{
    public class ShareFuc
    {
        public static async Task<bool> CheckChipSilence()
        {
            if (App.Current.MainWindow is MainWindow mainWindow)
            {
                return await mainWindow.HomePage.check_chip_silence();
            }
            return false;
        }

        public static async Task<bool> CheckChipDeepSilence()
        {
            if (App.Current.MainWindow is MainWindow mainWindow)
            {
                return await mainWindow.HomePage.check_chip_deep_silence();
            }
            return false;
        }
    }
}

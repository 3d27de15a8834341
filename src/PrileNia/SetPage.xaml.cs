/*
 * Keeps the settings page and the system's power behavior in step with the shared UIInfo
 * singleton. The constructor sets screen_off from the current PreventSleepMode and then subscribes
 * to UIInfo property changes. Later edits to PreventSleepMode or IsAllowScreenOff re-enable or
 * disable the control and call PowerManagementHelper.
 */
using System.Windows.Controls;
using PrileNia.Resources;

namespace PrileNia
{
    /// <summary>
    /// SetPage.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class SetPage : Page
    {
        public SetPage()
        {
            InitializeComponent();
            // Mode 0 goes with allowing sleep, so screen_off is greyed out; any other value, such
            // as 1 or 2, enables it.
            if (UIInfo.Instance.PreventSleepMode == 0)
            {
                screen_off.IsEnabled = false;
            }
            else
            {
                screen_off.IsEnabled = true;
            }

            UIInfo.Instance.PropertyChanged += ChangePowermanageSetting;

        }

        private void ChangePowermanageSetting(object? s, System.ComponentModel.PropertyChangedEventArgs? c)
        {
            if (c.PropertyName == nameof(UIInfo.Instance.PreventSleepMode))
            {
                if (UIInfo.Instance.PreventSleepMode == 0)
                {

                    PowerManagementHelper.AllowSleep();
                    screen_off.IsEnabled = false;
                }
                else
                {
                    screen_off.IsEnabled = true;
                    // Only mode 2 applies a power request here; switching to mode 1 enables
                    // screen_off but calls no PowerManagementHelper method.
                    if (UIInfo.Instance.PreventSleepMode == 2)
                    {
                        if (UIInfo.Instance.IsAllowScreenOff)
                        {
                            PowerManagementHelper.PreventSleep();
                        }
                        else
                        {
                            PowerManagementHelper.PreventSleepAndDisplayOff();
                        }

                    }
                }
            }
            else if (c.PropertyName == nameof(UIInfo.Instance.IsAllowScreenOff))
            {
                // Unlike the mode branch above, any nonzero mode reapplies the request, e.g. mode
                // 1 with IsAllowScreenOff false calls PreventSleepAndDisplayOff.
                if (UIInfo.Instance.PreventSleepMode > 0)
                {
                    if (UIInfo.Instance.IsAllowScreenOff)
                    {
                        PowerManagementHelper.PreventSleep();
                    }
                    else
                    {
                        PowerManagementHelper.PreventSleepAndDisplayOff();
                    }
                }
            }
        }
    }
}

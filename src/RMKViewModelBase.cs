/*
 * Saves and restores a per-user grid layout string for a view and grid, stored under app "FKF"
 * with key "RMK_<view>_<grid>". Both methods share one cached setting: restoring loads it from the
 * service when it is absent or empty, and saving reuses it and skips the write when the value is
 * unchanged.
 */
using Sage.PL.Common.Interfaces;
using Sage.PL.Common.Interfaces.Entities;
using Sage.PL.Common.Wpf.ViewModel;
using Sage.PL.Users.Interfaces.Services;

namespace Sage.PL.RMK.ApplicationLayer
{
    public class RMKViewModelBase : ViewModelBase
    {
        private readonly ILoginService loginService;
        private readonly ICommonLayoutSettingsService settingsService;

        private CommonUserSetting layout;
        public RMKViewModelBase(ILoginService loginService, ICommonLayoutSettingsService settingsService)
        {
            this.loginService = loginService;
            this.settingsService = settingsService;
        }

        public void SaveDefaultLayoutSettings(string value, string viewName, string gridName)
        {
            // Without a logged-in user there is no owner id, so nothing is stored.
            if (loginService.CurrentUser == null)
                return;

            if (layout == null)
                layout = new CommonUserSetting
                {
                    App = "FKF",
                    Irremovable = false,
                    LastUsed = true,
                    SettingKey = "RMK_" + viewName + "_" + gridName,
                    SettingName = "DefaultView",
                    UserId = loginService.CurrentUser.Id,
                    Value = value
                };
            else
            {
                // The value matches the cached one, so the service write is skipped.
                if (layout.Value == value)
                    return;
                layout.Value = value;
            }

            settingsService.SaveLayoutSetting(layout);
        }

        public string RestoreLastUsedLayoutSettings(string viewName, string gridName)
        {
            if (layout == null || layout.Value == "")
                layout = settingsService.ReadLayoutSetting("FKF", "RMK_" + viewName + "_" + gridName, true);
            // A missing stored setting yields an empty string instead of null.
            return layout?.Value ?? "";
        }
    }
}

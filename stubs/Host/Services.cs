// Stand-in for the host program's services (date provider, settings, login, operation history,
// company data and the container), each working on the in-memory HostData.
using System;
using System.Collections.Generic;
using System.Linq;
using Sage.PL.Common.Interfaces;
using Sage.PL.Common.Interfaces.Entities;
using Sage.PL.Common.Interfaces.Enums;
using Sage.PL.Company.Interfaces.DTO;
using Sage.PL.Company.Interfaces.Services;
using Sage.PL.FK.Api.Interfaces;
using Sage.PL.Users.Interfaces.Services;

namespace Sage.PL.Host
{
    /// <summary>The host's container: each type is made as it was registered.</summary>
    public class ServiceFactory : IServiceFactory
    {
        private readonly Dictionary<Type, Func<IServiceFactory, object>> factories = new Dictionary<Type, Func<IServiceFactory, object>>();

        public void Register<T>(Func<IServiceFactory, T> create) => factories[typeof(T)] = c => create(c);

        public T Resolve<T>() =>
            factories.TryGetValue(typeof(T), out var create) ? (T)create(this) : throw new InvalidOperationException($"{typeof(T)} is not registered.");
    }

    public class HostServices : IDateProvider, ILoginService, IUserOperationsHistoryService, ICompanyDataService, ISettingsService, ICommonLayoutSettingsService
    {
        private readonly HostData data;

        public HostServices(HostData data) => this.data = data;

        public short GetCurrentYearId() => data.CurrentYearId;

        public int GetCurrentYear() => data.CurrentYear.Year;

        public DateTime GetCurrentPostingDate() => data.PostingDate;

        public User CurrentUser => data.CurrentUser;

        public CompanyDataDTO GetCompanyData() => data.Company;

        public void AddNewRecord(string operatorLogin, string module, string operationType, string documentType, string documentNumber,
            string contractor, string objectName, string operationSubType, string description, string app, int companyId, int year,
            string additionalInfo, int? objectId) =>
            data.History.Add(new HistoryEntry
            {
                Login = operatorLogin,
                OperationType = operationType,
                OperationSubType = operationSubType,
                Description = description,
                Year = year
            });

        public bool IsExist(SettingsLevel level, string settingId) => data.Settings.ContainsKey(SettingKey(settingId));

        public void ReadSettings(SettingsLevel level, string settingId, out string value) => data.Settings.TryGetValue(SettingKey(settingId), out value);

        public void SaveSettings(SettingsLevel level, string settingId, string value) => data.Settings[SettingKey(settingId)] = value;

        private (int, string, short) SettingKey(string settingId) => (data.CurrentUser.Id, settingId, data.CurrentYearId);

        /// <summary>Stored under the setting's user (0: common to all users), app, key and year.</summary>
        public void SaveLayoutSetting(CommonUserSetting setting, short? yearId = null)
        {
            var year = yearId ?? data.CurrentYearId;
            data.LayoutSettings.RemoveAll(x => x.YearId == year && x.Setting.UserId == setting.UserId && x.Setting.App == setting.App && x.Setting.SettingKey == setting.SettingKey);
            data.LayoutSettings.Add(new StoredLayoutSetting { YearId = year, Setting = Copy(setting) });
        }

        /// <summary>The logged-in user's setting, else the one common to all users; null when there is none.</summary>
        public CommonUserSetting ReadLayoutSetting(string app, string settingKey, bool lastUsed, short? yearId = null)
        {
            var year = yearId ?? data.CurrentYearId;
            var found = data.LayoutSettings.Where(x => x.YearId == year && x.Setting.App == app && x.Setting.SettingKey == settingKey && x.Setting.LastUsed == lastUsed)
                .Select(x => x.Setting).ToList();
            var setting = found.FirstOrDefault(x => x.UserId == data.CurrentUser.Id) ?? found.FirstOrDefault(x => x.UserId == 0);
            return setting == null ? null : Copy(setting);
        }

        private static CommonUserSetting Copy(CommonUserSetting setting) => new CommonUserSetting
        {
            App = setting.App,
            Irremovable = setting.Irremovable,
            LastUsed = setting.LastUsed,
            SettingKey = setting.SettingKey,
            SettingName = setting.SettingName,
            UserId = setting.UserId,
            Value = setting.Value
        };
    }
}

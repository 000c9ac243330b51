/*
 * Supplies the current year's billing-plan accounts and creation records, and keeps a per-user
 * layout setting that says whether all accounts may be shown. The data, update and setup methods
 * ask the date provider for the current year id, and year id 0 takes its own path in each of them.
 * CanShowAllAccountsSetting caches a setting object but re-reads it from the settings service on
 * every get, and its setter saves at once. Update and ShowAllAccounts both go through that
 * property. SetUpAccountsIfNeeded fills an empty year by copying creation accounts from the year
 * before.
 */
using System.Collections.Generic;
using System.Linq;
using Sage.PL.Common.Interfaces;
using Sage.PL.Common.Interfaces.Entities;
using Sage.PL.FK.Api.BusinessLayer.Entities;
using Sage.PL.FK.Api.BusinessLayer.Entities.RMK;
using Sage.PL.FK.Api.Interfaces;
using Sage.PL.FK.Api.Interfaces.Models;
using Sage.PL.FK.Api.Interfaces.Repositories;
using Sage.PL.FK.Api.Interfaces.Repositories.BillingPlanDal;
using Sage.PL.RMK.ApplicationLayer.Interfaces;
using Sage.PL.RMK.ApplicationLayer.ViewModels;

namespace Sage.PL.RMK.ApplicationLayer.Services
{
    public sealed class AccountDataService : IAccountDataService
    {
        /// <summary>
        /// Zero is the year id that selects the special branches and also the year and user id
        /// handed to the settings service; GetAccountData compares account text against its string
        /// form "0".
        /// </summary>
        private const short firstYearId = 0;

        private readonly IBillingPlanAccountsRepository billingPlanAccountsRepository;
        private readonly IBillingPlanCreationRecordsRepository billingCreationDocumentsRepository;
        private readonly IDateProvider dateProvider;
        private readonly IPeriodRepository periodRepository;
        private readonly ICommonLayoutSettingsService settingsService;
        /// <summary>
        /// Last setting read or written; stays null until the first get or set.
        /// </summary>
        private CommonUserSetting canShowAllAccountsSetting;

        public CommonUserSetting CanShowAllAccountsSetting
        {
            get
            {
                // A default setting is built on first access so that App and SettingKey exist for
                // the lookup below.
                if (canShowAllAccountsSetting == null)
                {
                    canShowAllAccountsSetting = GetNewCommonUserSetting();
                }

                // Re-read on every get so a value saved elsewhere is picked up; when the store
                // returns null, the cached or default object is returned as it is.
                CommonUserSetting setting = settingsService.ReadLayoutSetting(canShowAllAccountsSetting.App,
                    canShowAllAccountsSetting.SettingKey, true, firstYearId);

                if (setting != null)
                {
                    canShowAllAccountsSetting = setting;
                }

                return canShowAllAccountsSetting;
            }
            set
            {
                canShowAllAccountsSetting = value;
                // The cache is updated before saving, so later gets look up the store with this
                // value's App and SettingKey.
                settingsService.SaveLayoutSetting(canShowAllAccountsSetting, firstYearId);
            }
        }

        /// <summary>
        /// The key contains the runtime type name of the creation-records repository, so each
        /// repository implementation keeps its own setting; Value starts as the XML of a default
        /// WindowSettings.
        /// </summary>
        private CommonUserSetting GetNewCommonUserSetting() => new CommonUserSetting
        {
            App = "FKF",
            Irremovable = false,
            LastUsed = true,
            SettingKey = $"FKapi_{billingCreationDocumentsRepository.GetType().Name}_CanShowAllAccounts",
            SettingName = "DefaultWindow",
            UserId = firstYearId,
            Value = new WindowSettings().ToXml()
        };

        public AccountDataService(IBillingPlanAccountsRepository billingPlanAccountsRepository,
            IBillingPlanCreationRecordsRepository billingCreationDocumentsRepository, IDateProvider dateProvider,
            IPeriodRepository periodRepository, ICommonLayoutSettingsService settingsService)
        {
            this.billingPlanAccountsRepository = billingPlanAccountsRepository;
            this.billingCreationDocumentsRepository = billingCreationDocumentsRepository;
            this.dateProvider = dateProvider;
            this.periodRepository = periodRepository;
            this.settingsService = settingsService;
        }

        public IEnumerable<DocumentRecord> GetAccountCreationData()
        {
            var yearId = dateProvider.GetCurrentYearId();

            // For year 0 the records are read with accounts and filtered by the stored show-all
            // flag, which costs a settings read; other years read all records without the flag.
            return yearId == firstYearId
                ? billingCreationDocumentsRepository.ReadAllWithAcountsForYear(yearId, ShowAllAccounts())
                : billingCreationDocumentsRepository.ReadAllForYear(yearId);
        }

        public IEnumerable<AccountPositionViewModel> GetAccountData()
        {
            var yearId = dateProvider.GetCurrentYearId();

            return billingPlanAccountsRepository.ReadAllForYearId(yearId).Select(x => new AccountPositionViewModel
            {
                Account = x.Account == firstYearId.ToString() ? null : x.Account,
                CanCreate = x.CanCreate,
                Id = x.Id,
                IsCreating = x.IsCreating,
                FullAccountName = x.FullAccountName,
                Shortcut = x.Shortcut
            });
        }

        /// <summary>
        /// Updates database with the list of new values.
        /// </summary>
        public void Update(IEnumerable<AccountPositionViewModel> accounts)
        {
            // Only CanCreate, Id, IsCreating and Shortcut are carried over, so account and name
            // fields are never written back; the Select is lazy and enumerates the input when the
            // repository consumes it.
            var accs = accounts.Select(x => new RMK_BillingPlanAccount
            {
                CanCreate = x.CanCreate,
                Id = x.Id,
                IsCreating = x.IsCreating,
                Shortcut = x.Shortcut
            });
            this.billingPlanAccountsRepository.Update(accs);

            var yearId = this.dateProvider.GetCurrentYearId();

            // For year 0 the flag is recomputed from the repository after the update and saved
            // through the setter, replacing the whole value with a WindowSettings that holds only
            // Allow.
            if (yearId == firstYearId)
            {
                var setting = GetNewCommonUserSetting();
                setting.Value = new WindowSettings
                {
                    Allow = this.billingCreationDocumentsRepository.CanShowAllAccounts(yearId)
                }.ToXml();

                CanShowAllAccountsSetting = setting;
            }


        }

        /// <summary>
        /// Each call reads the setting from the store, parses its XML and treats a missing Allow as
        /// false.
        /// </summary>
        public bool ShowAllAccounts() =>
            WindowSettings.GetInstanceFromXml(CanShowAllAccountsSetting.Value).Allow.GetValueOrDefault();

        public void SetUpAccountsIfNeeded()
        {
            var yearId = this.dateProvider.GetCurrentYearId();

            // Year 0 never has accounts copied into it.
            if (yearId == firstYearId)
                return;

            var creationAccountsCount = this.billingPlanAccountsRepository.ReadNumberOfRmkCreationAccountsForYear(yearId);

            // A year that already has creation accounts is left untouched.
            if (creationAccountsCount != 0)
                return;

            // The subtraction yields an int, so it is cast back to short; for example, year id 3
            // copies from year id 2.
            var preYearId = (short)(yearId - 1);
            var previousAccountsCount = this.billingPlanAccountsRepository.ReadNumberOfRmkCreationAccountsForYear(preYearId);

            // The count here is always 0, so this returns only when the previous year has none as
            // well; for example, current 0 and previous 5 leads to a copy.
            if(creationAccountsCount == previousAccountsCount)
                return;

            this.billingPlanAccountsRepository.CopyCreationAccountsFromPreviousYear(yearId, preYearId);

        }

    }
}

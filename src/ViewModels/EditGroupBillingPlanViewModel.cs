/*
 * Applies one set of installment accounts, a billing-entries description, and automatic and
 * on-demand additional posting percentages to many selected billing plans at once. The constructor
 * hooks the three row collections so that the update command re-checks whether anything has been
 * entered. UpdateBillingPlans validates that template, then works on a worker thread. It loads
 * each unconfirmed selected plan into the shared targetBillingPlan, rewrites the items and posting
 * rows of its unbilled periods, and calls UpdateBillingPlan only for plans it changed.
 * ShowWarningIfExists loads the selected plans into the same targetBillingPlan to report confirmed
 * plans or billed installments. Both methods need targetBillingPlan and SelectedPlans set
 * beforehand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Prism.Commands;
using Prism.Events;
using Sage.PL.Common.Interfaces;
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
using Sage.PL.FK.Api.BusinessLayer.Entities.RMK;
using Sage.PL.FK.Api.BusinessLayer.Extensions;
using Sage.PL.FK.Api.Interfaces;
using Sage.PL.FK.Api.Interfaces.Models;
using Sage.PL.FK.Api.Interfaces.Repositories;
using Sage.PL.RMK.ApplicationLayer.ViewModels.BillingPlanInstallmentPeriodViewModels;
using Sage.PL.Users.Interfaces.Services;
using BillingPlanInstallmentPeriod = Sage.PL.RMK.ApplicationLayer.ViewModels.BillingPlanInstallmentPeriodViewModels.BillingPlanInstallmentPeriod;

namespace Sage.PL.RMK.ApplicationLayer.ViewModels
{
    /// <summary>
    /// Group editor built on the installment-creation component: the base's installment-account,
    /// automatic and on-demand collections hold a template of percentages that is applied to every
    /// selected plan, rather than the content of a single plan.
    /// </summary>
    public class EditGroupBillingPlanViewModel : InstallmentsCreationComponentViewModel
    {
        private readonly IShowMessage ShowMessage;
        private readonly IPeriodRepository periodRepository;
        /// <summary>
        /// Read once in the constructor and never refreshed, so when it is false
        /// AutomaticAccountingAllowed returns false for the whole lifetime of this instance,
        /// whatever the setter is given.
        /// </summary>
        private readonly bool IsCostSchemaForAutomaticAccountsInCurrentYear;

        public EditGroupBillingPlanViewModel(IPeriodRepository periodRepository,
            IDateProvider dateProvider,
            IBillingPlanAccountsRepository accountsRepository,
            ICommonLayoutSettingsService commonSettingsService,
            ILoginService loginService,
            IShowMessage showMessage) :
            base(periodRepository, dateProvider, accountsRepository, commonSettingsService, loginService)
        {
            InstallmentAccountType = InstallmentAccountType.Custom;

            this.ShowMessage = showMessage;
            this.periodRepository = periodRepository;
            IsCostSchemaForAutomaticAccountsInCurrentYear =
                periodRepository.IsCostSchemaForAutomaticAccountsInCurrentYear();
            // All three collections share one handler, so adding or removing a row in any of them
            // re-queries CanUpdateBillingPlans; editing a value inside an existing row raises no
            // CollectionChanged and does not re-query it.
            BillingPlanInstallmentAccounts.CollectionChanged += BillingPlanInstallmentAccountsChanged;
            AutomaticAccountings.CollectionChanged += BillingPlanInstallmentAccountsChanged;
            OnDemandAccountings.CollectionChanged += BillingPlanInstallmentAccountsChanged;
            // The update command's enabled state comes from CanUpdateBillingPlans and is refreshed
            // only by the RaiseCanExecuteChanged calls in the collection handler and in the
            // BillingEntriesValue setter.
            UpdateBillingPlansCommand = new DelegateCommand(UpdateBillingPlans, CanUpdateBillingPlans);
            // Removal acts on FocusedBillingPlanInstallmentAccount, not on a command parameter, so
            // the row to delete is whichever one the view last focused.
            RemoveRowCommand = new DelegateCommand(RemoveBillingPlanInstallmentAccount);
            AddRowCommand = new DelegateCommand(AddBillingPlanInstallmentAccount);
        }

        /// <summary>
        /// A group edit has no installment cost, so a new row starts empty; the user enters its
        /// account and percentage.
        /// </summary>
        private void AddBillingPlanInstallmentAccount()
        {
            BillingPlanInstallmentAccounts.Add(new BillingPlanInstallmentAccount(this));
        }

        /// <summary>
        /// A fixed 100 is returned regardless of the rows, matching the way this editor treats
        /// automatic posting costs as percentages; UpdateBillingPlans likewise rejects automatic
        /// totals above 100.
        /// </summary>
        public override decimal GetSumAutomaticAccountingsValue()
        {
            return 100;
        }

        /// <summary>
        /// After each removal the base recalculation of automatic posting values runs, so those
        /// values follow the remaining installment accounts.
        /// </summary>
        private void RemoveBillingPlanInstallmentAccount()
        {
            BillingPlanInstallmentAccounts.Remove(FocusedBillingPlanInstallmentAccount);
            UpdateAutomaticAccountingsValues();
        }

        private bool automaticAccountingAllowed;

        /// <summary>
        /// Getter rule: always false when the current year's cost schema lacks automatic accounts;
        /// otherwise true when the flag was set, or while no installment account row exists.
        /// Example: flag false and no rows gives true; after one row is added it gives false.
        /// </summary>
        public override bool AutomaticAccountingAllowed
        {
            get
            {
                if (!IsCostSchemaForAutomaticAccountsInCurrentYear)
                {
                    return false;
                }

                return automaticAccountingAllowed || !BillingPlanInstallmentAccounts.Any();
            }
            set
            {
                // Clearing the flag also hides the automatic accounting panel, but setting it true
                // does not show the panel; the change notification is raised on every set, even
                // when the value is unchanged.
                automaticAccountingAllowed = value;

                if (!automaticAccountingAllowed)
                {
                    ShowAutomaticAccounting = false;
                }

                OnPropertyChanged("AutomaticAccountingAllowed");
            }
        }

        /// <summary>
        /// Hides the base property so that a set through this type also re-queries the update
        /// command; a set made through a base-class reference skips that re-query.
        /// </summary>
        public new string BillingEntriesValue
        {
            get => base.BillingEntriesValue;
            set
            {
                base.BillingEntriesValue = value;
                UpdateBillingPlansCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Any add, remove or reset in the installment, automatic or on-demand collections can
        /// change whether there is something to apply, so the command's enabled state is refreshed.
        /// </summary>
        private void BillingPlanInstallmentAccountsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            UpdateBillingPlansCommand.RaiseCanExecuteChanged();
        }

        #region CloseView

        public DelegateCommand UpdateBillingPlansCommand { get; set; }

        /// <summary>
        /// Assigned by the host; when it is null, UpdateBillingPlans finishes without closing the
        /// view.
        /// </summary>
        public DelegateCommand CloseView { get; set; }

        /// <summary>
        /// Shared working plan for both UpdateBillingPlans and ShowWarningIfExists: each loads the
        /// selected plans into it one after another through SetBillingPlan, so after either call it
        /// holds the last plan loaded.
        /// </summary>
        public UnitBillingPlanComponentViewModel targetBillingPlan;

        private IEnumerable<BillingPlanRecord> _selectedPlans;
        /// <summary>
        /// Both UpdateBillingPlans and ShowWarningIfExists enumerate this directly, so it must be
        /// assigned before either runs.
        /// </summary>
        public IEnumerable<BillingPlanRecord> SelectedPlans
        {
            set => _selectedPlans = value;
            get => _selectedPlans;
        }

        /// <summary>
        /// True when there is anything to apply: an installment row, a description, or a non-empty
        /// automatic or on-demand list whose panel is shown. Because &amp;&amp; binds tighter than
        /// ||, each list counts only with its own Show flag. Example: automatic rows present,
        /// ShowAutomaticAccounting false and nothing else entered gives false.
        /// </summary>
        public bool CanUpdateBillingPlans()
        {
            if (BillingPlanInstallmentAccounts.Any()
                || !String.IsNullOrEmpty(BillingEntriesValue)
                || (ShowAutomaticAccounting && AutomaticAccountings.Any()
                    || ShowAccountingOnDemand && OnDemandAccountings.Any()))
            {
                return true;
            }

            return false;
        }

        private bool _isWaitIndicatorVisible;
        /// <summary>
        /// Notifies only on a real change, so the repeated false assignments in UpdateBillingPlans
        /// raise at most one notification.
        /// </summary>
        public bool IsWaitIndicatorVisible
        {
            get => _isWaitIndicatorVisible;
            set
            {
                if (_isWaitIndicatorVisible != value)
                {
                    _isWaitIndicatorVisible = value;
                    OnPropertyChanged("IsWaitIndicatorVisible");
                }
            }
        }
        /// <summary>
        /// Runs as async void from the command, so nothing awaits it. The finally block hides the
        /// wait indicator on every exit path, including the early validation returns and any
        /// exception thrown inside the worker task.
        /// </summary>
        public async void UpdateBillingPlans()
        {
            try
            {
                IsWaitIndicatorVisible = true;
                // Checked before any plan is loaded. A row without an account would fail later at
                // Account.Number, so the whole update is refused with an error instead.
                if (BillingPlanInstallmentAccounts.Any(x => x.Account == null))
                {
                    IsWaitIndicatorVisible = false;
                    ShowMessage.ShowError(ErrorMessages.IncorrectInstallmentAccountsMsg, null);
                    return;
                }

                // Automatic costs are percentages here, and either side totalling more than 100 is
                // refused. Example: due rows of 60 and 50 sum to 110 and stop the update.
                if (AutomaticAccountings.Sum(x => x.DueCost) > 100
                    || AutomaticAccountings.Sum(x => x.HaveCost) > 100)
                {
                    IsWaitIndicatorVisible = false;
                    ShowMessage.ShowError(ErrorMessages
                        .AutomaticAdditionalInstallmentsOver100Percent, null);
                    return;
                }

                // All plan loading and editing runs on a thread-pool thread so the wait indicator
                // can show. The view-model's template collections and flags are read from that
                // thread while it runs.
                await Task.Run(() =>
                {
                    // Plans with IsConfirmed true are skipped, while null or false are processed;
                    // a plan with a null Id is skipped too.
                    foreach (var plan in SelectedPlans.Where(x => x.IsConfirmed != true))
                    {
                        if (plan.Id != null)
                        {
                            var refreshBillingPlan = false;
                            // An Id in GUID form identifies a plan whose creation document is
                            // empty. Any other Id makes the plan addressed by its document, record
                            // and year ids, and the .Value calls require all three to be non-null.
                            if (plan.Id.IsGuid())
                            {
                                var billingPlanEmptyDocumentId = new Guid(plan.Id);

                                targetBillingPlan.SetBillingPlan(
                                    BillingPlanId.ForBillingPlanWithEmptyCreationDocumentOfValueId(
                                        billingPlanEmptyDocumentId));
                            }
                            else
                            {
                                targetBillingPlan.SetBillingPlan(
                                    BillingPlanId.ForBillingPlanWithCreationDocumentOfValue(plan.DocumentId.Value,
                                        plan.RecordId.Value, plan.DocumentYearId.Value));
                            }

                            // Only exact Period rows are visited, and the list is snapshotted with
                            // ToList because children of the same collection are removed and added
                            // inside the loop. Billed periods are left entirely untouched.
                            foreach (var period in targetBillingPlan.BillingPlanInstallmentPeriods.Where(x =>
                                x.GetType() == typeof(Period)).ToList())
                            {
                                if (period.IsBilled == false)
                                {
                                    // The period's current children are captured before any
                                    // change: items to be replaced, existing automatic posting
                                    // rows, and existing on-demand posting rows, each matched by
                                    // exact type and ParentId.
                                    var itemList = targetBillingPlan.BillingPlanInstallmentPeriods.Where(x =>
                                        x.GetType() == typeof(PeriodItem) && x.ParentId == period.Id).ToList();

                                    var autoAdditionalAccountings = new List<PeriodAutomaticAdditionalAccountings>();

                                    foreach (PeriodAutomaticAdditionalAccountings autoAcc in targetBillingPlan.BillingPlanInstallmentPeriods.Where(
                                        x => x.GetType() == typeof(PeriodAutomaticAdditionalAccountings) &&
                                             x.ParentId == period.Id))
                                    {
                                        autoAdditionalAccountings.Add(autoAcc);
                                    }

                                    var onDemandAdditionalAccountings = targetBillingPlan.BillingPlanInstallmentPeriods
                                        .Where(x => x.GetType() == typeof(PeriodOnDemandAdditionalAccounting)
                                                    && x.ParentId == period.Id).ToList();

                                    // The period's items are replaced only when the template has
                                    // installment accounts; otherwise the old items stay and only
                                    // the posting sections below may change.
                                    if (BillingPlanInstallmentAccounts.Count() > 0)
                                    {
                                        string description = "";
                                        // Each old item is removed, and the last non-empty Content
                                        // among them becomes the description for the new items.
                                        // Example: contents "A", "" and "B" leave "B". A non-empty
                                        // BillingEntriesValue overrides it.
                                        foreach (BillingPlanInstallmentPeriod item in itemList)
                                        {
                                            description = String.IsNullOrEmpty(item.Content)
                                                ? description
                                                : item.Content;
                                            targetBillingPlan.BillingPlanInstallmentPeriods.Remove(item);
                                        }

                                        if (!String.IsNullOrEmpty(BillingEntriesValue))
                                        {
                                            description = BillingEntriesValue;
                                        }

                                        // Each account gets PreciseValue percent of the period
                                        // value, rounded to two decimals, and the last account
                                        // absorbs the difference so the new items total exactly
                                        // period.Value. Example: 33.33, 33.33 and 33.34 percent of
                                        // 100.01 round to 33.33, 33.33 and 33.34, summing to
                                        // 100.00, so the last becomes 33.35. When the percentages
                                        // do not total 100, the last row takes the whole
                                        // remainder.
                                        decimal sum = 0;
                                        var count = 0;
                                        var installmentAccountsCount = BillingPlanInstallmentAccounts.Count();
                                        foreach (var account in BillingPlanInstallmentAccounts)
                                        {
                                            count++;
                                            var installmentValue =
                                                decimal.Round(account.PreciseValue * period.Value / 100,
                                                    2);
                                            sum += installmentValue;
                                            if (count == installmentAccountsCount && sum != period.Value)
                                            {
                                                installmentValue += period.Value - sum;
                                            }

                                            // New items get Id 0 and copy the period's billing
                                            // references, billed flag and month, so they sit under
                                            // the same period as the items they replace.
                                            targetBillingPlan.BillingPlanInstallmentPeriods.Add(
                                                new PeriodItem
                                                {
                                                    Id = 0,
                                                    ParentId = period.Id,
                                                    Content = description,
                                                    Value = installmentValue,
                                                    Account = account.Account,
                                                    BilledDocumentId = period.BilledDocumentId,
                                                    BilledDocumentRecordId = period.BilledDocumentRecordId,
                                                    BilledDocumentYearId = period.BilledDocumentYearId,
                                                    IsBilled = period.IsBilled,
                                                    Month = period.Month
                                                });
                                        }

                                        // Automatic postings are based on items with 4xx accounts.
                                        // When no template account is 4xx, the existing automatic
                                        // rows are removed and the captured list is emptied, so
                                        // the rescale branch below has nothing to act on.
                                        if (!BillingPlanInstallmentAccounts.Any(x =>
                                                x.Account.Number.Is4xxAcount()) && autoAdditionalAccountings.Any())
                                        {
                                            foreach (var autoAcc in autoAdditionalAccountings)
                                            {
                                                targetBillingPlan.BillingPlanInstallmentPeriods.Remove(autoAcc);
                                            }

                                            autoAdditionalAccountings.Clear();
                                        }

                                        // Set whenever items were replaced, so every plan that
                                        // reaches this point is passed to UpdateBillingPlan even
                                        // if no posting section changes.
                                        refreshBillingPlan = true;
                                    }

                                    // Automatic postings are rebuilt from the template only when
                                    // allowed, when their panel is shown and when the template is
                                    // non-empty; otherwise the else branch may rescale the
                                    // existing ones.
                                    if (this.AutomaticAccountingAllowed && this.ShowAutomaticAccounting &&
                                        AutomaticAccountings.Any())
                                    {
                                        // The base for automatic postings is the sum of this
                                        // period's items on 4xx accounts.
                                        var automaticAccountingsValue = targetBillingPlan
                                            .BillingPlanInstallmentPeriods.Where(x =>
                                                x.GetType() == typeof(PeriodItem) && x.ParentId == period.Id &&
                                                x.Account != null &&
                                                x.Account.Number.Is4xxAcount())
                                            .Sum(x => x.Value);

                                        // With a zero base, because no 4xx items are present, the
                                        // existing automatic rows are kept and no new row is
                                        // added.
                                        if (automaticAccountingsValue > 0)
                                        {
                                            foreach (var autoAcc in autoAdditionalAccountings)
                                            {
                                                targetBillingPlan.BillingPlanInstallmentPeriods.Remove(autoAcc);
                                            }

                                            List<AdditionalAccounting> additionalAccountingsList =
                                                new List<AdditionalAccounting>();
                                            var cost = 0m;

                                            // Each template row's due and have percentages become
                                            // amounts on the 4xx base, and cost collects the due
                                            // percentages only, for the total below.
                                            foreach (AdditionalAccounting additionalAccounting in AutomaticAccountings)
                                            {
                                                if (additionalAccounting.DueCost != 0)
                                                {
                                                    cost += additionalAccounting.DueCost;
                                                }

                                                // accountSide records which side lacks an account:
                                                // Have when there is no have account, otherwise Due
                                                // when there is no due account, and null when both
                                                // are present.
                                                DocumentSideEnum? accountSide = null;
                                                if (additionalAccounting.HaveAccount == null)
                                                {
                                                    accountSide = DocumentSideEnum.Have;
                                                }
                                                else if (additionalAccounting.DueAccount == null)
                                                {
                                                    accountSide = DocumentSideEnum.Due;
                                                }

                                                additionalAccountingsList.Add(new AdditionalAccounting(
                                                    decimal.Round(additionalAccounting.DueCost / 100 * automaticAccountingsValue, 2),
                                                    additionalAccounting.DueAccount,
                                                    decimal.Round(additionalAccounting.HaveCost * automaticAccountingsValue / 100, 2),
                                                    additionalAccounting.HaveAccount,
                                                    accountSide
                                                ));
                                            }

                                            // Target total for the automatic postings, rounded to
                                            // grosze: the sum of the due percentages applied to
                                            // the value on 4xx accounts. Example: 10% and 15% of
                                            // 200.00 give 50.00.
                                            var sumOfAutoAccs = decimal.Round(cost * automaticAccountingsValue / 100, 2);
                                            // The rounded per-row due costs can drift from the
                                            // target; the first row takes the whole
                                            // difference, so this needs at least one entry, which
                                            // the AutomaticAccountings.Any() check above
                                            // guarantees.
                                            if (additionalAccountingsList.Sum(x => x.DueCost) != sumOfAutoAccs)
                                            {
                                                decimal roundOperation = sumOfAutoAccs -
                                                                         additionalAccountingsList.Sum(x =>
                                                                             x.DueCost);
                                                additionalAccountingsList[0].DueCost += roundOperation;
                                            }

                                            // The have side is compared against its own target,
                                            // the sum of the have percentages applied to the same
                                            // value, which equals sumOfAutoAccs when both sides
                                            // carry the same percentages.
                                            var sumOfAutoAccsHave = decimal.Round(AutomaticAccountings.Sum(x => x.HaveCost) * automaticAccountingsValue / 100, 2);
                                            if (additionalAccountingsList.Sum(x => x.HaveCost) != sumOfAutoAccsHave)
                                            {
                                                decimal roundOperation = sumOfAutoAccsHave -
                                                                         additionalAccountingsList.Sum(x =>
                                                                             x.HaveCost);
                                                additionalAccountingsList[0].HaveCost += roundOperation;
                                            }

                                            // One automatic posting row is added per period. Its
                                            // Value is the due-side target and its Account is the
                                            // period's own account; the billing references are
                                            // copied from the period as for the items.
                                            targetBillingPlan.BillingPlanInstallmentPeriods.Add(
                                                new PeriodAutomaticAdditionalAccountings(
                                                    additionalAccountingsList)
                                                {
                                                    Id = 0,
                                                    ParentId = period.Id,
                                                    Content = "",
                                                    Value = sumOfAutoAccs,
                                                    Account = period.Account,
                                                    BilledDocumentId = period.BilledDocumentId,
                                                    BilledDocumentRecordId = period.BilledDocumentRecordId,
                                                    BilledDocumentYearId = period.BilledDocumentYearId,
                                                    IsBilled = period.IsBilled,
                                                    Month = period.Month
                                                });
                                            refreshBillingPlan = true;
                                        }
                                    }
                                    else if (this.AutomaticAccountingAllowed && BillingPlanInstallmentAccounts.Any()
                                                                             && autoAdditionalAccountings != null &&
                                                                             autoAdditionalAccountings.Any())
                                    {
                                        // This recalculation sums every child of the period with a
                                        // 4xx account, not only PeriodItem rows, so existing
                                        // automatic posting rows that carry such an account count
                                        // toward the new base.
                                        var newAutomaticAccountingsValue = targetBillingPlan
                                            .BillingPlanInstallmentPeriods.Where(x =>
                                                x.Account != null && x.Account.Number.Is4xxAcount() &&
                                                x.ParentId == period.Id).Sum(x => x.Value);

                                        // The scale factor is the new 4xx base divided by the old
                                        // one, the replaced items on 4xx accounts; with no old base
                                        // the postings stay as they were.
                                        var oldAutomaticAccountingsValue = itemList.Where(x =>
                                            x.Account != null && x.Account.Number.Is4xxAcount()).Sum(x => x.Value);

                                        // The oldAutomaticAccountingsValue != 0 test inside the
                                        // filter yields no rows when the old base is zero, so the
                                        // division below never runs with a zero divisor. Example:
                                        // old base 200 and new base 300 give a ratio of 1.5,
                                        // turning a due cost of 20 into 30. Scaled values are not
                                        // rounded here. refreshBillingPlan is already true because
                                        // this branch requires installment accounts.
                                        foreach (PeriodAutomaticAdditionalAccountings autoAcc in targetBillingPlan.BillingPlanInstallmentPeriods
                                                     .Where(x => oldAutomaticAccountingsValue != 0 &&
                                                         x.GetType() == typeof(PeriodAutomaticAdditionalAccountings)
                                                         && x.ParentId == period.Id))
                                        {
                                            foreach (var acc in autoAcc.AdditionalAccountings)
                                            {
                                                // Both sides of each existing posting are scaled by
                                                // the same ratio, so their proportions stay as they
                                                // were; the Set methods skip the mirroring of an
                                                // empty side and the lock of a divided one.
                                                acc.SetDueCost(acc.DueCost * (newAutomaticAccountingsValue /
                                                                             oldAutomaticAccountingsValue));
                                                acc.SetHaveCost(acc.HaveCost * (newAutomaticAccountingsValue /
                                                    oldAutomaticAccountingsValue));
                                            }
                                        }
                                    }

                                    // On-demand postings use a wider base than the automatic ones:
                                    // every new item of this period that has any account, not only
                                    // 4xx accounts.
                                    if (ShowAccountingOnDemand && OnDemandAccountings.Any())
                                    {
                                        var onDemandAccountingsValue = targetBillingPlan
                                            .BillingPlanInstallmentPeriods.Where(x =>
                                                x.GetType() == typeof(PeriodItem) && x.ParentId == period.Id &&
                                                x.Account != null)
                                            .Sum(x => x.Value);

                                        // With a zero base the existing on-demand rows stay. Those
                                        // rows were captured before the items were replaced, and
                                        // they are removed through a copied list.
                                        if (onDemandAccountingsValue > 0)
                                        {
                                            foreach (var onDemandAcc in onDemandAdditionalAccountings.ToList())
                                            {
                                                targetBillingPlan.BillingPlanInstallmentPeriods.Remove(onDemandAcc);
                                            }

                                            List<AdditionalAccounting> additionalAccountingsList =
                                                new List<AdditionalAccounting>();
                                            var cost = 0m;

                                            // Built like the automatic rows, except that a missing
                                            // have account is passed as an AccountIdentifier
                                            // instead of null, while accountSide still marks that
                                            // side as Have.
                                            foreach (AdditionalAccounting additionalAccounting in OnDemandAccountings)
                                            {
                                                if (additionalAccounting.DueCost != 0)
                                                {
                                                    cost += additionalAccounting.DueCost;
                                                }

                                                DocumentSideEnum? accountSide = null;
                                                if (additionalAccounting.HaveAccount == null)
                                                {
                                                    accountSide = DocumentSideEnum.Have;
                                                }
                                                else if (additionalAccounting.DueAccount == null)
                                                {
                                                    accountSide = DocumentSideEnum.Due;
                                                }

                                                additionalAccountingsList.Add(new AdditionalAccounting(
                                                    decimal.Round(
                                                        additionalAccounting.DueCost * onDemandAccountingsValue / 100,
                                                        2),
                                                    additionalAccounting.DueAccount,
                                                    decimal.Round(
                                                        additionalAccounting.HaveCost * onDemandAccountingsValue /
                                                        100, 2),
                                                    additionalAccounting.HaveAccount ?? new AccountIdentifier(""),
                                                    accountSide
                                                ));
                                            }

                                            // The same rounding correction as for the automatic
                                            // postings applies here: the first row absorbs the
                                            // difference on each side, against that side's target.
                                            var sumOfOnDemandAccs = decimal.Round(cost * onDemandAccountingsValue / 100, 2);
                                            if (additionalAccountingsList.Sum(x => x.DueCost) != sumOfOnDemandAccs)
                                            {
                                                decimal roundOperation = sumOfOnDemandAccs -
                                                                         additionalAccountingsList.Sum(x =>
                                                                             x.DueCost);
                                                additionalAccountingsList[0].DueCost += roundOperation;
                                            }

                                            var sumOfOnDemandAccsHave = decimal.Round(OnDemandAccountings.Sum(x => x.HaveCost) * onDemandAccountingsValue / 100, 2);
                                            if (additionalAccountingsList.Sum(x => x.HaveCost) != sumOfOnDemandAccsHave)
                                            {
                                                decimal roundOperation = sumOfOnDemandAccsHave -
                                                                         additionalAccountingsList.Sum(x =>
                                                                             x.HaveCost);
                                                additionalAccountingsList[0].HaveCost += roundOperation;
                                            }

                                            // One on-demand posting row is added per period, with
                                            // the due-side target as its Value and the period's
                                            // account.
                                            targetBillingPlan.BillingPlanInstallmentPeriods.Add(
                                                new PeriodOnDemandAdditionalAccounting(
                                                    additionalAccountingsList)
                                                {
                                                    Id = 0,
                                                    ParentId = period.Id,
                                                    Content = "",
                                                    Value = sumOfOnDemandAccs,
                                                    Account = period.Account,
                                                    BilledDocumentId = period.BilledDocumentId,
                                                    BilledDocumentRecordId = period.BilledDocumentRecordId,
                                                    BilledDocumentYearId = period.BilledDocumentYearId,
                                                    IsBilled = period.IsBilled,
                                                    Month = period.Month
                                                });
                                            refreshBillingPlan = true;
                                        }
                                    }
                                }
                            }

                            // Runs for every plan with a non-null Id, even when no period was
                            // rewritten. It sets the description on every unbilled item of any
                            // period, including items left in place because the template had no
                            // installment accounts.
                            if (!String.IsNullOrEmpty(BillingEntriesValue))
                            {
                                foreach (var item in targetBillingPlan.BillingPlanInstallmentPeriods.Where(x =>
                                    x.GetType() == typeof(PeriodItem)))
                                {
                                    if (!item.IsBilled)
                                    {
                                        item.Content = BillingEntriesValue;
                                        refreshBillingPlan = true;
                                    }
                                }
                            }

                            // Only plans that actually changed are passed to UpdateBillingPlan; a
                            // plan whose periods are all billed and that gets no description
                            // change is not updated.
                            if (refreshBillingPlan)
                            {
                                targetBillingPlan.UpdateBillingPlan();
                            }
                        }
                    }
                });
                // Reached only after every selected plan has been processed; an exception skips
                // the close and leaves only the finally block to hide the indicator.
                if (CloseView != null)
                {
                    IsWaitIndicatorVisible = false;
                    CloseView.Execute();
                }
            }
            finally
            {
                IsWaitIndicatorVisible = false;
            }
        }

        #endregion

        /// <summary>
        /// Meant to run before the edit, it collects warnings about selected plans that
        /// UpdateBillingPlans will leave partly or fully unchanged. It also loads plans into
        /// targetBillingPlan, leaving the last loaded plan there.
        /// </summary>
        public void ShowWarningIfExists()
        {
            string message = "";
            // GetValueOrDefault treats a null IsConfirmed as not confirmed, which matches the
            // IsConfirmed != true filter used when updating.
            if (SelectedPlans.Any(x => x.IsConfirmed.GetValueOrDefault()))
            {
                message +=
                    "Zaznaczono zatwierdzone plany. Dla zatwierdzonych planów modyfikacja nie zostanie wykonana." + Environment.NewLine;
            }

            // Unlike the update loop, this also loads confirmed plans, because a billed
            // installment in any selected plan is reported.
            foreach (BillingPlanRecord plan in SelectedPlans)
            {
                if (plan.Id != null)
                {
                    if (plan.Id.IsGuid())
                    {
                        var billingPlanEmptyDocumentId = new Guid(plan.Id);

                        targetBillingPlan.SetBillingPlan(
                            BillingPlanId.ForBillingPlanWithEmptyCreationDocumentOfValueId(
                                billingPlanEmptyDocumentId));
                    }
                    else
                    {
                        var billingPlanId = BillingPlanId.ForBillingPlanWithCreationDocumentOfValue(
                            plan.DocumentId.Value, plan.RecordId.Value, plan.DocumentYearId.Value);

                        targetBillingPlan.SetBillingPlan(billingPlanId);
                    }

                    // Any row of the loaded plan counts, of whatever type. The loop stops at the
                    // first plan with a billed row, so this message is appended at most once and
                    // later plans are not loaded.
                    if (targetBillingPlan.BillingPlanInstallmentPeriods.Any(
                        x => x.IsBilled))
                    {
                        message +=
                            "Zaznaczono plany z rozliczonymi ratami. Rozliczone raty nie zostaną zmodyfikowane. ";
                        break;
                    }
                }
            }

            // The warning is shown only when at least one condition matched; when both did, the
            // two messages appear together in one warning.
            if (message != "")
            {
                ShowMessage.ShowWarning(message, null);
            }
        }
    }
}

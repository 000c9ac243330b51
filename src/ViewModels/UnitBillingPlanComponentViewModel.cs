/*
 * Edits a billing plan's installment schedule for a view. It loads a BillingPlan's installment
 * periods into one flat observable list of rows, lets commands add, copy, remove and split those
 * rows, and turns them back into domain objects for saving. SetBillingPlan or
 * SetBillingPlanInstalmentPeriods fills the list and the cost fields, and each row edit raises
 * ElementChanged, which revalidates accounts and re-totals the parent row and the remaining cost.
 * Correction documents are held as snapshots beside the rows and kept in step with the BillingPlan
 * instance. UpdateBillingPlan validates accounts through the accounts repository, rebuilds periods
 * and corrections, and dispatches an UpdateBillingPlanCommand, raising BusinessException on
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel.Utils;
using Sage.PL.FK.Api.Interfaces;
using Sage.PL.FK.Api.Interfaces.Models;
using Sage.PL.FK.Api.Interfaces.Repositories;
using Sage.PL.FK.Api.Interfaces.Repositories.BillingPlanDal;
using Sage.PL.RMK.ApplicationLayer.Commands;
using Sage.PL.RMK.ApplicationLayer.Helpers;
using Sage.PL.RMK.ApplicationLayer.Interfaces;
using Sage.PL.RMK.ApplicationLayer.ViewModels.BillingPlanInstallmentPeriodViewModels;
using Sage.PL.RMK.ApplicationLayer.Utils;
using Sage.PL.Users.Interfaces.Services;
using Sage.PL.Common.Interfaces;
using Prism.Commands;
using Sage.PL.App.Interfaces;
using BillingPlanInstallmentPeriod = Sage.PL.RMK.ApplicationLayer.ViewModels.BillingPlanInstallmentPeriodViewModels.BillingPlanInstallmentPeriod;
using DomainBillingPlanInstallmentPeriod = Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel.BillingPlanInstallmentPeriod;

namespace Sage.PL.RMK.ApplicationLayer.ViewModels
{
    /// <summary>
    /// Rows of BillingPlanInstallmentPeriods form a two-level tree inside one flat list. A Period
    /// row is a parent, and PeriodItem, PeriodAutomaticAdditionalAccountings and
    /// PeriodOnDemandAdditionalAccounting rows point to it through a ParentId equal to its Id.
    /// Parents are found with First or Single on Id, so Ids must stay unique across the whole list;
    /// new rows take the current maximum Id plus one. A Period's Value holds the sum of its
    /// children's values and is refreshed by UpdatePeriodValueSum after edits.
    /// </summary>
    public class UnitBillingPlanComponentViewModel : RMKViewModelBase
    {
        private readonly IPeriodRepository periodRepository;

        /// <summary>
        /// Creates the row and correction collections first and subscribes to ElementChanged, so
        /// edits to rows loaded later by SetBillingPlan are seen. The cost-schema flag for
        /// automatic accounts is read from the period repository once, here.
        /// CanAutomaticAccountingsPeriodItem uses that stored answer for the life of the instance.
        /// </summary>
        public UnitBillingPlanComponentViewModel(
            IRmkModuleNavigator rmkModuleNavigator,
            IBillingPlanRepository billingPlanRepository,
            MessageDispatcher messageDispatcher,
            IBillingPlanAccountsRepository accountRepository,
            IShowMessage showMessageService,
            IDateProvider dateProvider,
            ICommonLayoutSettingsService settingsService,
            ILoginService loginService,
            IPeriodRepository periodRepository,
            IBillingPlanDimensioningUIService dimensionHelper) : base(loginService, settingsService)
        {
            CorrectionDocuments = new ObservableCollection<BillingPlanCorrectionDocument.BillingPlanCorrectionDocumentSnapshot>();
            BillingPlanInstallmentPeriods = new ObservableElementsCollection<BillingPlanInstallmentPeriod>();
            BillingPlanInstallmentPeriods.ElementChanged += this.OnBillingPlanInstallmentChanged;
            this.periodRepository = periodRepository;
            // InitializeCommands only binds method references, so it can run before the services
            // below are stored. The commands use those services only when they are executed or
            // queried.
            this.InitializeCommands();
            this.rmkModuleNavigator = rmkModuleNavigator;
            this.billingPlanRepository = billingPlanRepository;
            this.messageDispatcher = messageDispatcher;
            this.accountRepository = accountRepository;
            this.showMessageService = showMessageService;
            this.dateProvider = dateProvider;
            this.dimensionHelper = dimensionHelper;
            this.isCostSchemaForAutomaticAccountsInCurrentYear = periodRepository.IsCostSchemaForAutomaticAccountsInCurrentYear();
        }



        readonly IRmkModuleNavigator rmkModuleNavigator;
        readonly IBillingPlanRepository billingPlanRepository;
        readonly MessageDispatcher messageDispatcher;
        readonly IBillingPlanAccountsRepository accountRepository;
        readonly IShowMessage showMessageService;
        /// <summary>
        /// Holds the plan being edited. It is null until SetBillingPlan,
        /// SetBillingPlanInstalmentPeriods or the BillingPlan setter supplies one. AddCorrection
        /// checks for null, while the other users of this field read it directly.
        /// </summary>
        BillingPlan billingPlan;
        readonly IDateProvider dateProvider;
        readonly IBillingPlanDimensioningUIService dimensionHelper;
        bool isCostSchemaForAutomaticAccountsInCurrentYear = false;

        /// <summary>
        /// Replaces the plan reference without reloading rows, resetting costs or raising a change
        /// notification. Use SetBillingPlan or SetBillingPlanInstalmentPeriods to refresh the view.
        /// </summary>
        public BillingPlan BillingPlan
        {
            get => this.billingPlan;
            set
            {
                this.billingPlan = value;
            }
        }

        /// <summary>
        /// Runs for each property change of any row in BillingPlanInstallmentPeriods. It first
        /// refreshes command availability for the selected row. It then replaces accounts that the
        /// accounts repository does not know for the current year with their Invalidate() result.
        /// Last, it re-totals the changed row's parent and the remaining plan cost.
        /// </summary>
        private void OnBillingPlanInstallmentChanged(ObservableElementsCollection<BillingPlanInstallmentPeriod> sender, ElementChangedEventArgs<BillingPlanInstallmentPeriod> args)
        {
            // Only the selected row can change what the insert and remove-item commands allow, so
            // only its change re-queries them.
            if (args.Element == this.SelectedBillingPlanInstallmentPeriod)
            {
                this.InsertInstallmentPeriodItemCommand.RaiseCanExecuteChanged();
                this.InsertDivisionCommand.RaiseCanExecuteChanged();
                this.RemoveInstallmentPeriodItemCommand.RaiseCanExecuteChanged();
            }
            // When a row's Account changes, it is checked against the current year. An unknown
            // account is replaced by its Invalidate() result rather than the edit being rejected.
            if (args.ElementChangedArgs.PropertyName == nameof(PeriodItem.Account) &&
                !this.AccountIsValid(args.Element.Account))
            {
                args.Element.Account = args.Element.Account.Invalidate();
            }
            // Changes to the selected entry inside an additional-accounting row arrive under
            // property names that start with SelectedAdditionalAccounting. The DueAccount or
            // HaveAccount suffix tells which side of that entry to check.
            if (args.ElementChangedArgs.PropertyName.StartsWith("SelectedAdditionalAccounting"))
            {
                AdditionalAccounting am;
                // Rows other than PeriodAutomaticAdditionalAccountings are cast to
                // PeriodOnDemandAdditionalAccounting to reach their selected entry.
                switch (args.Element)
                {
                    case PeriodAutomaticAdditionalAccountings paa:
                        am = paa.SelectedAdditionalAccounting;
                        break;
                    default:
                        am = ((PeriodOnDemandAdditionalAccounting)args.Element).SelectedAdditionalAccounting;
                        break;
                }
                if (args.ElementChangedArgs.PropertyName.EndsWith("DueAccount") && !this.AccountIsValid(am.DueAccount))
                {
                    am.DueAccount = am.DueAccount.Invalidate();
                }
                if (args.ElementChangedArgs.PropertyName.EndsWith("HaveAccount") && !this.AccountIsValid(am.HaveAccount))
                {
                    am.HaveAccount = am.HaveAccount.Invalidate();
                }
            }
            // ParentId 0 marks a row with no parent, such as the Period rows built in this class,
            // so there is no parent total to refresh. Edits on a parent row therefore skip the
            // remaining-cost update below.
            if (args.Element.ParentId == 0)
            {
                return;
            }
            // For example, changing an item from 100 to 120 in a period holding items 100 and 50
            // lowers LeftBillingPlanCost by 20. UpdatePeriodValueSum then raises the Period's
            // Value from 150 to 170.
            this.CalculateLeftBillingPlanCost();
            this.UpdatePeriodValueSum(args.Element.ParentId);
        }

        /// <summary>
        /// Loads rows from an in-memory plan, while SetBillingPlan reads the plan from the
        /// repository. Correction documents are cleared and not reloaded here, so the correction
        /// cost stays 0 and LeftBillingPlanCost equals BillingPlanCost minus the item values.
        /// </summary>
        public void SetBillingPlanInstalmentPeriods(BillingPlan bp)
        {
            this.billingPlan = bp;
            // Both collections are cleared before mapping because the mapper numbers rows from 1
            // and appends them, so old rows would share Ids with the new ones.
            this.CorrectionDocuments.Clear();
            this.BillingPlanInstallmentPeriods.Clear();
            this.BillingPlanCorrectionCost = 0M;
            this.BillingPlanCost = bp.BillingPlanCost.Amount;
            this.MapToPresentedBillingPlanInstallmentPeriods(this.billingPlan.BillingPlanInstallmentPeriods);
            // Recomputed last, once the rows exist, because the BillingPlanCost setter does not
            // recompute the remaining cost itself.
            this.CalculateLeftBillingPlanCost();
        }

        /// <summary>
        /// Reads the plan by id and rebuilds the rows as SetBillingPlanInstalmentPeriods does.
        /// Correction snapshots and the correction cost are loaded only when the plan is persisted;
        /// otherwise the correction cost stays 0.
        /// </summary>
        public void SetBillingPlan(BillingPlanId bpId)
        {
            this.billingPlan = this.billingPlanRepository.Read(bpId);
            this.CorrectionDocuments.Clear();
            this.BillingPlanInstallmentPeriods.Clear();
            this.BillingPlanCorrectionCost = 0M;
            this.BillingPlanCost = this.billingPlan.BillingPlanCost.Amount;
            this.MapToPresentedBillingPlanInstallmentPeriods(this.billingPlan.BillingPlanInstallmentPeriods);
            if (this.billingPlan.IsPersisted)
            {
                this.MapToCorrectionDocuments(this.billingPlan.BillingPlanCorrectionDocuments);
                // When this value changes, the setter already recomputes LeftBillingPlanCost. The
                // call below covers plans whose correction cost is unchanged or that are not
                // persisted.
                this.BillingPlanCorrectionCost = this.billingPlan.BillingPlanCorrectionCost;
            }
            this.CalculateLeftBillingPlanCost();
        }

        /// <summary>
        /// Converts the rows back into domain installment periods, one for each Period row, in list
        /// order. Each Period collects its PeriodItem children as items, the first automatic and
        /// first on-demand row with its ParentId as additional items, and its billed document when
        /// IsBilled is set. Throws BusinessException when a child item lacks an account.
        /// </summary>
        public IReadOnlyList<DomainBillingPlanInstallmentPeriod> GetBillingPlanInstallmentPeriods()
        {
            var planInstallmentPeriods = new List<DomainBillingPlanInstallmentPeriod>();
            foreach (var periodToModel in this.BillingPlanInstallmentPeriods.OfType<Period>())
            {
                // The account check scans all child PeriodItems, not only this Period's, and
                // repeats once per Period. With no Period rows in the list it does not run.
                if (this.BillingPlanInstallmentPeriods.OfType<PeriodItem>().Any(x => x.ParentId != 0 && x.Account == null))
                {
                    throw new BusinessException("Wszystkie elementy rozksięgowań raty muszą mieć konto.");
                }
                // Items are matched to the Period by ParentId. Only the account number is carried
                // over, wrapped in a DocumentAccount, together with the value and content.
                var planInstallmentPeriodItems = this.BillingPlanInstallmentPeriods
                    .OfType<PeriodItem>()
                    .Where(x => x.ParentId == periodToModel.Id)
                    .Select(x => new BillingPlanInstallmentPeriodItem(new DocumentAccount(x.Account.Number), x.Value, x.Content))
                    .ToList();
                InstallmentPeriodBillingDocument periodBillingDocument;
                // A billed Period must carry all three billed document ids, because their Value is
                // read. An unbilled Period gets an empty billing document.
                if (periodToModel.IsBilled)
                {
                    periodBillingDocument = InstallmentPeriodBillingDocument.OfValues(periodToModel.BilledDocumentId.Value, periodToModel.BilledDocumentRecordId.Value, periodToModel.BilledDocumentYearId.Value);
                }
                else
                {
                    periodBillingDocument = InstallmentPeriodBillingDocument.CreateEmpty();
                }

                // A Period with no additional row of a kind gets an empty list. Null DueAccount or
                // HaveAccount values pass on as null account numbers.
                var automaticAdditionalAccounts = this.BillingPlanInstallmentPeriods
                    .OfType<PeriodAutomaticAdditionalAccountings>()
                    .FirstOrDefault(x => x.ParentId == periodToModel.Id) == null
                    ? new List<BillingPlanInstallmentPeriodAdditionalItem>()
                    : this.BillingPlanInstallmentPeriods
                    .OfType<PeriodAutomaticAdditionalAccountings>()
                    .FirstOrDefault(x => x.ParentId == periodToModel.Id)
                    .AdditionalAccountings
                    .Select(x => new BillingPlanInstallmentPeriodAdditionalItem(x.DueCost, x.DueAccount?.Number, x.HaveCost, x.HaveAccount?.Number, x.DivisionSide))
                    .ToList();
                var onDemandAdditionalAccounts = this.BillingPlanInstallmentPeriods
                    .OfType<PeriodOnDemandAdditionalAccounting>()
                    .FirstOrDefault(x => x.ParentId == periodToModel.Id) == null
                    ? new List<BillingPlanInstallmentPeriodAdditionalItem>()
                    : this.BillingPlanInstallmentPeriods
                    .OfType<PeriodOnDemandAdditionalAccounting>()
                    .FirstOrDefault(x => x.ParentId == periodToModel.Id)
                    .AdditionalAccountings
                    .Select(x => new BillingPlanInstallmentPeriodAdditionalItem(x.DueCost, x.DueAccount?.Number, x.HaveCost, x.HaveAccount?.Number, x.DivisionSide))
                    .ToList();

                // Only Month is taken from the Period row itself. Its Value is not passed to the
                // domain period.
                planInstallmentPeriods.Add(DomainBillingPlanInstallmentPeriod.RestoreFrom(periodToModel.Month, planInstallmentPeriodItems, periodBillingDocument, automaticAdditionalAccounts, onDemandAdditionalAccounts));

            }
            return planInstallmentPeriods;
        }

        /// <summary>
        /// Rebuilds domain correction documents from the held snapshots in list order. An empty
        /// snapshot list gives an empty result.
        /// </summary>
        public IReadOnlyList<BillingPlanCorrectionDocument> GetBillingPlanCorrectionDocuments()
        {
            var billingPlanCorrectionDocumentsResult = new List<BillingPlanCorrectionDocument>();
            foreach (var snapshot in this.CorrectionDocuments)
            {
                var billingPlanCorrectionDocument = BillingPlanCorrectionDocument.RestoreFromSnapshot(snapshot);
                billingPlanCorrectionDocumentsResult.Add(billingPlanCorrectionDocument);
            }
            return billingPlanCorrectionDocumentsResult;
        }

        /// <summary>
        /// Appends view rows for each domain period. Parents get Ids 1..N in input order, and
        /// children take Ids from N+1 upward, so the two ranges do not overlap. For two periods,
        /// the first with two items and automatic accountings and the second with one item,
        /// children get 3, 4 and 5 under parent 1, then 6 under parent 2. Each period's children
        /// are added before its Period row.
        /// </summary>
        private void MapToPresentedBillingPlanInstallmentPeriods(IReadOnlyList<DomainBillingPlanInstallmentPeriod> billingPlanBillingPlanInstallmentPeriods)
        {
            var parentId = 1;
            var id = billingPlanBillingPlanInstallmentPeriods.Count() + 1;
            foreach (var billingPlanInstallmentPeriod in billingPlanBillingPlanInstallmentPeriods)
            {
                // Running total of this period's item values, later set as the Period row's Value.
                // Additional accountings do not add to it.
                decimal value = 0;
                // Children copy the period's billed state and billed document ids. This makes
                // billed checks on a selected child give the same answer as on its parent.
                var isBilled = billingPlanInstallmentPeriod.IsBilled;
                foreach (var billingPlanInstallmentPeriodItem in billingPlanInstallmentPeriod.BillingPlanInstallmentPeriodItems)
                {
                    value += billingPlanInstallmentPeriodItem.Value;
                    var billingPlanInstallmentPeriodDetail = new PeriodItem
                    {
                        ParentId = parentId,
                        Id = id,
                        Account = new AccountIdentifier(billingPlanInstallmentPeriodItem.Account.Number),
                        Content = billingPlanInstallmentPeriodItem.Description,
                        IsBilled = isBilled,
                        BilledDocumentId = !isBilled ? null : billingPlanInstallmentPeriod.InstallmentPeriodBillingDocument.DocumentId,
                        BilledDocumentRecordId = !isBilled ? null : billingPlanInstallmentPeriod.InstallmentPeriodBillingDocument.DocumentRecordId,
                        BilledDocumentYearId = !isBilled ? null : billingPlanInstallmentPeriod.InstallmentPeriodBillingDocument.DocumentYearId
                    };

                    billingPlanInstallmentPeriodDetail.SetValue(billingPlanInstallmentPeriodItem.Value);

                    this.BillingPlanInstallmentPeriods.Add(billingPlanInstallmentPeriodDetail);
                    id++;
                }

                // Each non-empty list of automatic additional accounts becomes one row holding all
                // its entries. Missing account numbers become AccountIdentifier.Empty instead of
                // null.
                if (billingPlanInstallmentPeriod.AutomaticAdditionalAccounts.Any())
                {
                    var additionalAccountings = new List<AdditionalAccounting>();
                    foreach (var billingPlanInstallmentPeriodAdditionalItem in billingPlanInstallmentPeriod.AutomaticAdditionalAccounts)
                    {
                        var additionalAccounting = new AdditionalAccounting(billingPlanInstallmentPeriodAdditionalItem.DueCost,
                            billingPlanInstallmentPeriodAdditionalItem.DueAccount != null ? new AccountIdentifier(billingPlanInstallmentPeriodAdditionalItem.DueAccount) : AccountIdentifier.Empty,
                            billingPlanInstallmentPeriodAdditionalItem.HaveCost,
                            billingPlanInstallmentPeriodAdditionalItem.HavAccount != null ? new AccountIdentifier(billingPlanInstallmentPeriodAdditionalItem.HavAccount) : AccountIdentifier.Empty,
                            billingPlanInstallmentPeriodAdditionalItem.DivisionSide);

                        additionalAccountings.Add(additionalAccounting);
                    }

                    var billingPlanInstallmentPeriodAdditional = new PeriodAutomaticAdditionalAccountings(additionalAccountings)
                    {
                        ParentId = parentId,
                        Id = id,
                        IsBilled = isBilled
                    };
                    id++;
                    this.BillingPlanInstallmentPeriods.Add(billingPlanInstallmentPeriodAdditional);
                }
                // On-demand additional accounts get their own single row in the same way, with the
                // next Id.
                if (billingPlanInstallmentPeriod.OnDemandAdditionalAccounts.Any())
                {
                    var additionalAccountings = new List<AdditionalAccounting>();
                    foreach (var billingPlanInstallmentPeriodAdditionalItem in billingPlanInstallmentPeriod.OnDemandAdditionalAccounts)
                    {
                        var additionalAccounting = new AdditionalAccounting(billingPlanInstallmentPeriodAdditionalItem.DueCost,
                            billingPlanInstallmentPeriodAdditionalItem.DueAccount != null ? new AccountIdentifier(billingPlanInstallmentPeriodAdditionalItem.DueAccount) : AccountIdentifier.Empty, 
                            billingPlanInstallmentPeriodAdditionalItem.HaveCost,
                            billingPlanInstallmentPeriodAdditionalItem.HavAccount != null ? new AccountIdentifier(billingPlanInstallmentPeriodAdditionalItem.HavAccount) : AccountIdentifier.Empty, 
                            billingPlanInstallmentPeriodAdditionalItem.DivisionSide);

                        additionalAccountings.Add(additionalAccounting);
                    }

                    var billingPlanInstallmentPeriodAdditional = new PeriodOnDemandAdditionalAccounting(additionalAccountings)
                    {
                        ParentId = parentId,
                        Id = id,
                        IsBilled = isBilled
                    };
                    id++;
                    this.BillingPlanInstallmentPeriods.Add(billingPlanInstallmentPeriodAdditional);
                }

                // The Period row gets an empty account and empty content. Its Month comes from the
                // domain period and its Value from the item total above, so items 100 and 50 give
                // a Value of 150.
                var period = new Period
                {
                    Id = parentId,
                    Account = new AccountIdentifier(string.Empty),
                    Content = string.Empty,
                    Month = billingPlanInstallmentPeriod.MonthAndYear,
                    IsBilled = isBilled,
                    BilledDocumentId = !isBilled ? null : billingPlanInstallmentPeriod.InstallmentPeriodBillingDocument.DocumentId,
                    BilledDocumentRecordId = !isBilled ? null : billingPlanInstallmentPeriod.InstallmentPeriodBillingDocument.DocumentRecordId,
                    BilledDocumentYearId = !isBilled ? null : billingPlanInstallmentPeriod.InstallmentPeriodBillingDocument.DocumentYearId
                };
                period.SetValue(value);
                this.BillingPlanInstallmentPeriods.Add(period);

                // parentId advances once per domain period, keeping each parent Id equal to its
                // 1-based position in the input.
                parentId++;
            }
        }

        /// <summary>
        /// Appends a snapshot of each domain correction document. It does not clear
        /// CorrectionDocuments, so callers clear it first.
        /// </summary>
        private void MapToCorrectionDocuments(IReadOnlyList<BillingPlanCorrectionDocument> billingPlanBillingPlanCorrectionDocuments)
        {
            foreach (var billingPlanCorrectionDocument in billingPlanBillingPlanCorrectionDocuments)
            {
                var snapshot = billingPlanCorrectionDocument.GetSnapshot();
                this.CorrectionDocuments.Add(snapshot);
            }
        }

        /// <summary>
        /// The flat row list shown in the grid. The ElementChanged handler is attached in the
        /// constructor, so a list assigned through this setter does not have that handler attached.
        /// </summary>
        public ObservableElementsCollection<BillingPlanInstallmentPeriod> BillingPlanInstallmentPeriods { get; set; }

        /// <summary>
        /// Changing the selection re-queries each command whose availability depends on the
        /// selected row, so buttons enable and disable as the grid selection moves.
        /// </summary>
        public BillingPlanInstallmentPeriod SelectedBillingPlanInstallmentPeriod
        {
            get => this.selectedBillingPlanInstallmentPeriod;
            set
            {
                this.selectedBillingPlanInstallmentPeriod = value;
                this.OnPropertyChanged(nameof(this.SelectedBillingPlanInstallmentPeriod));
                this.RemoveInstallmentPeriodCommand.RaiseCanExecuteChanged();
                this.InsertInstallmentPeriodItemCommand.RaiseCanExecuteChanged();
                this.InsertAutomaticAccountingsPeriodItemCommand.RaiseCanExecuteChanged();
                this.InsertOnDemandsAccountingsPeriodItemCommand.RaiseCanExecuteChanged();
                this.RemoveInstallmentPeriodItemCommand.RaiseCanExecuteChanged();
                this.MultiplyInstallmentPeriodCommand.RaiseCanExecuteChanged();
                this.InsertDivisionCommand.RaiseCanExecuteChanged();
            }
        }

        public ObservableCollection<BillingPlanCorrectionDocument.BillingPlanCorrectionDocumentSnapshot> CorrectionDocuments { get; set; }

        /// <summary>
        /// Nullable because the snapshot is a value type. The setter re-queries
        /// RemoveCorrectionCommand, which is enabled only while a value is present.
        /// </summary>
        public BillingPlanCorrectionDocument.BillingPlanCorrectionDocumentSnapshot? SelectedCorrectionDocument
        {
            get => this.selectedCorrectionDocument;
            set
            {
                this.selectedCorrectionDocument = value;
                this.RemoveCorrectionCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Also announces FullBillingPlanCost, which is derived from this value. Unlike
        /// BillingPlanCorrectionCost, it does not recompute LeftBillingPlanCost, so callers run
        /// CalculateLeftBillingPlanCost after setting it.
        /// </summary>
        public decimal BillingPlanCost
        {
            get => this.billingPlanCost;
            set
            {
                if (this.billingPlanCost != value)
                {
                    this.billingPlanCost = value;
                    this.OnPropertyChanged(nameof(this.BillingPlanCost));
                    this.OnPropertyChanged(nameof(this.FullBillingPlanCost));
                }
            }
        }

        /// <summary>
        /// Changing the correction cost announces FullBillingPlanCost and recomputes
        /// LeftBillingPlanCost. Setting the same value again does nothing.
        /// </summary>
        public decimal BillingPlanCorrectionCost
        {
            get => this.billingPlanCorrectionCost;
            set
            {
                if (this.billingPlanCorrectionCost != value)
                {
                    this.billingPlanCorrectionCost = value;
                    this.OnPropertyChanged(nameof(this.BillingPlanCorrectionCost));
                    this.OnPropertyChanged(nameof(this.FullBillingPlanCost));
                    this.CalculateLeftBillingPlanCost();
                }
            }
        }
        /// <summary>
        /// Computed on each read, with no field behind it. The two setters above announce its
        /// changes. For a cost of 1000 and a correction of -200 it reads 800.
        /// </summary>
        public decimal FullBillingPlanCost
        {
            get => this.BillingPlanCost + this.BillingPlanCorrectionCost;
        }

        /// <summary>
        /// Written by CalculateLeftBillingPlanCost. A change notification is raised only when the
        /// value differs.
        /// </summary>
        public decimal LeftBillingPlanCost
        {
            get => this.leftBillingPlanCost;
            set
            {
                if (this.leftBillingPlanCost != value)
                {
                    this.leftBillingPlanCost = value;
                    this.OnPropertyChanged(nameof(this.LeftBillingPlanCost));
                }
            }
        }

        decimal billingPlanCost;
        decimal billingPlanCorrectionCost;
        decimal leftBillingPlanCost;
        /// <summary>
        /// Record id passed to the correction view in AddCorrection. It stays 0 until SetRecordId
        /// is called.
        /// </summary>
        int recordId;
        bool readOnly;

        /// <summary>
        /// The setter notifies on every assignment, even when the value is unchanged.
        /// </summary>
        public bool ReadOnly
        {
            get => this.readOnly;
            set
            {
                this.readOnly = value;
                this.OnPropertyChanged(nameof(this.ReadOnly));
            }
        }

        /// <summary>
        /// The insert-period and add-correction commands have no can-execute check and stay
        /// enabled. The others are governed by the Check and Can methods below, which are
        /// re-queried when the selection changes.
        /// </summary>
        private void InitializeCommands()
        {
            this.InsertInstallmentPeriodCommand = new DelegateCommand(this.InsertInstallmentPeriod);
            this.RemoveInstallmentPeriodCommand = new DelegateCommand(this.RemoveInstallmentPeriod, this.CheckCanRemoveBillingPlanInstallmentPeriod);
            this.MultiplyInstallmentPeriodCommand = new DelegateCommand(this.MultiplyBillingPlanInstallmentPeriod, this.CheckCanMultiplyBillingPlanInstallmentPeriod);
            this.InsertInstallmentPeriodItemCommand = new DelegateCommand(this.InsertInstallmentPeriodItem, this.CheckCanInsertInstallmentPeriodItem);
            this.InsertAutomaticAccountingsPeriodItemCommand = new DelegateCommand(this.InsertAutomaticAccountingsPeriodItem, this.CanAutomaticAccountingsPeriodItem);
            this.InsertOnDemandsAccountingsPeriodItemCommand = new DelegateCommand(this.InsertOnDemandsAccountingsPeriodItem, this.CanOnDemandsPeriodItem);
            this.InsertDivisionCommand = new DelegateCommand(this.InsertDivision, this.CheckInsertDivision);
            this.RemoveInstallmentPeriodItemCommand = new DelegateCommand(this.RemoveInstallmentPeriodItem, this.CheckCanRemoveBillingPlanInstallmentPeriodItem);
            this.AddCorrectionCommand = new DelegateCommand(this.AddCorrection);
            this.RemoveCorrectionCommand = new DelegateCommand(this.RemoveCorrection, this.CanRemoveCorrection);
            this.DimensioningCommand = new DelegateCommand(this.Dimension, this.CanDimension);
        }

        BillingPlanInstallmentPeriod selectedBillingPlanInstallmentPeriod;
        BillingPlanCorrectionDocument.BillingPlanCorrectionDocumentSnapshot? selectedCorrectionDocument;

        public DelegateCommand InsertInstallmentPeriodCommand { get; private set; }
        public DelegateCommand RemoveInstallmentPeriodCommand { get; private set; }
        public DelegateCommand InsertDivisionCommand { get; private set; }
        public DelegateCommand MultiplyInstallmentPeriodCommand { get; private set; }
        public DelegateCommand InsertInstallmentPeriodItemCommand { get; private set; }
        public DelegateCommand InsertAutomaticAccountingsPeriodItemCommand { get; private set; }
        public DelegateCommand InsertOnDemandsAccountingsPeriodItemCommand { get; private set; }
        public DelegateCommand RemoveInstallmentPeriodItemCommand { get; private set; }
        public DelegateCommand AddCorrectionCommand { get; private set; }
        public DelegateCommand RemoveCorrectionCommand { get; private set; }
        public DelegateCommand DimensioningCommand { get; private set; }
        /// <summary>
        /// On-demand accountings can be added only to an unbilled Period row that has no
        /// PeriodOnDemandAdditionalAccounting child yet. Through this command, each Period
        /// therefore gets at most one such row.
        /// </summary>
        private bool CanOnDemandsPeriodItem()
        {
            if (this.SelectedBillingPlanInstallmentPeriod == null)
            {
                return false;
            }
            if (this.SelectedBillingPlanInstallmentPeriod is BillingPlanInstallmentPeriod periodToCheck && periodToCheck.IsBilled)
            {
                return false;
            }
            if (!(this.SelectedBillingPlanInstallmentPeriod is Period))
            {
                return false;
            }
            if (this.SelectedBillingPlanInstallmentPeriod is PeriodAutomaticAdditionalAccountings)
            {
                return false;
            }
            if (this.SelectedBillingPlanInstallmentPeriod is PeriodOnDemandAdditionalAccounting)
            {
                return false;
            }
            if (this.BillingPlanInstallmentPeriods.Any(x => x.ParentId == this.SelectedBillingPlanInstallmentPeriod.Id && x.GetType() == typeof(PeriodOnDemandAdditionalAccounting)))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Adds an on-demand row holding one empty entry under the selected Period. A billed
        /// selection throws BusinessException, and a selected child row leads to no change.
        /// </summary>
        private void InsertOnDemandsAccountingsPeriodItem()
        {
            if (this.SelectedBillingPlanInstallmentPeriod == null)
            {
                return;
            }
            if (this.SelectedBillingPlanInstallmentPeriod.IsBilled)
            {
                throw new BusinessException("Nie można dodać rozksięgowania do rozliczonej raty");
            }
            if (this.SelectedBillingPlanInstallmentPeriod is Period period)
            {
                var list = new List<AdditionalAccounting>();
                list.Add(new AdditionalAccounting());
                var parentId = period.Id;
                // The new Id is the list maximum plus one, and the Month is copied from the parent
                // row found by Id.
                this.BillingPlanInstallmentPeriods.Add(new PeriodOnDemandAdditionalAccounting(list)
                {
                    ParentId = parentId,
                    Id = this.BillingPlanInstallmentPeriods.Max(x => x.Id) + 1,
                    Month = this.BillingPlanInstallmentPeriods.First(x => x.Id == parentId).Month
                });
            }
        }

        /// <summary>
        /// Automatic accountings need several conditions: the cost-schema flag read at
        /// construction, an unbilled Period row with no automatic row yet, and at least one
        /// PeriodItem child on a 4xx account. That PeriodItem supplies the starting amount in
        /// InsertAutomaticAccountingsPeriodItem.
        /// </summary>
        private bool CanAutomaticAccountingsPeriodItem()
        {
            if (!this.isCostSchemaForAutomaticAccountsInCurrentYear)
            {
                return false;
            }
            if (this.SelectedBillingPlanInstallmentPeriod == null)
            {
                return false;
            }
            if(this.SelectedBillingPlanInstallmentPeriod is BillingPlanInstallmentPeriod periodToCheck && periodToCheck.IsBilled)
            {
                return false;
            }
            if (!(this.SelectedBillingPlanInstallmentPeriod is Period))
            {
                return false;
            }
            if (this.SelectedBillingPlanInstallmentPeriod is PeriodAutomaticAdditionalAccountings)
            {
                return false;
            }
            if (this.SelectedBillingPlanInstallmentPeriod is PeriodOnDemandAdditionalAccounting)
            {
                return false;
            }
            if (this.BillingPlanInstallmentPeriods.Any(x => x.ParentId == this.SelectedBillingPlanInstallmentPeriod.Id && x.GetType() == typeof(PeriodAutomaticAdditionalAccountings)))
            {
                return false;
            }
            if (!this.BillingPlanInstallmentPeriods.Any(x => x.ParentId == this.SelectedBillingPlanInstallmentPeriod.Id && x.GetType() == typeof(PeriodItem) && x.Account.Number.Is4xxAcount()))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Adds an automatic row under the selected Period with a single entry, whose due and have
        /// sides both start at the 4xx item total. A billed selection throws BusinessException.
        /// </summary>
        private void InsertAutomaticAccountingsPeriodItem()
        {
            if (this.SelectedBillingPlanInstallmentPeriod == null)
            {
                return;
            }
            if (this.SelectedBillingPlanInstallmentPeriod.IsBilled)
            {
                throw new BusinessException("Nie można dodać rozksięgowania do rozliczonej raty");
            }
            if (this.SelectedBillingPlanInstallmentPeriod is Period period)
            {
                // The starting amount on both sides is the sum of the Period's items on 4xx
                // accounts. For example, items 401 = 100 and 402 = 50 give 150 due and 150 have.
                var sum = this.BillingPlanInstallmentPeriods.Where(x => x.GetType() == typeof(PeriodItem) && x.ParentId == this.SelectedBillingPlanInstallmentPeriod.Id && x.Account != null && x.Account.Number.Is4xxAcount()).Sum(x => x.Value);
                var list = new List<AdditionalAccounting>();
                // Both accounts and the division side start as null. Because both sides are equal,
                // CheckInsertDivision returns false for this row until the totals differ.
                list.Add(new AdditionalAccounting(sum, null, sum, null, null));

                var parentId = period.Id;
                this.BillingPlanInstallmentPeriods.Add(new PeriodAutomaticAdditionalAccountings(list)
                {
                    ParentId = parentId,
                    Id = this.BillingPlanInstallmentPeriods.Max(x => x.Id) + 1,
                    Month = this.BillingPlanInstallmentPeriods.First(x => x.Id == parentId).Month
                });
            }
        }
        /// <summary>
        /// Any Period row can serve as the copy source, billed or not. Billed periods are skipped
        /// as targets during copying instead.
        /// </summary>
        private bool CheckCanMultiplyBillingPlanInstallmentPeriod()
        {
            switch (this.SelectedBillingPlanInstallmentPeriod)
            {
                case Period p:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// New lines go to an unbilled Period as a PeriodItem, or to an unbilled on-demand row as a
        /// new entry. Automatic rows are excluded here.
        /// </summary>
        private bool CheckCanInsertInstallmentPeriodItem()
        {
            if (this.SelectedBillingPlanInstallmentPeriod == null)
            {
                return false;
            }
            if (this.SelectedBillingPlanInstallmentPeriod is BillingPlanInstallmentPeriod periodToCheck && periodToCheck.IsBilled)
            {
                return false;
            }
            switch (this.SelectedBillingPlanInstallmentPeriod)
            {
                case Period p:
                    return true;
                case PeriodAutomaticAdditionalAccountings paa:
                    return false;
                case PeriodOnDemandAdditionalAccounting poda:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// An unbilled PeriodItem can be removed. An additional-accounting row also needs a
        /// selected entry, since that entry is what gets removed.
        /// </summary>
        private bool CheckCanRemoveBillingPlanInstallmentPeriodItem()
        {
            if (this.SelectedBillingPlanInstallmentPeriod == null)
            {
                return false;
            }
            if (this.SelectedBillingPlanInstallmentPeriod is BillingPlanInstallmentPeriod period && period.IsBilled)
            {
                return false;
            }
            switch (this.SelectedBillingPlanInstallmentPeriod)
            {
                case PeriodItem p:
                    return true;
                case PeriodAutomaticAdditionalAccountings paa when paa.SelectedAdditionalAccounting != null:
                    return true;
                case PeriodOnDemandAdditionalAccounting poda when poda.SelectedAdditionalAccounting != null:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only unbilled Period rows can be removed. Their children are removed with them in
        /// RemoveInstallmentPeriod.
        /// </summary>
        private bool CheckCanRemoveBillingPlanInstallmentPeriod()
        {
            if (this.SelectedBillingPlanInstallmentPeriod == null)
            {
                return false;
            }
            if (this.SelectedBillingPlanInstallmentPeriod is BillingPlanInstallmentPeriod periodToCheck && periodToCheck.IsBilled)
            {
                return false;
            }
            switch (this.SelectedBillingPlanInstallmentPeriod)
            {
                case Period p:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Division is offered only on an additional-accounting row whose have and due totals
        /// differ. For due 150 and have 100 it returns true; for 150 and 150 it returns false.
        /// </summary>
        private bool CheckInsertDivision()
        {
            if (this.SelectedBillingPlanInstallmentPeriod == null)
            {
                return false;
            }
            if (this.SelectedBillingPlanInstallmentPeriod is PeriodAutomaticAdditionalAccountings paa)
            {
                if (paa.AdditionalAccountings.Sum(x => x.HaveCost) != paa.AdditionalAccountings.Sum(x => x.DueCost))
                {
                    return true;
                }
            }
            if (this.SelectedBillingPlanInstallmentPeriod is PeriodOnDemandAdditionalAccounting paoda)
            {
                if (paoda.AdditionalAccountings.Sum(x => x.HaveCost) != paoda.AdditionalAccountings.Sum(x => x.DueCost))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Passes the selected row's entry collection to the division helper. Other row types lead
        /// to no change.
        /// </summary>
        private void InsertDivision()
        {
            switch (this.SelectedBillingPlanInstallmentPeriod)
            {
                case PeriodAutomaticAdditionalAccountings paa:
                    this.InsertDivision(paa.AdditionalAccountings);
                    break;
                case PeriodOnDemandAdditionalAccounting paoda:
                    this.InsertDivision(paoda.AdditionalAccountings);
                    break;
            }
        }
        /// <summary>
        /// The helper works on the collection passed in, so its changes apply directly to the row's
        /// own entries.
        /// </summary>
        private void InsertDivision(ObservableCollection<AdditionalAccounting> additionalAccountings)
        {
            DivisionAcccountsHeleper.UpdateAdditionaAccountingsWhenDivision(additionalAccountings);
        }

        /// <summary>
        /// Matches the guard at the top of RemoveCorrection.
        /// </summary>
        private bool CanRemoveCorrection()
        {
            return this.SelectedCorrectionDocument.HasValue;
        }

        /// <summary>
        /// Removes the selected snapshot from the view list and its document from the plan, matched
        /// by ParentDocumentId. It then takes the plan's new correction cost, whose setter
        /// recomputes LeftBillingPlanCost.
        /// </summary>
        private void RemoveCorrection()
        {
            if (!this.SelectedCorrectionDocument.HasValue)
            {
                return;
            }
            var parentDocumentId = this.SelectedCorrectionDocument.Value.ParentDocumentId;
            this.CorrectionDocuments.Remove(this.SelectedCorrectionDocument.Value);
            this.billingPlan.RemoveCorrectionDocument(parentDocumentId);
            this.BillingPlanCorrectionCost = this.billingPlan.BillingPlanCorrectionCost;
        }

        private bool CanDimension()
        {
            return CanDisplayDimension;
        }
        /// <summary>
        /// Set by the owner of this view model. The setter raises no notification, so
        /// DimensioningCommand reflects a new value only when it is next queried.
        /// </summary>
        bool _canDisplayDimension;
        public bool CanDisplayDimension
        {
            set { _canDisplayDimension = value; }
            get { return _canDisplayDimension; }
        }

        /// <summary>
        /// Opens dimensioning for this plan's id alone. The licence is checked only when the
        /// permission check passes, and a failed check returns without a message.
        /// </summary>
        private void Dimension()
        {
            bool canContinue = dimensionHelper.VerfiyPermision() && dimensionHelper.VerifyLicence();
            if (!canContinue)
                return;
            dimensionHelper.ShowDimensioningDialog(new List<BillingPlanId>() { billingPlan.BillingPlanId }, null);
        }

        /// <summary>
        /// Asks the correction view for a document, using the plan's creation account numbers and
        /// the stored record id. If the view returns nothing, no change is made. A record id
        /// already listed is rejected; otherwise the document is added to the plan and the snapshot
        /// the plan returns is shown.
        /// </summary>
        private void AddCorrection()
        {
            if (this.billingPlan == null)
            {
                throw new BusinessException();
            }
            var accountIds = this.billingPlan.BillingPlanCreationAccountNumber.CheckForInvalidAccountThenParse();
            var correctionDocumentSnapshot = rmkModuleNavigator.ShowPlanCorrectionView(accountIds, this.recordId, this.billingPlan);
            if (!correctionDocumentSnapshot.HasValue)
            {
                return;
            }
            var selectedCorrectionRecordId = correctionDocumentSnapshot.Value.RecordId;
            var selectedCorrectionDocument = BillingPlanCorrectionDocument.RestoreFromSnapshot(correctionDocumentSnapshot.Value);

            if (this.CorrectionDocuments.Any(x => x.RecordId == selectedCorrectionRecordId))
            {
                throw new BusinessException("Nie można dodać drugi raz tej samej korekty");
            }
            // The plan adds the correction, including its parent document, and returns a snapshot
            // of the parent. Its RecordId is set to the chosen correction's id, so the duplicate
            // check above catches a later pick of the same record.
            var parentCorrectionDocumentSnapshot = this.billingPlan.AddAndSetValueOfCorrectionDocument(selectedCorrectionDocument, includingParentDocument: true);
            parentCorrectionDocumentSnapshot.RecordId = selectedCorrectionRecordId;
            this.CorrectionDocuments.Add(parentCorrectionDocumentSnapshot);
            // Reading the cost back from the plan keeps FullBillingPlanCost and
            // LeftBillingPlanCost in line with the plan's own total.
            this.BillingPlanCorrectionCost = this.billingPlan.BillingPlanCorrectionCost;
        }

        /// <summary>
        /// Adds a blank PeriodItem under a selected Period, or a blank entry to a selected
        /// additional-accounting row. No account is set here, and GetBillingPlanInstallmentPeriods
        /// and ValidBillingPlan throw while a child item's account is null.
        /// </summary>
        private void InsertInstallmentPeriodItem()
        {
            if (this.SelectedBillingPlanInstallmentPeriod == null)
            {
                return;
            }
            if (this.SelectedBillingPlanInstallmentPeriod.IsBilled)
            {
                throw new BusinessException("Nie można dodać rozksięgowania do rozliczonej raty");
            }
            if (this.SelectedBillingPlanInstallmentPeriod is Period period)
            {
                var parentId = period.Id;
                this.BillingPlanInstallmentPeriods.Add(new PeriodItem
                {
                    ParentId = parentId,
                    Id = this.BillingPlanInstallmentPeriods.Max(x => x.Id) + 1,
                    Month = this.BillingPlanInstallmentPeriods.First(x => x.Id == parentId).Month
                });
            }

            if (this.SelectedBillingPlanInstallmentPeriod is PeriodAutomaticAdditionalAccountings paa)
            {
                paa.AdditionalAccountings.Add(new AdditionalAccounting());
            }
            if (this.SelectedBillingPlanInstallmentPeriod is PeriodOnDemandAdditionalAccounting paoda)
            {
                paoda.AdditionalAccountings.Add(new AdditionalAccounting());
            }
        }

        /// <summary>
        /// Removes the selected PeriodItem, or the selected entry of an additional-accounting row.
        /// When the last entry of a row is removed, the row is removed as well. Only the PeriodItem
        /// path re-totals the parent and the remaining cost.
        /// </summary>
        private void RemoveInstallmentPeriodItem()
        {
            if (this.SelectedBillingPlanInstallmentPeriod.IsBilled)
            {
                throw new BusinessException("Nie można usunąć rozksięgowania z rozliczonej raty");
            }
            // Before the parent total is recomputed, the selection moves to the first row, because
            // the removed row can no longer be selected; that row is left as it is.
            if (this.SelectedBillingPlanInstallmentPeriod is PeriodItem periodItem)
            {
                var parentId = this.SelectedBillingPlanInstallmentPeriod.ParentId;
                this.BillingPlanInstallmentPeriods.Remove(this.SelectedBillingPlanInstallmentPeriod);
                this.SelectedBillingPlanInstallmentPeriod = this.BillingPlanInstallmentPeriods.FirstOrDefault();
                this.UpdatePeriodValueSum(parentId);
                this.CalculateLeftBillingPlanCost();
                return;
            }
            // The entry removed is the one selected inside the row, and the row's selection in the
            // grid is not moved here.
            if (this.SelectedBillingPlanInstallmentPeriod is PeriodAutomaticAdditionalAccountings paa)
            {
                paa.AdditionalAccountings.Remove(paa.SelectedAdditionalAccounting);
                if (!paa.AdditionalAccountings.Any())
                {
                    this.BillingPlanInstallmentPeriods.Remove(this.SelectedBillingPlanInstallmentPeriod);
                }
            }
            if (this.SelectedBillingPlanInstallmentPeriod is PeriodOnDemandAdditionalAccounting paoda)
            {
                paoda.AdditionalAccountings.Remove(paoda.SelectedAdditionalAccounting);
                if (!paoda.AdditionalAccountings.Any())
                {
                    this.BillingPlanInstallmentPeriods.Remove(this.SelectedBillingPlanInstallmentPeriod);
                }
            }
            return;
        }
        /// <summary>
        /// After a confirmation, copies the selected Period's items and additional-accounting rows
        /// onto each other unbilled Period. Unbilled targets lose their current items and
        /// additional rows first. With three unbilled periods where period 1 holds items 100 and
        /// 50, periods 2 and 3 each end with copies of both items and a total of 150.
        /// </summary>
        private void MultiplyBillingPlanInstallmentPeriod()
        {
            // Answering No returns here with the list unchanged.
            if (this.showMessageService.ShowQuestion($"Powielić zapisy wybranego okresu na wszystkie inne okresy ?", "Powielanie zapisów") == MessageResult.No)
            {
                return;
            }
            var periodSourceId = this.SelectedBillingPlanInstallmentPeriod.Id;
            var planPeriodItemsToMultiply = this.BillingPlanInstallmentPeriods.OfType<PeriodItem>().Where(x => x.ParentId == periodSourceId).ToList();
            var automaticAdditionalAccoucntingsToMultiply = this.BillingPlanInstallmentPeriods.OfType<PeriodAutomaticAdditionalAccountings>().FirstOrDefault(x => x.ParentId == periodSourceId);
            var onDemandAdditionalAccoucntingsToMultiply = this.BillingPlanInstallmentPeriods.OfType<PeriodOnDemandAdditionalAccounting>().FirstOrDefault(x => x.ParentId == periodSourceId);

            // The source must have at least one item, and each item must have an account, because
            // account numbers are copied.
            if (planPeriodItemsToMultiply == null || !planPeriodItemsToMultiply.Any() || planPeriodItemsToMultiply.Any(x => x.Account == null))
            {
                throw new BusinessException("Nie można powielić okresu z pustymi kontami.");
            }

            // Removes unbilled PeriodItems outside the source period, so billed items stay where
            // they are.
            this.RemovePeriodItems(periodSourceId);
            // Billed Period ids decide which additional rows survive and which periods receive no
            // copies.
            var billedParentsIds = this.BillingPlanInstallmentPeriods.OfType<Period>().Where(x => x.IsBilled).Select(x => x.Id).ToList();
            this.RemovePeriodsAccountings(billedParentsIds, periodSourceId);

            // New Ids start above the maximum left after the removals and rise by one for each
            // copied row.
            var idItems = this.BillingPlanInstallmentPeriods.Max(x => x.Id) + 1;
            var accountingsToAdd = new List<BillingPlanInstallmentPeriod>();

            // periodsTo is a lazy query. It is enumerated once, before accountingsToAdd joins the
            // list, so the new rows do not affect it.
            var periodsTo = this.BillingPlanInstallmentPeriods.OfType<Period>().Where(x => x.Id != periodSourceId && !billedParentsIds.Contains(x.Id));
            foreach (var period in periodsTo)
            {
                foreach (var planPeriodItem in planPeriodItemsToMultiply)
                {
                    var periodItemNew = new PeriodItem
                    {
                        ParentId = period.Id,
                        Id = idItems,
                        Content = planPeriodItem.Content
                    };
                    periodItemNew.SetValue(planPeriodItem.Value);
                    periodItemNew.Account = new AccountIdentifier(planPeriodItem.Account.Number);
                    accountingsToAdd.Add(periodItemNew);
                    idItems += 1;
                }
                if (automaticAdditionalAccoucntingsToMultiply != null)
                {
                    // CopyMe is given the next free Id and the target Period's Id as its parent.
                    var automaticAdditions = automaticAdditionalAccoucntingsToMultiply.CopyMe(idItems, period.Id);
                    idItems += 1;
                    accountingsToAdd.Add(automaticAdditions);
                }
                if (onDemandAdditionalAccoucntingsToMultiply != null)
                {
                    var onDemandAdditions = onDemandAdditionalAccoucntingsToMultiply.CopyMe(idItems, period.Id);
                    idItems += 1;
                    accountingsToAdd.Add(onDemandAdditions);
                }
            }
            // All copies are added in one AddRange after the loop.
            this.BillingPlanInstallmentPeriods.AddRange(accountingsToAdd);

            // Each parent that has PeriodItems is re-totaled, including billed periods and the
            // source.
            foreach (var parentIdToUpdate in this.BillingPlanInstallmentPeriods.OfType<PeriodItem>().Select(x => x.ParentId).Distinct())
            {
                this.UpdatePeriodValueSum(parentIdToUpdate);
            }
            this.CalculateLeftBillingPlanCost();
        }

        /// <summary>
        /// Removal uses each item's own IsBilled flag, which the mapper copies from its period.
        /// </summary>
        private void RemovePeriodItems(int periodSourceId)
        {
            foreach (var item in this.BillingPlanInstallmentPeriods.OfType<PeriodItem>().Where(x => !x.IsBilled && x.ParentId != periodSourceId).ToList())
            {
                this.BillingPlanInstallmentPeriods.Remove(item);
            }
        }

        /// <summary>
        /// Removes automatic and on-demand rows whose parent is neither billed nor the source. Each
        /// query is materialized with ToList before removal, so the collection is not changed while
        /// it is enumerated.
        /// </summary>
        private void RemovePeriodsAccountings(IEnumerable<int> billedParentsIds, int periodSourceId)
        {
            foreach (var item in this.BillingPlanInstallmentPeriods.OfType<PeriodAutomaticAdditionalAccountings>().Where(x => !billedParentsIds.Contains(x.ParentId) && x.ParentId != periodSourceId).ToList())
            {
                this.BillingPlanInstallmentPeriods.Remove(item);
            }
            foreach (var item in this.BillingPlanInstallmentPeriods.OfType<PeriodOnDemandAdditionalAccounting>().Where(x => !billedParentsIds.Contains(x.ParentId) && x.ParentId != periodSourceId).ToList())
            {
                this.BillingPlanInstallmentPeriods.Remove(item);
            }
        }

        /// <summary>
        /// Asks for confirmation first, then refuses billed rows with BusinessException. Children
        /// are removed before the Period itself, and the selection moves to the first remaining
        /// row, or null when the list is empty.
        /// </summary>
        private void RemoveInstallmentPeriod()
        {
            if (this.showMessageService.ShowQuestion($"Usunąć ratę {this.SelectedBillingPlanInstallmentPeriod.Name} wraz z rozksięgowaniami?", "Usuwanie okresu") == MessageResult.No)
            {
                return;
            }
            if (this.SelectedBillingPlanInstallmentPeriod.IsBilled)
            {
                throw new BusinessException("Nie można usunąć rozliczonej raty");
            }
            // ToList copies the matches so that removing them does not disturb the enumeration.
            foreach (var item in this.BillingPlanInstallmentPeriods.Where(x => x.ParentId == this.SelectedBillingPlanInstallmentPeriod.Id).ToList())
            {
                this.BillingPlanInstallmentPeriods.Remove(item);
            }
            this.BillingPlanInstallmentPeriods.Remove(this.SelectedBillingPlanInstallmentPeriod);
            this.SelectedBillingPlanInstallmentPeriod = this.BillingPlanInstallmentPeriods.FirstOrDefault();
            this.CalculateLeftBillingPlanCost();
        }

        /// <summary>
        /// Asks the navigator for a new month and an optional source month, given the existing
        /// Period months. The new Period gets the next Id. If a source is given, its items and
        /// additional rows are copied under the new Period and the totals are refreshed. With no
        /// month chosen, nothing changes.
        /// </summary>
        private void InsertInstallmentPeriod()
        {
            var installmentPeriods = this.BillingPlanInstallmentPeriods.OfType<Period>().Select(x => x.Month).ToList();
            var parameters = this.rmkModuleNavigator.ShowInsertPeriodDialog(installmentPeriods);
            var selecteDateTime = parameters.Item1;
            var sourceDateTime = parameters.Item2;
            if (selecteDateTime.HasValue)
            {
                // Duplicates are found by year and month alone, across all rows, so choosing a
                // month that is already present throws.
                if (this.BillingPlanInstallmentPeriods.Any(x => x.Month.Year == selecteDateTime.Value.Year && x.Month.Month == selecteDateTime.Value.Month))
                {
                    throw new BusinessException("Nie można dodać już istniejącego okresu");
                }
                // DefaultIfEmpty makes an empty list give Id 1 instead of an exception from Max.
                // Otherwise the Id is the maximum plus one.
                var idPeriod = this.BillingPlanInstallmentPeriods.DefaultIfEmpty(new Period { Id = 0 }).Max(x => x.Id) + 1;
                this.BillingPlanInstallmentPeriods.Add(new Period { Id = idPeriod, Month = selecteDateTime.Value });
                if (sourceDateTime.HasValue)
                {
                    // The source Id comes from the first row whose Month equals the source value
                    // exactly.
                    var periodSourceId = this.BillingPlanInstallmentPeriods.First(x => x.Month == sourceDateTime.Value).Id;
                    var items = this.BillingPlanInstallmentPeriods.OfType<PeriodItem>().Where(x => x.ParentId == periodSourceId).ToList();

                    var automaticAdditionalAccounting = this.BillingPlanInstallmentPeriods.OfType<PeriodAutomaticAdditionalAccountings>().FirstOrDefault(x => x.ParentId == periodSourceId);
                    var onDemandAdditionalAccounting = this.BillingPlanInstallmentPeriods.OfType<PeriodOnDemandAdditionalAccounting>().FirstOrDefault(x => x.ParentId == periodSourceId);
                    List<BillingPlanInstallmentPeriod> billingPlanInstallmentPeriods = new List<BillingPlanInstallmentPeriod>();
                    // Copied rows take consecutive Ids right after the new Period's Id. For
                    // idPeriod 7 with two items and an automatic row, they get 8, 9 and 10.
                    var currentID = idPeriod;
                    currentID++;
                    foreach (var item in items)
                    {
                        var periodItem = new PeriodItem
                        {
                            ParentId = idPeriod,
                            Id = currentID,
                            Content = item.Content,
                        };
                        periodItem.SetValue(item.Value);
                        // A source item without an account is copied without one.
                        if (item.Account != null)
                        {
                            periodItem.Account = new AccountIdentifier(item.Account.Number);
                        }
                        billingPlanInstallmentPeriods.Add(periodItem);
                        currentID++;
                    }
                    if (automaticAdditionalAccounting != null)
                    {
                        var automaticAdditional = automaticAdditionalAccounting.CopyMe(currentID, idPeriod);
                        currentID++;
                        billingPlanInstallmentPeriods.Add(automaticAdditional);
                    }
                    if (onDemandAdditionalAccounting != null)
                    {
                        var onDemandAdditional = onDemandAdditionalAccounting.CopyMe(currentID, idPeriod);
                        currentID++;
                        billingPlanInstallmentPeriods.Add(onDemandAdditional);
                    }

                    this.BillingPlanInstallmentPeriods.AddRange(billingPlanInstallmentPeriods);
                    // Each parent with items is re-totaled, and this includes the new Period.
                    foreach (var idParent in BillingPlanInstallmentPeriods.OfType<PeriodItem>().Select(x => x.ParentId).Distinct())
                    {
                        this.UpdatePeriodValueSum(idParent);
                    }
                    this.CalculateLeftBillingPlanCost();
                }
            }
        }

        /// <summary>
        /// The remaining cost is the plan cost, minus all PeriodItem values, billed or not, plus
        /// the correction cost; additional-accounting rows do not count. For a cost of 1200, items
        /// totalling 1000 and a correction of 100, it gives 300. A negative result means the items
        /// exceed the plan cost plus corrections.
        /// </summary>
        public void CalculateLeftBillingPlanCost()
        {
            this.LeftBillingPlanCost = this.BillingPlanCost - BillingPlanInstallmentPeriods.OfType<PeriodItem>().Sum(x => x.Value) + this.BillingPlanCorrectionCost;
        }

        /// <summary>
        /// Sets the parent's Value to the sum of each row whose ParentId matches, of any row type.
        /// Single throws when no row or more than one row has that Id, so parent Ids must be
        /// present and unique.
        /// </summary>
        public void UpdatePeriodValueSum(long parentId)
        {
            var sum = BillingPlanInstallmentPeriods.Where(x => x.ParentId == parentId).Sum(x => x.Value);
            this.BillingPlanInstallmentPeriods.Single(x => x.Id == parentId).Value = sum;
        }
        /// <summary>
        /// Asks the repository whether the account exists in the current year given by the date
        /// provider.
        /// </summary>
        public bool AccountIsValid(AccountIdentifier argument)
        {
            return this.accountRepository.CheckIfAccountExists(argument, this.dateProvider.GetCurrentYearId());
        }

        /// <summary>
        /// Checks the accounts of unbilled rows before saving. A null item account throws at once.
        /// The accounts of unbilled PeriodItems and both sides of unbilled additional rows are then
        /// gathered without repeats and checked in one repository call, which throws
        /// BusinessException on failure.
        /// </summary>
        private void ValidBillingPlan()
        {
            var AccountIdentifierList = new List<AccountIdentifier>();
            var periodAutomaticAdditionalAccountings = this.BillingPlanInstallmentPeriods.Where(x => x.GetType() == typeof(PeriodAutomaticAdditionalAccountings) && !x.IsBilled);
            var periodOnDemandAdditionalAccountings = this.BillingPlanInstallmentPeriods.Where(x => x.GetType() == typeof(PeriodOnDemandAdditionalAccounting) && !x.IsBilled);

            if (this.BillingPlanInstallmentPeriods.Any(x => x.GetType() == typeof(PeriodItem) && !x.IsBilled && x.Account == null))
            {
                throw new BusinessException(ErrorMessages.IncorrectInstallmentAccountsMsg);
            }
            // Distinct uses an AccountIdentifier instance as its equality comparer.
            AccountIdentifierList.AddRange(this.BillingPlanInstallmentPeriods
                .Where(x => x.GetType() == typeof(PeriodItem) && !x.IsBilled)
                .Select(x => x.Account)
                .ToList()
                .Distinct(new AccountIdentifier(string.Empty)));
            foreach (PeriodAutomaticAdditionalAccountings periodAutomaticAdditionalAccounting in periodAutomaticAdditionalAccountings)
            {
                // ToList runs before AddRange, so the Any filter sees the list as it was before
                // this batch; repeats within one batch are left to Distinct.
                AccountIdentifierList.AddRange(periodAutomaticAdditionalAccounting.AdditionalAccountings
                    .Where(x => x.DueAccount != null && !AccountIdentifierList.Any(y => y.Number == x.DueAccount.Number))
                    .Select(x => x.DueAccount)
                    .ToList()
                    .Distinct(new AccountIdentifier(string.Empty)));
                AccountIdentifierList.AddRange(periodAutomaticAdditionalAccounting.AdditionalAccountings
                    .Where(x => x.HaveAccount != null && !AccountIdentifierList.Any(y => y.Number == x.HaveAccount.Number))
                    .Select(x => x.HaveAccount)
                    .ToList()
                    .Distinct(new AccountIdentifier(string.Empty)));

            }
            foreach (PeriodOnDemandAdditionalAccounting periodOnDemandAdditionalAccounting in periodOnDemandAdditionalAccountings)
            {
                AccountIdentifierList.AddRange(periodOnDemandAdditionalAccounting.AdditionalAccountings
                    .Where(x => x.DueAccount != null && !AccountIdentifierList.Any(y => y.Number == x.DueAccount.Number))
                    .Select(x => x.DueAccount)
                    .ToList()
                    .Distinct(new AccountIdentifier(string.Empty)));
                AccountIdentifierList.AddRange(periodOnDemandAdditionalAccounting.AdditionalAccountings
                    .Where(x => x.HaveAccount != null && !AccountIdentifierList.Any(y => y.Number == x.HaveAccount.Number))
                    .Select(x => x.HaveAccount)
                    .ToList()
                    .Distinct(new AccountIdentifier(string.Empty)));
            }
            if (!this.accountRepository.CheckIfAccountExists(AccountIdentifierList, this.dateProvider.GetCurrentYearId()))
            {                 
                throw new BusinessException(ErrorMessages.IncorrectInstallmentAccountsMsg);
            }
        }

        /// <summary>
        /// Saves the edits. Validation and row conversion run first and may throw, so nothing is
        /// dispatched for an invalid plan. The command carries the plan id, the rebuilt periods and
        /// the corrections, and an invalid envelope is turned into a BusinessException with its
        /// message.
        /// </summary>
        public void UpdateBillingPlan()
        {
            this.ValidBillingPlan();
            var planInstallmentPeriods = this.GetBillingPlanInstallmentPeriods();
            var correctionDocuments = this.GetBillingPlanCorrectionDocuments();
            var updateBillingPlanCommand = new UpdateBillingPlanCommand(this.billingPlan.BillingPlanId, planInstallmentPeriods, correctionDocuments);
            var envelope = this.messageDispatcher.Dispatch(updateBillingPlanCommand);
            if (!envelope.IsValid)
            {
                throw new BusinessException(envelope.ErrorMessage);
            }
        }

        /// <summary>
        /// Stores the record id that AddCorrection later passes to the correction view.
        /// </summary>
        public void SetRecordId(int recId)
        {
            this.recordId = recId;
        }

        /// <summary>
        /// Runs the base disposal, then sets the listed commands, both collections and the selected
        /// snapshot to null.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            this.InsertInstallmentPeriodCommand = null;
            this.RemoveInstallmentPeriodCommand = null;
            this.MultiplyInstallmentPeriodCommand = null;
            this.InsertInstallmentPeriodItemCommand = null;
            this.RemoveInstallmentPeriodItemCommand = null;
            this.AddCorrectionCommand = null;
            this.RemoveCorrectionCommand = null;
            this.BillingPlanInstallmentPeriods = null;
            this.selectedCorrectionDocument = null;
            selectedCorrectionDocument = null;
            this.CorrectionDocuments = null;
        }
    }
}

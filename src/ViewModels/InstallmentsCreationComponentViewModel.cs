/*
 * Backs the screen that creates the instalments of a billing plan. It holds the cost, the number
 * and frequency of instalments, the first month and the rounding. It also holds a list of rows
 * that split one instalment's cost across accounts, plus two lists of additional postings,
 * automatic and on-demand. Rows are split in one of three modes (PLN amount, Percent, Weight).
 * Changing the instalment count or the mode rescales the rows, and whatever rounding leaves over
 * goes to the largest row. Automatic postings are kept only while the year's cost schema permits
 * them and some row is on a 4xx account, and their values follow the sum of those rows. Callers
 * may hook two callbacks to refresh summaries after recalculation, and the string indexer supplies
 * validation messages.
 */
using Prism.Commands;
using Sage.PL.Common.Interfaces;
using Sage.PL.Common;
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
using Sage.PL.FK.Api.BusinessLayer.Extensions;
using Sage.PL.FK.Api.Interfaces;
using Sage.PL.FK.Api.Interfaces.Models;
using Sage.PL.FK.Api.Interfaces.Repositories;
using Sage.PL.RMK.ApplicationLayer.Utils;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using Sage.PL.RMK.ApplicationLayer.Helpers;
using Sage.PL.Users.Interfaces.Services;

namespace Sage.PL.RMK.ApplicationLayer.ViewModels
{
    /// <summary>
    /// Relies on inherited members for property-change notification, layout-setting storage, the
    /// base validation indexer and disposal.
    /// </summary>
    public class InstallmentsCreationComponentViewModel : RMKViewModelBase
    {
        private readonly IPeriodRepository periodRepository;
        private readonly IBillingPlanAccountsRepository accountsRepository;
        /// <summary>
        /// Cached answer from the period repository, read in the constructor and again by both
        /// InitWithStartData overloads. When it is false, ToogleAutomaticAccountingAllowed always
        /// disallows automatic postings, whatever the rows are.
        /// </summary>
        private bool isCostSchemaForAutomaticAccountsInCurrentYear;
        private readonly IDateProvider dateProvider;
        private readonly ICommonLayoutSettingsService commonSettingsService;
        private bool automaticAccountingAllowed;
        private bool showAutomaticAccounting;
        private bool showAccountingOnDemand;
        /// <summary>
        /// Written directly by InitWithStartData(bp), which skips the property's positive-value
        /// check and the row recalculation.
        /// </summary>
        private int nrOfInstallments;
        private decimal cost;
        /// <summary>
        /// The day is not meaningful to the month and year setters, which always reset it to 1.
        /// </summary>
        private DateTime firstInstallmenDate;
        private int installmentsRate;
        private string billingEntriesValue;
        /// <summary>
        /// Starts from the last value stored in layout settings, if any, and is otherwise the
        /// enum's default.
        /// </summary>
        private BillingPlanRounding rounding;
        /// <summary>
        /// The account type before the most recent change; the billing-kind recalculation reads
        /// this pair to choose which conversion to run.
        /// </summary>
        private InstallmentAccountType previousInstallmentAccountType;
        private InstallmentAccountType installmentAccountType;
        /// <summary>
        /// The count before the most recent change, used to rebuild the old per-instalment cost
        /// when scaling rows to a new count.
        /// </summary>
        private int previousNrOfInstallments;

        /// <summary>
        /// Optional callback run after recalculations; a null value means nothing is refreshed.
        /// </summary>
        public Action UpdateTotalSummary;
        /// <summary>
        /// Optional callback run only when a single automatic posting is refreshed by
        /// UpdateAutomaticAccountingsValues.
        /// </summary>
        public Action UpdateAutomaticAccountSummary;

        public InstallmentsCreationComponentViewModel(
            IPeriodRepository periodRepository,
            IDateProvider dateProvider,
            IBillingPlanAccountsRepository accountsRepository,
            ICommonLayoutSettingsService commonSettingsService,
            ILoginService loginService)
            : base(loginService, commonSettingsService)
        {
            this.periodRepository = periodRepository;
            this.dateProvider = dateProvider;
            this.accountsRepository = accountsRepository;
            this.commonSettingsService = commonSettingsService;
            // Read here and read again on each InitWithStartData, so a change in the period
            // settings is picked up when a plan is loaded.
            this.isCostSchemaForAutomaticAccountsInCurrentYear = periodRepository.IsCostSchemaForAutomaticAccountsInCurrentYear();

            // The commands must exist before the collection handlers below are attached, because
            // those handlers call RaiseCanExecuteChanged on the division commands.
            InitializeCommands();
            BillingPlanInstallmentAccounts = new ObservableCollection<BillingPlanInstallmentAccount>();
            // Both posting lists share one element-change handler for account checks, while each
            // list's add/remove handler refreshes only its own division command.
            AutomaticAccountings = new ObservableElementsCollection<AdditionalAccounting>();
            AutomaticAccountings.ElementChanged += OnAdditionalAccountingChanged;
            AutomaticAccountings.CollectionChanged += AutomaticAccountings_CollectionChanged;
            OnDemandAccountings = new ObservableElementsCollection<AdditionalAccounting>();
            OnDemandAccountings.ElementChanged += OnAdditionalAccountingChanged;
            OnDemandAccountings.CollectionChanged += OnDemandAccountingsOnCollectionChanged;
            // Runs after the collections exist; it only touches the rounding field.
            InitializeDefaultRounding();
        }

        /// <summary>
        /// Adding or removing an on-demand posting can change whether the due and have totals
        /// differ, so the division command's availability is re-evaluated.
        /// </summary>
        private void OnDemandAccountingsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            AddOnDemandAccountDivisionCommand.RaiseCanExecuteChanged();
        }

        private void AutomaticAccountings_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            AddAutomaticAccountingsDivisionCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Runs on any property change of a posting in either list. When the due or have account is
        /// set to one that the repository does not find for the current year, the account is
        /// replaced by its Invalidate() result. Both division commands are then re-evaluated,
        /// because edited costs may have made the totals equal or unequal.
        /// </summary>
        private void OnAdditionalAccountingChanged(
            ObservableElementsCollection<AdditionalAccounting> sender,
            ElementChangedEventArgs<AdditionalAccounting> args)
        {
            if (args.ElementChangedArgs.PropertyName == "DueAccount" &&
                !AccountIsValid(args.Element.DueAccount))
            {
                args.Element.DueAccount = args.Element.DueAccount.Invalidate();
            }

            if (args.ElementChangedArgs.PropertyName == "HaveAccount" &&
                !AccountIsValid(args.Element.HaveAccount))
            {
                args.Element.HaveAccount = args.Element.HaveAccount.Invalidate();
            }
            AddOnDemandAccountDivisionCommand.RaiseCanExecuteChanged();
            AddAutomaticAccountingsDivisionCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Decides whether automatic postings are allowed and assigns the result through the
        /// property. A false result therefore also hides and empties the automatic list.
        /// SetAccounts calls this after rebuilding the rows, because it depends on their accounts.
        /// </summary>
        public void ToogleAutomaticAccountingAllowed()
        {
            if (!isCostSchemaForAutomaticAccountsInCurrentYear)
            {
                this.AutomaticAccountingAllowed = false;
                return;
            }

            // Automatic postings are allowed only when the year's cost schema allows them and at
            // least one row is on a 4xx account.
            this.AutomaticAccountingAllowed = BillingPlanInstallmentAccounts.Any(x =>
                x.Account != null &&
                x.Account.Number.Is4xxAcount());
        }

        /// <summary>
        /// The value that automatic postings track. For example, rows of 40 on a 4xx account, 60 on
        /// another 4xx account and 25 on any other account give 100. It is virtual, but
        /// RemoveAutomaticAccountings repeats the same filter inline rather than calling it.
        /// </summary>
        public virtual decimal GetSumAutomaticAccountingsValue()
        {
            // This sums the row values on 4xx accounts, the same check used to allow automatic
            // postings. Rows with no account are skipped.
            return BillingPlanInstallmentAccounts.Where(x =>
                    x.Account != null &&
                    x.Account.Number.Is4xxAcount()
                ).Sum(x => x.Value);
        }

        /// <summary>
        /// Seeds a single automatic posting when the list is empty, with equal due and have costs
        /// set to the 4xx sum and no accounts. An existing list is left untouched. Turning
        /// ShowAutomaticAccounting on calls this.
        /// </summary>
        public void SetAutomaticAccountingsInitialValues()
        {
            if (!AutomaticAccountings.Any())
            {
                var sumAutomaticAccountValues = GetSumAutomaticAccountingsValue();
                this.AutomaticAccountings.Add(new AdditionalAccounting(
                    sumAutomaticAccountValues,
                    null,
                    sumAutomaticAccountValues,
                    null,
                    null));
                return;
            }
        }

        /// <summary>
        /// Keeps automatic postings in step with the 4xx sum after the rows change, and does
        /// nothing when there are none.
        /// </summary>
        public void UpdateAutomaticAccountingsValues()
        {
            if (!AutomaticAccountings.Any()) return;
            var sumAutomaticAccountValues = GetSumAutomaticAccountingsValue();
            // With one posting, both sides take the new sum through UpdateValues, and then the
            // summary callback runs.
            if (AutomaticAccountings.Count == 1)
            {
                AutomaticAccountings[0].UpdateValues(sumAutomaticAccountValues);
                if (this.UpdateAutomaticAccountSummary != null)
                {
                    this.UpdateAutomaticAccountSummary();
                }
            }
            // With a division, only the first posting's undivided side is updated. The divided
            // side is inferred from the second posting: if that posting divides the have side, the
            // first posting's due cost takes the sum, and otherwise its have cost does. The
            // divided entries keep their amounts, which can leave the totals unequal and enable
            // the division command.
            if (AutomaticAccountings.Count > 1)
            {
                if (AutomaticAccountings[1].DivisionSide == DocumentSideEnum.Have)
                {
                    AutomaticAccountings[0].DueCost = sumAutomaticAccountValues;
                }
                else
                {
                    AutomaticAccountings[0].HaveCost = sumAutomaticAccountValues;
                }
            }

        }

        /// <summary>
        /// Of these commands, only the two division commands have a CanExecute check; the others
        /// can always run.
        /// </summary>
        private void InitializeCommands()
        {
            this.AddRowCommand = new DelegateCommand(this.AddBillingPlanInstallmentAccount);
            this.RemoveRowCommand = new DelegateCommand(this.RemoveBillingPlanInstallmentAccount);

            AddAutomaticAccountingsCommand = new DelegateCommand(AddAutomaticAccountings);
            AddAutomaticAccountingsDivisionCommand = new DelegateCommand(AddAutomaticAccountDivision, CanExecuteAddAutomaticAccountDivision);
            RemoveAutomaticAccountingsCommand = new DelegateCommand(RemoveAutomaticAccountings);

            AddOnDemandAccountingsCommand = new DelegateCommand(AddOnDemandAccountings);
            AddOnDemandAccountDivisionCommand = new DelegateCommand(AddOnDemandAccountDivision, CanExecuteAddOnDemandAccountingsCommand);
            RemoveOnDemandAccountingsCommand = new DelegateCommand(RemoveOnDemandAccountings);
        }

        /// <summary>
        /// On-demand division is offered only while the due and have totals differ. For example,
        /// due 100 against have 60 leaves 40 to divide. An empty list sums to 0 on both sides, so
        /// division is disabled.
        /// </summary>
        private bool CanExecuteAddOnDemandAccountingsCommand()
        {
            decimal sumDemandsAccountsDue = OnDemandAccountings.Sum(x => x.DueCost);
            decimal sumDemandsAccountshave = OnDemandAccountings.Sum(x => x.HaveCost);
            return sumDemandsAccountsDue != sumDemandsAccountshave;
        }

        /// <summary>
        /// Same rule for automatic postings: division stays disabled once the due and have totals
        /// are equal.
        /// </summary>
        private bool CanExecuteAddAutomaticAccountDivision()
        {
            decimal sumAutomaticAccountingDue = AutomaticAccountings.Sum(x => x.DueCost);
            decimal sumAutomaticAccountinghave = AutomaticAccountings.Sum(x => x.HaveCost);
            return sumAutomaticAccountingDue != sumAutomaticAccountinghave;
        }

        private void AddOnDemandAccountDivision()
        {
            AddAdditionalAccountsDivision(this.OnDemandAccountings);
        }

        private void AddAutomaticAccountDivision()
        {
            AddAdditionalAccountsDivision(this.AutomaticAccountings);
        }

        /// <summary>
        /// Shared by both division commands; the helper is given the whole list rather than a
        /// single posting.
        /// </summary>
        private void AddAdditionalAccountsDivision(
            ObservableCollection<AdditionalAccounting> additionalAccountings)
        {
            DivisionAcccountsHeleper.UpdateAdditionaAccountingsWhenDivision(additionalAccountings);
        }

        /// <summary>
        /// Starts a new plan from a creation document. The property setters are used, so
        /// notifications fire. Cost is set first, so that the NrOfInstallments setter's
        /// recalculation of any earlier rows sees the new cost. A count of zero or less is ignored
        /// by that setter.
        /// </summary>
        public void InitWithStartData(
            BillingPlanCreationDocument billingPlanCreationDocument,
            DateTime initialFirstInstallmenDate,
            int initialNrOfInstallments,
            int initialInstallmentsRate)
        {
            Cost = billingPlanCreationDocument.Cost.Amount;
            FirstInstallmentDate = initialFirstInstallmenDate;
            NrOfInstallments = initialNrOfInstallments;
            // Overwrites the value the setter just stored, so the first later count change scales
            // from this starting count.
            this.previousNrOfInstallments = initialNrOfInstallments;
            InstallmentsRate = initialInstallmentsRate;
            // Rows from any earlier plan are dropped, and a single row at 100 percent is added
            // whatever the current account type is.
            BillingPlanInstallmentAccounts.Clear();
            BillingPlanInstallmentAccounts.Add(new BillingPlanInstallmentAccount(this) { Percentage = 100 });
            this.isCostSchemaForAutomaticAccountsInCurrentYear = this.periodRepository.IsCostSchemaForAutomaticAccountsInCurrentYear();
        }

        /// <summary>
        /// Loads an existing plan from its snapshot by writing fields directly. No property-change
        /// notifications fire, no rows are recalculated, and the positive-count check is skipped.
        /// The previous count and previous type are set equal to the loaded ones, so the first user
        /// change converts from the loaded state. The plan's InstallmentAccountType is read with
        /// .Value, so a plan with no type throws InvalidOperationException here.
        /// </summary>
        public void InitWithStartData(Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel.BillingPlan bp)
        {
            var bpSnapshot = bp.GetSnapshot();
            this.cost = bpSnapshot.CreationDocument.Cost.Amount;
            this.firstInstallmenDate = bpSnapshot.FirstInstallmentMonth;
            this.nrOfInstallments = bpSnapshot.InstallmentsAmount;
            this.previousNrOfInstallments = this.nrOfInstallments;
            this.installmentsRate = bpSnapshot.InstallmentFrequency;
            this.billingEntriesValue = bpSnapshot.ContentOfBillingRequests;
            this.rounding = bpSnapshot.Rounding;
            this.installmentAccountType = bp.InstallmentAccountType.Value;
            this.previousInstallmentAccountType = this.installmentAccountType;

            // Must be refreshed before SetAccounts, because ToogleAutomaticAccountingAllowed reads
            // it while the automatic postings are being loaded.
            this.isCostSchemaForAutomaticAccountsInCurrentYear = this.periodRepository.IsCostSchemaForAutomaticAccountsInCurrentYear();

            SetAccounts(bp);
        }

        /// <summary>
        /// Rebuilds the three lists from the domain plan. Rows come first, because whether saved
        /// automatic postings are loaded depends on the rows having a 4xx account. When automatic
        /// postings are not allowed, the saved ones are not loaded. On-demand postings are always
        /// loaded. A missing due or have account becomes AccountIdentifier.Empty.
        /// </summary>
        private void SetAccounts(Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel.BillingPlan bp)
        {
            BillingPlanInstallmentAccounts.Clear();
            // Values, weights and percentages are copied as stored through the Set methods, and no
            // recalculation is run on them.
            foreach (Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel.BillingPlanInstallmentAccount account in bp.BillingPlanInstallmentAccounts)
            {
                BillingPlanInstallmentAccount billingPlanInstallmentAccount =
                    new BillingPlanInstallmentAccount(this);
                billingPlanInstallmentAccount.SetAccount(account.AccountNumber);
                billingPlanInstallmentAccount.SetValue(account.Value);
                billingPlanInstallmentAccount.SetWeight(account.Weight);
                billingPlanInstallmentAccount.SetPercentage(account.Percentage);
                BillingPlanInstallmentAccounts.Add(billingPlanInstallmentAccount);
            }
            AutomaticAccountings.Clear();
            ToogleAutomaticAccountingAllowed();
            if (AutomaticAccountingAllowed)
            {
                foreach (var additionalAutomaticAccount in bp.BillingPlanInstallmentAdditionalAutomaticAccounts)
                {
                    var additionalAccounting = new AdditionalAccounting();
                    additionalAccounting.DivisionSide = additionalAutomaticAccount.DivisionSide;
                    additionalAccounting.SetDueAccount(additionalAutomaticAccount.DueAccount != null ? new AccountIdentifier(additionalAutomaticAccount.DueAccount) : AccountIdentifier.Empty);
                    additionalAccounting.SetHaveAccount(additionalAutomaticAccount.HavAccount != null ? new AccountIdentifier(additionalAutomaticAccount.HavAccount) : AccountIdentifier.Empty);
                    additionalAccounting.SetDueCost(additionalAutomaticAccount.DueCost);
                    additionalAccounting.SetHaveCost(additionalAutomaticAccount.HaveCost);
                    AutomaticAccountings.Add(additionalAccounting);
                }
            }
            OnDemandAccountings.Clear();
            foreach (var additionalOnDemandAccount in bp.BillingPlanInstallmentAdditionalOnDemenadAccounts)
            {
                var additionalAccounting = new AdditionalAccounting();
                additionalAccounting.DivisionSide = additionalOnDemandAccount.DivisionSide;
                additionalAccounting.SetDueAccount(additionalOnDemandAccount.DueAccount != null ? new AccountIdentifier(additionalOnDemandAccount.DueAccount) : AccountIdentifier.Empty);
                additionalAccounting.SetHaveAccount(additionalOnDemandAccount.HavAccount != null ? new AccountIdentifier(additionalOnDemandAccount.HavAccount) : AccountIdentifier.Empty);
                additionalAccounting.SetDueCost(additionalOnDemandAccount.DueCost);
                additionalAccounting.SetHaveCost(additionalOnDemandAccount.HaveCost);
                OnDemandAccountings.Add(additionalAccounting);
            }
        }

        /// <summary>
        /// Setting false hides the automatic section and empties its list. Setting true restores
        /// nothing; postings come back only through SetAutomaticAccountingsInitialValues or the add
        /// command.
        /// </summary>
        public virtual bool AutomaticAccountingAllowed
        {
            get => this.automaticAccountingAllowed;
            set
            {
                this.automaticAccountingAllowed = value;
                if (!this.automaticAccountingAllowed)
                {
                    ShowAutomaticAccounting = false;
                    this.AutomaticAccountings.Clear();
                }
                OnPropertyChanged("AutomaticAccountingAllowed");
            }
        }

        /// <summary>
        /// Turning the section on seeds a posting when the list is empty. Turning it off keeps the
        /// existing postings.
        /// </summary>
        public bool ShowAutomaticAccounting
        {
            get => showAutomaticAccounting;
            set
            {
                showAutomaticAccounting = value;
                if (showAutomaticAccounting)
                {
                    SetAutomaticAccountingsInitialValues();
                }
                OnPropertyChanged("ShowAutomaticAccounting");
            }
        }

        public bool ShowAccountingOnDemand
        {
            get => showAccountingOnDemand;
            set
            {
                showAccountingOnDemand = value;
                OnPropertyChanged("ShowAccountingOnDemand");
            }
        }

        public ObservableCollection<BillingPlanInstallmentAccount> BillingPlanInstallmentAccounts { get; set; }

        public BillingPlanInstallmentAccount FocusedBillingPlanInstallmentAccount { get; set; }

        public ObservableElementsCollection<AdditionalAccounting> AutomaticAccountings { get; set; }
        public AdditionalAccounting SelectedAutomaticAccounting { get; set; }

        public ObservableElementsCollection<AdditionalAccounting> OnDemandAccountings { get; set; }
        public AdditionalAccounting SelectedOnDemandAccounting { get; set; }

        /// <summary>
        /// Values of zero or less are ignored, and so is the same value. On a real change, the old
        /// count is kept before the overwrite, because the recalculation needs both the old and the
        /// new per-instalment cost.
        /// </summary>
        public int NrOfInstallments
        {
            get => this.nrOfInstallments;
            set
            {
                if (value <= 0) return;
                if (this.nrOfInstallments != value)
                {
                    this.previousNrOfInstallments = this.nrOfInstallments;
                    this.nrOfInstallments = value;
                    this.OnPropertyChanged("NrOfInstallments");
                    this.OnPropertyChanged("OneInstallmentCost");
                    this.OnPropertyChanged("OneInstallmentCostString");
                    RecalculateBillingPlanInstallmentAccountsOnNrOfInstallmentsChange();
                }
            }
        }

        /// <summary>
        /// Changing the cost only refreshes the displayed per-instalment values; the rows are not
        /// recalculated here.
        /// </summary>
        public decimal Cost
        {
            get => this.cost;
            set
            {
                this.cost = value;
                this.OnPropertyChanged("Cost");
                this.OnPropertyChanged("OneInstallmentCost");
                this.OnPropertyChanged("OneInstallmentCostString");
            }
        }

        /// <summary>
        /// Null when the count is zero or less, which is the case before any initialisation.
        /// Otherwise the result is Cost / NrOfInstallments rounded to 2 places with Math.Round's
        /// default banker's rounding; for example, 100 over 3 gives 33.33. A non-null result is
        /// never zero, which the PLN-to-percent and PLN-to-weight conversions rely on when dividing
        /// by it.
        /// </summary>
        public decimal? OneInstallmentCost
        {
            get
            {
                if (this.NrOfInstallments > 0)
                {
                    if (Math.Round(Cost / NrOfInstallments, 2) == decimal.Zero)
                    {
                        // A per-instalment cost that would round to zero is floored at one grosz. For
                        // example, a cost of 0.05 over 12 instalments gives 0.004, which shows as
                        // 0.01 instead of 0.00.
                        return 0.01m;
                    }

                    return Math.Round(Cost / NrOfInstallments, 2);
                }

                return null;
            }
        }

        /// <summary>
        /// Two-decimal text of the per-instalment cost, or empty when it is null. The decimal
        /// separator follows the current culture.
        /// </summary>
        public string OneInstallmentCostString
        {
            get
            {
                if (!this.OneInstallmentCost.HasValue)
                {
                    return string.Empty;
                }

                return $"{this.OneInstallmentCost:0.00}";
            }
        }

        /// <summary>
        /// Unlike the month and year properties, this setter raises no notification.
        /// </summary>
        public DateTime FirstInstallmentDate
        {
            get => this.firstInstallmenDate;
            set => this.firstInstallmenDate = value;
        }

        /// <summary>
        /// Rebuilds the date on day 1 of the chosen month in the same year. For example, day 15 of
        /// month 3 set to 7 gives day 1 of month 7. A value outside 1–12 makes the DateTime
        /// constructor throw ArgumentOutOfRangeException.
        /// </summary>
        public int FirstInstallmentMonth
        {
            get => this.firstInstallmenDate.Month;
            set
            {
                this.firstInstallmenDate = new DateTime(this.firstInstallmenDate.Year, value, 1);
                this.OnPropertyChanged("FirstInstallmentMonth");
            }
        }

        /// <summary>
        /// Keeps the month and resets the day to 1. A year outside the range DateTime supports
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public int FirstInstallmentYear
        {
            get => this.firstInstallmenDate.Year;
            set
            {
                this.firstInstallmenDate = new DateTime(value, this.firstInstallmenDate.Month, 1);
                this.OnPropertyChanged("FirstInstallmentYear");
            }
        }

        /// <summary>
        /// The setter accepts any value; the 1–12 range is reported only through the indexer.
        /// </summary>
        public int InstallmentsRate
        {
            get => this.installmentsRate;
            set
            {
                this.installmentsRate = value;
                this.OnPropertyChanged("InstallmentsRate");
            }
        }

        /// <summary>
        /// No notification and no length check here; the 256-character limit is reported by the
        /// indexer.
        /// </summary>
        public string BillingEntriesValue
        {
            get => this.billingEntriesValue;
            set => this.billingEntriesValue = value;
        }

        /// <summary>
        /// Persists a new value under the same key that InitializeDefaultRounding reads, so the
        /// next instance starts with it. An unchanged value is neither saved nor assigned, and no
        /// notification is raised.
        /// </summary>
        public BillingPlanRounding Rounding
        {
            get => this.rounding;
            set
            {
                if (this.rounding != value)
                {
                    this.SaveDefaultLayoutSettings(value.ToString(), "InstCreatCmpViewModelRounding", "");
                    this.rounding = value;
                }
            }
        }

        /// <summary>
        /// Used only by the constructor. An empty stored value, or one that does not parse as a
        /// BillingPlanRounding name or number, leaves the field at its default.
        /// </summary>
        private void InitializeDefaultRounding()
        {
            string restoredProperty = RestoreLastUsedLayoutSettings("InstCreatCmpViewModelRounding", "");
            BillingPlanRounding defaultRounding;
            if (!string.IsNullOrEmpty(restoredProperty) && System.Enum.TryParse(restoredProperty, out defaultRounding))
            {
                rounding = defaultRounding;
            }
        }
        /// <summary>
        /// On a real change, the old type is kept so that the recalculation can convert the rows
        /// from it.
        /// </summary>
        public InstallmentAccountType InstallmentAccountType
        {
            get => this.installmentAccountType;
            set
            {
                if (this.installmentAccountType != value)
                {
                    this.previousInstallmentAccountType = this.installmentAccountType;
                    this.installmentAccountType = value;
                    this.OnPropertyChanged("InstallmentAccountType");
                    RecalculateBillingPlanInstallmentAccountsOnBillingKindChange();
                }
            }
        }

        public ICommand AddRowCommand { get; set; }

        public ICommand RemoveRowCommand { get; set; }

        public ICommand AddAutomaticAccountingsCommand { get; set; }

        public DelegateCommand AddAutomaticAccountingsDivisionCommand { get; set; }

        public ICommand RemoveAutomaticAccountingsCommand { get; set; }

        public ICommand AddOnDemandAccountingsCommand { get; set; }

        public DelegateCommand AddOnDemandAccountDivisionCommand { get; set; }

        public ICommand RemoveOnDemandAccountingsCommand { get; set; }

        /// <summary>
        /// Adds a row prefilled with whatever is still missing, and does nothing when there is no
        /// per-instalment cost. In PLN mode the new value is the per-instalment cost minus the row
        /// sum, clamped at zero on the cost's side. For example, with a cost of 100 and rows of 70
        /// the new row gets 30, and with rows of 120 it gets 0. In Percent or Weight mode the new
        /// row gets 100 minus the sum, or 0 once the sum reaches 100.
        /// </summary>
        private void AddBillingPlanInstallmentAccount()
        {
            const int WHOLE = 100;
            if (!this.OneInstallmentCost.HasValue)
            {
                return;
            }

            BillingPlanInstallmentAccount bpAccount = new BillingPlanInstallmentAccount(this);
            if (this.InstallmentAccountType == InstallmentAccountType.PLN)
            {
                if (!this.BillingPlanInstallmentAccounts.Any())
                {
                    bpAccount.Value = this.OneInstallmentCost.Value;
                }
                else
                {
                    decimal sumValue = this.BillingPlanInstallmentAccounts.Sum(x => x.Value);
                    if (this.OneInstallmentCost.Value < decimal.Zero)
                    {
                        // For a negative per-instalment cost the clamp is reversed. For example,
                        // -100 with rows of -70 gives -30, and rows of -130 give 0.
                        bpAccount.Value = Math.Min(this.OneInstallmentCost.Value - sumValue, decimal.Zero);
                    }
                    else
                    {
                        bpAccount.Value = Math.Max(this.OneInstallmentCost.Value - sumValue, decimal.Zero);
                    }
                }
            }

            if (this.InstallmentAccountType == InstallmentAccountType.Percent)
            {
                if (!this.BillingPlanInstallmentAccounts.Any())
                {
                    bpAccount.Percentage = WHOLE;
                }
                else
                {
                    // LINQ's Sum over nullable decimals skips null percentages. For example, rows
                    // of 60, 25 and null give 85, so the new row gets 15.
                    decimal? sumPercentage = this.BillingPlanInstallmentAccounts.Sum(x => x.Percentage);
                    if (!sumPercentage.HasValue)
                    {
                        bpAccount.Percentage = WHOLE;
                    }
                    else if (sumPercentage.Value < WHOLE)
                    {
                        bpAccount.Percentage = WHOLE - sumPercentage.Value;
                    }
                    else if (sumPercentage.Value >= WHOLE)
                    {
                        bpAccount.Percentage = decimal.Zero;
                    }
                }
            }

            if (this.InstallmentAccountType == InstallmentAccountType.Weight)
            {
                if (!this.BillingPlanInstallmentAccounts.Any())
                {
                    bpAccount.Weight = WHOLE;
                }
                else
                {
                    decimal? sumWeight = this.BillingPlanInstallmentAccounts.Sum(x => x.Weight);
                    if (!sumWeight.HasValue)
                    {
                        bpAccount.Weight = WHOLE;
                    }
                    else if (sumWeight.Value < WHOLE)
                    {
                        bpAccount.Weight = WHOLE - sumWeight.Value;
                    }
                    else if (sumWeight.Value >= WHOLE)
                    {
                        bpAccount.Weight = decimal.Zero;
                    }
                }
            }

            // The row is added before the recalculation, so it receives its share of the value.
            this.BillingPlanInstallmentAccounts.Add(bpAccount);

            if (this.InstallmentAccountType == InstallmentAccountType.Percent)
            {
                this.RecalculateBillingPlanInstallmentAccountsByPercentage();
                return;
            }

            if (this.InstallmentAccountType == InstallmentAccountType.Weight)
            {
                this.RecalculateBillingPlanInstallmentAccountsByWeight();
            }
        }

        /// <summary>
        /// Removes the focused row; a null focus or a row not in the list changes nothing. The
        /// remaining rows' values are not re-split. The automatic postings follow the new 4xx sum,
        /// and when the last row goes, automatic postings are cleared, hidden and disallowed.
        /// </summary>
        private void RemoveBillingPlanInstallmentAccount()
        {
            BillingPlanInstallmentAccounts.Remove(FocusedBillingPlanInstallmentAccount);
            UpdateAutomaticAccountingsValues();
            if (!BillingPlanInstallmentAccounts.Any())
            {
                AutomaticAccountings.Clear();
                ShowAutomaticAccounting = false;
                AutomaticAccountingAllowed = false;
            }
        }

        /// <summary>
        /// A null selection, or one not in the list, leaves the list unchanged.
        /// </summary>
        private void RemoveOnDemandAccountings()
        {
            OnDemandAccountings.Remove(SelectedOnDemandAccounting);
        }

        /// <summary>
        /// Unlike automatic postings, a new on-demand posting has both accounts set explicitly to
        /// null, and this is done after it joins the list.
        /// </summary>
        private void AddOnDemandAccountings()
        {
            var newAccounting = new AdditionalAccounting();
            OnDemandAccountings.Add(newAccounting);
            newAccounting.DueAccount = null;
            newAccounting.HaveAccount = null;
        }

        /// <summary>
        /// The base automatic posting has no division side and is never removed while division
        /// postings exist. When it is the only posting, it is reset instead of removed: both costs
        /// go back to the 4xx sum and both accounts are emptied. Any other selection is removed,
        /// and a null selection changes nothing.
        /// </summary>
        private void RemoveAutomaticAccountings()
        {
            if (SelectedAutomaticAccounting != null &&
                !SelectedAutomaticAccounting.DivisionSide.HasValue
                && AutomaticAccountings.Count > 1)
                return;

            if (SelectedAutomaticAccounting != null &&
                !SelectedAutomaticAccounting.DivisionSide.HasValue
                && AutomaticAccountings.Count == 1)
            {
                var sumAutomaticAccountValues =
                    BillingPlanInstallmentAccounts.Where(x =>
                            x.Account != null &&
                            x.Account.Number.Is4xxAcount()
                        ).Sum(x => x.Value);
                SelectedAutomaticAccounting.UpdateValues(sumAutomaticAccountValues);
                SelectedAutomaticAccounting.SetHaveAccount(AccountIdentifier.Empty);
                SelectedAutomaticAccounting.SetDueAccount(AccountIdentifier.Empty);
                return;
            }

            AutomaticAccountings.Remove(SelectedAutomaticAccounting);
        }

        private void AddAutomaticAccountings()
        {
            AutomaticAccountings.Add(new AdditionalAccounting());
        }

        /// <summary>
        /// Recalculates Percent mode. Each row value becomes the per-instalment cost × percentage /
        /// 100, rounded to 2 places, and the rounding remainder goes to the largest row. For
        /// example, a cost of 10 with three rows at 33.33 % gives 3.33 each, a sum of 9.99, and
        /// 0.01 is added to one row, giving 3.34. The summary callback runs even when nothing was
        /// recalculated, but not when the cost is null.
        /// </summary>
        public void RecalculateBillingPlanInstallmentAccountsByPercentage()
        {
            if (!this.OneInstallmentCost.HasValue)
            {
                return;
            }

            // The per-instalment cost minus the sum of the row values. Zero means the rows
            // already add up, so they are left as they are.
            decimal remainingValue =
                this.OneInstallmentCost.Value - this.BillingPlanInstallmentAccounts.Sum(x => x.Value);
            if (remainingValue != decimal.Zero)
            {
                foreach (BillingPlanInstallmentAccount billingPlanInstallmentAccount in this
                    .BillingPlanInstallmentAccounts)
                {
                    // Each row needs a percentage here, because converting a null decimal? to
                    // decimal throws InvalidOperationException.
                    billingPlanInstallmentAccount.Value =
                        Math.Round(
                            (((decimal)this.OneInstallmentCost) * ((decimal)billingPlanInstallmentAccount.Percentage)) /
                            100, 2);
                }

                remainingValue = this.OneInstallmentCost.Value -
                                      this.BillingPlanInstallmentAccounts.Sum(x => x.Value);
                if (remainingValue != decimal.Zero)
                {
                    // OrderByDescending is stable, so among rows with equal values the earliest in
                    // the list takes the remainder.
                    var max = this.BillingPlanInstallmentAccounts.OrderByDescending(x => x.Value).FirstOrDefault();
                    if (max != null)
                    {
                        max.Value += remainingValue;
                    }
                }
            }

            if (UpdateTotalSummary != null)
                UpdateTotalSummary();
        }

        /// <summary>
        /// Recalculates Weight mode. Each row value becomes weight / total weight × per-instalment
        /// cost, rounded to 2 places, and the remainder goes to the largest row. For example,
        /// weights 1, 1 and 2 on a cost of 10 give 2.50, 2.50 and 5.00 with no remainder. Unlike
        /// the percent version, it does not run the summary callback itself.
        /// </summary>
        public void RecalculateBillingPlanInstallmentAccountsByWeight()
        {
            if (!this.OneInstallmentCost.HasValue)
            {
                return;
            }

            // The sum is null when a Weight is null, and then nothing is recalculated; nor when
            // the weights sum to 0, since nothing can be divided by it.
            decimal? sum = this.BillingPlanInstallmentAccounts.Any(x => !x.Weight.HasValue) ? null : this.BillingPlanInstallmentAccounts.Sum(x => x.Weight);
            if (!sum.HasValue || sum == 0)
                return;

            foreach (BillingPlanInstallmentAccount i in this.BillingPlanInstallmentAccounts)
            {
                i.Value = Math.Round((decimal)((decimal)i.Weight / sum * this.OneInstallmentCost), 2);
            }

            decimal remainingValue =
                this.OneInstallmentCost.Value - this.BillingPlanInstallmentAccounts.Sum(x => x.Value);
            if (remainingValue != decimal.Zero)
            {
                var max = this.BillingPlanInstallmentAccounts.OrderByDescending(x => x.Value).FirstOrDefault();
                if (max != null)
                {
                    max.Value += remainingValue;
                }
            }
        }

        /// <summary>
        /// Converts the rows when the account type changes. Percent to Weight copies each
        /// percentage into the weight and re-splits by weight. Weight to Percent copies each weight
        /// into the percentage and re-splits by percentage. From PLN, each row's share becomes
        /// value × 100 / per-instalment cost, which is then used as its percentage or weight, and
        /// only the weight path re-splits. No branch handles a change into PLN, so values are kept
        /// as they are. Nothing runs when the per-instalment cost is null.
        /// </summary>
        private void RecalculateBillingPlanInstallmentAccountsOnBillingKindChange()
        {
            decimal? oneInstallmentCost = this.OneInstallmentCost;
            if (!oneInstallmentCost.HasValue)
            {
                return;
            }

            if (this.previousInstallmentAccountType == InstallmentAccountType.Percent &&
                this.InstallmentAccountType == InstallmentAccountType.Weight)
            {
                foreach (BillingPlanInstallmentAccount installmentAccount in BillingPlanInstallmentAccounts)
                {
                    installmentAccount.SetWeight(installmentAccount.Percentage);
                }

                this.RecalculateBillingPlanInstallmentAccountsByWeight();
            }

            if (this.previousInstallmentAccountType == InstallmentAccountType.Weight &&
                this.InstallmentAccountType == InstallmentAccountType.Percent)
            {
                foreach (BillingPlanInstallmentAccount installmentAccount in BillingPlanInstallmentAccounts)
                {
                    installmentAccount.Percentage = installmentAccount.Weight;
                }

                this.RecalculateBillingPlanInstallmentAccountsByPercentage();
            }

            if (this.previousInstallmentAccountType == InstallmentAccountType.PLN &&
                this.InstallmentAccountType == InstallmentAccountType.Percent)
            {
                foreach (BillingPlanInstallmentAccount installmentAccount in BillingPlanInstallmentAccounts)
                {
                    // For example, a row of 40 on a per-instalment cost of 160 becomes 25 %. The
                    // result is not rounded, and the division is defined because a non-null
                    // per-instalment cost is never zero.
                    decimal percentageValue = (installmentAccount.Value * 100) / (decimal)this.OneInstallmentCost;
                    installmentAccount.SetPercentage(percentageValue);
                    // SetPercentage does not run the row's own change path, so the notification is
                    // raised here by hand.
                    installmentAccount.OnPropertyChanged(nameof(installmentAccount.Percentage));
                }
            }

            if (this.previousInstallmentAccountType == InstallmentAccountType.PLN &&
                this.InstallmentAccountType == InstallmentAccountType.Weight)
            {
                foreach (BillingPlanInstallmentAccount installmentAccount in BillingPlanInstallmentAccounts)
                {
                    decimal weightValue = (installmentAccount.Value * 100) / (decimal)this.OneInstallmentCost;
                    installmentAccount.SetWeight(weightValue);
                    installmentAccount.OnPropertyChanged(nameof(installmentAccount.Weight));
                }
                this.RecalculateBillingPlanInstallmentAccountsByWeight();
            }

            if (this.UpdateTotalSummary != null)
                UpdateTotalSummary();
        }

        /// <summary>
        /// Adapts the rows when the instalment count changes, and does nothing when the new
        /// per-instalment cost is null. Percent rows keep their percentages and take new values
        /// from the new cost. PLN values are scaled by the ratio of the new per-instalment cost to
        /// the old one. Weight rows have their weights scaled by the same ratio, and their values
        /// are not re-split here.
        /// </summary>
        private void RecalculateBillingPlanInstallmentAccountsOnNrOfInstallmentsChange()
        {
            decimal? oneInstallmentCost = this.OneInstallmentCost;
            if (!oneInstallmentCost.HasValue)
            {
                return;
            }

            if (this.InstallmentAccountType == InstallmentAccountType.Percent)
            {
                foreach (BillingPlanInstallmentAccount installmentAccount in BillingPlanInstallmentAccounts)
                {
                    installmentAccount.Percentage = installmentAccount.Percentage;
                }

                // What rounding leaves goes to the largest row, as in every other percent path.
                this.RecalculateBillingPlanInstallmentAccountsByPercentage();
            }
            else
            {
                // The old per-instalment cost is the one that was shown, rounded to 2 places like
                // OneInstallmentCost. For example, 100 over 3 and then over 4 gives 25.00 / 33.33.
                decimal previousOneInstallmentCost = Math.Round(this.Cost / this.previousNrOfInstallments, 2);
                if (this.InstallmentAccountType == InstallmentAccountType.PLN)
                {
                    decimal ratio = (decimal)this.OneInstallmentCost / previousOneInstallmentCost;
                    // The scaled row sum, rounded once, becomes the target that the rows must add
                    // up to after each row has been rounded on its own.
                    decimal scaledTotal = Math.Round(ratio * BillingPlanInstallmentAccounts.Sum(x => x.Value), 2);
                    foreach (BillingPlanInstallmentAccount installmentAccount in BillingPlanInstallmentAccounts)
                    {
                        // Every PLN value is scaled by the ratio of the new to the old
                        // per-instalment cost. For example, a row holding 10 when 120 is split
                        // over 12 becomes 20 after switching to 6 instalments (20/10 * 10),
                        // rounded to 2 places.
                        installmentAccount.Value = Math.Round(ratio * installmentAccount.Value, 2);
                    }

                    // What rounding leaves goes to the largest row, as in the weight and percent
                    // recalculations.
                    var largest = this.BillingPlanInstallmentAccounts.OrderByDescending(x => x.Value).FirstOrDefault();
                    if (largest != null)
                    {
                        // For example, two rows of 0.01 with a ratio of 1.5 each round to 0.02
                        // under banker's rounding, a sum of 0.04. The target is round(0.03) =
                        // 0.03, so the first row drops to 0.01.
                        largest.Value += scaledTotal - this.BillingPlanInstallmentAccounts.Sum(x => x.Value);
                    }
                }

                if (this.InstallmentAccountType == InstallmentAccountType.Weight)
                {
                    foreach (BillingPlanInstallmentAccount installmentAccount in BillingPlanInstallmentAccounts)
                    {
                        decimal ratio = ((decimal)this.OneInstallmentCost) / previousOneInstallmentCost;
                        installmentAccount.Weight = ratio * installmentAccount.Weight;
                    }
                }
            }

            if (this.UpdateTotalSummary != null)
                UpdateTotalSummary();
        }

        /// <summary>
        /// Returns the part of one instalment not yet assigned to rows. It is zero when there is no
        /// per-instalment cost, and the whole cost when the row list is null or empty. It turns
        /// negative when the rows exceed the cost; for example, a cost of 50 with rows of 30 and 25
        /// gives -5.
        /// </summary>
        public decimal GetRemainingValue()
        {
            if (!OneInstallmentCost.HasValue)
                return decimal.Zero;

            if (BillingPlanInstallmentAccounts == null || !BillingPlanInstallmentAccounts.Any())
                return OneInstallmentCost.Value;

            return OneInstallmentCost.Value - this.BillingPlanInstallmentAccounts.Sum(x => x.Value);
        }

        /// <summary>
        /// Validation by property name. An instalment frequency outside 1–12 and entries text over
        /// 256 characters each return a Polish message. Null text passes. Any other column, or a
        /// valid value, falls through to the base indexer.
        /// </summary>
        public override string this[string columnName]
        {
            get
            {
                if (columnName == "InstallmentsRate")
                {
                    if (this.InstallmentsRate <= 0 || this.InstallmentsRate > 12)
                    {
                        return "Częstotliwość rat musi znajdować się w przedziale od 1 do 12";
                    }
                }
                
                if (columnName == "BillingEntriesValue")
                {
                    if (this.BillingEntriesValue?.Length > 256)
                    {
                        return "Wartość w polu treść zapisów rozliczających nie może być dłuższa niż 256 znaków";
                    }
                }

                return base[columnName];
            }
        }


        /// <summary>
        /// Checks that the account exists in the current year, as given by the date provider. Every
        /// due or have account edit in either posting list goes through this.
        /// </summary>
        public bool AccountIsValid(AccountIdentifier argument)
        {
            return this.accountsRepository.CheckIfAccountExists(argument, this.dateProvider.GetCurrentYearId());
        }

        /// <summary>
        /// The handlers are removed before the lists are cleared, so the clearing does not refresh
        /// the division commands while they are being disposed. Rows are released only after base
        /// disposal; after that only GetRemainingValue tolerates the null list.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                AutomaticAccountings.ElementChanged -= OnAdditionalAccountingChanged;
                AutomaticAccountings.CollectionChanged -= AutomaticAccountings_CollectionChanged;

                OnDemandAccountings.ElementChanged -= OnAdditionalAccountingChanged;
                OnDemandAccountings.CollectionChanged -= OnDemandAccountingsOnCollectionChanged;

                AutomaticAccountings.Clear();
                OnDemandAccountings.Clear();
            }

            base.Dispose(disposing);

            this.BillingPlanInstallmentAccounts = null;
        }
    }
}

/*
 * Builds a new billing plan from a creation document and the values held by the installments
 * component, then creates it by dispatching a command. SetCreationDocument must run before
 * InitializeInstallmentsCreationComponentViewModel and InitializeBillingPlan, because both read
 * the stored document and record id. InitializeBillingPlan turns the component's split lines and
 * its automatic and on-demand accounting rows into domain objects, then creates, initializes and
 * period-calculates the plan, and passes the plan to the unit component. Apply reads the periods
 * back from that component and dispatches the create command. On success it publishes a
 * records-changed event. Both child view models are injected, shared by these steps, and disposed
 * together with this one.
 */
using Prism.Commands;
using Prism.Events;
using Sage.PL.Common.Interfaces;
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel.Utils;
using Sage.PL.FK.Api.BusinessLayer.Entities.RMK;
using Sage.PL.FK.Api.Interfaces.Events;
using Sage.PL.FK.Api.Interfaces.Repositories;
using Sage.PL.RMK.ApplicationLayer.Commands;
using Sage.PL.RMK.ApplicationLayer.Utils;
using System.Collections.Generic;
using System.Linq;
using Sage.PL.Users.Interfaces.Services;

namespace Sage.PL.RMK.ApplicationLayer.ViewModels
{
    public class NewPlanMasterViewModel : RMKViewModelBase
    {
        private readonly MessageDispatcher messageDispatcher;
        private readonly IShowMessage showMessage;
        private readonly IPeriodRepository periodRepository;
        private readonly IEventAggregator eventAggregator;
        /// <summary>
        /// Backs BillingPlan. It stays null until the first InitializeBillingPlan call that
        /// succeeds, and each later successful call replaces it.
        /// </summary>
        public BillingPlan billingPlan;
        private int recordId;
        /// <summary>
        /// Set only through SetCreationDocument. It is read when the installments component is
        /// initialized and when the plan is built.
        /// </summary>
        private BillingPlanCreationDocument billingPlanCreationDocument;

        public BillingPlan BillingPlan
        {
            get => billingPlan;
            private set { }
        }

        /// <summary>
        /// InitializeInstallmentsCreationComponentViewModel dereferences the stored document, so
        /// this call has to come first.
        /// </summary>
        public void SetCreationDocument(BillingPlanCreationDocument creationDocument, int recId)
        {
            billingPlanCreationDocument = creationDocument;
            recordId = recId;
        }

        public NewPlanMasterViewModel(UnitBillingPlanComponentViewModel unitBillingPlanComponentViewModel, InstallmentsCreationComponentViewModel installmentsCreationComponentViewModel, MessageDispatcher messageDispatcher, IShowMessage showMessage, IPeriodRepository periodRepository, IEventAggregator eventAggregator, ICommonLayoutSettingsService commonSettingsService, ILoginService loginService) : base(loginService, commonSettingsService)
        {
            this.messageDispatcher = messageDispatcher;
            this.showMessage = showMessage;
            this.periodRepository = periodRepository;
            this.eventAggregator = eventAggregator;

            UnitBillingPlanComponentViewModel = unitBillingPlanComponentViewModel;
            InstallmentsCreationComponentViewModel = installmentsCreationComponentViewModel;

            // The command is built without a CanExecute delegate, so it can always execute. Apply
            // itself decides whether anything is sent.
            ApplyCommand = new DelegateCommand(Apply);
        }

        public UnitBillingPlanComponentViewModel UnitBillingPlanComponentViewModel { get; set; }
        public InstallmentsCreationComponentViewModel InstallmentsCreationComponentViewModel { get; set; }

        public void InitializeBillingPlan()
        {
            // The three mappings run first; the first throws a BusinessException when any split
            // line has no account, and then the previous plan stays as it was.
            var billingPlanInstallmentAccounts = MapToBillingPlanInstallmentAccounts();
            var automaticInstallmentAccounts = MapToBillingPlanAutomaticInstallmentAccounts();
            var onDemandInstallmentAccounts = MapToBillingPlanOnDemenadInstallmentAccounts();
            // The plan is built only after all three mappings have succeeded. The component's
            // count, first date, rate, value and rounding go into Initialize. Periods are
            // calculated only after that.
            billingPlan = BillingPlan.New(billingPlanCreationDocument);
            billingPlan.Initialize(InstallmentsCreationComponentViewModel.NrOfInstallments, InstallmentsCreationComponentViewModel.FirstInstallmentDate, InstallmentsCreationComponentViewModel.InstallmentsRate, InstallmentsCreationComponentViewModel.BillingEntriesValue, InstallmentsCreationComponentViewModel.Rounding, billingPlanInstallmentAccounts, automaticInstallmentAccounts, onDemandInstallmentAccounts, InstallmentsCreationComponentViewModel.AutomaticAccountingAllowed);
            billingPlan.CalculateInitialInstalmentsPeriods();

            // The record id is passed on before the plan's periods, so the unit component already
            // has it when it receives them.
            UnitBillingPlanComponentViewModel.SetRecordId(recordId);
            UnitBillingPlanComponentViewModel.SetBillingPlanInstalmentPeriods(billingPlan);
        }

        void Apply()
        {
            // The periods come from the unit component and not from billingPlan, so the command
            // carries whatever that component holds when Apply runs.
            var billingPlanInstallmentPeriods = UnitBillingPlanComponentViewModel.GetBillingPlanInstallmentPeriods();

            // This needs a prior InitializeBillingPlan call, because billingPlan is dereferenced
            // here. An already persisted plan is left untouched, and no event is raised for it.
            if (!this.billingPlan.IsPersisted)
            {
                var createBillingPlanCommand = new CreateBillingPlanCommand(this.billingPlan, billingPlanInstallmentPeriods);
                var envelope = messageDispatcher.Dispatch(createBillingPlanCommand);

                // An invalid envelope becomes a BusinessException carrying its error message. The
                // records-changed event, with this view model as sender, is published only when
                // the envelope is valid.
                if (!envelope.IsValid)
                {
                    throw new BusinessException(envelope.ErrorMessage);
                }
                else
                {
                    eventAggregator.GetEvent<CreationRecordsChangedEventHandler>().Publish(new CreationRecordsChangedArgs(this));
                }
            }
        }

        /// <summary>
        /// Every split line is checked before any snapshot is built. For example, with three lines
        /// where the second has no account, the method throws and nothing is mapped. An empty list
        /// passes the check and yields a snapshot with no items. The component's installment
        /// account type goes into the same snapshot.
        /// </summary>
        BillingPlanInstallmentAccounts MapToBillingPlanInstallmentAccounts()
        {
            var itemsToMap = new List<BillingPlanInstallmentAccountSnapshot>();

            if (InstallmentsCreationComponentViewModel.BillingPlanInstallmentAccounts.Any(x => x.Account == null))
            {
                throw new BusinessException("Wszystkie elementy rozksięgowań raty muszą mieć konto.");
            }

            foreach (var billingPlanInstallmentAccount in InstallmentsCreationComponentViewModel.BillingPlanInstallmentAccounts)
            {
                itemsToMap.Add(new BillingPlanInstallmentAccountSnapshot
                {
                    AccountNumber = billingPlanInstallmentAccount.Account.Number,
                    Value = billingPlanInstallmentAccount.Value,
                    Percentage = billingPlanInstallmentAccount.Percentage,
                    Weight = billingPlanInstallmentAccount.Weight
                });
            }

            return BillingPlanInstallmentAccounts.FromDto(new BillingPlanInstallmentAccountsSnapshot
            {
                InstallmentAccountType = InstallmentsCreationComponentViewModel.InstallmentAccountType,
                Items = itemsToMap
            });
        }

        /// <summary>
        /// Returns an empty list unless AutomaticAccountingAllowed and ShowAutomaticAccounting are
        /// both true. A row without a due or have account passes a null account number instead of
        /// throwing, unlike the split lines.
        /// </summary>
        List<BillingPlanInstallmentPeriodAdditionalItem> MapToBillingPlanAutomaticInstallmentAccounts()
        {
            var automaticInstallmentAccounts = new List<BillingPlanInstallmentPeriodAdditionalItem>();

            if (!InstallmentsCreationComponentViewModel.AutomaticAccountingAllowed || !InstallmentsCreationComponentViewModel.ShowAutomaticAccounting)
            {
                return automaticInstallmentAccounts;
            }

            foreach (var accounting in InstallmentsCreationComponentViewModel.AutomaticAccountings)
            {
                var billingPlanInstallmentPeriodAdditionalItem = new BillingPlanInstallmentPeriodAdditionalItem(
                    dueValue: accounting.DueCost,
                    dueAccountNumber: accounting.DueAccount?.Number,
                    shouldValue: accounting.HaveCost,
                    shouldAccountNumber: accounting.HaveAccount?.Number,
                    divisionSide: accounting.DivisionSide);

                automaticInstallmentAccounts.Add(billingPlanInstallmentPeriodAdditionalItem);
            }

            return automaticInstallmentAccounts;
        }

        /// <summary>
        /// Gated only by ShowAccountingOnDemand, not by AutomaticAccountingAllowed. Missing
        /// accounts are mapped to null numbers, as in the automatic rows.
        /// </summary>
        List<BillingPlanInstallmentPeriodAdditionalItem> MapToBillingPlanOnDemenadInstallmentAccounts()
        {
            var onDemandInstallmentAccounts = new List<BillingPlanInstallmentPeriodAdditionalItem>();

            if (!InstallmentsCreationComponentViewModel.ShowAccountingOnDemand)
            {
                return onDemandInstallmentAccounts;
            }

            foreach (var accounting in InstallmentsCreationComponentViewModel.OnDemandAccountings)
            {
                var billingPlanInstallmentPeriodAdditionalItem = new BillingPlanInstallmentPeriodAdditionalItem(
                    dueValue: accounting.DueCost,
                    dueAccountNumber: accounting.DueAccount?.Number,
                    shouldValue: accounting.HaveCost,
                    shouldAccountNumber: accounting.HaveAccount?.Number,
                    divisionSide: accounting.DivisionSide);

                onDemandInstallmentAccounts.Add(billingPlanInstallmentPeriodAdditionalItem);
            }

            return onDemandInstallmentAccounts;
        }

        public DelegateCommand ApplyCommand { get; private set; }
        /// <summary>
        /// Feeds an existing plan back into the installments component. Before the first plan is
        /// built, it returns without doing anything.
        /// </summary>
        public void SetInitializedBillingPlan()
        {
            if (billingPlan == null)
            {
                return;
            }
            InstallmentsCreationComponentViewModel.InitWithStartData(billingPlan);
        }

        /// <summary>
        /// Reads billingPlan directly, so a plan has to have been built first.
        /// </summary>
        public bool HasCorrectionDocuments()
        {
            return billingPlan.HasCorrectionDocuments;
        }

        public void InitializeInstallmentsCreationComponentViewModel()
        {
            if (InstallmentsCreationComponentViewModel != null)
            {
                // MonthAndYear must hold a value, because Nullable.Value throws
                // InvalidOperationException when it is empty.
                InstallmentsCreationComponentViewModel.InitWithStartData(billingPlanCreationDocument, billingPlanCreationDocument.MonthAndYear.Value, 12, 1);
            }
        }

        public void ClearCorrectionDocuments()
        {
            billingPlan.ClearCorrectionDocuments();
        }
        /// <summary>
        /// The base is disposed first. Then both injected child view models are disposed and their
        /// references cleared, so this view model owns their lifetime.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            UnitBillingPlanComponentViewModel.Dispose(); UnitBillingPlanComponentViewModel = null;
            InstallmentsCreationComponentViewModel.Dispose(); InstallmentsCreationComponentViewModel = null;
        }
    }
}

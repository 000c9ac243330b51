/*
 * Backs the dialog that starts a billing plan without a source document. Initialize prefills the
 * account from the selected record, sets the date to now and the side to have, and the user adds a
 * description and cost. ApplyCommand stays disabled until CanExecuteApply passes. Apply then
 * checks the account against the repository and the account creation data, builds a new creation
 * document, closes this view and opens the new plan dialog with that document.
 */
namespace Sage.PL.RMK.ApplicationLayer.ViewModels
{
    using System;
    using System.ComponentModel;
    using System.Linq;

    using Prism.Commands;

    using Sage.PL.Common.Interfaces;
    using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
    using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel.Utils;
    using Sage.PL.FK.Api.BusinessLayer.Entities.RMK;
    using Sage.PL.FK.Api.Interfaces;
    using Sage.PL.FK.Api.Interfaces.Models;
    using Sage.PL.FK.Api.Interfaces.Repositories;
    using Sage.PL.RMK.ApplicationLayer.Interfaces;
    using Sage.PL.Users.Interfaces.Services;

    public class BillingPlanWithoutDocumentCreationViewModel : RMKViewModelBase
    {
        #region services
        private readonly IRmkModuleNavigator navigator;

        private readonly IBillingPlanAccountsRepository accountsRepository;

        private readonly IDateProvider dateProvider;

        private readonly IShowMessage showMessage;

        private readonly IAccountDataService accountDataService;
        #endregion

        #region properties
        private string _accountNumber;

        private DateTime? date;

        private string description;

        private decimal? cost;

        private DocumentSideEnum documentSide;

        private bool readOnly;
        #endregion
        public BillingPlanWithoutDocumentCreationViewModel(
            IRmkModuleNavigator navigator,
            ICommonLayoutSettingsService commonSettingsService,
            ILoginService loginService,
            IBillingPlanAccountsRepository accountsRepository,
            IDateProvider dateProvider,
            IShowMessage showMessage,
            IAccountDataService accountDataService)
            : base(loginService, commonSettingsService)
        {
            this.navigator = navigator;
            this.accountsRepository = accountsRepository;
            this.dateProvider = dateProvider;
            this.showMessage = showMessage;
            this.accountDataService = accountDataService;
            this.ApplyCommand = new DelegateCommand(this.Apply, this.CanExecuteApply);
        }
        /// <summary>
        /// Supplied through Initialize and invoked by Apply before the next dialog opens.
        /// </summary>
        public Action CloseView;
        /// <summary>
        /// Must run before Apply, since Apply calls CloseView; DateTime.Now also carries the
        /// current time of day.
        /// </summary>
        public void Initialize(DocumentRecord selectedRecord, Action closeView)
        {
            this.Date = DateTime.Now;
            this.DocumentSide = DocumentSideEnum.Have;
            this.AccountNumber = selectedRecord.AccountFullNumber;

            this.CloseView = closeView;
        }

        public string AccountNumber
        {
            get => this._accountNumber;
            set
            {
                this._accountNumber = value;
                this.OnPropertyChanged(nameof(AccountNumber));
                // Each input change makes the command re-query CanExecuteApply, so the bound
                // button's enabled state follows the inputs.
                this.ApplyCommand.RaiseCanExecuteChanged();
            }
        }

        public DateTime? Date
        {
            get => this.date;
            set
            {
                this.date = value;
                this.OnPropertyChanged(nameof(this.Date));
                this.ApplyCommand.RaiseCanExecuteChanged();
            }
        }

        public string Description
        {
            get => this.description;
            set
            {
                this.description = value;
                this.OnPropertyChanged(nameof(this.Description));
                this.ApplyCommand.RaiseCanExecuteChanged();
            }
        }

        public decimal? Cost
        {
            get => this.cost;
            set
            {
                this.cost = value;
                this.OnPropertyChanged(nameof(this.Cost));
                this.ApplyCommand.RaiseCanExecuteChanged();
            }
        }

        public DocumentSideEnum DocumentSide
        {
            get => this.documentSide;
            set
            {
                this.documentSide = value;
                this.OnPropertyChanged(nameof(this.DocumentSide));
            }
        }

        public bool ReadOnly
        {
            get => this.readOnly;
            set
            {
                this.readOnly = value;
                this.OnPropertyChanged(nameof(this.ReadOnly));
            }
        }
        public DelegateCommand ApplyCommand { get; private set; }

        /// <summary>
        /// Enables Apply only for a description of 1 to 40 characters, a nonzero cost and a set
        /// date. The account number is not checked here; Apply checks it. A negative cost passes:
        /// -50 is accepted while 0 is not.
        /// </summary>
        private bool CanExecuteApply()
        {
            if (string.IsNullOrEmpty(this.description) || this.description.Length > 40)
            {
                return false;
            }

            if (!this.cost.HasValue || this.cost == 0)
            {
                return false;
            }

            if (!this.Date.HasValue)
            {
                return false;
            }

            return true;
        }

        private void Apply()
        {
            // Checks in order that the account exists in the current financial year and then that
            // it appears in the account creation data; either failure shows an error and leaves
            // the dialog open.
            if (!this.accountsRepository.CheckIfAccountExists(
                new AccountIdentifier(this.AccountNumber),
                this.dateProvider.GetCurrentYearId()))
            {
                this.showMessage.ShowError(ErrorMessages.IncorrectAccount, null);
                return;
            }

            if (!this.accountDataService.GetAccountCreationData().Any(x=>x.AccountFullNumber == this.AccountNumber))
            {
                this.showMessage.ShowError(ErrorMessages.IncorrectAccountCreationData, null);
                return;
            }

            // The creation document gets 0 for its first three arguments, plus the cost in PLN and
            // the chosen side, account, date and description.
            var boCreationDocument = BillingPlanCreationDocument.New(
                0, 
                0, 
                0, 
                new Money(this.cost.Value, Currency.PLN),
                new DocumentSide(this.documentSide),
                new DocumentAccount(this.AccountNumber),
                this.date, 
                this.description,
                true);

            // This view closes before the new plan dialog is shown, so the two are not open
            // together.
            this.CloseView();

            this.navigator.ShowNewBoPlanDialog(boCreationDocument);
        }
    }
}

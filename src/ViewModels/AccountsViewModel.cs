/*
 * Loads the account list for editing, drops accounts whose full name is duplicated together with
 * their linked parents and children, and records which accounts the user changed. The Accounts
 * setter runs the duplicate check before storing the list. The constructor then subscribes to each
 * remaining row's PropertyChanged, so changedAccounts gathers edited rows. CommitDataCommand saves
 * just those rows through the account data service, publishes CreationRecordsChangedEventHandler
 * so listeners reload, and sets DialogResult to true. Dispose detaches the row handlers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using Prism.Commands;
using Prism.Events;
using Sage.PL.Common.Interfaces;
using Sage.PL.FK.Api.Interfaces;
using Sage.PL.FK.Api.Interfaces.Events;
using Sage.PL.RMK.ApplicationLayer.Interfaces;
using Sage.PL.Users.Interfaces.Services;

namespace Sage.PL.RMK.ApplicationLayer.ViewModels
{
    public class AccountsViewModel : RMKViewModelBase, IDisposable
    {
        private readonly IAccountDataService accountDataService;
        private readonly IEventAggregator eventAggregator;
        /// <summary>
        /// Rows edited since loading; a row appears at most once, and an even number of changes
        /// takes it back out.
        /// </summary>
        private List<AccountPositionViewModel> changedAccounts;
        private readonly IDateProvider dateProvider;
        private readonly IShowMessage showMessage;
        private readonly short yearId;

        public AccountsViewModel(IAccountDataService accountDataService,
            IEventAggregator eventAggregator,
            ICommonLayoutSettingsService commonSettingsService,
            ILoginService loginService, 
            IDateProvider dateProvider, IShowMessage showMessage) : base(loginService,commonSettingsService)
        {
            this.dateProvider = dateProvider;
            this.showMessage = showMessage;
            // Read once here; CommitData asks for confirmation only when it is 0.
            this.yearId = dateProvider.GetCurrentYearId();
            this.accountDataService = accountDataService;
            this.eventAggregator = eventAggregator;
            var data = accountDataService.GetAccountData();
            Accounts = new ObservableCollection<AccountPositionViewModel>(data);
            changedAccounts = new List<AccountPositionViewModel>();
            CommitDataCommand = new DelegateCommand(() => CommitData());

            // Runs after the Accounts setter, so rows removed by the duplicate check get no
            // handler.
            foreach (var account in Accounts)
            {
                account.PropertyChanged += AccountChanged;
            }
        }

        /// <summary>
        /// Toggles membership by Id: the first change of a row adds it and the next removes it, so
        /// ticking CanCreate on and then off again leaves nothing to save.
        /// </summary>
        private void AccountChanged(object sender, PropertyChangedEventArgs e)
        {
            var account = (AccountPositionViewModel)sender;
            var itemToChange = changedAccounts.FirstOrDefault(x => x.Id == account.Id);
            if (itemToChange == null)
            {
                changedAccounts.Add(account);
            }
            else
            {
                changedAccounts.Remove(itemToChange);
            }
        }

        private void CommitData()
        {

            // With year id 0, saving a changed row that has no Account but has CanCreate set needs
            // a Yes to the question; any other answer returns without saving or closing.
            if (yearId == 0)
            {
                if (changedAccounts.Any(x =>
                    x.Account == null && x.CanCreate) &&
                    showMessage.ShowQuestion("Zaznaczono konto ze słownikiem\\słownikami. Prezentacja konta w oknie Tworzenia może trwać długo. Czy na pewno oznaczyć konto jako mogące tworzyć plany?") != Common.Interfaces.MessageResult.Yes)
                    return;
            }
            // Only changed rows are sent; the event then makes RmkPlanCreationComponentViewModel
            // reload its data, and DialogResult true is raised last.
            accountDataService.Update(changedAccounts);
            eventAggregator.GetEvent<CreationRecordsChangedEventHandler>().Publish(new CreationRecordsChangedArgs(this));
            DialogResult = true;
        }

        public DelegateCommand CommitDataCommand { get; set; }

        private bool? dialogResult;
        public bool? DialogResult
        {
            get
            {
                return dialogResult;
            }
            set
            {
                dialogResult = value;
                OnPropertyChanged(nameof(DialogResult));
            }
        }

        private ObservableCollection<AccountPositionViewModel> accounts;
        public ObservableCollection<AccountPositionViewModel> Accounts
        {
            get => accounts; set
            {
                // May remove rows from the incoming collection before it is stored.
                ValidatePropertyOfUniqueKey(ref value);
                accounts = value;
                OnPropertyChanged(nameof(Accounts));
            }
        }

        /// <summary>
        /// Finds full names that occur more than once; every row carrying such a name is listed in
        /// the warning and removed with its linked rows. E.g. two "201-1" rows both go, along with
        /// parent "201" and children like "201-1-1".
        /// </summary>
        void ValidatePropertyOfUniqueKey(ref ObservableCollection<AccountPositionViewModel> accountPositionViewModels)
        {
            var dubel = accountPositionViewModels.GroupBy(x => x.FullAccountName)
            .Select(group => new { FullAccountName = group.Key, Count = group.Count() })
            .Where(x => x.Count > 1);

            if (dubel.Any())
            {
                string message = "Wykryto błąd w strukturze kont:" + Environment.NewLine;
                foreach (var invalidAccount in accountPositionViewModels.Where(x => dubel.Any(d => d.FullAccountName == x.FullAccountName)).ToList())
                {
                    message += $"{invalidAccount.FullAccountName} {invalidAccount.Shortcut}" + Environment.NewLine;
                    RemoveLinkedAccountPosition(invalidAccount, ref accountPositionViewModels, removeChildren: true, removeParents: true);
                }
                message += Environment.NewLine;
                message += "Konta zostaną pominięte.";

                showMessage.ShowWarning(message);
            }
        }

        /// <summary>
        /// Walks the tree by name: parents are followed upward only, children downward only, and
        /// then the row itself is removed. Removing "201-1" also removes "201" and "201-1-5", but a
        /// sibling "201-2" stays.
        /// </summary>
        void RemoveLinkedAccountPosition(AccountPositionViewModel accountPositionViewModel, ref ObservableCollection<AccountPositionViewModel> accountPositionViewModels, bool removeChildren, bool removeParents)
        {
            var currentParrentAccountName = accountPositionViewModel.ParrentAccountName;
            var currentFullAccountName = accountPositionViewModel.FullAccountName;

            if (removeParents)
            {
                // ToList copies the matches so the recursive removals do not alter a collection
                // that is being enumerated.
                foreach (var item in accountPositionViewModels.Where(x => currentParrentAccountName != string.Empty && x.FullAccountName == currentParrentAccountName).ToList())
                {
                    RemoveLinkedAccountPosition(item, ref accountPositionViewModels, removeChildren: false, removeParents: true);
                }
            }
            if (removeChildren)
            {
                foreach (var item in accountPositionViewModels.Where(x => x.ParrentAccountName == currentFullAccountName).ToList())
                {
                    RemoveLinkedAccountPosition(item, ref accountPositionViewModels, removeChildren: true, removeParents: false);
                }
            }
            accountPositionViewModels.Remove(accountPositionViewModel);
        }

        /// <summary>
        /// Handlers are detached through Accounts before the field is nulled; reversing that order
        /// would enumerate null.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                foreach (var item in Accounts)
                {
                    item.PropertyChanged -= AccountChanged;
                }
                accounts = null;
                CommitDataCommand = null;
                changedAccounts = null;
            }
        }
    }
}

/*
 * Holds the records of the plan creation view and the selected record. Reload fetches them on a
 * worker task and replaces Accounts, toggling IsLoading around the call. It runs whenever
 * CreationRecordsChangedEventHandler is published, such as by the accounts dialog after saving,
 * and can also be called directly. The subscription made in the constructor is removed in Dispose.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Prism.Events;
using Sage.PL.Common.Interfaces;
using Sage.PL.FK.Api.BusinessLayer.Entities.RMK;
using Sage.PL.FK.Api.Interfaces.Events;
using Sage.PL.RMK.ApplicationLayer.Interfaces;
using Sage.PL.Users.Interfaces.Services;

namespace Sage.PL.RMK.ApplicationLayer.ViewModels
{
    public class RmkPlanCreationComponentViewModel : RMKViewModelBase
    {
        private readonly IAccountDataService accountDataservice;
        private readonly IEventAggregator eventAggregator;
        private readonly IShowMessage showMessageService;

        public RmkPlanCreationComponentViewModel(IAccountDataService accountDataservice,
            IEventAggregator eventAggregator, ICommonLayoutSettingsService settingsService, ILoginService loginService, IShowMessage showMessageService)
        : base(loginService, settingsService)
        {
            this.accountDataservice = accountDataservice;
            this.eventAggregator = eventAggregator;
            this.showMessageService = showMessageService;
            eventAggregator.GetEvent<CreationRecordsChangedEventHandler>().Subscribe(OnRecordsChanged);

        }

        private bool isLoading;
        public bool IsLoading
        {
            get
            {
                return isLoading;
            }
            set
            {
                isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }

        /// <summary>
        /// async void: the caller cannot await it, so a failure of GetAccountCreationData is shown
        /// as a message here, as the preview does. The continuation runs on the calling context,
        /// so Accounts is replaced on the UI thread.
        /// </summary>
        public async void Reload()
        {
            // Set before the await so the view can show loading at once; the finally resets it
            // even when loading fails.
            IsLoading = true;
            try
            {
                var data = await Task.Run(() => accountDataservice.GetAccountCreationData());

                this.Accounts = new ObservableCollection<DocumentRecord>(data);
            }
            catch (Exception ex)
            {
                // Prefers the inner exception's message, falling back to the outer one.
                showMessageService.ShowError(ex.InnerException?.Message ?? ex.Message);
            }
            finally
            {
                IsLoading = false;
            }
        }

        private bool isExpanding;
        public bool IsExpanding
        {
            get
            {
                return isExpanding;
            }
            set
            {
                isExpanding = value;
                OnPropertyChanged(nameof(IsExpanding));
            }
        }

        private ObservableCollection<DocumentRecord> accounts;

        public ObservableCollection<DocumentRecord> Accounts 
        { 
            get => accounts;private set
            {
                accounts = value;
                OnPropertyChanged(nameof(Accounts));
            } 
        }

        private DocumentRecord selectedItem;
        public DocumentRecord SelectedItem { get => selectedItem; set
            {
                selectedItem = value;
                OnPropertyChanged(nameof(SelectedItem));
            }
        }
        /// <summary>
        /// Needs SelectedItem and Accounts set. True for a non-document row that no other
        /// non-document row names as parent, e.g. an account "201-1" with no row whose
        /// ParentAccountNumber is "201-1".
        /// </summary>
        public bool IsSelectedRecordAccountWithoutRecord => SelectedItem.IsCreationDocument() == false && !Accounts.Any(x => x.IsCreationDocument() == false && x.ParentAccountNumber == SelectedItem.AccountFullNumber);

        /// <summary>
        /// The event arguments are ignored; each publish triggers a full reload.
        /// </summary>
        private void OnRecordsChanged(CreationRecordsChangedArgs obj)
        {
            Reload();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                // Removes the handler so later saves do not reload a disposed instance;
                // SelectedItem goes through its setter and notifies, while accounts is cleared
                // silently.
                eventAggregator.GetEvent<CreationRecordsChangedEventHandler>().Unsubscribe(OnRecordsChanged);
                accounts = null;
                SelectedItem = null;
            }
        }
    }
}

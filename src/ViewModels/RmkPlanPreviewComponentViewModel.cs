/*
 * Backs a preview grid of billing plan records and the actions taken on them. ReloadAsync fetches
 * records on a background task, drops duplicates by account full number and fills PlanDetails in
 * one step. The confirm, unlock and delete methods ask the user a question and then dispatch a
 * command through MessageDispatcher. Confirm and unlock then update the rows chosen in
 * PlanDetailsSelected. Preview settings are shared through the event aggregator: assigning
 * PreviewSettings publishes a change, and changes published by other senders overwrite the local
 * value. A records-changed event triggers a reload, and Dispose removes both subscriptions.
 */
using Prism.Events;
using Sage.PL.App.Interfaces;
using Sage.PL.Common.Interfaces;
using Sage.PL.Common.Wpf.Controls.DataGrid;
using Sage.PL.Common.Wpf.ViewModel;
using Sage.PL.Company.Interfaces.Services;
using Sage.PL.FK.Api.BusinessLayer.Entities.RMK;
using Sage.PL.FK.Api.Interfaces;
using Sage.PL.FK.Api.Interfaces.Events;
using Sage.PL.RMK.ApplicationLayer.Commands;
using Sage.PL.RMK.ApplicationLayer.DTOs;
using Sage.PL.RMK.ApplicationLayer.Events;
using Sage.PL.RMK.ApplicationLayer.Interfaces;
using Sage.PL.RMK.ApplicationLayer.Services;
using Sage.PL.RMK.ApplicationLayer.Utils;
using Sage.PL.Users.Interfaces.Services;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;

namespace Sage.PL.RMK.ApplicationLayer.ViewModels
{
    public class RmkPlanPreviewComponentViewModel : RMKViewModelBase
    {
        private readonly IBillingPlanDataService billingPlanDataService;
        private readonly IEventAggregator eventAggregator;
        private readonly ICompanyDataService companyDataService;
        private readonly MessageDispatcher messageDispatcher;
        private readonly IShowMessage showMessageService;
        public ICommand UnboundDataCommand;
        public Sage.PL.RMK.ApplicationLayer.Interfaces.IRmkModuleNavigator ModuleNavigator { get; private set; }
        /// <summary>
        /// Holds the rows the user has selected. After a valid confirm or unlock,
        /// RefreshConfirmedChangeRecords walks this collection and updates the matching rows in
        /// PlanDetails by Id.
        /// </summary>
        public ObservableCollection<BillingPlanRecord> PlanDetailsSelected { get; } = new ObservableCollection<BillingPlanRecord>();
        /// <summary>
        /// Refilled in bulk by ReloadAsync through ReplaceRange, so the grid receives one range
        /// update rather than one change per record.
        /// </summary>
        public ObservableRangeCollection<BillingPlanRecord> PlanDetails { get; } = new ObservableRangeCollection<BillingPlanRecord>();
        public RmkPlanPreviewComponentViewModel(IBillingPlanDataService billingPlanDataService,
            Sage.PL.RMK.ApplicationLayer.Interfaces.IRmkModuleNavigator moduleNavigator,
            IEventAggregator eventAggregator,
            ICompanyDataService companyDataService,
            MessageDispatcher messageDispatcher,
            IShowMessage showMessageService,
            ICommonLayoutSettingsService settingsService,
            ILoginService loginService) : base(loginService, settingsService)
        {
            this.billingPlanDataService = billingPlanDataService;
            this.ModuleNavigator = moduleNavigator;
            this.eventAggregator = eventAggregator;
            this.companyDataService = companyDataService;
            this.messageDispatcher = messageDispatcher;
            this.showMessageService = showMessageService;
            // Both subscriptions are removed in Dispose. Any new subscription needs a matching
            // Unsubscribe there.
            eventAggregator.GetEvent<PreviewSettingsChangedEventHandler>().Subscribe(OnPreviewSettingsChanged);
            eventAggregator.GetEvent<PreviewRecordsChangedEventHandler>().Subscribe(OnPreviewRecordsChangedAsync);
            // Runs once, during construction, so the date in the header is the day the view model
            // was built, not the day of printing.
            BuildPrintHeader();
        }

        public string PrintHeader { get; private set; }

        public Action<PrintOrExportSettings> ExportToExcelAction { get; set; }
        public Action<ReportRangeType> PrintDataAction { get; set; }
        public DateTime? FocusedBillingColumnMonth { get; set; }
        public object FocusedFieldValue { get; set; }
        PreviewSettingsDto previewSettings;
        public PreviewSettingsDto PreviewSettings
        {
            get => previewSettings;
            set
            {
                previewSettings = value;
                // Every assignment publishes, even when the value is unchanged. The sender is this
                // instance, which lets OnPreviewSettingsChanged ignore the echo.
                PreviewSettingsChangedArgs e = new PreviewSettingsChangedArgs(this, PreviewSettings);
                eventAggregator.GetEvent<PreviewSettingsChangedEventHandler>().Publish(e);
                OnPropertyChanged(nameof(PreviewSettings));
            }
        }
        public IEnumerable<AdditionalFieldsDefinition> GetAdditionalFieldsDefinitions()
        {
            return billingPlanDataService.GetAdditionalFieldsDefinitions();
        }

        bool isLoading = false;
        public bool IsLoading
        {
            get => isLoading;
            set
            {
                isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }

        public async Task ReloadAsync()
        {
            // The flag is raised and the list emptied before the try, so if loading fails the grid
            // stays empty.
            IsLoading = true;
            PlanDetails.Clear();
            try
            {
                // Task.Run keeps the data query off the calling thread. With the comparer, the
                // first record for each account full number is kept. For example, two records for
                // account "401-1" leave one row, while records with no number are all kept.
                HashSet<BillingPlanRecord> records = await Task.Run(() =>
                    billingPlanDataService.GetPlanDetailsData().ToHashSet(AccountFullNumberComparer.Instance));
                PlanDetails.ReplaceRange(records ?? new HashSet<BillingPlanRecord>());
            }
            catch (Exception ex)
            {
                // Prefers the inner exception's text because it usually carries the more specific
                // cause. The finally block still resets IsLoading after this return.
                showMessageService.ShowError(ex.InnerException?.Message ?? ex.Message);
                return;
            }
            finally
            {
                IsLoading = false;
            }
        }

        bool isExpanding;
        public bool IsExpanding
        {
            get => isExpanding;
            set
            {
                isExpanding = value;
                OnPropertyChanged(nameof(IsExpanding));
            }
        }
        public void ConfirmBillingPlans(IEnumerable<BillingPlanId> billingPlanIds)
        {
            // Only an explicit No cancels; any other answer goes on to dispatch the command.
            if (showMessageService.ShowQuestion("Czy chcesz zatwierdzić zaznaczone plany rozliczeń? Modyfikacja planu nie będzie możliwa, za to będzie można wymiarować i rozliczać raty.") == MessageResult.No)
                return;

            // The rows are marked confirmed only when the command reports a valid result, as on
            // unlock.
            Envelope result = messageDispatcher.Dispatch(new ConfirmBillingPlansCommand(billingPlanIds));
            if (result.IsValid)
                RefreshConfirmedChangeRecords(isConfirmed: true);
        }
        public void UnlockBillingPlans(IEnumerable<BillingPlanId> billingPlanIds)
        {
            if (showMessageService.ShowQuestion("Czy chcesz odblokować zaznaczone plany rozliczeń? Modyfikacja planu rozliczeń będzie możliwa, za to nie będzie można wymiarować i rozliczać rat.") == MessageResult.No)
                return;

            Envelope result = messageDispatcher.Dispatch(new UnlockBillingPlansCommand(billingPlanIds));
            if (result.IsValid)
                RefreshConfirmedChangeRecords(isConfirmed: false);
        }

        private void RefreshConfirmedChangeRecords(bool isConfirmed)
        {
            // ToList takes a snapshot, so a change to the selection during the loop cannot break
            // the enumeration. The selected rows are updated, not the ids passed to the command.
            foreach (BillingPlanRecord selectedItem in PlanDetailsSelected.ToList())
            {
                BillingPlanRecord existinItem = PlanDetails.FirstOrDefault((i) => i.Id == selectedItem.Id);
                // A selected row that is no longer in PlanDetails, for example after a reload, is
                // skipped.
                if (existinItem != null)
                    existinItem.IsConfirmed = isConfirmed;
            }
        }

        public void DeleteBillingPlans(IList<BillingPlanId> billingPlanIds)
        {
            // A null or empty list returns before any question is asked.
            if (billingPlanIds == null || !billingPlanIds.Any())
                return;
            if (showMessageService.ShowQuestion("Czy chcesz usunąć zaznaczone plany rozliczeń? Plany z wygenerowanymi dokumentami rozliczającymi nie zostaną usunięte.") == MessageResult.No)
                return;
            // The dispatch result is ignored, and PlanDetails is not changed here.
            messageDispatcher.Dispatch(new DeleteBillingPlansCommand(billingPlanIds));
        }
        void BuildPrintHeader()
        {
            var info = companyDataService.GetCompanyData();
            string companyName = info.Name;
            string companyNip = info.Nip;
            Sage.PL.Company.Interfaces.DTO.Address companyAddress = info.Address;
            string todayDate = DateTime.Now.ToString("dd.MM.yyyy");
            // Joins the date, company name, NIP and address parts with single spaces. Missing
            // parts still leave their separators in place.
            PrintHeader = "Rozliczenia Międzyokresowe Kosztów - Data: " + todayDate + " Firma: " + companyName + " NIP: " + companyNip +
                                              " Adres: " + companyAddress.Street + " " + companyAddress.HouseNo + " " + companyAddress.PostCode + " " + companyAddress.City;
        }

        /// <summary>
        /// Equality by AccountFullNumber, used only to remove duplicates in ReloadAsync.
        /// </summary>
        class AccountFullNumberComparer : IEqualityComparer<BillingPlanRecord>
        {
            /// <summary>
            /// The private constructor leaves Instance as the only way to get a comparer.
            /// </summary>
            AccountFullNumberComparer() { }
            public bool Equals(BillingPlanRecord x, BillingPlanRecord y)
            {
                if (ReferenceEquals(x, y))
                    return true;
                if (ReferenceEquals(x, null))
                    return false;
                if (ReferenceEquals(y, null))
                    return false;
                // A null number never equals anything except the same reference, which was already
                // handled above. So two different records that both lack a number stay distinct.
                if (x.AccountFullNumber == null || y.AccountFullNumber == null)
                    return false;
                return x.AccountFullNumber == y.AccountFullNumber;
            }

            public int GetHashCode(BillingPlanRecord obj)
            {
                // Null records and null numbers share hash 0. Equals still keeps them apart.
                if (obj?.AccountFullNumber == null)
                    return 0;
                return obj.AccountFullNumber.GetHashCode();
            }
            public static AccountFullNumberComparer Instance { get; } = new AccountFullNumberComparer();
        }

        /// <summary>
        /// Declared async void because it is used as an event subscriber. ReloadAsync runs until
        /// its first await before this handler returns to the publisher.
        /// </summary>
        async void OnPreviewRecordsChangedAsync(PreviewRecordsChangedArgs obj)
        {
            await ReloadAsync();
        }
        void OnPreviewSettingsChanged(PreviewSettingsChangedArgs obj)
        {
            // Skips events sent by any instance of this class, including its own publish from the
            // PreviewSettings setter. Without this check, the setter would publish again and loop
            // without end.
            if (obj.Sender is RmkPlanPreviewComponentViewModel)
                return;
            PreviewSettings = obj.PreviewSettings;
        }

        protected override void Dispose(bool disposing)
        {
            // Unsubscribing here keeps the aggregator from calling back into a disposed instance.
            // The print and export delegates are dropped and the rows are cleared.
            if (disposing)
            {
                eventAggregator.GetEvent<PreviewSettingsChangedEventHandler>().Unsubscribe(OnPreviewSettingsChanged);
                eventAggregator.GetEvent<PreviewRecordsChangedEventHandler>().Unsubscribe(OnPreviewRecordsChangedAsync);
                ExportToExcelAction = null;
                PrintDataAction = null;
                this.previewSettings = null;
                this.PrintHeader = null;
                PlanDetails.Clear();
            }
            base.Dispose(disposing);
        }
    }
}

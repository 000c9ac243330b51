/*
 * Drives the dialog that bills the selected billing plans for one month. It offers the active
 * document types and the financial year's months up to the current posting date, takes a month,
 * document type and billing name, and dispatches one billing command. SetInitialData must run
 * before BillPeriodCommand, since it supplies the plans and restores the last used document type.
 * The chosen month is kept in a static field shared by all instances, and it becomes the fallback
 * for the next dialog.
 */
namespace Sage.PL.RMK.ApplicationLayer.ViewModels
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows.Input;

    using Prism.Commands;

    using Sage.PL.Common.Controls.Helpers;
    using Sage.PL.Common.Interfaces;
    using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
    using Sage.PL.FK.Api.BusinessLayer.DTO;
    using Sage.PL.FK.Api.BusinessLayer.Entities.RMK;
    using Sage.PL.FK.Api.Interfaces;
    using Sage.PL.FK.Api.Interfaces.Repositories;
    using Sage.PL.RMK.ApplicationLayer.Commands;
    using Sage.PL.RMK.ApplicationLayer.Utils;
    using Sage.PL.Users.Interfaces.Services;

    public class BillingCreationViewModel : RMKViewModelBase
    {
        #region Static fields
        /// <summary>
        /// Written by every SelectedDate change and read by SetInitialData when no valid initial
        /// month is given.
        /// </summary>
        private static DateTime? defaultInitialDateTime;
        #endregion

        #region Services
        private readonly MessageDispatcher messageDispatcher;

        private readonly IShowMessage showMessageService;
        #endregion

        #region fields
        private IEnumerable<BillingPlanRecord> selectedPlans;

        private DocumentDefinitionDTO selectedDocumentType;

        private DateTime? selectedDate;

        private string billingName;

        /// <summary>
        /// Assigned by the dialog's owner; invoked after a successful dispatch to close the dialog.
        /// </summary>
        public Action CloseDialogAction;
        #endregion
        public BillingCreationViewModel(
            IDocumentDefinitionRepository documentDefinitionRepository,
            IPeriodRepository periodRepository,
            IDateProvider dateProvider,
            MessageDispatcher messageDispatcher,
            IShowMessage showMessageService,
            ICommonLayoutSettingsService commonSettingsService,
            ILoginService loginService)
            : base(loginService, commonSettingsService)
        {
            this.messageDispatcher = messageDispatcher;
            this.showMessageService = showMessageService;

            var currentYear = dateProvider.GetCurrentYearId();

            var documentTypes = documentDefinitionRepository.ReadActiveSimpleDocumentDefinitions(currentYear);
            var currentMonth = dateProvider.GetCurrentPostingDate();

            var datesForCurrentYear = periodRepository.ReadMonthPeriodsForFinancialYear(currentYear);

            // Only months up to the current posting date are offered, so later periods of the year
            // cannot be billed.
            this.Dates = new ObservableCollection<DateTime>(datesForCurrentYear.Where(x => x <= currentMonth));
            this.DocumentTypes = new ObservableCollection<DocumentDefinitionDTO>(documentTypes);
            this.BillPeriodCommand = new DelegateCommand(this.BillPeriod);
        }

        private void BillPeriod()
        {
            if (!this.SelectedDate.HasValue)
            {
                return;
            }

            // Plan records are indexed by column keys made of Wn or Ma followed by the month
            // formatted as yyyy-MM.
            var dueDate = "Wn " + this.SelectedDate.Value.ToString("yyyy-MM");
            var haveDate = "Ma " + this.SelectedDate.Value.ToString("yyyy-MM");

            // Keeps a plan only if it has an installment for the month on at least one side and at
            // least one of those installments is not yet billed.
            List<BillingPlanRecord> plans =
                this.selectedPlans.Where(
                    x =>
                        (x[dueDate] != null || x[haveDate] != null)
                        && ((x[dueDate] != null && !x[dueDate].IsBilled) || (x[haveDate] != null && !x[haveDate].IsBilled)))
                    .ToList();

            var billingPlanIds = new List<BillingPlanId>();

            // Plans tied to a creation document are identified by document id, record id and
            // document year; plans without one are identified by their Id string parsed as a Guid.
            var billingPlansWithDocument = plans.Where(x => x.DocumentId.HasValue);
            var billingPlansWithoutDocument = plans.Where(x => !x.DocumentId.HasValue);

            billingPlansWithDocument.Select(z => new
            {
                DocumentId = z.DocumentId,
                BillingPlanId = z.RecordId,
                DocumentYearId = z.DocumentYearId
            }).ForEach(y =>
            {
                var billingPlanId = BillingPlanId.ForBillingPlanWithCreationDocumentOfValue(
                    y.DocumentId.Value,
                    y.BillingPlanId.Value,
                    y.DocumentYearId.Value);

                billingPlanIds.Add(billingPlanId);
            });

            billingPlansWithoutDocument.Select(z => new { DocumentId = z.Id }).ForEach(y =>
            {
                var billingPlanId = BillingPlanId.ForBillingPlanWithEmptyCreationDocumentOfValueId(new Guid(y.DocumentId));

                billingPlanIds.Add(billingPlanId);
            });

            // All identifiers go into a single command with the month, billing name and document
            // type.
            var command = new BillBillingPlanInstallmentPeriodCommand(
                billingPlanIds,
                this.SelectedDate.Value,
                this.BillingName,
                this.SelectedDocumentType);

            var result = this.messageDispatcher.Dispatch(command);

            // On success the chosen document type is stored as the user's default, the dialog
            // closes, and a message naming the billing is shown; on failure the returned error
            // message is shown instead.
            if (result.IsValid)
            {
                this.SaveUserSettings();
                this.CloseDialogAction();
            }

            if (!result.IsValid)
            {
                this.showMessageService.ShowMessage(result.ErrorMessage, null);
            }
            else if (result.IsValid)
            {
                this.showMessageService.ShowMessage("Zapisano do bufora dokument: " + this.BillingName, null);
            }
        }

        public ICommand BillPeriodCommand { get; set; }

        public ObservableCollection<DocumentDefinitionDTO> DocumentTypes { get; private set; }

        public ObservableCollection<DateTime> Dates { get; private set; }

        public DocumentDefinitionDTO SelectedDocumentType
        {
            get => this.selectedDocumentType;
            set
            {
                this.selectedDocumentType = value;
                this.OnPropertyChanged(nameof(this.SelectedDocumentType));
            }
        }

        public DateTime? SelectedDate
        {
            get => this.selectedDate;
            set
            {
                this.selectedDate = value;
                // Each selection also updates the shared default month and regenerates the billing
                // name, which overwrites any name typed earlier.
                defaultInitialDateTime = this.selectedDate;
                this.ChangeDefaultBillingName();

                this.OnPropertyChanged(nameof(this.SelectedDate));
            }
        }

        private void ChangeDefaultBillingName()
        {
            if (this.SelectedDate.HasValue)
            {
                this.BillingName = this.SelectedDate.Value.ToString("yyyy-MM") + "/RMK";
            }
        }

        public string BillingName
        {
            get => this.billingName;
            set
            {
                this.billingName = value;
                this.OnPropertyChanged(nameof(this.BillingName));
            }
        }

        /// <summary>
        /// Restores the document type first, then stores the plans. It selects initialMonth if that
        /// month is among Dates; otherwise it uses the month last chosen in any instance, which is
        /// null before any choice.
        /// </summary>
        public void SetInitialData(IList<BillingPlanRecord> selectedPlansToBill, DateTime? initialMonth)
        {
            this.RestoreUserSettings();

            this.selectedPlans = selectedPlansToBill;

            if (initialMonth != null && this.Dates.Contains(initialMonth.Value))
            {
                this.SelectedDate = initialMonth;
            }
            else
            {
                this.SelectedDate = defaultInitialDateTime;
            }
        }

        public void SaveUserSettings()
        {
            // Stores the document type's shortcut under this class name and the property name, the
            // same key RestoreUserSettings reads.
            this.SaveDefaultLayoutSettings(this.SelectedDocumentType.DocumentShortcut, this.GetType().Name, nameof(this.SelectedDocumentType));
        }

        public void RestoreUserSettings()
        {
            var documentType = this.RestoreLastUsedLayoutSettings(this.GetType().Name, nameof(this.SelectedDocumentType));

            // Falls back to the shortcut "DP" when nothing is stored; if no loaded type matches,
            // SelectedDocumentType becomes null.
            this.SelectedDocumentType = this.DocumentTypes.FirstOrDefault(x => string.Equals(x.DocumentShortcut, string.IsNullOrEmpty(documentType) ? "DP" : documentType));
        }
    }
}

/*
 * Lists the creation-document records for the current year that a plan can still be corrected
 * against, and preselects the first one. Records already used by the plan's correction documents
 * are left out, and the result replaces CorrectionEntries on each call.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Sage.PL.Common.Interfaces;
using Sage.PL.Common.Wpf.ViewModel;
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
using Sage.PL.FK.Api.BusinessLayer.Entities.RMK;
using Sage.PL.FK.Api.Interfaces;
using Sage.PL.FK.Api.Interfaces.Repositories.BillingPlanDal;
using System.Linq;
using Sage.PL.Users.Interfaces.Services;

namespace Sage.PL.RMK.ApplicationLayer.ViewModels
{
    public class PlanCorrectionViewModel : RMKViewModelBase
    {
        readonly IBillingPlanCreationRecordsRepository creationDocumentRecordsRepository;
        readonly IDateProvider dateProvider;

        public PlanCorrectionViewModel(IBillingPlanCreationRecordsRepository creationDocumentRecordsRepository, IDateProvider dateProvider, ICommonLayoutSettingsService commonSettingsService, ILoginService loginService) : base(loginService, commonSettingsService)
        {
            this.creationDocumentRecordsRepository = creationDocumentRecordsRepository;
            this.dateProvider = dateProvider;
        }

        public ObservableCollection<DocumentRecord> CorrectionEntries { get; private set; }

        DocumentRecord selectedEntry;
        public DocumentRecord SelectedEntry
        {
            get => selectedEntry;
            set
            {
                selectedEntry = value;
                OnPropertyChanged("SelectedEntry");
            }
        }

        /// <summary>
        /// Worked example: the repository returns records with DocumentId 5 and RecordId 2, and
        /// with DocumentId 5 and RecordId 3. The plan holds one correction document with
        /// ParentDocumentId 5 and DocumentRecordId 2. The first record is excluded, so only the
        /// second is listed and selected. If nothing remains, SelectedEntry becomes null.
        /// </summary>
        public void InitializeViewModel(BillingPlan currentBillingPlan, IEnumerable<int> documentPosition, int recordId)
        {
            var yearId = dateProvider.GetCurrentYearId();
            var documentRecords = creationDocumentRecordsRepository.ReadCorrectionRecordsFor(documentPosition, recordId, yearId);

            if (currentBillingPlan.HasCorrectionDocuments)
            {
                // A record is excluded only when both its document id and its record id match the
                // same correction document. The query is deferred and runs again for each
                // candidate in the filter below. Exclusion then goes by the record's Id.
                var idsForExclude = documentRecords
                    .Where(cr => currentBillingPlan.BillingPlanCorrectionDocuments.Any(cd => cr.DocumentId == cd.ParentDocumentId && cd.DocumentRecordId == cr.RecordId))
                    .Select(c => c.Id);

                var availableDocRecords = documentRecords
                    .Where(c => !idsForExclude.Any(i => i == c.Id));

                CorrectionEntries = new ObservableCollection<DocumentRecord>(availableDocRecords);
            }
            else
            {
                CorrectionEntries = new ObservableCollection<DocumentRecord>(documentRecords);
            }

            SelectedEntry = CorrectionEntries.FirstOrDefault();
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            CorrectionEntries = null;
        }
    }
}

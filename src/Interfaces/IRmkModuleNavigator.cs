/*
 * Declares the UI navigation used by the application layer: switching between the creation and
 * preview views, and opening dialogs for plans, accounts, corrections, billing, printing,
 * dimensioning and documents. Nullable results let a caller tell a cancelled dialog apart from a
 * real answer.
 */
using System;
using System.Collections.Generic;
using Sage.PL.FK.Api.BusinessLayer.DTO;
using Sage.PL.FK.Api.BusinessLayer.Entities.RMK;
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
using Sage.PL.FK.Api.Interfaces.Models;
using Sage.PL.RMK.ApplicationLayer.ViewModels;

namespace Sage.PL.RMK.ApplicationLayer.Interfaces
{
    public interface IRmkModuleNavigator
    {
        void SwitchToRmkPlanCreationView();
        void SwitchToRmkPlanPreviewView();
        /// <summary>
        /// A null return means the dialog produced no number.
        /// </summary>
        int? ShowConfigureRmkAccountsDialog();
        void ShowNewPlanDialog(DocumentRecord selectedRecord);
        void ShowNewBoPlanDialog(BillingPlanCreationDocument billingPlanCreationDocument);
        /// <summary>
        /// A bool? result follows the usual dialog pattern, where null means no explicit choice was
        /// made.
        /// </summary>
        bool? ShowPlanPreviewSettingsDialog(PlanPreviewSettingsViewModel planPreviewSettingsViewModel);
        bool? ShowPrintOrExportSettingsDialog(PrintOrExportViewModel printOrExportViewModel);
        (DateTime? firstTimePeriodDate, DateTime? lastTimePeriodDate) ShowInsertPeriodDialog(List<DateTime> periods);
        /// <summary>
        /// A null snapshot means no correction came back from the view.
        /// </summary>
        BillingPlanCorrectionDocument.BillingPlanCorrectionDocumentSnapshot? ShowPlanCorrectionView(IEnumerable<int> documentPosition, int recordId, BillingPlan currentBillingPlan);
        bool? ShowBillingCreationDialog(IList<BillingPlanRecord> selectedPlans, DateTime? selectedMonth);
        void ShowUnitBillingPlanDialog(BillingPlanId billingPlanId, int recordId, bool readOnly = false);
        void ShowGroupBillingPlanDialog(IEnumerable<BillingPlanRecord> selectedPlans, bool readOnly = false);
        void BillingConfirmationDialog();
        /// <summary>
        /// The selection is returned through the callback instead of a return value.
        /// </summary>
        void ShowSelectAccountFromPlanView(AccountIdentifier account, Action<AccountIdentifier> onAccountSelected);
        void ShowBoBilingPlanCreationDialog(DocumentRecord selectedRecord);
        void OpenBillingDocument(int billingDocumentId, int billingDocumentYearId);
        void ShowBoBilingPlanCreationDialogForPreview(string accountFullNumber, string description, DateTime date, DocumentSide side, decimal amount);
        void ShowDimensioningWindow(List<BillingPlanId> billingPlansList, object window);
        /// <summary>
        /// The delete handler calls this with the parent document's name and date when a plan
        /// cannot be deleted; the date may be null.
        /// </summary>
        void ShowRMKDeletingFalseValidationMessage(string documentName, DateTime? documentDate);

    }
}

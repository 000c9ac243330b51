// Stand-in for the host program's WPF views: the messages, the module navigator, the dimensioning
// service and the command plugins of the master view. They record what the module asks of them
// and answer as a user would.
using System;
using System.Collections.Generic;
using Sage.PL.App.Interfaces.Commands;
using Sage.PL.Common.Interfaces;
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
using Sage.PL.FK.Api.BusinessLayer.Entities.RMK;
using Sage.PL.FK.Api.Interfaces.Models;
using Sage.PL.RMK.ApplicationLayer.Commands;
using Sage.PL.RMK.ApplicationLayer.Interfaces;
using Sage.PL.RMK.ApplicationLayer.ViewModels;

namespace Sage.PL.Host
{
    public class CommandPlugin : ICommandPlugin<RmkCommandModel>
    {
        public CommandPlugin(string headerInfo) => HeaderInfo = headerInfo;

        public string HeaderInfo { get; }
    }

    /// <summary>Records each message; a question is answered Yes unless another answer was queued.</summary>
    public class MessagesStandIn : IShowMessage
    {
        public List<(string Kind, string Text)> Shown { get; } = new List<(string, string)>();
        public Queue<MessageResult> Answers { get; } = new Queue<MessageResult>();

        public MessageResult ShowQuestion(string message, string caption = null)
        {
            Shown.Add(("Question", message));
            return Answers.Count > 0 ? Answers.Dequeue() : MessageResult.Yes;
        }

        public void ShowWarning(string message, object owner = null) => Shown.Add(("Warning", message));

        public void ShowError(string message, object owner = null) => Shown.Add(("Error", message));

        public void ShowMessage(string message, object owner = null) => Shown.Add(("Message", message));
    }

    /// <summary>
    /// Records each call. The insert-period dialog answers what was queued; the correction view
    /// opens the real PlanCorrectionViewModel and returns its selected entry.
    /// </summary>
    public class ModuleNavigatorStandIn : IRmkModuleNavigator
    {
        private readonly IServiceFactory container;

        public ModuleNavigatorStandIn(IServiceFactory container) => this.container = container;

        public List<(string Method, object[] Args)> Calls { get; } = new List<(string, object[])>();
        public Queue<(DateTime?, DateTime?)> InsertPeriodAnswers { get; } = new Queue<(DateTime?, DateTime?)>();

        private void Record(string method, params object[] args) => Calls.Add((method, args));

        public void SwitchToRmkPlanCreationView() => Record(nameof(SwitchToRmkPlanCreationView));

        public void SwitchToRmkPlanPreviewView() => Record(nameof(SwitchToRmkPlanPreviewView));

        public int? ShowConfigureRmkAccountsDialog()
        {
            Record(nameof(ShowConfigureRmkAccountsDialog));
            return null;
        }

        public void ShowNewPlanDialog(DocumentRecord selectedRecord) => Record(nameof(ShowNewPlanDialog), selectedRecord);

        public void ShowNewBoPlanDialog(BillingPlanCreationDocument billingPlanCreationDocument) => Record(nameof(ShowNewBoPlanDialog), billingPlanCreationDocument);

        public bool? ShowPlanPreviewSettingsDialog(PlanPreviewSettingsViewModel planPreviewSettingsViewModel)
        {
            Record(nameof(ShowPlanPreviewSettingsDialog), planPreviewSettingsViewModel);
            return null;
        }

        public bool? ShowPrintOrExportSettingsDialog(PrintOrExportViewModel printOrExportViewModel)
        {
            Record(nameof(ShowPrintOrExportSettingsDialog), printOrExportViewModel);
            return null;
        }

        public (DateTime? firstTimePeriodDate, DateTime? lastTimePeriodDate) ShowInsertPeriodDialog(List<DateTime> periods)
        {
            Record(nameof(ShowInsertPeriodDialog), periods);
            return InsertPeriodAnswers.Count > 0 ? InsertPeriodAnswers.Dequeue() : (null, null);
        }

        public BillingPlanCorrectionDocument.BillingPlanCorrectionDocumentSnapshot? ShowPlanCorrectionView(IEnumerable<int> documentPosition, int recordId, BillingPlan currentBillingPlan)
        {
            Record(nameof(ShowPlanCorrectionView), documentPosition, recordId, currentBillingPlan);
            var view = container.Resolve<PlanCorrectionViewModel>();
            view.InitializeViewModel(currentBillingPlan, documentPosition, recordId);
            var entry = view.SelectedEntry;
            if (entry == null)
                return null;
            return new BillingPlanCorrectionDocument.BillingPlanCorrectionDocumentSnapshot
            {
                ParentDocumentId = entry.DocumentId.Value,
                RecordId = entry.RecordId.Value,
                Value = entry.Amount ?? 0
            };
        }

        public bool? ShowBillingCreationDialog(IList<BillingPlanRecord> selectedPlans, DateTime? selectedMonth)
        {
            Record(nameof(ShowBillingCreationDialog), selectedPlans, selectedMonth);
            return null;
        }

        public void ShowUnitBillingPlanDialog(BillingPlanId billingPlanId, int recordId, bool readOnly = false) =>
            Record(nameof(ShowUnitBillingPlanDialog), billingPlanId, recordId, readOnly);

        public void ShowGroupBillingPlanDialog(IEnumerable<BillingPlanRecord> selectedPlans, bool readOnly = false) =>
            Record(nameof(ShowGroupBillingPlanDialog), selectedPlans, readOnly);

        public void BillingConfirmationDialog() => Record(nameof(BillingConfirmationDialog));

        public void ShowSelectAccountFromPlanView(AccountIdentifier account, Action<AccountIdentifier> onAccountSelected) =>
            Record(nameof(ShowSelectAccountFromPlanView), account, onAccountSelected);

        public void ShowBoBilingPlanCreationDialog(DocumentRecord selectedRecord) => Record(nameof(ShowBoBilingPlanCreationDialog), selectedRecord);

        public void OpenBillingDocument(int billingDocumentId, int billingDocumentYearId) =>
            Record(nameof(OpenBillingDocument), billingDocumentId, billingDocumentYearId);

        public void ShowBoBilingPlanCreationDialogForPreview(string accountFullNumber, string description, DateTime date, DocumentSide side, decimal amount) =>
            Record(nameof(ShowBoBilingPlanCreationDialogForPreview), accountFullNumber, description, date, side, amount);

        public void ShowDimensioningWindow(List<BillingPlanId> billingPlansList, object window) => Record(nameof(ShowDimensioningWindow), billingPlansList, window);

        public void ShowRMKDeletingFalseValidationMessage(string documentName, DateTime? documentDate) =>
            Record(nameof(ShowRMKDeletingFalseValidationMessage), documentName, documentDate);
    }

    /// <summary>The dimensioning dialog's checks: the permission comes from the data; the licence check always refuses.</summary>
    public class DimensioningStandIn : IBillingPlanDimensioningUIService
    {
        private readonly HostData data;

        public DimensioningStandIn(HostData data) => this.data = data;

        public List<string> Calls { get; } = new List<string>();

        public bool VerfiyPermision()
        {
            Calls.Add(nameof(VerfiyPermision));
            return data.DimensioningPermission;
        }

        public bool VerifyLicence()
        {
            Calls.Add(nameof(VerifyLicence));
            return false;
        }

        public void ShowDimensioningDialog(List<BillingPlanId> billingPlanIds, object owner = null) => Calls.Add(nameof(ShowDimensioningDialog));
    }
}

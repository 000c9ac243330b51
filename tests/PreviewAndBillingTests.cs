/*
 * Exercises the plan preview, the confirm, unlock and delete actions, month billing, the preview
 * settings and the print-or-export routing against hosts built by TestHost. Each test creates
 * plans through TestHost.CreatePlan and may bill months with a dispatched billing command. It then
 * reads the preview rows, the host's history log, its shown messages and its navigator calls.
 * Expected amounts come from the fixed TestHost data: record 11 is 1200 on FZ 1/2026 and record 12
 * is 600 on FZ 2/2026, each split into twelve monthly installments. Plans, history and messages
 * build up on one host, so the steps within a test depend on their order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prism.Events;
using Sage.PL.Common.Interfaces;
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel.Utils;
using Sage.PL.FK.Api.Interfaces.Events;
using Sage.PL.Host;
using Sage.PL.RMK.ApplicationLayer.Commands;
using Sage.PL.RMK.ApplicationLayer.Commands.Decorators;
using Sage.PL.RMK.ApplicationLayer.Utils;
using Sage.PL.RMK.ApplicationLayer.ViewModels;
using Xunit;

namespace Sage.PL.RMK.Tests
{
    public class PreviewAndBillingTests
    {
        /// <summary>
        /// Each is the first day of a 2026 month, the year of financial year 0; preview columns
        /// carry months in this form, as column 23 shows with 1 December.
        /// </summary>
        private static readonly DateTime Jan = new DateTime(2026, 1, 1), Feb = new DateTime(2026, 2, 1), Mar = new DateTime(2026, 3, 1);

        /// <summary>
        /// Adds record 15 of 360 on document 1 (FZ 1/2026, dated 15 January), so a third plan can
        /// be created from it; twelve installments of 360 are 30 each.
        /// </summary>
        private static StandInHost HostWithRent() => TestHost.Create(d => d.Records.Add(
            new DocumentEntry { RecordId = 15, DocumentId = 1, YearId = 0, AccountNumber = "640", Amount = 360m, Description = "Najem" }));

        /// <summary>
        /// Fails the test at once if the dispatched billing result is invalid, so later assertions
        /// never run against a plan that was not billed.
        /// </summary>
        private static void Bill(StandInHost host, DateTime month, params BillingPlanId[] ids) =>
            Assert.True(host.Resolve<MessageDispatcher>().Dispatch(new BillBillingPlanInstallmentPeriodCommand(ids.ToList(), month, "B", null)).IsValid);

        /// <summary>
        /// Resolves a new preview and awaits its first load, so PlanDetails is filled before the
        /// caller reads it.
        /// </summary>
        private static async Task<RmkPlanPreviewComponentViewModel> Preview(StandInHost host)
        {
            var preview = host.Resolve<RmkPlanPreviewComponentViewModel>();
            await preview.ReloadAsync();
            return preview;
        }

        /// <summary>
        /// Type and subtype are joined with no separator, for example "Modyfikacja" + "Rozliczenie
        /// raty" gives "ModyfikacjaRozliczenie raty"; a null subtype joins as an empty string, so
        /// "Usunięcie" alone matches an entry whose subtype is null or empty.
        /// </summary>
        private static int Count(StandInHost host, string operation) =>
            host.Data.History.Count(x => x.OperationType + x.OperationSubType == operation);

        [Fact]
        public async Task PreviewThePlans_ShowsRowsCellsColumnsHeaderAndFailure()
        {
            var host = TestHost.Create();
            var p11 = host.CreatePlan(11);
            // Billing January for plan 11 marks only its January cell as billed; December stays
            // unbilled below.
            Bill(host, Jan, p11);
            var preview = await Preview(host);

            Assert.Equal(new[] { "1/11/0", "640" }, preview.PlanDetails.Select(x => x.Id));
            var row = preview.PlanDetails[0];
            // 1200 over twelve installments is 100 a month, shown on the Ma side; the Wn cell of
            // that month is null.
            Assert.Equal((100m, true), (row["Ma 2026-01"].Cost, row["Ma 2026-01"].IsBilled));
            Assert.Equal((100m, false), (row["Ma 2026-12"].Cost, row["Ma 2026-12"].IsBilled));
            Assert.Null(row["Wn 2026-01"]);
            var columns = preview.GetAdditionalFieldsDefinitions().ToList();
            // Two columns per month, Wn before Ma, over the twelve months of 2026 give 24.
            Assert.Equal(24, columns.Count);
            Assert.Equal(new[] { "Wn 2026-01", "Ma 2026-01", "Wn 2026-02" }, columns.Take(3).Select(x => x.Name));
            Assert.Equal(("Ma 2026-12", new DateTime(2026, 12, 1)), (columns[23].Name, columns[23].Month));
            // The header ends with the company name, tax number and address set up in
            // TestHost.Create.
            Assert.EndsWith("Firma: Firma NIP: 1234567890 Adres: Polna 5 00-950 Kraków", preview.PrintHeader);

            host.CreatePlan(12);
            // The published event makes the preview reload by itself without the test awaiting it,
            // so the test polls until loading ends and three rows exist: two plan rows and the 640
            // row.
            host.Resolve<IEventAggregator>().GetEvent<PreviewRecordsChangedEventHandler>().Publish(new PreviewRecordsChangedArgs(this));
            await TestHost.WaitUntil(() => !preview.IsLoading && preview.PlanDetails.Count == 3);
            // 150 is plan 11's 100 plus plan 12's 50 (600 / 12), both due in March, summed on the
            // 640 row.
            Assert.Equal(150m, preview.PlanDetails.Single(x => x.Id == "640")["Ma 2026-03"].Cost);

            // No financial year with id 1 exists, so the reload fails: the rows are cleared,
            // loading ends and exactly one error message is shown.
            host.Data.CurrentYearId = 1;
            await preview.ReloadAsync();
            Assert.Empty(preview.PlanDetails);
            Assert.False(preview.IsLoading);
            Assert.Equal("Error", Assert.Single(host.Messages.Shown).Kind);
        }

        [Fact]
        public async Task ConfirmUnlockDelete_AskFirstLogEachPlanAndUpdateRows()
        {
            var host = HostWithRent();
            var ids = new List<BillingPlanId> { host.CreatePlan(11), host.CreatePlan(12), host.CreatePlan(15) };
            var preview = await Preview(host);
            preview.PlanDetailsSelected.Add(preview.PlanDetails[0]);

            // The queued No answers the confirmation question, so no plan is confirmed and the
            // history stays at three entries.
            host.Messages.Answers.Enqueue(MessageResult.No);
            preview.ConfirmBillingPlans(ids);
            Assert.DoesNotContain(host.Data.Plans.Values, x => x.IsConfirmed);
            Assert.Equal(3, host.Data.History.Count);

            // This call confirms all three plans and logs one entry each, yet only the row in
            // PlanDetailsSelected shows the change; the other two rows keep false.
            preview.ConfirmBillingPlans(ids);
            Assert.All(host.Data.Plans.Values, x => Assert.True(x.IsConfirmed));
            Assert.Equal(3, host.Data.History.Count(x => x.Description.StartsWith("Zatwierdzono plan")));
            Assert.Equal(new bool?[] { true, false, false }, preview.PlanDetails.Take(3).Select(x => x.IsConfirmed));

            preview.UnlockBillingPlans(ids);
            Assert.DoesNotContain(host.Data.Plans.Values, x => x.IsConfirmed);
            Assert.Equal(3, host.Data.History.Count(x => x.Description.StartsWith("Odblokowano plan")));
            Assert.False(preview.PlanDetails[0].IsConfirmed);

            // Billing plan 11 in January first is what keeps it from being deleted below.
            Bill(host, Jan, ids[0]);
            var questions = host.Messages.Shown.Count;
            // An empty list returns without asking a question.
            preview.DeleteBillingPlans(new List<BillingPlanId>());
            Assert.Equal(questions, host.Messages.Shown.Count);
            // Plans 12 and 15 are deleted and logged; plan 11 stays, and the navigator is called
            // once with the name and date of FZ 1/2026, the document of record 11.
            preview.DeleteBillingPlans(ids);
            Assert.Equal(new[] { ids[0] }, host.Data.Plans.Keys);
            Assert.Equal(2, Count(host, "Usunięcie"));
            var call = Assert.Single(host.Navigator.Calls);
            Assert.Equal("ShowRMKDeletingFalseValidationMessage", call.Method);
            Assert.Equal(new object[] { "FZ 1/2026", new DateTime(2026, 1, 15) }, call.Args);
            // Four questions: the two confirm calls, the unlock call and the non-empty delete
            // call.
            Assert.Equal(4, host.Messages.Shown.Count(x => x.Kind == "Question"));

            // The new handler throws a BusinessException that the decorator turns into a message,
            // so confirming ends without an exception and the selected row stays unconfirmed.
            host.Container.Register<IBusinessCommandHandler<ConfirmBillingPlansCommand>>(c => new BuisnessExceptionToMessageDecorator<ConfirmBillingPlansCommand>(
                new DispatchAndRulesTests.Handler<ConfirmBillingPlansCommand>(_ => throw new BusinessException("Plan jest zablokowany."))));
            preview.ConfirmBillingPlans(ids);
            Assert.False(preview.PlanDetails[0].IsConfirmed);
        }

        [Fact]
        public async Task BillAMonth_BillsSelectedPlansIntoOneBufferDocument()
        {
            var host = TestHost.Create();
            var ids = new[] { host.CreatePlan(11), host.CreatePlan(12) };
            // Keeps the two plan rows, which carry a source document id, and leaves out the
            // account row.
            var rows = (await Preview(host)).PlanDetails.Where(x => x.DocumentId.HasValue).ToList();
            var view = host.Resolve<BillingCreationViewModel>();
            var closed = 0;
            // Counting closes shows that the dialog closes only after a billing that saved a
            // document.
            view.CloseDialogAction = () => closed++;

            // January to June 2026, matching the host's 30 June posting date.
            Assert.Equal(Enumerable.Range(1, 6).Select(m => new DateTime(2026, m, 1)), view.Dates);
            Assert.Equal(new[] { "DP", "PK" }, view.DocumentTypes.Select(x => x.DocumentShortcut));
            // With March given, the first type DP is preselected and the name is built from the
            // month as "2026-03/RMK".
            view.SetInitialData(rows, Mar);
            Assert.Equal(("DP", Mar, "2026-03/RMK"), (view.SelectedDocumentType.DocumentShortcut, view.SelectedDate, view.BillingName));

            // With PK chosen, one buffer document takes both plan ids, two installment settlements
            // are logged, the dialog closes once and the last message names the document.
            view.SelectedDocumentType = view.DocumentTypes[1];
            view.BillPeriodCommand.Execute(null);
            var document = Assert.Single(host.Data.BillingDocuments);
            Assert.Equal(("2026-03/RMK", "PK", Mar), (document.Name, document.DocumentShortcut, document.Month));
            Assert.Equal(ids, document.Records);
            Assert.Equal(2, Count(host, "ModyfikacjaRozliczenie raty"));
            Assert.Equal(1, closed);
            Assert.Equal(("Message", "Zapisano do bufora dokument: 2026-03/RMK"), host.Messages.Shown.Last());

            // A second run in the same month finds nothing left to bill: no new document, an
            // information message, and the close counter stays at 1.
            view.BillPeriodCommand.Execute(null);
            Assert.Single(host.Data.BillingDocuments);
            Assert.Equal(("Message", "Nie znaleziono rat do rozliczenia."), host.Messages.Shown.Last());
            Assert.Equal(1, closed);

            // A new view given no month takes PK and March from the previous billing, so the last
            // choice carries over between instances.
            var next = host.Resolve<BillingCreationViewModel>();
            next.SetInitialData(rows, null);
            Assert.Equal(("PK", Mar), (next.SelectedDocumentType.DocumentShortcut, next.SelectedDate));
            // Without a month the command does nothing, not even show a message.
            next.SelectedDate = null;
            var shown = host.Messages.Shown.Count;
            next.BillPeriodCommand.Execute(null);
            Assert.Equal(shown, host.Messages.Shown.Count);
            Assert.Single(host.Data.BillingDocuments);
        }

        [Fact]
        public async Task BillAMonth_PicksPlansWithAnUnbilledInstallmentInTheMonthOnEitherSide()
        {
            var host = HostWithRent();
            var p11 = host.CreatePlan(11);
            host.CreatePlan(12);
            var billedInFeb = host.CreatePlan(15);
            // An opening-balance plan of 240 on the Have side, dated 10 February, with record id
            // and document id 0.
            var openingBalance = host.CreatePlan(0, document: BillingPlanCreationDocument.New(0, 0, 0, new Money(240m, Currency.PLN),
                new DocumentSide(DocumentSideEnum.Have), new DocumentAccount("640"), new DateTime(2026, 2, 10), "BO", true));
            // Billing plan 15 for February beforehand leaves it nothing to bill in that month.
            Bill(host, Feb, billedInFeb);
            // Rows with no account number are plan rows; the opening-balance row has no DocumentId
            // and does have a February Wn cell.
            var rows = (await Preview(host)).PlanDetails.Where(x => x.AccountFullNumber == null).ToList();
            Assert.NotNull(rows.Single(x => x.DocumentId == null)["Wn 2026-02"]);

            var view = host.Resolve<BillingCreationViewModel>();
            view.CloseDialogAction = () => { };
            view.SetInitialData(rows, Feb);
            view.BillPeriodCommand.Execute(null);

            // February billing takes plan 11 (Ma installment) and the opening balance (Wn
            // installment); plan 12 and the already billed plan 15 are not picked.
            Assert.Equal(new[] { p11, openingBalance }, host.Data.BillingDocuments.Last().Records);
            // Three: one from the earlier Bill call and two from this billing.
            Assert.Equal(3, Count(host, "ModyfikacjaRozliczenie raty"));
        }

        [Fact]
        public void PreviewSettings_StoreDefaultsRestoreAndShareCommittedSettings()
        {
            var host = TestHost.Create();
            var settings = host.Resolve<PlanPreviewSettingsViewModel>();
            var preview = host.Resolve<RmkPlanPreviewComponentViewModel>();
            var other = host.Resolve<PlanPreviewSettingsViewModel>();

            // Resolving the settings view model stores the defaults as JSON under this key.
            Assert.Contains("\"DontShownFullyBilled\":true", host.Data.Settings[(1, "RMKFilterSettings", 0)]);
            Assert.True(settings.DontShownFullyBilled && settings.DueInstallments && settings.HaveInstallments);
            Assert.Equal("Wszystkie okresy", settings.PeriodsTypes.First().Description);
            // One "all periods" entry, then the first day of each month of 2026.
            Assert.Equal(Enumerable.Range(1, 12).Select(m => (DateTime?)new DateTime(2026, m, 1)), settings.PeriodsTypes.Skip(1).Select(x => x.Date));

            settings.DontShownFullyBilled = false;
            settings.HaveInstallments = false;
            // Uncommitted edits are discarded and the stored values come back.
            settings.RestoreOriginalValues();
            Assert.True(settings.DontShownFullyBilled && settings.HaveInstallments);

            // Index 3, after the all-periods entry, January and February, is March.
            settings.SelectedPeriodType = settings.PeriodsTypes.ElementAt(3);
            settings.DueInstallments = false;
            // Committing pushes the values to the preview and to the settings view model resolved
            // earlier.
            settings.CommitSettingsCommand.Execute();
            Assert.Equal((Mar, false), (preview.PreviewSettings.Period, preview.PreviewSettings.DueInstallments));
            Assert.Equal((Mar, false), (other.SelectedPeriodType.Date, other.DueInstallments));

            // A view model resolved afterwards reads the committed values; the untouched
            // DontShownFullyBilled stays true.
            var later = host.Resolve<PlanPreviewSettingsViewModel>();
            Assert.Equal((Mar, false, true), (later.SelectedPeriodType.Date, later.DueInstallments, later.DontShownFullyBilled));
        }

        [Fact]
        public void PrintOrExport_HandsSettingsToExportAndRangeToPrint()
        {
            var host = TestHost.Create();
            var master = host.Resolve<RmkMasterViewModel>();
            var options = master.PrintOrExportViewModel;
            options.ReportRangeType = ReportRangeType.Selection;
            options.OpenFileAfterExport = true;
            options.UseAlternativeExport = true;
            // Called before either action is set; the test only needs it not to throw.
            master.PrintOrExport(options);

            PrintOrExportSettings exported = null;
            ReportRangeType? printed = null;
            master.RmkPlanPreviewComponentViewModel.ExportToExcelAction = x => exported = x;
            master.RmkPlanPreviewComponentViewModel.PrintDataAction = x => printed = x;
            // The default output goes to the export action with the range and both flags, and
            // print is not called.
            master.PrintOrExport(options);
            Assert.Equal((ReportRangeType.Selection, true, true), (exported.Range, exported.OpenFileAfterExport, exported.UseAlternativeExport));
            Assert.Null(printed);

            exported = null;
            // Printer output calls the print action with only the range.
            options.ReportOutputType = ReportOutputType.Printer;
            master.PrintOrExport(options);
            Assert.Equal(ReportRangeType.Selection, printed);
            Assert.Null(exported);
        }
    }
}

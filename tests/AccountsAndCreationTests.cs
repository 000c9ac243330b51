/*
 * Each test builds its own host with TestHost.Create, reshaping the in-memory data first where it
 * needs to, and then resolves the module's view models from that host's container. The tests cover
 * five areas: the account configuration dialog, the list of accounts for plan creation, the dialog
 * that creates a plan without a document, the correction picker, and the copy of creation accounts
 * into a later year. Tests that load in the background poll with TestHost.WaitUntil until the view
 * has stopped loading. Results are read from three places: the view models, the messages and
 * navigator calls the host recorded, and the stored data itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Prism.Events;
using Sage.PL.Common.Interfaces;
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
using Sage.PL.FK.Api.BusinessLayer.Entities;
using Sage.PL.FK.Api.BusinessLayer.Entities.RMK;
using Sage.PL.FK.Api.Interfaces.Events;
using Sage.PL.FK.Api.Interfaces.Repositories.BillingPlanDal;
using Sage.PL.Host;
using Sage.PL.RMK.ApplicationLayer.Interfaces;
using Sage.PL.RMK.ApplicationLayer.ViewModels;
using Xunit;

namespace Sage.PL.RMK.Tests
{
    public class AccountsAndCreationTests
    {
        /// <summary>
        /// Reads the account from the host data for the given year, 0 by default, rather than from
        /// a view, so assertions show what was actually stored. Single fails the test unless
        /// exactly one account in that year has the name.
        /// </summary>
        private static RMK_BillingPlanAccount Stored(StandInHost host, string name, short yearId = 0) =>
            host.Data.Accounts[yearId].Single(x => x.FullAccountName == name);

        /// <summary>
        /// Single fails the test when the view lists the name twice or leaves it out, which the
        /// duplicate-name test relies on.
        /// </summary>
        private static AccountPositionViewModel Row(AccountsViewModel view, string name) => view.Accounts.Single(x => x.FullAccountName == name);

        [Fact]
        public async Task CreationView_ListsCreationAccountsFilteredByShowAllAndAnswersForSelection()
        {
            // The data is changed before the module loads: 550 becomes a creation account, and
            // 550-1 is added with CanCreate set. Neither shows up on the first load, only after
            // the list is rebuilt further down.
            var host = TestHost.Create(d =>
            {
                d.Accounts[0].Single(x => x.FullAccountName == "550").CanCreate = true;
                d.Accounts[0].Add(new RMK_BillingPlanAccount { Id = 6, Account = "1", FullAccountName = "550-1", Shortcut = "Wydział", CanCreate = true });
            });
            var master = host.Resolve<RmkMasterViewModel>();
            var creation = master.RmkPlanCreationComponentViewModel;

            creation.Reload();
            // The test treats Reload as running in the background. It polls until Accounts is set
            // and IsLoading is false before asserting.
            await TestHost.WaitUntil(() => creation.Accounts != null && !creation.IsLoading);
            // The first load lists four entries, all on account 640, while the creation accounts
            // 550 and 550-1 are absent.
            Assert.Equal(new[] { "640", "640", "640", "640" }, creation.Accounts.Select(x => x.AccountFullNumber));
            Assert.False(master.SelectedCreationDocumentIsAccount);
            Assert.False(master.SelectedRecordIsCreationDocument);

            // Calling Update with no rows and then publishing CreationRecordsChangedEventHandler
            // is what grows the list from four entries to six. The wait checks Count rather than
            // null because Accounts is already set from the first load.
            host.Resolve<IAccountDataService>().Update(Enumerable.Empty<AccountPositionViewModel>());
            host.Resolve<IEventAggregator>().GetEvent<CreationRecordsChangedEventHandler>().Publish(new CreationRecordsChangedArgs(this));
            await TestHost.WaitUntil(() => creation.Accounts.Count == 6 && !creation.IsLoading);
            Assert.Equal(new[] { "640", "640", "640", "640", "550", "550-1" }, creation.Accounts.Select(x => x.AccountFullNumber));

            // The master's flags follow the creation view's SelectedItem with no further call. The
            // row with RecordId 11 counts as a creation document, not as an account.
            creation.SelectedItem = creation.Accounts.Single(x => x.RecordId == 11);
            Assert.True(master.SelectedRecordIsCreationDocument);
            Assert.False(master.SelectedCreationDocumentIsAccount);
            Assert.False(creation.IsSelectedRecordAccountWithoutRecord);

            // The bare 550 row sets none of the three flags, unlike its child 550-1 below, which
            // counts as an account without a record.
            creation.SelectedItem = creation.Accounts.Single(x => x.AccountFullNumber == "550");
            Assert.False(master.SelectedRecordIsCreationDocument);
            Assert.False(master.SelectedCreationDocumentIsAccount);
            Assert.False(creation.IsSelectedRecordAccountWithoutRecord);

            creation.SelectedItem = creation.Accounts.Single(x => x.AccountFullNumber == "550-1");
            Assert.True(master.SelectedCreationDocumentIsAccount);
            Assert.True(creation.IsSelectedRecordAccountWithoutRecord);

            // Single requires exactly one stored layout setting at this point. With its value
            // emptied, the next Reload is expected to end by showing an Error message.
            host.Data.LayoutSettings.Single().Setting.Value = "";
            creation.Reload();
            await TestHost.WaitUntil(() => !creation.IsLoading);
            Assert.Equal("Error", host.Messages.Shown.Last().Kind);
        }

        [Fact]
        public async Task ConfigureAccounts_AsksForDictionaryAccountThenSavesToggledAndReloadsCreationView()
        {
            var host = TestHost.Create();
            var view = host.Resolve<AccountsViewModel>();
            var creation = host.Resolve<RmkPlanCreationComponentViewModel>();

            // The view lists the five seeded accounts in stored order. 201-2 has no Account value,
            // while 640 does.
            Assert.Equal(new[] { "640", "401", "402", "201-2", "550" }, view.Accounts.Select(x => x.FullAccountName));
            Assert.Equal("640", Row(view, "640").Account);
            Assert.Null(Row(view, "201-2").Account);

            // Both rows are ticked and a No answer is queued for the question the commit asks.
            // After No, nothing is written: both stored flags stay false, no layout setting is
            // saved, DialogResult stays null and the creation view is never loaded.
            Row(view, "201-2").CanCreate = true;
            Row(view, "550").CanCreate = true;
            host.Messages.Answers.Enqueue(MessageResult.No);
            view.CommitDataCommand.Execute();
            Assert.Single(host.Messages.Shown, x => x.Kind == "Question");
            Assert.False(Stored(host, "201-2").CanCreate);
            Assert.False(Stored(host, "550").CanCreate);
            Assert.Empty(host.Data.LayoutSettings);
            Assert.Null(view.DialogResult);
            Assert.Null(creation.Accounts);

            // Unticking 201-2 and committing again, this time through TypeDescriptor and
            // ICommand.Execute(null) as a binding does. This checks that the command property is
            // reachable that way too.
            Row(view, "201-2").CanCreate = false;
            ((ICommand)TypeDescriptor.GetProperties(view)["CommitDataCommand"].GetValue(view)).Execute(null);
            // Shown still holds only the first question, so with 201-2 unticked the commit asks
            // nothing.
            Assert.Single(host.Messages.Shown);
            Assert.False(Stored(host, "201-2").CanCreate);
            Assert.True(Stored(host, "550").CanCreate);
            // The commit stores one layout setting for year 0, whose XML parses as WindowSettings
            // with Allow set. It also sets DialogResult to true and triggers the creation view's
            // first load, which then lists 550.
            var setting = Assert.Single(host.Data.LayoutSettings);
            Assert.Equal(0, setting.YearId);
            Assert.True(WindowSettings.GetInstanceFromXml(setting.Setting.Value).Allow);
            Assert.True(view.DialogResult);
            await TestHost.WaitUntil(() => creation.Accounts != null && !creation.IsLoading);
            Assert.Contains(creation.Accounts, x => x.AccountFullNumber == "550");
        }

        [Fact]
        public void CreatePlanWithoutDocument_ChecksInputAndAccountThenOpensNewPlan()
        {
            var host = TestHost.Create();
            var view = host.Resolve<BillingPlanWithoutDocumentCreationViewModel>();
            var closed = 0;

            // Initialize takes the account from the record and fills the date with today and the
            // side with Have. The callback counts how often the view asks to be closed.
            view.Initialize(new DocumentRecord { AccountFullNumber = "640" }, () => closed++);
            Assert.Equal(DateTime.Today, view.Date?.Date);
            Assert.Equal(DocumentSideEnum.Have, view.DocumentSide);
            Assert.Equal("640", view.AccountNumber);
            // With no description or cost yet, Apply stays disabled.
            Assert.False(view.ApplyCommand.CanExecute());

            // Each step breaks one input at a time: a 41-character description, then a zero cost,
            // then a null date. Forty characters with a cost of 1200 and a date is the first
            // accepted combination, so 40 is the longest description allowed.
            view.Description = new string('c', 41);
            view.Cost = 1200m;
            Assert.False(view.ApplyCommand.CanExecute());
            view.Description = new string('c', 40);
            view.Cost = 0m;
            Assert.False(view.ApplyCommand.CanExecute());
            view.Cost = 1200m;
            view.Date = null;
            Assert.False(view.ApplyCommand.CanExecute());
            view.Date = new DateTime(2026, 4, 10);
            Assert.True(view.ApplyCommand.CanExecute());

            // Account 999 is rejected as incorrect, and 550 is rejected for lacking creation data.
            // Both errors are shown in that order, and neither closes the view or calls the
            // navigator.
            view.AccountNumber = "999";
            view.ApplyCommand.Execute();
            view.AccountNumber = "550";
            view.ApplyCommand.Execute();
            Assert.Equal(new[] { ("Error", ErrorMessages.IncorrectAccount), ("Error", ErrorMessages.IncorrectAccountCreationData) }, host.Messages.Shown);
            Assert.Equal(0, closed);
            Assert.Empty(host.Navigator.Calls);

            // A valid account closes the view exactly once and makes exactly one navigator call,
            // ShowNewBoPlanDialog.
            view.AccountNumber = "640";
            view.ApplyCommand.Execute();
            Assert.Equal(1, closed);
            var call = Assert.Single(host.Navigator.Calls);
            Assert.Equal("ShowNewBoPlanDialog", call.Method);
            var document = (BillingPlanCreationDocument)call.Args[0];
            // The new creation document has zero document and record ids and carries the entered
            // cost, account, side and date.
            Assert.Equal((0, 0, 1200m, "640", DocumentSideEnum.Have, (DateTime?)new DateTime(2026, 4, 10)),
                (document.DocumentId, document.RecordId, document.Cost.Amount, document.Account.Number, document.Side.Value, document.MonthAndYear));

            // Saving a plan from that document gives an id flagged as having an empty creation
            // document, and the plan is stored under that id.
            var id = host.CreatePlan(0, document: document);
            Assert.True(id.IsBillingPlanWithEmptyCreationDocument);
            Assert.True(host.Data.Plans.ContainsKey(id));
        }

        [Fact]
        public void PickCorrection_ListsRecordsThePlanDoesNotHoldYet()
        {
            // Record 14, a negative correction on document 3 and account 640, is added. With it,
            // the picker has three candidates: 12 on document 2, and 13 and 14 on document 3.
            var host = TestHost.Create(d => d.Records.Add(new DocumentEntry { RecordId = 14, DocumentId = 3, YearId = 0, AccountNumber = "640", Amount = -30m, Description = "Korekta 2" }));
            var plan = host.Resolve<IBillingPlanRepository>().Read(host.CreatePlan(11));
            // The account number is parsed from the plan's creation account, the same kind of
            // argument the navigator passes to InitializeViewModel.
            var position = plan.BillingPlanCreationAccountNumber.CheckForInvalidAccountThenParse();
            // Attaches a correction to the plan from a snapshot holding only the parent document
            // id and the record id.
            void Hold(int documentId, int recordId) => plan.AddAndSetValueOfCorrectionDocument(BillingPlanCorrectionDocument.RestoreFromSnapshot(
                new BillingPlanCorrectionDocument.BillingPlanCorrectionDocumentSnapshot { ParentDocumentId = documentId, RecordId = recordId }), false);
            var view = host.Resolve<PlanCorrectionViewModel>();

            // With record 13 held, only 12 and 14 are offered, and the first of them is
            // preselected.
            Hold(3, 13);
            view.InitializeViewModel(plan, position, 11);
            Assert.Equal(new int?[] { 12, 14 }, view.CorrectionEntries.Select(x => x.RecordId));
            Assert.Equal(12, view.SelectedEntry.RecordId);

            // Once all three candidates are held, the list is empty and nothing is selected. This
            // also shows that a second InitializeViewModel call rebuilds the list instead of
            // keeping the earlier one.
            Hold(2, 12);
            Hold(3, 14);
            view.InitializeViewModel(plan, position, 11);
            Assert.Empty(view.CorrectionEntries);
            Assert.Null(view.SelectedEntry);
        }

        [Fact]
        public void AccountsRules_DuplicateNamesDroppedWithRelativesAndDoubleToggleNotSaved()
        {
            // Two accounts share the full name 402-1 with different shortcuts, and 402-1-05 sits
            // below them.
            var host = TestHost.Create(d => d.Accounts[0].AddRange(new[]
            {
                new RMK_BillingPlanAccount { Id = 6, Account = "1", FullAccountName = "402-1", Shortcut = "Czynsz" },
                new RMK_BillingPlanAccount { Id = 7, Account = "1", FullAccountName = "402-1", Shortcut = "Najem" },
                new RMK_BillingPlanAccount { Id = 8, Account = "5", FullAccountName = "402-1-05", Shortcut = "Biuro" }
            }));
            var view = host.Resolve<AccountsViewModel>();

            // Loading shows exactly one message, a warning that names both duplicates by name and
            // shortcut.
            var warning = Assert.Single(host.Messages.Shown);
            Assert.Equal("Warning", warning.Kind);
            Assert.Contains("402-1 Czynsz", warning.Text);
            Assert.Contains("402-1 Najem", warning.Text);
            // The list drops both duplicates, their child 402-1-05 and their parent 402, leaving
            // the other four accounts in stored order.
            Assert.Equal(new[] { "640", "401", "201-2", "550" }, view.Accounts.Select(x => x.FullAccountName));

            // 401 is ticked twice and is expected to stay unsaved, as two changes that cancel out.
            // The single change to 550 is written.
            Row(view, "401").CanCreate = true;
            Row(view, "401").CanCreate = true;
            Row(view, "550").CanCreate = true;
            view.CommitDataCommand.Execute();
            Assert.False(Stored(host, "401").CanCreate);
            Assert.True(Stored(host, "550").CanCreate);
        }

        [Fact]
        public async Task OpenLaterYear_CopiesCreationAccountsOnlyIntoEmptyYearFromNonEmptyOne()
        {
            // Builds a host whose current year is 1, with its own 640 and 550 accounts, while year
            // 0 marks its 640 and 550 as creation accounts. currentHasCreation decides whether
            // year 1 already holds a creation account.
            StandInHost Open(bool currentHasCreation, out RmkMasterViewModel master)
            {
                var host = TestHost.Create(d =>
                {
                    d.Years.Add(new FinancialYear { Id = 1, Year = 2027 });
                    d.Accounts[1] = new List<RMK_BillingPlanAccount>
                    {
                        new RMK_BillingPlanAccount { Id = 21, Account = "640", FullAccountName = "640", Shortcut = "RMK czynne" },
                        new RMK_BillingPlanAccount { Id = 22, Account = "550", FullAccountName = "550", Shortcut = "Koszty zarządu", CanCreate = currentHasCreation }
                    };
                    foreach (var account in d.Accounts[0].Where(x => x.FullAccountName == "640" || x.FullAccountName == "550"))
                        account.CanCreate = true;
                    d.CurrentYearId = 1;
                });
                // The stored flags for year 1 are checked as soon as this returns. The copy
                // therefore happens while the host and the master view are being set up.
                master = host.Resolve<RmkMasterViewModel>();
                return host;
            }

            // Year 1 starts with no creation account, so both flags are copied from year 0, and
            // the creation list then shows 640 and 550.
            var copied = Open(false, out var master);
            Assert.True(Stored(copied, "640", 1).CanCreate);
            Assert.True(Stored(copied, "550", 1).CanCreate);
            var creation = master.RmkPlanCreationComponentViewModel;
            creation.Reload();
            await TestHost.WaitUntil(() => creation.Accounts != null && !creation.IsLoading);
            Assert.Equal(new[] { "640", "550" }, creation.Accounts.Select(x => x.AccountFullNumber));

            // Year 1 already holds 550 as a creation account, so nothing is copied and 640 stays
            // false there.
            Assert.False(Stored(Open(true, out _), "640", 1).CanCreate);
        }
    }
}

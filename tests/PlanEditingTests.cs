/*
 * Exercises editing of stored billing plans. EditUnitBillingPlanViewModel.Vm shows a single plan
 * as one flat list in which periods, their items and their automatic and on-demand posting groups
 * are linked by ParentId. Commands there insert, remove, copy and divide rows, add corrections,
 * and then UpdateBillingPlan saves the plan. EditGroupBillingPlanViewModel rewrites the unbilled
 * periods of several selected plans from a shared split and reports the outcome through host
 * messages and CloseView. Billing and confirming plans beforehand shows which periods and plans
 * group editing leaves alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Prism.Commands;
using Prism.Events;
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel.Utils;
using Sage.PL.FK.Api.BusinessLayer.Entities.RMK;
using Sage.PL.FK.Api.Interfaces.Events;
using Sage.PL.FK.Api.Interfaces.Models;
using Sage.PL.Host;
using Sage.PL.RMK.ApplicationLayer.Commands;
using Sage.PL.RMK.ApplicationLayer.Utils;
using Sage.PL.RMK.ApplicationLayer.ViewModels;
using Sage.PL.RMK.ApplicationLayer.ViewModels.BillingPlanInstallmentPeriodViewModels;
using Xunit;
using BillingPlanInstallmentAccount = Sage.PL.RMK.ApplicationLayer.ViewModels.BillingPlanInstallmentAccount;
using BillingPlanInstallmentPeriod = Sage.PL.RMK.ApplicationLayer.ViewModels.BillingPlanInstallmentPeriodViewModels.BillingPlanInstallmentPeriod;

namespace Sage.PL.RMK.Tests
{
    public class PlanEditingTests
    {
        [Fact]
        public void EditOnePlan_ChangesPeriodsItemsAndGroups()
        {
            var host = TestHost.Create();
            var id = host.CreatePlan(11);
            // Billing locks the first month's period, so the edit commands must refuse it.
            Bill(host, id);
            var edit = Open(host, id);
            var vm = edit.Vm;
            Assert.Equal(12, Periods(vm).Count());
            Assert.Equal(12, vm.BillingPlanInstallmentPeriods.OfType<PeriodItem>().Count(x => x.Value == 100m && x.Account.Number == "401"));
            // Plan 11 has twelve periods of 100 on account 401; the full 1200 is planned, so
            // nothing is left.
            Assert.Equal((1200m, 0m), (vm.BillingPlanCost, vm.LeftBillingPlanCost));

            var january = Periods(vm).Single(x => x.Month.Month == 1);
            vm.SelectedBillingPlanInstallmentPeriod = january;
            Assert.True(january.IsBilled);
            // A billed period cannot be removed or given new items; Execute throws as well, so the
            // guard does not depend on CanExecute.
            Assert.False(vm.RemoveInstallmentPeriodCommand.CanExecute());
            Assert.False(vm.InsertInstallmentPeriodItemCommand.CanExecute());
            Assert.Throws<BusinessException>(() => vm.InsertInstallmentPeriodItemCommand.Execute());

            // Each insert reads its next answer from the navigator queue; an answer without the
            // second date makes the insert throw.
            host.Navigator.InsertPeriodAnswers.Enqueue((new DateTime(2026, 3, 15), null));
            Assert.Throws<BusinessException>(() => vm.InsertInstallmentPeriodCommand.Execute());
            host.Navigator.InsertPeriodAnswers.Enqueue((new DateTime(2027, 1, 1), new DateTime(2026, 12, 1)));
            vm.InsertInstallmentPeriodCommand.Execute();
            var added = Periods(vm).Single(x => x.Month == new DateTime(2027, 1, 1));
            Assert.Equal((100m, "401"), Children(vm, added).OfType<PeriodItem>().Select(x => (x.Value, x.Account.Number)).Single());
            // The inserted period carries one item of 100 on 401, so the plan goes 100 over its
            // cost and the left cost turns negative.
            Assert.Equal((100m, -100m), (added.Value, vm.LeftBillingPlanCost));
            vm.SelectedBillingPlanInstallmentPeriod = added;
            vm.RemoveInstallmentPeriodCommand.Execute();
            // Removing a period first asks a question, and then removes the period together with
            // its child rows.
            Assert.Equal("Question", host.Messages.Shown.Last().Kind);
            Assert.Equal(12, Periods(vm).Count());
            Assert.Empty(Children(vm, added));
            Assert.Equal(0m, vm.LeftBillingPlanCost);

            var february = Periods(vm).Single(x => x.Month.Month == 2);
            vm.SelectedBillingPlanInstallmentPeriod = february;
            vm.InsertInstallmentPeriodItemCommand.Execute();
            var item = Children(vm, february).OfType<PeriodItem>().Last();
            item.Account = new AccountIdentifier("402");
            item.Value = 20m;
            // A new item of 20 raises the period value to 120 and puts the plan 20 over.
            Assert.Equal((120m, -20m), (february.Value, vm.LeftBillingPlanCost));
            vm.SelectedBillingPlanInstallmentPeriod = item;
            vm.RemoveInstallmentPeriodItemCommand.Execute();
            Assert.Equal((100m, 0m), (february.Value, vm.LeftBillingPlanCost));

            vm.SelectedBillingPlanInstallmentPeriod = february;
            Assert.True(vm.InsertAutomaticAccountingsPeriodItemCommand.CanExecute());
            vm.InsertAutomaticAccountingsPeriodItemCommand.Execute();
            vm.InsertOnDemandsAccountingsPeriodItemCommand.Execute();
            // Each period can hold only one automatic group and one on-demand group, so both
            // inserts are disabled after one use.
            Assert.False(vm.InsertAutomaticAccountingsPeriodItemCommand.CanExecute());
            Assert.False(vm.InsertOnDemandsAccountingsPeriodItemCommand.CanExecute());

            var automatic = Children(vm, february).OfType<PeriodAutomaticAdditionalAccountings>().Single();
            var entry = automatic.AdditionalAccountings.Single();
            // The automatic group starts at 100 on both sides, matching the period's single item.
            Assert.Equal((100m, 100m), (entry.DueCost, entry.HaveCost));
            automatic.SelectedAdditionalAccounting = entry;
            entry.HaveCost = 60m;
            vm.SelectedBillingPlanInstallmentPeriod = automatic;
            vm.InsertDivisionCommand.Execute();
            // Dividing a credit lowered to 60 adds a credit-only row for the missing 40; the
            // original row has no DivisionSide.
            Assert.Equal(new[] { (100m, 60m, (DocumentSideEnum?)null), (0m, 40m, DocumentSideEnum.Have) },
                automatic.AdditionalAccountings.Select(x => (x.DueCost, x.HaveCost, x.DivisionSide)));
            Assert.False(vm.InsertDivisionCommand.CanExecute());

            var onDemand = Children(vm, february).OfType<PeriodOnDemandAdditionalAccounting>().Single();
            vm.SelectedBillingPlanInstallmentPeriod = onDemand;
            // With an on-demand group selected, inserting an item adds a posting inside the group
            // rather than a period item.
            vm.InsertInstallmentPeriodItemCommand.Execute();
            Assert.Equal(2, onDemand.AdditionalAccountings.Count);
            var requeried = 0;
            vm.RemoveInstallmentPeriodItemCommand.CanExecuteChanged += (_, _) => requeried++;
            onDemand.SelectedAdditionalAccounting = onDemand.AdditionalAccountings[1];
            // Changing the selected posting inside a group must make the remove command re-query
            // CanExecute.
            Assert.NotEqual(0, requeried);
            vm.RemoveInstallmentPeriodItemCommand.Execute();
            Assert.Single(onDemand.AdditionalAccountings);

            vm.SelectedBillingPlanInstallmentPeriod = february;
            // Copying February's layout gives every unbilled period the same item and groups,
            // division row included, while billed January keeps only its item.
            vm.MultiplyInstallmentPeriodCommand.Execute();
            var kinds = new[] { nameof(PeriodItem), nameof(PeriodAutomaticAdditionalAccountings), nameof(PeriodOnDemandAdditionalAccounting) };
            Assert.All(Periods(vm).Where(x => !x.IsBilled), p =>
                Assert.Equal(kinds, Children(vm, p).Select(x => x.GetType().Name)));
            Assert.All(vm.BillingPlanInstallmentPeriods.OfType<PeriodAutomaticAdditionalAccountings>(), x => Assert.Equal(2, x.AdditionalAccountings.Count));
            Assert.Equal(new[] { nameof(PeriodItem) }, Children(vm, january).Select(x => x.GetType().Name));
            // The copied items keep each period at its own value, so the plan stays exactly at its
            // cost.
            Assert.Equal(0m, vm.LeftBillingPlanCost);

            // Both dimension flags set means dimensioning is complete, so the
            // incomplete-dimensioning message must not appear.
            host.Data.DimensionStatuses[id] = (true, true);
            edit.IncompleteDimensioningMessageDone += (_, _) => Assert.Fail("dimensions are complete");
            edit.UpdateBillingPlan();
            // Only the eleven unbilled periods carry the copied groups when the plan is stored.
            Assert.Equal(11, host.Data.Plans[id].Plan.BillingPlanInstallmentPeriods.Count(x => x.AutomaticAdditionalAccounts.Count == 2 && x.OnDemandAdditionalAccounts.Count == 1));
        }

        [Fact]
        public void AutomaticGroup_NeedsCostSchemaAndCostAccount()
        {
            // Each pair removes one condition for automatic groups: a cost schema, or an account
            // that allows them; on-demand groups stay allowed.
            foreach (var (schema, account) in new[] { (false, "401"), (true, "550") })
            {
                var host = TestHost.Create(d => d.Years[0].HasCostSchemaForAutomaticAccounts = schema);
                var vm = Open(host, host.CreatePlan(11, account)).Vm;
                vm.SelectedBillingPlanInstallmentPeriod = Periods(vm).First();
                Assert.False(vm.InsertAutomaticAccountingsPeriodItemCommand.CanExecute());
                Assert.True(vm.InsertOnDemandsAccountingsPeriodItemCommand.CanExecute());
            }
        }

        [Fact]
        public void EditOnePlan_AddsCorrectionAndSaves()
        {
            // Removing record 12 leaves record 13 of document 3 as the only candidate correction,
            // worth −120.
            var host = TestHost.Create(d => d.Records.RemoveAll(x => x.RecordId == 12));
            var id = host.CreatePlan(11);
            host.Data.DimensionStatuses[id] = (true, false);
            var edit = Open(host, id);
            var vm = edit.Vm;

            vm.AddCorrectionCommand.Execute();
            var correction = Assert.Single(vm.CorrectionDocuments);
            Assert.Equal((3, 13, -120m), (correction.ParentDocumentId, correction.RecordId, correction.Value));
            // The correction lowers the full cost to 1200 − 120 = 1080, while the periods still
            // plan 1200, so 120 is over the cost.
            Assert.Equal((-120m, 1080m, -120m), (vm.BillingPlanCorrectionCost, vm.FullBillingPlanCost, vm.LeftBillingPlanCost));
            vm.AddCorrectionCommand.Execute();
            // Adding a correction again when none is left does not create another one.
            Assert.Single(vm.CorrectionDocuments);

            var item = vm.BillingPlanInstallmentPeriods.OfType<PeriodItem>().First();
            item.Account = new AccountIdentifier("999");
            Assert.False(item.Account.IsValid);
            // An invalid account is rejected with the fixed message before anything is saved.
            Assert.Equal(ErrorMessages.IncorrectInstallmentAccountsMsg, Assert.Throws<BusinessException>(edit.UpdateBillingPlan).Message);
            item.Account = new AccountIdentifier("402");
            edit.ReadOnly = true;
            // A read-only editor refuses to save, and the history keeps only its creation entry.
            Assert.Throws<Exception>(edit.UpdateBillingPlan);
            Assert.Single(host.Data.History);
            edit.ReadOnly = false;

            var (reloads, incomplete) = (0, 0);
            host.Resolve<IEventAggregator>().GetEvent<PreviewRecordsChangedEventHandler>().Subscribe(_ => reloads++);
            edit.IncompleteDimensioningMessageDone += (_, _) => incomplete++;
            vm.SelectedBillingPlanInstallmentPeriod = Periods(vm).First();
            vm.InsertAutomaticAccountingsPeriodItemCommand.Execute();
            edit.UpdateBillingPlan();
            var stored = host.Data.Plans[id].Plan;
            Assert.Equal("402", stored.BillingPlanInstallmentPeriods[0].BillingPlanInstallmentPeriodItems.Single().Account.Number);
            Assert.Equal((3, 13, -120m), stored.BillingPlanCorrectionDocuments.Select(x => (x.ParentDocumentId, x.DocumentRecordId, x.Value)).Single());
            Assert.Equal("Modyfikacja", host.Data.History.Last().OperationType);
            // With dimensioning reported incomplete, one save raises one preview reload and one
            // incomplete-dimensioning message.
            Assert.Equal((1, 1), (reloads, incomplete));

            vm.SelectedCorrectionDocument = vm.CorrectionDocuments[0];
            vm.RemoveCorrectionCommand.Execute();
            Assert.Empty(vm.CorrectionDocuments);
            // Removing the correction brings the correction cost and the left cost back to zero.
            Assert.Equal((0m, 0m), (vm.BillingPlanCorrectionCost, vm.LeftBillingPlanCost));

            vm = Open(host, id).Vm;
            // After reopening, the automatic group saved with the first period follows that
            // period's item in the flat list.
            var group = Assert.IsType<PeriodAutomaticAdditionalAccountings>(vm.BillingPlanInstallmentPeriods[1]);
            group.SelectedAdditionalAccounting = group.AdditionalAccountings[0];
            vm.SelectedBillingPlanInstallmentPeriod = vm.BillingPlanInstallmentPeriods[0];
            vm.RemoveInstallmentPeriodItemCommand.Execute();
            // The group's selection is set, then the first row is selected and removed, after
            // which the same group object is first in the list and still has one entry.
            Assert.Same(group, vm.BillingPlanInstallmentPeriods[0]);
            Assert.Single(group.AdditionalAccountings);
        }

        [Fact]
        public async Task EditGroupOfPlans_RewritesUnbilledPeriodsOfUnconfirmedPlans()
        {
            // Record 12 is set to 730, so the plan created from it shows that the rewrite keeps
            // its total.
            var host = TestHost.Create(d => d.Records[1].Amount = 730m);
            var billed = host.CreatePlan(11);
            var other = host.CreatePlan(12);
            var confirmed = host.CreatePlan(13);
            Bill(host, billed);
            var preview = host.Resolve<RmkPlanPreviewComponentViewModel>();
            // One plan is confirmed and reloaded into the preview, so group editing must leave
            // that plan untouched.
            preview.ConfirmBillingPlans(new[] { confirmed });
            await preview.ReloadAsync();
            var confirmedBefore = host.Data.Plans[confirmed].Plan;

            var group = host.Resolve<EditGroupBillingPlanViewModel>();
            // Rows without an account number are the plans themselves, not their account lines.
            group.SelectedPlans = preview.PlanDetails.Where(x => x.AccountFullNumber == null).ToList();
            // The selection holds a confirmed plan and a billed one, and the warning text must
            // mention both.
            group.ShowWarningIfExists();
            var warning = host.Messages.Shown.Last();
            Assert.Equal("Warning", warning.Kind);
            Assert.Contains("zatwierdzone", warning.Text);
            Assert.Contains("rozliczonymi", warning.Text);

            group.AddRowCommand.Execute(null);
            group.AddRowCommand.Execute(null);
            var (first, second) = (group.BillingPlanInstallmentAccounts[0], group.BillingPlanInstallmentAccounts[1]);
            first.Account = new AccountIdentifier("401");
            (first.Value, second.Value) = (60m, 40m);
            group.UpdateBillingPlans();
            // Every row needs an account; the failure comes back as an error message, not an
            // exception.
            Assert.Equal(("Error", ErrorMessages.IncorrectInstallmentAccountsMsg), host.Messages.Shown.Last());
            second.Account = new AccountIdentifier("402");

            Assert.True(group.AutomaticAccountingAllowed);
            group.ShowAutomaticAccounting = true;
            var automatic = group.AutomaticAccountings.Single();
            automatic.DueCost = 110m;
            group.UpdateBillingPlans();
            // Automatic postings are percentages here, so 110 is rejected as over 100 percent.
            Assert.Equal(("Error", ErrorMessages.AutomaticAdditionalInstallmentsOver100Percent), host.Messages.Shown.Last());
            (automatic.DueCost, automatic.HaveCost) = (10m, 10m);
            (automatic.DueAccount, automatic.HaveAccount) = (new AccountIdentifier("550"), new AccountIdentifier("640"));
            group.ShowAccountingOnDemand = true;
            group.AddOnDemandAccountingsCommand.Execute(null);
            var onDemand = group.OnDemandAccountings.Single();
            onDemand.DueCost = 5m;
            (onDemand.DueAccount, onDemand.HaveAccount) = (new AccountIdentifier("550"), new AccountIdentifier("640"));
            group.BillingEntriesValue = "Nowa treść";
            // Before the group update the history already holds two modification entries, and the
            // final assert checks for two more.
            Assert.Equal(2, host.Data.History.Count(x => x.OperationType == "Modyfikacja"));

            await Update(group);

            var periods = host.Data.Plans[billed].Plan.BillingPlanInstallmentPeriods;
            // The billed first period keeps its old item, with no description and no automatic
            // postings.
            Assert.Equal(("401", 100m, (string)null), periods[0].BillingPlanInstallmentPeriodItems.Select(x => (x.Account.Number, x.Value, x.Description)).Single());
            Assert.Empty(periods[0].AutomaticAdditionalAccounts);
            foreach (var plan in new[] { billed, other })
                Assert.All(host.Data.Plans[plan].Plan.BillingPlanInstallmentPeriods.Where(x => !x.IsBilled), p =>
                {
                    var value = p.BillingPlanInstallmentPeriodItems.Sum(x => x.Value);
                    var (auto, onDemand) = (Math.Round(value * 0.1m, 2), Math.Round(value * 0.05m, 2));
                    // Each unbilled period is split 60% to 401 and the rest to 402, rounded to
                    // grosze, and every item gets the new description.
                    Assert.Equal(new[] { ("401", Math.Round(value * 0.6m, 2), "Nowa treść"), ("402", value - Math.Round(value * 0.6m, 2), "Nowa treść") },
                        p.BillingPlanInstallmentPeriodItems.Select(x => (x.Account.Number, x.Value, x.Description)));
                    // Automatic postings are 10% of the period value and on-demand postings 5%,
                    // rounded per period, on both sides.
                    Assert.Equal((auto, "550", auto, "640"), p.AutomaticAdditionalAccounts.Select(x => (x.DueCost, x.DueAccount, x.HaveCost, x.HavAccount)).Single());
                    Assert.Equal((onDemand, "550", onDemand, "640"), p.OnDemandAdditionalAccounts.Select(x => (x.DueCost, x.DueAccount, x.HaveCost, x.HavAccount)).Single());
                });
            // The rewrite redistributes record 12's plan without changing its total of 730.
            Assert.Equal(730m, host.Data.Plans[other].Plan.BillingPlanInstallmentPeriods.SelectMany(x => x.BillingPlanInstallmentPeriodItems).Sum(x => x.Value));
            // The confirmed plan's stored object is the same instance, so it was never rewritten.
            Assert.Same(confirmedBefore, host.Data.Plans[confirmed].Plan);
            Assert.Equal(4, host.Data.History.Count(x => x.OperationType == "Modyfikacja"));
        }

        [Fact]
        public async Task EditGroupOfPlans_PostsOnCostAccountsEachSideByItsPercentageAndScalesHiddenPostingsByTheirBase()
        {
            // Mapping 401 to the full account 550-401 lets the group split use both forms as cost
            // accounts.
            var host = TestHost.Create(d => d.Accounts[0].Add(new RMK_BillingPlanAccount { Id = 6, Account = "401", FullAccountName = "550-401", Shortcut = "Wydział" }));
            var (plan, dueOnly) = (host.CreatePlan(11), host.CreatePlan(12));
            var unit = Open(host, dueOnly);
            foreach (var period in Periods(unit.Vm).Take(2).ToList())
            {
                unit.Vm.SelectedBillingPlanInstallmentPeriod = period;
                unit.Vm.InsertAutomaticAccountingsPeriodItemCommand.Execute();
            }
            // Plan 12 gets automatic postings in two periods: one with the credit zeroed, the
            // other on a period whose item is moved to 550.
            unit.Vm.BillingPlanInstallmentPeriods.OfType<PeriodAutomaticAdditionalAccountings>().First().AdditionalAccountings[0].HaveCost = 0;
            Children(unit.Vm, Periods(unit.Vm).ElementAt(1)).OfType<PeriodItem>().Single().Account = new AccountIdentifier("550");
            unit.UpdateBillingPlan();
            var preview = host.Resolve<RmkPlanPreviewComponentViewModel>();
            await preview.ReloadAsync();

            var group = host.Resolve<EditGroupBillingPlanViewModel>();
            group.SelectedPlans = preview.PlanDetails.Where(x => x.RecordId == 11).ToList();
            group.AddRowCommand.Execute(null);
            group.AddRowCommand.Execute(null);
            var rows = group.BillingPlanInstallmentAccounts;
            (rows[0].Account, rows[1].Account, rows[0].Value, rows[1].Value) = (new AccountIdentifier("401"), new AccountIdentifier("550-401"), 50m, 50m);
            group.ShowAutomaticAccounting = true;
            group.ShowAccountingOnDemand = true;
            group.AddOnDemandAccountingsCommand.Execute(null);
            // The group editor shows both kinds of posting with 10 due and 4 credit.
            foreach (var posting in new[] { group.AutomaticAccountings.Single(), group.OnDemandAccountings.Single() })
                (posting.DueCost, posting.HaveCost, posting.DueAccount, posting.HaveAccount) = (10m, 4m, new AccountIdentifier("550"), new AccountIdentifier("640"));
            await Update(group);
            Assert.All(host.Data.Plans[plan].Plan.BillingPlanInstallmentPeriods, p =>
            {
                // Automatic percentages apply only to the half of a 100 installment posted on 401,
                // giving 5 and 2, while on-demand amounts stay at 10 and 4.
                Assert.Equal((5m, 2m), p.AutomaticAdditionalAccounts.Select(x => (x.DueCost, x.HaveCost)).Single());
                Assert.Equal((10m, 4m), p.OnDemandAdditionalAccounts.Select(x => (x.DueCost, x.HaveCost)).Single());
            });

            group = host.Resolve<EditGroupBillingPlanViewModel>();
            group.SelectedPlans = preview.PlanDetails.Where(x => x.AccountFullNumber == null).ToList();
            group.AddRowCommand.Execute(null);
            (group.BillingPlanInstallmentAccounts[0].Account, group.BillingPlanInstallmentAccounts[0].Value) = (new AccountIdentifier("401"), 100m);
            await Update(group);
            Assert.All(host.Data.Plans[plan].Plan.BillingPlanInstallmentPeriods, p =>
                Assert.Equal((10m, 4m), p.AutomaticAdditionalAccounts.Select(x => (x.DueCost, x.HaveCost)).Single()));
            // Plan 12's automatic postings were not shown when the second group edit opened, and
            // they keep their own shape: the zero credit of its first period stays zero.
            Assert.Equal(new[] { (50m, 0m), (50m, 50m) }, host.Data.Plans[dueOnly].Plan.BillingPlanInstallmentPeriods.Take(2)
                .Select(p => p.AutomaticAdditionalAccounts.Select(x => (x.DueCost, x.HaveCost)).Single()));
        }

        /// <summary>
        /// UpdateBillingPlans completes asynchronously and signals the end by executing CloseView,
        /// so the helper swaps in a command that sets a flag and polls for it.
        /// </summary>
        private static async Task Update(EditGroupBillingPlanViewModel group)
        {
            var closed = false;
            group.CloseView = new DelegateCommand(() => closed = true);
            group.UpdateBillingPlans();
            await TestHost.WaitUntil(() => closed);
        }

        [Fact]
        public void DimensionPlan_ChecksPermissionAndLicenceFirst()
        {
            var host = TestHost.Create();
            var vm = Open(host, host.CreatePlan(11)).Vm;
            // The command stays disabled until CanDisplayDimension is set.
            Assert.False(vm.DimensioningCommand.CanExecute());
            vm.CanDisplayDimension = true;
            Assert.True(vm.DimensioningCommand.CanExecute());
            vm.DimensioningCommand.Execute();
            // Dimensioning checks permission first and licence second.
            Assert.Equal(new[] { "VerfiyPermision", "VerifyLicence" }, host.Dimensioning.Calls);

            host.Data.DimensioningPermission = false;
            host.Dimensioning.Calls.Clear();
            vm.DimensioningCommand.Execute();
            // Without permission, the licence check never runs.
            Assert.Equal(new[] { "VerfiyPermision" }, host.Dimensioning.Calls);
        }

        /// <summary>
        /// The record id is set before the plan, so the plan loads in that record's context.
        /// </summary>
        private static EditUnitBillingPlanViewModel Open(StandInHost host, BillingPlanId id)
        {
            var edit = host.Resolve<EditUnitBillingPlanViewModel>();
            edit.Vm.SetRecordId(11);
            edit.Vm.SetBillingPlan(id);
            return edit;
        }

        /// <summary>
        /// Bills the single plan through the message dispatcher for January with the year's first
        /// document type, and fails the test if the command result is not valid.
        /// </summary>
        private static void Bill(StandInHost host, BillingPlanId id) =>
            Assert.True(host.Resolve<MessageDispatcher>().Dispatch(new BillBillingPlanInstallmentPeriodCommand(new List<BillingPlanId> { id },
                new DateTime(2026, 1, 1), "2026-01/RMK", host.Data.CurrentYear.DocumentTypes[0])).IsValid);

        /// <summary>
        /// Periods are the rows of the flat list that have the Period type.
        /// </summary>
        private static IEnumerable<Period> Periods(UnitBillingPlanComponentViewModel vm) => vm.BillingPlanInstallmentPeriods.OfType<Period>();

        /// <summary>
        /// A period's children are the rows whose ParentId equals the period's Id, whatever their
        /// type.
        /// </summary>
        private static IEnumerable<BillingPlanInstallmentPeriod> Children(UnitBillingPlanComponentViewModel vm, Period period) =>
            vm.BillingPlanInstallmentPeriods.Where(x => x.ParentId == period.Id);
    }
}

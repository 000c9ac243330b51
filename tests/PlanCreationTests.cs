/*
 * Exercises plan creation from a document record through NewPlanMasterViewModel. The split
 * component holds cost, installment count, rounding and per-account rows (percent, weight or
 * amount), plus automatic and on-demand postings. InitializeBillingPlan turns that state into
 * monthly periods and their items, and ApplyCommand stores the plan, writes history and raises a
 * records-changed event. The order matters in each test: set the creation document, initialize the
 * split component, edit it, then initialize and apply.
 */
using System;
using System.Linq;
using Prism.Events;
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel.Utils;
using Sage.PL.FK.Api.Interfaces.Events;
using Sage.PL.FK.Api.Interfaces.Models;
using Sage.PL.Host;
using Sage.PL.RMK.ApplicationLayer.ViewModels;
using Sage.PL.RMK.ApplicationLayer.ViewModels.BillingPlanInstallmentPeriodViewModels;
using Xunit;

namespace Sage.PL.RMK.Tests
{
    public class PlanCreationTests
    {
        /// <summary>
        /// Builds a plan view for a cost in PLN on account 640 with twelve installments, and
        /// initializes the split component so it exists before tests edit it.
        /// </summary>
        private static NewPlanMasterViewModel NewPlan(StandInHost host, decimal cost)
        {
            var view = host.Resolve<NewPlanMasterViewModel>();
            view.SetCreationDocument(BillingPlanCreationDocument.New(2, 12, 0, new Money(cost, Currency.PLN), new DocumentSide(DocumentSideEnum.Due),
                new DocumentAccount("640"), new DateTime(2026, 3, 2), "Prenumerata", false), 12);
            view.InitializeInstallmentsCreationComponentViewModel();
            return view;
        }

        [Fact]
        public void CreatePlanFromDocument_SplitsAndStoresPlan()
        {
            // The host is seeded with a single record of 1000 on account 640, so the plan is
            // created from real record data.
            var host = TestHost.Create(d => d.Records.Add(new DocumentEntry { RecordId = 14, DocumentId = 2, YearId = 0, AccountNumber = "640", Amount = 1000m, Description = "Najem" }));
            var reloads = 0;
            // Counts creation reload events so the test can check that applying the plan raises
            // exactly one.
            host.Resolve<IEventAggregator>().GetEvent<CreationRecordsChangedEventHandler>().Subscribe(_ => reloads++);
            var view = host.Resolve<NewPlanMasterViewModel>();
            view.SetCreationDocument(host.CreationDocument(14), 14);
            view.InitializeInstallmentsCreationComponentViewModel();
            var split = view.InstallmentsCreationComponentViewModel;
            // Defaults come from the record: the whole cost, the document's year and month as
            // first installment, twelve installments.
            Assert.Equal((1000m, 2026, 3, 12, 1), (split.Cost, split.FirstInstallmentYear, split.FirstInstallmentMonth, split.NrOfInstallments, split.InstallmentsRate));
            var row = Assert.Single(split.BillingPlanInstallmentAccounts);
            // One row takes 100% of an installment: 1000 / 12 = 83.333…, shown as 83.33.
            Assert.Equal(((decimal?)100m, 83.33m), (row.Percentage, row.Value));

            row.Account = new AccountIdentifier("401");
            row.Percentage = 70;
            // A new row takes the percentage still free, 100 − 70 = 30.
            split.AddRowCommand.Execute(null);
            Assert.Equal(30m, split.BillingPlanInstallmentAccounts[1].Percentage);
            split.BillingPlanInstallmentAccounts[1].Account = new AccountIdentifier("402");
            view.InitializeBillingPlan();
            var rows = view.UnitBillingPlanComponentViewModel.BillingPlanInstallmentPeriods;
            var periods = rows.OfType<Period>().ToList();
            // Twelve consecutive periods start on the first day of the document's month.
            Assert.Equal(Enumerable.Range(0, 12).Select(i => new DateTime(2026, 3, 1).AddMonths(i)), periods.Select(x => x.Month));
            foreach (var period in periods)
            {
                var items = rows.OfType<PeriodItem>().Where(x => x.ParentId == period.Id).ToList();
                Assert.Equal(new[] { "401", "402" }, items.Select(x => x.Account.Number));
                // The first account gets 70% of each period's value, rounded to grosze; the second
                // row takes the rest.
                Assert.Equal(Math.Round(period.Value * 0.7m, 2), items[0].Value);
            }
            // Periods and rows together still add up to the whole 1000, so no rounding is lost.
            Assert.Equal(1000m, rows.OfType<PeriodItem>().Sum(x => x.Value));

            // A new row without an account makes InitializeBillingPlan throw, and the plan built
            // before stays in place.
            split.NrOfInstallments = 6;
            split.AddRowCommand.Execute(null);
            var error = Assert.Throws<BusinessException>(() => view.InitializeBillingPlan());
            Assert.Equal("Wszystkie elementy rozksięgowań raty muszą mieć konto.", error.Message);

            // Apply stores the last plan that was built, which still has twelve installments and
            // two accounts rather than the six set after it.
            view.ApplyCommand.Execute();
            var stored = host.Data.Plans[view.BillingPlan.BillingPlanId].Plan;
            Assert.Equal(12, stored.GetSnapshot().InstallmentsAmount);
            Assert.Equal(new[] { "401", "402" }, stored.BillingPlanInstallmentAccounts.Select(x => x.AccountNumber));
            Assert.Equal(12, stored.BillingPlanInstallmentPeriods.Count);
            Assert.Equal(1000m, stored.BillingPlanInstallmentPeriods.SelectMany(x => x.BillingPlanInstallmentPeriodItems).Sum(x => x.Value));
            Assert.Equal("Utworzenie", Assert.Single(host.Data.History).OperationType);
            Assert.Equal(1, reloads);
        }

        [Fact]
        public void Rounding_PutsDifferenceOnChosenInstallmentAndIsRemembered()
        {
            var host = TestHost.Create();
            // Both rounding modes run on one host so the second pass shows that a newly resolved
            // split component starts with the choice made in the first pass.
            foreach (var rounding in new[] { BillingPlanRounding.LastInstallment, BillingPlanRounding.FirstInstallment })
            {
                var view = NewPlan(host, 100m);
                var split = view.InstallmentsCreationComponentViewModel;
                split.NrOfInstallments = 3;
                split.BillingPlanInstallmentAccounts[0].Account = new AccountIdentifier("401");
                split.Rounding = rounding;
                view.InitializeBillingPlan();

                // 100 / 3 = 33.33 with one grosz over; the chosen mode decides whether the last or
                // the first installment gets 33.34.
                var expected = rounding == BillingPlanRounding.LastInstallment ? new[] { 33.33m, 33.33m, 33.34m } : new[] { 33.34m, 33.33m, 33.33m };
                Assert.Equal(expected, view.UnitBillingPlanComponentViewModel.BillingPlanInstallmentPeriods.OfType<Period>().Select(x => x.Value));
                Assert.Equal(rounding, host.Resolve<InstallmentsCreationComponentViewModel>().Rounding);
            }
        }

        [Fact]
        public void Split_PercentWeightAndAmountRowsFollowTheInstallment()
        {
            var split = NewPlan(TestHost.Create(), 100m).InstallmentsCreationComponentViewModel;
            var rows = split.BillingPlanInstallmentAccounts;
            split.NrOfInstallments = 1;
            // With one installment of 100, 16.666% gives 16.666 and is shown as 16.67; the third
            // row added takes the remaining 100 − 33.332 = 66.668% and is shown as 66.66 so the
            // values add to 100.
            rows[0].Percentage = 16.666m;
            split.AddRowCommand.Execute(null);
            rows[1].Percentage = 16.666m;
            split.AddRowCommand.Execute(null);
            Assert.Equal(new[] { 16.67m, 16.67m, 66.66m }, rows.Select(x => x.Value));

            split.InstallmentAccountType = InstallmentAccountType.Weight;
            // Switching to weights carries the exact percentages over as weights.
            Assert.Equal(new decimal?[] { 16.666m, 16.666m, 66.668m }, rows.Select(x => x.Weight));
            rows[0].Weight = null;
            rows[1].Weight = 0;
            rows[2].Weight = 0;
            // With every weight null or zero there is no ratio to split by, and the values stay as
            // they were.
            rows[0].Weight = 0;
            Assert.Equal(new[] { 16.67m, 16.67m, 66.66m }, rows.Select(x => x.Value));
            rows[0].Weight = 1;
            rows[1].Weight = 1;
            rows[2].Weight = 2;
            // Weights 1:1:2 split 100 into quarters and a half.
            Assert.Equal(new[] { 25m, 25m, 50m }, rows.Select(x => x.Value));

            split.InstallmentAccountType = InstallmentAccountType.PLN;
            rows[2].Value = 10;
            split.AddRowCommand.Execute(null);
            // In amount mode the added row takes what is left: 100 − 25 − 25 − 10 = 40.
            Assert.Equal(new[] { 25m, 25m, 10m, 40m }, rows.Select(x => x.Value));

            split.NrOfInstallments = 2;
            // Two installments halve the installment to 50, and each amount is scaled by the same
            // factor.
            Assert.Equal(new[] { 12.5m, 12.5m, 5m, 20m }, rows.Select(x => x.Value));

            split.InstallmentAccountType = InstallmentAccountType.Percent;
            // Going back to percent mode derives percentages from the current amounts over the
            // installment.
            Assert.Equal(new decimal?[] { 25m, 25m, 10m, 40m }, rows.Select(x => x.Percentage));
        }

        [Fact]
        public void Split_AddsUpToInstallmentInWholeGroszeAfterNrOfInstallmentsChanges()
        {
            var percent = NewPlan(TestHost.Create(), 2500m).InstallmentsCreationComponentViewModel;
            percent.BillingPlanInstallmentAccounts[0].Percentage = 33.33m;
            percent.AddRowCommand.Execute(null);
            percent.BillingPlanInstallmentAccounts[1].Percentage = 33.33m;
            percent.AddRowCommand.Execute(null);
            percent.NrOfInstallments = 7;
            // 2500 / 7 gives an installment of 357.14; 33.33% of it is 119.03, and the last row
            // takes 357.14 − 238.06 = 119.08 so the total matches to the grosz.
            Assert.Equal(new[] { 119.03m, 119.03m, 119.08m }, percent.BillingPlanInstallmentAccounts.Select(x => x.Value));

            var amount = NewPlan(TestHost.Create(), 1451.57m).InstallmentsCreationComponentViewModel;
            amount.InstallmentAccountType = InstallmentAccountType.PLN;
            var rows = amount.BillingPlanInstallmentAccounts;
            rows[0].Value = 27.91m;
            foreach (var value in new[] { 20m, 65.14m })
            {
                amount.AddRowCommand.Execute(null);
                rows.Last().Value = value;
            }
            amount.AddRowCommand.Execute(null);
            // 1451.57 / 12 gives 120.96; the new last row takes 120.96 − 27.91 − 20 − 65.14 =
            // 7.91.
            Assert.Equal(7.91m, rows.Last().Value);
            amount.NrOfInstallments = 5;
            // Five installments give 290.31, and the amounts are scaled by about 2.40 (27.91
            // becomes 66.99, 65.14 becomes 156.34); the last row takes the rest, 290.31 − 271.33 =
            // 18.98.
            Assert.Equal(new[] { 66.99m, 48.00m, 156.34m, 18.98m }, rows.Select(x => x.Value));
        }

        [Fact]
        public void InitializeBillingPlan_KeepsEachPeriodsPostingGroupBalanced()
        {
            var view = NewPlan(TestHost.Create(), 100m);
            var split = view.InstallmentsCreationComponentViewModel;
            split.NrOfInstallments = 3;
            split.BillingPlanInstallmentAccounts[0].Account = new AccountIdentifier("401");
            split.ShowAccountingOnDemand = true;
            // An on-demand posting with 45 due and 22.5 credit is left unbalanced, and the
            // division then adds the missing credit.
            split.AddOnDemandAccountingsCommand.Execute(null);
            split.OnDemandAccountings[0].DueCost = 45m;
            split.OnDemandAccountings[0].HaveCost = 22.5m;
            split.AddOnDemandAccountDivisionCommand.Execute();
            view.InitializeBillingPlan();

            var periods = view.BillingPlan.BillingPlanInstallmentPeriods;
            // After splitting into three periods, the division row in the first period carries a
            // grosz more than the credit (22.51 against 22.50), so the due side of 45.01 stays
            // matched.
            Assert.Equal(new[] { (45.01m, 22.50m), (0m, 22.51m) }, periods[0].OnDemandAdditionalAccounts.Select(x => (x.DueCost, x.HaveCost)));
            // Within each period the due and credit totals of the on-demand postings must be
            // equal.
            Assert.All(periods, p => Assert.Equal(p.OnDemandAdditionalAccounts.Sum(x => x.DueCost), p.OnDemandAdditionalAccounts.Sum(x => x.HaveCost)));
        }

        [Fact]
        public void AutomaticPostings_NeedCostSchemaAnd4xxAccount_DividedCreditMovesDebit()
        {
            // Without a cost schema for the year, automatic postings stay disallowed even on
            // account 401.
            var noSchema = NewPlan(TestHost.Create(d => d.Years[0].HasCostSchemaForAutomaticAccounts = false), 1200m).InstallmentsCreationComponentViewModel;
            noSchema.BillingPlanInstallmentAccounts[0].Account = new AccountIdentifier("401");
            Assert.False(noSchema.AutomaticAccountingAllowed);

            var split = NewPlan(TestHost.Create(), 1200m).InstallmentsCreationComponentViewModel;
            var row = split.BillingPlanInstallmentAccounts[0];
            // The full number 550-401 does not allow automatic postings, while 401 on its own
            // does.
            row.Account = new AccountIdentifier("550-401");
            Assert.False(split.AutomaticAccountingAllowed);
            row.Account = new AccountIdentifier("401");
            Assert.True(split.AutomaticAccountingAllowed);

            split.ShowAutomaticAccounting = true;
            var first = Assert.Single(split.AutomaticAccountings);
            // The first automatic posting starts at 100 on both sides.
            Assert.Equal((100m, 100m), (first.DueCost, first.HaveCost));
            first.HaveCost = 40;
            split.AddAutomaticAccountingsDivisionCommand.Execute();
            var division = split.AutomaticAccountings[1];
            // Lowering the credit to 40 and adding a division puts the missing 60 on a new
            // credit-only row.
            Assert.Equal((0m, 60m, (DocumentSideEnum?)DocumentSideEnum.Have), (division.DueCost, division.HaveCost, division.DivisionSide));

            row.Percentage = 50;
            // Once the credit has been divided, changing the row percentage moves only the debit,
            // to 50, and leaves the credit at 40.
            Assert.Equal((50m, 40m), (first.DueCost, first.HaveCost));

            row.Account = new AccountIdentifier("550");
            Assert.False(split.AutomaticAccountingAllowed);
            // Switching to an account that does not allow automatic postings also empties the
            // list.
            Assert.Empty(split.AutomaticAccountings);
        }

        [Fact]
        public void OnDemandPostings_MirrorEmptySideAndDivideTheDifference()
        {
            var split = NewPlan(TestHost.Create(), 1200m).InstallmentsCreationComponentViewModel;
            var postings = split.OnDemandAccountings;
            split.AddOnDemandAccountingsCommand.Execute(null);
            postings[0].DueCost = 100;
            // When only one side is entered, the empty side takes the same amount.
            Assert.Equal(100m, postings[0].HaveCost);
            postings[0].HaveCost = 40;
            // Once both sides are set, editing the credit no longer changes the debit.
            Assert.Equal(100m, postings[0].DueCost);

            Assert.True(split.AddOnDemandAccountDivisionCommand.CanExecute());
            split.AddOnDemandAccountDivisionCommand.Execute();
            var credit = postings[1];
            Assert.Equal((0m, 60m, (DocumentSideEnum?)DocumentSideEnum.Have), (credit.DueCost, credit.HaveCost, credit.DivisionSide));
            // Only one division can be added while the posting is unbalanced.
            Assert.False(split.AddOnDemandAccountDivisionCommand.CanExecute());
            credit.HaveCost = 5;
            credit.HaveAccount = new AccountIdentifier("402");
            Assert.Equal(60m, credit.HaveCost);
            // The division row keeps its derived amount and refuses an account on its divided
            // side.
            Assert.Null(credit.HaveAccount);

            split.AddOnDemandAccountingsCommand.Execute(null);
            postings[2].HaveCost = 30;
            Assert.Equal(30m, postings[2].DueCost);
            postings[2].DueCost = 10;
            split.AddOnDemandAccountDivisionCommand.Execute();
            var debit = postings[3];
            // With 30 credit and 10 debit, the division goes to the debit side for the difference
            // of 20.
            Assert.Equal((20m, 0m, (DocumentSideEnum?)DocumentSideEnum.Due), (debit.DueCost, debit.HaveCost, debit.DivisionSide));
        }
    }
}

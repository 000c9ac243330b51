// Stand-in for the host program's repositories (Sage.PL.FK.Api.Interfaces.Repositories*): each
// reads and changes the in-memory HostData as the host's database would.
using System;
using System.Collections.Generic;
using System.Linq;
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
using Sage.PL.FK.Api.BusinessLayer.DTO;
using Sage.PL.FK.Api.BusinessLayer.Entities.RMK;
using Sage.PL.FK.Api.Interfaces.Enums;
using Sage.PL.FK.Api.Interfaces.Models;
using Sage.PL.FK.Api.Interfaces.Repositories;
using Sage.PL.FK.Api.Interfaces.Repositories.BillingPlanDal;

namespace Sage.PL.Host
{
    public class PeriodRepository : IPeriodRepository
    {
        private readonly HostData data;

        public PeriodRepository(HostData data) => this.data = data;

        public IEnumerable<DateTime> ReadMonthPeriodsForFinancialYear(short yearId) => data.Years.Single(x => x.Id == yearId).Months;

        public IEnumerable<DateTime> ReadFinancialPeriods(short yearId) => ReadMonthPeriodsForFinancialYear(yearId);

        public bool IsCostSchemaForAutomaticAccountsInCurrentYear() => data.CurrentYear.HasCostSchemaForAutomaticAccounts;
    }

    public class DocumentRepository : IDocumentRepository, IDocumentDefinitionRepository
    {
        private readonly HostData data;

        public DocumentRepository(HostData data) => this.data = data;

        public DocumentDTO ReadDocumentByIdAndYearId(short yearId, int documentId) =>
            data.Documents.Single(x => x.Id == documentId && x.YearId == yearId);

        public IEnumerable<DocumentDefinitionDTO> ReadActiveSimpleDocumentDefinitions(short yearId) =>
            data.Years.Single(x => x.Id == yearId).DocumentTypes;
    }

    public class BillingPlanAccountsRepository : IBillingPlanAccountsRepository
    {
        private readonly HostData data;

        public BillingPlanAccountsRepository(HostData data) => this.data = data;

        public bool CheckIfAccountExists(AccountIdentifier account, short yearId) =>
            account != null && data.AccountsOf(yearId).Any(x => x.FullAccountName == account.Number);

        /// <summary>Every account in use must exist; an empty identifier names none.</summary>
        public bool CheckIfAccountExists(IEnumerable<AccountIdentifier> accounts, short yearId) =>
            accounts.Where(x => !string.IsNullOrEmpty(x.Number)).All(x => CheckIfAccountExists(x, yearId));

        public int ReadNumberOfRmkCreationAccountsForYear(short yearId) => data.AccountsOf(yearId).Count(x => x.CanCreate);

        public void CopyCreationAccountsFromPreviousYear(short yearId, short previousYearId)
        {
            var previous = data.AccountsOf(previousYearId).Where(x => x.CanCreate).Select(x => x.FullAccountName).ToList();
            foreach (var account in data.AccountsOf(yearId).Where(x => previous.Contains(x.FullAccountName)))
                account.CanCreate = true;
        }

        public IEnumerable<RMK_BillingPlanAccount> ReadAllForYearId(short yearId) => data.AccountsOf(yearId);

        public void Update(IEnumerable<RMK_BillingPlanAccount> accounts)
        {
            foreach (var account in accounts)
            {
                var stored = data.Accounts.Values.SelectMany(x => x).Single(x => x.Id == account.Id);
                stored.CanCreate = account.CanCreate;
                stored.IsCreating = account.IsCreating;
                stored.Shortcut = account.Shortcut;
            }
        }
    }

    public class BillingPlanCreationRecordsRepository : IBillingPlanCreationRecordsRepository
    {
        private readonly HostData data;

        public BillingPlanCreationRecordsRepository(HostData data) => this.data = data;

        public IEnumerable<DocumentRecord> ReadAllForYear(short yearId) => ReadAllWithAcountsForYear(yearId, true);

        /// <summary>The accounts that may create plans (all, or only those with documents) and the documents' records on them.</summary>
        public IEnumerable<DocumentRecord> ReadAllWithAcountsForYear(short yearId, bool showAllAccounts)
        {
            var rows = new List<DocumentRecord>();
            foreach (var account in data.AccountsOf(yearId).Where(x => x.CanCreate))
            {
                var records = data.Records.Where(x => x.YearId == yearId && x.AccountNumber == account.FullAccountName).Select(ToRecord).ToList();
                if (!showAllAccounts && !records.Any())
                    continue;
                var number = account.FullAccountName;
                rows.Add(new DocumentRecord
                {
                    AccountFullNumber = number,
                    ParentAccountNumber = number.Contains('-') ? number.Substring(0, number.LastIndexOf('-')) : null,
                    Description = account.Shortcut
                });
                rows.AddRange(records);
            }
            return rows;
        }

        public bool CanShowAllAccounts(short yearId) => !data.AccountsOf(yearId).Any(x => x.CanCreate && x.Account == "0");

        /// <summary>The year's records on the account that the numbers name, other than the record given.</summary>
        public IEnumerable<DocumentRecord> ReadCorrectionRecordsFor(IEnumerable<int> documentPosition, int recordId, short yearId) =>
            data.Records.Where(x => x.YearId == yearId && x.RecordId != recordId &&
                                    x.AccountNumber.Split('-').Select(p => int.TryParse(p, out var n) ? n : -1).SequenceEqual(documentPosition))
                .Select(ToRecord).ToList();

        private static DocumentRecord ToRecord(DocumentEntry entry) => new DocumentRecord
        {
            Id = entry.RecordId,
            DocumentId = entry.DocumentId,
            RecordId = entry.RecordId,
            AccountFullNumber = entry.AccountNumber,
            ParentAccountNumber = entry.AccountNumber,
            Description = entry.Description,
            Amount = entry.Amount
        };
    }

    /// <summary>Stored plans: reads hand out copies, writes store copies, as a database would.</summary>
    public class BillingPlanRepository : IBillingPlanRepository, IBillBillingPlanRepository, IBillingPlanPreviewRecordsRepository
    {
        private readonly HostData data;

        public BillingPlanRepository(HostData data) => this.data = data;

        public BillingPlan Read(BillingPlanId billingPlanId) => data.Plans[billingPlanId].Plan.Copy();

        public void Create(BillingPlan billingPlan)
        {
            billingPlan.IsPersisted = true;
            data.Plans.Add(billingPlan.BillingPlanId, new StoredPlan { Plan = billingPlan.Copy() });
        }

        public void UpdateBillingPlan(BillingPlan billingPlan) => data.Plans[billingPlan.BillingPlanId].Plan = billingPlan.Copy();

        public void Confirm(IEnumerable<BillingPlanId> billingPlanIds) => SetConfirmed(billingPlanIds, true);

        public void Unlock(IEnumerable<BillingPlanId> billingPlanIds) => SetConfirmed(billingPlanIds, false);

        private void SetConfirmed(IEnumerable<BillingPlanId> billingPlanIds, bool isConfirmed)
        {
            foreach (var id in billingPlanIds)
                data.Plans[id].IsConfirmed = isConfirmed;
        }

        public bool CanDeleteBillingPlan(BillingPlanId billingPlanId) =>
            !data.Plans[billingPlanId].Plan.BillingPlanInstallmentPeriods.Any(x => x.IsBilled);

        public void Delete(BillingPlanId billingPlanId) => data.Plans.Remove(billingPlanId);

        public (bool areDimensions, bool areRequiredDimensionsSet) ReadDimensionsStatus(BillingPlanId billingPlanId) =>
            data.DimensionStatuses.TryGetValue(billingPlanId, out var status) ? status : (false, false);

        /// <summary>Bills the month's unbilled installments of the plans into one new buffer document.</summary>
        public BillBillingPlanResult BillInstallmentPeriod(List<BillingPlanId> billingPlanIds, DateTime installmentPeriod, string billingName, DocumentDefinitionDTO documentType)
        {
            var toBill = billingPlanIds.Where(x => data.Plans[x].Plan.BillingPlanInstallmentPeriods.Any(p => !p.IsBilled && SameMonth(p.MonthAndYear, installmentPeriod))).ToList();
            if (!toBill.Any())
                return BillBillingPlanResult.DocumentNotFound;

            var document = new BillingDocument
            {
                Id = data.BillingDocuments.Count + 1,
                YearId = data.CurrentYearId,
                Name = billingName,
                DocumentShortcut = documentType?.DocumentShortcut,
                Month = installmentPeriod
            };
            data.BillingDocuments.Add(document);
            foreach (var id in toBill)
            {
                document.Records.Add(id);
                var plan = data.Plans[id].Plan;
                plan.UpdateInstallmentPeriods(plan.BillingPlanInstallmentPeriods.Select(p => p.IsBilled || !SameMonth(p.MonthAndYear, installmentPeriod)
                    ? p
                    : BillingPlanInstallmentPeriod.RestoreFrom(p.MonthAndYear, p.BillingPlanInstallmentPeriodItems,
                        InstallmentPeriodBillingDocument.OfValues(document.Id, document.Records.Count, document.YearId),
                        p.AutomaticAdditionalAccounts, p.OnDemandAdditionalAccounts)).ToList());
            }
            return BillBillingPlanResult.Sucessfull;
        }

        /// <summary>
        /// A row per plan with an installment in the months, its cells under the side opposite to the
        /// creation document's, then a row per account with the months' totals.
        /// </summary>
        public IEnumerable<BillingPlanRecord> ReadAllFor(IEnumerable<DateTime> months)
        {
            var monthList = months.ToList();
            var rows = new List<(string Account, BillingPlanRecord Row)>();
            foreach (var stored in data.Plans.Values)
            {
                var plan = stored.Plan;
                var periods = plan.BillingPlanInstallmentPeriods.Where(p => monthList.Any(m => SameMonth(m, p.MonthAndYear))).ToList();
                if (!periods.Any())
                    continue;
                var document = plan.GetSimpleSnapshot().BillingPlanCreationDocument;
                var withDocument = !plan.BillingPlanId.IsBillingPlanWithEmptyCreationDocument;
                var row = new BillingPlanRecord
                {
                    Id = withDocument ? $"{document.DocumentId}/{document.RecordId}/{document.DocumentYearId}" : plan.BillingPlanId.EmptyCreationDocumentId.ToString(),
                    DocumentId = withDocument ? document.DocumentId : (int?)null,
                    RecordId = withDocument ? document.RecordId : (int?)null,
                    DocumentYearId = withDocument ? document.DocumentYearId : (short?)null,
                    IsConfirmed = stored.IsConfirmed
                };
                var side = document.Side.Value == DocumentSideEnum.Due ? "Ma" : "Wn";
                foreach (var period in periods)
                    row.Cells[$"{side} {period.MonthAndYear:yyyy-MM}"] = new BillingPlanInstallmentCell
                    {
                        Cost = period.BillingPlanInstallmentPeriodItems.Sum(x => x.Value),
                        IsBilled = period.IsBilled
                    };
                rows.Add((document.Account.Number, row));
            }

            var accountRows = rows.GroupBy(x => x.Account).Select(group =>
            {
                var row = new BillingPlanRecord { Id = group.Key, AccountFullNumber = group.Key };
                foreach (var cell in group.SelectMany(x => x.Row.Cells).GroupBy(x => x.Key))
                    row.Cells[cell.Key] = new BillingPlanInstallmentCell { Cost = cell.Sum(x => x.Value.Cost) };
                return row;
            });
            return rows.Select(x => x.Row).Concat(accountRows).ToList();
        }

        private static bool SameMonth(DateTime first, DateTime second) => first.Year == second.Year && first.Month == second.Month;
    }
}

// Stand-in for the host program's plan domain model (Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel):
// the plan, its installments, corrections and values, computing from their inputs. Only the
// members that the module calls are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel.Utils;

namespace Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel.Utils
{
    public class BusinessException : Exception
    {
        public BusinessException()
        {
        }

        public BusinessException(string message) : base(message)
        {
        }
    }
}

namespace Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel
{
    /// <summary>Wn (debit) or Ma (credit).</summary>
    public enum DocumentSideEnum
    {
        Due = 0,
        Have = 1
    }

    public enum Currency
    {
        PLN
    }

    /// <summary>How a split row is given: percent (the default), amount, weight or, in a group edit, custom.</summary>
    public enum InstallmentAccountType
    {
        Percent = 0,
        PLN,
        Weight,
        Custom
    }

    /// <summary>Which installment takes the difference left by rounding the installments to grosze.</summary>
    public enum BillingPlanRounding
    {
        FirstInstallment,
        LastInstallment
    }

    public static class ErrorMessages
    {
        public const string IncorrectAccount = "Konto nie istnieje w planie kont.";
        public const string IncorrectAccountCreationData = "Konto nie może tworzyć planów rozliczeń.";
        public const string IncorrectInstallmentAccountsMsg = "Niepoprawne konta w rozksięgowaniu raty.";
        public const string AutomaticAdditionalInstallmentsOver100Percent = "Suma procent księgowań równoległych nie może przekraczać 100%.";
    }

    public sealed class Money
    {
        public Money(decimal amount, Currency currency)
        {
            Amount = amount;
        }

        public decimal Amount { get; }
    }

    public sealed class DocumentSide
    {
        public DocumentSide(DocumentSideEnum value)
        {
            Value = value;
        }

        public DocumentSideEnum Value { get; }

        public override string ToString() => Value == DocumentSideEnum.Due ? "Wn" : "Ma";
    }

    public sealed class DocumentAccount
    {
        public DocumentAccount(string number)
        {
            Number = number;
        }

        public string Number { get; }

        /// <summary>The number's parts, e.g. "201-1-05" gives 201, 1, 5; a part that is no number is refused.</summary>
        public IEnumerable<int> CheckForInvalidAccountThenParse()
        {
            var parts = Number.Split('-');
            if (parts.Any(x => !int.TryParse(x, out _)))
                throw new BusinessException(ErrorMessages.IncorrectAccount);
            return parts.Select(int.Parse).ToList();
        }
    }

    /// <summary>Names a plan: by its creation document's ids, or by a Guid when it has none.</summary>
    public sealed record BillingPlanId
    {
        private BillingPlanId(int documentId, int recordId, short documentYearId, Guid emptyCreationDocumentId)
        {
            ParentDocumentId = documentId;
            RecordId = recordId;
            ParentDocumentYearId = documentYearId;
            EmptyCreationDocumentId = emptyCreationDocumentId;
        }

        public int ParentDocumentId { get; }
        private int RecordId { get; }
        public short ParentDocumentYearId { get; }
        public Guid EmptyCreationDocumentId { get; }
        public bool IsBillingPlanWithEmptyCreationDocument => EmptyCreationDocumentId != Guid.Empty;

        public static BillingPlanId ForBillingPlanWithCreationDocumentOfValue(int documentId, int recordId, short documentYearId) =>
            new BillingPlanId(documentId, recordId, documentYearId, Guid.Empty);

        public static BillingPlanId ForBillingPlanWithEmptyCreationDocumentOfValueId(Guid id) => new BillingPlanId(0, 0, 0, id);
    }

    /// <summary>The cost that a plan settles: a document's record, or (document ids 0) an opening-balance entry.</summary>
    public sealed class BillingPlanCreationDocument
    {
        public int DocumentId { get; private set; }
        public int RecordId { get; private set; }
        public short DocumentYearId { get; private set; }
        public Money Cost { get; private set; }
        public DocumentSide Side { get; private set; }
        public DocumentAccount Account { get; private set; }
        public DateTime? MonthAndYear { get; private set; }
        public string Description { get; private set; }

        public static BillingPlanCreationDocument New(int documentId, int recordId, short documentYearId, Money cost, DocumentSide side,
            DocumentAccount account, DateTime? monthAndYear, string description, bool isOpeningBalance) =>
            new BillingPlanCreationDocument
            {
                DocumentId = documentId,
                RecordId = recordId,
                DocumentYearId = documentYearId,
                Cost = cost,
                Side = side,
                Account = account,
                MonthAndYear = monthAndYear,
                Description = description
            };
    }

    public sealed class BillingPlanInstallmentAccountSnapshot
    {
        public string AccountNumber { get; set; }
        public decimal Value { get; set; }
        public decimal? Percentage { get; set; }
        public decimal? Weight { get; set; }
    }

    public sealed class BillingPlanInstallmentAccountsSnapshot
    {
        public InstallmentAccountType InstallmentAccountType { get; set; }
        public List<BillingPlanInstallmentAccountSnapshot> Items { get; set; }
    }

    public sealed class BillingPlanInstallmentAccount
    {
        public BillingPlanInstallmentAccount(BillingPlanInstallmentAccountSnapshot snapshot)
        {
            AccountNumber = snapshot.AccountNumber;
            Value = snapshot.Value;
            Percentage = snapshot.Percentage;
            Weight = snapshot.Weight;
        }

        public string AccountNumber { get; }
        public decimal Value { get; }
        public decimal? Percentage { get; }
        public decimal? Weight { get; }
    }

    /// <summary>The accounts that one installment is split over.</summary>
    public sealed class BillingPlanInstallmentAccounts : IEnumerable<BillingPlanInstallmentAccount>
    {
        private readonly List<BillingPlanInstallmentAccount> accounts;

        private BillingPlanInstallmentAccounts(InstallmentAccountType type, List<BillingPlanInstallmentAccount> accounts)
        {
            InstallmentAccountType = type;
            this.accounts = accounts;
        }

        public InstallmentAccountType InstallmentAccountType { get; }

        public static BillingPlanInstallmentAccounts FromDto(BillingPlanInstallmentAccountsSnapshot snapshot) =>
            new BillingPlanInstallmentAccounts(snapshot.InstallmentAccountType, snapshot.Items.Select(x => new BillingPlanInstallmentAccount(x)).ToList());

        public IEnumerator<BillingPlanInstallmentAccount> GetEnumerator() => accounts.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>An extra posting of a period: debit and credit amounts and accounts, and the divided side.</summary>
    public sealed class BillingPlanInstallmentPeriodAdditionalItem
    {
        public BillingPlanInstallmentPeriodAdditionalItem(decimal dueValue, string dueAccountNumber, decimal shouldValue, string shouldAccountNumber, DocumentSideEnum? divisionSide)
        {
            DueCost = dueValue;
            DueAccount = dueAccountNumber;
            HaveCost = shouldValue;
            HavAccount = shouldAccountNumber;
            DivisionSide = divisionSide;
        }

        public decimal DueCost { get; }
        public string DueAccount { get; }
        public decimal HaveCost { get; }
        public string HavAccount { get; }
        public DocumentSideEnum? DivisionSide { get; }
    }

    public sealed class BillingPlanInstallmentPeriodItem
    {
        public BillingPlanInstallmentPeriodItem(DocumentAccount account, decimal value, string description)
        {
            Account = account;
            Value = value;
            Description = description;
        }

        public DocumentAccount Account { get; }
        public decimal Value { get; }
        public string Description { get; }
    }

    /// <summary>The buffer document record that an installment was billed into, or none.</summary>
    public sealed class InstallmentPeriodBillingDocument
    {
        private InstallmentPeriodBillingDocument(int documentId, int recordId, short yearId, bool isEmpty)
        {
            DocumentId = documentId;
            DocumentRecordId = recordId;
            DocumentYearId = yearId;
            IsEmpty = isEmpty;
        }

        public int DocumentId { get; }
        public int DocumentRecordId { get; }
        public short DocumentYearId { get; }
        internal bool IsEmpty { get; }

        public static InstallmentPeriodBillingDocument OfValues(int documentId, int recordId, short yearId) =>
            new InstallmentPeriodBillingDocument(documentId, recordId, yearId, false);

        public static InstallmentPeriodBillingDocument CreateEmpty() => new InstallmentPeriodBillingDocument(0, 0, 0, true);
    }

    /// <summary>One installment: its month, the items it posts and its extra postings.</summary>
    public sealed class BillingPlanInstallmentPeriod
    {
        public DateTime MonthAndYear { get; private set; }
        public IReadOnlyList<BillingPlanInstallmentPeriodItem> BillingPlanInstallmentPeriodItems { get; private set; }
        public InstallmentPeriodBillingDocument InstallmentPeriodBillingDocument { get; private set; }
        public IReadOnlyList<BillingPlanInstallmentPeriodAdditionalItem> AutomaticAdditionalAccounts { get; private set; }
        public IReadOnlyList<BillingPlanInstallmentPeriodAdditionalItem> OnDemandAdditionalAccounts { get; private set; }
        public bool IsBilled => !InstallmentPeriodBillingDocument.IsEmpty;

        public static BillingPlanInstallmentPeriod RestoreFrom(DateTime monthAndYear, IEnumerable<BillingPlanInstallmentPeriodItem> items,
            InstallmentPeriodBillingDocument billingDocument, IEnumerable<BillingPlanInstallmentPeriodAdditionalItem> automaticAdditionalAccounts,
            IEnumerable<BillingPlanInstallmentPeriodAdditionalItem> onDemandAdditionalAccounts) =>
            new BillingPlanInstallmentPeriod
            {
                MonthAndYear = monthAndYear,
                BillingPlanInstallmentPeriodItems = items.ToList(),
                InstallmentPeriodBillingDocument = billingDocument,
                AutomaticAdditionalAccounts = automaticAdditionalAccounts.ToList(),
                OnDemandAdditionalAccounts = onDemandAdditionalAccounts.ToList()
            };
    }

    /// <summary>A correction of the plan's cost by another record; the snapshot is what the editor lists.</summary>
    public sealed class BillingPlanCorrectionDocument
    {
        public struct BillingPlanCorrectionDocumentSnapshot
        {
            public int ParentDocumentId { get; set; }
            public int RecordId { get; set; }
            public decimal Value { get; set; }
        }

        private BillingPlanCorrectionDocument(BillingPlanCorrectionDocumentSnapshot snapshot)
        {
            ParentDocumentId = snapshot.ParentDocumentId;
            DocumentRecordId = snapshot.RecordId;
            Value = snapshot.Value;
        }

        public int ParentDocumentId { get; }
        public int DocumentRecordId { get; }
        public decimal Value { get; }

        public BillingPlanCorrectionDocumentSnapshot GetSnapshot() =>
            new BillingPlanCorrectionDocumentSnapshot { ParentDocumentId = ParentDocumentId, RecordId = DocumentRecordId, Value = Value };

        public static BillingPlanCorrectionDocument RestoreFromSnapshot(BillingPlanCorrectionDocumentSnapshot snapshot) =>
            new BillingPlanCorrectionDocument(snapshot);
    }

    /// <summary>A plan that splits a cost into monthly installments.</summary>
    public sealed class BillingPlan
    {
        public sealed class SimpleBillingPlanSnapshot
        {
            public BillingPlanCreationDocument BillingPlanCreationDocument { get; set; }
        }

        public sealed class BillingPlanSnapshot
        {
            public BillingPlanCreationDocument CreationDocument { get; set; }
            public DateTime FirstInstallmentMonth { get; set; }
            public int InstallmentsAmount { get; set; }
            public int InstallmentFrequency { get; set; }
            public string ContentOfBillingRequests { get; set; }
            public BillingPlanRounding Rounding { get; set; }
        }

        private BillingPlanCreationDocument creationDocument;
        private int installmentsAmount;
        private DateTime firstInstallmentMonth;
        private int installmentFrequency;
        private string contentOfBillingRequests;
        private BillingPlanRounding rounding;
        private List<BillingPlanInstallmentPeriod> periods = new List<BillingPlanInstallmentPeriod>();
        private List<BillingPlanCorrectionDocument> corrections = new List<BillingPlanCorrectionDocument>();

        public static BillingPlan New(BillingPlanCreationDocument creationDocument) =>
            new BillingPlan
            {
                creationDocument = creationDocument,
                BillingPlanId = creationDocument.DocumentId == 0
                    ? BillingPlanId.ForBillingPlanWithEmptyCreationDocumentOfValueId(Guid.NewGuid())
                    : BillingPlanId.ForBillingPlanWithCreationDocumentOfValue(creationDocument.DocumentId, creationDocument.RecordId, creationDocument.DocumentYearId)
            };

        public BillingPlanId BillingPlanId { get; private set; }
        public bool IsPersisted { get; internal set; }
        public Money BillingPlanCost => creationDocument.Cost;
        public DocumentSide BillingPlanCreationDocumentSide => creationDocument.Side;
        public DocumentAccount BillingPlanCreationAccountNumber => creationDocument.Account;
        public InstallmentAccountType? InstallmentAccountType => BillingPlanInstallmentAccounts?.InstallmentAccountType;
        public BillingPlanInstallmentAccounts BillingPlanInstallmentAccounts { get; private set; }
        public IReadOnlyList<BillingPlanInstallmentPeriodAdditionalItem> BillingPlanInstallmentAdditionalAutomaticAccounts { get; private set; } = new List<BillingPlanInstallmentPeriodAdditionalItem>();
        public IReadOnlyList<BillingPlanInstallmentPeriodAdditionalItem> BillingPlanInstallmentAdditionalOnDemenadAccounts { get; private set; } = new List<BillingPlanInstallmentPeriodAdditionalItem>();
        public IReadOnlyList<BillingPlanInstallmentPeriod> BillingPlanInstallmentPeriods => periods;
        public IReadOnlyList<BillingPlanCorrectionDocument> BillingPlanCorrectionDocuments => corrections;
        public bool HasCorrectionDocuments => corrections.Any();
        public decimal BillingPlanCorrectionCost => corrections.Sum(x => x.Value);

        public void Initialize(int installmentsAmount, DateTime firstInstallmentMonth, int installmentFrequency, string contentOfBillingRequests,
            BillingPlanRounding rounding, BillingPlanInstallmentAccounts installmentAccounts,
            List<BillingPlanInstallmentPeriodAdditionalItem> automaticAccounts, List<BillingPlanInstallmentPeriodAdditionalItem> onDemandAccounts,
            bool automaticAccountingAllowed)
        {
            this.installmentsAmount = installmentsAmount;
            this.firstInstallmentMonth = firstInstallmentMonth;
            this.installmentFrequency = installmentFrequency;
            this.contentOfBillingRequests = contentOfBillingRequests;
            this.rounding = rounding;
            BillingPlanInstallmentAccounts = installmentAccounts;
            BillingPlanInstallmentAdditionalAutomaticAccounts = automaticAccountingAllowed ? automaticAccounts : new List<BillingPlanInstallmentPeriodAdditionalItem>();
            BillingPlanInstallmentAdditionalOnDemenadAccounts = onDemandAccounts;
        }

        /// <summary>
        /// One period per installment, every rate months from the first month. Each is the cost over
        /// their number, rounded to grosze, and the installment that the rounding names takes what
        /// is left; its items follow the split and its extra postings scale with its value.
        /// </summary>
        public void CalculateInitialInstalmentsPeriods()
        {
            var cost = BillingPlanCost.Amount;
            var installment = Math.Round(cost / installmentsAmount, 2);
            var roundedIndex = rounding == BillingPlanRounding.LastInstallment ? installmentsAmount - 1 : 0;
            var firstMonth = new DateTime(firstInstallmentMonth.Year, firstInstallmentMonth.Month, 1);
            var splitValue = BillingPlanInstallmentAccounts.Sum(x => x.Value);

            periods = Enumerable.Range(0, installmentsAmount).Select(i =>
            {
                var value = i == roundedIndex ? cost - installment * (installmentsAmount - 1) : installment;
                return BillingPlanInstallmentPeriod.RestoreFrom(firstMonth.AddMonths(i * installmentFrequency),
                    SplitOverAccounts(value, splitValue), InstallmentPeriodBillingDocument.CreateEmpty(),
                    Scale(BillingPlanInstallmentAdditionalAutomaticAccounts, value / splitValue),
                    Scale(BillingPlanInstallmentAdditionalOnDemenadAccounts, value / splitValue));
            }).ToList();
        }

        private List<BillingPlanInstallmentPeriodItem> SplitOverAccounts(decimal value, decimal splitValue)
        {
            var accounts = BillingPlanInstallmentAccounts.ToList();
            var items = new List<BillingPlanInstallmentPeriodItem>();
            var left = value;
            for (var i = 0; i < accounts.Count; i++)
            {
                var itemValue = i == accounts.Count - 1 ? left : Math.Round(value * accounts[i].Value / splitValue, 2);
                left -= itemValue;
                items.Add(new BillingPlanInstallmentPeriodItem(new DocumentAccount(accounts[i].AccountNumber), itemValue, contentOfBillingRequests));
            }
            return items;
        }

        /// <summary>
        /// Each posting scaled and rounded to grosze; both sides of the group add up to its debit
        /// total scaled and rounded once, the first posting taking what rounding left on each side.
        /// </summary>
        private static IEnumerable<BillingPlanInstallmentPeriodAdditionalItem> Scale(IReadOnlyList<BillingPlanInstallmentPeriodAdditionalItem> items, decimal factor)
        {
            var scaled = items.Select(x => (Due: Math.Round(x.DueCost * factor, 2), Have: Math.Round(x.HaveCost * factor, 2))).ToList();
            var total = Math.Round(items.Sum(x => x.DueCost) * factor, 2);
            return items.Select((x, i) => new BillingPlanInstallmentPeriodAdditionalItem(
                scaled[i].Due + (i == 0 ? total - scaled.Sum(y => y.Due) : 0), x.DueAccount,
                scaled[i].Have + (i == 0 ? total - scaled.Sum(y => y.Have) : 0), x.HavAccount, x.DivisionSide)).ToList();
        }

        public void UpdateInstallmentPeriods(IEnumerable<BillingPlanInstallmentPeriod> installmentPeriods)
        {
            periods = installmentPeriods.ToList();
        }

        public BillingPlanSnapshot GetSnapshot() =>
            new BillingPlanSnapshot
            {
                CreationDocument = creationDocument,
                FirstInstallmentMonth = firstInstallmentMonth,
                InstallmentsAmount = installmentsAmount,
                InstallmentFrequency = installmentFrequency,
                ContentOfBillingRequests = contentOfBillingRequests,
                Rounding = rounding
            };

        public SimpleBillingPlanSnapshot GetSimpleSnapshot() => new SimpleBillingPlanSnapshot { BillingPlanCreationDocument = creationDocument };

        /// <summary>
        /// Adds the correction as given; including the parent document, the returned snapshot
        /// stands for that whole document (no record).
        /// </summary>
        public BillingPlanCorrectionDocument.BillingPlanCorrectionDocumentSnapshot AddAndSetValueOfCorrectionDocument(BillingPlanCorrectionDocument correctionDocument, bool includingParentDocument)
        {
            corrections.Add(correctionDocument);
            var snapshot = correctionDocument.GetSnapshot();
            if (includingParentDocument)
                snapshot.RecordId = 0;
            return snapshot;
        }

        public void RemoveCorrectionDocument(int parentDocumentId) => corrections.RemoveAll(x => x.ParentDocumentId == parentDocumentId);

        public void ClearCorrectionDocuments() => corrections.Clear();

        /// <summary>A persisted copy, as a store hands out: its lists are its own.</summary>
        internal BillingPlan Copy()
        {
            var copy = (BillingPlan)MemberwiseClone();
            copy.periods = periods.ToList();
            copy.corrections = corrections.ToList();
            copy.IsPersisted = true;
            return copy;
        }
    }
}

// Stand-in for the host program's accounting API (Sage.PL.FK.Api.*): the date provider, the
// repositories, the entities and DTOs that they carry, and the small helpers that the module
// calls. Only the members that the module calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace Sage.PL.FK.Api.Interfaces
{
    public interface IDateProvider
    {
        short GetCurrentYearId();
        int GetCurrentYear();
        DateTime GetCurrentPostingDate();
    }
}

namespace Sage.PL.FK.Api.Interfaces.Enums
{
    public enum BillBillingPlanResult
    {
        Sucessfull,
        DocumentNotFound,
        DocumentAlreadyExist
    }
}

namespace Sage.PL.FK.Api.Interfaces.Models
{
    /// <summary>An account number that may have been found invalid; compares by number.</summary>
    public class AccountIdentifier : IEqualityComparer<AccountIdentifier>
    {
        public static readonly AccountIdentifier Empty = new AccountIdentifier(string.Empty);

        public AccountIdentifier(string number)
        {
            Number = number;
        }

        public string Number { get; }

        public bool IsValid { get; private set; } = true;

        public AccountIdentifier Invalidate() => new AccountIdentifier(Number) { IsValid = false };

        public bool IsSameAs(AccountIdentifier other) => other != null && other.Number == Number && other.IsValid == IsValid;

        public bool Equals(AccountIdentifier x, AccountIdentifier y) => x?.Number == y?.Number;

        public int GetHashCode(AccountIdentifier obj) => obj?.Number?.GetHashCode() ?? 0;
    }

    public static class AccountNumberExtensions
    {
        /// <summary>True for a cost account: a number that starts with 4 and two digits.</summary>
        public static bool Is4xxAcount(this string number) => Regex.IsMatch(number ?? string.Empty, @"^4\d{2}");
    }
}

namespace Sage.PL.FK.Api.BusinessLayer.Extensions
{
    public static class ValueExtensions
    {
        public static bool IsGuid(this string value) => Guid.TryParse(value, out _);

        public static string GetDateAsString(this DateTime? date) => date?.ToString("yyyy-MM-dd") ?? string.Empty;
    }
}

namespace Sage.PL.FK.Api.BusinessLayer.DTO
{
    public class DocumentDTO
    {
        public int Id { get; set; }
        public short YearId { get; set; }
        public string Shortcut { get; set; }
        public int Number { get; set; }
        public string Name { get; set; }
        public DateTime? DocumentDate { get; set; }
    }

    public class DocumentDefinitionDTO
    {
        public string DocumentShortcut { get; set; }
        public string Name { get; set; }
    }
}

namespace Sage.PL.FK.Api.BusinessLayer.Entities
{
    /// <summary>Window settings kept as XML in a layout setting.</summary>
    public class WindowSettings
    {
        public bool? Allow { get; set; }

        public string ToXml()
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(WindowSettings)).Serialize(writer, this);
                return writer.ToString();
            }
        }

        public static WindowSettings GetInstanceFromXml(string xml)
        {
            using (var reader = new StringReader(xml))
                return (WindowSettings)new XmlSerializer(typeof(WindowSettings)).Deserialize(reader);
        }
    }
}

namespace Sage.PL.FK.Api.BusinessLayer.Entities.RMK
{
    /// <summary>An account of the year and whether it may create plans; Account "0" marks a dictionary account.</summary>
    public class RMK_BillingPlanAccount
    {
        public int Id { get; set; }
        public string Account { get; set; }
        public string FullAccountName { get; set; }
        public string Shortcut { get; set; }
        public bool CanCreate { get; set; }
        public bool IsCreating { get; set; }
    }

    /// <summary>A row of the creation view: an account (no DocumentId) or a document's record on it.</summary>
    public class DocumentRecord
    {
        public int Id { get; set; }
        public int? DocumentId { get; set; }
        public int? RecordId { get; set; }
        public string AccountFullNumber { get; set; }
        public string ParentAccountNumber { get; set; }
        public string Description { get; set; }
        public decimal? Amount { get; set; }

        public bool IsCreationDocument() => DocumentId.HasValue;
    }

    /// <summary>One month's installment in a preview row.</summary>
    public class BillingPlanInstallmentCell
    {
        public decimal Cost { get; set; }
        public bool IsBilled { get; set; }
    }

    /// <summary>A preview row: a plan, or an account's totals; cells are named "Wn yyyy-MM" or "Ma yyyy-MM".</summary>
    public class BillingPlanRecord
    {
        public string Id { get; set; }
        public int? DocumentId { get; set; }
        public int? RecordId { get; set; }
        public short? DocumentYearId { get; set; }
        public bool? IsConfirmed { get; set; }
        public string AccountFullNumber { get; set; }
        public Dictionary<string, BillingPlanInstallmentCell> Cells { get; } = new Dictionary<string, BillingPlanInstallmentCell>();

        public BillingPlanInstallmentCell this[string fieldName] => Cells.TryGetValue(fieldName, out var cell) ? cell : null;
    }
}

namespace Sage.PL.FK.Api.Interfaces.Repositories
{
    using Sage.PL.FK.Api.BusinessLayer.DTO;
    using Sage.PL.FK.Api.BusinessLayer.Entities.RMK;
    using Sage.PL.FK.Api.Interfaces.Models;

    public interface IPeriodRepository
    {
        IEnumerable<DateTime> ReadMonthPeriodsForFinancialYear(short yearId);
        IEnumerable<DateTime> ReadFinancialPeriods(short yearId);
        bool IsCostSchemaForAutomaticAccountsInCurrentYear();
    }

    public interface IDocumentRepository
    {
        DocumentDTO ReadDocumentByIdAndYearId(short yearId, int documentId);
    }

    public interface IDocumentDefinitionRepository
    {
        IEnumerable<DocumentDefinitionDTO> ReadActiveSimpleDocumentDefinitions(short yearId);
    }

    public interface IBillingPlanAccountsRepository
    {
        bool CheckIfAccountExists(AccountIdentifier account, short yearId);
        bool CheckIfAccountExists(IEnumerable<AccountIdentifier> accounts, short yearId);
        int ReadNumberOfRmkCreationAccountsForYear(short yearId);
        void CopyCreationAccountsFromPreviousYear(short yearId, short previousYearId);
        IEnumerable<RMK_BillingPlanAccount> ReadAllForYearId(short yearId);
        void Update(IEnumerable<RMK_BillingPlanAccount> accounts);
    }
}

namespace Sage.PL.FK.Api.Interfaces.Repositories.BillingPlanDal
{
    using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
    using Sage.PL.FK.Api.BusinessLayer.DTO;
    using Sage.PL.FK.Api.BusinessLayer.Entities.RMK;
    using Sage.PL.FK.Api.Interfaces.Enums;

    public interface IBillingPlanRepository
    {
        BillingPlan Read(BillingPlanId billingPlanId);
        void Create(BillingPlan billingPlan);
        void UpdateBillingPlan(BillingPlan billingPlan);
        void Confirm(IEnumerable<BillingPlanId> billingPlanIds);
        void Unlock(IEnumerable<BillingPlanId> billingPlanIds);
        bool CanDeleteBillingPlan(BillingPlanId billingPlanId);
        void Delete(BillingPlanId billingPlanId);
        (bool areDimensions, bool areRequiredDimensionsSet) ReadDimensionsStatus(BillingPlanId billingPlanId);
    }

    public interface IBillBillingPlanRepository
    {
        BillBillingPlanResult BillInstallmentPeriod(List<BillingPlanId> billingPlanIds, DateTime installmentPeriod, string billingName, DocumentDefinitionDTO documentType);
    }

    public interface IBillingPlanCreationRecordsRepository
    {
        IEnumerable<DocumentRecord> ReadAllForYear(short yearId);
        IEnumerable<DocumentRecord> ReadAllWithAcountsForYear(short yearId, bool showAllAccounts);
        bool CanShowAllAccounts(short yearId);
        IEnumerable<DocumentRecord> ReadCorrectionRecordsFor(IEnumerable<int> documentPosition, int recordId, short yearId);
    }

    public interface IBillingPlanPreviewRecordsRepository
    {
        IEnumerable<BillingPlanRecord> ReadAllFor(IEnumerable<DateTime> months);
    }
}

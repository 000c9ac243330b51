// Stand-in for the host program's database: the in-memory data of one company, which a test or
// the example fills and the stand-in services read and change.
using System;
using System.Collections.Generic;
using System.Linq;
using Sage.PL.Common.Interfaces.Entities;
using Sage.PL.Company.Interfaces.DTO;
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
using Sage.PL.FK.Api.BusinessLayer.DTO;
using Sage.PL.FK.Api.BusinessLayer.Entities.RMK;
using Sage.PL.Users.Interfaces.Services;

namespace Sage.PL.Host
{
    /// <summary>A financial year: its id (the first year is 0), its calendar year, its months and document types.</summary>
    public class FinancialYear
    {
        public short Id { get; set; }
        public int Year { get; set; }
        public bool HasCostSchemaForAutomaticAccounts { get; set; }
        public List<DocumentDefinitionDTO> DocumentTypes { get; } = new List<DocumentDefinitionDTO>();
        public IEnumerable<DateTime> Months => Enumerable.Range(1, 12).Select(m => new DateTime(Year, m, 1));
    }

    /// <summary>A record of a document: an amount posted on an account.</summary>
    public class DocumentEntry
    {
        public int RecordId { get; set; }
        public int DocumentId { get; set; }
        public short YearId { get; set; }
        public string AccountNumber { get; set; }
        public decimal Amount { get; set; }
        public string Description { get; set; }
    }

    public class StoredPlan
    {
        public BillingPlan Plan { get; set; }
        public bool IsConfirmed { get; set; }
    }

    /// <summary>A buffer document that installments were billed into; its records are the plans, in order.</summary>
    public class BillingDocument
    {
        public int Id { get; set; }
        public short YearId { get; set; }
        public string Name { get; set; }
        public string DocumentShortcut { get; set; }
        public DateTime Month { get; set; }
        public List<BillingPlanId> Records { get; } = new List<BillingPlanId>();
    }

    public class HistoryEntry
    {
        public string Login { get; set; }
        public string OperationType { get; set; }
        public string OperationSubType { get; set; }
        public string Description { get; set; }
        public int Year { get; set; }
    }

    public class StoredLayoutSetting
    {
        public CommonUserSetting Setting { get; set; }
        public short YearId { get; set; }
    }

    public class HostData
    {
        public List<FinancialYear> Years { get; } = new List<FinancialYear>();
        public short CurrentYearId { get; set; }
        public DateTime PostingDate { get; set; }
        /// <summary>The chart of accounts of each year, with whether each account may create plans.</summary>
        public Dictionary<short, List<RMK_BillingPlanAccount>> Accounts { get; } = new Dictionary<short, List<RMK_BillingPlanAccount>>();
        public List<DocumentDTO> Documents { get; } = new List<DocumentDTO>();
        public List<DocumentEntry> Records { get; } = new List<DocumentEntry>();
        public CompanyDataDTO Company { get; set; }
        public User CurrentUser { get; set; }
        public bool DimensioningPermission { get; set; }
        public Dictionary<(int UserId, string Key, short YearId), string> Settings { get; } = new Dictionary<(int, string, short), string>();
        public List<StoredLayoutSetting> LayoutSettings { get; } = new List<StoredLayoutSetting>();
        public Dictionary<BillingPlanId, StoredPlan> Plans { get; } = new Dictionary<BillingPlanId, StoredPlan>();
        public Dictionary<BillingPlanId, (bool areDimensions, bool areRequiredDimensionsSet)> DimensionStatuses { get; } =
            new Dictionary<BillingPlanId, (bool, bool)>();
        public List<BillingDocument> BillingDocuments { get; } = new List<BillingDocument>();
        public List<HistoryEntry> History { get; } = new List<HistoryEntry>();

        public FinancialYear CurrentYear => Years.Single(x => x.Id == CurrentYearId);

        public List<RMK_BillingPlanAccount> AccountsOf(short yearId) =>
            Accounts.TryGetValue(yearId, out var accounts) ? accounts : new List<RMK_BillingPlanAccount>();
    }
}

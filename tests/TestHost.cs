/*
 * Sets up host data and offers the helpers the tests use to work with it. Create fills a HostData,
 * lets the caller change it, and only then wraps it in a StandInHost, so changes are visible from
 * the start. CreatePlan goes through the new plan view as a user would, using CreationDocument to
 * turn a record into the document that view takes, and returns the id of the applied plan.
 * WaitUntil lets tests await work the host starts on its own, such as a reload after an event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Sage.PL.Company.Interfaces.DTO;
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
using Sage.PL.FK.Api.BusinessLayer.DTO;
using Sage.PL.FK.Api.BusinessLayer.Entities.RMK;
using Sage.PL.FK.Api.Interfaces.Models;
using Sage.PL.Host;
using Sage.PL.RMK.ApplicationLayer.ViewModels;
using Sage.PL.Users.Interfaces.Services;

namespace Sage.PL.RMK.Tests
{
    /// <summary>
    /// Builds the stand-in host over one company: year 0 (2026, with the cost schema), the RMK
    /// account 640 that may create plans, cost accounts 401 and 402, a dictionary account, and
    /// three records on 640: two documents (1200.00 and 600.00) and a correction (-120.00).
    /// </summary>
    public static class TestHost
    {
        public static StandInHost Create(Action<HostData> change = null)
        {
            // Posting date, company, user and dimensioning permission are fixed here; the tests
            // read the June posting date and the company fields back through the views.
            var data = new HostData
            {
                CurrentYearId = 0,
                PostingDate = new DateTime(2026, 6, 30),
                Company = new CompanyDataDTO
                {
                    Name = "Firma",
                    Nip = "1234567890",
                    Address = new Address { Street = "Polna", HouseNo = "5", PostCode = "00-950", City = "Kraków" }
                },
                CurrentUser = new User { Id = 1, Login = "FIRMA\\anna" },
                DimensioningPermission = true
            };
            var year = new FinancialYear { Id = 0, Year = 2026, HasCostSchemaForAutomaticAccounts = true };
            // The billing view lists document types in this order and preselects the first, DP.
            year.DocumentTypes.Add(new DocumentDefinitionDTO { DocumentShortcut = "DP", Name = "Dowód księgowy" });
            year.DocumentTypes.Add(new DocumentDefinitionDTO { DocumentShortcut = "PK", Name = "Polecenie księgowania" });
            data.Years.Add(year);
            // Accounts are keyed by year id 0; 640 is the only one allowed to create plans.
            data.Accounts[0] = new List<RMK_BillingPlanAccount>
            {
                new RMK_BillingPlanAccount { Id = 1, Account = "640", FullAccountName = "640", Shortcut = "RMK czynne", CanCreate = true },
                new RMK_BillingPlanAccount { Id = 2, Account = "401", FullAccountName = "401", Shortcut = "Materiały" },
                new RMK_BillingPlanAccount { Id = 3, Account = "402", FullAccountName = "402", Shortcut = "Usługi obce" },
                new RMK_BillingPlanAccount { Id = 4, Account = "0", FullAccountName = "201-2", Shortcut = "Dostawcy" },
                new RMK_BillingPlanAccount { Id = 5, Account = "550", FullAccountName = "550", Shortcut = "Koszty zarządu" }
            };
            // Record dates come from these documents: 15 January, 2 March and 10 February.
            data.Documents.Add(new DocumentDTO { Id = 1, YearId = 0, Shortcut = "FZ", Number = 1, Name = "FZ 1/2026", DocumentDate = new DateTime(2026, 1, 15) });
            data.Documents.Add(new DocumentDTO { Id = 2, YearId = 0, Shortcut = "FZ", Number = 2, Name = "FZ 2/2026", DocumentDate = new DateTime(2026, 3, 2) });
            data.Documents.Add(new DocumentDTO { Id = 3, YearId = 0, Shortcut = "FK", Number = 1, Name = "FK 1/2026", DocumentDate = new DateTime(2026, 2, 10) });
            data.Records.Add(new DocumentEntry { RecordId = 11, DocumentId = 1, YearId = 0, AccountNumber = "640", Amount = 1200m, Description = "Ubezpieczenie" });
            data.Records.Add(new DocumentEntry { RecordId = 12, DocumentId = 2, YearId = 0, AccountNumber = "640", Amount = 600m, Description = "Prenumerata" });
            data.Records.Add(new DocumentEntry { RecordId = 13, DocumentId = 3, YearId = 0, AccountNumber = "640", Amount = -120m, Description = "Korekta" });
            // Runs last, so the caller can add to or replace any default above.
            change?.Invoke(data);
            return new StandInHost(data);
        }

        public static T Resolve<T>(this StandInHost host) => host.Container.Resolve<T>();

        /// <summary>The creation document of a record, as the creation view hands it to the new plan view.</summary>
        public static BillingPlanCreationDocument CreationDocument(this StandInHost host, int recordId)
        {
            // Single throws if the record or its document is missing or duplicated, which stops a
            // test early on bad ids.
            var entry = host.Data.Records.Single(x => x.RecordId == recordId);
            var document = host.Data.Documents.Single(x => x.Id == entry.DocumentId);
            // The record's amount in PLN, on the Due side, dated with its document's date and
            // described as the record.
            return BillingPlanCreationDocument.New(document.Id, entry.RecordId, entry.YearId, new Money(entry.Amount, Currency.PLN),
                new DocumentSide(DocumentSideEnum.Due), new DocumentAccount(entry.AccountNumber), document.DocumentDate, entry.Description, false);
        }

        /// <summary>Creates a plan through the new plan view: 12 monthly installments on one account.</summary>
        public static BillingPlanId CreatePlan(this StandInHost host, int recordId, string account = "401", BillingPlanCreationDocument document = null)
        {
            // Each call resolves a new view, so plans never share view state.
            var view = host.Resolve<NewPlanMasterViewModel>();
            // A given document replaces the record lookup, while recordId is still passed, as the
            // opening-balance plan does with 0.
            view.SetCreationDocument(document ?? host.CreationDocument(recordId), recordId);
            view.InitializeInstallmentsCreationComponentViewModel();
            // The installments component exists only after the call above; the account, 401 unless
            // given, is set on its first account row before the plan is initialized and applied.
            view.InstallmentsCreationComponentViewModel.BillingPlanInstallmentAccounts[0].Account = new AccountIdentifier(account);
            view.InitializeBillingPlan();
            view.ApplyCommand.Execute();
            return view.BillingPlan.BillingPlanId;
        }

        public static async Task WaitUntil(Func<bool> condition)
        {
            // Up to 500 checks, 10 ms apart, about five seconds in all.
            for (var i = 0; i < 500 && !condition(); i++)
                await Task.Delay(10);
            // Checking once more after the loop lets a condition that became true during the last
            // delay pass.
            if (!condition())
                throw new TimeoutException();
        }
    }
}

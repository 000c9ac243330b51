// The host's part: builds the stand-in host with a small data set, opens the module's master view
// and shows its creation view and its preview.
using System;
using System.Linq;
using System.Threading.Tasks;
using Prism.Events;
using Sage.PL.Company.Interfaces.DTO;
using Sage.PL.FK.Api.BusinessLayer.DTO;
using Sage.PL.FK.Api.BusinessLayer.Entities.RMK;
using Sage.PL.Host;
using Sage.PL.RMK.ApplicationLayer.Events;
using Sage.PL.RMK.ApplicationLayer.ViewModels;
using Sage.PL.Users.Interfaces.Services;

// Builds one financial year (id 0) of host data, hands it to StandInHost and takes the master view
// model and the event aggregator from its container. It then publishes ComponentChangedEvent
// twice, first for Creation and then for Preview. After each publish it polls the matching
// component view model until loading ends and prints what it holds. The order matters: each
// wait-and-print block reads only the component that the event before it switched to.
var data = new HostData
{
    CurrentYearId = 0,
    PostingDate = new DateTime(2026, 12, 31),
    Company = new CompanyDataDTO
    {
        Name = "Przykładowa Sp. z o.o.",
        Nip = "5250000000",
        Address = new Address { Street = "Prosta", HouseNo = "1", PostCode = "00-001", City = "Warszawa" }
    },
    CurrentUser = new User { Id = 1, Login = "FIRMA\\anna" }
};
// Id 0 has to match CurrentYearId and the YearId of every document and record below, so that all
// of them belong to this one year.
var year = new FinancialYear { Id = 0, Year = 2026 };
year.DocumentTypes.Add(new DocumentDefinitionDTO { DocumentShortcut = "DP", Name = "Dowód księgowy" });
data.Years.Add(year);
// The account list is keyed by the year id 0. Only 640 is marked CanCreate, and both records below
// post to 640.
data.Accounts[0] = new()
{
    new RMK_BillingPlanAccount { Id = 1, Account = "640", FullAccountName = "640", Shortcut = "Rozliczenia międzyokresowe kosztów", CanCreate = true },
    new RMK_BillingPlanAccount { Id = 2, Account = "401", FullAccountName = "401", Shortcut = "Zużycie materiałów" },
    new RMK_BillingPlanAccount { Id = 3, Account = "202", FullAccountName = "202", Shortcut = "Rozrachunki z dostawcami" }
};
data.Documents.Add(new DocumentDTO { Id = 1, YearId = 0, Shortcut = "FZ", Number = 1, Name = "FZ 1/2026", DocumentDate = new DateTime(2026, 1, 15) });
data.Documents.Add(new DocumentDTO { Id = 2, YearId = 0, Shortcut = "FZ", Number = 2, Name = "FZ 2/2026", DocumentDate = new DateTime(2026, 3, 2) });
// DocumentId links each record to the document with that Id: record 1 (1200) to FZ 1/2026 and
// record 2 (600) to FZ 2/2026.
data.Records.Add(new DocumentEntry { RecordId = 1, DocumentId = 1, YearId = 0, AccountNumber = "640", Amount = 1200m, Description = "Ubezpieczenie floty" });
data.Records.Add(new DocumentEntry { RecordId = 2, DocumentId = 2, YearId = 0, AccountNumber = "640", Amount = 600m, Description = "Prenumerata" });

var host = new StandInHost(data);
var master = host.Container.Resolve<RmkMasterViewModel>();
var events = host.Container.Resolve<IEventAggregator>();

events.GetEvent<ComponentChangedEvent>().Publish(RmkViewComponentType.Creation);
// The loop ends only when Accounts is non-null and IsLoading is false. While Accounts is still
// null it keeps waiting even if IsLoading has not yet turned true.
while (master.RmkPlanCreationComponentViewModel.Accounts == null || master.RmkPlanCreationComponentViewModel.IsLoading)
    await Task.Delay(10);
Console.WriteLine($"Widok: {master.CurrentPlanComponent}");
// A row is either a record of a creation document, printed with its ids and amount, or an account
// line. The "0.00" format uses the current culture, so 1200m prints as 1200.00 or 1200,00.
foreach (var record in master.RmkPlanCreationComponentViewModel.Accounts)
    Console.WriteLine(record.IsCreationDocument()
        ? $"  dokument {record.DocumentId}, zapis {record.RecordId}: {record.Description} {record.Amount:0.00}"
        : $"konto {record.AccountFullNumber} {record.Description}");

events.GetEvent<ComponentChangedEvent>().Publish(RmkViewComponentType.Preview);
while (master.RmkPlanPreviewComponentViewModel.IsLoading)
    await Task.Delay(10);
Console.WriteLine($"Widok: {master.CurrentPlanComponent}");
Console.WriteLine(master.RmkPlanPreviewComponentViewModel.PrintHeader);
// Only the first four column labels are printed, followed by a literal ", ...".
Console.WriteLine($"Kolumny: {string.Join(", ", master.RmkPlanPreviewComponentViewModel.GetAdditionalFieldsDefinitions().Take(4).Select(x => x.Label))}, ...");
Console.WriteLine($"Plany: {master.RmkPlanPreviewComponentViewModel.PlanDetails.Count}");

// Stand-in for the host program's application, user and company API (Sage.PL.App.*,
// Sage.PL.Users.*, Sage.PL.Company.*), written from the members that the module calls.
namespace Sage.PL.App.Interfaces.Commands
{
    /// <summary>A command that the host shows in a module's view.</summary>
    public interface ICommandPlugin<TModel>
    {
        string HeaderInfo { get; }
    }
}

namespace Sage.PL.Users.Interfaces.Services
{
    public class User
    {
        public int Id { get; set; }
        public string Login { get; set; }
    }

    public interface ILoginService
    {
        User CurrentUser { get; }
    }

    public interface IUserOperationsHistoryService
    {
        void AddNewRecord(string operatorLogin, string module, string operationType, string documentType, string documentNumber,
            string contractor, string objectName, string operationSubType, string description, string app, int companyId,
            int year, string additionalInfo, int? objectId);
    }
}

namespace Sage.PL.Company.Interfaces.DTO
{
    public class Address
    {
        public string Street { get; set; }
        public string HouseNo { get; set; }
        public string PostCode { get; set; }
        public string City { get; set; }
    }

    public class CompanyDataDTO
    {
        public string Name { get; set; }
        public string Nip { get; set; }
        public Address Address { get; set; }
    }
}

namespace Sage.PL.Company.Interfaces.Services
{
    using Sage.PL.Company.Interfaces.DTO;

    public interface ICompanyDataService
    {
        CompanyDataDTO GetCompanyData();
    }
}

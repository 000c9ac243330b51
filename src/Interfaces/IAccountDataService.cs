/*
 * Declares account data operations: reading document records for creation, reading and writing
 * back account position view models, and a setup step that runs only when needed.
 */
using System.Collections.Generic;
using Sage.PL.FK.Api.BusinessLayer.Entities.RMK;
using Sage.PL.RMK.ApplicationLayer.Utils;
using Sage.PL.RMK.ApplicationLayer.ViewModels;

namespace Sage.PL.RMK.ApplicationLayer.Interfaces
{
    public interface IAccountDataService
    {
        IEnumerable<DocumentRecord> GetAccountCreationData();
        IEnumerable<AccountPositionViewModel> GetAccountData();
        void Update(IEnumerable<AccountPositionViewModel> accounts);
        void SetUpAccountsIfNeeded();
    }
}

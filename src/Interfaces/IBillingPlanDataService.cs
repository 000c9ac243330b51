/*
 * Declares read access to billing plan detail records and to the definitions of additional fields
 * for those records.
 */
using System.Collections.Generic;
using Sage.PL.FK.Api.BusinessLayer.Entities.RMK;
using Sage.PL.FK.Api.BusinessLayer.DTO;
using Sage.PL.RMK.ApplicationLayer.DTOs;

namespace Sage.PL.RMK.ApplicationLayer.Interfaces
{
    public interface IBillingPlanDataService
    {
       IEnumerable<BillingPlanRecord> GetPlanDetailsData();

       IEnumerable<AdditionalFieldsDefinition> GetAdditionalFieldsDefinitions();
    }
}

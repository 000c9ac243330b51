/*
 * Totals the Cost of one named field across billing-plan records; null records, fields or costs
 * are skipped, and a null record list gives 0.
 */
using Sage.PL.FK.Api.BusinessLayer.Entities.RMK;
using System.Collections.Generic;
using System.Linq;

namespace Sage.PL.RMK.ApplicationLayer.Helpers
{
    public static class BillingInstallmentCostCalculationHelper
    {
        public static decimal SumCosts(IEnumerable<BillingPlanRecord> records, string fieldName)
        {
            return records?.Select(x => x?[fieldName ?? string.Empty]?.Cost).Sum() ?? 0;
        }
    }
}

/*
 * Declares an empty class that holds no state and has no behavior.
 */
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;

namespace Sage.PL.RMK.ApplicationLayer.Commands
{
    public class RmkCommandModel
    {
    }
}

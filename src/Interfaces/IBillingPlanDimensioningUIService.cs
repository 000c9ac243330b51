/*
 * Declares licence and permission checks and a dialog that takes billing plan ids and an optional
 * owner.
 */
using Sage.PL.FK.Api.BusinessLayer.BillingPlanDomainModel;
using Sage.PL.FK.Api.BusinessLayer.Entities.RMK;
using System.Collections.Generic;

namespace Sage.PL.RMK.ApplicationLayer.Interfaces
{
    public interface IBillingPlanDimensioningUIService
    {
        bool VerifyLicence();
        bool VerfiyPermision();

        void ShowDimensioningDialog(List<BillingPlanId> billingPlanIds, object owner = null);
    }
}

/*
 * Lists plan filters for billing; ShownAllPlans is zero, the default.
 */
namespace Sage.PL.RMK.ApplicationLayer.ViewModels
{
    public enum ShownBillingKind
    {
        ShownAllPlans,
        ShownConfirmedPlans,
        ShownNotConfirmedPlans
    }
}

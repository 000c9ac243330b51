/*
 * Names two plan components; Creation is zero and so is the default.
 */
namespace Sage.PL.RMK.ApplicationLayer.Enum
{
    public enum RmkPlanComponent
    {
        Creation,
        Preview
    }
}

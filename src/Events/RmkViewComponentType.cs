/*
 * Names two view component types; Creation is zero and so is the default.
 */
namespace Sage.PL.RMK.ApplicationLayer.Events
{
    public enum RmkViewComponentType
    {
        Creation,
        Preview
    }
}

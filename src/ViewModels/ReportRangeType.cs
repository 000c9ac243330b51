/*
 * Lists report ranges; All is zero and therefore the default.
 */
namespace Sage.PL.RMK.ApplicationLayer.ViewModels
{
    public enum ReportRangeType
    {
        All = 0,
        Selection
    }
}

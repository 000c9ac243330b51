/*
 * Lists report outputs; Excel is zero and therefore the default.
 */
namespace Sage.PL.RMK.ApplicationLayer.ViewModels
{
    public enum ReportOutputType
    {
        Excel = 0,
        Printer
    }
}

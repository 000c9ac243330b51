/*
 * Enumerates three field kinds; NoType is zero and so is the default value.
 */
namespace Sage.PL.RMK.ApplicationLayer.DTOs
{
    public enum FieldType
    {
        NoType = 0,
        Due = 1,
        Have = 2
    }
}

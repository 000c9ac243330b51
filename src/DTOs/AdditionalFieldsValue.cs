/*
 * Holds one named decimal value for an additional field.
 */
namespace Sage.PL.RMK.ApplicationLayer.DTOs
{
    public class AdditionalFieldsValue
    {
        public string Name { get; set; }
        public decimal Value { get; set; }

    }
}

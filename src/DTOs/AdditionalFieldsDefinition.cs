/*
 * Describes one additional column: its label, name, the month it covers and its field type.
 */
using System;

namespace Sage.PL.RMK.ApplicationLayer.DTOs
{
    public class AdditionalFieldsDefinition
    {
        public string Label { get; set; }
        public string Name { get; set; }
        public DateTime? Month { get; set; }
        public FieldType FieldType { get; set; }
    }
}

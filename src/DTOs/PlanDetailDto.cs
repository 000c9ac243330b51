/*
 * Data carrier for one plan detail line: optional parent id, account number, nullable amount and
 * correction text.
 */
namespace Sage.PL.RMK.ApplicationLayer.DTOs
{
    public class PlanDetailDto
    {
        public int Id { get; set; }
        public int? ParentId { get; set; }
        public string AccountNumber { get; set; }
        public decimal? Amount { get; set; }
        public string Correction { get; set; }
    }
}

/*
 * Data carrier for one account line: optional parent id, nullable amount and date, a side string
 * and a record description.
 */
using System;

namespace Sage.PL.RMK.ApplicationLayer.DTOs
{
    public class AccountCreationDto
    {
        public int Id { get; set; }
        public int? ParentId { get; set; }
        public string AccountNumber { get; set; }
        public decimal? Amount { get; set; }
        public string Side { get; set; }
        public DateTime? DocumentDate { get; set; }
        public string RecordDecription { get; set; }

    }
}

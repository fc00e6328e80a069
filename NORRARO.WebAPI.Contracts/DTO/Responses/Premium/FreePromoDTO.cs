/*
 * A time-limited free promotion with optional start and end dates, a description and a flag for
 * guest eligibility.
 */
using System;

namespace NORRARO.WebAPI.Contracts.DTO.Responses.Premium
{
    public class FreePromoDTO
    {
        public DateTime? DateStart { get; set; }
        public DateTime? DateEnd { get; set; }

        public string Description { get; set; }
        public bool IsValidForGuests { get; set; }
    }
}

using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Globalization;

namespace NORRARO.Database.Model.Entities
{
    public class BillingDataDTO
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string AddressLine1 { get; set; }
        public string AddressLine2 { get; set; }
        public string CountryCode { get; set; }
        [Required]
        public string City { get; set; }

        [Required]
        [DisplayName("Postal code")]
        public string PostalCode { get; set; }

        public string Country
        {
            get
            {
                try
                {
                    RegionInfo regionInfo = new RegionInfo(CountryCode);
                    return regionInfo.EnglishName;
                }
                catch (Exception)
                {
                    return CountryCode;
                }
            }
        }

        public bool IsValid()
        {
            bool r1, r2, r3, r4, r5;
            r1 = !String.IsNullOrWhiteSpace(FirstName) && !String.IsNullOrWhiteSpace(LastName);
            r2 = !String.IsNullOrWhiteSpace(AddressLine1);
            r3 = !String.IsNullOrWhiteSpace(PostalCode);
            r4 = !String.IsNullOrWhiteSpace(City);
            r5 = !String.IsNullOrWhiteSpace(CountryCode) && CountryCode.Length == 2;
            return r1 && r2 && r3 && r4 && r5;
        }

        public void Trim()
        {
            FirstName = FirstName?.Trim();
            LastName = LastName?.Trim();
            AddressLine1 = AddressLine1?.Trim();
            AddressLine2 = AddressLine2?.Trim();
            PostalCode = PostalCode?.Trim();
            City = City?.Trim();
        }
    }
}

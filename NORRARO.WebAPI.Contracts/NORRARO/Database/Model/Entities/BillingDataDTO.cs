/*
 * Billing address for a customer. City and PostalCode carry Required annotations for validation,
 * while IsValid checks more fields by hand. Country turns the two-letter code into an English
 * country name, and Trim normalizes the text fields.
 */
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

        /// <summary>
        /// Falls back to the raw code when RegionInfo rejects it, so an unknown or null code
        /// returns itself, and null stays null.
        /// </summary>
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
            bool hasName, hasAddress, hasPostalCode, hasCity, hasCountryCode;
            hasName = !String.IsNullOrWhiteSpace(FirstName) && !String.IsNullOrWhiteSpace(LastName);
            hasAddress = !String.IsNullOrWhiteSpace(AddressLine1);
            hasPostalCode = !String.IsNullOrWhiteSpace(PostalCode);
            hasCity = !String.IsNullOrWhiteSpace(City);
            hasCountryCode = !String.IsNullOrWhiteSpace(CountryCode) && CountryCode.Length == 2;
            return hasName && hasAddress && hasPostalCode && hasCity && hasCountryCode;
        }

        /// <summary>
        /// Trims every text field except CountryCode. Null fields stay null.
        /// </summary>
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

/*
 * Request to change user profile details. It can be built empty, or filled from a UserInfoDTO so
 * that only the fields being changed need new values.
 */
using NORRARO.WebAPI.Contracts.DTO.Responses;

namespace NORRARO.WebAPI.Contracts.DTO.Requests
{
    public class UpdateUserDetailsDTO
    {
        public string NewFirstName { get; set; }
        public string NewLastName { get; set; }
        public string NewAddress { get; set; }
        public string NewCountryCode { get; set; }
        public string NewPhoneNumber { get; set; }

        public UpdateUserDetailsDTO()
        { }

        /// <summary>
        /// Maps the names across, for example Name to NewFirstName and Phone to NewPhoneNumber.
        /// </summary>
        public UpdateUserDetailsDTO(UserInfoDTO userInfo)
        {
            NewFirstName = userInfo.Name;
            NewLastName = userInfo.LastName;
            NewPhoneNumber = userInfo.Phone;
            NewAddress = userInfo.Address;
            NewCountryCode = userInfo.CountryCode;
        }
    }
}

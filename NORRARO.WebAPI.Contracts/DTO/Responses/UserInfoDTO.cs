/*
 * A user's profile details, contact preferences and role names.
 */
using System.Collections.Generic;
using NORRARO.WebAPI.Contracts.Types;

namespace NORRARO.WebAPI.Contracts.DTO.Responses
{
    public class UserInfoDTO
    {
        /// <summary>
        /// Roles starts as an empty list, so a user with no roles is represented as an empty list,
        /// not null.
        /// </summary>
        public UserInfoDTO()
        {
            Roles = new List<string>();
        }

        public string UserID { get; set; }
        public string Address { get; set; }
        public string AvatarURL { get; set; }
        public string CountryCode { get; set; }
        public System.DateTime DateOfBirth { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string LastName { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public bool? AllowMarketingEmails { get; set; }
        public ContactPreferences ContactPreferences { get; set; }
        public List<string> Roles { get; set; }
    }
}

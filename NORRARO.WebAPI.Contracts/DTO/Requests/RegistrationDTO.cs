/*
 * Registration request that combines the user profile, a password and a source string.
 */
using NORRARO.WebAPI.Contracts.DTO.Responses;

namespace NORRARO.WebAPI.Contracts.DTO.Requests
{
    public class RegistrationDTO
    {
        public UserInfoDTO User { get; set; }
        public string Password { get; set; }
        public string Source { get; set; }
    }
}

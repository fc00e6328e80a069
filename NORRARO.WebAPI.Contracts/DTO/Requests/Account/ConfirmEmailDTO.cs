/*
 * Request data that confirms an email address with a user id and code.
 */
namespace NORRARO.WebAPI.Contracts.DTO.Requests.Account
{
    public class ConfirmEmailDTO
    {
        public string UserId { get; set; }
        public string Code { get; set; }
    }
}

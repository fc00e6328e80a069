/*
 * Request to change the account email, with the password checked first.
 */
namespace NORRARO.WebAPI.Contracts.DTO.Requests.Account
{
    public class EmailChangeDTO
    {
        public string Password { get; set; }
        public string NewEmail { get; set; }
    }
}

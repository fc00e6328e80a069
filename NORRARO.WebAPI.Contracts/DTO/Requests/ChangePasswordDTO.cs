/*
 * Request body for changing a password, holding the old and new values. The constructor requires
 * both values up front.
 */
namespace NORRARO.WebAPI.Contracts.DTO.Requests
{
    public class ChangePasswordDTO
    {
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }

        public ChangePasswordDTO(string oldPassword, string newPassword)
        {
            this.OldPassword = oldPassword;
            this.NewPassword = newPassword;
        }
    }
}

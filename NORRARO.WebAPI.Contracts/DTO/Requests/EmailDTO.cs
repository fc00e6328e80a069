/*
 * Request body that carries a single email address.
 */
namespace NORRARO.WebAPI.Contracts.DTO.Requests
{
    public class EmailDTO
    {
        public string Email { get; set; }
    }
}

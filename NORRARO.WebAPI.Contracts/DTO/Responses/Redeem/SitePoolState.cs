/*
 * Reports only whether a pool has keys available.
 */
namespace NORRARO.WebAPI.Contracts.DTO.Responses.Redeem
{
    public class SitePoolState
    {
        public bool HasKeys { get; set; }
    }
}

/*
 * A tag's display name and its URL form.
 */
namespace NORRARO.WebAPI.Contracts.DTO.Responses.Store
{
    public class GameTagDTO
    {
        public string Name { get; set; }
        public string URLName { get; set; }
    }
}

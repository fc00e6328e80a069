/*
 * Internal type holding only a version set name.
 */
namespace NORRARO.WebAPI.Contracts.DTO.Responses.Publisher
{
    class GameVersionSetDTO
    {
        public string Name { get; set; }
    }
}

/*
 * Publisher-side game entry made of a name and an id.
 */
namespace NORRARO.WebAPI.Contracts.DTO.Responses.Publisher
{
    public class PublisherGameHeaderDTO
    {
        public string Name { get; set; }
        public int Id { get; set; }
    }
}

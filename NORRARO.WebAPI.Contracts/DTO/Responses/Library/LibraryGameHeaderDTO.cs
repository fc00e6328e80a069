/*
 * Minimal library entry made of a game's name and id.
 */
namespace NORRARO.WebAPI.Contracts.DTO.Responses.Library
{
    public class LibraryGameHeaderDTO
    {
        public string Name { get; set; }
        public int Id { get; set; }

        public LibraryGameHeaderDTO()
        {
            
        }
    }
}

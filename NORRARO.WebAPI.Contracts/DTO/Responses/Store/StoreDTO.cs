/*
 * A store response holding a list of games and the full tag list.
 */
using System.Collections.Generic;

namespace NORRARO.WebAPI.Contracts.DTO.Responses.Store
{
    public class StoreDTO
    {
        public List<GameDTO> Games { get; set; }
        public List<GameTagDTO> AllTags { get; set; }

        public StoreDTO(List<GameDTO> games, List<GameTagDTO> tags)
        {
            Games = games;
            AllTags = tags;
        }
    }
}

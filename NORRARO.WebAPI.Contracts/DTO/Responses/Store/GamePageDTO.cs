/*
 * One page of store games with total count, current page and page count. The list is fixed by the
 * constructor.
 */
using System.Collections.Generic;

namespace NORRARO.WebAPI.Contracts.DTO.Responses.Store
{
    public class GamePageDTO
    {
        /// <summary>
        /// A private setter means the list reference is set only by the constructor, though the
        /// list's contents can still change.
        /// </summary>
        public List<GameDTO> Games { get; private set; }
        public int TotalGames { get; set; }
        public int CurrentPage { get; set; }
        public int TotalPages { get; set; }

        public GamePageDTO(List<GameDTO> games)
        {
            Games = games;
        }
    }
}

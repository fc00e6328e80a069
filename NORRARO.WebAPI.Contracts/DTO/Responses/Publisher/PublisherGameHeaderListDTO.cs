/*
 * Wraps a publisher's list of game headers. The list is supplied through the constructor and kept
 * as given.
 */
using System.Collections.Generic;

namespace NORRARO.WebAPI.Contracts.DTO.Responses.Publisher
{
    public class PublisherGameHeaderListDTO
    {
        public List<PublisherGameHeaderDTO> Games { get; set; }

        public PublisherGameHeaderListDTO(List<PublisherGameHeaderDTO> games)
        {
            Games = games;
        }
    }
}

/*
 * Groups store tags into six fixed dimensions: categories, hardware, pace, realism, SDK and type.
 * Each is set once through the constructor.
 */
using System.Collections.Generic;

namespace NORRARO.WebAPI.Contracts.DTO.Responses.Store
{
    public class GameTagsDTO
    {
        public IEnumerable<GameTagDTO> Categories { get; private set; }
        public IEnumerable<GameTagDTO> Hardware { get; private set; }
        public IEnumerable<GameTagDTO> Pace { get; private set; }
        public IEnumerable<GameTagDTO> Realism { get; private set; }
        public IEnumerable<GameTagDTO> SDK { get; private set; }
        public IEnumerable<GameTagDTO> Type { get; private set; }

        /// <summary>
        /// The parameters map one to one, in order, to the six properties. The plural parameter
        /// names go into singular property names, such as hardwares into Hardware. The sequences
        /// are stored as given, not copied.
        /// </summary>
        public GameTagsDTO(IEnumerable<GameTagDTO> categories, IEnumerable<GameTagDTO> hardwares, IEnumerable<GameTagDTO> paces,
            IEnumerable<GameTagDTO> realisms, IEnumerable<GameTagDTO> sdKs, IEnumerable<GameTagDTO> types)
        {
            Categories = categories;
            Hardware = hardwares;
            Pace = paces;
            Realism = realisms;
            SDK = sdKs;
            Type = types;
        }
    }
}

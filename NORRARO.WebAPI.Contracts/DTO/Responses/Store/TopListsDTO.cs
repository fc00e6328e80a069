/*
 * Three lists of featured game headers: popular, top and latest. Translate on this object does not
 * reach the items, because a list property is not itself TranslatableAPIData.
 */
using System.Collections.Generic;
using NORRARO.WebAPI.Contracts.DTO.Responses.Store.Featured;
using NORRARO.WebAPI.Contracts.i18n;

namespace NORRARO.WebAPI.Contracts.DTO.Responses.Store
{
    public class TopListsDTO : TranslatableAPIData
    {
        public List<GameHeaderDTO> Popular { get; set; }
        public List<GameHeaderDTO> Top { get; set; }
        public List<GameHeaderDTO> Latest { get; set; }
    }
}

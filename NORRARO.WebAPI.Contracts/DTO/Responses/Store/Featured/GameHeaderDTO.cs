/*
 * A featured game card with name, logo, links, short and full descriptions, tagline and a position
 * index. It inherits the translation support of TranslatableAPIData.
 */
using NORRARO.WebAPI.Contracts.i18n;

namespace NORRARO.WebAPI.Contracts.DTO.Responses.Store.Featured
{
    public class GameHeaderDTO : TranslatableAPIData
    {
        public string Name { get; set; }
        public string LogoURL { get; set; }
        public string SafeURL { get; set; }
        public string TargetURL { get; set; }
        public string DescriptionShort { get; set; }
        public string DescriptionFull { get; set; }

        public int Index { get; set; }

        public string Tagline { get; set; }
    }
}

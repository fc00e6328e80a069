/*
 * Links to one game image at full size and in 150 and 300 thumbnails, plus its Guid as a string.
 */
using System;

namespace NORRARO.WebAPI.Contracts.DTO.Responses
{
    public class GameImageDTO
    {
        public string FullURL { get; set; }
        public string Thumb150URL { get; set; }
        public string Thumb300URL { get; set; }
        public String Guid { get; set; }
    }
}

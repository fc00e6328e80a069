/*
 * Store listing for one game: identity and descriptions, publisher, download count and size, and
 * price, each as a raw value with a display string. It also holds the logo, release date, images,
 * tags, a trailer code and rating data.
 */
using System;
using System.Collections.Generic;

namespace NORRARO.WebAPI.Contracts.DTO.Responses.Store
{
    public class GameDTO
    {
        public int Id { get; set; }
        public string UniqueURLName { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string ShortDescription { get; set; }

        public string PublisherName { get; set; }
        public string PublisherURL { get; set; }

        /// <summary>
        /// Each raw number has a separate string form, so formatting is done by whoever fills the
        /// object. The two forms are not kept in sync here.
        /// </summary>
        public long DownloadCount { get; set; }
        public string DownloadCountString { get; set; }
        public long? DownloadSize { get; set; }
        public string DownloadSizeString { get; set; }

        public decimal Price { get; set; }
        public string PriceString { get; set; }

        public string LogoFullURL { get; set; }
        public DateTime? ReleaseDate { get; set; }
        public List<GameImageDTO> Images { get; set; }

        public List<GameTagDTO> Tags { get; set; }

        public string YTTrailerCode { get; set; }

        public double? AverageRating { get; set; }
        public long? VoteCount { get; set; }
    }
}

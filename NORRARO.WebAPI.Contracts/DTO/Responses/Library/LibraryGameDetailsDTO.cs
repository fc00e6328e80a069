/*
 * Detailed library view of one game: description, images, rating data, the caller's own vote,
 * links, available versions and whether the caller can manage versions.
 */
using System.Collections.Generic;

namespace NORRARO.WebAPI.Contracts.DTO.Responses.Library
{
    public class LibraryGameDetailsDTO
    {
        public LibraryGameDetailsDTO() { }
        /// <summary>
        /// Nullable rating fields let a response leave out a value instead of sending 0.
        /// </summary>
        public double? AverageRating { get; set; }
        public string RootFolderName { get; set; }
        public string Description { get; set; }
        public List<GameImageDTO> Images { get; set; }
        public double? MyVote { get; set; }
        public string Name { get; set; }
        public string StoreURI { get; set; }
        public long? VoteCount { get; set; }
        public string WebsiteURL { get; set; }
        public string LogoFullURL { get; set; }
        public bool CanManageVersions { get; set; }
        public string PublisherIdServerSideOnly { get; set; }
        public List<string> Versions { get; set; }
        public string SafeURL { get; set; }
    }
}

/*
 * Grants write access for one game version: a SAS string, the game, and the version's name and id.
 */
namespace NORRARO.WebAPI.Contracts.DTO.Responses.Publisher
{
    public class WriteAccessGrantForGameVersionSet
    {
        public string SAS { get; set; }
        public PublisherGameHeaderDTO Game { get; set; }
        public string VersionName { get; set; }
        public int VersionId { get; set; }
    }
}

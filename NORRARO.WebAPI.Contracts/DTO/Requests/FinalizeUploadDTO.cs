/*
 * Identifies a game and the version name for finishing an upload.
 */
namespace NORRARO.WebAPI.Contracts.DTO.Requests
{
    public class FinalizeUploadDTO
    {
        public int GameId { get; set; }
        public string VersionName { get; set; }
    }
}

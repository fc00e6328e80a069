/*
 * Request naming a version and a game for setting write access.
 */
namespace NORRARO.WebAPI.Contracts.DTO.Requests
{
	public class WriteAccessForVersionSetDTO
	{
		public string VersionName { get; set; }
		public int GameId { get; set; }
	}
}

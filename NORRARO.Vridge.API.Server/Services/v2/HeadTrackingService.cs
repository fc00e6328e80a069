/*
 * Reuses the v1 head tracking service, overriding only CurrentVersion to report 2.
 */
namespace NORRARO.Vridge.API.Server.Services.v2
{
	class HeadTrackingService : v1.HeadTrackingService
	{
		protected override int CurrentVersion => 2;

		public HeadTrackingService(VridgeAPIServer server) : base(server)
		{
		}
	}
}

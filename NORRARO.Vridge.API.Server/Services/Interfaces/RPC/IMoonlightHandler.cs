/*
 * Takes a nullable flag, so callers may pass null besides true or false.
 */
namespace NORRARO.Vridge.API.Server.Services.Interfaces.RPC
{
    public interface IMoonlightHandler
    {
        void SetMoonlight(bool? isEnabled);
    }
}

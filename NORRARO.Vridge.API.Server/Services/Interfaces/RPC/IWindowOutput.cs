/*
 * Frame source: RequestNewFrame takes a native handle and, like TextureSpecs, answers with a
 * WindowOutputResponse.
 */
using SharpDX.Mathematics.Interop;
using NORRARO.Vridge.API.ClientInternal.Messages.WindowOutput.Responses;

namespace NORRARO.Vridge.API.Server.Services.Interfaces.RPC
{
    public interface IWindowOutput
    {
        WindowOutputResponse RequestNewFrame(System.IntPtr handle);

        WindowOutputResponse TextureSpecs { get; }
    }
}

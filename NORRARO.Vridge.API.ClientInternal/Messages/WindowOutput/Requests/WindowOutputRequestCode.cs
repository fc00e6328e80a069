/*
 * Byte-backed codes that tell the window output side which operation a request wants.
 */
namespace NORRARO.Vridge.API.ClientInternal.Messages.WindowOutput.Requests
{
    public enum WindowOutputRequestCode : byte
    {
        RequestNewFrame = 0,
        RequestTextureSpecs = 1
    }
}

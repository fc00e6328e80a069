/*
 * Byte-backed reply codes whose values are not sequential. Error takes 255, the largest byte
 * value.
 */
namespace NORRARO.Vridge.API.ClientInternal.Messages.WindowOutput.Responses
{
    public enum WindowOutputResponseCode : byte
    {
        Error = 255,
        SendingNewFrame = 5,
        SendingTextureSpecs = 1,
        TextureSpecsNotAvailableYet = 2,
    }

}

/*
 * Picks the byte encoding that TcpService uses: ProtoBuf or NET struct layout.
 */
namespace NORRARO.Vridge.API.Server.Services.Base
{
    public enum SerializationScheme
    {
        ProtoBuf,
        NET
    }
}

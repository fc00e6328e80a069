/*
 * An empty message identified only by its connection-request packet type.
 */
namespace NORRARO.Vridge.Transmission.Packets
{
    public class ConnectionRequest : ProtoPacket
    {
        public ConnectionRequest()
        {
            Type = ProtoPacketType.TConnectionRequest;
        }
    }
}

/*
 * Last handshake step: the PC tells the phone the link is set up after adapting its settings to
 * the phone.
 */
using ProtoBuf;

namespace NORRARO.Vridge.Transmission.Packets
{
    [ProtoContract]
    public class Handshake3ServerDirections : ProtoPacket
    {
        public Handshake3ServerDirections()
        {
            Type = ProtoPacketType.THandshake3;
        }
    }
}

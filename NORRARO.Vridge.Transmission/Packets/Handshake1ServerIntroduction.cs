/*
 * First handshake step on the handshake channel: the PC introduces itself to a newly connected
 * phone, which answers with Handshake2ClientIntroduction.
 */
using ProtoBuf;

namespace NORRARO.Vridge.Transmission.Packets
{
    [ProtoContract]
    public class Handshake1ServerIntroduction : ProtoPacket
    {
        public Handshake1ServerIntroduction()
        {
            Type = ProtoPacketType.THandshake1;
        }
    }
}

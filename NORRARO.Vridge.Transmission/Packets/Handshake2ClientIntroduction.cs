/*
 * Second handshake step: the phone describes itself (screen, refresh rate, type, app version).
 */
using NORRARO.Vridge.SharedUtils.Settings.Partials;
using ProtoBuf;

namespace NORRARO.Vridge.Transmission.Packets
{
    [ProtoContract]
    public class Handshake2ClientIntroduction : ProtoPacket
    {
        [ProtoMember(1)]
        public DeviceDefinition DeviceDefinition { get; set; }

        public Handshake2ClientIntroduction()
        {
            Type = ProtoPacketType.THandshake2;
        }
    }
}

/*
 * Base of every packet on the phone link (discovery over UDP, the ENet channels). The include tag
 * names the concrete packet, so reading bytes as ProtoPacket gives back the packet that was sent.
 */
using ProtoBuf;

namespace NORRARO.Vridge.Transmission.Packets
{
    [ProtoContract]
    [ProtoInclude(101, typeof(FrameData))]
    [ProtoInclude(102, typeof(AudioData))]
    [ProtoInclude(103, typeof(TrackingData))]
    [ProtoInclude(104, typeof(SyncPacket))]
    [ProtoInclude(105, typeof(ControlPacket))]
    [ProtoInclude(106, typeof(Utility.NotificationPacket))]
    [ProtoInclude(107, typeof(FrameClientStats))]
    [ProtoInclude(108, typeof(Beacon))]
    [ProtoInclude(109, typeof(BeaconResponse))]
    [ProtoInclude(110, typeof(ConnectionRequest))]
    [ProtoInclude(111, typeof(Handshake1ServerIntroduction))]
    [ProtoInclude(112, typeof(Handshake2ClientIntroduction))]
    [ProtoInclude(113, typeof(Handshake3ServerDirections))]
    public class ProtoPacket
    {
        [ProtoMember(1)]
        public ProtoPacketType Type { get; set; }
    }
}

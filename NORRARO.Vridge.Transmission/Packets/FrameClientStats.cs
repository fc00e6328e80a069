/*
 * The phone's report on one video frame: whether it arrived, and on loss the range of frame
 * indexes lost (FirstFrameIdx -1 when the phone cannot tell, which asks for a keyframe).
 */
using ProtoBuf;

namespace NORRARO.Vridge.Transmission.Packets
{
    [ProtoContract]
    public class FrameClientStats : ProtoPacket
    {
        [ProtoMember(1)]
        public bool WasReceived { get; set; }

        [ProtoMember(2)]
        public int FirstFrameIdx { get; set; }

        [ProtoMember(3)]
        public int LastFrameIdx { get; set; }

        public FrameClientStats()
        {
            Type = ProtoPacketType.TFrameClientStats;
        }
    }
}

/*
 * Carries the head pose as a float array, whether positional data should be used, whether this is
 * a recenter packet, and a list of controller states.
 */
using ProtoBuf;
using System.Collections.Generic;
using NORRARO.Vridge.API.Client.Messages.v3.Controller;

namespace NORRARO.Vridge.Transmission.Packets
{
    [ProtoContract]
    public class TrackingData : ProtoPacket
    {
        public TrackingData()
        {
            Type = ProtoPacketType.TTrackingData;
        }

        [ProtoMember(1)]
        public bool ShouldUsePositionalData { get; set; }

        [ProtoMember(2)]
        public float[] HeadPose { get; set; }

        [ProtoMember(3)]
        public bool IsRecenterPacket { get; set; }

        [ProtoMember(10)]
        public List<VRController> Controllers { get; set; }
    }
}

/*
 * Discovery beacon the PC broadcasts every second; the timestamp is echoed in the phone's answer.
 */
using ProtoBuf;

namespace NORRARO.Vridge.Transmission.Packets
{
    [ProtoContract]
    public class Beacon : ProtoPacket
    {
        /// <summary>
        /// Stopwatch ticks of the sender.
        /// </summary>
        [ProtoMember(1)]
        public ulong Timestamp { get; set; }

        public Beacon()
        {
            Type = ProtoPacketType.TBeacon;
        }
    }
}

/*
 * Wraps raw audio bytes as a packet; the factory sets the data on a new instance, whose
 * constructor sets the audio type.
 */
using ProtoBuf;

namespace NORRARO.Vridge.Transmission.Packets
{
    [ProtoContract]
    public class AudioData : ProtoPacket
    {
        [ProtoMember(15)]
        public byte[] Data;

        public AudioData()
        {
            Type = ProtoPacketType.TAudioData;
        }

        public static AudioData CreateAsAudioData(byte[] data)
        {
            return new AudioData
            {
                Data = data
            };
        }
    }
}

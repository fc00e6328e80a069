using NORRARO.Vridge.Transmission.Packets;

namespace NORRARO.Vridge.Transmission.Audio
{
    /// <summary>One encoded audio packet, ready for the phone.</summary>
    internal delegate void AudioProcessedArgs(AudioData data);
}

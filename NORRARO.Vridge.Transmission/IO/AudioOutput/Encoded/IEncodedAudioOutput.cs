/*
 * Contract for an output that receives AudioData through SubmitAudioData.
 */
using NORRARO.Vridge.Transmission.Packets;

namespace NORRARO.Vridge.Transmission.IO.AudioOutput.Encoded
{
    interface IEncodedAudioOutput
    {
        void SubmitAudioData(AudioData data);
    }
}

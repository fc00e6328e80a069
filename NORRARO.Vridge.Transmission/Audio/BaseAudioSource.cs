/*
 * Base for audio producers that callers start and stop; subclasses call OnAudioDataAvailable to
 * pass each AudioData to any AudioDataAvailable subscribers.
 */
using NORRARO.Vridge.Transmission.Packets;

namespace NORRARO.Vridge.Transmission.Audio
{
    internal abstract class BaseAudioSource
    {
        public event AudioProcessedArgs AudioDataAvailable;

        public abstract void Start();
        public abstract void Stop();

        protected void OnAudioDataAvailable(AudioData data)
        {
            AudioDataAvailable?.Invoke(data);
        }
    }
}

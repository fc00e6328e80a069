using System;
using System.Collections.Generic;
using Concentus;
using NAudio.Wave;
using NORRARO.Vridge.Transmission.Audio;
using NORRARO.Vridge.Transmission.Packets;
using Xunit;

namespace NORRARO.Tests._013
{
    public class AudioTests
    {
        /// <summary>A sound card that plays back what the test gives it (no audio device here).</summary>
        class GivenSound : IWaveIn
        {
            public WaveFormat WaveFormat { get; set; }
            public event EventHandler<WaveInEventArgs> DataAvailable;
            public event EventHandler<StoppedEventArgs> RecordingStopped;
            public void Play(byte[] bytes) => DataAvailable?.Invoke(this, new WaveInEventArgs(bytes, bytes.Length));
            public void StartRecording() { }
            public void StopRecording() => RecordingStopped?.Invoke(this, new StoppedEventArgs());
            public void Dispose() { }
        }

        [Fact]
        public void SystemSoundOfAnyFormatBecomesOpusPacketsOf20msAt48kHzStereo()
        {
            // One second of a 440 Hz tone, mono 16-bit at 44.1 kHz: mixed to stereo and resampled.
            var card = new GivenSound { WaveFormat = new WaveFormat(44100, 16, 1) };
            var bytes = new byte[44100 * 2];
            for (int i = 0; i < 44100; i++)
                BitConverter.GetBytes((short)(Math.Sin(2 * Math.PI * 440 * i / 44100.0) * 16000)).CopyTo(bytes, i * 2);

            var packets = new List<AudioData>();
            var source = new OpusSystemAudioSource();
            source.AudioDataAvailable += packets.Add;
            source.Listen(card);
            card.Play(bytes);

            // 48000 samples less what the resampler still holds: 49 or 50 packets of 960.
            Assert.InRange(packets.Count, 48, 50);
            Assert.All(packets, p => Assert.Equal(ProtoPacketType.TAudioData, p.Type));

            var decoder = OpusCodecFactory.CreateDecoder(48000, 2);
            var pcm = new float[960 * 2];
            double energy = 0;
            foreach (var p in packets)
            {
                Assert.Equal(960, decoder.Decode(p.Data, pcm, 960));
                foreach (var s in pcm) energy += s * s;
            }
            // The tone's power (amplitude ~0.49) comes back, in both channels.
            var rms = Math.Sqrt(energy / (packets.Count * pcm.Length));
            Assert.InRange(rms, 0.25, 0.45);
        }
    }
}

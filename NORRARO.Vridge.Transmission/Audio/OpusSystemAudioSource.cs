/*
 * Captures what the default output device plays, converts it to 48 kHz stereo floats and encodes
 * each full 20 ms frame to Opus, raising every packet through the base class. Start builds a
 * loopback capture and passes it to Listen, which sets up the conversion chain and the encoder.
 * OnDataAvailable then runs once per capture buffer and carries a partly filled frame over to the
 * next buffer in frameFill. Start and Stop share sync, and a null capture marks the stopped state.
 */
using System;
using Concentus;
using Concentus.Enums;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using NORRARO.Vridge.Transmission.Packets;

namespace NORRARO.Vridge.Transmission.Audio
{
    /// <summary>
    /// What the PC plays (WASAPI loopback of the default output device), brought to 48 kHz stereo
    /// and encoded to Opus in 20 ms packets; each packet is raised as one AudioData.
    /// </summary>
    internal class OpusSystemAudioSource : BaseAudioSource
    {
        private const int SampleRate = 48000;
        private const int Channels = 2;
        /// <summary>
        /// 48000 / 50 = 960 samples per channel, so frame holds 1920 interleaved floats.
        /// </summary>
        private const int FrameSamplesPerChannel = SampleRate / 50;
        private const int MaxPacketBytes = 4000;

        private readonly object sync = new object();
        private readonly float[] frame = new float[FrameSamplesPerChannel * Channels];
        private readonly byte[] packet = new byte[MaxPacketBytes];

        private IWaveIn capture;
        private IOpusEncoder encoder;
        private BufferedWaveProvider captured;
        private ISampleProvider stereo48k;
        private int frameFill;

        public override void Start()
        {
            lock (sync)
            {
                if (capture != null)
                    return;

                Listen(new WasapiLoopbackCapture());
                capture.StartRecording();
            }
        }

        public override void Stop()
        {
            lock (sync)
            {
                if (capture == null)
                    return;

                capture.DataAvailable -= OnDataAvailable;
                capture.StopRecording();
                capture.Dispose();
                capture = null;
            }
        }

        /// <summary>
        /// Takes the captured sound of source, in whatever format it comes, towards the encoder.
        /// </summary>
        internal void Listen(IWaveIn source)
        {
            capture = source;
            // With ReadFully false, Read returns only buffered samples and returns 0 when the
            // buffer is empty, which ends the read loop below instead of padding with silence;
            // when the buffer is full, new bytes are dropped.
            captured = new BufferedWaveProvider(source.WaveFormat) { DiscardOnBufferOverflow = true, ReadFully = false };

            ISampleProvider samples = captured.ToSampleProvider();
            if (samples.WaveFormat.Channels == 1)
                samples = new MonoToStereoSampleProvider(samples);
            else if (samples.WaveFormat.Channels > Channels)
                samples = new MultiplexingSampleProvider(new[] { samples }, Channels); // front left and right
            if (samples.WaveFormat.SampleRate != SampleRate)
                samples = new WdlResamplingSampleProvider(samples, SampleRate);
            stereo48k = samples;

            encoder = OpusCodecFactory.CreateEncoder(SampleRate, Channels, OpusApplication.OPUS_APPLICATION_AUDIO);
            // A new source starts with an empty frame.
            frameFill = 0;
            source.DataAvailable += OnDataAvailable;
        }

        private void OnDataAvailable(object sender, WaveInEventArgs e)
        {
            captured.AddSamples(e.Buffer, 0, e.BytesRecorded);

            int read;
            // Each read asks only for the space left in frame; a frame split across callbacks,
            // e.g. 1000 then 920 samples, is encoded once the second read brings it to 1920.
            while ((read = stereo48k.Read(frame, frameFill, frame.Length - frameFill)) > 0)
            {
                frameFill += read;
                if (frameFill < frame.Length)
                    continue;
                frameFill = 0;

                var length = encoder.Encode(frame, FrameSamplesPerChannel, packet, packet.Length);
                // packet is reused by the next Encode, so each raised packet gets its own copy of
                // exactly length bytes.
                var data = new byte[length];
                Array.Copy(packet, data, length);
                OnAudioDataAvailable(AudioData.CreateAsAudioData(data));
            }
        }
    }
}

/*
 * Tests two parts of the encoder handling: EncoderCompatibilityHandler's counting of crashes,
 * banning of encoders and fix-up of settings, and MFEventProcessor's loop over a transform's event
 * queue. The crash test first runs the program's startup from a new temp folder and restores the
 * working directory afterwards. The event tests use EventQueue, which answers only the event calls
 * and hands out requests on pool threads, so no real encoder is needed. Listener's handler throws
 * on the first event. One test runs the listener in a process of its own through a host program,
 * so an exit code of 0 shows the failure did not end that process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using MediaFoundation;
using MediaFoundation.Misc;
using MediaFoundation.Transform;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using NORRARO.Vridge.Transmission.IO.Processing.Encoders;
using NORRARO.Vridge.Transmission.IO.Processing.Encoders.MediaFoundation;
using SharpDX.Direct3D11;
using Xunit;

namespace NORRARO.Tests._013
{
    [Collection("VridgeSettings")]
    public class EncoderFallbackTests
    {
        /// <summary>The program's start (diagnostics, settings), in a folder of its own.</summary>
        static void StartLikeTheProgram()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(dir, "Config"));
            Environment.CurrentDirectory = dir;
            // Init runs with the temp folder as the current directory, so the relative paths it
            // uses resolve inside that folder.
            StartupCommon.Init(AppType.Vridge);
        }

        [Fact]
        public void FourNvencCrashesWithin30sBanItAndH264FallsBackToLegacyNvenc()
        {
            var old = Environment.CurrentDirectory;
            try
            {
                StartLikeTheProgram();
                var handler = new EncoderCompatibilityHandler();
                var cfg = VridgeSettings.Snapshot();
                cfg.Codec = EncoderCodec.H264;
                cfg.PrefEncoder = EncoderType.NVENC;

                // Three crashes stay below the ban: FixEncoderSettings returns true and keeps
                // NVENC as the preferred encoder.
                for (int i = 0; i < 3; i++) handler.LogCrash(EncoderType.NVENC, new Exception("crash"));
                Assert.False(handler.IsBanned(EncoderType.NVENC));
                Assert.True(handler.FixEncoderSettings(cfg));
                Assert.Equal(EncoderType.NVENC, cfg.PrefEncoder);

                // The fourth crash comes within milliseconds of the others, well inside 30 s, so
                // NVENC is banned, H.264 moves to LegacyNVENC and the fix returns true.
                handler.LogCrash(EncoderType.NVENC, new Exception("crash"));
                Assert.True(handler.IsBanned(EncoderType.NVENC));
                Assert.True(handler.FixEncoderSettings(cfg));
                Assert.Equal(EncoderType.LegacyNVENC, cfg.PrefEncoder);

                // H.265 has no ladder: a banned encoder cannot be fixed.
                cfg.Codec = EncoderCodec.HEVC;
                cfg.PrefEncoder = EncoderType.NVENC;
                Assert.False(handler.FixEncoderSettings(cfg));
            }
            finally { Environment.CurrentDirectory = old; }
        }

        /// <summary>
        /// A transform's event queue as Media Foundation runs it: each BeginGetEvent has the callback
        /// invoked on a pool thread (a failure there goes back to the queue as an HRESULT); from the
        /// given request on, BeginGetEvent fails as it does once the transform is shut down.
        /// </summary>
        class EventQueue : IMFTransform, IMFMediaEventGenerator, IMFMediaEvent
        {
            /// <summary>
            /// Begun counts calls to BeginGetEvent, and every call numbered FailFrom or higher
            /// fails. With FailFrom 4, calls 1 to 3 succeed and call 4 returns the shutdown
            /// HRESULT.
            /// </summary>
            public int Begun, FailFrom;

            public int BeginGetEvent(IMFAsyncCallback callback, object state)
            {
                if (Interlocked.Increment(ref Begun) >= FailFrom) return unchecked((int)0xC00D3E85); // MF_E_SHUTDOWN
                // The callback's exception is caught so it cannot end the process from a pool
                // thread.
                ThreadPool.QueueUserWorkItem(_ => { try { callback.Invoke(null); } catch (Exception) { } });
                return 0;
            }

            /// <summary>
            /// The event handed out is always this object, reporting METransformNeedInput, so each
            /// successful request gives exactly one event.
            /// </summary>
            public int EndGetEvent(IMFAsyncResult result, out IMFMediaEvent mediaEvent) { mediaEvent = this; return 0; }
            public int GetType(out MediaEventType eventType) { eventType = MediaEventType.METransformNeedInput; return 0; }
            public int GetValue(PropVariant value) => 0;
            public int GetStatus(out int status) { status = 0; return 0; }

            int IMFTransform.GetStreamCount(MFInt i, MFInt o) => throw new NotSupportedException();
            int IMFTransform.GetStreamIDs(int a, int[] b, int c, int[] d) => throw new NotSupportedException();
            int IMFTransform.GetInputStreamInfo(int a, out MFTInputStreamInfo b) => throw new NotSupportedException();
            int IMFTransform.GetOutputStreamInfo(int a, out MFTOutputStreamInfo b) => throw new NotSupportedException();
            int IMFTransform.GetAttributes(out IMFAttributes a) => throw new NotSupportedException();
            int IMFTransform.GetInputAvailableType(int a, int b, out IMFMediaType c) => throw new NotSupportedException();
            int IMFTransform.GetOutputAvailableType(int a, int b, out IMFMediaType c) => throw new NotSupportedException();
            int IMFTransform.SetInputType(int a, IMFMediaType b, MFTSetTypeFlags c) => throw new NotSupportedException();
            int IMFTransform.SetOutputType(int a, IMFMediaType b, MFTSetTypeFlags c) => throw new NotSupportedException();
            int IMFTransform.ProcessMessage(MFTMessageType a, IntPtr b) => throw new NotSupportedException();
            int IMFTransform.ProcessInput(int a, IMFSample b, int c) => throw new NotSupportedException();
            int IMFTransform.ProcessOutput(MFTProcessOutputFlags a, int b, MFTOutputDataBuffer[] c, out ProcessOutputStatus d) => throw new NotSupportedException();
        }

        /// <summary>The event side of the Media Foundation encoders; its handler fails on the first event.</summary>
        class Listener : MFEventProcessor
        {
            public int Raised;

            /// <summary>
            /// Built on a new VridgeSettings rather than the current one. Listening starts in the
            /// constructor, so the handler may run on a pool thread before the constructor returns.
            /// </summary>
            public Listener(IMFTransform mft) : base(new VridgeSettings())
            {
                // Only the first event's handler throws; the rest just count, so Raised tells how
                // many events reached the handler.
                EventRaised += (s, e) => { if (Interlocked.Increment(ref Raised) == 1) throw new InvalidOperationException("first event"); };
                StartListeningToEvents(mft);
            }

            public void Stop() => StopListeningToEvents();
            public override void EnqueueSRV(ShaderResourceView source) { }
            public override void Load() { }
            public override void NotifyFramesDropped(int firstFrameIdx, int lastFrameIdx) { }
        }

        [Fact]
        public void EventsGoOnAfterAFailedHandler()
        {
            var queue = new EventQueue { FailFrom = 4 };
            var listener = new Listener(queue);
            try
            {
                // Polls for up to 5 s for the fourth request, the failing one, then waits 200 ms
                // more for the handlers of the three successful requests to run.
                for (int i = 0; i < 100 && queue.Begun < 4; i++) Thread.Sleep(50);
                Thread.Sleep(200);
                // Without a release after the failed handler the loop waits for good.
                Assert.Equal(3, listener.Raised);
            }
            finally { listener.Stop(); }
        }

        /// <summary>A job for a process of its own (tests/NORRARO.Vridge.Launcher/Host), as the program runs it.</summary>
        public static void ListenToAShutDownTransform()
        {
            // FailFrom 1 makes the very first BeginGetEvent fail. The 500 ms wait gives any error
            // raised afterwards on another thread time to end the process before this method
            // returns.
            var queue = new EventQueue { FailFrom = 1 };
            new Listener(queue);
            while (queue.Begun < 1) Thread.Sleep(10);
            Thread.Sleep(500);
        }

        [Fact]
        public void ListeningToAShutDownTransformEndsWithoutEndingTheProgram()
        {
            // Host.exe loads NORRARO.Tests.dll and calls ListenToAShutDownTransform in a new mono
            // process; nameof keeps the method name in step with the method.
            var start = new ProcessStartInfo("mono", $"Host.exe NORRARO.Tests.dll {typeof(EncoderFallbackTests).FullName} {nameof(ListenToAShutDownTransform)}")
                { WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (var p = Process.Start(start))
            {
                // Both outputs are joined into the assertion message, so whatever the process
                // printed before a nonzero exit shows in the test result.
                var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                p.WaitForExit();
                Assert.True(p.ExitCode == 0, output);
            }
        }
    }
}

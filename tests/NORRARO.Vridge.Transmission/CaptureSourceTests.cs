/*
 * Exercises the loop that CaptureSource runs once StartCapture is called, using a subclass whose
 * AcquireNextFrame counts each call, sleeps 5 ms and returns null. The first test lets the loop
 * spin, disposes the source, and checks three things: every frame its handler saw was null, every
 * acquire was matched by a release, and no acquire happened after Dispose returned. The second
 * test makes ReleaseLastFrame dispose the source from the loop thread itself. It then checks that
 * the loop made one pass and that this Dispose call returned.
 */
using System.Threading;
using NORRARO.Vridge.Transmission.IO.Capture.Sources;
using SharpDX.Direct3D11;
using Xunit;

namespace NORRARO.Tests._013
{
    public class CaptureSourceTests
    {
        /// <summary>A source with no GPU behind it: no frame ever comes in time.</summary>
        class IdleSource : CaptureSource
        {
            /// <summary>
            /// Written on the loop thread with Interlocked and read by the test thread; comparing
            /// the two proves each acquired frame was released.
            /// </summary>
            public int Acquired, Released;
            public bool CrashAfterFirst;
            /// <summary>
            /// Volatile so the test thread sees a write made on the loop thread; it becomes true
            /// only if Dispose returned when called from inside the loop.
            /// </summary>
            public volatile bool DisposeReturned;

            public IdleSource(bool crashAfterFirst = false)
            {
                CrashAfterFirst = crashAfterFirst;
                // The loop starts here, so frames can be captured before a FrameCaptured handler
                // is attached; the Acquired and Released counters still see them.
                StartCapture();
            }

            public override int Width => 0;
            public override int Height => 0;
            public override int TexFormat => 0;

            public override ShaderResourceView AcquireNextFrame()
            {
                Interlocked.Increment(ref Acquired);
                // Paces the loop so that 100 ms of running gives a bounded number of passes rather
                // than a busy spin.
                Thread.Sleep(5);
                return null;
            }

            protected override void ReleaseLastFrame()
            {
                Interlocked.Increment(ref Released);
                // As VRSource does: a broken source stops and has itself disposed from its loop.
                if (CrashAfterFirst)
                {
                    IsWorking = false;
                    Dispose();
                    DisposeReturned = true;
                }
            }
        }

        [Fact]
        public void LoopHandsEachMissedFrameOnAsNullAndReleasesItUntilDisposed()
        {
            var frames = 0;
            var nulls = 0;
            var source = new IdleSource();
            source.FrameCaptured += (s, srv) =>
            {
                Interlocked.Increment(ref frames);
                if (srv == null) Interlocked.Increment(ref nulls);
            };
            Thread.Sleep(100);
            source.Dispose();
            // A snapshot right after Dispose; if it still matches after another 50 ms, the loop
            // did no further acquires once Dispose returned.
            var acquired = source.Acquired;
            Thread.Sleep(50);

            Assert.True(frames > 0);
            Assert.Equal(frames, nulls);
            Assert.Equal(source.Acquired, source.Released);
            Assert.Equal(acquired, source.Acquired);
        }

        [Fact]
        public void SourceDisposedFromItsOwnLoopStopsWithoutWaitingForItself()
        {
            var source = new IdleSource(crashAfterFirst: true);
            Thread.Sleep(100);
            // Exactly one pass: a loop that went on after disposing itself would show more than 1
            // here after 100 ms of 5 ms sleeps.
            Assert.Equal(1, source.Acquired);
            Assert.Equal(1, source.Released);
            Assert.True(source.DisposeReturned);
        }
    }
}

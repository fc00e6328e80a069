/*
 * Runs the streaming server's driver link against a separate Driver.exe started under mono, which
 * connects to the server's named pipes and prints what it receives as lines on standard output.
 * DriverProcess waits for its "connected" line, queues every other line, and lets a test send it
 * commands or wait for the next line with a given prefix. Connect touches StreamingServer.Router
 * first, so the server side is up before the driver starts. The tests cover the values sent on
 * connect, head and controller poses through TrackingRouter, haptic and trial messages from the
 * driver, the stop packet, and the link ending on errors and drops. They also check that a
 * returning driver is served again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using NetMQ;
using NetMQ.Sockets;
using NORRARO.Shared.Config;
using NORRARO.Shared.Config.Vridge.Network;
using NORRARO.Tests._010;
using NORRARO.Vridge.Transmission;
using NORRARO.Vridge.API.Client;
using NORRARO.Vridge.API.Client.Messages.v3.Broadcast;
using NORRARO.Vridge.API.Client.Messages.v3.Controller;
using NORRARO.Vridge.API.Server;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.Transmission.IO;
using NORRARO.Vridge.Transmission.IO.Processing.Tracking;
using NORRARO.Vridge.Transmission.Packets;
using NORRARO.Vridge.Transmission.Packets.Utility;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using NORRARO.Vridge.SharedUtils.Settings.Partials;
using Stubs.Phone;
using SharpDX;
using Xunit;

namespace NORRARO.Tests._013
{
    /// <summary>The streaming server's SteamVR driver link, with the driver stand-in on its two pipes.</summary>
    [Collection("VridgeSettings")]
    public class DriverLinkTests
    {
        /// <summary>The driver stand-in in a process of its own, as SteamVR runs the driver: its lines come back here.</summary>
        class DriverProcess : IDisposable
        {
            readonly Process process;
            /// <summary>
            /// A blocking queue, so Next can wait with a timeout while the output handler adds
            /// lines from the process reader's thread.
            /// </summary>
            public readonly BlockingCollection<string> Lines = new BlockingCollection<string>();

            public DriverProcess()
            {
                process = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Driver.exe"))
                    { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
                // The driver may print what the server sent before its "connected": those lines are kept.
                var connected = new ManualResetEventSlim();
                // The null check skips the null Data that the output event raises when the stream
                // closes.
                process.OutputDataReceived += (s, e) => { if (e.Data == "connected") connected.Set(); else if (e.Data != null) Lines.Add(e.Data); };
                process.BeginOutputReadLine();
                if (!connected.Wait(10000)) throw new TimeoutException("the driver did not connect");
            }

            public void Send(string command) => process.StandardInput.WriteLine(command);

            /// <summary>The next line starting with the prefix (without it); other lines are skipped.</summary>
            public string Next(string prefix, int timeoutMs = 10000)
            {
                // The remaining time is recomputed before each take, so timeoutMs bounds the whole
                // search rather than each line. Math.Max turns an overdue wait into 0, which makes
                // TryTake return at once so the exception below is thrown. Lines that don't match
                // are taken out of the queue and lost to later calls.
                var until = DateTime.Now.AddMilliseconds(timeoutMs);
                while (Lines.TryTake(out var line, Math.Max(0, (int)(until - DateTime.Now).TotalMilliseconds)))
                    if (line.StartsWith(prefix))
                        return line.Substring(prefix.Length);
                throw new TimeoutException("the driver printed no line starting with: " + prefix);
            }

            /// <summary>Ends the driver and waits for the server's reading loop to let it go.</summary>
            public void Dispose()
            {
                // Asks the driver to end itself, and kills it only if it has not exited within 5
                // s.
                Send("quit");
                if (!process.WaitForExit(5000)) process.Kill();
                Thread.Sleep(300);
            }
        }

        static DriverProcess Connect()
        {
            // The property is read only for its side effect of bringing the server's router up
            // before the driver process connects.
            _ = StreamingServer.Router;
            return new DriverProcess();
        }

        /// <summary>
        /// Picks out every signed number that has a decimal point, parsed with the invariant
        /// culture; whole numbers are skipped. For "status 0 1.0 -0.5" it gives [1.0, -0.5].
        /// </summary>
        static float[] Floats(string text) => Regex.Matches(text, @"-?\d+\.\d+").Cast<Match>().Select(m => float.Parse(m.Value, CultureInfo.InvariantCulture)).ToArray();

        /// <summary>
        /// Builds a pure yaw rotation and transposes it before flattening it to 16 floats, which is
        /// the form these tests send as HeadPose.
        /// </summary>
        static float[] YawMatrix(float yaw)
        {
            var m = Matrix.RotationYawPitchRoll(yaw, 0, 0);
            m.Transpose();
            return m.ToArray();
        }

        [Fact]
        public void ConnectedDriverGetsTheFpsAndNoSteamLicence()
        {
            using (var driver = Connect())
            {
                // The fps line has to match the configured FPS compared as text, so both sides
                // must format the number the same way.
                Assert.Equal(VridgeSettings.Current.FPS.ToString(), driver.Next("<- target fps "));
                Assert.Equal("False", driver.Next("<- steam licence "));
            }
        }

        [Fact]
        public void PhoneHeadPoseReachesTheDriverWithRecenterAndApiYawAndController3DofGetsTheArmModelUntilTheWatchdog() => SettingsReloads.Run(() =>
        {
            var tracking = (TrackingRouter)StreamingServer.Router.Tracking;
            var nolo = VridgeSettings.Current.RemoteSettings.NoloSettings.IsEnabled;
            using (var driver = Connect())
                try
                {
                    // Element 1 of the printed head pose is the quaternion's Y; for a yaw of a
                    // radians it is sin(a/2), so a 0.3 rad turn prints sin(0.15).
                    float HeadYawQuatY() => Floats(driver.Next("<- head pose "))[1];
                    // Waiting for this line first also skips the connect-time lines, so the next
                    // head pose read is the one this test causes.
                    driver.Next("<- steam licence "); // the link is up both ways

                    // The phone looks 0.5 rad aside and recenters there; then turns 0.3 rad further.
                    tracking.ReceiveFullTrackingPacket(null, new TrackingData { HeadPose = YawMatrix(0.5f) });
                    // This pose is read only to take it out of the queue; its value is not
                    // checked.
                    HeadYawQuatY();
                    // Recentering makes the last yaw, 0.5 rad, the new zero. The same pose then
                    // reads 0, and 0.8 rad reads as 0.3 rad.
                    tracking.ReceiveFullTrackingPacket(null, new TrackingData { IsRecenterPacket = true });
                    tracking.ReceiveFullTrackingPacket(null, new TrackingData { HeadPose = YawMatrix(0.5f) });
                    Assert.Equal(0, HeadYawQuatY(), 3);
                    tracking.ReceiveFullTrackingPacket(null, new TrackingData { HeadPose = YawMatrix(0.8f) });
                    Assert.Equal(Math.Sin(0.15), HeadYawQuatY(), 3);

                    // The API offset arrives as the 4 bytes of a float. Adding 0.2 rad to the 0.3
                    // rad relative yaw gives 0.5 rad, which prints as sin(0.25).
                    tracking.SetYawApiOffset(BitConverter.GetBytes(0.2f));
                    tracking.ReceiveFullTrackingPacket(null, new TrackingData { HeadPose = YawMatrix(0.8f) });
                    Assert.Equal(Math.Sin(0.25), HeadYawQuatY(), 3);

                    // A rotation-only phone controller, controllers switched on in the settings.
                    VridgeSettings.Current.RemoteSettings.NoloSettings.IsEnabled = true;
                    // Controller 7 sends only an orientation. The first line for it must be status
                    // 0 and carry at least one nonzero number, which is the position the server
                    // supplies.
                    tracking.ReceiveFullTrackingPacket(null, new TrackingData
                    {
                        HeadPose = YawMatrix(0.5f),
                        Controllers = new List<VRController> { new VRController { ControllerId = 7, Orientation = new float[] { 0, 0, 0, 1 }, Timestamp = 1 } }
                    });
                    var on = driver.Next("<- controller 7 ");
                    Assert.StartsWith("status 0 ", on);
                    Assert.Contains(Floats(on), f => f != 0);

                    // No further controller packets are sent, so within 8 s the server must report
                    // controller 7 as status 1 by itself.
                    Assert.StartsWith("status 1 ", driver.Next("<- controller 7 ", 8000));
                }
                finally
                {
                    // Runs even if an assertion fails, so the shared tracking router and settings
                    // don't keep this test's changes into later tests.
                    VridgeSettings.Current.RemoteSettings.NoloSettings.IsEnabled = nolo;
                    tracking.Recenter();
                }
        });

        [Fact]
        public void DriverHapticPulseReachesTheControllerRouterAndTheApiBroadcast()
        {
            var pulses = new BlockingCollection<(int, ushort, uint)>();
            EventHandler<(int, ushort, uint)> onPulse = (s, p) => pulses.Add(p);
            // Attached before the driver connects so no pulse goes unseen, and removed in finally
            // because the router outlives the test.
            StreamingServer.Router.Tracking.Controllers.OnHapticPulse += onPulse;
            try
            {
                // The broadcast endpoint as an API client's request loads it, under the app name of the tracking API
                // tests' client, which may hold it already.
                Router.Instance.VridgeAPI.LoadTCPService(EndpointNames.Broadcast, 3, "tests");
                using (var sub = new SubscriberSocket($"tcp://127.0.0.1:{Endpoints.APIBroadcast}"))
                using (var driver = Connect())
                {
                    // The 300 ms pause lets the subscription reach the publisher; a NetMQ
                    // subscriber drops messages published before it has joined.
                    sub.Subscribe("haptic");
                    Thread.Sleep(300);
                    // Controller 3 with length 1000: the router event must carry (3, 1000, 0), and
                    // the broadcast must carry ControllerId 3 and LengthUs 1000.
                    driver.Send("haptic 3 1000");

                    Assert.True(pulses.TryTake(out var pulse, 3000));
                    Assert.Equal((3, (ushort)1000, 0u), pulse);
                    // The broadcast comes as two frames: the topic string, then the protobuf bytes
                    // of a HapticPulse.
                    Assert.True(sub.TryReceiveFrameString(TimeSpan.FromSeconds(3), out var topic));
                    Assert.Equal("haptic", topic);
                    var sent = NORRARO.Vridge.API.Server.Helpers.ProtoDeserialize<HapticPulse>(sub.ReceiveFrameBytes());
                    Assert.Equal((3, 1000u), (sent.ControllerId, sent.LengthUs));
                }
            }
            finally { Router.Instance.Tracking.Controllers.OnHapticPulse -= onPulse; }
        }

        [Fact]
        public void DriverTrialStatusReachesThePhoneAsNotifications()
        {
            // The server's folder becomes the working directory so that VridgeSettings.Load reads
            // the server's settings there; finally puts the old directory back.
            var oldDirectory = Environment.CurrentDirectory;
            Environment.CurrentDirectory = StreamingServer.Folder;
            var router = StreamingServer.Router;
            VridgeSettings.Load(); // the server's settings (other tests load their own): the phone on this machine
            try
            {
                var device = new DeviceDefinition { Name = "Stand-in phone", Type = DeviceType.Daydream, RefreshRateHz = VridgeSettings.Current.FPS, Version = "2.8.0", VersionCode = 2400 };
                using (var driver = Connect())
                using (var phone = new Phone(device, "Pixel", (uint)Endpoints.VridgeDiscoveryBroadcastVersion))
                {
                    // The handshake directions show the phone link is up before any trial message
                    // is sent.
                    Assert.NotNull(phone.WaitFor<Handshake3ServerDirections>());
                    // Out of 61, 60, 59 and 0 seconds left, the phone must get exactly one
                    // time-remaining notice with IntParam 1, then TrialEnded with 0.
                    foreach (var seconds in new[] { 61, 60, 59, 0 })
                        driver.Send("trial " + seconds);

                    // Waiting for TrialEnded first means every earlier notice is already in
                    // Received when the list is filtered.
                    Assert.NotNull(phone.WaitFor<NotificationPacket>(n => n.Notification == NotificationType.TrialEnded));
                    var trial = phone.Received.OfType<NotificationPacket>().Where(n => n.Notification == NotificationType.TrialTimeRemaining || n.Notification == NotificationType.TrialEnded);
                    Assert.Equal(new[] { (NotificationType.TrialTimeRemaining, 1), (NotificationType.TrialEnded, 0) }, trial.Select(n => (n.Notification, n.IntParam)));
                    phone.Disconnect();
                }
                // Lets the server see the phone go before the next test's phone comes.
                var end = DateTime.Now.AddSeconds(15);
                while (router.IsMobileLinkAlive && DateTime.Now < end) Thread.Sleep(20);
            }
            finally { Environment.CurrentDirectory = oldDirectory; }
        }

        [Fact]
        public void StopStreamingSendsTheDriverItsStopPacket()
        {
            using (var driver = Connect())
            {
                driver.Next("<- steam licence ");
                // The test passes once the driver prints a stop stream line within Next's default
                // 10 s.
                Router.Instance.StopStreaming();
                driver.Next("<- stop stream");
            }
        }

        /// <summary>
        /// Frame info opens the driver's textures on the GPU; with no D3D11 here GPUContext throws,
        /// the reading loop ends the link and no capture source is loaded.
        /// </summary>
        [Fact]
        public void FrameInfoWithoutD3D11EndsTheLinkWithNoCaptureSource()
        {
            using (var driver = Connect())
            {
                driver.Next("<- steam licence ");
                driver.Send("frame 1 2 frames");
                driver.Next("server closed the pipe");
                Assert.Null(Router.Instance.CaptureSource);
            }
        }

        [Fact]
        public void DriverThatDropsInsideAPacketIsLetGo()
        {
            _ = StreamingServer.Router;
            // The test acts as the driver: it writes into the server's input pipe and reads from
            // its output pipe.
            using (var toServer = new NamedPipeClientStream(".", SharedStrings.PipeNameIn, PipeDirection.Out))
            using (var fromServer = new NamedPipeClientStream(".", SharedStrings.PipeNameOut, PipeDirection.In))
            {
                toServer.Connect(10000);
                fromServer.Connect(10000);
                // A header for 100 bytes, 4 of them sent, then the driver is gone.
                toServer.Write(new Packet(PacketType.TrialTimeLeft, new byte[100]).ToByteArray(), 0, 12);
                toServer.Dispose();

                // Reads and discards data until Read returns 0, which happens only once the server
                // closes its end of the output pipe.
                var closed = System.Threading.Tasks.Task.Run(() => { while (fromServer.Read(new byte[64], 0, 64) > 0) { } });
                Assert.True(closed.Wait(5000), "the server kept the dropped driver's pipes");
            }
        }

        [Fact]
        public void DriverThatDropsAndReturnsIsServedAgain()
        {
            // Disposing the first driver makes it quit before the second connects. The second must
            // get the fps line again, so the server has gone back to serving a new driver.
            using (var driver = Connect())
                driver.Next("<- steam licence ");

            using (var driver = Connect())
                Assert.Equal(VridgeSettings.Current.FPS.ToString(), driver.Next("<- target fps "));
        }
    }
}

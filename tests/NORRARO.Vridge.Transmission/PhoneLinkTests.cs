/*
 * Drives the real streaming router against a scripted phone over loopback. It covers discovery,
 * the handshake steps, reconnection, refusal of old protocols and app versions, and tracking, sync
 * and control traffic. StreamingServer starts the router once per process, and every test reuses
 * it, so listed devices, event handlers and the link carry over from one test to the next. The
 * router works on its own threads, so the tests poll with WaitUntil, and Dispose waits for the
 * link to drop before the next phone starts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NORRARO.Shared.Config;
using NORRARO.Vridge.API.Client.Messages.BasicTypes;
using NORRARO.Vridge.API.Client.Messages.v3.Controller;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using NORRARO.Vridge.SharedUtils.Settings.Partials;
using NORRARO.Vridge.Transmission.Communication;
using NORRARO.Vridge.Transmission.IO;
using NORRARO.Vridge.Transmission.IO.VideoOutput.Encoded;
using NORRARO.Vridge.Transmission.Packets;
using Stubs.Phone;
using Xunit;
using VridgeSettingsLock = NORRARO.Vridge.SharedUtils.Settings.Helpers.VridgeSettingsLock;

namespace NORRARO.Tests._013
{
    /// <summary>
    /// The streaming server started as Program starts it, once per test process (one ENet host and
    /// one discovery socket on their fixed ports), in the test folder (where the native stand-in
    /// is found), with its settings pointing discovery at the phone on this machine.
    /// </summary>
    internal static class StreamingServer
    {
        public static readonly string Folder = Environment.CurrentDirectory;
        /// <summary>
        /// Lazy runs Start on the first access of Router and caches the result, so the fixed ports
        /// are bound once however many tests ask for the router.
        /// </summary>
        private static readonly Lazy<Router> Started = new Lazy<Router>(Start);

        public static Router Router => Started.Value;

        private static Router Start()
        {
            StartupCommon.Init(AppType.Vridge);
            PointAtThePhone();
            try
            {
                Router.StartStandalone();
            }
            catch (DllNotFoundException)
            {
                // The preview window output opens the GPU (dxgi), which this machine lacks; the
                // phone link and the driver link are joined before it.
            }
            // This is read after the try, so a start that stopped at the preview window still
            // returns the running router.
            return Router.Instance;
        }

        /// <summary>Other tests may have reset the settings since the server started: discovery reads these live.</summary>
        public static void PointAtThePhone()
        {
            // The values are saved so that a later VridgeSettings.Load, which the tests call,
            // reads them back rather than older values.
            VridgeSettings.Current.MobileDeviceIp = "127.0.0.1";
            VridgeSettings.Current.MobileDeviceName = StaticValues.ManualConnectionDeviceName;
            VridgeSettings.Save();
        }
    }

    /// <summary>
    /// Tests in the same xUnit collection never run in parallel, so settings changes made here
    /// cannot race with other classes in that collection.
    /// </summary>
    [Collection("VridgeSettings")]
    public class PhoneLinkTests : IDisposable
    {
        private readonly string oldDirectory = Environment.CurrentDirectory;
        private readonly Router router;
        private readonly EnetServer server;

        public PhoneLinkTests()
        {
            // The directory is set before StreamingServer.Router is touched, because the first
            // access starts the server, and the server looks in the current directory.
            Environment.CurrentDirectory = StreamingServer.Folder;
            router = StreamingServer.Router;
            StreamingServer.PointAtThePhone();
            // The cast throws if the handler is of another kind; the tests subscribe to EnetServer
            // events directly.
            server = (EnetServer)router.MoonlightHandler;
        }

        public void Dispose()
        {
            // Lets the server see the phone go before the next test's phone comes.
            WaitUntil(() => !router.IsMobileLinkAlive);
            Environment.CurrentDirectory = oldDirectory;
        }

        /// <summary>
        /// RefreshRateHz follows the current FPS setting. VersionCode is the value the tests vary:
        /// 2400 is accepted and 2389 is refused.
        /// </summary>
        private static DeviceDefinition Device(int versionCode) => new DeviceDefinition
        {
            Name = "Stand-in phone", Type = DeviceType.Daydream, RefreshRateHz = VridgeSettings.Current.FPS, Version = "2.8.0", VersionCode = versionCode
        };

        /// <summary>
        /// Polls every 20 ms until the condition holds or the timeout passes, then checks once
        /// more, so a condition that turns true right at the deadline still counts. It returns
        /// false instead of throwing, which is why callers wrap it in Assert.True.
        /// </summary>
        private static bool WaitUntil(Func<bool> condition, int timeoutMs = 15000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition() && DateTime.UtcNow < end)
                Thread.Sleep(20);
            return condition();
        }

        [Fact]
        public void PhoneIsDiscoveredConnectsWithItsDeviceAndReconnectsAfterDropping()
        {
            var clientChanges = 0;
            // Counts ClientChanged events from the shared server. One is expected for the first
            // connect and a second for the reconnect.
            server.ClientChanged += (s, e) => clientChanges++;
            var device = Device(2400);

            using (var phone = new Phone(device, "Pixel", (uint)Endpoints.VridgeDiscoveryBroadcastVersion))
            {
                // The phone sees the steps in the order the server sends them: a beacon, then the
                // connection request, then the handshake messages.
                Assert.NotNull(phone.WaitFor<Beacon>());
                Assert.NotNull(phone.WaitFor<ConnectionRequest>());
                Assert.Contains(router.ConnectableMobileDevices, d => d.DisplayName == "Pixel" && d.Ip == "127.0.0.1" && d.ProtocolVersion == Endpoints.VridgeDiscoveryBroadcastVersion);

                Assert.NotNull(phone.WaitFor<Handshake1ServerIntroduction>());
                Assert.NotNull(phone.WaitFor<Handshake3ServerDirections>());
                Assert.True(WaitUntil(() => router.IsMobileLinkAlive && clientChanges == 1));
                // Reloading from disk shows that the connected device was written to the settings
                // file, not only kept in memory.
                VridgeSettings.Load();
                Assert.Equal(("Stand-in phone", 2400, "127.0.0.1"), (VridgeSettings.Current.MostRecentDevice.Name, VridgeSettings.Current.MostRecentDevice.VersionCode, VridgeSettings.Current.MostRecentDevice.IpAddress));

                phone.Disconnect();
                Assert.True(WaitUntil(() => !router.IsMobileLinkAlive));
                // A second Handshake3ServerDirections means the server ran the full handshake
                // again after the phone came back, which also raises the second ClientChanged.
                Assert.True(WaitUntil(() => phone.Received.OfType<Handshake3ServerDirections>().Count() == 2 && router.IsMobileLinkAlive && clientChanges == 2));
            }
        }

        [Fact]
        public void OldDiscoveryProtocolAndOldAppAreRefused()
        {
            using (var phone = new Phone(Device(2400), "Old protocol", 2))
            {
                // A phone announcing discovery protocol 2 is still listed, but marked as a
                // mismatch.
                Assert.True(WaitUntil(() => router.ConnectableMobileDevices.Any(d => d.DisplayName == "Old protocol" && d.ProtocolMismatch)));
                // Waiting for three beacons gives the server several rounds in which it could have
                // sent a connection request. The zero-timeout check then finds none.
                Assert.NotNull(phone.WaitFor<Beacon>(b => phone.Received.OfType<Beacon>().Count() >= 3));
                Assert.Null(phone.WaitFor<ConnectionRequest>(timeoutMs: 0));
            }

            using (var phone = new Phone(Device(2389), "Old app", (uint)Endpoints.VridgeDiscoveryBroadcastVersion))
            {
                // Version code 2389 is below the 2400 used elsewhere. The server still introduces
                // itself but stops before giving directions, and the link never comes alive.
                Assert.NotNull(phone.WaitFor<Handshake1ServerIntroduction>());
                Assert.Null(phone.WaitFor<Handshake3ServerDirections>(timeoutMs: 3000));
                Assert.False(router.IsMobileLinkAlive);
            }
        }

        [Fact]
        public void ForeignDatagramOnTheDiscoveryPortIsSkipped()
        {
            using (var udp = new UdpClient())
                udp.Send(Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1"), 19, "127.0.0.1", Endpoints.VridgeDiscoveryPort);

            using (var phone = new Phone(Device(2400), "Pixel", (uint)Endpoints.VridgeDiscoveryBroadcastVersion))
                Assert.NotNull(phone.WaitFor<Handshake3ServerDirections>());
        }

        [Fact]
        public void TrackingSyncAndControlPassBetweenPhoneAndServer()
        {
            TrackingData tracked = null;
            server.TrackingUpdate += (s, t) => tracked = t;
            using (var phone = new Phone(Device(2400), "Pixel", (uint)Endpoints.VridgeDiscoveryBroadcastVersion))
            {
                Assert.NotNull(phone.WaitFor<Handshake3ServerDirections>());
                Assert.True(WaitUntil(() => router.IsMobileLinkAlive));

                // The server echoes sync unreliably, so the phone asks again until an echo comes, as a phone syncs on and on.
                long sent = 0;
                SyncPacket sync = null;
                // Makes up to five tries of two seconds each. Each try uses a fresh timestamp and
                // matches only the echo carrying it, so a late echo from an earlier try is
                // ignored.
                for (var i = 0; i < 5 && sync == null; i++)
                {
                    sent = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    phone.Send(new SyncPacket { SourceTimestmap = sent }, ChannelId.Sync);
                    sync = phone.WaitFor<SyncPacket>(s => s.SourceTimestmap == sent, 2000);
                }
                Assert.Equal(sent, sync.SourceTimestmap);
                // The echo carries the server's own time, which must fall between sending and now
                // on the same machine.
                Assert.InRange(sync.DestinationTimestamp, sent, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

                // Head turned a quarter round, and a right-hand controller in front.
                var head = new float[] { 0, 0, -1, 0, 0, 1, 0, 0, 1, 0, 0, 0, 0, 0, 0, 1 };
                var controller = new VRController { ControllerId = 7, Orientation = new float[] { 0, 0, 0, 1 }, Position = new float[] { 0.2f, 1, -0.3f }, SuggestedHand = HandType.Right, HeadRelation = HeadRelation.Unrelated };
                phone.Send(new TrackingData { HeadPose = head, Controllers = new List<VRController> { controller } }, ChannelId.TrackingData);
                Assert.True(WaitUntil(() => tracked?.Controllers?.Count == 1 && router.Tracking.Head.LatestPose != null));
                // A quarter turn is about 1.571 rad (pi/2), so the yaw magnitude is checked within
                // 1.5 to 1.65 whatever its sign.
                var yaw = router.Tracking.Head.CurrentAbsoluteYaw;
                Assert.InRange(Math.Abs(yaw), 1.5, 1.65);
                phone.Send(new TrackingData { IsRecenterPacket = true }, ChannelId.TrackingData);
                // A recenter sets the offset to the negated current yaw, so the exact value -yaw
                // is awaited.
                Assert.True(WaitUntil(() => router.Tracking.RecenterYawOffset == -yaw));

                // ToggleCamera is static; the phone receives it as a ToggleCameraPreview control
                // packet.
                Router.ToggleCamera();
                Assert.NotNull(phone.WaitFor<ControlPacket>(c => c.Command == ControlPacket.ControlCommand.ToggleCameraPreview));

                var edited = VridgeSettings.Snapshot();
                // Flipping IsEnabled yields a value that differs from the current one whatever
                // that is, so only a push made after the edit can match.
                edited.RemoteSettings.NoloSettings.IsEnabled = !edited.RemoteSettings.NoloSettings.IsEnabled;
                using (new VridgeSettingsLock()) // not while a reload reads it
                    File.WriteAllText(VridgeSettings.SettingsPath, edited.ToString());
                VridgeSettings.Load(); // what the settings watcher does when the file changes
                // Load stands in for the watcher. The phone must then receive a settings push
                // carrying the flipped value.
                Assert.NotNull(phone.WaitFor<ControlPacket>(c => c.Command == ControlPacket.ControlCommand.SetRemoteSetings && c.RemoteSettings.NoloSettings.IsEnabled == edited.RemoteSettings.NoloSettings.IsEnabled));
            }
        }
    }
}

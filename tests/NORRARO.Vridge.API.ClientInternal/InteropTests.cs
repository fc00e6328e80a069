/*
 * Tests that drive the streaming server from the launcher's side through InteropProxy and
 * MessagingClient, using a phone stub and a driver stub as the other ends. The constructor
 * switches the current directory to the server's folder, takes its Router and points it at the
 * phone. Dispose closes the proxy, waits for the mobile link to drop and restores the directory.
 * The server reacts asynchronously, so most checks poll through WaitUntil. The "VridgeSettings"
 * collection keeps these tests from running in parallel with the other tests in that collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using NORRARO.Shared.Config;
using NORRARO.Shared.Config.Vridge;
using NORRARO.Shared.Config.Vridge.Network;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Requests;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Responses;
using NORRARO.Vridge.API.ClientInternal.Proxy;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using NORRARO.Vridge.SharedUtils.Settings.Partials;
using NORRARO.Vridge.Transmission.Communication;
using NORRARO.Vridge.Transmission.IO;
using NORRARO.Vridge.Transmission.Packets;
using NORRARO.Tests._010;
using NORRARO.Tests._013;
using RallaTix.Lib.Client.Crypto;
using RallaTix.Lib.Client.Model;
using Stubs.Driver;
using Stubs.Phone;
using Xunit;

namespace NORRARO.Tests._005
{
    /// <summary>The launcher's side (005's InteropProxy and MessagingClient) driving the streaming server.</summary>
    [Collection("VridgeSettings")]
    public class InteropTests : IDisposable
    {
        /// <summary>
        /// Read at field initialisation, before the constructor changes the directory, so Dispose
        /// can put back the directory the test runner had.
        /// </summary>
        private readonly string oldDirectory = Environment.CurrentDirectory;
        private readonly Router router;
        private readonly InteropProxy proxy = new InteropProxy();

        public InteropTests()
        {
            // Relative paths, such as "Config/service.bin" in the Gamewarp test, resolve against
            // the server's folder from here on.
            Environment.CurrentDirectory = StreamingServer.Folder;
            router = StreamingServer.Router;
            StreamingServer.PointAtThePhone();
        }

        public void Dispose()
        {
            proxy.Dispose();
            // Lets the next test's phone meet a router with no mobile link. The result is ignored,
            // so after 15 s Dispose goes on anyway.
            WaitUntil(() => !router.IsMobileLinkAlive);
            Environment.CurrentDirectory = oldDirectory;
        }

        /// <summary>
        /// Polls every 20 ms until the condition holds or the deadline passes. It returns one last
        /// evaluation, so a condition that turns true right at the deadline still counts; the
        /// default 15000 ms allows about 750 polls.
        /// </summary>
        private static bool WaitUntil(Func<bool> condition, int timeoutMs = 15000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition() && DateTime.UtcNow < end)
                Thread.Sleep(20);
            return condition();
        }

        /// <summary>
        /// Opens the log with FileShare.ReadWrite so the server's logger can keep writing. Seeking
        /// to an earlier file length returns only the text appended since then.
        /// </summary>
        private static string LogAfter(string log, long offset)
        {
            using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                reader.BaseStream.Seek(offset, SeekOrigin.Begin);
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void StatusScanAndMoonlightFollowThePhone()
        {
            // Set from the messaging client's event and read by the polling below; it holds only
            // the latest string event.
            string message = null;
            using (var messages = new MessagingClient())
            {
                messages.StringEvent += (s, m) => message = m;
                Assert.Equal(InteropRepCode.StatusAlive, proxy.CheckStatus());

                var device = new DeviceDefinition { Name = "Stand-in phone", Type = DeviceType.Daydream, RefreshRateHz = VridgeSettings.Current.FPS, Version = "2.8.0", VersionCode = 2400 };
                // The phone announces itself with the current discovery broadcast version.
                // Receiving Handshake3ServerDirections shows that the server has answered its
                // handshake.
                using (var phone = new Phone(device, "Scanned", (uint)Endpoints.VridgeDiscoveryBroadcastVersion))
                {
                    Assert.NotNull(phone.WaitFor<Handshake3ServerDirections>());
                    // ProtocolMismatch is expected false because the phone uses the server's own
                    // broadcast version.
                    Assert.Contains(proxy.GetConnectableDevices(), d => d.DisplayName == "Scanned" && d.Ip == "127.0.0.1" && !d.ProtocolMismatch);
                    // The status becomes MobileConnected only after the connection completes, so
                    // it is polled rather than read once.
                    Assert.True(WaitUntil(() => proxy.CheckStatus() == InteropRepCode.StatusMobileConnected));
                    Assert.True(proxy.IsOnline);

                    Assert.True(proxy.SetMoonlight(true));
                    Assert.NotNull(phone.WaitFor<ControlPacket>(c => c.Command == ControlPacket.ControlCommand.SwitchFromRegularToMoonlight));
                    Assert.True(proxy.SetMoonlight(false));
                    Assert.NotNull(phone.WaitFor<ControlPacket>(c => c.Command == ControlPacket.ControlCommand.SwitchFromMoonlightToRegular));

                    // The phone reports that it lacks moonlight support; the server must pass this
                    // on as a messaging event.
                    phone.Send(new ControlPacket { Command = ControlPacket.ControlCommand.MobileDoesntSupportMoonlight }, ChannelId.Control);
                    Assert.True(WaitUntil(() => message == MessagingClient.Events.MoonlightNeedsToBeDisabled));
                }
            }
        }

        [Fact]
        public void OutputSettingsSetTheResolutionAndBitrateTheServerStreamsAt() => SettingsReloads.Run(() =>
        {
            // The test changes the server's output settings, so it keeps the current values for
            // the finally block to restore.
            var (resolution, bitrate) = (VridgeSettings.Current.Resolution, VridgeSettings.Current.BitrateMbps);
            try
            {
                // What the encoder and the capture read when they start.
                (Resolution, int) Streamed() => (VridgeSettings.Current.Resolution, VridgeSettings.Current.BitrateMbps);
                // The third OutputSettings argument is the bitrate in Mbps, as the assertion on
                // Streamed shows; the reply must arrive within 2000 ms.
                var request = new InteropRequest(InteropReqCode.SetOutputSettings) { OutputSettings = new OutputSettings(1280, 720, 20, null) };
                Assert.Equal(InteropRepCode.Ok, proxy.SendMessage<InteropReply>(request, 2000).Code);
                Assert.Equal((new Resolution(1280, 720), 20), Streamed());

                // The debug window's request: 1920 x 1080 at 10 Mbps.
                proxy.TestDesktopToEnet("127.0.0.1");
                Assert.Equal((new Resolution(1920, 1080), 10), Streamed());
            }
            finally { proxy.SendMessage<InteropReply>(new InteropRequest(InteropReqCode.SetOutputSettings) { OutputSettings = new OutputSettings(resolution.Width, resolution.Height, bitrate, null) }, 2000); }
        });

        [Fact]
        public void StopSteamvrAndLegacyGameReachTheServer()
        {
            // The driver stub connects as the server's driver, so it receives whatever the server
            // sends when streaming stops.
            using (var driver = new Driver())
            {
                driver.Connect();
                Assert.True(proxy.StopStreaming());
                var stopped = false;
                // Each take waits up to 10 s. Other packets are skipped, and the loop ends at the
                // first StopStream or when nothing arrives in time.
                while (!stopped && driver.Received.TryTake(out var p, 10000))
                    stopped = p.Type == PacketType.StopStream;
                Assert.True(stopped);
            }

            // A fresh GUID-named folder guarantees that missing.exe does not exist.
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            Assert.Equal(StartStatus.IncorrectPath, proxy.StartLegacyGame(Path.Combine(dir, "missing.exe")));
            // A program that prints its usage and ends: Mono's assembly linker, copied as the game.
            var game = Path.Combine(dir, "game.exe");
            // al.exe is taken from the folder of the assembly that defines object, which is the
            // runtime's own directory.
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "al.exe"), game);
            Assert.Equal(StartStatus.Started, proxy.StartLegacyGame(game));

            // No SteamVR here: configuring it fails on the server, which logs it.
            var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", Process.GetCurrentProcess().ProcessName + ".log");
            // The log length before the call lets LogAfter read only what this StartSteamvr
            // produced.
            var logged = new FileInfo(log).Length;
            // The request itself is accepted; the failure shows up only later, in the server's
            // log.
            Assert.True(proxy.StartSteamvr());
            Assert.True(WaitUntil(() => LogAfter(log, logged).Contains("Error while starting SteamVR")));
        }

        [Fact]
        public void GamewarpStaysRefusedWithoutAValidServiceFile()
        {
            var file = Path.Combine("Config", "service.bin");
            File.Delete(file);
            // With no service file present, refreshing must leave Gamewarp refused.
            router.RefreshServices();
            Assert.False(router.StartGamewarp());

            // A service file signed by another key than the built-in one: refused and deleted.
            CryptoHelper.Init(new[] { new RSACryptoServiceProvider(2048).ToXmlString(true) });
            var foreign = new CryptoMessage(new ServiceContainerDTO("machine"), 0, CryptoMessage.MessageType.PremiumData);
            CryptoHelper.InitPublic();
            // The message is written as JSON, protected with DPAPI under Consts.Entropy at machine
            // scope, which is the form the server reads the file in.
            File.WriteAllBytes(file, ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(foreign)), Consts.Entropy, DataProtectionScope.LocalMachine));
            // Refreshing rejects the file with a SecurityException and deletes it, which the next
            // assertion checks.
            Assert.Throws<SecurityException>(() => router.RefreshServices());
            Assert.False(File.Exists(file));
            Assert.False(router.StartGamewarp());
        }
    }
}

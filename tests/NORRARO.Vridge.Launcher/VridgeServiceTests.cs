/*
 * Runs each VridgeService scenario in a host process of its own and judges it by that process's
 * exit code. The scenarios live here as public static jobs. For each test, the xUnit side copies
 * its output folder to a temporary directory and writes a script that runs Host.exe on one job and
 * records its exit status. It then runs that script under timeout, unshare -n with the loopback
 * brought up, and xvfb-run. Inside, a job starts the launcher's service, drives phone, driver and
 * popup objects against it, and asserts on the service's events and status. Afterwards the exit
 * status, the host's output and the server's log are read back.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using NORRARO.Shared.Config;
using NORRARO.Shared.Config.Vridge.Network;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Responses;
using NORRARO.Vridge.API.ClientInternal.Proxy;
using NORRARO.Vridge.Launcher.Services;
using NORRARO.Vridge.Launcher.ViewModels;
using NORRARO.Vridge.Launcher.ViewModels.Integrations;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using NORRARO.Vridge.SharedUtils.Settings.Partials;
using NORRARO.Vridge.Transmission.Communication;
using NORRARO.Vridge.Transmission.Packets;
using Stubs.Phone;
using Xunit;

namespace NORRARO.Tests._001
{
    /// <summary>
    /// The launcher's link to the streaming server, run as the launcher runs it: VridgeService in a
    /// process of its own (tests/NORRARO.Vridge.Launcher/Host, in a copy of this folder) inside its own loopback-only
    /// network namespace, where it starts the streaming server beside it; the phone and the driver
    /// stand-ins run in that process too (see <see cref="VridgeServiceJobs"/>).
    /// </summary>
    public class VridgeServiceTests
    {
        static (string rc, string output, string serverLog) Run(string job)
        {
            // Every run gets a fresh folder, so config, logs and Games from one job never reach
            // another.
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            try
            {
                // The host needs the test assembly and all its dependencies beside it, so every
                // file in the output folder is copied.
                foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                    File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
                // After the launcher's process, waits for the server to let its interop port go.
                File.WriteAllText(Path.Combine(dir, "job.sh"),
                    $"mono Host.exe NORRARO.Tests.dll {typeof(VridgeServiceJobs).FullName} {job} >> host.out 2>&1; echo $? > rc\n" +
                    "for i in $(seq 50); do ss -ltn | grep -q :38225 || break; sleep 0.2; done\n");
                // timeout kills the whole run after 150 seconds. unshare -n gives a network
                // namespace of its own whose loopback starts down, so ip link brings it up.
                // xvfb-run -a provides a display on a free server number.
                var start = new ProcessStartInfo("timeout", "150 unshare -n sh -c \"ip link set lo up && exec xvfb-run -a sh job.sh\"") { WorkingDirectory = dir, UseShellExecute = false };
                // TMPDIR points at the run folder, so temporary files the processes create are
                // deleted with it.
                start.EnvironmentVariables["TMPDIR"] = dir;
                using (var p = Process.Start(start))
                    p.WaitForExit();
                // A file that was never written reads as empty; a missing rc therefore fails in
                // Passes.
                string Read(string path) => File.Exists(Path.Combine(dir, path)) ? File.ReadAllText(Path.Combine(dir, path)).Trim() : "";
                return (Read("rc"), Read("host.out"), Read("Logs/NORRARO.Vridge.Transmission.log"));
            }
            finally
            {
                // The folder is removed even when the run fails.
                Directory.Delete(dir, true);
            }
        }

        static string Passes(string job)
        {
            var (rc, output, serverLog) = Run(job);
            // Only exit code 0 passes; otherwise the host's output, holding the inner exception,
            // becomes the failure message.
            Assert.True(rc == "0", output);
            // The server log is returned for tests that check what the server wrote.
            return serverLog;
        }

        [Fact]
        public void ServerStartsControlledAndItsStatusFollowsThePhoneOnTheCreatingThreadsContext() => Passes(nameof(VridgeServiceJobs.ServerStartAndStatus));

        [Fact]
        public void MissedRepliesGiveTheFailureAnswerAndTheLauncherGoesOn() => Passes(nameof(VridgeServiceJobs.MissedReplies));

        [Fact]
        public void FoundPhoneIsOfferedSkippedWhileIgnoredAndLinksOnceAccepted() => Passes(nameof(VridgeServiceJobs.PhoneFoundAndAccepted));

        [Fact]
        public void ManualIpConnectsToAPhoneNoBroadcastReaches() => Passes(nameof(VridgeServiceJobs.ManualIp));

        [Fact]
        public void DisconnectLetsThePhoneGoAndKeepsItFromBeingTakenAgainAtOnce() => Passes(nameof(VridgeServiceJobs.Disconnect));

        [Fact]
        public void PlayAndStop()
        {
            var log = Passes(nameof(VridgeServiceJobs.PlayAndStop));
            // The StartSteamvr request reaches the server, which logs its failure to configure it.
            Assert.Contains("Error while starting SteamVR", log);
        }

        [Fact]
        public void MoonlightReachesThePhoneAndAPhoneWithoutItAsksToTurnItOff() => Passes(nameof(VridgeServiceJobs.Moonlight));

        [Fact]
        public void MoonlightCardsMadeAgainAndDroppedAreLetGo() => Passes(nameof(VridgeServiceJobs.DroppedMoonlightCard));
    }

    /// <summary>The jobs, run by the launcher's process (tests/NORRARO.Vridge.Launcher/Host) in the copied folder.</summary>
    public static class VridgeServiceJobs
    {
        /// <summary>
        /// A queue of the service's event names in the order they were raised.
        /// </summary>
        class Events : BlockingCollection<string>
        {
            public Events(VridgeService service)
            {
                service.Connected += (s, e) => Add("Connected");
                service.Disconnected += (s, e) => Add("Disconnected");
                service.StreamStarted += (s, e) => Add("StreamStarted");
                service.StreamEnded += (s, e) => Add("StreamEnded");
            }

            /// <summary>
            /// Waits up to 15 s by default and returns "nothing" on timeout, which tests compare
            /// against directly.
            /// </summary>
            public string Next(int timeoutMs = 15000) => TryTake(out var name, timeoutMs) ? name : "nothing";
        }

        /// <summary>A UI thread's context: what is posted to it runs in order on its one thread.</summary>
        class ThreadContext : SynchronizationContext
        {
            /// <summary>
            /// Callbacks wait here until the context's thread takes them, first in, first out.
            /// </summary>
            readonly BlockingCollection<Action> posted = new BlockingCollection<Action>();
            public readonly Thread Thread;

            public ThreadContext()
            {
                // A single background thread runs the callbacks one at a time, and it does not
                // keep the host alive once the job returns.
                Thread = new Thread(() => { foreach (var run in posted.GetConsumingEnumerable()) run(); }) { IsBackground = true };
                Thread.Start();
            }

            /// <summary>
            /// Post only queues the callback, which then runs on Thread instead of the caller.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state) => posted.Add(() => callback(state));
        }

        static VridgeService Start()
        {
            // Initialises the launcher as AppType.Launcher before the service singleton is first
            // used.
            StartupCommon.Init(AppType.Launcher);
            var service = VridgeService.Instance;
            // Allows up to a minute for the status to reach Alive.
            Assert.True(WaitUntil(() => service.LastStatus == ConnectionStatus.Alive, 60000));
            return service;
        }

        /// <summary>
        /// A phone advertising the current discovery broadcast version; disposing it ends the
        /// phone.
        /// </summary>
        static Phone NewPhone(string name = "Pixel") => new Phone(
            new DeviceDefinition { Name = "Stand-in phone", Type = DeviceType.Daydream, RefreshRateHz = 60, Version = "2.8.0", VersionCode = 2400 },
            name, (uint)Endpoints.VridgeDiscoveryBroadcastVersion);

        static bool WaitUntil(Func<bool> condition, int timeoutMs = 15000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition() && DateTime.UtcNow < end)
                Thread.Sleep(50);
            // One last evaluation after the deadline, so the result reflects the final state.
            return condition();
        }

        static PhoneDefinition NextPhone(VridgeService service)
        {
            PhoneDefinition phone = null;
            // Polls until the service offers a WiFi device; returns null if none appears within 15
            // s.
            WaitUntil(() => (phone = service.GetNextConnectableDevice(ConnectionType.WiFi)) != null);
            return phone;
        }

        /// <summary>The phone on this machine, entered by hand as the manual-IP popup answers it.</summary>
        static void ConnectByHand(VridgeService service)
        {
            // The popup hands back a pending answer; executing the connect command with the
            // entered address completes it.
            var popups = new PhonePopupViewModel();
            var answer = popups.OpenManualIPPopup();
            popups.ManualIP = "127.000.000.001";
            popups.ConnectManualIPCommand.Execute(null);
            // Result blocks until the command has produced the phone, which is then linked.
            service.SetConnection(answer.Result);
        }

        /// <summary>A program that prints its usage and ends: Mono's assembly linker, copied as the game.</summary>
        static string Game()
        {
            // The game path lies under the job's copied folder.
            var game = Path.Combine(Environment.CurrentDirectory, "Games", "game.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(game));
            // al.exe is looked up beside the core library's assembly, in Mono's framework folder,
            // and overwrites any earlier copy.
            File.Copy(Path.Combine(Path.GetDirectoryName(typeof(object).Assembly.Location), "al.exe"), game, true);
            return game;
        }

        public static void ServerStartAndStatus()
        {
            var ui = new ThreadContext();
            // The context is set on the thread that creates the service, so the service's events
            // should be raised through it.
            SynchronizationContext.SetSynchronizationContext(ui);
            var service = Start();
            var threads = new ConcurrentQueue<Thread>();
            service.Connected += (s, e) => threads.Enqueue(Thread.CurrentThread);
            service.Disconnected += (s, e) => threads.Enqueue(Thread.CurrentThread);
            var events = new Events(service);
            // The manual entry is made before the phone starts, so the server beacons to it as
            // soon as it is up.
            ConnectByHand(service);
            using (var phone = NewPhone())
            {
                Assert.Equal("Connected", events.Next());
                Assert.Equal(ConnectionStatus.Connected, service.LastStatus);
                phone.Disconnect();
                Assert.Equal("Disconnected", events.Next());
                // Dropped by the phone, the link is made again while the phone still runs.
                Assert.Equal("Connected", events.Next());
            }
            // Disposing the phone ends the second link.
            Assert.Equal("Disconnected", events.Next());
            Assert.Equal(ConnectionStatus.Alive, service.LastStatus);
            // Four events were raised, two Connected and two Disconnected, and every one ran on
            // the context's thread.
            Assert.Equal(new[] { ui.Thread, ui.Thread, ui.Thread, ui.Thread }, threads);
        }

        /// <summary>The server stopped (SIGSTOP) answers nothing; once it goes on (SIGCONT), so does the launcher.</summary>
        public static void MissedReplies()
        {
            var service = Start();
            var events = new Events(service);
            // A path that does not exist, which normally gives IncorrectPath.
            var missing = Path.Combine(Environment.CurrentDirectory, "missing.exe");
            // Signals the children of the host process, which include the streaming server it
            // started.
            void Signal(string signal) => Process.Start("pkill", $"-{signal} -P {Process.GetCurrentProcess().Id}").WaitForExit();
            Signal("STOP");
            try
            {
                // With the server stopped, the same missing path gives UndefinedError instead of
                // IncorrectPath.
                Assert.Equal(StartStatus.UndefinedError, service.StartLegacyGame(missing));
                // Stopping still goes ahead without a reply, and StreamEnded is still raised.
                service.StopStreaming();
            }
            finally { Signal("CONT"); }
            Assert.Equal("StreamEnded", events.Next());
            Assert.True(WaitUntil(() => service.LastStatus == ConnectionStatus.Alive));
            // Once the server runs again, the path is judged as usual.
            Assert.Equal(StartStatus.IncorrectPath, service.StartLegacyGame(missing));
        }

        /// <summary>
        /// The server's discovery broadcast reaches no phone on this machine (Mono reports the loopback
        /// as not up, and a phone bound to 127.0.0.1 takes no broadcast), so the phone is reached by the
        /// beacons sent to the address entered by hand. Its app speaks a newer discovery protocol, which
        /// the server links only once the user accepts it; it reports the name it is known by here, so
        /// that it is still beaconed once the launcher names it in the settings.
        /// </summary>
        public static void PhoneFoundAndAccepted()
        {
            var service = Start();
            var events = new Events(service);
            ConnectByHand(service);
            // The newer version code and a broadcast version one above the current one cause the
            // protocol mismatch; the manual-connection name keeps the phone beaconed.
            using (new Phone(new DeviceDefinition { Name = "Stand-in phone", Type = DeviceType.Daydream, RefreshRateHz = 60, Version = "2.9.0", VersionCode = 2500 },
                       StaticValues.ManualConnectionDeviceName, (uint)Endpoints.VridgeDiscoveryBroadcastVersion + 1))
            {
                var found = NextPhone(service);
                // The phone is found at the loopback address and flagged as a protocol mismatch,
                // so it is not linked by itself.
                Assert.Equal(("127.0.0.1", true), (found.Ip, found.ProtocolMismatch));
                // Once ignored, the phone is offered on neither WiFi nor USB right away, but
                // polling gets it offered again.
                service.IgnorePhone(found, 2);
                Assert.Null(service.GetNextConnectableDevice(ConnectionType.WiFi));
                Assert.Null(service.GetNextConnectableDevice(ConnectionType.USB));
                Assert.NotNull(NextPhone(service));
                // Still Alive, so nothing was linked while the phone was ignored.
                Assert.Equal(ConnectionStatus.Alive, service.LastStatus);

                // Accepting the phone links it, after which no other device is offered.
                service.SetConnection(found);
                Assert.Equal("Connected", events.Next());
                Assert.Null(service.GetNextConnectableDevice(ConnectionType.WiFi));
            }
        }

        public static void ManualIp()
        {
            var service = Start();
            var events = new Events(service);
            using (NewPhone())
            {
                // Three seconds with only broadcast discovery give no phone, showing that the
                // broadcast does not reach it.
                Thread.Sleep(3000);
                Assert.Null(service.GetNextConnectableDevice(ConnectionType.WiFi));
                ConnectByHand(service);
                // The manual entry reaches the same phone.
                Assert.Equal("Connected", events.Next());
            }
        }

        public static void Disconnect()
        {
            var service = Start();
            var events = new Events(service);
            ConnectByHand(service);
            using (NewPhone())
            {
                Assert.Equal("Connected", events.Next());
                // Right after the call the status is Disconnecting; Disconnected follows.
                service.Disconnect(true);
                Assert.Equal(ConnectionStatus.Disconnecting, service.LastStatus);
                Assert.Equal("Disconnected", events.Next());
                // The flag is still set after the event.
                Assert.True(service.RecentlyDisconnect);
                // For three seconds the running phone is not linked again, and the status returns
                // to Alive.
                Assert.Equal("nothing", events.Next(3000));
                Assert.Equal(ConnectionStatus.Alive, service.LastStatus);
            }
        }

        public static void PlayAndStop()
        {
            var service = Start();
            var events = new Events(service);
            using (var driver = new Stubs.Driver.Driver())
            {
                // The driver must be connected for the StopStream packet to be observed.
                driver.Connect();
                // No SteamVR here: the server takes the request and fails to configure it (its log).
                Assert.True(service.StartSteamvr());

                var dir = Path.Combine(Environment.CurrentDirectory, "Games");
                Directory.CreateDirectory(dir);
                // A missing file gives IncorrectPath.
                Assert.Equal(StartStatus.IncorrectPath, service.StartLegacyGame(Path.Combine(dir, "missing.exe")));
                // An existing file that cannot be run gives AccessDenied.
                Assert.Equal(StartStatus.AccessDenied, service.StartLegacyGame("/proc/version"));
                var broken = Path.Combine(dir, "broken.exe");
                File.WriteAllText(broken, "no program");
                // A file holding text that is not a program gives UndefinedError.
                Assert.Equal(StartStatus.UndefinedError, service.StartLegacyGame(broken));
                // A real program gives Started.
                Assert.Equal(StartStatus.Started, service.StartLegacyGame(Game()));

                service.StopStreaming();
                var stopped = false;
                // Reads the driver's packets, waiting up to 10 s for each, until a StopStream
                // arrives or none comes.
                while (!stopped && driver.Received.TryTake(out var packet, 10000))
                    stopped = packet.Type == PacketType.StopStream;
                Assert.True(stopped);
                Assert.Equal("StreamEnded", events.Next());

                // Here StartGamewarp returns false.
                Assert.False(service.StartGamewarp());
            }
        }

        public static void Moonlight()
        {
            var service = Start();
            var events = new Events(service);
            var messages = new BlockingCollection<string>();
            // Collects the strings the messenger reports, to check the phone's answer.
            service.Messenger.StringEvent += (s, m) => messages.Add(m);
            ConnectByHand(service);
            using (var phone = NewPhone())
            {
                Assert.Equal("Connected", events.Next());
                Assert.True(service.SetMoonlight(true));
                // The phone must receive the command to switch from regular streaming to
                // moonlight.
                Assert.NotNull(phone.WaitFor<ControlPacket>(c => c.Command == ControlPacket.ControlCommand.SwitchFromRegularToMoonlight));

                // The phone answers that it cannot do it, and the service reports the
                // MoonlightNeedsToBeDisabled event string.
                phone.Send(new ControlPacket { Command = ControlPacket.ControlCommand.MobileDoesntSupportMoonlight }, ChannelId.Control);
                Assert.True(messages.TryTake(out var message, 10000));
                Assert.Equal(MessagingClient.Events.MoonlightNeedsToBeDisabled, message);
            }
        }

        public static void DroppedMoonlightCard()
        {
            Start();
            var dropped = NewMoonlightCard();
            // Collecting twice around waiting for finalizers also frees objects released by
            // finalizers, so IsAlive false means nothing else holds the view-model.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            Assert.False(dropped.IsAlive);
        }

        /// <summary>
        /// Without NoInlining, the new view-model could stay referenced from the calling method's
        /// frame while the collections run.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        static WeakReference NewMoonlightCard() => new WeakReference(new MoonlightIntegrationConfigViewModel().GetNewViewModel());
    }
}

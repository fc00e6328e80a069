// The phone stand-in as a console program (see Phone.cs): it answers the server's discovery,
// connects, runs the handshake with the device it is given, then sends a tracking packet every
// 100 ms and a sync packet every second, and prints every packet the server sends.
// Usage: Phone.exe [--name NAME] [--protocol N] [--device device.json] [--server 127.0.0.1]
// device.json holds a DeviceDefinition (as MostRecentDevice in Config/vridge.cfg).
// Commands on stdin: video on | video off | nomoonlight | recenter | disconnect | quit
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;
using NORRARO.Shared.Config;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using NORRARO.Vridge.SharedUtils.Settings.Partials;
using NORRARO.Vridge.Transmission.Communication;
using NORRARO.Vridge.Transmission.Packets;
using NORRARO.Vridge.Transmission.Packets.Utility;

namespace Stubs.Phone
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string Arg(string name, string fallback)
            {
                var i = Array.IndexOf(args, name);
                return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
            }

            var devicePath = Arg("--device", null);
            var device = devicePath != null
                ? JsonConvert.DeserializeObject<DeviceDefinition>(File.ReadAllText(devicePath))
                : new DeviceDefinition { Name = "Stand-in phone", Type = DeviceType.Daydream, RefreshRateHz = 60, Version = "2.8.0", VersionCode = 2400 };

            using (var phone = new Phone(device, Arg("--name", device.Name), uint.Parse(Arg("--protocol", Endpoints.VridgeDiscoveryBroadcastVersion.ToString())), Arg("--server", "127.0.0.1")))
            {
                phone.PacketReceived += (channel, packet) => Console.WriteLine($"{channel}: {Describe(packet)}");
                new Thread(() => SendTracking(phone)) { IsBackground = true }.Start();
                Console.WriteLine($"Phone {phone.PhoneName} waiting for the server's beacons.");

                string line;
                while ((line = Console.ReadLine()) != null && line != "quit")
                {
                    if (line == "video on" || line == "video off")
                        phone.Send(new ControlPacket { Command = ControlPacket.ControlCommand.SetTrackingOnly, BoolParam = line == "video off" }, ChannelId.Control);
                    else if (line == "nomoonlight")
                        phone.Send(new ControlPacket { Command = ControlPacket.ControlCommand.MobileDoesntSupportMoonlight }, ChannelId.Control);
                    else if (line == "recenter")
                        phone.Send(new TrackingData { IsRecenterPacket = true }, ChannelId.TrackingData);
                    else if (line == "disconnect")
                        phone.Disconnect();
                }
            }
        }

        /// <summary>An upright head at the origin, as a 4x4 matrix, and a sync packet each second.</summary>
        private static void SendTracking(Phone phone)
        {
            var identity = new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };
            for (var tick = 0; ; tick++)
            {
                Thread.Sleep(100);
                if (!phone.IsConnected) continue;
                phone.Send(new TrackingData { HeadPose = identity }, ChannelId.TrackingData);
                if (tick % 10 == 0)
                    phone.Send(new SyncPacket { SourceTimestmap = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }, ChannelId.Sync);
            }
        }

        public static string Describe(ProtoPacket packet)
        {
            switch (packet)
            {
                case FrameData f:
                    return $"frame {f.FrameIndex} {f.Codec} {f.Width}x{f.Height}, {f.Data?.Length ?? 0} bytes, flags {f.FrameFlags}";
                case AudioData a:
                    return $"audio, {a.Data?.Length ?? 0} bytes";
                case ControlPacket c:
                    return $"control {c.Command} {c.BoolParam}" + (c.RemoteSettings != null ? " " + JsonConvert.SerializeObject(c.RemoteSettings) : "");
                case NotificationPacket n:
                    return $"notification {n.Notification} {n.IntParam} {n.NotificationText}";
                case SyncPacket s:
                    return $"sync {s.SourceTimestmap} -> {s.DestinationTimestamp}";
                case Beacon b:
                    return $"beacon {b.Timestamp}";
                default:
                    return packet?.GetType().Name ?? "unreadable packet";
            }
        }
    }
}

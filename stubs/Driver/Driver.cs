// Stand-in for the SteamVR driver of the streaming server (013): the client of its two named pipes
// (SharedStrings.PipeNameIn, written by the driver, then SharedStrings.PipeNameOut, read by it), framed
// [int32 length][int32 PacketType][payload] as 004's Packet. It prints every packet the server sends,
// decoded with the project's types (head pose, 006's driver VRController, FPS, licence status, stop),
// keeps them in Received, and sends the driver's packets: haptic feedback (013's HapticFeedbackPayload),
// trial time left (int32 seconds) and VR frame info (013's FrameInfo). No SteamVR or GPU is behind it.
// Run: mono Driver.exe, then type lines: haptic <controllerId> <duration> | trial <seconds> |
// frame <texHandle1> <texHandle2> <mutexName> | quit.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using NORRARO.Shared.Config.Vridge.Network;
using NORRARO.Vridge.Transmission;
using NORRARO.Vridge.Transmission.Packets.old_Payloads;
using VRController = NORRARO.Vridge.API.Server.VridgeInterop.OpenVR.VRController;

namespace Stubs.Driver
{
    public class Driver : IDisposable
    {
        private NamedPipeClientStream toServer, fromServer;
        private readonly object sendLock = new object();

        public BlockingCollection<Packet> Received { get; } = new BlockingCollection<Packet>();
        public ManualResetEventSlim Closed { get; } = new ManualResetEventSlim();

        /// <summary>Connects as the driver does: the server's In pipe first, then its Out pipe.</summary>
        public void Connect(int timeoutMs = 10000)
        {
            toServer = new NamedPipeClientStream(".", SharedStrings.PipeNameIn, PipeDirection.Out);
            toServer.Connect(timeoutMs);
            fromServer = new NamedPipeClientStream(".", SharedStrings.PipeNameOut, PipeDirection.In);
            fromServer.Connect(timeoutMs);
            new Thread(ReadingLoop) { IsBackground = true }.Start();
        }

        private void ReadingLoop()
        {
            try
            {
                var header = new byte[8];
                while (ReadFully(header))
                {
                    var data = new byte[BitConverter.ToInt32(header, 0)];
                    if (!ReadFully(data)) break;
                    var packet = new Packet((PacketType)BitConverter.ToInt32(header, 4), data);
                    Console.WriteLine("<- " + Describe(packet));
                    Received.Add(packet);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
            Console.WriteLine("server closed the pipe");
            Closed.Set();
        }

        private bool ReadFully(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
                if ((n = fromServer.Read(buffer, read, buffer.Length - read)) == 0)
                    return false;
            return true;
        }

        public static string Describe(Packet p)
        {
            switch (p.Type)
            {
                case PacketType.SetTargetFps:
                    return "target fps " + BitConverter.ToInt32(p.Data, 0);
                case PacketType.LicenseStatus:
                    return "steam licence " + BitConverter.ToBoolean(p.Data, 0);
                case PacketType.HeadOrientation when p.Length == 5:
                    return $"head state {p.Data[0]} ({BitConverter.ToInt32(p.Data, 1)})";
                case PacketType.HeadOrientation:
                    var f = HeadPose(p);
                    return $"head pose q=({f[0]:F3} {f[1]:F3} {f[2]:F3} {f[3]:F3}) p=({f[4]:F3} {f[5]:F3} {f[6]:F3})";
                case PacketType.ControllerData:
                    var c = NORRARO.Vridge.API.Server.Helpers.ByteArrayToStruct<VRController>(p.Data);
                    var m = c.OrientationMatrix;
                    return $"controller {c.ControllerId} status {c.Status} role {c.Role} type {c.ControllerType} " +
                           $"p=({m[3]:F3} {m[7]:F3} {m[11]:F3})";
                case PacketType.StopStream:
                    return "stop stream";
                default:
                    return $"{p.Type} ({p.Length} bytes)";
            }
        }

        /// <summary>The 7 floats of a head-pose packet: quaternion x y z w, position x y z.</summary>
        public static float[] HeadPose(Packet p)
        {
            var f = new float[7];
            Buffer.BlockCopy(p.Data, 0, f, 0, 28);
            return f;
        }

        public void Send(Packet p)
        {
            lock (sendLock)
            {
                var bytes = p.ToByteArray();
                toServer.Write(bytes, 0, bytes.Length);
                toServer.Flush();
            }
        }

        public void SendHaptic(int controllerId, ushort duration, uint timestamp) =>
            Send(new Packet(PacketType.HapticFeedback, Packet.CreatePayload(new HapticFeedbackPayload
                { ControllerId = controllerId, Duration = duration, Timestamp = timestamp })));

        public void SendTrialTimeLeft(int seconds) =>
            Send(new Packet(PacketType.TrialTimeLeft, BitConverter.GetBytes(seconds)));

        /// <summary>FrameInfo's fields are read-only (the real driver writes the bytes): set on a boxed copy.</summary>
        public void SendFrameInfo(int texHandle1, int texHandle2, string mutexName, bool yInverted = false)
        {
            object info = new FrameInfo();
            void Set(string field, object value) => typeof(FrameInfo).GetField(field).SetValue(info, value);
            Set(nameof(FrameInfo.ProcessId), Process.GetCurrentProcess().Id);
            Set(nameof(FrameInfo.TexHandle1), texHandle1);
            Set(nameof(FrameInfo.TexHandle2), texHandle2);
            Set(nameof(FrameInfo.MutexName), mutexName);
            Set(nameof(FrameInfo.YInverted), yInverted);
            Send(new Packet(PacketType.FrameInfo, Packet.CreatePayload(info)));
        }

        public void Dispose()
        {
            toServer?.Dispose();
            fromServer?.Dispose();
        }

        public static void Main()
        {
            using var driver = new Driver();
            Console.WriteLine("connecting to the streaming server's pipes...");
            driver.Connect(Timeout.Infinite);
            Console.WriteLine("connected");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var a = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (a.Length == 0) continue;
                try
                {
                    switch (a[0])
                    {
                        case "haptic": driver.SendHaptic(int.Parse(a[1]), ushort.Parse(a[2]), 0); break;
                        case "trial": driver.SendTrialTimeLeft(int.Parse(a[1])); break;
                        case "frame": driver.SendFrameInfo(int.Parse(a[1]), int.Parse(a[2]), a[3]); break;
                        case "quit": return;
                        default: Console.WriteLine("haptic <id> <duration> | trial <seconds> | frame <h1> <h2> <mutex> | quit"); break;
                    }
                }
                catch (Exception e) when (e is IOException || e is FormatException || e is IndexOutOfRangeException)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }
    }
}

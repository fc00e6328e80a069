/*
 * Serves a VR-side client over two named pipes, one inbound and one outbound, accepting clients
 * one after another on a background thread that the constructor starts. Each message is framed as
 * a 4-byte length, a 4-byte type and the payload, written by Send and parsed by ReadingLoop. Every
 * accepted client gets a reading thread and a sending thread tied to cancellation token sources. A
 * newer client cancels and replaces those sources, and a write failure or DisconnectCurrentClient
 * also cancels them, so the old loops wind down and close their pipes. Incoming frame info, haptic
 * and trial-time packets are handed to the Router singleton.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using NORRARO.Shared.Config.Vridge.Network;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.Transmission.D3D11;
using NORRARO.Vridge.Transmission.Diagnostic;
using NORRARO.Vridge.Transmission.Status;
using NORRARO.Vridge.Transmission.Utils;
using Extensions = NORRARO.Vridge.Transmission.Utils.Extensions;

namespace NORRARO.Vridge.Transmission.IO
{
    class VRCommServer
    {
        /// <summary>
        /// Wait in milliseconds before retrying after a pipe could not be created or connected.
        /// </summary>
        private const int RetryDelayMs = 1000;
        /// <summary>
        /// Cap on the first payload allocation; larger payloads grow from this size in ReadPayload.
        /// </summary>
        private const int InitialPayloadBufferSize = 64 * 1024;

        private NamedPipeServerStream streamIn;
        private NamedPipeServerStream streamOut;

        private Thread sendingThread;
        private Thread readingThread;

        /// <summary>
        /// Packets taken and written by SendingLoop; Send itself writes straight to the pipe
        /// without going through it.
        /// </summary>
        private readonly BlockingCollection<Packet> packetOutQueue = new BlockingCollection<Packet>();

        /// <summary>
        /// Replaced for every new client; each loop keeps the source it started with, so cancelling
        /// one client's loops does not reach the next client's.
        /// </summary>
        private CancellationTokenSource
            outCancellationTokenSource = new CancellationTokenSource(),
            inCancellationTokenSource = new CancellationTokenSource();

        /// <summary>
        /// Keeps the three writes of one packet together when several threads send at once.
        /// </summary>
        private readonly object lockSending = new object();

        public VRCommServer()
        {
            // Background thread, so the endless accept loop does not keep the process alive.
            var listenThread = new Thread(AwaitNextClient) {IsBackground = true};
            listenThread.Start();
        }
        public void SetFramerate(int fps)
        {
            // The payload is the fps as a 4-byte integer in machine byte order.
            Send(new Packet(PacketType.SetTargetFps, BitConverter.GetBytes(fps)));
        }

        private void SendSteamLicenseStatus()
        {
            // The bool becomes a one-byte payload.
            var hasLicense = DRM.HasSteamVridgeLicense();
            Logger.Info("Sending steam license status: "+hasLicense);
            Send(new Packet(PacketType.LicenseStatus, BitConverter.GetBytes(hasLicense)));
        }

        public void Send(Packet p)
        {
            // The whole packet goes to one client's pipe, even if a newer client replaces the field meanwhile.
            var stream = streamOut;
            if (stream == null)
                return;

            // Nothing is kept for later: with no connected client the packet is dropped.
            if (!stream.IsConnected)
                return;

            try
            {
                lock (lockSending)
                {
                    // Frame layout is 4-byte length, 4-byte type, then exactly Length bytes of
                    // Data, each part flushed; ReadingLoop expects the same layout.
                    stream.Write(BitConverter.GetBytes(p.Length), 0, 4);
                    stream.Flush();
                    stream.Write(BitConverter.GetBytes((int) p.Type), 0, 4);
                    stream.Flush();
                    stream.Write(p.Data, 0, p.Length);
                    stream.Flush();

                    // Each successful write marks the VR connection as alive.
                    VridgeStatus.PingVrConnectionState(true);

                    Counters.VRPacketsSentPerSec.Hit();
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException)
            {
                // Only the failed pipe's client is let go; a newer one keeps its pipes.
                if (stream == streamOut)
                {
                    outCancellationTokenSource.Cancel();
                    inCancellationTokenSource.Cancel();

                    SafelyClosePipe(streamIn);
                }
                SafelyClosePipe(stream);
            }
        }

        private void ReadingLoop(object o)
        {
            // Captured at start; AwaitNextClient cancels this source before replacing it, so the
            // loop still sees the cancellation meant for its client.
            var localCancellationToken = inCancellationTokenSource;
            // This client's own pipe and sending loop: a newer client replaces the fields.
            var stream = (NamedPipeServerStream) o;
            var localOutCancellationToken = outCancellationTokenSource;
            var headerBuffer = new byte[8];

            Logger.Info($"Client connected on thread {Thread.CurrentThread.ManagedThreadId}.");

            // Initial set
            SetFramerate(VridgeSettings.Current.FPS);

            // Both first packets go out directly through Send before any incoming packet is read.
            SendSteamLicenseStatus();
            
            try
            {
                while (!localCancellationToken.IsCancellationRequested)
                {
                    // Blocks until the full 8-byte header arrives; cancellation is only checked
                    // between packets.
                    Extensions.BlockingRead(stream, headerBuffer, 0, 8);

                    var length = BitConverter.ToInt32(headerBuffer, 0);
                    var type = BitConverter.ToInt32(headerBuffer, 4);

                    // A negative length throws and ends the loop through the catch below.
                    var data = ReadPayload(stream, length);


                    var packet = new Packet {Length = length, Type = (PacketType) type, Data = data};

                    // Handled on this reading thread, so a slow handler delays the next read.
                    ProcessIncomingVRPacket(packet);
                }
            }
            catch (Exception e)
            {
                Logger.Error("Closing IPC - pipe reading error: " + e);
            }

            // Any exit, by cancellation or read error, marks the connection down, closes this
            // client's inbound pipe and cancels its sending loop.
            VridgeStatus.PingVrConnectionState(false);

            Logger.Info("Client disconnecting.");
            SafelyClosePipe(stream);
            localOutCancellationToken.Cancel();
        }

        /// <summary>
        /// Reads exactly length bytes. For 200000, 65536 bytes are read first, the buffer doubles
        /// to 131072 for 65536 more, then grows to 200000 (the smaller of length and 262144) for
        /// the last 68928. A length of 0 returns an empty array.
        /// </summary>
        private static byte[] ReadPayload(Stream stream, int length)
        {
            if (length < 0)
                throw new InvalidDataException("Invalid packet length: " + length);

            // The buffer grows only as payload bytes actually arrive.
            var data = new byte[Math.Min(length, InitialPayloadBufferSize)];
            Extensions.BlockingRead(stream, data, 0, data.Length);

            while (data.Length < length)
            {
                var read = data.Length;
                // Doubling in long keeps the product from overflowing int, and taking the minimum
                // keeps the size at most length.
                Array.Resize(ref data, (int) Math.Min(length, 2L * read));
                Extensions.BlockingRead(stream, data, read, data.Length - read);
            }

            return data;
        }

        private void SendingLoop()
        {
            // Like ReadingLoop, captures the token source and pipe current at start, so it closes
            // this client's pipe even after a newer client took over the fields.
            var localCancellationToken = outCancellationTokenSource;
            var stream = streamOut;

            while (!localCancellationToken.IsCancellationRequested)
            {
                try
                {
                    // Take throws OperationCanceledException once the token is cancelled; the
                    // catch swallows it and the loop condition then ends the loop.
                    var packet = packetOutQueue.Take(localCancellationToken.Token);
                    Send(packet);
                }
                catch (OperationCanceledException)
                {
                }
            }

            SafelyClosePipe(stream);
        }

        private void ProcessIncomingVRPacket(Packet p)
        {
            // Packet types not listed are ignored.
            switch (p.Type)
            {
                case PacketType.FrameInfo:
                    // The payload is mapped onto the struct, which starts or replaces the VR
                    // capture source.
                    var frameInfo = Helpers.ByteArrayToStructure<Packets.old_Payloads.FrameInfo>(p.Data);
                    Router.Instance.UseVRSource(frameInfo);
                    break;
                case PacketType.HapticFeedback:
                    var payload = Helpers.ByteArrayToStructure<Packets.old_Payloads.HapticFeedbackPayload>(p.Data);
                    Router.Instance.Tracking.Controllers.SendHapticPulse(
                        payload.ControllerId,
                        payload.Duration,
                        payload.Timestamp);

                    break;
                case PacketType.TrialTimeLeft:
                    // The first four bytes of the payload are the seconds left.
                    var remainingTrialTime = BitConverter.ToInt32(p.Data, 0);
                    Router.Instance.UpdateTrialTime(remainingTrialTime);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Synchronized locks on this instance for the whole endless loop, so at most one accept
        /// loop runs per server.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void AwaitNextClient()
        {
            while (true)
            {
                try
                {
                    // Grants read/write to the given SID; on non-Windows platforms the security
                    // object is dropped below and no ACL is applied.
                    var ps = new PipeSecurity();
                    ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier("S-1-1-0"), PipeAccessRights.ReadWrite,
                        AccessControlType.Allow));
                    // Only the server's own user may open further instances or change the pipe's security.
                    if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                        ps.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl,
                            AccessControlType.Allow));
                    if (Environment.OSVersion.Platform != PlatformID.Win32NT) ps = null; // Mono: no pipe ACLs (PlatformNotSupportedException)

                    // Allows up to 100 server instances of this pipe name.
                    var newStreamIn = new NamedPipeServerStream(SharedStrings.PipeNameIn, PipeDirection.In, 100,
                        PipeTransmissionMode.Byte,
                        PipeOptions.WriteThrough, 0, 0, ps);

                    // Blocks until a client opens the inbound pipe; only then is the previous
                    // client's work cancelled.
                    newStreamIn.WaitForConnection();
                    Logger.Info("New pipe client connecting.");

                    // Old loops are cancelled and fresh sources made before the new streams are
                    // assigned, so the new threads capture the new sources.
                    inCancellationTokenSource.Cancel();
                    inCancellationTokenSource = new CancellationTokenSource();
                    outCancellationTokenSource.Cancel();
                    outCancellationTokenSource = new CancellationTokenSource();

                    streamIn = newStreamIn;
                    streamOut = new NamedPipeServerStream(SharedStrings.PipeNameOut, PipeDirection.Out, 100,
                        PipeTransmissionMode.Byte,
                        PipeOptions.WriteThrough, 0, 0, ps);
                    // Blocks until the client also opens the outbound pipe, so the threads start
                    // only once both directions are connected.
                    streamOut.WaitForConnection();

                    readingThread = new Thread(ReadingLoop) {IsBackground = true};
                    sendingThread = new Thread(SendingLoop) {IsBackground = true};
                    
                    Logger.Info("Client connected in both directions.");
                    // The reading thread gets its pipe as an argument; the sending thread reads
                    // streamOut when it starts.
                    readingThread.Start(streamIn);
                    sendingThread.Start();
                    
                }
                catch (IOException e)
                {
                    Logger.Error("Cannot open new pipe - Error: " + e);
                    // After an IOException the loop waits and then opens a fresh pipe; other
                    // exceptions are not caught here.
                    Thread.Sleep(RetryDelayMs);
                }
            }

// ReSharper disable once FunctionNeverReturns
        }

        private void SafelyClosePipe(NamedPipeServerStream pipe)
        {
            try
            {
                // A null pipe is ignored and the listed close errors are logged rather than
                // thrown, so several loops may close the same pipe.
                if (pipe == null)
                    return;

                if (pipe.IsConnected)
                    pipe.Disconnect();
                pipe.Dispose();
            }
            catch (ObjectDisposedException)
            {
                Logger.Info("Attempted to close disposed pipe.");
            }
            catch (System.ComponentModel.Win32Exception)
            {
                Logger.Info("Pipe already closed");
            }
            catch (IOException)
            {
                Logger.Info("Pipe has no client on the other end.");
            }
        }

        public void DisconnectCurrentClient()
        {
            // Acts only while a reading thread is alive. Cancelling ends the sending loop at once
            // and the reading loop at its next check between packets, after which both close their
            // pipes.
            if (readingThread != null && readingThread.IsAlive)
            {
                inCancellationTokenSource.Cancel();
                outCancellationTokenSource.Cancel();
            }
        }
    }
}

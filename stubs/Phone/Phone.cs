// Stand-in for the phone app (the streaming client this machine lacks), speaking the streaming
// server's protocol with the server's own packet classes and ENet wrapper:
// - discovery: it hears the server's beacons on the discovery port and answers each with a
//   BeaconResponse (its name, "version (code)" and discovery protocol version); a ConnectionRequest
//   from the server makes it connect over ENet to the server's streaming port;
// - handshake on channel 10: Handshake1 is answered with Handshake2 carrying the DeviceDefinition
//   it was given; Handshake3 ends it;
// - it sends tracking, sync and control packets on their channels when asked;
// - it prints, and keeps, every packet the server sends it (frames, audio, control, notifications).
// The server and the phone share this machine, so both use the discovery port number: the phone
// binds it on 127.0.0.1 only, connected to the server's endpoint, so it hears nothing but the
// server (the server's socket is bound to every address); its answers go out from a second
// socket on a free port, since the server takes a response from whatever port it comes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NORRARO.Shared.Config;
using NORRARO.Vridge.SharedUtils.Settings.Partials;
using NORRARO.Vridge.Transmission.Communication;
using NORRARO.Vridge.Transmission.Packets;

namespace Stubs.Phone
{
    public class Phone : IDisposable
    {
        /// <summary>
        /// The server reads the handshake on channel 10, so the link needs channels 0 to 10.
        /// </summary>
        public const int HandshakeChannel = 10;
        public const int ChannelCount = HandshakeChannel + 1;

        private readonly DeviceDefinition device;
        private readonly string serverIp;
        private readonly UdpClient discovery;
        private readonly UdpClient answers;
        private readonly Host host = new Host();
        private readonly object hostLock = new object();
        private readonly List<ProtoPacket> received = new List<ProtoPacket>();
        private Peer server;
        private volatile bool running = true;

        public string PhoneName { get; }
        public uint ProtocolVersion { get; }

        /// <summary>True once the handshake has ended, false again when the link drops.</summary>
        public bool IsConnected { get; private set; }

        /// <summary>Every packet received, discovery and ENet, with the channel name (UDP for discovery).</summary>
        public event Action<string, ProtoPacket> PacketReceived;

        public Phone(DeviceDefinition device, string phoneName, uint protocolVersion, string serverIp = "127.0.0.1")
        {
            this.device = device;
            this.serverIp = serverIp;
            PhoneName = phoneName;
            ProtocolVersion = protocolVersion;

            discovery = new UdpClient();
            discovery.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            discovery.Client.Bind(new IPEndPoint(IPAddress.Parse(serverIp), Endpoints.VridgeDiscoveryPort));
            discovery.Connect(serverIp, Endpoints.VridgeDiscoveryPort);
            answers = new UdpClient(new IPEndPoint(IPAddress.Parse(serverIp), 0));

            Library.Initialize();
            host.Create(1, ChannelCount);

            new Thread(ListenDiscovery) { IsBackground = true, Name = "Phone discovery" }.Start();
            new Thread(ServiceLink) { IsBackground = true, Name = "Phone ENet" }.Start();
        }

        /// <summary>Packets received so far, oldest first.</summary>
        public List<ProtoPacket> Received
        {
            get { lock (received) return received.ToList(); }
        }

        /// <summary>Waits until a received packet of type T matches, or the time is up.</summary>
        public T WaitFor<T>(Func<T, bool> match = null, int timeoutMs = 10000) where T : ProtoPacket
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            do
            {
                var found = Received.OfType<T>().FirstOrDefault(p => match == null || match(p));
                if (found != null) return found;
                Thread.Sleep(20);
            } while (DateTime.UtcNow < end);
            return null;
        }

        public void Send(ProtoPacket packet, ChannelId channel) => Send(packet, (byte)channel);

        public void Disconnect()
        {
            lock (hostLock)
            {
                if (server.IsSet) server.Disconnect(0);
                host.Flush();
            }
        }

        public void Dispose()
        {
            Disconnect();
            running = false;
            discovery.Close();
            answers.Close();
        }

        private void Send(ProtoPacket packet, byte channel)
        {
            var p = new Packet();
            p.Create(Serialization.ProtoSerialize(packet), PacketFlags.Reliable);
            lock (hostLock)
            {
                // A link that has just dropped takes nothing more.
                if (!server.IsSet) { p.Dispose(); return; }
                server.Send(channel, ref p);
                host.Flush();
            }
        }

        private void Record(string channel, ProtoPacket packet)
        {
            lock (received) received.Add(packet);
            PacketReceived?.Invoke(channel, packet);
        }

        private void ListenDiscovery()
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            while (running)
            {
                ProtoPacket packet;
                try { packet = Serialization.ProtoDeserialize<ProtoPacket>(discovery.Receive(ref from)); }
                catch (Exception) { continue; }
                Record("UDP", packet);

                if (packet is Beacon beacon)
                {
                    var answer = Serialization.ProtoSerialize(new BeaconResponse
                    {
                        Timestamp = beacon.Timestamp,
                        PhoneName = PhoneName,
                        VersionReadable = $"{device.Version} ({device.VersionCode})",
                        ProtocolVersion = ProtocolVersion
                    });
                    answers.Send(answer, answer.Length, serverIp, Endpoints.VridgeDiscoveryPort);
                }
                else if (packet is ConnectionRequest && !server.IsSet)
                {
                    var address = new Address { Port = (ushort)Endpoints.VridgeStreamingDataPort };
                    address.SetIP(serverIp);
                    lock (hostLock) server = host.Connect(address, ChannelCount);
                }
            }
        }

        private void ServiceLink()
        {
            while (running)
            {
                Event ev;
                lock (hostLock)
                {
                    if (host.Service(5, out ev) <= 0) ev = default;
                }

                switch (ev.Type)
                {
                    case EventType.Disconnect:
                        IsConnected = false;
                        server = default;
                        Console.WriteLine("Disconnected.");
                        break;
                    case EventType.Receive:
                        var packet = Serialization.ProtoDeserialize<ProtoPacket>(ev.Packet);
                        var channel = ev.ChannelID;
                        ev.Packet.Dispose();
                        Record(channel == HandshakeChannel ? "Handshake" : ((ChannelId)channel).ToString(), packet);
                        if (packet is Handshake1ServerIntroduction)
                            Send(new Handshake2ClientIntroduction { DeviceDefinition = device }, HandshakeChannel);
                        else if (packet is Handshake3ServerDirections)
                            IsConnected = true;
                        break;
                }
                if (ev.Type == EventType.None) Thread.Sleep(1);
            }
        }
    }
}

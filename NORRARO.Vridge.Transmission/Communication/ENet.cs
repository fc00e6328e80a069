/*
 * The ENet types the server and the phone stand-in use (Library, Host, Peer, Address, Packet, Event), calling the plain
 * ENet 1.3 C library through P/Invoke under the name "enet" (App.config maps it to Debian's
 * libenet.so.7 under Mono). Struct layouts follow enet.h of ENet 1.3.17.
 *
 * Error correction: Packet.Create takes an error-correction percentage, but ENet 1.3 has no
 * forward error correction, so that percentage is not sent and changes nothing on the wire.
 * EccStepper still computes it from the phone's frame reports.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;

namespace NORRARO.Vridge.Transmission.Communication
{
    public static class Library
    {
        /// <summary>
        /// True when the native library initialised (enet_initialize returned 0).
        /// </summary>
        public static bool Initialize() => Native.enet_initialize() == 0;
    }

    public enum EventType
    {
        None = 0,
        Connect = 1,
        Disconnect = 2,
        Receive = 3
    }

    /// <summary>
    /// ENetAddress: the host in network byte order (0 = any), the port in host byte order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Address
    {
        private uint host;
        private ushort port;

        public ushort Port
        {
            get => port;
            set => port = value;
        }

        /// <summary>
        /// The IPv4 address to reach, e.g. "127.0.0.1" (a client connecting to a server).
        /// </summary>
        public void SetIP(string ip)
        {
            host = BitConverter.ToUInt32(IPAddress.Parse(ip).GetAddressBytes(), 0);
        }
    }

    /// <summary>
    /// ENetEvent, filled by the library; a Receive event's packet must be disposed by the reader.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Event
    {
        private EventType type;
        private IntPtr peer;
        private byte channelID;
        private uint data;
        private IntPtr packet;

        public EventType Type => type;
        public Peer Peer => new Peer(peer);
        public byte ChannelID => channelID;
        public Packet Packet => new Packet(packet);
    }

    public struct Packet : IDisposable
    {
        private static readonly int DataOffset = Marshal.OffsetOf(typeof(Native.ENetPacket), "data").ToInt32();
        private static readonly int LengthOffset = Marshal.OffsetOf(typeof(Native.ENetPacket), "dataLength").ToInt32();

        private IntPtr nativePacket;

        internal Packet(IntPtr nativePacket)
        {
            this.nativePacket = nativePacket;
        }

        public bool IsSet => nativePacket != IntPtr.Zero;

        internal IntPtr NativeData => nativePacket;

        /// <summary>
        /// Start of the packet's bytes in native memory; valid until the packet is disposed.
        /// </summary>
        public IntPtr Data => IsSet ? Marshal.ReadIntPtr(nativePacket, DataOffset) : IntPtr.Zero;

        public int Length => IsSet ? (int)Marshal.ReadIntPtr(nativePacket, LengthOffset).ToInt64() : 0;

        /// <summary>
        /// Copies data into a new native packet; sending it hands it to the library.
        /// </summary>
        public void Create(byte[] data, PacketFlags flags)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            nativePacket = Native.enet_packet_create(data, (UIntPtr)data.Length, (uint)flags);
            if (nativePacket == IntPtr.Zero)
                throw new InvalidOperationException("Packet creation call failed");
        }

        /// <summary>
        /// The error-correction percentage has no counterpart in ENet 1.3 and is dropped (see the
        /// top of this file).
        /// </summary>
        public void Create(byte[] data, PacketFlags flags, int eccPercent)
        {
            Create(data, flags);
        }

        public void Dispose()
        {
            if (!IsSet) return;
            Native.enet_packet_destroy(nativePacket);
            nativePacket = IntPtr.Zero;
        }
    }

    public class Host
    {
        private IntPtr nativeHost;

        public bool IsSet => nativeHost != IntPtr.Zero;

        /// <summary>
        /// Binds a host on the address's port; a channel limit of 0 allows the library maximum.
        /// </summary>
        public void Create(Address address, int peerLimit, int channelLimit)
        {
            nativeHost = Native.enet_host_create(ref address, (UIntPtr)peerLimit, (UIntPtr)channelLimit, 0, 0);
            if (nativeHost == IntPtr.Zero)
                throw new InvalidOperationException("Host creation call failed");
        }

        /// <summary>
        /// A client host: bound to no fixed address, for connecting out with Connect.
        /// </summary>
        public void Create(int peerLimit, int channelLimit)
        {
            nativeHost = Native.enet_host_create(IntPtr.Zero, (UIntPtr)peerLimit, (UIntPtr)channelLimit, 0, 0);
            if (nativeHost == IntPtr.Zero)
                throw new InvalidOperationException("Host creation call failed");
        }

        /// <summary>
        /// Starts connecting to a host with channelCount channels; Service reports the Connect event.
        /// </summary>
        public Peer Connect(Address address, int channelCount)
        {
            ThrowIfNotSet();
            var peer = Native.enet_host_connect(nativeHost, ref address, (UIntPtr)channelCount, 0);
            if (peer == IntPtr.Zero)
                throw new InvalidOperationException("Host connect call failed");
            return new Peer(peer);
        }

        /// <summary>
        /// Sends and receives for up to timeout ms; returns 1 with an event, 0 without, below 0 on
        /// failure.
        /// </summary>
        public int Service(int timeout, out Event @event)
        {
            ThrowIfNotSet();
            return Native.enet_host_service(nativeHost, out @event, (uint)timeout);
        }

        /// <summary>
        /// Returns queued events without touching the socket.
        /// </summary>
        public int CheckEvents(out Event @event)
        {
            ThrowIfNotSet();
            return Native.enet_host_check_events(nativeHost, out @event);
        }

        public void Flush()
        {
            ThrowIfNotSet();
            Native.enet_host_flush(nativeHost);
        }

        private void ThrowIfNotSet()
        {
            if (!IsSet)
                throw new InvalidOperationException("Host not created");
        }
    }

    public struct Peer
    {
        private static readonly int AddressOffset = Marshal.OffsetOf(typeof(Native.ENetPeerHead), "address").ToInt32();
        private static readonly int StateOffset = Marshal.OffsetOf(typeof(Native.ENetPeerHead), "state").ToInt32();

        private readonly IntPtr nativePeer;

        internal Peer(IntPtr nativePeer)
        {
            this.nativePeer = nativePeer;
        }

        public bool IsSet => nativePeer != IntPtr.Zero;

        public PeerState State => IsSet ? (PeerState)Marshal.ReadInt32(nativePeer, StateOffset) : PeerState.Uninitialized;

        /// <summary>
        /// The peer's IPv4 address as text.
        /// </summary>
        public string IP
        {
            get
            {
                ThrowIfNotSet();
                var bytes = new byte[4];
                Marshal.Copy(nativePeer + AddressOffset, bytes, 0, 4);
                return new IPAddress(bytes).ToString();
            }
        }

        public void Timeout(uint timeoutLimit, uint timeoutMinimum, uint timeoutMaximum)
        {
            ThrowIfNotSet();
            Native.enet_peer_timeout(nativePeer, timeoutLimit, timeoutMinimum, timeoutMaximum);
        }

        /// <summary>
        /// Queues the packet; the library owns it from then on. A packet the library refuses is
        /// destroyed here, since nobody else holds it.
        /// </summary>
        public bool Send(byte channelID, ref Packet packet)
        {
            ThrowIfNotSet();
            if (Native.enet_peer_send(nativePeer, channelID, packet.NativeData) == 0)
                return true;

            packet.Dispose();
            return false;
        }

        public void Disconnect(uint data)
        {
            ThrowIfNotSet();
            Native.enet_peer_disconnect(nativePeer, data);
        }

        public void DisconnectNow(uint data)
        {
            ThrowIfNotSet();
            Native.enet_peer_disconnect_now(nativePeer, data);
        }

        public void Reset()
        {
            ThrowIfNotSet();
            Native.enet_peer_reset(nativePeer);
        }

        private void ThrowIfNotSet()
        {
            if (!IsSet)
                throw new InvalidOperationException("Peer not created");
        }
    }

    internal static class Native
    {
        private const string LibraryName = "enet";

        [StructLayout(LayoutKind.Sequential)]
        internal struct ENetPacket
        {
            public UIntPtr referenceCount;
            public uint flags;
            public IntPtr data;
            public UIntPtr dataLength;
            public IntPtr freeCallback;
            public IntPtr userData;
        }

        /// <summary>
        /// The leading fields of ENetPeer, up to the state the wrapper reads.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct ENetPeerHead
        {
            public IntPtr dispatchNext;
            public IntPtr dispatchPrevious;
            public IntPtr host;
            public ushort outgoingPeerID;
            public ushort incomingPeerID;
            public uint connectID;
            public byte outgoingSessionID;
            public byte incomingSessionID;
            public Address address;
            public IntPtr data;
            public int state;
        }

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int enet_initialize();

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr enet_host_create(ref Address address, UIntPtr peerCount, UIntPtr channelLimit, uint incomingBandwidth, uint outgoingBandwidth);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr enet_host_create(IntPtr address, UIntPtr peerCount, UIntPtr channelLimit, uint incomingBandwidth, uint outgoingBandwidth);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr enet_host_connect(IntPtr host, ref Address address, UIntPtr channelCount, uint data);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int enet_host_service(IntPtr host, out Event @event, uint timeout);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int enet_host_check_events(IntPtr host, out Event @event);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void enet_host_flush(IntPtr host);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr enet_packet_create(byte[] data, UIntPtr dataLength, uint flags);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void enet_packet_destroy(IntPtr packet);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int enet_peer_send(IntPtr peer, byte channelID, IntPtr packet);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void enet_peer_timeout(IntPtr peer, uint timeoutLimit, uint timeoutMinimum, uint timeoutMaximum);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void enet_peer_disconnect(IntPtr peer, uint data);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void enet_peer_disconnect_now(IntPtr peer, uint data);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void enet_peer_reset(IntPtr peer);
    }
}

/*
 * Finds phones on the local network by sending a serialized Beacon once a second from a timer to
 * the broadcast address of each IPv4 subnet on an up interface, and also to the configured phone
 * IP when manual connection is set. A separate listener thread reads replies on the same UDP port.
 * Each BeaconResponse echoes the beacon's stopwatch timestamp, which gives the round-trip time,
 * and is reported to DiscoveryStatus. While the EnetConnection is not connected, a reply that
 * passes the address and protocol-version filters is answered with a ConnectionRequest sent to the
 * replying address. The broadcast list is rebuilt on every fifth tick under a lock, and Dispose
 * clears isWorking before closing the socket so the listener can stop quietly.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using NORRARO.Shared.Config;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.Transmission.Diagnostic;
using NORRARO.Vridge.Transmission.IO;
using NORRARO.Vridge.Transmission.Packets;
using NORRARO.Vridge.Transmission.Status;
using NORRARO.Vridge.Transmission.Utils;

namespace NORRARO.Vridge.Transmission.Communication
{
    /// <summary>
    ///     UDP listener that waits for client app broadcast signals.
    /// </summary>
    [DesignerCategory("Code")]
    internal class DiscoveryServer : IDisposable
    {
        /// <summary>
        /// Directed broadcast addresses, one per distinct IPv4 subnet found;
        /// DetectBroadcastAddresses clears and refills it, and every beacon is sent to all of them.
        /// </summary>
        private readonly List<IPAddress> broadcastAddresses;
        private readonly EnetConnection enetCon;
        private readonly IPEndPoint remoteIpEndPoint;

        private readonly UdpClient udp;
        private readonly Timer timer;
        /// <summary>
        /// Counts timer ticks so the address list is rebuilt on every fifth beacon, about every
        /// five seconds.
        /// </summary>
        private long sendCounter = 0;
        /// <summary>
        /// Started at construction and never reset, so its ticks are the shared clock for beacon
        /// timestamps and for the latency computed from the echoed timestamp.
        /// </summary>
        private readonly Stopwatch latencyTimer = Stopwatch.StartNew();
        private bool isWorking = true;
        /// <summary>
        /// When it holds entries, only replies from these addresses can trigger a connection
        /// request; an empty list lets any address through.
        /// </summary>
        private List<string> whitelistedStandaloneIps = new List<string>();

        public DiscoveryServer(EnetConnection enetCon)
        {
            this.enetCon = enetCon;
            broadcastAddresses = new List<IPAddress>();

            // Filled before the timer starts, so the first beacon already has targets.
            DetectBroadcastAddresses();

            // If binding the discovery port or any later step fails, the error is logged and the
            // object is left without socket, timer or listener thread.
            try
            {
                udp = new UdpClient(Endpoints.VridgeDiscoveryPort) { EnableBroadcast = true };
                // Socket control code with a zero four-byte input, applied before the listener
                // starts. It is a Windows socket code; other systems refuse it.
                if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                    udp.Client.IOControl(-1744830452, new byte[4], null);

                remoteIpEndPoint = new IPEndPoint(IPAddress.Broadcast, Endpoints.VridgeDiscoveryPort);

                // First beacon after one second, then one per second on a thread-pool thread.
                timer = new Timer(SendBroadcast, null, 1000, 1000);

                new Thread(Listen) { Priority = ThreadPriority.AboveNormal }.Start();
            }
            catch (Exception e)
            {
                Logger.LogUnexpected(e, "could not initialize discovery broadcaster");
            }
        }

        public void SendConnectionRequest(IPAddress ip)
        {
            Logger.Info("Starting to send discovery hello to: " + ip);

            // Skipped once a streaming link exists, although the attempt above is still logged.
            if (!enetCon.IsConnected)
            {
                var request = Serialization.ProtoSerialize(new ConnectionRequest());
                udp.Send(request, request.Length, new IPEndPoint(ip, Endpoints.VridgeDiscoveryPort));

                Logger.Info("Sent request to: " + ip);
            }
        }

        private void Listen(object state)
        {
            // Overwritten by each Receive with the sender's address.
            var remote = new IPEndPoint(IPAddress.Any, 0);
            while (isWorking)
            {
                try
                {
                    var datagram = udp.Receive(ref remote);
                    ProtoPacket packet;
                    // A datagram that is no packet of ours is skipped, as a packet of another kind is.
                    try { packet = Serialization.ProtoDeserialize<ProtoPacket>(datagram); }
                    catch (Exception) { continue; }
                    if (!(packet is BeaconResponse br)) continue;

                    // Round-trip time in milliseconds from the echoed tick count; e.g. 250,000
                    // elapsed ticks at a Frequency of 10,000,000 give 25 ms.
                    var latency = (latencyTimer.ElapsedTicks - (long)br.Timestamp) / (float)Stopwatch.Frequency * 1000;
                    Logger.Discovery($"Beacon ({br.Timestamp}) response received from {br.PhoneName} ({br.VersionReadable}) | ping: {latency} ms ");
                    // Every valid reply is reported here, even while connected or when the filters
                    // below reject it.
                    DiscoveryStatus.NotifyNewDevice(remote.Address.MapToIPv4().ToString(), br.PhoneName, (int)br.ProtocolVersion);

                    if (!enetCon.IsConnected)
                    {
                        // Outside Standalone mode, only the phone whose address text equals the
                        // configured MobileDeviceIp is answered; in Standalone mode any address
                        // passes this test.
                        if (remote.Address.ToString() != VridgeSettings.Current.MobileDeviceIp && Router.Mode != WorkingMode.Standalone) continue;

                        if (whitelistedStandaloneIps.Count > 0 && !whitelistedStandaloneIps.Contains(remote.Address.ToString())) continue;
                        // Must run before the version test, since it may lower ProtocolVersion to
                        // 1.
                        FixBeaconResponse(br);

                        if (br.ProtocolVersion != Endpoints.VridgeDiscoveryBroadcastVersion)
                        {
                            Logger.Warn("Version mismatch. Phone uses " + br.VersionReadable + $" (proto v{br.ProtocolVersion}). " + "PC uses 2.8.0" + $" (proto v{Endpoints.VridgeDiscoveryBroadcastVersion})");
                            // Versions below 3 are never paired; 3 and above go on, except that
                            // Controlled mode also requires the version the user accepted.
                            if (br.ProtocolVersion < 3)
                            {
                                Logger.Error("Breaking changes. Can't pair.");
                                continue;
                            }

                            if (Router.Mode == WorkingMode.Controlled &&
                                VridgeSettings.Current.MobileDeviceAcceptedProtocolVersion !=
                                br.ProtocolVersion)
                            {
                                Logger.Warn("...and it's not accepted by user. Skipping connection.");
                                continue;
                            }
                        }

                        SendConnectionRequest(remote.Address);
                    }
                }
                catch (Exception e)
                {
                    // After Dispose, Receive fails on the closed socket while isWorking is false,
                    // so the error is dropped and the loop ends; otherwise it is logged and
                    // rethrown, ending this thread.
                    if (isWorking)
                    {
                        Logger.LogUnexpected(e, "could not read udp message");
                        throw;
                    }
                }
            }
        }

        private void SendBroadcast(object state)
        {
            try
            {
                // Serializes timer callbacks, which can overlap, so one tick cannot clear the
                // address list while another is sending to it.
                lock (this)
                {
                    sendCounter++;
                    if (sendCounter % 5 == 0)
                    {
                        DetectBroadcastAddresses();
                    }

                    // The tick timestamp comes back in the BeaconResponse for the latency measured
                    // in Listen.
                    var beacon = new Beacon{Timestamp = (ulong)latencyTimer.ElapsedTicks};
                    var packet = Serialization.ProtoSerialize(beacon);
                    // The same serialized beacon goes to each subnet broadcast address.
                    foreach (var broadcastAddress in broadcastAddresses)
                    {
                        IPEndPoint groupEp = new IPEndPoint(broadcastAddress, Endpoints.VridgeDiscoveryPort);
                        udp.Send(packet, packet.Length, groupEp);
                    }

                    // Special case: is Standalone, has a custom IP and mode is manual. Direct connection
                    if (VridgeSettings.Current.MobileDeviceIp != null &&
                        VridgeSettings.Current.MobileDeviceName == StaticValues.ManualConnectionDeviceName)
                    {
                        // A malformed manual address is logged on every tick and no direct packet
                        // is sent.
                        if (IPAddress.TryParse(VridgeSettings.Current.MobileDeviceIp, out var ip))
                        {
                            IPEndPoint groupEp = new IPEndPoint(ip, Endpoints.VridgeDiscoveryPort);
                            Logger.Discovery($"Sending direct connection packet to {groupEp}");
                            udp.Send(packet, packet.Length, groupEp);
                        }
                        else
                        {
                            Logger.Error("Invalid manual address format");
                        }
                    }
                    Logger.Discovery($"Beacon sent ({beacon.Timestamp}).");
                }
            }
            catch (SocketException e)
            {
                // Other socket errors are swallowed silently so a failed tick does not stop later
                // beacons; non-socket errors are logged and rethrown.
                if (e.SocketErrorCode == SocketError.NetworkUnreachable)
                    SharedLogger.Warn("Network unreachable during broadcast.");
            }
            catch (Exception e)
            {
                Logger.LogUnexpected(e, "could not send discovery ping");
                throw;
            }
        }

        public void Dispose()
        {
            // Cleared before Close, because Close wakes the blocked Receive and Listen must
            // already see the flag as false to treat that error as shutdown.
            isWorking = false;
            udp?.Close();
            timer?.Dispose();
        }

        private void DetectBroadcastAddresses()
        {
            // Rebuilt from scratch, so subnets of interfaces that went down or changed address
            // drop out.
            broadcastAddresses.Clear();

            IPAddress broadcastAddress = null;

            foreach (var networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Interfaces that are not up contribute nothing.
                if (networkInterface.OperationalStatus != OperationalStatus.Up)
                    continue;

                foreach (var addrInfo in networkInterface.GetIPProperties().UnicastAddresses)
                {
                    try
                    {
                        var address = addrInfo.Address;
                        // IPv6 has no broadcast, so only IPv4 addresses are used.
                        if (address.AddressFamily == AddressFamily.InterNetworkV6) continue;
                        var ipAddressBytes = address.GetAddressBytes();
                        // Any exception from reading the mask or building the address is caught
                        // below and that address is skipped.
                        var subnetMaskBytes = addrInfo.IPv4Mask.GetAddressBytes();

                        if (ipAddressBytes.Length != subnetMaskBytes.Length)
                            throw new ArgumentException("Lengths of IP address and subnet mask do not match.");

                        var broadcastAddressBytes = new byte[ipAddressBytes.Length];
                        for (var i = 0; i < broadcastAddressBytes.Length; i++)
                            broadcastAddressBytes[i] = (byte)(ipAddressBytes[i] | (subnetMaskBytes[i] ^ 255));

                        broadcastAddress = new IPAddress(broadcastAddressBytes);
                    }
                    catch (Exception)
                    {
                        broadcastAddress = null;
                    }
                    finally
                    {
                        // Adds each subnet only once, however many interfaces or addresses share
                        // it; a failed address leaves null and nothing is added.
                        if (!broadcastAddresses.Contains(broadcastAddress) && broadcastAddress != null)
                            broadcastAddresses.Add(broadcastAddress);
                    }
                }
            }
        }

        /// <summary>
        /// 1st gen client packs a different version code than 1.3pr, so this is to fix that for connection.
        /// </summary>
        private void FixBeaconResponse(BeaconResponse br)
        {
            try
            {
                // Takes the digits in the last parentheses preceded by a space, e.g. "Phone 1.0
                // (205)" yields 205.
                Regex versionRegex = new Regex(@".+ \((\d+)\)");
                var result = versionRegex.Match(br.VersionReadable);
                // With no match the group is empty and int.Parse throws; that, or a null
                // VersionReadable, is swallowed and the response stays unchanged.
                var versionCode = int.Parse(result.Groups[1].Value);
                // Codes 200 to 209 become protocol 1, which Listen then rejects as below 3
                // whenever it differs from the PC's version.
                if (versionCode >= 200 && versionCode < 210)
                {
                    br.ProtocolVersion = 1;
                }
            }
            catch (Exception) { }
        }
    }
}

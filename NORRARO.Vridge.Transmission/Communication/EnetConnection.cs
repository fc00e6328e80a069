/*
 * Runs an ENet host on the streaming data port that keeps one phone peer at a time. StartListening
 * blocks, polling the host, until a peer connects; StartDataConnection then runs a blocking
 * handshake on channel 10 and, if the peer is still connected afterwards, starts a reading thread
 * that hands received events to OnPacketReceived. Send and the reading loop share hostLock so that
 * sending packets and servicing the host do not run at once. OnDisconnect tears the link down once
 * per connection, guarded by isStopping. The default send flags follow the ConnectionMode setting,
 * and remote settings changes are pushed to the phone while connected.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using NORRARO.Shared.Config;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Diagnostic.Exceptionless;
using NORRARO.Vridge.SharedUtils.Settings;
using VridgeSettingsWatcher = NORRARO.Vridge.SharedUtils.Settings.Helpers.VridgeSettingsWatcher;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using NORRARO.Vridge.SharedUtils.Settings.Helpers;
using NORRARO.Vridge.SharedUtils.Settings.Partials;
using NORRARO.Vridge.Transmission.Diagnostic;
using NORRARO.Vridge.Transmission.IO;
using NORRARO.Vridge.Transmission.Packets;
using NORRARO.Vridge.Transmission.Status;
using NORRARO.Vridge.Transmission.Utils;

namespace NORRARO.Vridge.Transmission.Communication
{
    internal class EnetConnection : IConnection
    {
        /// <summary>
        /// Phones reporting a lower VersionCode in the handshake are rejected.
        /// </summary>
        private const int MinCompatibleMobileVersionCode = 2390;
        private bool connected = false;
        private Thread readingThread;
        /// <summary>
        /// Set by the first OnDisconnect call and cleared by StartDataConnection; volatile because
        /// Send reads it from other threads.
        /// </summary>
        private volatile bool isStopping = false;
        /// <summary>
        /// Static, so the disconnect check is serialized across all instances.
        /// </summary>
        private static readonly object DisconnectingLock = new object();
        private Peer client;
        private Host server;
        /// <summary>
        /// Passed as the channel count when the host is created.
        /// </summary>
        private int channelNumber = 0;
        private PacketFlags sendFlags;
        /// <summary>
        /// Static: true only until the first peer connect of the process, and reported with the
        /// phone-connect insight.
        /// </summary>
        private static bool isFirstConnection = true;

        /// <summary>
        /// Held around packet creation and sending in Send and around Service in ReadingLoop, so
        /// the two threads never use the host at once.
        /// </summary>
        private FairMutex hostLock = new FairMutex();

        public event EventHandler OnConnected;

        /// <summary>
        /// Called on the reading thread for each Receive event; the packet is disposed as soon as
        /// the handler returns.
        /// </summary>
        public Action<Event> OnPacketReceived { get; set; }

        public EnetConnection()
        {
            // try twice if the host creation failed.
            int tries = 2;
            // Two attempts: a failed first try waits, kills other processes with this process's
            // name, then retries; a failed second try goes to ControlledCrash. E.g. tries goes
            // from 2 to 1 on the first pass and from 1 to 0 on the second, where the catch sees 0.
            while (tries-- > 0)
            {
                try
                {
                    Logger.Info("Initializing enet server.");
                    server = new Host();

                    Address ad = new Address
                    {
                        Port = (ushort)Endpoints.VridgeStreamingDataPort
                    };

                    // Only the "Host creation call failed" exception is retried; any other
                    // exception leaves the constructor.
                    server.Create(ad, 1, channelNumber);
                }
                catch (InvalidOperationException ex) when (ex.Message == "Host creation call failed")
                {
                    if (tries <= 0)
                        ControlledCrash.WithEnetInitError(ex);

                    Thread.Sleep(1000);

                    //Pre-emptively kill any other copies of VRidge running here.
                    var otherVRidgePIDs = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Where(p => p.Id != Process.GetCurrentProcess().Id).ToList();
                    if (otherVRidgePIDs.Count != 0)
                    {
                        Logger.Warn("Can't init server, attempting to clear previous VRidge instances.\n" + ex);
                        foreach (Process p in otherVRidgePIDs)
                        {
                            Logger.Warn("Killing pid: " + p.Id);
                            p.Kill();
                        }
                        Thread.Sleep(3000);

                    }
                    continue;
                }
                break;
            }

            // Runs after host creation and again on each ConnectionMode change; a mode without a
            // case throws here.
            UpdateSendFlags();

            VridgeSettingsWatcher.SettingsChanged += (sender, list) =>
            {
                if (list.Contains(nameof(VridgeSettings.ConnectionMode)))
                {
                    UpdateSendFlags();
                }

                // Sent only while connected, and the ControlPacket is built from RemoteSettings
                // for a change to either setting.
                if ((list.Contains(nameof(VridgeSettings.RemoteSettings)) ||
                    list.Contains(nameof(VridgeSettings.FinchSettings))) && connected)
                {
                    Send(Serialization.ProtoSerialize(new ControlPacket(VridgeSettings.Current.RemoteSettings)), ChannelId.Control);
                }
            };
        }

        public bool IsConnected
        {
            get => connected;
            // The setter changes the flag directly, without going through OnDisconnect.
            set => connected = value;
        }

        public void Send(byte[] data, ChannelId channel, bool forceReliable = false, int eccPercentage = 0)
        {
            try
            {
                // Data is dropped silently when no link is up, during teardown, or when the peer
                // is not in the Connected state.
                if (connected && !isStopping && client.State == PeerState.Connected)
                {
                    hostLock.Enter();

                    Packet p = new Packet();
                    // forceReliable overrides the mode-based flags for this one packet;
                    // eccPercentage is passed through unchanged.
                    p.Create(data, forceReliable ? PacketFlags.Reliable : sendFlags, eccPercentage);

                    client.Send((byte)channel, ref p);

                    Counters.PhonePacketsSent.Hit();

                    hostLock.Exit();
                }
            }
            catch (Exception e)
            {
                // The lock is released before teardown because OnDisconnect may join the reading
                // thread, which needs this lock for its next Service call.
                hostLock.Exit();

                Logger.LogUnexpected(e, "Packet sending failed");
                OnDisconnect();
            }
        }

        public void StartListening()
        {
            // Waits for the previous connection's reading thread, which runs OnDisconnect on exit,
            // before polling for a new peer.
            readingThread?.Join();

            var detectNoEvent = true;
            // Polls in 5 ms steps while the host is set and stops after the first Connect event;
            // other event types are ignored.
            while ((server.Service(5, out var ev) > 0 || server.IsSet) & detectNoEvent)
            {
                switch (ev.Type)
                {
                    case EventType.Connect:
                        detectNoEvent = false;
                        Logger.Info("Peer connected");
                        StartDataConnection(ev.Peer);
                        // Cleared after the connect, so only the first handshake of the process
                        // reports isFirstConnection as true.
                        isFirstConnection = false;
                        break;
                }

            }
        }

        public void DropConnection()
        {
            // The discovered-device list is cleared first; the reading loop ends once the peer
            // leaves the Connected state and then calls OnDisconnect.
            DiscoveryStatus.ResetList();

            if (client.IsSet)
                client.Disconnect(0);
        }

        private void ReadingLoop(object endpointObj)
        {
            try
            {
                // Runs until the host is gone, OnDisconnect clears connected, or the peer leaves
                // the Connected state.
                while (server.IsSet && connected && client.State == PeerState.Connected)
                {
                    // The lock covers only the 1 ms Service call, so Send can run between polls.
                    hostLock.Enter();
                    Event ev;
                    bool hasEvent = server.Service(1, out ev) > 0;
                    hostLock.Exit();
                    
                    if (hasEvent)
                    {
                        ProcessEvent(ev);

                        // Drains events that are already queued without waiting, stopping early if
                        // one of them ended the link.
                        while (server.CheckEvents(out ev) > 0 && connected)
                        {
                            ProcessEvent(ev);
                        }
                    }
                }
            }
            catch (InvalidOperationException e)
            {
                // Only InvalidOperationException is logged here; any other exception still passes
                // through the finally.
                Logger.Error("Connection crashed: " + e.Message);
            }
            finally
            {
                // Always tears down on exit; after a Disconnect event has already done so, this
                // call returns at once.
                OnDisconnect();
            }
        }

        private void ProcessEvent(Event ev)
        {
            switch (ev.Type)
            {
                case EventType.Disconnect:
                    Logger.Info("Client disconnected: " + ev.Peer.IP);
                    OnDisconnect();
                    break;

                case EventType.Receive:
                    Counters.PhonePacketsReceived.Hit();
                    OnPacketReceived?.Invoke(ev);
                    break;

            }

            // Disposed after the handler returns, so handlers must copy any packet data they keep.
            ev.Packet.Dispose();
        }

        private void OnDisconnect()
        {
            // Only the first caller per connection proceeds; isStopping stays set until
            // StartDataConnection clears it.
            lock (DisconnectingLock)
            {
                if (isStopping)
                    return;

                isStopping = true;
            }
            // Makes the ReadingLoop condition fail so its thread can end.
            connected = false;

            // Joins only from another thread, such as a failed Send; the reading thread joining
            // itself would never return.
            if (Thread.CurrentThread != readingThread && readingThread != null && readingThread.IsAlive)
                readingThread?.Join();

            // Drops the peer at once, then resets it and pauses 500 ms before returning.
            client.DisconnectNow(0);
            client.Reset();
            Thread.Sleep(500);

            Logger.Info("Restarting client listeners.");
        }

        private void StartDataConnection(Peer connectedPeer)
        {
            // Re-arms OnDisconnect for this connection.
            isStopping = false;
            string endpoint = connectedPeer.IP;

            client = connectedPeer;
            client.Timeout(5, 2000, 5000);

            // Runs on the thread that called StartListening and blocks for up to three seconds
            // waiting for the reply.
            ExecuteHandshake();

            // A failed handshake has reset the peer: no link, no reading thread.
            if (client.State != PeerState.Connected)
                return;

            readingThread = new Thread(ReadingLoop) { Name = "Enet reading thread" };
            // Set before Start so the reading loop's first check passes.
            connected = true;

            readingThread.Start(endpoint);
            // Raised only after the reading thread is running.
            OnConnected?.Invoke(this, null);
        }

        private void ExecuteHandshake()
        {
            // One Packet value is reused for both outgoing handshake messages.
            Packet p = new Packet();

            Logger.Handshake("Sending introduction.");
            p.Create(Serialization.ProtoSerialize(new Handshake1ServerIntroduction()), PacketFlags.Reliable);
            // Handshake traffic uses channel 10 in both directions.
            client.Send(10, ref p);
            // No thread is servicing the host at this point, so Flush pushes the packet out
            // immediately.
            server.Flush();

            Logger.Handshake("Awaiting response.");
            // Exactly one event is examined: it must arrive within 3000 ms and be a Receive on
            // channel 10, or the handshake fails.
            bool received = server.Service(3000, out Event ev) > 0;

            if (!received || ev.Type != EventType.Receive || ev.ChannelID != 10)
            {
                HandleHandshakeError($"Handshake failed, service result: {received}, event type: {ev.Type} channel: {ev.ChannelID}");
                return;
            }

            Handshake2ClientIntroduction incoming = Serialization.ProtoDeserialize<Handshake2ClientIntroduction>(ev.Packet);

            Logger.Handshake($"Incoming handshake from: {incoming.DeviceDefinition}");
            // A reply without a DeviceDefinition is rejected before its version is read.
            if (incoming.DeviceDefinition == null)
            {
                HandleHandshakeError("Incompatible device connecting. Probably an old version.");
                return;
            }
            // E.g. a VersionCode of 2389 is refused, while 2390 and above pass.
            if (incoming.DeviceDefinition.VersionCode < MinCompatibleMobileVersionCode)
            {
                HandleHandshakeError("Outdated mobile version.");
                DiagnosticHelper.Insights.OnPhoneConnectOutdated(incoming.DeviceDefinition?.Name ?? "n/a", incoming.DeviceDefinition?.Version ?? "n/a");
                return;
            }

            // The address seen on the peer replaces the one the phone reported.
            incoming.DeviceDefinition.IpAddress = ev.Peer.IP;
            // Settings are adjusted and saved before the directions are sent.
            HandleDeviceCapabilitiesOfConnectingClient(incoming.DeviceDefinition);

            Logger.Handshake("Sending PC directions.");
            p.Create(Serialization.ProtoSerialize(new Handshake3ServerDirections()), PacketFlags.Reliable);
            client.Send(10, ref p);
            server.Flush();

            DiagnosticHelper.Insights.OnPhoneConnect(client.IP, isFirstConnection, incoming.DeviceDefinition.Name, incoming.DeviceDefinition.Version);
            Logger.Handshake("Done.");
        }

        /// <summary>
        /// Resets the peer, so StartDataConnection leaves the link unconnected.
        /// </summary>
        private void HandleHandshakeError(string error)
        {
            Logger.Error(error);
            client.Reset();
            Thread.Sleep(1000);
        }

        private void UpdateSendFlags()
        {
            // Reliable mode maps to reliable packets; Unreliable and KeyframeReliable both map to
            // unreliable fragmented packets, and Send's forceReliable is the per-packet override.
            switch (VridgeSettings.Current.ConnectionMode)
            {
                case ConnectionMode.Reliable:
                    sendFlags = PacketFlags.Reliable;
                    break;
                case ConnectionMode.Unreliable:
                    sendFlags = PacketFlags.UnreliableFragmented;
                    break;
                case ConnectionMode.KeyframeReliable:
                    sendFlags = PacketFlags.UnreliableFragmented;
                    break;
                default:
                    // Reached from the constructor or the settings handler when the mode has no
                    // case here.
                    throw new ArgumentOutOfRangeException();
            }

            Logger.Info("Setting networking mode to " + VridgeSettings.Current.ConnectionMode);
        }

        /// <summary>
        /// Auto-configures the streaming based on the client hw capabilities.
        /// </summary>
        private void HandleDeviceCapabilitiesOfConnectingClient(DeviceDefinition device)
        {
            // Recorded for every accepted device, so the Save at the end always runs.
            VridgeSettings.Current.MostRecentDevice = device;

            bool shouldSave = false;

            // VR headsets using the FFmpeg encoder are moved to codec profile 77; other device
            // types on 77 are moved back to 100; otherwise the profile is left alone.
            if (device.Type == DeviceType.VrHeadset && VridgeSettings.Current.PrefEncoder == EncoderType.FFmpeg &&
                VridgeSettings.Current.CodecProfile != 77)
            {
                VridgeSettings.Current.CodecProfile = 77;
                shouldSave = true;
            }
            else if (device.Type != DeviceType.VrHeadset && VridgeSettings.Current.CodecProfile == 77)
            {
                VridgeSettings.Current.CodecProfile = 100;
                shouldSave = true;
            }

            // Refresh rates below 50 Hz leave FPS alone; e.g. a 72 Hz device gives 72 in Native
            // mode and 36 in HalfNative mode.
            if (VridgeSettings.Current.FPSMode != FPSMode.Unlimited && device.RefreshRateHz != 0 &&
                device.RefreshRateHz >= 50 && VridgeSettings.Current.FPS != device.RefreshRateHz)
            {
                switch (VridgeSettings.Current.FPSMode)
                {
                    case FPSMode.Native:
                        VridgeSettings.Current.FPS = device.RefreshRateHz;
                        break;
                    case FPSMode.HalfNative:
                        VridgeSettings.Current.FPS = device.RefreshRateHz / 2;
                        break;
                }

                shouldSave = true;
            }

            // The encoder call is made only when a codec profile or FPS branch ran, while Save
            // runs regardless.
            if (shouldSave)
                Router.Instance.UseEncoder(true);

            VridgeSettings.Save();
        }
    }
}

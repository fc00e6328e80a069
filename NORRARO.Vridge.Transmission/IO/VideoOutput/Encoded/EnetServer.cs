/*
 * Carries the stream between this PC and a mobile client over an ENet connection. It serializes
 * video frames, audio, notifications and control commands with ProtoSerialize and sends each on
 * its own channel. Incoming packets are sorted by channel to tracking, clock-sync, control and
 * frame-statistics handlers. A background thread waits for a client, raises ClientChanged, and
 * polls once a second until the link drops. It then resets error-correction stepping and the
 * discovery list and listens again, until Dispose clears waitForConnection. Delivery reports from
 * the client feed EccStepper, whose EffectiveEccPercent goes with every video frame.
 */
using System;
using System.Threading;
using NORRARO.Vridge.API.Server.Services.Interfaces.RPC;
using NORRARO.Vridge.SharedUtils.Settings;
using VridgeSettingsWatcher = NORRARO.Vridge.SharedUtils.Settings.Helpers.VridgeSettingsWatcher;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using NORRARO.Vridge.SharedUtils.Settings.Helpers;
using NORRARO.Vridge.Transmission.Communication;
using NORRARO.Vridge.Transmission.Diagnostic;
using NORRARO.Vridge.Transmission.IO.AudioOutput.Encoded;
using NORRARO.Vridge.Transmission.IO.Interfaces;
using NORRARO.Vridge.Transmission.Packets;
using NORRARO.Vridge.Transmission.Packets.Utility;
using NORRARO.Vridge.Transmission.Status;
using NORRARO.Vridge.Transmission.Utils;

namespace NORRARO.Vridge.Transmission.IO.VideoOutput.Encoded;

internal class EnetServer : IEncodedOutput, IEncodedAudioOutput, ITrackingSource, IMoonlightHandler
{
    /// <summary>
    /// Unix epoch in UTC; sync replies are stamped with whole milliseconds since it.
    /// </summary>
    private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    static EnetServer()
    {
        // Runs once per process, before any instance creates its EnetConnection.
        Library.Initialize();
    }

    private readonly EnetConnection connection;

    /// <summary>
    /// Checked only between connection cycles, so after Dispose the thread leaves once the current
    /// listen and connection cycle ends.
    /// </summary>
    private bool waitForConnection = true;
    private DiscoveryServer discoveryServer;
    /// <summary>
    /// Collects delivered/lost results from client stats and is reset each time a client
    /// disconnects.
    /// </summary>
    private EccStepper eccStepper = new EccStepper();

    public EnetServer()
    {
        connection = new EnetConnection();

        var thread = new Thread(NetworkLoop) { Name = "VRidge-ENet" };
        thread.Start();

        discoveryServer = new DiscoveryServer(connection);
        connection.OnPacketReceived = HandleMobilePacket;
        // Reacts only when MobileDeviceIp is among the changed setting names.
        VridgeSettingsWatcher.SettingsChanged += (sender, list) =>
        {
            if (list.Contains(nameof(VridgeSettings.MobileDeviceIp)))
                HandleNewMobileTarget();
        };
    }

    public event EventHandler ClientChanged;

    public bool IsConnected => connection.IsConnected;

    public void SubmitFrame(FrameData frame)
    {
        // The frame is serialized first; detection below reads only frame.Data, starting at offset
        // 0.
        var packet = Serialization.ProtoSerialize(frame);
        bool isKeyframe = false;

        // Keyframe detection applies only in KeyframeReliable mode; in other modes only the MustBeDelivered flag
        // marks a keyframe.
        if (VridgeSettings.Current.ConnectionMode == ConnectionMode.KeyframeReliable)
        {
            if (frame.Codec == FrameData.CodecType.H264)
            {
                // Parameter sets (SPS for H264, VPS for H265) count as keyframes too, so they get
                // the same treatment as the picture that needs them.
                isKeyframe = FrameUtils.IsH264Keyframe(frame.Data, 0) || FrameUtils.IsH264Sps(frame.Data, 0);
            }
            else if (frame.Codec == FrameData.CodecType.H265)
            {
                isKeyframe = FrameUtils.IsH265Keyframe(frame.Data, 0) || FrameUtils.IsH265Vps(frame.Data, 0);
            }
        }

        // This flag forces true in every connection mode, even when codec detection said no.
        if ((frame.FrameFlags & (uint)Encoding.Encoders.FrameFlags.MustBeDelivered) != 0)
        {
            isKeyframe = true;
        }

        // The ECC percent is read fresh for each frame, so stepper changes apply from the next
        // frame.
        connection.Send(packet, ChannelId.Default, isKeyframe, eccStepper.EffectiveEccPercent);
    }

    public void SubmitAudioData(AudioData data)
    {
        var packet = Serialization.ProtoSerialize(data);
        // Audio never takes the keyframe path; its flag is always false.
        connection.Send(packet, ChannelId.Audio, false);
    }

    public void SetMoonlight(bool? isEnabled)
    {
        if (!connection.IsConnected) return;
        // true sends SwitchFromRegularToMoonlight and false sends SwitchFromMoonlightToRegular;
        // only the switch to Moonlight also turns the router's encoder off.
        var packet = Serialization.ProtoSerialize(new ControlPacket
            { Command = isEnabled.Value ? ControlPacket.ControlCommand.SwitchFromRegularToMoonlight : ControlPacket.ControlCommand.SwitchFromMoonlightToRegular });
        connection.Send(packet, ChannelId.Control);
        if (isEnabled == true)
            Router.Instance.UseEncoder(false);
    }

    public void SendMobileNotification(NotificationPacket notification)
    {
        if (!connection.IsConnected) return;
        var packet = Serialization.ProtoSerialize(notification);
        connection.Send(packet, ChannelId.Notification);
    }

    public event EventHandler<TrackingData> TrackingUpdate;

    public void ResetTrackingListeners()
    {
        // Removes every subscriber at once, not just one handler.
        TrackingUpdate = null;
    }

    public void NotifyStreamActive(bool value)
    {
        if (!connection.IsConnected) return;
        var packet = Serialization.ProtoSerialize(new ControlPacket
        {
            Command = ControlPacket.ControlCommand.NotifyStreamActive,
            BoolParam = value
        });
        connection.Send(packet, ChannelId.Control);
    }

    public void NotifySteamVrStreamStarting()
    {
        if (!connection.IsConnected) return;
        var packet = Serialization.ProtoSerialize(new ControlPacket
        {
            Command = ControlPacket.ControlCommand.NotifySteamVrStarting
        });
        connection.Send(packet, ChannelId.Control);
    }

    public void ToggleCameraPreview()
    {
        if (!connection.IsConnected) return;
        var packet = Serialization.ProtoSerialize(new ControlPacket
        {
            Command = ControlPacket.ControlCommand.ToggleCameraPreview
        });
        connection.Send(packet, ChannelId.Control);
    }

    public void ToggleReprojectionState(bool isReprojectionEnabled)
    {
        if (!connection.IsConnected) return;
        var packet = Serialization.ProtoSerialize(new ControlPacket
        {
            Command = ControlPacket.ControlCommand.ToggleReprojectionState,
            BoolParam = isReprojectionEnabled
        });
        connection.Send(packet, ChannelId.Control);
    }

    public void Dispose()
    {
        ResetTrackingListeners();
        // Does not drop a live connection; it only stops the loop from listening again.
        waitForConnection = false;
    }

    private void NetworkLoop()
    {
        while (waitForConnection)
        {
            connection.StartListening();
            // Raised after StartListening returns, before polling begins.
            ClientChanged?.Invoke(this, EventArgs.Empty);

            while (connection.IsConnected)
            {
                // A disconnect is noticed up to one second late.
                Thread.Sleep(1000);
            }

            // Resets so the next client starts with fresh ECC and discovery state.
            eccStepper.Reset();
            DiscoveryStatus.ResetList();
        }
    }

    private void HandleMobilePacket(Communication.Event e)
    {
        // Packets on any channel not listed here, such as Audio or Notification, are ignored.
        switch (e.ChannelID)
        {
            case (byte)ChannelId.TrackingData:
                OnHeadTrackingPacket(e);
                break;
            case (byte)ChannelId.Sync:
                OnSyncPacket(e);
                break;
            case (byte)ChannelId.Control:
                OnControlPacket(e);
                break;
            case (byte)ChannelId.FrameClientStats:
                OnFrameClientStatsPacket(e);
                break;
        }
    }

    private void HandleNewMobileTarget()
    {
        // The connection is dropped only in Controlled mode and only when the IP is cleared to
        // null; switching to another IP keeps it.
        if (Router.Mode == WorkingMode.Controlled && VridgeSettings.Current.MobileDeviceIp == null)
        {
            Logger.Info("Dropping connection because target IP was cleared.");
            connection.DropConnection();
        }
    }

    private void OnControlPacket(Communication.Event e)
    {
        var controlPacket = Serialization.ProtoDeserialize<ControlPacket>(e.Packet);
        if (controlPacket.Command == ControlPacket.ControlCommand.SetTrackingOnly)
        {
            // BoolParam true means tracking only, so the link is set up without video (false);
            // false asks for video (true).
            if (controlPacket.BoolParam)
            {
                Logger.Info("Client asking to disable video streaming.");
                Router.Instance.HandleNewMobileLink(false);
            }
            else
            {
                Logger.Info("Client asking to use video streaming.");
                Router.Instance.HandleNewMobileLink(true);
            }
        }

        if (controlPacket.Command == ControlPacket.ControlCommand.MobileDoesntSupportMoonlight)
        {
            Logger.Warn("Moonlight attempted on Gear VR. Aborting connection.");
            Router.Instance.PostStringMessage("PleaseDisableMoonlight");
            Thread.Sleep(3000);
        }
    }

    private void OnHeadTrackingPacket(Communication.Event e)
    {
        // The `as` cast yields null for any other packet type, and subscribers then get null.
        var deserializedPacket = Serialization.ProtoDeserialize<ProtoPacket>(e.Packet) as TrackingData;
        TrackingUpdate?.Invoke(this, deserializedPacket);
    }

    private void OnSyncPacket(Communication.Event e)
    {
        var packet = Serialization.ProtoDeserialize<SyncPacket>(e.Packet);
        // Only the destination timestamp is set here; the rest of the client's packet goes back
        // unchanged on the Sync channel.
        packet.DestinationTimestamp = (long)(DateTime.UtcNow - Epoch).TotalMilliseconds;

        var packetBytes = Serialization.ProtoSerialize(packet);
        connection.Send(packetBytes, ChannelId.Sync, false);
    }

    private void OnFrameClientStatsPacket(Communication.Event e)
    {
        var stats = Serialization.ProtoDeserialize<FrameClientStats>(e.Packet);
        // Only received frames count toward the delivered-per-second counter, but both outcomes
        // reach the stepper.
        if (stats.WasReceived)
        {
            Counters.FramesDeliveredPerSec.Hit();
        }

        eccStepper.ReportFrameTransport(stats.WasReceived);
        // If no encoder is set, the stats reach only the counter and the stepper.
        Router.Instance.FrameEncoder?.OnFrameStatsDelivered(stats);
    }
}

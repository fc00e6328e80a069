/*
 * Defines the control message that carries a command, an optional boolean argument and optional
 * remote settings, serialized by protobuf-net field number.
 */
using ProtoBuf;
using NORRARO.Vridge.SharedUtils.Settings.Mobile;

namespace NORRARO.Vridge.Transmission.Packets
{

    [ProtoContract]
    public class ControlPacket : ProtoPacket
    {
        public enum ControlCommand
        {
            SetTrackingOnly = 0,
            SetRemoteSetings = 1,
            /// <summary>
            /// Has no explicit value, so it takes 2 from the member before it.
            /// </summary>
            ToggleCameraPreview,
            SwitchFromRegularToMoonlight = 10,
            SwitchFromMoonlightToRegular = 11,
            MobileDoesntSupportMoonlight = 12,
            NotifyStreamActive = 20,
            NotifySteamVrStarting = 21,
            ToggleReprojectionState = 30
        }

        public ControlPacket()
        {
            Type = ProtoPacketType.TControl;
        }
        /// <summary>
        /// Sets the settings and the matching command.
        /// </summary>
        public ControlPacket(RemoteSettings settings) : this()
        {
            RemoteSettings = settings;
            Command = ControlCommand.SetRemoteSetings;
        }

        [ProtoMember(1)]
        public ControlCommand Command { get; set; }

        [ProtoMember(2)]
        public bool BoolParam { get; set; }

        [ProtoMember(3)]
        public RemoteSettings RemoteSettings { get; set; }
    }
}

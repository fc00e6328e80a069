/*
 * A notification message made of a type, an integer argument and a text, each in its own protobuf
 * field.
 */
using ProtoBuf;

namespace NORRARO.Vridge.Transmission.Packets.Utility
{
    [ProtoContract]
    public class NotificationPacket : ProtoPacket
    {
        [ProtoMember(1)]
        public NotificationType Notification;

        [ProtoMember(2)]
        public int IntParam;

        [ProtoMember(10)]
        public string NotificationText;

        public NotificationPacket()
        {
            Type = ProtoPacketType.TNotification;
        }
    }
}

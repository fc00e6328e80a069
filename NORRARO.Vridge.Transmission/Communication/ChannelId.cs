/*
 * ENet channels of the phone link, one per kind of traffic. Channel 10 is kept for the
 * handshake, which EnetConnection addresses by number.
 */
namespace NORRARO.Vridge.Transmission.Communication
{
    public enum ChannelId : byte
    {
        Default = 0,
        Audio = 1,
        Control = 2,
        Notification = 3,
        TrackingData = 4,
        Sync = 5,
        FrameClientStats = 6
    }
}

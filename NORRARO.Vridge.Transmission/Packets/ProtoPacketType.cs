/*
 * The kind of a phone-link packet. ProtoPacket's ProtoInclude tag for each kind is 100 plus its
 * value; both are part of the wire format shared with the phone and must not be renumbered.
 */
namespace NORRARO.Vridge.Transmission.Packets
{
    public enum ProtoPacketType
    {
        TFrameData = 1,
        TAudioData = 2,
        TTrackingData = 3,
        TSync = 4,
        TControl = 5,
        TNotification = 6,
        TFrameClientStats = 7,
        TBeacon = 8,
        TBeaconResponse = 9,
        TConnectionRequest = 10,
        THandshake1 = 11,
        THandshake2 = 12,
        THandshake3 = 13
    }
}

using System.ComponentModel;
namespace NORRARO.Shared.Config.Vridge.Network
{
    public enum PacketType
    {
        Hello = 1,
        FrameInfo = 2,
        FrameData = 3,
        HeadOrientation = 4,
        Ping = 5,
        Pong = 6,
        KeyFrameRequest = 7,
        ResetTracking = 8,
        SetTargetFps = 9,
        ControllerData = 10,
        HapticFeedback = 11,
        AudioData = 12,
        CCPhoneRegistration = 107,
        CCPhoneRegistrationDiscarded = 108,
        CCPhoneRegistrationAccepted = 109,
        CCPrepareForStreaming = 110,
        CCStreamInProgressPing = 111,
        CCPrepareForStreamingReconnect = 112,
        CCSetMTU = 113,
        CCPhoneRegistration2 = 114,
        CCResetTracking = 115
    }
}

namespace NORRARO.Shared.Config.Vridge
{
    public enum TrackingSource
    {
        [Description("Phone sensors only")]
        PhoneOrientation,
        [Description("Phone orientation and FreeTrack position")]
        PhoneOrientationFreeTrackPosition,
        [Description("FreeTrack orientation and position")]
        FreeTrackFull
    }
}

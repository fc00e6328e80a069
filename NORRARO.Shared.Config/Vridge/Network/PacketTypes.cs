using System.ComponentModel;
namespace NORRARO.Shared.Config.Vridge.Network
{
    /// <summary>
    /// These numeric values go onto the wire, so they must match the phone side.
    /// </summary>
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
        SyncData = 13,
        StopStream = 14,
        //Computer --> Phone
        TrialTimeLeft = 15,
        LicenseStatus = 16,
        //From 100 upward it's connection indipendents (so they can be used in a different channel, like UDP)
        ///////////////////////////////////////
        //Connection control Phone->Computer
        CCPhoneRegistration = 100 + 7, // 107
        CCPhoneRegistrationDiscarded = 100 + 8, //108
        CCPhoneRegistrationAccepted = 100 + 9, //109
        CCPrepareForStreaming = 100 + 10, //110
        CCStreamInProgressPing = 100 + 11, //111
        //Connection control Phone<->Computer
        CCPrepareForStreamingReconnect = 100 + 12,  //112
        CCSetMTU = 100 + 13, //113
        CCPhoneRegistration2 = 100 + 14, //114
        CCResetTracking = 100 + 15, //115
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

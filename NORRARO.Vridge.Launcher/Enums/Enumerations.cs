/*
 * Declares the launcher's enumerations for connection state, display, encoding, resolution,
 * quality presets, tracking, views, update channels, frame rate and settings modes; only Preset
 * carries a JSON converter.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NORRARO.Vridge.Launcher.Enums
{
    public enum ConnectionState
    {
        Awaiting,
        Connected,
        Streaming
    }

    public enum DisplayMode
    {
        DisplayModeAuto,
        DisplayModeVirtual,
        DisplayModeDirect
    }
    
    public enum EncoderType
    {
        EncoderTypeMediaFoundation,
        EncoderTypeNVENC,
        EncoderTypeQuickSync,
        EncoderTypeSoftware,
        EncoderTypeAny
    }

    public enum Resolution
    {
        /// <summary>
        /// C# identifiers cannot begin with a digit, so each member starts with an underscore; the
        /// underlying values run 0 to 5 in declaration order.
        /// </summary>
        _1024_576,
        _1280_720,
        _1408_792,
        _1664_936,
        _1920_1080,
        _2560_1440
    }
    
    /// <summary>
    /// Json.NET writes Preset as its member name rather than its number, so renaming a member
    /// changes the serialized text.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum Preset
    {
        PresetOptionLow,
        PresetOptionMedium,
        PresetOptionHigh,
        PresetOptionVeryHigh,
        PresetOptionCustom
    }

    public enum TrackingSource
    {
        TrackingSourcePhoneOnly,
        TrackingSourcePhoneAndFreeTrack,
        TrackingSourceFreeTrack
    }

    public enum ViewState
    {
        CONNECTION,
        CONFIGURATION
    }
    
    public enum UpdateChannel
    {
        ChannelStable,
        ChannelBeta,
        ChannelPreviousStable,
        ChannelCustom
    }

    public enum FPSMode
    {
        FPSModeNative,
        FPSModeHalfNative,
        FPSModeCustom,
        FPSMode60
    }

    public enum LiveSettingsMode
    {
        BASIC,
        ADVANCED,
        MOONLIGHT
    }
}

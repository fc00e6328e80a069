/*
 * Display, tracking and scheduling settings. The first three enums serialize by name.
 * SchedulingPriority and FPSMode have no converter, so default Json.NET stores their numbers and
 * member order matters. FreeTrackMode members carry Description text that can be read through
 * reflection.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NORRARO.Vridge.SharedUtils.Settings.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ResolutionAlignment
    {
        /// <summary>
        /// As member 0, Undefined is what a default-initialized field holds, not None.
        /// </summary>
        Undefined,
        None,
        WidthUp,
        WidthDown,
        AllUp,
        AllDown
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum AspectRatio
    {
        Stretch,
        PreserveFill,
        PreserveFit
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum FreeTrackMode
    {
        [System.ComponentModel.Description("Phone sensors only")]
        PhoneOrientation,
        [System.ComponentModel.Description("Phone orientation and FreeTrack position")]
        PhoneOrientationFreeTrackPosition,
        [System.ComponentModel.Description("FreeTrack orientation and position")]
        FreeTrackFull
    }

    public enum SchedulingPriority
    {
        Auto,
        Fair,
        Aggressive
    }

    public enum FPSMode
    {
        Native,
        HalfNative,
        Custom,
        Unlimited
    }
}

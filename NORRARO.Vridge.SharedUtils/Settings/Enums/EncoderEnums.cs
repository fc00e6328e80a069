/*
 * Encoder choice settings. Each enum is written to JSON by member name, so reordering is harmless
 * but renaming a member breaks reading saved values.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NORRARO.Vridge.SharedUtils.Settings.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum GPUSelectionMode
    {
        Auto,
        Manual
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum EncoderType
    {
        Any,
        MFAnyGPU,
        MFQuickSync,
        MFSoftware,
        NVENC,
        LegacyNVENC,
        IntelSW,
        FFmpeg
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum EncoderCodec
    {
        H264,
        HEVC
    }
}

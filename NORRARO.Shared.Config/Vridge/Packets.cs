using Newtonsoft.Json.Converters;

namespace NORRARO.Shared.Config.Vridge
{
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    public enum EncoderCodec
    {
        H264,
        HEVC
    }
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    public enum EncoderType
    {
        Any,
        MFAnyGPU,
        MFQuickSync,
        MFSoftware,
        NVENC
    }
}

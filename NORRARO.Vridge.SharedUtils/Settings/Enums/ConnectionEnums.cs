/*
 * Connection and device enums. The first two are written to JSON by name. DeviceType has no
 * converter, so default Json.NET writes its number, which makes member order matter.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NORRARO.Vridge.SharedUtils.Diagnostic.Exceptionless;

namespace NORRARO.Vridge.SharedUtils.Settings.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ConnectionType
    {
        WiFi,
        USB
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum ConnectionMode
    {
        KeyframeReliable,
        Unreliable,
        Reliable
    }

    public enum DeviceType
    {
        Daydream,
        GearVr,
        Focus,
        Ios,
        VSXL,
        VrHeadset
    }
}

/*
 * Four modes with fixed values 0 to 3 that are written to JSON by name, so both forms stay stable.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace NORRARO.Vridge.SharedUtils.Settings.Partials.Mobile
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum NoloThrowMode
    {
        WhenHeld = 0,
        Never = 1,
        OnRelease = 2,
        Always = 3
    }
}

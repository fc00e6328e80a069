using System.Drawing;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using NORRARO.Vridge.SharedUtils.Settings.Partials;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Mobile;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Point = System.Drawing.Point;
using Rectangle = System.Drawing.Rectangle;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Gamewarp;
using Newtonsoft.Json.Serialization;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Integrations;

namespace NORRARO.Vridge.SharedUtils.Settings.Partials.Mobile
{
    /// <summary>
    /// Stored by name through StringEnumConverter, but the explicit numbers keep integer casts
    /// stable.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum NoloThrowMode
    {
        WhenHeld = 0,
        Never = 1,
        OnRelease = 2,
        Always = 3
    }
}

/*
 * Input-related enums: content layout and hotkey actions, with ContentType serialized by name.
 * KeyModifiers is a bit-flag set whose values combine.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

namespace NORRARO.Vridge.SharedUtils.Settings.Enums
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ContentType
    {
        Normal,
        SideBySide,
    }

    public enum VridgeHotkeys
    {
        Recenter,
        ToggleCameraPreview,
        MoonlightTogglePreview,
        MoonlightToggleFullscreen,
        MoonlightSwitchScreen,
        MoonlightExit,
        MoonlightToggleConfig,
        GamewarpToggleInputSim,
    }

    /// <summary>
    /// Combine with |, e.g. Control | Shift = 0x0006. NoRepeat 0x4000 lies apart from the four
    /// modifier bits.
    /// </summary>
    [Flags]
    public enum KeyModifiers : int
    {
        Alt = 0x0001,
        Control = 0x0002,
        Shift = 0x0004,
        Windows = 0x0008,
        NoRepeat = 0x4000
    }
}

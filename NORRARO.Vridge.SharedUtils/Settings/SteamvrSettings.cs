/*
 * Holds SteamVR display and tracking options under fixed JSON property names. GetDefault supplies
 * the starting values: fake sensor off, HMD mode 0, a 1920×1080 render size at scale 100, and four
 * FOV values of 45 stored as one space-separated string.
 */
using System;
using Newtonsoft.Json;
using NORRARO.Vridge.SharedUtils;

namespace NORRARO.Vridge.SharedUtils.Settings {
  public class SteamvrSettings {
    [JsonProperty("fakeSensorEnabled")] public bool FakeSensorEnabled { get; set; }

    [JsonProperty("hmdMode")] public int HMDMode { get; set; }

    [JsonProperty("renderScale")] public int RenderScale { get; set; }

    [JsonProperty("windowHeight")] public int RenderHeight { get; set; }
    [JsonProperty("windowWidth")] public int RenderWidth { get; set; }

    /// <summary>
    /// Four numbers separated by spaces, kept as a single string.
    /// </summary>
    [JsonProperty("fovValues")] public string FovValues { get; set; }
    [JsonProperty("useDefaultFov")] public bool UseDefaultFov { get; set; }

    public static SteamvrSettings GetDefault() {
      return new SteamvrSettings() {
        FakeSensorEnabled = false,
        HMDMode = 0,
        RenderWidth = 1920,
        RenderHeight = 1080,
        RenderScale = 100,
        FovValues = "45.00 45.00 45.00 45.00",
        UseDefaultFov = false,
      };
    }
  }
}
#pragma warning restore CS0618 // Type or member is obsolete

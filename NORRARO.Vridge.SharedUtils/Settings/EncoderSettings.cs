using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Settings.Enums;


  //NVenc encoding preferences: http://developer.download.nvidia.com/compute/nvenc/v7.0/NVENC_VideoEncoder_API_ProgGuide.pdf
  #pragma warning disable CS0618 // Type or member is obsolete
  namespace NORRARO.Vridge.SharedUtils.Settings {
  [Obsolete("Replaced by VridgeSettings in 2.0")]
  public class EncoderSettings {
    public EncoderSettings()  {
      TrackingSource = FreeTrackMode.PhoneOrientation;
      // Percent value; 125 is the default.
      Renderscale = 125;
      Codec = EncoderCodec.H264;
      HasAudio = true;
    }
    [JsonProperty("_README")] public string Note = "This file is outdated. Use vridge.cfg if you want to manually adjust settings.";

    /// <summary>
    /// Chains to the default constructor, so HasAudio is also true here.
    /// </summary>
    public EncoderSettings(int width, int height, int bitrateMbps, bool isHalfFPS) : this() {
      Width = width;
      Height = height;
      BitrateMbps = bitrateMbps;
      IsHalfFPS = isHalfFPS;
      TrackingSource = FreeTrackMode.PhoneOrientation;
      Renderscale = 125;
      Codec = EncoderCodec.H264;
    }

    public FreeTrackMode TrackingSource;

    /// <summary>
    /// Encoder you prefer.
    /// </summary>
    public EncoderType PrefEncoder { get; set; }

    public EncoderCodec Codec { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public int BitrateMbps { get; set; }

    /// <summary>
    /// If games are struggling this can dramatically increase fps. Output FPS is half of what is set here.
    /// </summary>
    public bool IsHalfFPS { get; set; }

    /// <summary>
    /// Allow using NVENC support if it's available? Buggy, disable this if you experiencing crashes.
    /// </summary>
    public bool AllowNVENC { get; set; }

    /// <summary>
    /// Forces you to use Media Foundation on Intel GPU. This is worse than releasing maximum of 30fps
    /// </summary>
    public bool ForceIntelQS { get; set; }

    /// <summary>
    /// Legacy, unused.
    /// </summary>
    public int VersionStamp { get; set; }

    /// <summary>
    /// Scaling resolution increases/decreases sparkliness and frame times
    /// </summary>
    public int Renderscale { get; set; }

    /// <summary>
    /// Legacy, unused. Profile name you choose from wizard.
    /// </summary>
    public string PresetName { get; set; }

    /// <summary>
    /// Legacy, unused.
    /// </summary>
    public bool IsAdvancedExpanded { get; set; }

    /// <summary>
    /// If this is false all above settings will be subject to automatic adjustments whenever quality is deemed insufficient or encoder crashes
    /// If this is true, said adjustments are done manually only.
    /// </summary>
    public bool IgnoreAutoAdjustments { get; set; }

    /// <summary>
    /// Use configuration before 2.5.4 (wizard levels)
    /// </summary>
    public bool UseLegacyProfile { get; set; }

    /// <summary>
    /// Steam watchdog (movement tracking for direct mode) disable this if you experience stuttering or crashes in steamvr tracking
    /// </summary>
    public bool SteamvrWatchdog { get; set; }

    /// <summary>
    /// Synthesize movements by taking face tracking data for games that have no orientation input.
    /// </summary>
    public bool SteamvrFakeSensor { get; set; }

    /// <summary>
    /// Make HMD visible to games (Extended display mode). Always enable for direct mode (Geo-11 in Elite Dangerous)
    /// </summary>
    public int SteamvrDisplayMode { get; set; }

    /// <summary>
    /// Send audio_. Video can get corrupt for big resolutions (e.g. 8k), fix is not known yet.
    /// </summary>
    public bool HasAudio { get; set; }

    /// <summary>
    /// Short summary of the settings
    /// </summary>
    public override string ToString() {
      return $"{Width} x {Height} @ {BitrateMbps} Mbps, half fps: {IsHalfFPS}, prefEncoder: {PrefEncoder} tracking: {TrackingSource}, renderscale: {Renderscale}, legacyProfile: {UseLegacyProfile}";
    }

    /// <summary>
    /// 30 when half fps is enabled, otherwise 60
    /// </summary>
    [JsonIgnore]
    public int Framerate => IsHalfFPS ? 30 : 60;



    public static EncoderSettings GetSettings() {
      try {
        // The path is relative to the working directory; a missing or bad file returns null rather
        // than throwing.
        var config = File.ReadAllText("Config/vridgeQuality.cfg");

        return JsonConvert.DeserializeObject<EncoderSettings>(config);
      }
      catch (Exception) {
        return null;
      }
    }
  }
}

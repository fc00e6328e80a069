using System.Collections.Generic;

namespace NORRARO.Vridge.SharedUtils.Settings {
  public static class VridgeSettingGroups {
    // to avoid confusing naming collision, we define 'ReinitTriggers' instead of 'Reinit' that corresponds to flag attributes
    public static List<string> VideoReinitTriggers = new List<string>() {
      nameof(VridgeSettings.Resolution),
      nameof(VridgeSettings.BitrateMbps),
      nameof(VridgeSettings.PrefEncoder),
      nameof(VridgeSettings.Codec),
      nameof(VridgeSettings.CodecProfile),
      nameof(VridgeSettings.FPS),
      nameof(VridgeSettings.FPSMode),
      nameof(VridgeSettings.VideoNvencIntraRefreshPeriod),
      nameof(VridgeSettings.VideoNvencIntraRefreshDuration),
      nameof(VridgeSettings.VideoNvencFrameInvalidation)
    };
  }
}

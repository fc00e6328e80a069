/*
 * The launcher's own settings (the stream settings are 010's VridgeSettings), kept by
 * ConfigStorageService as JSON beside Config/vridge.cfg.
 */
using System.Globalization;
using Newtonsoft.Json;
using NORRARO.Vridge.Launcher.Enums;

namespace NORRARO.Vridge.Launcher.Services.Config
{
    public class ConfigModel
    {
        /// <summary>High's quality, as the default preset sets it.</summary>
        public int Quality { get; set; } = 7;
        public Preset StreamingPreset { get; set; } = Preset.PresetOptionHigh;

        [JsonIgnore]
        public CultureInfo SelectedLanguage { get; set; } = CultureInfo.GetCultureInfo("en");

        /// <summary>The language is kept by its culture name.</summary>
        [JsonProperty("SelectedLanguage")]
        private string SelectedLanguageName
        {
            get => SelectedLanguage?.Name;
            set => SelectedLanguage = value == null ? null : CultureInfo.GetCultureInfo(value);
        }

        public bool IsAdvancedModeActive { get; set; }
        public bool IsShowLoginOptionOnConnectionEnabled { get; set; }
        public bool IsEncoderSettingExpanded { get; set; }
        public bool IsTrackingSettingExpanded { get; set; }
        public bool IsSteamVRSettingExpanded { get; set; }
        public bool IsVrViewSettingsExpanded { get; set; }
        public bool IsOtherSettingsExpanded { get; set; }

        /// <summary>The account's name.</summary>
        public string DisplayName { get; set; }

        /// <summary>Takes every setting of other as an independent copy.</summary>
        public void CopyFrom(ConfigModel other) =>
            JsonConvert.PopulateObject(JsonConvert.SerializeObject(other, ConfigStorageService.JsonSettings), this, ConfigStorageService.JsonSettings);
    }
}

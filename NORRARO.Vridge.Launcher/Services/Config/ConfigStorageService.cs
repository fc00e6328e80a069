/*
 * Keeps the launcher's ConfigModel in Config/launcher.cfg, in the JSON style of
 * Config/vridge.cfg; a missing file gives the defaults.
 */
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NORRARO.Vridge.SharedUtils.Settings.Helpers;

namespace NORRARO.Vridge.Launcher.Services.Config
{
    /// <summary>
    /// Holds the one shared launcher settings object, which the constructor loads from disk when
    /// Instance is first used.
    /// </summary>
    public class ConfigStorageService
    {
        public const string ConfigPath = "Config/launcher.cfg";

        /// <summary>
        /// Enums are written by name. Replace makes reading build new property values instead of
        /// filling the existing ones; ConfigModel.CopyFrom also uses these settings.
        /// </summary>
        internal static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            Converters = { new StringEnumConverter() },
            ContractResolver = new OrderedContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        public static ConfigStorageService Instance { get; } = new ConfigStorageService();

        public ConfigModel CurrentSettings { get; private set; }

        private ConfigStorageService() => Load();

        public void Load()
        {
            // Load puts in a new object, so references to the old CurrentSettings keep the old
            // values. A file holding JSON null gives the defaults, and malformed JSON throws.
            CurrentSettings = File.Exists(ConfigPath)
                ? JsonConvert.DeserializeObject<ConfigModel>(File.ReadAllText(ConfigPath), JsonSettings) ?? new ConfigModel()
                : new ConfigModel();
        }

        public void Save()
        {
            // ConfigPath is relative to the working directory. It is made absolute so that a
            // directory name can be taken from it and created.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(ConfigPath)));
            File.WriteAllText(ConfigPath, JsonConvert.SerializeObject(CurrentSettings, JsonSettings));
        }
    }
}

/*
 * Holds the suite-wide settings as one object in the static Current, which is read from and
 * written to a JSON file with enums as names and replaced as a whole on each load. InitAndLoad
 * creates the file from defaults when it is missing, loads it and starts the file watcher. Load
 * swaps in the new object, then hands both the old and new objects to the watcher. File access in
 * Load and Save runs inside a VridgeSettingsLock scope. WeakEventSource keeps a lock-guarded
 * handler list that refers to subscribers only weakly, and SessionLock gives each instance a fresh
 * GUID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using NORRARO.Vridge.SharedUtils.Settings.Helpers;
using NORRARO.Vridge.SharedUtils.Settings.Mobile;
using NORRARO.Vridge.SharedUtils.Settings.Partials;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Gamewarp;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Integrations;
using SharpDX.XInput;

namespace NORRARO.Vridge.SharedUtils.Settings
{
    /// <summary>
    /// The settings every program of the suite reads, kept as JSON in Config/vridge.cfg.
    /// </summary>
    public class VridgeSettings
    {
        public delegate void EmptyEventHandler();

        /// <summary>
        /// The path is relative, so it resolves against the process's current directory.
        /// </summary>
        public const string SettingsPath = "Config/vridge.cfg";

        /// <summary>
        /// Load and UseDefaultSettings replace this instance rather than edit it, so code that
        /// keeps a reference still holds the old settings.
        /// </summary>
        public static VridgeSettings Current { get; private set; } = new VridgeSettings();

        /// <summary>
        /// Replace makes loaded collections such as Hotkeys take the place of the defaults the
        /// constructor built, instead of being filled into them.
        /// </summary>
        static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            Converters = { new StringEnumConverter() },
            ContractResolver = new OrderedContractResolver(),
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        /// <summary>
        /// Selects public instance properties with both a getter and a setter and no JsonIgnore;
        /// ResolutionAligned fails on both counts and is left out.
        /// </summary>
        public static IEnumerable<PropertyInfo> SerializableProperties =>
            typeof(VridgeSettings).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetCustomAttribute<JsonIgnoreAttribute>() == null);

        public Resolution Resolution { get; set; } = new Resolution(1920, 1080);
        /// <summary>Resolution with the encoder alignment of this machine's GPU applied.</summary>
        [JsonIgnore]
        public Resolution ResolutionAligned => Resolution.GetAligned(Resolution.DefaultAlignment);
        public int BitrateMbps { get; set; } = 10;
        public EncoderType PrefEncoder { get; set; }
        public EncoderCodec Codec { get; set; }
        public int CodecProfile { get; set; } = 100;
        public int FPS { get; set; } = 60;
        public FPSMode FPSMode { get; set; }
        public int VideoNvencIntraRefreshPeriod { get; set; }
        public int VideoNvencIntraRefreshDuration { get; set; }
        public bool VideoNvencFrameInvalidation { get; set; }
        public int VideoEccMinPercent { get; set; } = 5;
        public int VideoEccMaxPercent { get; set; } = 30;
        /// <summary>When set, used instead of the adaptive error-correction percent.</summary>
        public int? VideoEccFixedPercent { get; set; }
        public float Gamma { get; set; } = 1f;
        public int RenderScale { get; set; } = 100;
        public GPUSelectionMode GPUSelectionMode { get; set; }
        public int GPUIndex { get; set; }
        public bool SteamVRFakeSensor { get; set; }
        public bool SteamVRAutostart { get; set; }
        public bool IsAudioStreamingEnabled { get; set; } = true;
        public ConnectionMode ConnectionMode { get; set; }
        public ConnectionType ConnectionType { get; set; }
        public FreeTrackMode FreeTrackMode { get; set; }
        public DeviceDefinition MostRecentDevice { get; set; }
        public string MobileDeviceIp { get; set; }
        public string MobileDeviceName { get; set; }
        public int MobileDeviceAcceptedProtocolVersion { get; set; }
        public RemoteSettings RemoteSettings { get; set; } = RemoteSettings.Default;
        public FinchSettings FinchSettings { get; set; } = FinchSettings.Default;
        public DofRemapperSettings DofRemapperSettings { get; set; } = DofRemapperSettings.Default;
        public double ControllerPoseAgeDefault { get; set; } = 0.04;
        public double ControllerPoseAgeQuest { get; set; } = 0.04;
        public bool MoonlightMode { get; set; }
        /// <summary>Distortion of the stream view window (003).</summary>
        public DistortSettings StreamViewDistort { get; set; } = DistortSettings.Default;
        /// <summary>Name of the screen the stream view window opens on; null for the primary one.</summary>
        public string MonitorOutput { get; set; }
        public GamewarpSettings GamewarpSettings { get; set; } = GamewarpSettings.Default;
        public bool GamewarpInputSimulationAllowed { get; set; }
        public MouseKeyboardSettings MouseKeyboardControllerSettings { get; set; } = MouseKeyboardSettings.Default;
        public XboxSettings GamepadControllerSettings { get; set; } = XboxSettings.Default;
        /// <summary>One entry for every hotkey; Recenter defaults to Back + Start on the gamepad.</summary>
        public Dictionary<VridgeHotkeys, Hotkey> Hotkeys { get; set; } =
            Enum.GetValues(typeof(VridgeHotkeys)).Cast<VridgeHotkeys>().ToDictionary(h => h,
                h => h == VridgeHotkeys.Recenter ? new Hotkey(GamepadButtonFlags.Back | GamepadButtonFlags.Start) : new Hotkey());

        /// <summary>Loads the file; starts the watcher after creating the file with defaults when missing.</summary>
        public static void InitAndLoad(AppType appType)
        {
            // When the file is missing, the defaults are written first so that the Load below has
            // a file to read.
            if (!File.Exists(SettingsPath))
            {
                UseDefaultSettings();
                Save();
            }
            Load();
            // The watcher starts only after Current holds the loaded settings.
            Helpers.VridgeSettingsWatcher.BeginWatch();
        }

        public static void UseDefaultSettings() => Current = new VridgeSettings();

        public static void Load(string path = null)
        {
            path = path ?? SettingsPath;
            VridgeSettings loaded;
            using (new Helpers.VridgeSettingsLock())
            {
                // A missing file leaves Current unchanged and produces no change report.
                if (!File.Exists(path)) return;
                // A file holding JSON null deserialises to null, which is replaced by defaults.
                loaded = JsonConvert.DeserializeObject<VridgeSettings>(File.ReadAllText(path), JsonSettings) ?? new VridgeSettings();
            }
            var old = Current;
            // The swap and the report happen outside the lock, and OnSettingsChanged receives the
            // previous object and the new one.
            Current = loaded;
            Helpers.VridgeSettingsWatcher.OnSettingsChanged(old, loaded);
        }

        public static void Save(string path = null)
        {
            path = path ?? SettingsPath;
            using (new Helpers.VridgeSettingsLock())
            {
                // GetFullPath comes first so that a bare file name still yields a directory; for a
                // name with no folder, GetDirectoryName would give an empty string, which
                // CreateDirectory rejects.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.WriteAllText(path, JsonConvert.SerializeObject(Current, JsonSettings));
            }
        }

        /// <summary>An independent copy of Current.</summary>
        public static VridgeSettings Snapshot() => JsonConvert.DeserializeObject<VridgeSettings>(JsonConvert.SerializeObject(Current, JsonSettings), JsonSettings);

        /// <summary>Takes every setting of other as an independent copy.</summary>
        public void CopyFrom(VridgeSettings other) => JsonConvert.PopulateObject(JsonConvert.SerializeObject(other, JsonSettings), this, JsonSettings);

        /// <summary>
        /// Produces the same indented JSON with enum names that Save writes.
        /// </summary>
        public override string ToString() => JsonConvert.SerializeObject(this, JsonSettings);
    }

    /// <summary>Weak-reference event source: subscribers do not stay alive through it.</summary>
    public class WeakEventSource<T>
    {
        /// <summary>
        /// A null target marks a static handler; Raise never prunes such an entry.
        /// </summary>
        readonly List<(WeakReference target, MethodInfo method)> handlers = new List<(WeakReference, MethodInfo)>();

        /// <summary>
        /// Only the target is held weakly, so a lambda's closure object that nothing else
        /// references can be collected, after which the handler stops firing.
        /// </summary>
        public void Subscribe(EventHandler<T> h) { lock (handlers) handlers.Add((h.Target == null ? null : new WeakReference(h.Target), h.Method)); }

        /// <summary>
        /// Entries match on both method and target, and a static handler matches when both targets
        /// are null.
        /// </summary>
        public void Unsubscribe(EventHandler<T> h) { lock (handlers) handlers.RemoveAll(x => x.method == h.Method && (x.target?.Target == h.Target)); }

        public void Raise(object sender, T args)
        {
            List<(WeakReference target, MethodInfo method)> copy;
            // Dead entries are pruned and the list is copied under the lock, so handlers can
            // subscribe or unsubscribe while Raise runs.
            lock (handlers) { handlers.RemoveAll(x => x.target != null && !x.target.IsAlive); copy = handlers.ToList(); }
            foreach (var (target, method) in copy)
            {
                var t = target?.Target;
                // A target can still be collected between the prune and this check, in which case
                // its handler is skipped.
                if (target != null && t == null) continue;
                // The handler is called by reflection, so an exception it throws arrives wrapped
                // in TargetInvocationException and stops the remaining handlers.
                method.Invoke(t, new object[] { sender, args });
            }
        }
    }

    /// <summary>A telemetry session: one id for this run.</summary>
    public class SessionLock
    {
        /// <summary>
        /// Each new SessionLock gets its own GUID string.
        /// </summary>
        public string SessionId { get; } = Guid.NewGuid().ToString();
    }
}

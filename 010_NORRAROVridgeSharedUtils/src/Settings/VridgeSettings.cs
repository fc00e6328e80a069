using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using NORRARO.Vridge.SharedUtils.Settings.Helpers;
using NORRARO.Vridge.SharedUtils.Settings.Partials;
using SharpDX.XInput;

namespace NORRARO.Vridge.SharedUtils.Settings
{
    /// <summary>
    /// The settings every program of the suite reads, kept as JSON in Config/vridge.cfg.
    /// </summary>
    public class VridgeSettings
    {
        public delegate void EmptyEventHandler();

        public const string SettingsPath = "Config/vridge.cfg";

        public static VridgeSettings Current { get; private set; } = new VridgeSettings();

        static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            Converters = { new StringEnumConverter() },
            ObjectCreationHandling = ObjectCreationHandling.Replace
        };

        public static IEnumerable<PropertyInfo> SerializableProperties =>
            typeof(VridgeSettings).GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetCustomAttribute<JsonIgnoreAttribute>() == null);

        public Resolution Resolution { get; set; } = new Resolution(1920, 1080);
        public int BitrateMbps { get; set; } = 10;
        public EncoderType PrefEncoder { get; set; }
        public EncoderCodec Codec { get; set; }
        public int CodecProfile { get; set; } = 100;
        public int FPS { get; set; } = 60;
        public FPSMode FPSMode { get; set; }
        public int VideoNvencIntraRefreshPeriod { get; set; }
        public int VideoNvencIntraRefreshDuration { get; set; }
        public bool VideoNvencFrameInvalidation { get; set; }
        public DeviceDefinition MostRecentDevice { get; set; }
        public ConnectionType ConnectionType { get; set; }
        public Dictionary<VridgeHotkeys, Hotkey> Hotkeys { get; set; } = new Dictionary<VridgeHotkeys, Hotkey>
        {
            { VridgeHotkeys.Recenter, new Hotkey { GamepadCombo = GamepadButtonFlags.Back | GamepadButtonFlags.Start } }
        };

        /// <summary>Loads the file; starts the watcher after creating the file with defaults when missing.</summary>
        public static void InitAndLoad(AppType appType)
        {
            if (!File.Exists(SettingsPath))
            {
                UseDefaultSettings();
                Save();
            }
            Load();
            Helpers.VridgeSettingsWatcher.BeginWatch();
        }

        public static void UseDefaultSettings() => Current = new VridgeSettings();

        public static void Load(string path = null)
        {
            path = path ?? SettingsPath;
            VridgeSettings loaded;
            using (new Helpers.VridgeSettingsLock())
            {
                if (!File.Exists(path)) return;
                loaded = JsonConvert.DeserializeObject<VridgeSettings>(File.ReadAllText(path), JsonSettings) ?? new VridgeSettings();
            }
            var old = Current;
            Current = loaded;
            Helpers.VridgeSettingsWatcher.OnSettingsChanged(old, loaded);
        }

        public static void Save(string path = null)
        {
            path = path ?? SettingsPath;
            using (new Helpers.VridgeSettingsLock())
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
                File.WriteAllText(path, JsonConvert.SerializeObject(Current, JsonSettings));
            }
        }

        public VridgeSettings Snapshot() => JsonConvert.DeserializeObject<VridgeSettings>(JsonConvert.SerializeObject(this, JsonSettings), JsonSettings);

        public override string ToString() => JsonConvert.SerializeObject(this, JsonSettings);
    }

    /// <summary>Weak-reference event source: subscribers do not stay alive through it.</summary>
    public class WeakEventSource<T>
    {
        readonly List<(WeakReference target, MethodInfo method)> handlers = new List<(WeakReference, MethodInfo)>();

        public void Subscribe(EventHandler<T> h) { lock (handlers) handlers.Add((h.Target == null ? null : new WeakReference(h.Target), h.Method)); }

        public void Unsubscribe(EventHandler<T> h) { lock (handlers) handlers.RemoveAll(x => x.method == h.Method && (x.target?.Target == h.Target)); }

        public void Raise(object sender, T args)
        {
            List<(WeakReference target, MethodInfo method)> copy;
            lock (handlers) { handlers.RemoveAll(x => x.target != null && !x.target.IsAlive); copy = handlers.ToList(); }
            foreach (var (target, method) in copy)
            {
                var t = target?.Target;
                if (target != null && t == null) continue;
                method.Invoke(t, new object[] { sender, args });
            }
        }
    }

    /// <summary>A telemetry session: one id for this run.</summary>
    public class SessionLock
    {
        public string SessionId { get; } = Guid.NewGuid().ToString();
    }
}

namespace NORRARO.Vridge.SharedUtils.Settings
{
    public class MouseKeyboardSettings
    {
        public bool IsEnabled { get; set; }
        public bool InvertMouseWheel { get; set; }

        /// <summary>Names each changed sub-setting as "propName.Sub".</summary>
        public static IEnumerable<string> GetChangedProperties(string propName, MouseKeyboardSettings a, MouseKeyboardSettings b) => ChangedProperties.Of(propName, a, b);
    }

    public class XboxSettings
    {
        public bool IsEnabled { get; set; }

        public static IEnumerable<string> GetChangedProperties(string propName, XboxSettings a, XboxSettings b) => ChangedProperties.Of(propName, a, b);
    }

    static class ChangedProperties
    {
        public static IEnumerable<string> Of<T>(string propName, T a, T b) =>
            typeof(T).GetProperties().Where(p => !Equals(p.GetValue(a), p.GetValue(b))).Select(p => propName + "." + p.Name).ToList();
    }
}

namespace NORRARO.Vridge.SharedUtils.Settings.Partials
{
    public class Hotkey
    {
        public SharpDX.XInput.GamepadButtonFlags GamepadCombo { get; set; }
        public override bool Equals(object obj) => obj is Hotkey h && h.GamepadCombo == GamepadCombo;
        public override int GetHashCode() => GamepadCombo.GetHashCode();
    }

}

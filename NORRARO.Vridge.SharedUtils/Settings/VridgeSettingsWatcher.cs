/*
 * Watches Config/vridge.cfg and reloads the settings whenever it changes. OnSettingsChanged
 * compares two settings snapshots property by property and raises SettingsChanged with the names
 * of the properties that differ.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using NORRARO.Vridge.SharedUtils.Settings.Partials;

namespace NORRARO.Vridge.SharedUtils.Settings
{
    public static class VridgeSettingsWatcher
    {
        private static readonly WeakEventSource<List<string>> SettingsChangedSource = new WeakEventSource<List<string>>();
        public static event EventHandler<List<string>> SettingsChanged
        {
            add { SettingsChangedSource.Subscribe(value); }
            remove { SettingsChangedSource.Unsubscribe(value); }
        }
        private static FileSystemWatcher watcher;

        public static void BeginWatch()
        {
            if (!Directory.Exists("Config"))
            {
                Directory.CreateDirectory("Config");
            }
            // The relative "Config" folder is resolved against the current working directory. The
            // Changed event can fire more than once for a single save, so Load may run repeatedly.
            watcher = new FileSystemWatcher("Config", "vridge.cfg");
            watcher.Changed += (sender, args) => { VridgeSettings.Load(); };
            watcher.EnableRaisingEvents = true;
        }
        public static void OnSettingsChanged(VridgeSettings oldSet, VridgeSettings newSet)
        {
            // A null snapshot on either side raises no event.
            if (oldSet == null || newSet == null) return;
            List<string> modifiedFields = new List<string>();
            foreach (var prop in VridgeSettings.SerializableProperties)
            {
                var oldVal = prop.GetValue(oldSet);
                var newVal = prop.GetValue(newSet);
                if (oldVal is Dictionary<VridgeHotkeys, Hotkey> oldDict && newVal is Dictionary<VridgeHotkeys, Hotkey> newDict)
                {
                    // Dictionaries are compared by content: same count and every old key-value
                    // pair present in the new one. Example: same keys with one rebound hotkey
                    // leaves Except non-empty, so the property counts as changed.
                    if (oldDict.Count == newDict.Count && !oldDict.Except(newDict).Any())
                        continue;
                    modifiedFields.Add(prop.Name);
                    continue;
                }
                // Other properties use object.Equals, so reference types without value equality
                // count as changed whenever the instances differ.
                if (!Equals(oldVal, newVal)) modifiedFields.Add(prop.Name);
            }
            // The new settings object is passed as the sender.
            if (modifiedFields.Count > 0) SettingsChangedSource.Raise(newSet, modifiedFields);
        }
    }
}

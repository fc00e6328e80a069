/*
 * Reloads settings when Config\vridge.cfg changes and compares two settings snapshots to tell
 * subscribers which settings differ. OnSettingsChanged walks
 * VridgeSettings.SerializableProperties, expands nested input settings into per-property names,
 * and raises SettingsChanged with the collected names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using NORRARO.Vridge.SharedUtils.Settings.Partials;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Integrations;

namespace NORRARO.Vridge.SharedUtils.Settings.Helpers
{
    public static class VridgeSettingsWatcher
    {
        static readonly WeakEventSource<List<string>> SettingsChangedSource = new WeakEventSource<List<string>>();
        static FileSystemWatcher watcher;

        public static event EventHandler<List<string>> SettingsChanged
        {
            add
            {
                SettingsChangedSource.Subscribe(value);
            }

            remove
            {
                SettingsChangedSource.Unsubscribe(value);
            }
        }

        /// <summary>
        /// The folder and filter are relative, so they resolve against the working directory at the
        /// time BeginWatch is called.
        /// </summary>
        public static void BeginWatch()
        {
            //Create config folder if it doesn't exist, as it must exist to be watched.
            if (!Directory.Exists("Config"))
            {
                Directory.CreateDirectory("Config");
            }

       
            watcher = new FileSystemWatcher("Config", "vridge.cfg");
            watcher.Changed += (sender, args) =>
            {
                // Each Changed event still triggers its own reload; the pause only delays the
                // read, it does not merge events.
                Thread.Sleep(50); //Prevent two-writes from file.
                VridgeSettings.Load(null);
            };
            watcher.EnableRaisingEvents = true;
        }

        public static void OnSettingsChanged(VridgeSettings oldSet, VridgeSettings newSet)
        {
            // Returns without raising when either snapshot is null.
            if (oldSet == null || newSet == null) { return; }

            var modifiedSettings = new List<string>();
            foreach (var prop in VridgeSettings.SerializableProperties)
            {
                var oldPropValue = prop.GetValue(oldSet);
                var newPropValue = prop.GetValue(newSet);

                //Hotkeys Check
                if (oldPropValue is Dictionary<VridgeHotkeys, Hotkey> oldHotkey && newPropValue is Dictionary<VridgeHotkeys, Hotkey> newHotkey)
                {
                    // Dictionaries count as unchanged when the counts match and every old
                    // key/value pair is found in the new one, compared with default equality.
                    if (oldHotkey.Count != newHotkey.Count || oldHotkey.Except(newHotkey).Any())
                    {
                        modifiedSettings.Add(prop.Name);
                    }
                    continue;
                }

                //As we don't show the dictionary value directly, we need to inspect every single property that is changed
                //MouseKeyboardButtons
                if (oldPropValue is MouseKeyboardSettings oldKeyboardConfig && newPropValue is MouseKeyboardSettings newKeyboardConfig)
                {
                    modifiedSettings.AddRange(MouseKeyboardSettings.GetChangedProperties(prop.Name, oldKeyboardConfig, newKeyboardConfig));
                    continue;
                }

                //Xbox
                if (oldPropValue is XboxSettings oldXboxConfig && newPropValue is XboxSettings newXboxConfig)
                {
                    modifiedSettings.AddRange(XboxSettings.GetChangedProperties(prop.Name, oldXboxConfig, newXboxConfig));
                    continue;
                }

                // Other values use object.Equals, so a reference type without its own Equals
                // counts as changed whenever the snapshots hold different instances.
                if (!object.Equals(oldPropValue, newPropValue))
                {
                    modifiedSettings.Add(prop.Name);
                }
            }

            if (modifiedSettings.Count > 0)
            {
                // Raised with newSet as the sender, and only when at least one name was collected.
                SettingsChangedSource.Raise(newSet, modifiedSettings);
            }
        }
    }
}

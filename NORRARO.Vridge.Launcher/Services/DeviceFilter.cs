/*
 * Tracks phones that have been reported as seen, keyed by UniqueKey, and picks one at random to
 * connect to. AddSeenDevice and IgnorePhone both write into one shared dictionary and update
 * timestamps on the stored entry. GetNextDeviceToConnectTo filters a snapshot of that dictionary
 * by connection type, recency, ignore window and the saved address and protocol rule, and returns
 * null when nothing passes. ResetList empties the dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Enums;

namespace NORRARO.Vridge.Launcher.Services
{
    public class DeviceFilter
    {
        public DeviceFilter()
        {
            knownDevices = new Dictionary<string, PhoneDefinition>();
        }

        public void AddSeenDevice(PhoneDefinition def)
        {
            // A new key stores the given object as it is, keeping its own LastSeenUnixSec. For a
            // known key only the stored entry's timestamp is refreshed, and the other fields of
            // def are dropped.
            if (!knownDevices.ContainsKey(def.UniqueKey))
            {
                knownDevices.Add(def.UniqueKey, def);
            }
            else
            {
                knownDevices[def.UniqueKey].LastSeenUnixSec = System.DateTimeOffset.Now.ToUnixTimeSeconds();
            }
        }

        public void ResetList()
        {
            knownDevices.Clear();
        }

        public PhoneDefinition GetNextDeviceToConnectTo(ConnectionType method)
        {
            var devices = knownDevices.Values.ToList();
            var currentTime = System.DateTimeOffset.Now.ToUnixTimeSeconds();

            devices = devices.Where(x => x.ConnectionType == method).ToList();
            // Keeps devices seen in the last 10 seconds: a device last seen at 100 passes at 109
            // but not at 110.
            devices = devices.Where(x => x.LastSeenUnixSec + 10 > currentTime).ToList();
            devices = devices.Where(x => x.IgnoredUntilUnixSec < currentTime).ToList();
            // Drops only a phone whose IP equals the saved address and whose protocol version
            // equals the saved accepted version; every other phone passes.
            devices = devices.Where(x => (x.Ip != VridgeSettings.Current.MobileDeviceIp) ||
                                         (x.Ip == VridgeSettings.Current.MobileDeviceIp &&
                                          !(x.ProtocolVersion == VridgeSettings.Current.MobileDeviceAcceptedProtocolVersion)))
                                    .ToList();

            return devices.Count == 0 ? null : devices[new System.Random().Next(devices.Count)];
        }

        public void IgnorePhone(PhoneDefinition device, int forHowManySeconds)
        {
            if (!knownDevices.ContainsKey(device.UniqueKey))
                knownDevices.Add(device.UniqueKey, device);
                
            // Sets the time on the stored entry, which is a different object from device when the
            // key was already known.
            knownDevices[device.UniqueKey].IgnoredUntilUnixSec = System.DateTimeOffset.Now.ToUnixTimeSeconds() +
                                                           forHowManySeconds;
        }

        private Dictionary<string, PhoneDefinition> knownDevices;
    }
}

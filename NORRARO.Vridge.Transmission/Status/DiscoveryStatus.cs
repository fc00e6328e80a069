/*
 * Phones that answered discovery beacons, as the launcher sees them through
 * Router.ConnectableMobileDevices. A phone counts as active while it keeps answering: beacons go
 * out every second, so one not heard from for ActiveForSeconds has gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NORRARO.Shared.Config;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop;

namespace NORRARO.Vridge.Transmission.Status
{
    internal static class DiscoveryStatus
    {
        private const int ActiveForSeconds = 10;

        private static readonly Dictionary<string, PhoneDefinition> devices = new Dictionary<string, PhoneDefinition>();

        public static IEnumerable<PhoneDefinition> ActiveDevices
        {
            get
            {
                var now = DateTimeOffset.Now.ToUnixTimeSeconds();
                lock (devices)
                    return devices.Values.Where(d => d.LastSeenUnixSec + ActiveForSeconds > now).ToList();
            }
        }

        public static void NotifyNewDevice(string ip, string name, int protocolVersion)
        {
            var device = new PhoneDefinition
            {
                Ip = ip,
                DisplayName = name,
                LastSeenUnixSec = DateTimeOffset.Now.ToUnixTimeSeconds(),
                ProtocolVersion = protocolVersion,
                ProtocolMismatch = protocolVersion != Endpoints.VridgeDiscoveryBroadcastVersion
            };

            lock (devices)
                devices[device.UniqueKey] = device;
        }

        public static void ResetList()
        {
            lock (devices)
                devices.Clear();
        }
    }
}

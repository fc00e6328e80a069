/*
 * Points SteamvrHelper at a fake Steam install in a temporary folder by writing the Steam registry
 * keys. With no SteamVR folder, the lookups answer null or false. With a gamepad driver manifest
 * and a steamvr.vrsettings file reached through openvrpaths.vrpath, turning off reprojection and
 * the gamepad driver rewrites those JSON files. A second test runs a dummy process named vrserver
 * and checks that a legacy driver DLL is left in place.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using NORRARO.Vridge.SharedUtils.Settings.Helpers;
using Xunit;

namespace NORRARO.Tests._010
{
    public class SteamvrHelperTests
    {
        [Fact]
        public void ReprojectionAndGamepadDriverAreSwitchedInTheSteamvrFilesAndNoSteamvrFolderGivesNull()
        {
            // Everything is created under one temporary root, so the finally block can remove it
            // all with a single recursive delete.
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var steam = Path.Combine(root, "steam");
            var config = Path.Combine(root, "config");
            Directory.CreateDirectory(steam);
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(steam, "steam.exe"), "");
            var oldDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            // The key's existence and old values are recorded first, so the finally block can
            // either delete a key the test created or restore the values a real install had.
            var steamKeyExisted = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam") != null;
            var oldPath = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null);
            var oldExe = Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamExe", null);
            try
            {
                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", steam);
                Registry.SetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamExe", Path.Combine(steam, "steam.exe"));
                // Only steam.exe exists in the fake Steam folder at this point, so there is no
                // SteamVR directory yet.
                Assert.Null(SteamvrHelper.FindSteamvrDirectory());
                Assert.False(SteamvrHelper.SetGamepadDriverEnabled(false));

                var gamepad = Path.Combine(steam, "steamapps", "common", "SteamVR", "drivers", "gamepad");
                Directory.CreateDirectory(gamepad);
                var manifest = Path.Combine(gamepad, "driver.vrdrivermanifest");
                // The manifest starts with resourceOnly false. Disabling the driver must flip it
                // to true.
                File.WriteAllText(manifest, "{\"name\": \"gamepad\", \"resourceOnly\": false}");
                var vrsettings = Path.Combine(config, "steamvr.vrsettings");
                File.WriteAllText(vrsettings, "{\"steamvr\": {\"allowAsyncReprojection\": true, \"enableHomeApp\": false}}");
                // Mono takes LocalApplicationData from XDG_DATA_HOME. Setting it first puts the
                // openvr folder and its openvrpaths.vrpath under the temporary root, not in the
                // real profile.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(root, "data"));
                var openvr = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "openvr");
                Directory.CreateDirectory(openvr);
                // The config array holds the folder where steamvr.vrsettings was written, which is
                // how the helper finds that file.
                File.WriteAllText(Path.Combine(openvr, "openvrpaths.vrpath"), new JObject { ["config"] = new JArray(config) }.ToString());

                Assert.True(SteamvrHelper.IsReprojectionEnabled());
                SteamvrHelper.SetReprojection(false);
                Assert.False(SteamvrHelper.IsReprojectionEnabled());
                var written = JObject.Parse(File.ReadAllText(vrsettings));
                Assert.False((bool)written["steamvr"]["allowAsyncReprojection"]);
                // enableHomeApp must still be false, so the rewrite keeps keys it does not touch.
                Assert.False((bool)written["steamvr"]["enableHomeApp"]);

                Assert.True(SteamvrHelper.SetGamepadDriverEnabled(false));
                Assert.True((bool)JObject.Parse(File.ReadAllText(manifest))["resourceOnly"]);
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", oldDataHome);
                // The false argument means a missing key does not throw. Old values that were null
                // are not written back.
                if (!steamKeyExisted) Registry.CurrentUser.DeleteSubKeyTree(@"Software\Valve\Steam", false);
                else
                {
                    if (oldPath != null) Registry.SetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", oldPath);
                    if (oldExe != null) Registry.SetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamExe", oldExe);
                }
                Directory.Delete(root, true);
            }
        }

        [Fact]
        public void ALegacyDriverFoundWhileSteamvrRunsIsNotReportedAsRemoved()
        {
            var root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            var dll = Path.Combine(root, "SteamVR", "drivers\\oculus_legacy\\bin", "win32\\LibOVRRT32_0_8.dll");
            Directory.CreateDirectory(Path.GetDirectoryName(dll));
            File.WriteAllText(dll, "");
            // A copy of /bin/sleep named vrserver runs as a process with that name for 30 seconds.
            // SpinUntil waits up to 10 s for it to appear in the process list.
            File.Copy("/bin/sleep", Path.Combine(root, "vrserver"));
            var vrserver = Process.Start(Path.Combine(root, "vrserver"), "30");
            SpinWait.SpinUntil(() => Process.GetProcessesByName("vrserver").Length > 0, 10000);
            try
            {
                // The helper must report false while vrserver runs and must leave the DLL on disk.
                Assert.False(SteamvrHelper.IsLegacyRemoved(Path.Combine(root, "SteamVR")));
                Assert.True(File.Exists(dll));
            }
            finally
            {
                vrserver.Kill();
                Directory.Delete(root, true);
            }
        }
    }
}

/*
 * Locates the Steam installation through the current user's Steam registry key, finds the runtime
 * folder and its vrpathreg executable, and uses that executable to register and unregister driver
 * folders. It also removes old legacy driver DLLs and reads or writes the "driver_vridge" and
 * "steamvr" sections of steamvr.vrsettings. The settings file is found through openvrpaths.vrpath
 * under local application data. ConfigureSteamvr is the main flow: read openvrpaths, collect stale
 * driver entries, pick a runtime folder, require the legacy DLLs to be gone, unregister the stale
 * entries, register this driver, then optionally launch. The settings methods share one pattern:
 * check Steam, load vrpaths, take the first "config" directory, parse or start empty, update one
 * section, write back.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace NORRARO.Vridge.SharedUtils.Settings
{
    public static class SteamvrHelper
    {
        /// <summary>
        /// Joined to the first "config" directory from openvrpaths.vrpath by every settings read
        /// and write below.
        /// </summary>
        private const string vrsettingsName = "steamvr.vrsettings";

        /// <summary>
        /// Find SteamVR installation directory
        /// </summary>
        /// <returns>The path to SteamVR, or null if it could not be found</returns>
        public static string FindSteamvrDirectory()
        {
            // Stays null unless a candidate folder exists, so callers get null both when the
            // registry value is missing and when neither subfolder is present.
            string steamBinPath = null;
            //first try to find where the steam is installed
            try
            {
                // Registry.GetValue returns null when the key or value is absent; the cast then
                // yields null and the lookup below is skipped.
                string steamPath = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null);
                if (!string.IsNullOrEmpty(steamPath))
                {
                    // The SteamVR subfolder is tried first; the OpenVR subfolder is only checked
                    // when it is absent.
                    string temp = Path.Combine(steamPath, @"steamapps\common\SteamVR");
                    if (Directory.Exists(temp))
                    {
                        steamBinPath = temp;
                    }
                    else
                    {
                        temp = Path.Combine(steamPath, @"steamapps\common\OpenVR");
                        if (Directory.Exists(temp))
                        {
                            steamBinPath = temp;
                        }
                    }
                }

                if (!string.IsNullOrEmpty(steamBinPath) && Directory.Exists(steamBinPath))
                {
                    // Turns the combined path into an absolute, normalised one before returning
                    // it.
                    steamBinPath = Path.GetFullPath(steamBinPath);
                }
            }
            catch (Exception)
            {
            }

            // Any exception above, such as a registry access failure or bad path characters, is
            // swallowed, and whatever steamBinPath held at that moment is returned.
            return steamBinPath;
        }

        /// <summary>
        /// Check if the given path exists and it's a vrpathreg file
        /// </summary>
        public static bool IsSteamvrValid(string path)
        {
            // Only existence and the exact file name are checked; the == comparison is ordinal and
            // case-sensitive, so "VRPathReg.exe" gives false.
            return (File.Exists(path) && Path.GetFileName(path) == "vrpathreg.exe");
        }

        /// <summary>
        /// Checks if the given dll is signed by Valve
        /// </summary>
        /// <param name="dllPath">Full path to the official dll</param>
        public static bool IsDllOriginal(string dllPath)
        {
            bool status = false;
            try
            {
                // CreateFromSignedFile throws for an unsigned or unreadable file; the empty catch
                // then leaves status false.
                X509Certificate certificate = X509Certificate.CreateFromSignedFile(dllPath);
                if (certificate == null)
                {
                    status = false;
                }
                else
                {
                    // Ordinal, case-sensitive substring match on the signer's subject text.
                    status = certificate.Subject.Contains("Valve");
                }
            }
            catch (Exception)
            {
            }

            return status;
        }

        /// <summary>
        /// Find vrpathreg executable path
        /// </summary>
        public static string FindPathReg()
        {
            string vrpathregPath = null;
            //first try to find where the steamvr is installed
            string steamvrDirectory = FindSteamvrDirectory();
            // A null result from FindSteamvrDirectory makes this method return null as well.
            if (!string.IsNullOrEmpty(steamvrDirectory))
            {
                const string vrpathregPathX86 = @"bin\win32\vrpathreg.exe";
                const string vrpathregPathX64 = @"bin\win64\vrpathreg.exe";

                // The win32 copy is preferred; the win64 path is only tried when the win32 file
                // does not exist.
                string temp = Path.Combine(steamvrDirectory, vrpathregPathX86);
                if (File.Exists(temp))
                {
                    vrpathregPath = temp;
                }
                else
                {
                    temp = Path.Combine(steamvrDirectory, vrpathregPathX64);
                    if (File.Exists(temp))
                    {
                        vrpathregPath = temp;
                    }
                }
            }

            if (vrpathregPath == null)
            {
                return null;
            }

            return Path.GetFullPath(vrpathregPath);
        }

        /// <summary>
        /// Registers vridge driver into SteamVR
        /// </summary>
        /// <param name="path">Full path to the vrpathreg executable</param>
        public static bool RegisterDriver(string path)
        {
            // A null or empty executable path returns false without starting anything.
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            //find dll path for vridge driver
            string dir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // The driver folder is resolved next to the entry executable, e.g. entry
            // "C:\App\Vridge.exe" gives "C:\App\lib\Driver\vridge".
            dir = Path.Combine(dir, @"lib\Driver\vridge");
            dir = Path.GetFullPath(dir);

            // The folder is quoted so a path with spaces reaches vrpathreg as one argument.
            string arguments = "adddriver \"" + dir + "\"";
            Process vrPathRegProcess = new Process
            {
                StartInfo =
                {
                    FileName = path,
                    Arguments = arguments,
                    CreateNoWindow = true
                }
            };

            // The process is started but not waited on, so true only means Start returned; a
            // missing executable makes Start throw to the caller.
            vrPathRegProcess.Start();
            return true;
        }

        /// <summary>
        /// Returns true when no legacy DLLs exist or both were deleted. Returns false when Steam or
        /// vrserver is running (the reason is logged) or when a delete fails. The argument must not
        /// be null, because Contains runs on it outside any try block.
        /// </summary>
        public static bool IsLegacyRemoved(string vrpathregDirectory)
        {
            string steamDirectoryName = "SteamVR";
            // A path containing neither "SteamVR" nor "OpenVR" is treated as having nothing to
            // remove.
            if (!vrpathregDirectory.Contains(steamDirectoryName))
            {
                steamDirectoryName = "OpenVR";
                if (!vrpathregDirectory.Contains(steamDirectoryName))
                {
                    return true;
                }
            }

            // Cuts the path right after the last occurrence of the folder name, e.g.
            // "C:\Steam\steamapps\common\SteamVR\bin\win32" becomes
            // "C:\Steam\steamapps\common\SteamVR".
            string steamvrPath = vrpathregDirectory.Substring(0, vrpathregDirectory.LastIndexOf(steamDirectoryName) + steamDirectoryName.Length);
            bool status;

            try
            {
                steamvrPath = Path.Combine(steamvrPath, @"drivers\oculus_legacy\bin");

                string dllx32Path = Path.Combine(steamvrPath, @"win32\LibOVRRT32_0_8.dll");
                string dllx64Path = Path.Combine(steamvrPath, @"win64\LibOVRRT64_0_8.dll");

                // Finding neither DLL counts as already removed.
                if (!File.Exists(dllx32Path) && !File.Exists(dllx64Path))
                {
                    return true;
                }

                // The deletion is refused while a process named Steam or vrserver exists; the
                // exception thrown here is caught below, logged and turned into false.
                string error = "Legacy driver has been found. To remove it, please turn off Steam and try again.";
                //check if steam is running
                if (Process.GetProcessesByName("Steam").FirstOrDefault() != null)
                {
                    throw new HumanReadableException(error);
                }

                //check if vrserver is running
                if (Process.GetProcessesByName("vrserver").FirstOrDefault() != null)
                {
                    throw new HumanReadableException(error);
                }

                // A failure on the second delete leaves the first one already done, and the method
                // still returns false.
                try
                {
                    if (File.Exists(dllx32Path))
                    {
                        File.Delete(dllx32Path);
                    }

                    if (File.Exists(dllx64Path))
                    {
                        File.Delete(dllx64Path);
                    }
                    status = true;
                }
                catch (Exception)
                {
                    status = false;
                }
            }
            catch (HumanReadableException e)
            {
                SharedLogger.Error(e.Message);
                status = false;
            }
            catch (Exception)
            {
                status = true;
            }

            return status;
        }

        /// <summary>
        /// Returns the full path to openvrpaths.vrpath, or an empty string when the file is absent.
        /// Callers pass the result straight to LoadVrPaths, where ReadAllText on an empty path
        /// throws and null comes back.
        /// </summary>
        public static string GetOpenvrLocalsPath()
        {
            string appLocalFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string openvrLocalpath = @"openvr\openvrpaths.vrpath";
            string vrpathsPath = Path.Combine(appLocalFolder, openvrLocalpath);

            if (!File.Exists(vrpathsPath))
            {
                return string.Empty;
            }

            return vrpathsPath;
        }

        /// <summary>
        /// Read failures return null, but JObject.Parse throws to the caller when the text is not a
        /// JSON object.
        /// </summary>
        public static JObject LoadVrPaths(string path)
        {
            string text;
            try
            {
                text = File.ReadAllText(path, System.Text.Encoding.Default);
            }
            catch (Exception)
            {
                return null;
            }

            return JObject.Parse(text);
        }

        /// <summary>
        /// Writes the window size, render scale and fake-sensor flag into the "driver_vridge"
        /// section of the settings file. It does nothing when Steam is not installed or when no
        /// vrpaths or "config" entry is available.
        /// </summary>
        public static void SetRenderingProperties(int width, int height, int scale, bool fakeSensorEnabled)
        {
            if (!IsSteamInstalled())
            {
                return;
            }

            JObject vrPaths = LoadVrPaths(GetOpenvrLocalsPath());
            if (vrPaths == null)
            {
                return;
            }

            JArray runtimes = null;
            try
            {
                // A missing key gives null directly; a value that is not an array makes the cast
                // throw, and the empty catch leaves runtimes null.
                runtimes = (JArray)vrPaths["config"];
            }
            catch (Exception)
            {
            }

            if (runtimes != null && runtimes.Count > 0)
            {
                var runtimeList = runtimes.Select(d => (string)d).ToList();
                JObject manifest = null;
                // Only the first config entry is used, e.g. ["C:\Steam\config"] gives
                // "C:\Steam\config\steamvr.vrsettings".
                string path = Path.Combine(runtimeList.First(), vrsettingsName);

                if (File.Exists(path))
                {
                    try
                    {
                        manifest = JObject.Parse(File.ReadAllText(path));
                    }
                    catch(Exception)
                    {
                        manifest = null;
                    }
                }

                // A missing or unparseable file starts from an empty object, so the written file
                // then holds only the sections set here.
                if(manifest == null)
                {
                    manifest = new JObject();
                }

                // An existing section is changed in place, so its other keys are kept.
                JToken vridgeSection = manifest["driver_vridge"];
                if (vridgeSection == null)
                {
                    vridgeSection = new JObject();
                }

                vridgeSection["windowWidth"] = width;
                vridgeSection["windowHeight"] = height;
                vridgeSection["renderScale"] = scale;
                vridgeSection["fakeSensorEnabled"] = fakeSensorEnabled;

                // Needed when the section was newly created; for an existing section it assigns
                // the same token back.
                manifest["driver_vridge"] = vridgeSection;

                var dirName = Path.GetDirectoryName(path);
                // Writes directly, so a write exception reaches the caller.
                if(dirName != null && Directory.Exists(dirName))
                    File.WriteAllText(path, manifest.ToString());
            }

        }

        private static void RunSteamvr()
        {
            Process.Start("steam://rungameid/250820");

            // The watchdog thread only runs when the quality config enables it.
            if (ShouldUseSafeMode())
            {
                // The thread is not marked as background, so it keeps the process alive until its
                // five-second wait ends.
                Thread ensureProc = new Thread(() =>
                {
                    System.Threading.Thread.Sleep(5000);
                    // A single check after five seconds: it opens the second URI only if vrserver
                    // is running and no process named Vridge exists. It does not retry.
                    if (Process.GetProcessesByName("vrserver").Length > 0 && Process.GetProcessesByName("Vridge").Length == 0)
                    {
                        Process.Start("cyvovex://steamvr");
                    }
                });
                ensureProc.Start();
            }
        }

        /// <summary>
        /// Check if the desired path exists and it contains the SteamVR drivers and bin folders
        /// </summary>
        /// <param name="path">The full path to the possible SteamVR installation</param>
        private static bool IsRuntimePathValid(string path)
        {
            // Both subfolders are required; Directory.Exists returns false for a null path, so a
            // null from FindSteamvrDirectory is rejected here.
            string[] folders = { "drivers", "bin" };

            if (Directory.Exists(path))
            {
                foreach (var folder in folders)
                {
                    if (!Directory.Exists(Path.Combine(path, folder)))
                    {
                        return false;
                    }
                }

                return true;
            }

            return false;
        }

        private static void UnregisterDrivers(string runtimePath, List<string> pathsToRemove)
        {
            // Same win32-then-win64 lookup as FindPathReg, but rooted at the given runtime path.
            string theExe = Path.Combine(runtimePath, @"bin\win32\vrpathreg.exe");
            if (!File.Exists(theExe))
            {
                theExe = Path.Combine(runtimePath, @"bin\win64\vrpathreg.exe");
            }

            // When neither executable exists, nothing is removed and no error is reported.
            if (!File.Exists(theExe))
            {
                return;
            }

            Process vrPathRegProcess = new Process
            {
                StartInfo =
                {
                    FileName = theExe,
                    CreateNoWindow = true
                }
            };


            // The same Process object is reused; each Start with new arguments launches a separate
            // vrpathreg process, and none of them is waited on.
            foreach (string path in pathsToRemove)
            {
                string arguments = "removedriver \"" + path + "\"";
                vrPathRegProcess.StartInfo.Arguments = arguments;
                vrPathRegProcess.Start();
            }

            // The caller's next step starts at least 500 ms after the last removal was launched.
            Thread.Sleep(500);
        }

        private static void RegisterDriver(string runtimePath, string driverPath)
        {
            string theExe = Path.Combine(runtimePath, @"bin\win32\vrpathreg.exe");
            if (!File.Exists(theExe))
            {
                theExe = Path.Combine(runtimePath, @"bin\win64\vrpathreg.exe");
            }

            if (!File.Exists(theExe))
            {
                return;
            }

            // Same quoting as the public overload, but the executable comes from the runtime path.
            string arguments = "adddriver \"" + driverPath + "\"";
            Process vrPathRegProcess = new Process
            {
                StartInfo =
                {
                    FileName = theExe,
                    CreateNoWindow = true,
                    Arguments = arguments
                }
            };


            vrPathRegProcess.Start();
            // Pauses one second before the caller goes on to launch.
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Matched as substrings. A path containing "oculus_vridge" also contains "vridge", so it
        /// is added twice and removedriver runs twice for it.
        /// </summary>
        private static string[] driverNamesToRemove = { "oculus_vridge", "vridge" };

        /// <summary>
        /// Reads openvrpaths.vrpath, unregisters other driver paths whose names match
        /// driverNamesToRemove, registers this driver if missing, and optionally launches. Nothing
        /// is registered or removed when legacy DLLs remain.
        /// </summary>
        public static void ConfigureSteamvr(bool startSteamVrAfter = false)
        {
            //find dll path for vridge driver
            string driverPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            driverPath = Path.Combine(driverPath, @"lib\Driver\vridge");
            driverPath = Path.GetFullPath(driverPath);

            // The match is an exact, case-sensitive string comparison, so a difference in case or
            // a trailing separator counts as not found and triggers registration.
            Boolean driverFound = false;
            var pathsToRemove = new List<string>();

            //find openvr settings
            string openvrLocalPath = GetOpenvrLocalsPath();
            JObject openvrSettings = null;
            if (!string.IsNullOrEmpty(openvrLocalPath))
            {
                openvrSettings = LoadVrPaths(openvrLocalPath);
            }

            //drivers
            if (openvrSettings != null)
            {
                JArray paths = null;
                try
                {
                    // A missing or non-array "external_drivers" leaves paths null; nothing is then
                    // queued for removal and driverFound stays false.
                    paths = (JArray)openvrSettings["external_drivers"];
                }
                catch (Exception)
                {
                }

                if (paths != null)
                {
                    var pathList = paths.Select(d => (string)d).ToList();

                    //look for duplicates and vridge
                    if (pathList.Contains(driverPath))
                    {
                        driverFound = true;
                    }

                    foreach (string path in pathList)
                    {
                        foreach (string drivername in driverNamesToRemove)
                        {
                            // Example: entries ["D:\Old\lib\Driver\vridge", driverPath] queue the
                            // first entry for removal and set driverFound from the second.
                            if (path.Contains(drivername) && (path != driverPath))
                            {
                                pathsToRemove.Add(path);
                            }
                        }
                    }
                }
            }

            //steamvr path
            string steamvrPath = string.Empty;
            if (openvrSettings != null)
            {
                JArray runtimes = null;
                try
                {
                    // The first runtime entry that has both drivers and bin subfolders is chosen.
                    runtimes = (JArray)openvrSettings["runtime"];
                }
                catch (Exception)
                {
                }

                if (runtimes != null)
                {
                    var runtimeList = runtimes.Select(d => (string)d).ToList();

                    foreach (string path in runtimeList)
                    {
                        if (IsRuntimePathValid(path))
                        {
                            steamvrPath = path;
                            break;
                        }
                    }
                }
            }

            //find steamvr installation
            if (string.IsNullOrEmpty(steamvrPath))
            {
                // Registry-based fallback when no listed runtime qualifies.
                string possiblePath = FindSteamvrDirectory();
                if (IsRuntimePathValid(possiblePath))
                {
                    steamvrPath = possiblePath;
                }
            }

            //run steamvr if couldn't find it
            if (string.IsNullOrEmpty(steamvrPath) && startSteamVrAfter)
            {
                RunSteamvr();
                return;
            }

            // An empty steamvrPath reaches here when no launch was requested; IsLegacyRemoved
            // returns true for it, and the vrpathreg lookups below then find no executable and
            // return.
            if (!IsLegacyRemoved(steamvrPath))
            {
                return;
            }

            //execute
            if (pathsToRemove.Count > 0)
            {
                // Removals run before registration, so a stale entry is cleared before the current
                // path is added.
                UnregisterDrivers(steamvrPath, pathsToRemove);
            }

            if (!driverFound)
            {
                RegisterDriver(steamvrPath, driverPath);
            }


            if (startSteamVrAfter)
            {
                RunSteamvr();
            }
        }

        /// <summary>
        /// Same steps as the four-argument overload, but also writes "hmdMode" and saves through
        /// SaveConfigToFile, which clears a read-only flag first.
        /// </summary>
        public static void SetRenderingProperties(int width, int height, int scale, bool fakeSensorEnabled, int displayMode)
        {
            if (!IsSteamInstalled())
            {
                return;
            }

            JObject vrPaths = LoadVrPaths(GetOpenvrLocalsPath());
            if (vrPaths == null)
            {
                return;
            }

            JArray runtimes = null;
            try
            {
                runtimes = (JArray)vrPaths["config"];
            }
            catch (Exception)
            {
            }

            if (runtimes != null && runtimes.Count > 0)
            {
                var runtimeList = runtimes.Select(d => (string)d).ToList();
                JObject manifest = null;
                string path = Path.Combine(runtimeList.First(), vrsettingsName);

                if (File.Exists(path))
                {
                    try
                    {
                        manifest = JObject.Parse(File.ReadAllText(path));
                    }
                    catch (Exception)
                    {
                        manifest = null;
                    }
                }

                if (manifest == null)
                {
                    manifest = new JObject();
                }

                JToken vridgeSection = manifest["driver_vridge"];
                if (vridgeSection == null)
                {
                    vridgeSection = new JObject();
                }

                vridgeSection["windowWidth"] = width;
                vridgeSection["windowHeight"] = height;
                vridgeSection["renderScale"] = scale;
                vridgeSection["fakeSensorEnabled"] = fakeSensorEnabled;
                vridgeSection["hmdMode"] = displayMode;

                manifest["driver_vridge"] = vridgeSection;

                var dirName = Path.GetDirectoryName(path);
                if (dirName != null && Directory.Exists(dirName))
                {
                    SaveConfigToFile(path, manifest.ToString());
                }
            }
        }

        /// <summary>
        /// Returns true only when steamvr.allowAsyncReprojection is a JSON boolean set to true. A
        /// string "true", a missing key or a missing file all give false.
        /// </summary>
        public static bool IsReprojectionEnabled()
        {
            if (!IsSteamInstalled())
            {
                return false;
            }

            JObject vrPaths = LoadVrPaths(GetOpenvrLocalsPath());
            if (vrPaths == null)
            {
                return false;
            }

            JArray runtimes = null;
            try
            {
                runtimes = (JArray)vrPaths["config"];
            }
            catch (Exception)
            {
            }

            if (runtimes != null && runtimes.Count > 0)
            {
                var runtimeList = runtimes.Select(d => (string)d).ToList();
                JObject manifest = null;
                string path = Path.Combine(runtimeList.First(), vrsettingsName);

                if (File.Exists(path))
                {
                    try
                    {
                        manifest = JObject.Parse(File.ReadAllText(path));
                    }
                    catch (Exception)
                    {
                        manifest = null;
                    }
                }

                // The manifest is null when the file is missing or unparseable; the
                // null-conditional access then gives null and false.
                JToken steamvrManifest = manifest?["steamvr"];
                if (steamvrManifest == null)
                {
                    return false;
                }

                JToken reprojectionToken = steamvrManifest["allowAsyncReprojection"];

                if (reprojectionToken != null && reprojectionToken.Type == JTokenType.Boolean && reprojectionToken.Value<Boolean>())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The whole body sits in a catch-all, so registry, parse or write failures are ignored and
        /// the call just returns.
        /// </summary>
        public static void SetReprojection(bool asyncReprojectionEnabled)
        {
            try
            {
                if (!IsSteamInstalled())
                {
                    return;
                }

                JObject vrPaths = LoadVrPaths(GetOpenvrLocalsPath());
                if (vrPaths == null)
                {
                    return;
                }

                JArray runtimes = null;
                try
                {
                    runtimes = (JArray)vrPaths["config"];
                }
                catch (Exception)
                {
                }

                if (runtimes != null && runtimes.Count > 0)
                {
                    var runtimeList = runtimes.Select(d => (string)d).ToList();
                    JObject manifest = null;
                    string path = Path.Combine(runtimeList.First(), vrsettingsName);

                    if (File.Exists(path))
                    {
                        try
                        {
                            manifest = JObject.Parse(File.ReadAllText(path));
                        }
                        catch (Exception)
                        {
                            manifest = null;
                        }
                    }

                    if (manifest == null)
                    {
                        manifest = new JObject();
                    }

                    JToken steamvrSection = manifest["steamvr"];
                    if (steamvrSection == null)
                    {
                        steamvrSection = new JObject();
                    }

                    // Other keys in the "steamvr" section are kept; only this one is overwritten.
                    steamvrSection["allowAsyncReprojection"] = asyncReprojectionEnabled;

                    manifest["steamvr"] = steamvrSection;

                    var dirName = Path.GetDirectoryName(path);
                    if (dirName != null && Directory.Exists(dirName))
                    {
                        SaveConfigToFile(path, manifest.ToString());
                    }
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Only the ReadOnly bit is cleared and other attributes are kept; a missing file is simply
        /// created by the write.
        /// </summary>
        private static void SaveConfigToFile(string configPath, string content)
        {
            if (File.Exists(configPath))
            {
                var attributes = File.GetAttributes(configPath);

                // Uses a bitwise test so that files with other attributes besides ReadOnly are
                // still detected.
                if ((attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                {
                    File.SetAttributes(configPath, attributes & ~FileAttributes.ReadOnly);
                }
            }

            File.WriteAllText(configPath, content);
        }

        /// <summary>
        /// Both checks must pass: SteamPath must name an existing folder and SteamExe an existing
        /// file. File.Exists returns false for null, and registry exceptions are not caught here.
        /// </summary>
        public static bool IsSteamInstalled()
        {
            bool installed = false;
            string possiblePath = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null);
            if (!string.IsNullOrEmpty(possiblePath) && Directory.Exists(possiblePath))
            {
                string possibleExe = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamExe", null);
                if (File.Exists(possibleExe))
                {
                    installed = true;
                }
            }
            return installed;
        }

        /// <summary>
        /// Checks if Steam is running
        /// </summary>
        public static bool IsSteamRunning()
        {
            // Looks only for a process named exactly "Steam".
            if (Process.GetProcessesByName("Steam").FirstOrDefault() != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// The relative path is resolved against the current working directory. A missing file,
        /// unreadable JSON, or a literal null document gives false; the last case fails with a null
        /// reference that the catch turns into false.
        /// </summary>
        private static bool ShouldUseSafeMode()
        {
            try
            {
                if (File.Exists("Config/vridgeQuality.cfg"))
                {
                    return JsonConvert.DeserializeObject<EncoderSettings>(File.ReadAllText("Config/vridgeQuality.cfg")).SteamvrWatchdog;
                }
            }
            catch (Exception)
            {
                return false;
            }
            return false;
        }

        /// <summary>
        /// Kills only the first vrmonitor process found; when none exists, nothing happens.
        /// Exceptions from Kill are not caught.
        /// </summary>
        public static void ShutdownSteamvr()
        {
            var vrmonitor = Process.GetProcessesByName("vrmonitor").FirstOrDefault();
            vrmonitor?.Kill();
        }
    }
}

/*
 * Locates Steam and SteamVR through the registry and the per-user openvrpaths.vrpath file,
 * registers this application's driver with SteamVR, and edits SteamVR's JSON settings. Most
 * lookups go through GetOpenvrLocalsPath and LoadVrPaths, whose "config", "runtime" and
 * "external_drivers" arrays give the settings folder, candidate runtime folders and registered
 * drivers. ConfigureSteamvr ties these together: it reads the registered drivers, picks a runtime
 * folder, checks the legacy DLLs, then runs vrpathreg.exe to remove conflicting drivers and add
 * this one. Settings writers parse steamvr.vrsettings, merge their changes into the JSON, and
 * write it back through SaveConfigToFile.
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
using System.Text;
using System.Threading;
using NORRARO.Vridge.SharedUtils;

namespace NORRARO.Vridge.SharedUtils.Settings.Helpers
{
	public static class SteamvrHelper
	{
		/// <summary>
		/// File name joined to the first folder of the "config" array in openvrpaths to reach the
		/// SteamVR settings file.
		/// </summary>
		const string vrsettingsName = "steamvr.vrsettings";
		/// <summary>
		/// ConfigureSteamvr unregisters any registered driver path containing one of these
		/// substrings, unless it equals the current driver path exactly.
		/// </summary>
		static readonly string[] driverNamesToRemove = new[] { "oculus_vridge", "vridge" };

		/// <summary>
		/// Returns the full path of steamapps\common\SteamVR under the registry SteamPath, falling
		/// back to steamapps\common\OpenVR, or null when the value is missing, neither folder
		/// exists, or any exception occurs.
		/// </summary>
		public static string FindSteamvrDirectory()
		{
			string ret = null;
			try
			{
				string steamPath = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null);
				if (!string.IsNullOrEmpty(steamPath))
				{

					string standardPath = Path.Combine(steamPath, "steamapps", "common", "SteamVR");
					if (Directory.Exists(standardPath)) { ret = standardPath; }
					else
					{
						standardPath = Path.Combine(steamPath, "steamapps", "common", "OpenVR");
						if (Directory.Exists(standardPath)) { ret = standardPath; }
					}
				}
				if (!string.IsNullOrEmpty(ret) && Directory.Exists(ret))
				{
					ret = Path.GetFullPath(ret);
				}
			}
			catch (Exception) { }
			return ret;
		}

		/// <summary>
		/// Accepts a path only when the file exists and its name is exactly vrpathreg.exe; the
		/// comparison is case-sensitive, so VRPathReg.exe is rejected.
		/// </summary>
		public static bool IsSteamvrValid(string path)
		{
			if (!File.Exists(path)) { return false; }

			var fileName = Path.GetFileName(path);
			if (fileName != "vrpathreg.exe") { return false; }

			return true;
		}

		/// <summary>
		/// Reads the file's signer certificate and returns true only when its subject contains the
		/// checked substring; any exception, as from a missing or unsigned file, yields false.
		/// </summary>
		public static bool IsDllOriginal(string dllPath)
		{
			bool ret = false;
			try
			{
				var cert = X509Certificate.CreateFromSignedFile(dllPath);
				if (cert == null) { ret = false; }
				else { ret = cert.Subject.Contains("Valve"); }
			}
			catch (Exception) { }
			return ret;
		}

		/// <summary>
		/// Looks for vrpathreg.exe under the SteamVR folder, preferring the win32 build over win64,
		/// and returns its full path or null.
		/// </summary>
		public static string FindPathReg()
		{
			string ret = null;
			string steamvrPath = FindSteamvrDirectory();
			if (!string.IsNullOrEmpty(steamvrPath))
			{
				const string pathRegFileName32 = @"bin\win32\vrpathreg.exe";
				const string pathRegFileName64 = @"bin\win64\vrpathreg.exe";

				string standardPath = Path.Combine(steamvrPath, pathRegFileName32);
				if (File.Exists(standardPath)) { ret = standardPath; }
				else
				{
					standardPath = Path.Combine(steamvrPath, pathRegFileName64);
					if (File.Exists(standardPath)) { ret = standardPath; }
				}
			}
			if (ret == null) { return null; }

			return Path.GetFullPath(ret);
		}

		/// <summary>
		/// Starts the given executable with adddriver for the driver folder and returns true as
		/// soon as the process starts, without waiting for it or reading its exit code.
		/// </summary>
		public static bool RegisterDriver(string path)
		{
			if (string.IsNullOrEmpty(path)) { return false; }

			// For an entry assembly at C:\App\X.exe the driver folder becomes
			// C:\App\lib\Driver\vridge.
			string driverPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
			driverPath = Path.Combine(driverPath, "lib\\Driver\\vridge");
			driverPath = Path.GetFullPath(driverPath);

			string args = "adddriver \"" + driverPath + "\"";
			Process proc = new Process
			{
				StartInfo =
				{
					FileName = path,
					Arguments = args,
					CreateNoWindow = true,
				}
			};
			proc.Start();
			return true;
		}

		/// <summary>
		/// Returns false when the legacy Oculus driver files exist but could not be deleted, or
		/// while Steam or vrserver is running (logging the message), so the files are not in use.
		/// </summary>
		public static bool IsLegacyRemoved(string vrpathregDirectory)
		{
			// An empty path contains neither infix and returns true, so there is nothing to
			// remove; the Contains checks are case-sensitive.
			string openvrInfixFilter = "SteamVR";
			var found = vrpathregDirectory.Contains(openvrInfixFilter);
			if (!found)
			{
				openvrInfixFilter = "OpenVR";
				found = vrpathregDirectory.Contains(openvrInfixFilter);
				if (!found) { return true; }
			}

			try
			{

				// Cuts after the last occurrence of the infix:
				// C:\Steam\steamapps\common\SteamVR\bin\win32 becomes
				// C:\Steam\steamapps\common\SteamVR.
				var parsed = vrpathregDirectory.Substring(0, vrpathregDirectory.LastIndexOf(openvrInfixFilter) + openvrInfixFilter.Length);
				var legacyDriverPath = Path.Combine(parsed, "drivers\\oculus_legacy\\bin");
				var legacyPath32 = Path.Combine(legacyDriverPath, "win32\\LibOVRRT32_0_8.dll");
				var legacyPath64 = Path.Combine(legacyDriverPath, "win64\\LibOVRRT64_0_8.dll");
				// The DLLs are only deleted when no process named Steam or vrserver is running;
				// otherwise the thrown message is logged below and false is returned.
				if (File.Exists(legacyPath32) || File.Exists(legacyPath64))
				{
					const string legacyException = "Legacy driver has been found. To remove it, please turn off Steam and try again.";
					var steamProcess = Process.GetProcessesByName("Steam").FirstOrDefault();
					if (steamProcess != null) { throw new HumanReadableException(legacyException); }
					var vrprocess = Process.GetProcessesByName("vrserver").FirstOrDefault();
					if (vrprocess != null) { throw new HumanReadableException(legacyException); }

					// A failed delete returns false, and ConfigureSteamvr then stops before any
					// registration.
					try
					{
						if (File.Exists(legacyPath32)) { File.Delete(legacyPath32); }
						if (File.Exists(legacyPath64)) { File.Delete(legacyPath64); }
					}
					catch (Exception) { return false; }
				}
				return true;
			}
			catch (HumanReadableException e) { SharedLogger.Error(e.Message); return false; }
			catch (Exception) { }
			return true;
		}

		/// <summary>
		/// Returns %LOCALAPPDATA%\openvr\openvrpaths.vrpath, or an empty string when that file does
		/// not exist.
		/// </summary>
		public static string GetOpenvrLocalsPath()
		{
			string localAppData = (Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
			string openvrpathLoc = Path.Combine("openvr", "openvrpaths.vrpath");
			string localsPath = Path.Combine(localAppData, openvrpathLoc);
			if (!File.Exists(localsPath)) { return string.Empty; }

			return localsPath;
		}


		/// <summary>
		/// An empty or unreadable path gives null; malformed JSON is logged, the file is deleted if
		/// possible, and null is returned as well.
		/// </summary>
		public static JObject LoadVrPaths(string path)
		{
			string openvrpaths;
			try { openvrpaths = File.ReadAllText(path, Encoding.Default); }
			catch (Exception) { return null; }
			try { return JObject.Parse(openvrpaths); }
			catch (JsonReaderException)
			{
				SharedLogger.Error("Openvrpaths file is corrupted, trying to recreate it.");
				try
				{
					if (File.Exists(path))
					{
						File.Delete(path);
					}
				}
				catch (Exception e)
				{
					SharedLogger.Exception(e, "Openvrpaths cannot be removed and must be deleted manually.", false);
				}

				return null;
			}
		}

		/// <summary>
		/// Builds the settings file path from the first "config" entry; a missing openvrpaths file,
		/// or a "config" value of another JSON type that fails the array cast, gives an empty
		/// string.
		/// </summary>
		public static string GetVrSettingsFileName()
		{
			var json = LoadVrPaths(GetOpenvrLocalsPath());
			if (json == null) { return string.Empty; }

			JArray config = null;
			try { config = (JArray)json["config"]; }
			catch (Exception) { return string.Empty; }

			return Path.Combine(config.Select(d => (string)d).ToList().First(), vrsettingsName);
		}

		/// <summary>
		/// Merges the serialized settings into the "driver_vridge" section of steamvr.vrsettings,
		/// keeping other sections and any keys of that section the settings object does not
		/// produce.
		/// </summary>
		public static void SetRenderingProperties(SteamvrSettings settings)
		{
			if (!IsSteamInstalled())
			{
				return;
			}

			JObject fileSettings = null;

			string path = GetVrSettingsFileName();

			if (string.IsNullOrEmpty(path)) { return; }
			if (File.Exists(path))
			{
				// An unreadable or malformed file is treated as empty, so the saved file then
				// holds only the driver_vridge section.
				try { fileSettings = JObject.Parse(File.ReadAllText(path)); }
				catch (Exception) { fileSettings = null; }
			}
			if (fileSettings == null) { fileSettings = new JObject(); }

			//Save in alphabetical order.
			var jsonSerializerSettings = new JsonSerializerSettings { ContractResolver = new OrderedContractResolver(), Formatting = Formatting.Indented };
			// Round-trips through a JSON string so each top-level property becomes a JToken that
			// can be merged key by key.
			var conf = JObject.Parse(JsonConvert.SerializeObject(settings, jsonSerializerSettings));
			if (fileSettings["driver_vridge"] == null)
			{
				fileSettings["driver_vridge"] = new JObject();
			}

			foreach (KeyValuePair<string, JToken> kv in conf)
			{
				// Keys are overwritten one by one; a nested object value replaces the stored one
				// whole rather than being merged.
				fileSettings["driver_vridge"][kv.Key] = kv.Value;
			}

			var configDir = Path.GetDirectoryName(path);
			// The file is written only when its folder already exists; no folder is created.
			if (configDir != null && Directory.Exists(configDir))
			{
				SaveConfigToFile(path, fileSettings.ToString());
			}
		}

		static void RunSteamvr()
		{
			Process.Start("steam://rungameid/250820");
		}

		/// <summary>
		/// Valid only when the folder exists and has both drivers and bin subfolders; a null or
		/// empty path fails Directory.Exists and gives false.
		/// </summary>
		static bool IsRuntimePathValid(string path)
		{
			string[] dirToFind = new[] { "drivers", "bin" };

			if (Directory.Exists(path))
			{
				foreach (var dir in dirToFind)
				{
					if (!Directory.Exists(Path.Combine(path, dir)))
					{
						return false;
					}
				}
				return true;
			}

			return false;
		}

		/// <summary>
		/// Prefers the win32 vrpathreg.exe over win64 and returns silently when neither exists; one
		/// Process object is reused for a removedriver call per path, none is awaited, and a 500 ms
		/// pause follows.
		/// </summary>
		static void UnregisterDrivers(string runtimePath, List<string> pathsToRemove)
		{
			var vrPathReg = Path.Combine(runtimePath, "bin\\win32\\vrpathreg.exe");
			if (!File.Exists(vrPathReg))
				vrPathReg = Path.Combine(runtimePath, "bin\\win64\\vrpathreg.exe");
			if (!File.Exists(vrPathReg))
			{
				return;
			}

			var proc = new Process
			{
				StartInfo =
				{
					FileName = vrPathReg,
					CreateNoWindow = true,
				}
			};

			foreach (var path in pathsToRemove)
			{
				proc.StartInfo.Arguments = $"removedriver \"{path}\"";
				proc.Start();
			}
			Thread.Sleep(500);
		}

		/// <summary>
		/// Uses the same vrpathreg lookup as UnregisterDrivers, starts one adddriver call without
		/// awaiting it, and pauses one second.
		/// </summary>
		static void RegisterDriver(string runtimePath, string driverPath)
		{
			var vrPathReg = Path.Combine(runtimePath, "bin\\win32\\vrpathreg.exe");
			if (!File.Exists(vrPathReg))
				vrPathReg = Path.Combine(runtimePath, "bin\\win64\\vrpathreg.exe");
			if (!File.Exists(vrPathReg))
			{
				return;
			}

			var proc = new Process
			{
				StartInfo =
				{
					FileName = vrPathReg,
					CreateNoWindow = true,
				}
			};

			proc.StartInfo.Arguments = $"adddriver \"{driverPath}\"";
			proc.Start();
			Thread.Sleep(1000);
		}

		/// <summary>
		/// Stops early when the legacy DLLs cannot be cleared; when no runtime folder is found and
		/// startSteamVrAfter is set, it only launches SteamVR.
		/// </summary>
		public static void ConfigureSteamvr(bool startSteamVrAfter = false)
		{
			string driverPath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
			driverPath = Path.Combine(driverPath, "lib\\Driver\\vridge");
			driverPath = Path.GetFullPath(driverPath);

			//Step 1: Register driver if not present, and remove drivers that might conflict if present
			bool vridgeDriverAdded = false;
			List<string> pathsToRemove = new List<string>();

			var openvrpaths = GetOpenvrLocalsPath();
			JObject json = null;
			if (!string.IsNullOrEmpty(openvrpaths))
			{
				json = LoadVrPaths(openvrpaths);
			}

			if (json != null)
			{
				JArray externalDrivers = null;
				try { externalDrivers = (JArray)json["external_drivers"]; }
				catch (Exception) { }

				if (externalDrivers != null)
				{
					var driverPaths = externalDrivers.Select(d => (string)d).ToList();

					// Exact, case-sensitive match on the full path string.
					if (driverPaths.Contains(driverPath))
					{
						vridgeDriverAdded = true;
					}

					foreach (var registeredPath in driverPaths)
					{
						// A path containing "oculus_vridge" also contains "vridge", so it is added
						// twice and gets two removedriver calls.
						foreach (var driverName in driverNamesToRemove)
						{
							if (registeredPath.Contains(driverName) && registeredPath != driverPath)
							{
								pathsToRemove.Add(registeredPath);
							}
						}
					}
				}
			}

			//Step 2: Validate runtime paths, or find a correct runtime path if required
			var runtimePath = string.Empty;

			if (json != null)
			{
				JArray runtimeElement = null;
				try { runtimeElement = (JArray)json["runtime"]; }
				catch (Exception) { }
				if (runtimeElement != null)
				{
					var runtimePaths = runtimeElement.Select(d => (string)d).ToList();
					// The first runtime entry that passes IsRuntimePathValid wins; later entries
					// are ignored.
					foreach (var path in runtimePaths)
					{
						if (IsRuntimePathValid(path))
						{
							runtimePath = path;
							break;
						}
					}
				}
			}

			if (string.IsNullOrEmpty(runtimePath))
			{
				var steamPath = FindSteamvrDirectory();
				if (IsRuntimePathValid(steamPath))
				{
					runtimePath = steamPath;
				}
			}

			// If runtimePath is still empty and startSteamVrAfter is false, execution goes on:
			// IsLegacyRemoved returns true for an empty path and the vrpathreg lookups resolve
			// against the working directory.
			if (string.IsNullOrEmpty(runtimePath) && startSteamVrAfter)
			{
				RunSteamvr();
				return;
			}

			if (!IsLegacyRemoved(runtimePath)) { return; }

			//Step 3: Do stuff.
			if (pathsToRemove.Count > 0) UnregisterDrivers(runtimePath, pathsToRemove);
			if (!vridgeDriverAdded) RegisterDriver(runtimePath, driverPath);

			if (startSteamVrAfter)
			{
				RunSteamvr();
			}
		}

		/// <summary>
		/// Reads steamvr.allowAsyncReprojection from the settings file in the first "config"
		/// folder; only a JSON boolean true counts, so a missing file, a missing key or the string
		/// "true" gives false.
		/// </summary>
		public static bool IsReprojectionEnabled()
		{
			if (!IsSteamInstalled())
			{
				return false;
			}

			var openvrpaths = GetOpenvrLocalsPath();
			var json = LoadVrPaths(openvrpaths);
			if (json == null) { return false; }
			JArray runtimes = null;
			try { runtimes = (JArray)json["config"]; }
			catch (Exception) { }
			if (runtimes != null && runtimes.Count > 0)
			{
				var runtimesList = runtimes.Select(d => (string)d).ToList();

				JObject vrsettings = null;
				var configPath = Path.Combine(runtimesList.First(), vrsettingsName);
				if (File.Exists(configPath))
				{
					try { vrsettings = JObject.Parse(File.ReadAllText(configPath)); }
					catch (Exception) { vrsettings = null; }
				}
				var steamVrProperties = vrsettings?["steamvr"];
				if (steamVrProperties == null) { return false; }
				JToken el = steamVrProperties["allowAsyncReprojection"];
				if (el != null && el.Type == JTokenType.Boolean && el.Value<bool>())
					return true;
			}
			return false;
		}

		/// <summary>
		/// Writes steamvr.allowAsyncReprojection into the same file, creating the steamvr section
		/// when it is absent; every exception is swallowed, so callers get no failure signal.
		/// </summary>
		public static void SetReprojection(bool asyncReprojectionEnabled)
		{
			try
			{
				if (!IsSteamInstalled())
				{
					return;
				}

				var openvrpaths = GetOpenvrLocalsPath();
				var json = LoadVrPaths(openvrpaths);
				if (json == null) { return; }
				JArray runtimes = null;
				try { runtimes = (JArray)json["config"]; }
				catch (Exception) { }
				if (runtimes != null && runtimes.Count > 0)
				{
					var runtimesList = runtimes.Select(d => (string)d).ToList();

					JObject vrsettings = null;
					var configPath = Path.Combine(runtimesList.First(), vrsettingsName);
					if (File.Exists(configPath))
					{
						try { vrsettings = JObject.Parse(File.ReadAllText(configPath)); }
						catch (Exception) { vrsettings = null; }
					}
					// A missing or malformed file becomes a new object, so the saved file then
					// holds only the steamvr section.
					if (vrsettings == null)
					{
						vrsettings = new JObject();
					}

					var steamVrProperties = vrsettings["steamvr"] ?? new JObject();
					steamVrProperties["allowAsyncReprojection"] = asyncReprojectionEnabled;
					vrsettings["steamvr"] = steamVrProperties;

					var dir = Path.GetDirectoryName(configPath);
					if (dir != null && Directory.Exists(dir))
					{
						SaveConfigToFile(configPath, vrsettings.ToString());
					}
				}
			}
			catch (Exception)
			{ }
		}

		/// <summary>
		/// Clears a read-only attribute before writing and leaves it cleared; a failed write is
		/// logged and returns false, while exceptions from the attribute calls propagate.
		/// </summary>
		static bool SaveConfigToFile(string configPath, string content)
		{
			if (File.Exists(configPath))
			{
				var attr = File.GetAttributes(configPath);
				if (attr.HasFlag(FileAttributes.ReadOnly))
				{
					SharedLogger.Info($"Config file {configPath} is readonly. Updating attributes.");
					File.SetAttributes(configPath, attr & ~FileAttributes.ReadOnly);
				}
			}

			try
			{
				File.WriteAllText(configPath, content);
			}
			catch (Exception e)
			{
				SharedLogger.Error($"Config file {configPath} could not be saved: {e}");
				return false;
			}

			return true;
		}

		/// <summary>
		/// True only when SteamPath names an existing folder and SteamExe names an existing file; a
		/// missing value comes back null and fails these checks.
		/// </summary>
		public static bool IsSteamInstalled()
		{
			string path = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null);
			string exe = (string)Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamExe", null);
			if (!string.IsNullOrEmpty(path) && Directory.Exists(path) && File.Exists(exe))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Matches by process name only, so any process named Steam counts.
		/// </summary>
		public static bool IsSteamRunning()
		{
			if (Process.GetProcessesByName("Steam").FirstOrDefault() != null) { return true; }
			return false;
		}

		public static bool IsSteamvrRunning()
		{
			if (Process.GetProcessesByName("vrserver").FirstOrDefault() != null) { return true; }
			return false;
		}

		/// <summary>
		/// Kills the first process named vrmonitor, if any; further instances are not touched.
		/// </summary>
		public static void ShutdownSteamvr()
		{
			var vrmonitor = Process.GetProcessesByName("vrmonitor").FirstOrDefault();
			if (vrmonitor != null) { vrmonitor.Kill(); }
		}
		/// <summary>
		/// Sets resourceOnly in the gamepad manifest to the inverse of isEnabled; returns false
		/// when the folder or manifest is missing or the save fails, while malformed JSON throws to
		/// the caller.
		/// </summary>
		public static bool SetGamepadDriverEnabled(bool isEnabled)
		{
			var steamvrDirectory = FindSteamvrDirectory();
			if (steamvrDirectory == null) { return false; }
			var vrDrivers = Path.Combine(steamvrDirectory, "drivers/gamepad");
			var gamepadDriverManifest = Path.Combine(vrDrivers, "driver.vrdrivermanifest");
			if (File.Exists(gamepadDriverManifest))
			{
				var manifest = JObject.Parse(File.ReadAllText(gamepadDriverManifest));
				manifest["resourceOnly"] = !isEnabled;
				if (SaveConfigToFile(gamepadDriverManifest, manifest.ToString()))
				{ return true; }
			}
			return false;
		}
	}
}

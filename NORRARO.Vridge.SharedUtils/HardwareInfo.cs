/*
 * Detects the GPU, CPU, Windows version and available Media Foundation encoders through WMI and
 * Environment, and picks a preferred video encoder from them. The static constructor runs
 * LoadGPUData, which caches a comma-joined description of every video controller in gpuFullString;
 * the vendor and capability properties then pattern-match that text. The MFT checks read mftList,
 * which is null until SeedMFTList runs, and IsIntelHDWithQS reads cpuName, which only GetCPUName
 * fills. SelectPreferredEncoder tries NVENC, then Quick Sync, then any GPU MFT, then software.
 * GenerateMachineID and GenerateLocalId hash hardware and user properties into hex identifiers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.Remoting.Metadata.W3cXsd2001;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace NORRARO.Vridge.SharedUtils {
  public static class HardwareInfo {
    /// <summary>
    /// Group 1 captures a three- or four-digit model number: in "NVIDIA GeForce GTX 1070", ".{0,5}"
    /// takes " GTX" and the group gets "1070".
    /// </summary>
    private const string GeForceRegexPattern = @"GeForce.{0,5} ([0-9]{3,4})M?";
    /// <summary>
    /// Matches "RX Vega", "RXVega" or "RX" followed by four digits such as "RX 5700"; a three-digit
    /// model like "RX 580" does not match.
    /// </summary>
    private const string AmdVegaOrNaviPattern = @"RX\ ?(?:Vega|\d\d\d\d)";

    /// <summary>
    /// Empty means not loaded: LoadGPUData queries WMI again on each call until this holds text.
    /// </summary>
    private static string gpuFullString = string.Empty;
    /// <summary>
    /// Stays null until GetCPUName succeeds.
    /// </summary>
    private static string cpuName;
    /// <summary>
    /// Stays null until SeedMFTList is called, so the MFT properties need that call first.
    /// </summary>
    private static List<string> mftList;

    /// <summary>
    /// gpuFullString is empty until LoadGPUData succeeds, so these checks are false if the query
    /// failed.
    /// </summary>
    public static bool IsAMD => gpuFullString.ToUpper().Contains("AMD");
    /// <summary>
    /// ToUpper makes both vendor checks ignore case.
    /// </summary>
    public static bool IsNvidia => (gpuFullString.ToUpper().Contains("NVIDIA") || gpuFullString.ToUpper().Contains("GEFORCE"));

    /// <summary>
    /// Entries are compared case-sensitively.
    /// </summary>
    public static bool HasAMDMFT {
      get { return mftList.Any(el => el.Contains("AMD")); }
    }

    public static bool HasNVIDIAMFT {
      get { return mftList.Any(el => el.Contains("NVIDIA")); }
    }

    // http://stackoverflow.com/questions/36266547/operating-system-not-win7-win8-windows-8-1-win10
    public static bool IsWin7 {
      get { return Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 1; }
    }

    public static bool IsWin8 {
      get { return Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 2; }
    }

    public static bool IsWin81 {
      get { return Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor == 3; }
    }

    public static bool IsWin10 {
      get { return Environment.OSVersion.Version.Major == 10; }
    }

    /// <summary>
    /// True for versions 6.0, 6.1 and 6.2.
    /// </summary>
    public static bool IsPre81 {
      get { return Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor < 3; }
    }

    /// <summary>
    /// True for versions 6.0 through 6.3.
    /// </summary>
    public static bool IsNT6 {
      get { return Environment.OSVersion.Version.Major == 6 && Environment.OSVersion.Version.Minor < 4; }
    }
    /// <summary>
    /// Set only by LoadGPUData for NVIDIA-named adapters whose driver date is before the cutoff;
    /// nothing resets it.
    /// </summary>
    public static bool HasOutdatedNvidiaDriver { get; private set; }

    /// <summary>
    /// Adapter names joined with ", "; stays null if the WMI query fails.
    /// </summary>
    public static string GpuModelString { get; private set; }

    /// <summary>
    /// LoadGPUData catches its own exceptions, so a failed query leaves gpuFullString empty instead
    /// of failing type initialization.
    /// </summary>
    static HardwareInfo() {
      LoadGPUData();
    }

    public static bool IsAmdVegaOrNavi {
      get {
        // Prefilter: the text must contain uppercase "AMD" or "Radeon" in any case before the
        // regex runs.
        if (!gpuFullString.Contains("AMD") && gpuFullString.IndexOf("RADEON", StringComparison.InvariantCultureIgnoreCase) == -1) {
          return false;
        }

        try {
          var rx = new Regex(AmdVegaOrNaviPattern, RegexOptions.IgnoreCase);
          var match = rx.Match(gpuFullString);
          return match.Success;
        }
        catch (Exception) {
          return false;
        }
      }
    }

    /// <summary>
    /// Determines if our hardware supports NVENC Nvidia encoding.
    /// See: https://developer.nvidia.com/nvidia-video-codec-sdk#NVENCFeatures
    /// </summary>
    public static bool IsNvidiaWithNVENC {
      get {
        // A Titan or any Quadro counts as supported before the model number is checked.
        if (gpuFullString.Contains("GEFORCE") && gpuFullString.Contains("TITAN")) return true;
        if (gpuFullString.IndexOf("Quadro", StringComparison.InvariantCultureIgnoreCase) >= 0) return true;

        try {
          var rx = new Regex(GeForceRegexPattern, RegexOptions.IgnoreCase);
          var match = rx.Match(gpuFullString);
          if (!match.Success) return false; // e.g. Intel HD
          // The group holds only three or four digits, so the parse stays within int range.
          var num = int.Parse(match.Groups[1].Value); // e.g. GeForce GTX 1070, 1060
          if (num == 1030) return false; // some 1030M product lack
          // Worked cases: 1060 and 750 pass here, 710 passes, and 730 falls through all checks to
          // false.
          if (num >= 740 || num == 710) return true; // from 7xx or 710M
          if (num >= 650 && num <= 699) return true; // from 6xxM
          if (gpuFullString.Contains("GeForce GT 640M")) return true; // from 6xxM
        }
        catch (Exception) { }

        return false;
      }
    }

    /// <summary>
    /// Determines if our hardware supports HEVC Nvidia encoding.
    /// See: https://devblogs.nvidia.com/nvidia-ansel-pc-graphics-powerhouse
    /// </summary>
    public static bool IsNvidiaWithHEVC {
      get {

        if (!IsWin10) return false;

        if (gpuFullString.Contains("GEFORCE") && gpuFullString.Contains("TITAN")) return true;
        if (gpuFullString.IndexOf("Quadro", StringComparison.InvariantCultureIgnoreCase) >= 0) {
          // A match anywhere in the full description, including other adapters and driver text,
          // makes the result false.
          var rx = new Regex("Quadro K|M.{1,3} |M1", RegexOptions.IgnoreCase);
          var match = rx.IsMatch(gpuFullString);
          return !match; // Quadro M are maxwell or newer
        }

        try {
          var rx = new Regex(GeForceRegexPattern, RegexOptions.IgnoreCase);
          var match = rx.Match(gpuFullString);
          if (!match.Success) return false; // e.g. Intel HD
          var num = int.Parse(match.Groups[1].Value); // e.g. GeForce GTX 1070, 1060
          // Example: 950 and 1060 return true, while 750 returns false.
          if (num >= 950) return true; // from 9xxx
        }
        catch (Exception) { }

        return false;
      }
    }

    /// <summary>
    /// Determines if our hardware supports MediaFoundation HEVC Quick Sync encoding.
    /// </summary>
    public static bool IsIntelHDWithQS {
      get {
        // Requires SeedMFTList first; entries must contain uppercase "QUICK SYNC".
        if (!mftList.Any(el => el.Contains("QUICK SYNC"))) return false;
        if (IsPre81) return false;

        try {
          var rx = new Regex(@"i\d-(\d+).+", RegexOptions.IgnoreCase);
          // Reads cpuName directly, so without an earlier GetCPUName call Match gets null and
          // throws, which the catch turns into false. For "i5-6500" the number is 6500, inside
          // [4000, 20000), so true; "i5-3570" gives false.
          var num = int.Parse(rx.Match(cpuName).Groups[1].Value); // e.g. i5-6500
          if (num >= 4000 && num < 20000) return true;
        }
        catch (Exception) { }

        return false;
      }
    }

    public static void SeedMFTList(List<string> mfts) {
      mftList = mfts;
    }

    public static string LoadGPUData() {
      // Only a successful load is cached; after a failure the error text is returned and the next
      // call queries again.
      if (!string.IsNullOrWhiteSpace(gpuFullString)) return gpuFullString;

      try {
        var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController");
        var strings = new List<string>();
        var names = new List<string>();
        // WMI returns one object per video adapter.
        foreach (var o in searcher.Get()) {
          var data = (ManagementObject)o;

          var noData = "n/a";
          // Each field keeps "n/a" when the property is missing, blank or not a string.
          string driverVersion = noData, driverDate = noData, processorString = noData, name = noData;

          foreach (var propertyData in data.Properties) {
            if (propertyData.Name == "Name" && !string.IsNullOrWhiteSpace(propertyData.Value as string)) {
              name = propertyData.Value.ToString();
              names.Add(name);
            }
            if (propertyData.Name == "VideoProcessor" && !string.IsNullOrWhiteSpace(propertyData.Value as string)) {
              processorString = propertyData.Value.ToString();
            }
            if (propertyData.Name == "DriverVersion" && !string.IsNullOrWhiteSpace(propertyData.Value as string)) {
              driverVersion = propertyData.Value.ToString();
            }
            if (propertyData.Name == "DriverDate" && !string.IsNullOrWhiteSpace(propertyData.Value as string)) {
              driverDate = propertyData.Value.ToString();
            }
          }

          try {
            if (name.IndexOf("nvidia", StringComparison.InvariantCultureIgnoreCase) > 0 ||
                name.IndexOf("geforce", StringComparison.InvariantCultureIgnoreCase) > 0 ||
                name.IndexOf("titan", StringComparison.InvariantCultureIgnoreCase) > 0 ||
                name.IndexOf("quadro", StringComparison.InvariantCultureIgnoreCase) > 0) {
              // Converts the WMI date string; "n/a" throws and is caught below, so one adapter's
              // failure does not stop the loop.
              var convertedDate = ManagementDateTimeConverter.ToDateTime(driverDate);
              var oldVersion = new DateTime(2020, 1, 1);
              if (convertedDate < oldVersion) {
                HasOutdatedNvidiaDriver = true;
                SharedLogger.Warn($"{name} driver is old: {convertedDate}");
              }
            }
          }
          catch (Exception e) {
            SharedLogger.Exception(e, "Error while checking GPU driver version");
          }

          // e.g. ATI Radeon HD 5450  (ATI Radeon HD 5400 Series with driver 13.35.1017, 2013-10-17)
          strings.Add($"{name} ({processorString} with driver {driverVersion}, {driverDate})");

        }

        // Two adapters give "A (…), B (…)", which all the vendor and capability checks then
        // search.
        gpuFullString = string.Join(", ", strings);
        GpuModelString = string.Join(", ", names);
        return gpuFullString;
      }
      catch (Exception e) {
        return "Can't load GPU data: " + e.Message;
      }
    }

    public static string GetCPUName() {
      // Only a real name is cached; "Not found" and error texts are returned without caching, so
      // later calls retry.
      if (cpuName != null) return cpuName;
      try {
        var searcher = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_Processor");
        foreach (var o in searcher.Get()) {
          var data = (ManagementObject)o;
          // Returns the first processor's name and ignores any others.
          return cpuName = data["Name"].ToString();
        }

        return "Not found";
      }
      catch (Exception e) {
        return "Can't load CPU data: " + e.Message;
      }
    }

    public static Settings.Enums.EncoderType SelectPreferredEncoder() {
      // The order sets priority: NVENC wins even when Quick Sync or a GPU MFT is also available.
      if (IsNvidiaWithNVENC) return Settings.Enums.EncoderType.NVENC;
      if (IsIntelHDWithQS) return Settings.Enums.EncoderType.MFQuickSync;
      if (HasAMDMFT || HasNVIDIAMFT) return Settings.Enums.EncoderType.MFAnyGPU;
      return Settings.Enums.EncoderType.MFSoftware;
    }

    public static string GenerateLocalId() {
      try {
        var machineId = GenerateMachineID();
        // The parts are joined without separators, then hashed with SHA-256 into 32 bytes rendered
        // as hex.
        var data = Environment.UserName + Environment.MachineName + machineId;

        using (var sha = SHA256.Create()) {
          var utf8 = Encoding.UTF8;
          var computedHash = sha.ComputeHash(utf8.GetBytes(data));
          return new SoapHexBinary(computedHash).ToString();
        }
      }
      catch (Exception e) {
        return "Error: " + e.Message;
      }
    }

    public static string GenerateMachineID() {
      // Pairs of WMI class and property name; row order fixes the order of lines fed to the hash.
      string[,] propertyList = {
        {"Win32_Processor", "UniqueId"},
        {"Win32_Processor", "ProcessorId"},
        {"Win32_Processor", "Name"},
        {"Win32_Processor", "Manufacturer"},
        {"Win32_BIOS", "Manufacturer"},
        {"Win32_BIOS", "SMBIOSBIOSVersion"},
        {"Win32_BIOS", "IdentificationCode"},
        {"Win32_BIOS", "SerialNumber"},
        {"Win32_BIOS", "ReleaseDate"},
        {"Win32_BIOS", "Version"},
        {"Win32_DiskDrive", "Model"},
        {"Win32_DiskDrive", "Manufacturer"},
        {"Win32_DiskDrive", "Signature"},
        {"Win32_DiskDrive", "TotalHeads"},
        {"Win32_BaseBoard", "Model"},
        {"Win32_BaseBoard", "Manufacturer"},
        {"Win32_BaseBoard", "Name"},
        {"Win32_BaseBoard", "SerialNumber"}
      };

      var queryString = "SELECT {1} FROM {0}";
      string propertyValue = null;
      var builder = new StringBuilder();

      for (var i = 0; i < propertyList.GetLength(0); i++) {
        var searcher = new ManagementObjectSearcher(string.Format(queryString, propertyList[i, 0], propertyList[i, 1]));
        foreach (var managementBaseObject in searcher.Get()) {
          var o = (ManagementObject)managementBaseObject;
          // Only the first instance of each class is read; a value that is not a string becomes
          // null through the as-cast and adds no line.
          propertyValue = o[propertyList[i, 1]] as string;
          if (propertyValue == null) {
            break;
          }
          else {
            DebugLine(propertyList[i, 0] + "-" + propertyList[i, 1] + ": " + propertyValue);
            builder.AppendLine(propertyValue);
            break;
          }
        }
      }

      var result = new StringBuilder();

      using (var sha = SHA256.Create()) {
        DebugLine("SHA256 available: " + (sha != null));
        var utf8 = Encoding.UTF8;
        DebugLine("UTF8 available: " + (utf8 != null));
        var hashValue = sha.ComputeHash(utf8.GetBytes(builder.ToString()));
        DebugLine("SHA256 length: " + (hashValue.Length));
        // Two lowercase hex digits per byte, so 32 bytes give a 64-character ID.
        foreach (var b in hashValue) {
          result.Append(b.ToString("x2"));
        }
      }

      DebugLine(result.ToString());
      return result.ToString();
    }

    private static void DebugLine(string msg) {
    }
  }
}

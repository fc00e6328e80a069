using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace NORRARO.Shared.Config
{
    public class HardwareReporter
    {
        private static string gpuNameString;

        private static List<string> mftList;

        public static bool IsNvidia
        {
            get
            {
                LoadGPUData();
                return gpuNameString.ToUpper().Contains("NVIDIA") || gpuNameString.ToUpper().Contains("GEFORCE");
            }
        }

        public static bool IsNvidiaWithNVENC
        {
            get
            {
                LoadGPUData();
                if (gpuNameString.ToUpper().Contains("GEFORCE") && gpuNameString.ToUpper().Contains("TITAN")) return true;

                try
                {
                    var  rgx     = new Regex(@"GeForce.{0,5} (1?[0-9]{3})[M ]", RegexOptions.IgnoreCase);
                    var  matches = rgx.Match(gpuNameString);
                    if (!matches.Success) return false;

                    int modelNumber = int.Parse(matches.Groups[1].Value);

                    if (modelNumber >= 740 || modelNumber == 710) return true;
                    if (modelNumber > 650 && modelNumber < 700) return true;
                }
                catch(Exception)
                {
                }

                return false;
            }
        }

        public static bool IsNvidiaWithHEVC
        {
            get
            {
                if (!IsWin10) return false; 
                LoadGPUData();
                if (gpuNameString.ToUpper().Contains("GEFORCE") && gpuNameString.ToUpper().Contains("TITAN")) return true;

                try
                {
                    var  rgx     = new Regex(@"GeForce.{0,5} (1?[0-9]{3})[M ]", RegexOptions.IgnoreCase);
                    var  matches = rgx.Match(gpuNameString);
                    if (!matches.Success) return false;

                    int modelNumber = int.Parse(matches.Groups[1].Value);

                    if (modelNumber >= 950) return true;
                }
                catch (Exception)
                {

                }

                return false;
            }
        }

        public static bool IsAMD
        {
            get 
            {
                LoadGPUData();
                return (gpuNameString.ToUpper().Contains("AMD"));
            }
        }

        public static bool IsIntelHDWithQS
        {
            get
            {
                if (mftList.Any(el => el.Contains("QUICK SYNC"))) return true;
                return false;
            }
        }

        public static bool HasAMDMFT
        {
            get
            {
                if (mftList.Any(el => el.Contains("AMD"))) return true;
                return false;
            }
        }

        public static bool HasNVIDIAMFT
        {
            get
            {
                if (mftList.Any(el => el.Contains("NVIDIA"))) return true;
                return false;
            }
        }

        public static bool IsWin7
        {
            get { return (Environment.OSVersion.Version.Major == 6) & (Environment.OSVersion.Version.Minor == 1); }
        }

        public static bool IsWin8
        {
            get { return (Environment.OSVersion.Version.Major == 6) & (Environment.OSVersion.Version.Minor == 2); }
        }

        public static bool IsWin81
        {
            get { return (Environment.OSVersion.Version.Major == 6) & (Environment.OSVersion.Version.Minor == 3); }
        }

        public static bool IsWin10
        {
            get { return (Environment.OSVersion.Version.Major == 10); }
        }

        public static bool IsNT6
        {
            get{ return (Environment.OSVersion.Version.Major == 6) && (Environment.OSVersion.Version.Minor < 4); }
        }

        public static void SeedMFTList(List<string> mfts)
        {
            mftList = mfts;
        }

        public static string LoadGPUData()
        {
            if (!string.IsNullOrWhiteSpace(gpuNameString)) return gpuNameString;

            try
            {
                var scope        = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController");
                var query        = scope.Get();

                var sb = new StringBuilder();

                foreach (var entry in query)
                {
                    string resultName    = "n/a";
                    string resultDrvVer  = "n/a";
                    string resultVidProc = "n/a";
                    string resultDrvDate = "n/a";

                    var enumerator = entry.Properties.GetEnumerator();

                    while (enumerator.MoveNext())
                    {
                        var prop = enumerator.Current;
                        if (prop.Name == "Name" && !string.IsNullOrWhiteSpace(prop.Value as string))
                            resultName = prop.Value.ToString();
                        if (prop.Name == "VideoProcessor" && !string.IsNullOrWhiteSpace(prop.Value as string))
                            resultVidProc = prop.Value.ToString();
                        if (prop.Name == "DriverVersion" && !string.IsNullOrWhiteSpace(prop.Value as string))
                            resultDrvVer = prop.Value.ToString();
                        if (prop.Name == "DriverDate" && !string.IsNullOrWhiteSpace(prop.Value as string))
                            resultDrvDate = prop.Value.ToString();
                    }

                    sb.Append($"{resultName} ({resultVidProc} with driver {resultDrvVer}, {resultDrvDate}) | ");
                }

                gpuNameString = sb.ToString().Trim();
                return gpuNameString;
            }
            catch (Exception e)
            {
                return gpuNameString = "Can't find: " + e.Message;
            }
        }

        public static string GetCPUName()
        {
            try
            {
                var scope        = new ManagementObjectSearcher(@"root\CIMV2", "SELECT * FROM Win32_Processor");
                var queryEnumer  = scope.Get().GetEnumerator();

                while (queryEnumer.MoveNext())
                {
                    return queryEnumer.Current["Name"].ToString();
                }

                return "Not found";
            }
            catch (Exception e)
            {
                return "Can't find: " + e.Message;
            }
        }

        public static string GenerateMachineID()
        {
            string[,] values =
            {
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

            string query      = "SELECT {1} FROM {0}";

            string result   = null;
            var    sb       = new StringBuilder();
            for (int i = 0; i < values.GetLength(0); i++)
            {
                var scope  = new ManagementObjectSearcher(string.Format(query, values[i, 0], values[i, 1]));
                var ovrscope = scope.Get();
                foreach (var item in ovrscope)
                {
                    result = item[values[i, 1]] as string;
                    if (result == null) break;
                    DebugLine($"{values[i, 0]}-{values[i, 1]}: {result}");
                    sb.AppendLine(result);
                    break;
                }
            }

            var hashedString = new StringBuilder();
            using (var sha256 = SHA256.Create())
            {
                DebugLine($"SHA256 available: {sha256 != null}");
                var encoding     = Encoding.UTF8;
                DebugLine($"UTF8 available: {encoding != null}");
                var raw          = sha256.ComputeHash(encoding.GetBytes(sb.ToString()));
                DebugLine($"SHA256 length: {raw.Length}");

                foreach (var b in raw)
                {
                    hashedString.Append(b.ToString("x2"));
                }
            }

            DebugLine($"{hashedString}");
            return hashedString.ToString();
        }

        private static void DebugLine(string msg)
        {
        }
    }
}

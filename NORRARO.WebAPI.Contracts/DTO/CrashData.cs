/*
 * Captures an exception together with facts about the machine, saves the record as indented JSON
 * under the user's roaming application data folder, and then tries to start a separate crash
 * process. ReportCrash is the entry point: the private constructor fills the exception fields and
 * queries the OS, RAM, GPU and CPU, then LogCrashToDisk writes the file. The public parameterless
 * constructor and FromJson let the saved text be read back into an object. The hardware probes
 * query WMI and turn most failures into a "Can't find:" message instead of throwing.
 */
using Microsoft.VisualBasic.Devices;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Text;

namespace NORRARO.WebAPI.Contracts.DTO
{
    public class CrashData
    {
        /// <summary>
        /// Fixed text with no setter, so it is written into the JSON but never comes from it.
        /// </summary>
        public string BuildName => "RELEASE";
        public string ExceptionType { get; set; }
        public string ExceptionMessage { get; set; }
        public string OS { get; set; }
        public string CPUName { get; set; }
        public long SystemMemory { get; set; }
        public string Tag { get; set; }
        public string GameName { get; set; }
        public DateTime DateHappend { get; set; }
        public string StackTrace { get; set; }
        public string GPUData { get; set; }
        
        /// <summary>
        /// Every crash file name starts with this prefix, followed by a random name and ".txt".
        /// </summary>
        public static readonly string CrashPrefix = "RcCrashSafeToDelete-";

        /// <summary>
        /// When the exception is null, only the type field is set to "NullException", and the
        /// message and stack trace stay null. The machine facts are gathered in both cases.
        /// </summary>
        private CrashData(Exception x)
        {
            if (x == null)
            {
                ExceptionType = "NullException";
            }
            else
            {
                ExceptionType = x.GetType().Name;
                ExceptionMessage = x.Message;
                StackTrace = x.StackTrace;
            }
            OS = Environment.OSVersion.VersionString;
            SystemMemory = GetRamMB();
            GPUData = GatherGPUData();
            CPUName = GetCPUName();
            // The timestamp is in UTC, not local time.
            DateHappend = DateTime.UtcNow;
        }

        /// <summary>
        /// Leaves every field at its default, so the JSON deserializer used by FromJson can create
        /// an instance and fill it.
        /// </summary>
        public CrashData()
        {

        }

        /// <summary>
        /// The disk write runs first. If it throws, the exception reaches the caller and the crash
        /// process is not started.
        /// </summary>
        public static void ReportCrash(Exception x, string tag = null, string gameName = null)
        {
            new CrashData(x) { Tag = tag, GameName = gameName }.LogCrashToDisk();
            // Any failure to start the process, such as a missing executable, is swallowed.
            try
            {
                Process.Start("RCCrash.exe");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Serializes every public property, including BuildName, as indented JSON. LogCrashToDisk
        /// writes this text to the file.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this,Formatting.Indented);
        }

        public static CrashData FromJson(string json)
        {
            return JsonConvert.DeserializeObject<CrashData>(json);
        }

        /// <summary>
        /// CreateDirectory does nothing if the folder already exists, and it creates any missing
        /// parent folders. Each call writes a new file with a random name, so earlier reports are
        /// not overwritten.
        /// </summary>
        public void LogCrashToDisk()
        {
            string appDataLocation = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string internalRCFolder = Path.Combine(appDataLocation, "CyvoVex\\crashes");
            Directory.CreateDirectory(internalRCFolder);

            File.WriteAllText(Path.Combine(internalRCFolder, CrashPrefix + Path.GetRandomFileName() + ".txt"), ToString());
        }

        /// <summary>
        /// The verbatim string matches the four characters backslash, r, backslash, n, not a real
        /// line break. For example, the text "a\r\nb" written with literal backslashes becomes "a",
        /// a newline, then "b". A null input throws.
        /// </summary>
        public string ReplaceNewLines(string input)
        {
            return input.Replace(@"\r\n", Environment.NewLine);
        }

        /// <summary>
        /// Writes one "Name: value" line for each non-blank property of each video controller, so a
        /// machine with two adapters produces two blocks one after the other. Any WMI error is
        /// turned into the returned message.
        /// </summary>
        private string GatherGPUData()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                ManagementObjectSearcher search = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController");
                foreach (ManagementObject result in search.Get())
                {
                    foreach (PropertyData property in result.Properties)
                    {
                        var key = property.Name;
                        string value = property.Value?.ToString();
                        // Null values and values whose text is empty or whitespace are skipped.
                        if (string.IsNullOrWhiteSpace(value)) continue;
                        sb.AppendLine($@"{key}: {value}");
                    }
                }

                return sb.ToString();
            }
            catch (Exception ex)
            {
                return $@"Can't find: {ex.Message}";
            }
        }

        /// <summary>
        /// Builds a short label from each controller's Name and VideoProcessor, in the order WMI
        /// lists the properties. For example, Name "A" with VideoProcessor "B" gives "A (B) |", and
        /// two such controllers give "A (B) | C (D) |". The trailing "|" survives because Trim only
        /// removes whitespace.
        /// </summary>
        public static string GetGPUName()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                ManagementObjectSearcher search = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController");
                foreach (ManagementObject result in search.Get())
                {
                    foreach (PropertyData property in result.Properties)
                    {
                        var key = property.Name;
                        // The "as string" cast treats a value that is not a string as blank, so it
                        // is left out.
                        if (key == "Name" && !String.IsNullOrWhiteSpace(property.Value as string))
                            sb.Append(' ' + property.Value?.ToString());
                        if (key == "VideoProcessor" && !String.IsNullOrWhiteSpace(property.Value as string))
                            sb.Append($" ({property.Value}) |");
                    }
                }

                return sb.ToString().Trim();
            }
            catch (Exception ex)
            {
                return $@"Can't find: {ex.Message}";
            }
        }

        /// <summary>
        /// Returns the Name of the first processor that WMI reports and ignores any others. It
        /// returns "Not found" when the query yields no rows.
        /// </summary>
        public static string GetCPUName()
        {
            try
            {
                var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_Processor");
                foreach (ManagementObject queryObj in searcher.Get())
                {
                    return queryObj["Name"].ToString();
                }
                return "Not found";
            }
            catch (Exception ex)
            {
                return $@"Can't find: {ex.Message}";
            }
        }

        /// <summary>
        /// The byte count is divided by 1024 twice with integer division, so the remainder is
        /// dropped. For example, 17179869184 bytes gives 16384.
        /// </summary>
        public static long GetRamMB()
        {
            ComputerInfo Ci = new ComputerInfo();
            long mem = (long)Ci.TotalPhysicalMemory;
            return mem / 1024 / 1024;
        }
    }
}

// Stand-in for WMI (System.Management), referenced instead of the framework assembly on
// non-Windows builds, because Mono's System.Management throws NotImplementedException. It answers
// "SELECT <props|*> FROM <class> [WHERE <prop> = <value>]" for the Win32_* classes the project
// queries, from /proc and /sys: Win32_Processor, Win32_BIOS, Win32_BaseBoard (DMI), Win32_DiskDrive,
// Win32_VideoController (PCI display devices, named from pci.ids when installed) and
// Win32_Process. A property this machine does not expose is null, as WMI leaves it.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementObjectSearcher : IDisposable
    {
        /// <summary>
        /// Only one equality test after WHERE is read, and the value is compared as text without
        /// regard to case. A query with AND, OR, LIKE or another WQL operator fails the match and
        /// throws "Invalid query", whereas WMI accepts them.
        /// </summary>
        static readonly Regex Query = new Regex(@"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*'?([^']*?)'?)?\s*$", RegexOptions.IgnoreCase);
        readonly string query;

        public ManagementObjectSearcher(string queryString) { query = queryString; }

        /// <summary>
        /// The scope is ignored in this stub, which always answers from the local machine;
        /// System.Management connects to the namespace, or the remote machine, that the scope
        /// names.
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString) : this(queryString) { }

        public ManagementObjectCollection Get()
        {
            var m = Query.Match(query);
            if (!m.Success) throw new ManagementException("Invalid query");
            // A selected name that the class lacks is dropped here without notice, whereas WMI
            // refuses a query that names a property the class does not define.
            var select = m.Groups[1].Value.Trim() == "*" ? null : m.Groups[1].Value.Split(',').Select(p => p.Trim()).ToList();
            var objects = Win32Classes.Instances(m.Groups[2].Value)
                .Where(o => !m.Groups[3].Success || string.Equals(Convert.ToString(o.Find(m.Groups[3].Value), CultureInfo.InvariantCulture), m.Groups[4].Value, StringComparison.OrdinalIgnoreCase))
                .Select(o => new ManagementObject(select == null ? o : o.Where(p => select.Contains(p.Key, StringComparer.OrdinalIgnoreCase)).ToList()));
            return new ManagementObjectCollection(objects.ToList());
        }

        public void Dispose() { }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects) { this.objects = objects; }

        public int Count => objects.Count;

        public ManagementObjectEnumerator GetEnumerator() => new ManagementObjectEnumerator(objects.GetEnumerator());

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose() { }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            List<ManagementObject>.Enumerator inner;

            internal ManagementObjectEnumerator(List<ManagementObject>.Enumerator inner) { this.inner = inner; }

            public ManagementBaseObject Current => inner.Current;
            object IEnumerator.Current => Current;
            public bool MoveNext() => inner.MoveNext();
            public void Reset() => throw new NotSupportedException();
            public void Dispose() => inner.Dispose();
        }
    }

    public class ManagementBaseObject
    {
        readonly List<KeyValuePair<string, object>> values;

        internal ManagementBaseObject(List<KeyValuePair<string, object>> values) { this.values = values; }

        public PropertyDataCollection Properties => new PropertyDataCollection(values.Select(v => new PropertyData(v.Key, v.Value)).ToList());

        public object this[string propertyName]
        {
            get
            {
                var p = values.FirstOrDefault(v => string.Equals(v.Key, propertyName, StringComparison.OrdinalIgnoreCase));
                if (p.Key == null) throw new ManagementException("Not found");
                return p.Value;
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(List<KeyValuePair<string, object>> values) : base(values) { }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        readonly List<PropertyData> items;

        internal PropertyDataCollection(List<PropertyData> items) { this.items = items; }

        public int Count => items.Count;

        public PropertyDataEnumerator GetEnumerator() => new PropertyDataEnumerator(items.GetEnumerator());

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public class PropertyDataEnumerator : IEnumerator
        {
            List<PropertyData>.Enumerator inner;

            internal PropertyDataEnumerator(List<PropertyData>.Enumerator inner) { this.inner = inner; }

            public PropertyData Current => inner.Current;
            object IEnumerator.Current => Current;
            public bool MoveNext() => inner.MoveNext();
            public void Reset() => throw new NotSupportedException();
        }
    }

    public static class ManagementDateTimeConverter
    {
        /// <summary>Reads a CIM datetime, "yyyyMMddHHmmss.ffffff+UUU" (UUU: minutes from UTC), as local time.</summary>
        public static DateTime ToDateTime(string dmtfDate)
        {
            var m = Regex.Match(dmtfDate ?? "", @"^(\d{14})\.(\d{6})([+-])(\d{3})$");
            if (!m.Success) throw new ArgumentOutOfRangeException(nameof(dmtfDate));
            var t = DateTime.ParseExact(m.Groups[1].Value, "yyyyMMddHHmmss", CultureInfo.InvariantCulture).AddTicks(long.Parse(m.Groups[2].Value) * 10);
            var offset = TimeSpan.FromMinutes(int.Parse(m.Groups[4].Value) * (m.Groups[3].Value == "-" ? -1 : 1));
            return new DateTimeOffset(t, offset).LocalDateTime;
        }

        internal static string ToDmtf(DateTime utc) => utc.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + "+000";
    }

    /// <summary>Instances of the Win32_* classes, each a list of (property, value) in WMI's types.</summary>
    static class Win32Classes
    {
        internal static object Find(this List<KeyValuePair<string, object>> o, string name) =>
            o.FirstOrDefault(p => string.Equals(p.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

        public static IEnumerable<List<KeyValuePair<string, object>>> Instances(string className)
        {
            switch (className.ToLowerInvariant())
            {
                // Each class here carries only the few properties listed, while WMI's classes
                // carry many more. So "*" returns only these, and the indexer throws "Not found"
                // for any other property.
                case "win32_processor": return Processors();
                case "win32_bios": return One(("Manufacturer", Dmi("bios_vendor")), ("SMBIOSBIOSVersion", Dmi("bios_version")), ("SerialNumber", Dmi("product_serial")), ("IdentificationCode", null),
                    ("ReleaseDate", BiosDate()), ("Version", AcpiOemVersion()));
                case "win32_baseboard": return One(("Manufacturer", Dmi("board_vendor")), ("Model", null), ("Name", null), ("Product", Dmi("board_name")), ("Version", Dmi("board_version")), ("SerialNumber", Dmi("board_serial")));
                // Disks are named by their /dev path, such as /dev/sda, not in the
                // \\.\PHYSICALDRIVE0 form that WMI gives Win32_DiskDrive.Name.
                case "win32_diskdrive": return Disks();
                case "win32_videocontroller": return VideoControllers();
                case "win32_process": return Processes();
                default: throw new ManagementException("Invalid class");
            }
        }

        static List<KeyValuePair<string, object>> Props(params (string name, object value)[] props) =>
            props.Select(p => new KeyValuePair<string, object>(p.name, p.value)).ToList();

        static IEnumerable<List<KeyValuePair<string, object>>> One(params (string, object)[] props) => new[] { Props(props) };

        static string Read(string path)
        {
            try { var s = File.ReadAllText(path).Trim(); return s.Length == 0 ? null : s; }
            catch (Exception) { return null; }
        }

        static string Dmi(string name) => Read("/sys/class/dmi/id/" + name);

        /// <summary>SMBIOS gives MM/DD/YYYY; WMI a CIM datetime.</summary>
        static string BiosDate() =>
            DateTime.TryParseExact(Dmi("bios_date"), "MM/dd/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? ManagementDateTimeConverter.ToDmtf(d) : null;

        /// <summary>Windows fills Win32_BIOS.Version from the ACPI table header: "OEMID - OEM revision (hex)".</summary>
        static string AcpiOemVersion()
        {
            try
            {
                var path = File.Exists("/sys/firmware/acpi/tables/XSDT") ? "/sys/firmware/acpi/tables/XSDT" : "/sys/firmware/acpi/tables/RSDT";
                var h = File.ReadAllBytes(path);
                return Encoding.ASCII.GetString(h, 10, 6).TrimEnd(' ', '\0') + " - " + BitConverter.ToUInt32(h, 24).ToString("X");
            }
            catch (Exception) { return null; }
        }

        /// <summary>One instance per physical package in /proc/cpuinfo.</summary>
        static IEnumerable<List<KeyValuePair<string, object>>> Processors()
        {
            var blocks = File.ReadAllText("/proc/cpuinfo").Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(b => b.Split('\n').Select(l => l.Split(new[] { ':' }, 2)).Where(kv => kv.Length == 2)
                    .GroupBy(kv => kv[0].Trim()).ToDictionary(g => g.Key, g => g.First()[1].Trim()))
                .Where(d => d.ContainsKey("processor"));
            foreach (var cpu in blocks.GroupBy(d => d.TryGetValue("physical id", out var id) ? id : "0").Select(g => g.First()))
            {
                cpu.TryGetValue("vendor_id", out var vendor);
                cpu.TryGetValue("model name", out var name);
                yield return Props(("Name", name), ("Manufacturer", vendor), ("ProcessorId", ProcessorId(cpu)), ("UniqueId", null));
            }
        }

        static readonly string[] EdxFlags = { "fpu", "vme", "de", "pse", "tsc", "msr", "pae", "mce", "cx8", "apic", null, "sep", "mtrr", "pge", "mca", "cmov",
            "pat", "pse36", "pn", "clflush", null, "dts", "acpi", "mmx", "fxsr", "sse", "sse2", "ss", "ht", "tm", "ia64", "pbe" };

        /// <summary>Windows' ProcessorId: CPUID leaf 1 EDX (feature bits) then EAX (signature), in hex; x86 only.</summary>
        static string ProcessorId(Dictionary<string, string> cpu)
        {
            if (!cpu.TryGetValue("flags", out var flags) || !cpu.TryGetValue("cpu family", out var f) || !cpu.TryGetValue("model", out var m)) return null;
            var set = new HashSet<string>(flags.Split(' '));
            uint edx = 0;
            for (var i = 0; i < 32; i++) if (EdxFlags[i] != null && set.Contains(EdxFlags[i])) edx |= 1u << i;
            uint family = uint.Parse(f), model = uint.Parse(m), stepping = cpu.TryGetValue("stepping", out var s) && uint.TryParse(s, out var st) ? st : 0;
            uint eax = stepping | (model & 0xF) << 4 | Math.Min(family, 0xF) << 8 | (model >> 4) << 16 | (family > 0xF ? family - 0xF : 0) << 20;
            return edx.ToString("X8") + eax.ToString("X8");
        }

        /// <summary>Whole disks: block devices backed by a device (not loop, ram or zram), by name.</summary>
        static IEnumerable<List<KeyValuePair<string, object>>> Disks() =>
            new DirectoryInfo("/sys/block").GetDirectories().Where(d => Directory.Exists(Path.Combine(d.FullName, "device"))).OrderBy(d => d.Name)
                .Select(d => Props(("Name", "/dev/" + d.Name), ("Model", Read(d.FullName + "/device/model")), ("Manufacturer", Read(d.FullName + "/device/vendor")),
                    ("SerialNumber", Read(d.FullName + "/device/serial") ?? Read(d.FullName + "/serial")), ("Signature", null), ("TotalHeads", null)));

        /// <summary>PCI devices of the display class (0x03).</summary>
        static IEnumerable<List<KeyValuePair<string, object>>> VideoControllers()
        {
            if (!Directory.Exists("/sys/bus/pci/devices")) yield break;
            foreach (var dev in Directory.GetDirectories("/sys/bus/pci/devices").OrderBy(d => d))
            {
                if (Read(dev + "/class")?.StartsWith("0x03") != true) continue;
                string vendorId = Read(dev + "/vendor").Substring(2), deviceId = Read(dev + "/device").Substring(2);
                var (vendor, device) = PciNames(vendorId, deviceId);
                var driver = Read(dev + "/uevent")?.Split('\n').FirstOrDefault(l => l.StartsWith("DRIVER="))?.Substring(7);
                // InstalledDisplayDrivers is the kernel driver's name here. DriverVersion is that
                // module's version, or else the kernel release, so neither value has the form
                // Windows reports for a display driver.
                yield return Props(("Name", $"{vendor ?? "PCI\\VEN_" + vendorId.ToUpperInvariant()} {device ?? "DEV_" + deviceId.ToUpperInvariant()}"),
                    ("VideoProcessor", device), ("PNPDeviceID", $"PCI\\VEN_{vendorId.ToUpperInvariant()}&DEV_{deviceId.ToUpperInvariant()}"),
                    ("InstalledDisplayDrivers", driver), ("DriverVersion", driver == null ? null : Read($"/sys/module/{driver}/version") ?? Read("/proc/sys/kernel/osrelease")));
            }
        }

        /// <summary>Vendor and device names from the PCI id database, when installed.</summary>
        static (string, string) PciNames(string vendorId, string deviceId)
        {
            string vendor = null, device = null;
            if (!File.Exists("/usr/share/misc/pci.ids")) return (null, null);
            foreach (var line in File.ReadLines("/usr/share/misc/pci.ids"))
            {
                if (vendor == null) { if (line.StartsWith(vendorId + "  ")) vendor = line.Substring(6); continue; }
                if (!line.StartsWith("\t")) break;
                if (line.StartsWith("\t" + deviceId + "  ")) { device = line.Substring(7); break; }
            }
            return (vendor, device);
        }

        /// <summary>Every process in /proc: ProcessId, ParentProcessId (uint, as WMI types them), Name.</summary>
        static IEnumerable<List<KeyValuePair<string, object>>> Processes()
        {
            foreach (var dir in Directory.GetDirectories("/proc"))
            {
                if (!uint.TryParse(Path.GetFileName(dir), out var pid)) continue;
                var stat = Read(dir + "/stat");
                if (stat == null) continue;
                // "pid (comm) state ppid ...": comm may hold spaces and parentheses, so split after the last ')'.
                var close = stat.LastIndexOf(')');
                var rest = stat.Substring(close + 2).Split(' ');
                yield return Props(("ProcessId", pid), ("ParentProcessId", uint.Parse(rest[1])), ("Name", stat.Substring(stat.IndexOf('(') + 1, close - stat.IndexOf('(') - 1)));
            }
        }
    }
}

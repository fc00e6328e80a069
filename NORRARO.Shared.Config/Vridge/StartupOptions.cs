using System;
using System.Text.RegularExpressions;
using CommandLine;

namespace NORRARO.Shared.Config.Vridge
{
    public class StartupOptions
    {
        [Option("exe", Required = true)]
        public string ExecutablePath { get; set; }

        [Option('k', "key", Required = true)]
        public string Key { get; set; }

        [Option("wait", Required = false)]
        public string ProcessToWait { get; set; }

        [Option("debug", Required = false)]
        public bool IsDebug { get; set; }

        [Option("probe", Required = false)]
        public bool IsProbe { get; set; }

        [Option("cleanup", Required = false)]
        public bool IsCleanup { get; set; }

        [Option("mtu", Required = false)]
        public int TransmissionMTU { get; set; }

        [Option("ipl", Required = false)]
        public string ListenIP { get; set; }

        [Option("ipr", Required = false)]
        public string RemoteIP { get; set; }

        [Option("steamvr", Required = false)]
        public bool IsSteamvr { get; set; }

        public static string BuildCommandLine(StartupType type, string key, string userEmail, string exePath = null, string childPath = null, int mtu = 1472, string listenIP = null, string remoteIP = null)
        {
            if(type != StartupType.Debug && type != StartupType.SteamVR)
                if (string.IsNullOrWhiteSpace(exePath)) throw new ArgumentException("exePath cannot be null");
            if (type == StartupType.ChildExe)
                if (string.IsNullOrWhiteSpace(childPath)) throw new ArgumentException("childPath cannot be null");

            string args;

            switch (type)
            {
                case StartupType.Debug:
                    args = $"--debug";
                    break;

                case StartupType.CleanupOnly:
                    args = $"--cleanup --exe {EscapeCommandLineString(exePath)} ";
                    break;

                case StartupType.ProbeDirectoryAccess:
                    args = $"--probe --exe {EscapeCommandLineString(exePath)}";
                    break;

                case StartupType.SingleExe:
                    args = $"--exe {EscapeCommandLineString(exePath)}";
                    break;

                case StartupType.ChildExe:
                    args = $"--exe {EscapeCommandLineString(exePath)} --wait {EscapeCommandLineString(childPath)}";
                    break;

                case StartupType.SteamVR:
                    args = $"--steamvr";
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }

            if(type != StartupType.Debug && type != StartupType.CleanupOnly)
            {
                args += $" -u {EscapeCommandLineString(userEmail)} -k {EscapeCommandLineString(key)}";
            }

            if(type != StartupType.ProbeDirectoryAccess && type != StartupType.CleanupOnly && type != StartupType.Debug)
            {
                if (string.IsNullOrWhiteSpace(listenIP) || string.IsNullOrWhiteSpace(remoteIP))
                    throw new ArgumentException("IP not provided.");

                args += $" --ipl {EscapeCommandLineString(listenIP)} --ipr {EscapeCommandLineString(remoteIP)}";
            }

            if (mtu > 0) args += $" --mtu {mtu}";

            return args;
        }

        private static string EscapeCommandLineString(string original)
        {
            var quotesEscaped = Regex.Replace(original, @"(\\*)""", @"$1$1\""");
            return "\"" + Regex.Replace(quotesEscaped, @"(\\+)$", @"$1$1") + "\"";
        }


        public enum StartupType
        {
            Debug,
            ProbeDirectoryAccess,
            CleanupOnly,
            SingleExe,
            ChildExe,
            SteamVR
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace NORRARO.Tests._013
{
    /// <summary>
    /// The streaming server started as the README starts it, each run from its own copy of the
    /// program folder (Config/ is read from the working directory, Logs/ written beside the
    /// program) with its own temp dir (named pipes), inside its own loopback-only network
    /// namespace (the ports are fixed, and this test process hosts a server of its own).
    /// </summary>
    public class ServerRunTests
    {
        internal const string Exe = "mono NORRARO.Vridge.Transmission.exe";
        // waits until the API control endpoint listens (the last thing the start opens)
        internal const string Up = "for i in $(seq 60); do ss -ltn | grep -q :38219 && break; sleep 0.5; done\n";

        internal static (string output, string log) Run(string script)
        {
            var bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../NORRARO.Vridge.Transmission/bin/Debug/net48"));
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            try
            {
                foreach (var file in Directory.GetFiles(bin))
                    File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
                File.WriteAllText(Path.Combine(dir, "job.sh"), script);
                var start = new ProcessStartInfo("timeout", "90 unshare -n sh -c \"ip link set lo up && exec xvfb-run -a sh job.sh 2>&1\"")
                    { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true };
                start.EnvironmentVariables["TMPDIR"] = dir;
                using (var p = Process.Start(start))
                {
                    var output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    var log = Path.Combine(dir, "Logs", "NORRARO.Vridge.Transmission.log");
                    return (output, File.Exists(log) ? File.ReadAllText(log) : "");
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void StandaloneStartListensShowsTheCountersAndStaysUp()
        {
            var (output, log) = Run(Exe + " & P=$!\n" + Up + "sleep 1; ss -lun; ss -ltn; xwininfo -root -tree\nkill -0 $P && echo STILL UP; kill $P\n");

            Assert.Contains("Initializing enet server.", log);
            Assert.Contains("\"VRidge counters\"", output);
            foreach (var port in new[] { 18481, 18482 })
                Assert.Matches(@"UNCONN.*:" + port + @"\s", output);
            foreach (var port in new[] { 38219, 38223, 38224, 38225, 38226 })
                Assert.Matches(@"LISTEN.*:" + port + @"\s", output);
            Assert.Contains("STILL UP", output);
        }

        [Fact]
        public void ControlledStartEndsWhenItsParentEnds()
        {
            // The subshell is the parent; the server outlives it only until it notices.
            var (_, log) = Run("(" + Exe + " controlled & echo $! > pid\n" + Up + "sleep 1)\nP=$(cat pid)\n" +
                "for i in $(seq 100); do kill -0 $P 2>/dev/null || break; sleep 0.2; done; kill -9 $P\n");

            Assert.Contains("Started by: ", log);
            Assert.Contains("exited. Shutting down.", log);
            Assert.Contains("Exiting with: -301", log);
        }

        [Fact]
        public void ClosingTheConsoleEndsTheServerThroughCleanup()
        {
            var (output, log) = Run(Exe + " & P=$!\n" + Up + "kill -HUP $P; wait $P; echo rc=$?\n");

            Assert.Contains("Console closing.", log);
            Assert.Contains("Exiting with: -301", log);
            Assert.Contains("rc=" + (-301 & 0xFF), output);
        }

        /// <summary>
        /// Router.HandleSettingsChange writes no log line of its own, so Mono's method trace shows
        /// what it was handed. With no stream running there is no encoder, so a video re-init
        /// trigger (FPS) re-creates none; system sound capture (WASAPI) exists on Windows only.
        /// </summary>
        [Fact]
        public void EditingTheSettingsFileReachesTheRouter()
        {
            const string router = "M:NORRARO.Vridge.Transmission.IO.Router:";
            var (output, _) = Run(
                "mono --trace=" + router + "HandleSettingsChange," + router + "SwitchAudioStreaming," + router + "UseEncoder NORRARO.Vridge.Transmission.exe & P=$!\n" + Up +
                "edit() { sed \"s/$1/$2/\" Config/vridge.cfg > c.tmp; cat c.tmp > Config/vridge.cfg; sleep 2; }\n" +
                "edit '\"IsAudioStreamingEnabled\": true' '\"IsAudioStreamingEnabled\": false'\n" +
                "edit '\"IsAudioStreamingEnabled\": false' '\"IsAudioStreamingEnabled\": true'\n" +
                "edit '\"FPS\": 60' '\"FPS\": 30'\n" +
                "kill -0 $P && echo STILL UP; kill $P\n");

            var audio = Regex.Matches(output, @"ENTER: \S*SwitchAudioStreaming \(bool\)\(this:.*, ([01])\)").Cast<Match>().Select(m => m.Groups[1].Value).ToList();
            Assert.True(audio.IndexOf("0") >= 0 && audio.LastIndexOf("1") > audio.IndexOf("0"), string.Join(",", audio));
            Assert.True(Regex.Matches(output, @"ENTER: \S*HandleSettingsChange").Count >= 3);
            Assert.DoesNotContain("Router:UseEncoder", output);
            Assert.Contains("STILL UP", output);
        }
    }
}

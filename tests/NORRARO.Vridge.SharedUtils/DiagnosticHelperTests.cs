/*
 * Checks how DiagnosticHelper.HandleException handles each severity. For a warning, the test swaps
 * the telemetry channel for an in-memory list. It then checks that one exception report with
 * Severity "Warning" was sent and that the NLog files hold the message. Fatal severities end the
 * process, so RunChild compiles ChildSource with mcs and runs it under mono in a temporary folder.
 * The exit code and printed lines show what was reported and whether a message box appeared.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Diagnostic.Exceptionless;
using Xunit;

namespace NORRARO.Tests._010
{
    [Collection("VridgeSettings")]
    public class DiagnosticHelperTests
    {
        /// <summary>Keeps what the telemetry client sends instead of sending it.</summary>
        class KeptTelemetry : ITelemetryChannel
        {
            /// <summary>
            /// Send can be called from the client's own threads, so adds are locked on the list
            /// itself.
            /// </summary>
            public readonly List<ITelemetry> Sent = new List<ITelemetry>();
            public bool? DeveloperMode { get; set; }
            public string EndpointAddress { get; set; }
            public void Send(ITelemetry item) { lock (Sent) Sent.Add(item); }
            public void Flush() { }
            public void Dispose() { }
        }

        [Fact]
        public void WarningIsLoggedAndReportedAndTheProgramGoesOn()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            var old = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;
            // Init runs in an empty temporary folder so its working-directory files go there. The
            // old directory is put back even if Init throws.
            try { StartupCommon.Init(AppType.Vridge); }
            finally { Environment.CurrentDirectory = old; }
            var kept = new KeptTelemetry();
            // The channel is swapped after Init, so it replaces whatever channel Init configured.
            // From here on, reports collect in kept.Sent instead of being sent.
            DiagnosticHelper.Insights.Telemetry.TelemetryConfiguration.TelemetryChannel = kept;
            var message = "warning " + Guid.NewGuid();

            DiagnosticHelper.HandleException(new InvalidOperationException(message), ProblemSeverity.Warning);

            // Assert.Single fails on zero or several items, so the warning must produce exactly
            // one report, and it must be an ExceptionTelemetry.
            var report = Assert.IsType<ExceptionTelemetry>(Assert.Single(kept.Sent));
            Assert.Equal("Warning", report.Properties["Severity"]);
            // NLog may buffer writes, so the log is flushed before the files are searched. The log
            // folder is resolved from the test binaries' directory, not from the temporary working
            // directory.
            NLog.LogManager.Flush();
            Assert.Contains(Directory.GetFiles(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs")), f => ReadShared(f).Contains("Unexpected (Warning): \n" + typeof(InvalidOperationException).FullName + ": " + message));
        }

        [Fact]
        public void FatalShowsTheBoxThenExitsWithTheHResultAndFatalSilentExitsWithoutTheBox()
        {
            // The COMException thrown in the child carries 77 as its HResult, so an exit code of
            // 77 shows the process ended with that HResult. Nothing printed "box", so no form was
            // opened. The severity property still reads "Fatal".
            var (code, output) = RunChild("FatalSilent");
            Assert.Equal(77, code);
            Assert.Contains("reported Fatal", output);
            Assert.Contains("Unexpected (FatalSilent)", output);
            Assert.DoesNotContain("box", output);

            (code, output) = RunChild("Fatal");
            Assert.Equal(77, code);
            Assert.Contains("box Fatal error", output);
        }

        /// <summary>
        /// Opening with ReadWrite and Delete sharing lets the test read a log file that NLog still
        /// holds open for writing.
        /// </summary>
        static string ReadShared(string path)
        {
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return new StreamReader(s).ReadToEnd();
        }

        /// <summary>
        /// Environment.Exit would end the test process, so the exits run in a child mono process
        /// (under Xvfb for the box), which prints what is reported and closes a box it sees.
        /// </summary>
        const string ChildSource = @"
using System; using System.Linq; using System.Threading; using System.Windows.Forms;
using Microsoft.ApplicationInsights.Channel; using Microsoft.ApplicationInsights.DataContracts;
using NORRARO.Vridge.SharedUtils; using NORRARO.Vridge.SharedUtils.Diagnostic.Exceptionless;
class Child : ITelemetryChannel {
  public bool? DeveloperMode { get; set; } public string EndpointAddress { get; set; }
  public void Send(ITelemetry t) { if (t is ExceptionTelemetry e) Console.WriteLine(""reported "" + e.Properties[""Severity""]); }
  public void Flush() { } public void Dispose() { }
  static void Main(string[] a) {
    StartupCommon.Init(AppType.Vridge);
    DiagnosticHelper.Insights.Telemetry.TelemetryConfiguration.TelemetryChannel = new Child();
    new Thread(() => { for (;;) { Thread.Sleep(100);
      foreach (var f in Application.OpenForms.Cast<Form>().ToList()) { Console.WriteLine(""box "" + f.Text); f.BeginInvoke(new Action(f.Close)); } } }) { IsBackground = true }.Start();
    DiagnosticHelper.HandleException(new System.Runtime.InteropServices.COMException(""boom"", 77), (ProblemSeverity)Enum.Parse(typeof(ProblemSeverity), a[0]));
  }
}";

        /// <summary>
        /// The two referenced DLLs are passed as quoted -r: paths from the test's bin directory.
        /// Run sets MONO_PATH so that the compiled child.exe finds them when it loads.
        /// </summary>
        static (int, string) RunChild(string severity)
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "child.cs"), ChildSource);
            var refs = string.Join(" ", new[] { "NORRARO.Vridge.SharedUtils.dll", "Microsoft.ApplicationInsights.dll" }.Select(r => $"-r:\"{Path.Combine(bin, r)}\""));
            Run(dir, "mcs", $"-r:System.Windows.Forms.dll {refs} child.cs");
            // A box nobody closes would hang the run: timeout ends the child instead (code 124).
            return Run(dir, "timeout", (severity == "Fatal" ? "60 xvfb-run -a mono child.exe " : "60 mono child.exe ") + severity);
        }

        /// <summary>
        /// Both output streams are redirected. Stderr is drained asynchronously while stdout is
        /// read to the end, so a full stderr pipe cannot block the child while the test waits on
        /// stdout.
        /// </summary>
        static (int, string) Run(string dir, string file, string args)
        {
            var start = new ProcessStartInfo(file, args) { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            start.EnvironmentVariables["MONO_PATH"] = AppDomain.CurrentDomain.BaseDirectory;
            using (var p = Process.Start(start))
            {
                var err = p.StandardError.ReadToEndAsync();
                var output = p.StandardOutput.ReadToEnd();
                // The exit code is read only after WaitForExit. The returned text is stdout
                // followed by stderr.
                p.WaitForExit();
                return (p.ExitCode, output + err.Result);
            }
        }
    }
}

/*
 * Starts the built NORRARO.Qualalin.View.exe under mono and checks, from the "Capture source not
 * ready yet" lines it prints, how it keeps asking a server and how it survives that server going
 * away. Both tests find the build output by walking up from the test binary folder to the one
 * holding NORRARO.slnx. The first runs the view under xvfb-run in an empty temp folder and reads
 * its stdout on the event thread into a locked log. The second hands a shell script to
 * ServerRunTests.Run, which starts the server and the view, stops and restarts the server, and
 * prints markers that the test then looks for.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using NORRARO.Tests._013;
using Xunit;

public class ViewStartTests
{
    [Fact]
    public void ViewAsksForTextureSpecsEveryTwoSecondsWhileNoSourceRuns()
    {
        // The streaming server's window output, while no capture source runs.
        _ = ApiServerHost.Server;

        var root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "NORRARO.slnx"))) root = Path.GetDirectoryName(root);
        // Gives the view a working folder of its own, named by a fresh GUID for each run.
        var dir = Path.Combine(Path.GetTempPath(), "view-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var log = new StringBuilder();
        var view = new Process
        {
            // The README's start under Xvfb; the shell prints its id before becoming the view, to stop it by.
            StartInfo = new ProcessStartInfo("xvfb-run", "-a sh -c 'echo $$; exec mono \"$0\"' " + Path.Combine(root, "NORRARO.Qualalin.View/bin/Debug/net48/NORRARO.Qualalin.View.exe"))
            {
                WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true
            }
        };
        var viewId = 0;
        // The first line on stdout is the shell's $$, which the exec'd mono keeps as its process
        // id. Until a line parses as an int, viewId stays 0 and each line is tried. The handler
        // runs on another thread, so both viewId and log are touched only under the lock.
        view.OutputDataReceived += (s, e) => { lock (log) { if (viewId == 0) int.TryParse(e.Data, out viewId); log.AppendLine(e.Data); } };
        view.Start();
        view.BeginOutputReadLine();
        try
        {
            // Polls every 100 ms for up to 30 s, and stops early once three answers are logged or
            // the view has exited.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (Answered().Count < 3 && DateTime.UtcNow < deadline && !view.HasExited) Thread.Sleep(100);

            // The view logs each "not ready" answer, stamped HH:mm:ss.fff.
            List<DateTime> Answered()
            {
                lock (log)
                    return log.ToString().Split('\n').Where(l => l.Contains("Capture source not ready yet"))
                        .Select(l => DateTime.ParseExact(l.Substring(0, 12), "HH:mm:ss.fff", CultureInfo.InvariantCulture)).ToList();
            }
            var answered = Answered();
            Assert.True(answered.Count >= 3, "the view was answered " + answered.Count + " times\n" + log);
            // Uses the gap between the second and third answers. For example, stamps 10:00:03.050
            // and 10:00:05.010 give 1.96 s, which is inside 1.8 to 3.
            Assert.InRange((answered[2] - answered[1]).TotalSeconds, 1.8, 3);
        }
        finally
        {
            // The Process object is xvfb-run, so the view is stopped through the pid the shell
            // printed. This happens only if that pid was read and the process has not exited.
            lock (log) if (viewId != 0 && !view.HasExited) Process.GetProcessById(viewId).Kill();
            view.WaitForExit(10000);
        }
    }

    [Fact]
    public void ViewOutlivesAServerStopAndIsAnsweredOnceTheServerIsBack()
    {
        // The README's starts, in a loopback namespace of their own: the server, the view beside it,
        // the server stopped for a few keep-alive periods and started again.
        var root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "NORRARO.slnx"))) root = Path.GetDirectoryName(root);
        var view = Path.Combine(root, "NORRARO.Qualalin.View/bin/Debug/net48/NORRARO.Qualalin.View.exe");
        // The loop waits up to 60 × 0.5 s for view.log's count of "not ready" lines to exceed $N,
        // the count taken before the wait.
        const string AnsweredMore = "for i in $(seq 60); do [ $(grep -c 'not ready' view.log) -gt $N ] && break; sleep 0.5; done\n";
        // Script order: start the server and wait for it to be up, start the view with N=0, and
        // wait for a first answer. Then kill the server, wait 4 s, record N, restart the server
        // and wait for a higher count. It echoes ANSWERED AGAIN only if the count rose, and VIEW
        // UP if the view process still exists.
        var (output, _) = ServerRunTests.Run(
            ServerRunTests.Exe + " & P=$!\n" + ServerRunTests.Up + "mono \"" + view + "\" > view.log 2>&1 & V=$!\nN=0\n" + AnsweredMore +
            "kill $P; wait $P; sleep 4; N=$(grep -c 'not ready' view.log)\n" + ServerRunTests.Exe + " & P=$!\n" + ServerRunTests.Up + AnsweredMore +
            "[ $(grep -c 'not ready' view.log) -gt $N ] && echo ANSWERED AGAIN; kill -0 $V && echo VIEW UP; echo VIEW LOG; cat view.log; kill $V $P\n");

        Assert.Contains("ANSWERED AGAIN", output);
        Assert.Contains("VIEW UP", output);
        // Only the text after the "VIEW LOG" marker, the dump of view.log, is searched. If the
        // marker is missing, IndexOf gives -1 and Substring throws.
        Assert.DoesNotContain("Exception", output.Substring(output.IndexOf("VIEW LOG")));
    }
}

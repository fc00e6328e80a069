using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using NORRARO.Vridge.API.ClientInternal.Messages.WindowOutput.Responses;
using NORRARO.Vridge.API.Server.Services.Interfaces.RPC;
using Xunit;

public class ViewStartTests
{
    [Fact]
    public void ViewAsksForTextureSpecsEveryTwoSecondsWhileNoSourceRuns()
    {
        var output = new NoCaptureSource();
        ApiServerHost.Router.WindowOutput = output;
        _ = ApiServerHost.Server;

        var root = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "NORRARO.slnx"))) root = Path.GetDirectoryName(root);
        var dir = Path.Combine(Path.GetTempPath(), "view-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        var log = new StringBuilder();
        var view = new Process
        {
            // The README's start under Xvfb; the shell prints its id before becoming the view, to stop it by.
            StartInfo = new ProcessStartInfo("xvfb-run", "-a sh -c 'echo $$; exec mono \"$0\"' " + Path.Combine(root, "003_NORRAROQualalin/bin/Debug/net48/NORRARO.Qualalin.View.exe"))
            {
                WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true
            }
        };
        var viewId = 0;
        view.OutputDataReceived += (s, e) => { lock (log) { if (viewId == 0) int.TryParse(e.Data, out viewId); log.AppendLine(e.Data); } };
        view.Start();
        view.BeginOutputReadLine();
        try
        {
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (output.Asked.Count < 3 && DateTime.UtcNow < deadline && !view.HasExited) Thread.Sleep(100);

            Assert.True(output.Asked.Count >= 3, "the view asked for the texture specs " + output.Asked.Count + " times\n" + log);
            Assert.InRange((output.Asked[2] - output.Asked[1]).TotalSeconds, 1.8, 3);
            lock (log) Assert.Contains("Capture source not ready yet", log.ToString());
        }
        finally
        {
            lock (log) if (viewId != 0 && !view.HasExited) Process.GetProcessById(viewId).Kill();
            view.WaitForExit(10000);
            ApiServerHost.Router.WindowOutput = null;
        }
    }

    // The server's window output while no capture source runs (013 WindowOutput with no CaptureSource).
    private class NoCaptureSource : IWindowOutput
    {
        public readonly List<DateTime> Asked = new List<DateTime>();

        public WindowOutputResponse RequestNewFrame(IntPtr handle) => new WindowOutputResponse(false);

        public WindowOutputResponse TextureSpecs
        {
            get
            {
                lock (Asked) Asked.Add(DateTime.UtcNow);
                return new WindowOutputResponse(WindowOutputResponseCode.TextureSpecsNotAvailableYet);
            }
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace NORRARO.Tests._013
{
    public class StartTests
    {
        /// <summary>
        /// The streaming server checks the strong-name signature of NORRARO.Shared.Config before
        /// anything else runs (through the native stand-in, Mono's sn): a copy whose bytes were
        /// changed after signing makes it exit with -1564.
        /// </summary>
        [Fact]
        public void AChangedConfigAssemblyStopsTheServerAtStart()
        {
            var bin = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../NORRARO.Vridge.Transmission/bin/Debug/net48"));
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            try
            {
                foreach (var file in Directory.GetFiles(bin))
                    File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
                var config = Path.Combine(dir, "NORRARO.Shared.Config.dll");
                var bytes = File.ReadAllBytes(config);
                bytes[bytes.Length / 2] ^= 0xFF;
                File.WriteAllBytes(config, bytes);

                var start = new ProcessStartInfo("timeout", "60 mono NORRARO.Vridge.Transmission.exe")
                    { WorkingDirectory = dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                using (var p = Process.Start(start))
                {
                    p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    Assert.Equal(-1564 & 0xFF, p.ExitCode);
                }
            }
            finally
            {
                Directory.Delete(dir, true);
            }
        }
    }
}

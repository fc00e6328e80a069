/*
 * Checks that two quits add their frame counts into Config/counters.json under a fresh temporary
 * working directory. The first quit is counted as a short session and the second as a long one.
 * The working directory is put back afterwards.
 */
using System;
using System.IO;
using NORRARO.Vridge.SharedUtils.AppRating;
using Xunit;

namespace NORRARO.Tests._010
{
    /// <summary>
    /// xUnit never runs tests of one collection in parallel, so this test cannot change the
    /// process-wide working directory while another settings test uses it.
    /// </summary>
    [Collection("VridgeSettings")]
    public class AppRatingTests
    {
        [Fact]
        public void OnVridgeQuitAddsUpFramesAndLongSessionsInCountersFile()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(dir, "Config"));
            var old = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;
            try
            {
                AppRatingHelper.OnVridgeQuit(100);
                // The threshold plus one is over the limit. So tfc should read 100 + threshold +
                // 1, and lsc should be 1, which also shows that 100 frames counts as short.
                AppRatingHelper.OnVridgeQuit(AppRatingHelper.LongerSessionThreshold + 1);
                var text = File.ReadAllText(Path.Combine("Config", "counters.json"));
                Assert.Contains("\"tfc\":" + (101 + AppRatingHelper.LongerSessionThreshold), text);
                Assert.Contains("\"lsc\":1", text);
            }
            finally { Environment.CurrentDirectory = old; }
        }
    }
}

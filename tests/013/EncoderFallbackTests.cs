using System;
using System.IO;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using NORRARO.Vridge.Transmission.IO.Processing.Encoders;
using Xunit;

namespace NORRARO.Tests._013
{
    [Collection("VridgeSettings")]
    public class EncoderFallbackTests
    {
        /// <summary>The program's start (diagnostics, settings), in a folder of its own.</summary>
        static void StartLikeTheProgram()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(dir, "Config"));
            Environment.CurrentDirectory = dir;
            StartupCommon.Init(AppType.Vridge);
        }

        [Fact]
        public void FourNvencCrashesWithin30sBanItAndH264FallsBackToLegacyNvenc()
        {
            var old = Environment.CurrentDirectory;
            try
            {
                StartLikeTheProgram();
                var handler = new EncoderCompatibilityHandler();
                var cfg = VridgeSettings.Snapshot();
                cfg.Codec = EncoderCodec.H264;
                cfg.PrefEncoder = EncoderType.NVENC;

                for (int i = 0; i < 3; i++) handler.LogCrash(EncoderType.NVENC, new Exception("crash"));
                Assert.False(handler.IsBanned(EncoderType.NVENC));
                Assert.True(handler.FixEncoderSettings(cfg));
                Assert.Equal(EncoderType.NVENC, cfg.PrefEncoder);

                handler.LogCrash(EncoderType.NVENC, new Exception("crash"));
                Assert.True(handler.IsBanned(EncoderType.NVENC));
                Assert.True(handler.FixEncoderSettings(cfg));
                Assert.Equal(EncoderType.LegacyNVENC, cfg.PrefEncoder);

                // H.265 has no ladder: a banned encoder cannot be fixed.
                cfg.Codec = EncoderCodec.HEVC;
                cfg.PrefEncoder = EncoderType.NVENC;
                Assert.False(handler.FixEncoderSettings(cfg));
            }
            finally { Environment.CurrentDirectory = old; }
        }
    }
}

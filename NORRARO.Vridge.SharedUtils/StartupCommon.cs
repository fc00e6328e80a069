/*
 * Runs application startup in order: diagnostics, startup insight, logger configuration and a
 * start log line, seeding HardwareInfo's encoder list, then loading settings.
 */
using System;
using CommandLine;
using NORRARO.Vridge.SharedUtils.Diagnostic.Exceptionless;
using NORRARO.Vridge.SharedUtils.Settings;

namespace NORRARO.Vridge.SharedUtils {
  public static class StartupCommon {
    public static void Init(AppType appType = AppType.Vridge, bool logVerbose = false) {
      DiagnosticHelper.Init();

      DiagnosticHelper.Insights.OnStartup(appType);

      SharedLogger.Configure(logVerbose, true);
      SharedLogger.Info($"Started: {appType} version {Version.VersionString} at {DateTime.Now} (UTC: {DateTime.UtcNow})");

      // Seeds the list before settings load, since HardwareInfo's MFT checks need it.
      HardwareInfo.SeedMFTList(MFUtils.GetAvailableH264MFTs(false));

      VridgeSettings.InitAndLoad(appType);
    }
  }
}

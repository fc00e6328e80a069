/*
 * Wraps Steamworks login, DLC ownership tracking, auth tickets and store links behind a single
 * shared instance. Login tries the full app ID and then the demo ID, as allowed by the requested
 * LoginType. On success PostLoginInit fills DlcUnlocked and subscribes to DLC-install events,
 * which update the dictionary and raise DLCUnlockedEvent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Steamworks;

namespace NORRARO.Vridge.SharedUtils
{
  public class SteamHelper
  {

    public static readonly uint VridgeFullAppId = 0;
    public static readonly uint VridgeDemoAppId = 0;

    public static SteamHelper Instance { get; } = new SteamHelper();

    public bool HasVridgeFull { get; private set; }

    /// <summary>
    /// Keyed by DlcType, whose numeric values are used as Steam app IDs.
    /// </summary>
    public Dictionary<DlcType, bool> DlcUnlocked = new Dictionary<DlcType, bool>();

    private SteamHelper() { }

    public bool Login(LoginType loginType = LoginType.Any) {
      SharedLogger.Debug("Starting Steam login");

      // With LoginType.Any both IDs are tried in order; Demo skips the full ID, and Full skips the
      // demo ID.
      if (loginType != LoginType.Demo && TryLoginWithId(VridgeFullAppId)) {
        HasVridgeFull = true;
        SharedLogger.Info("Initialized Vridge full version");
      }
      else if (loginType != LoginType.Full && TryLoginWithId(VridgeDemoAppId)) {
        SharedLogger.Info("Initialized Vridge demo version");
      }
      else {
        return false;
      }

      PostLoginInit();

      return true;
    }

    private bool TryLoginWithId(uint appId) {
      try {
        // SteamClient.Init signals failure by throwing, which becomes a false result.
        SteamClient.Init(appId, true);
        return true;
      }
      catch (Exception e) {
        SharedLogger.Debug(e.Message);
        return false;
      }
    }

    private void PostLoginInit() {
      UpdateDlcStatus();
      RegisterEvents();
      foreach (var d in DlcUnlocked) {
        SharedLogger.Debug($"Dlc {d.Key} is owned: {d.Value}");
      }
    }

    // needed so we can get OnDlcInstalled event for some reason
    private void RegisterEvents() {
      // GetMethod returns null if the method is absent, so Invoke would then throw out of Login.
      typeof(SteamApps).GetMethod("InstallEvents", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)
                       .Invoke(null, null);

      SteamApps.OnDlcInstalled += SteamAppsOnOnDlcInstalled;
    }

    private void UpdateDlcStatus() {
      foreach (var dlcType in (DlcType[])Enum.GetValues(typeof(DlcType))) {
        if (dlcType == DlcType.Unknown) continue;

        if (!DlcUnlocked.ContainsKey(dlcType)) {
          DlcUnlocked.Add(dlcType, false);
        }
        // Queries each enum value except Unknown by casting it to an app ID.
        DlcUnlocked[dlcType] = SteamApps.IsDlcInstalled((int)dlcType);
      }
    }

    private void SteamAppsOnOnDlcInstalled(AppId appId) {
      // Any app ID is cast to DlcType, so an ID outside the enum still gets a dictionary entry.
      var dlc = (DlcType)appId.Value;
      SharedLogger.Debug("Dlc installed " + dlc);
      DlcUnlocked[dlc] = true;
      // The dictionary is updated before subscribers are notified, so handlers see the new state.
      DLCUnlockedEvent?.Invoke(this, dlc);
    }

    public event EventHandler<DlcType> DLCUnlockedEvent;

    public async Task<byte[]> GetAuthTicket() {
      // The ticket is requested for the "CyvovexSteamApi" identity with a 10 second timeout.
      var ticket = await SteamUser.GetAuthTicketForWebApiAsync("CyvovexSteamApi", 10d);
      return ticket.Data;
    }

    public void Logout() {
      // Shuts down only when a session is valid, so calling this without a login does nothing.
      if (SteamClient.IsValid) {
        SteamClient.Shutdown();
      }
    }

    public void OpenStoreOnProduct(DlcType type) => OpenStoreOnProduct((uint)type);

    public void OpenStoreOnProduct(uint type) => Process.Start("steam://store/" + type);

  }
}

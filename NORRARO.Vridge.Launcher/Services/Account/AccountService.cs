/*
 * What the launcher knows of its user. The licence is the signed service container that
 * RallaTixClient.GetLicense returns: it counts only when CryptoMessage verifies it with the built-in
 * key, it names this machine and it does not need revalidation yet (the checks of 013's DRM, which
 * reads the same container back from Config/service.bin, where the launcher keeps it). Without one,
 * PremiumData is all false and zero. The web API is reached through API (012's APIClient).
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NORRARO.Shared.Config.Vridge;
using NORRARO.Vridge.Launcher.Services.Config;
using NORRARO.Vridge.Launcher.Utilities;
using NORRARO.Vridge.SharedUtils;
using NORRARO.WebAPI.Proxy;
using RallaTix.Lib.Client;
using RallaTix.Lib.Client.Crypto;
using RallaTix.Lib.Client.Model;
using RallaTix.Lib.Client.Model.Auth;

namespace NORRARO.Vridge.Launcher.Services.Account
{
    /// <summary>The licence as the launcher shows it, read from a verified service container.</summary>
    public class PremiumData
    {
        public bool VridgeUnlimited { get; }
        public int VridgeTrialLengthMs { get; }
        public int VridgeTrialLengthGuestMs { get; }
        /// <summary>As 013's DRM.CanUseGamewarp: an unlimited Gamewarp service.</summary>
        public bool GameWarpUnlocked { get; }

        public PremiumData(ServiceContainerDTO container)
        {
            List<ServiceInfo> services = container?.UserServices ?? new List<ServiceInfo>();
            ServiceInfo vridge = services.FirstOrDefault(s => s.Type == (int)PremiumServiceType.VRidge);
            VridgeUnlimited = services.Any(s => (s.Type == (int)PremiumServiceType.VRidge || s.Type == (int)PremiumServiceType.VRidgeSteam) && s.IsUnlimited);
            VridgeTrialLengthMs = (vridge?.TrialLengthMin ?? 0) * 60000;
            VridgeTrialLengthGuestMs = (vridge?.TrialLengthGuestMin ?? 0) * 60000;
            GameWarpUnlocked = services.Any(s => s.Type == (int)PremiumServiceType.GameWarp && s.IsUnlimited);
        }
    }

    public static class AccountService
    {
        const string ServiceFilePath = "Config/service.bin";

        public static PremiumData PremiumData { get; private set; } = new PremiumData(null);

        public static event EventHandler<PremiumData> PremiumDataUpdated;

        public static APIClient API => APIClientHelper.Instance.Client;

        /// <summary>
        /// At start: the container kept in Config/service.bin, else the one the licence server gives
        /// for this Steam user's ticket. PremiumDataUpdated fires either way.
        /// </summary>
        public static async Task RefreshPremiumData()
        {
            ServiceContainerDTO container = ReadServiceFile();
            if (container == null && SteamHelper.Instance.Login())
            {
                try
                {
                    byte[] ticket = await SteamHelper.Instance.GetAuthTicket();
                    uint appId = SteamHelper.Instance.HasVridgeFull ? SteamHelper.VridgeFullAppId : SteamHelper.VridgeDemoAppId;
                    container = await RequestLicense(new AuthData(HardwareInfo.GenerateMachineID(), new SteamAuthTicketAuthMethod { AppId = (int)appId, TicketHex = BitConverter.ToString(ticket).Replace("-", "") }));
                }
                catch (Exception e)
                {
                    Logger.Warn("No licence for the Steam user: " + e.Message);
                }
            }
            SetPremiumData(container);
        }

        /// <summary>Opens the link in the default browser; no caller asks for more.</summary>
        public static void LaunchBrowser(string url, bool authorized = false)
        {
            Logger.Info("Opening " + url);
            // Mono opens no URL by shell execute: there the desktop's opener takes it.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                Process.Start("xdg-open", "\"" + url + "\"");
            else
                Process.Start(url);
        }

        /// <summary>The verified container the licence server grants, kept for 013; null if it grants none.</summary>
        static async Task<ServiceContainerDTO> RequestLicense(AuthData auth)
        {
            LicenseResponse response = await new RallaTixClient("NORRARO.Vridge.Launcher").GetLicense(auth);
            if (response?.Status != LicenseResult.Ok)
                throw new RallaTixException(response?.Status.ToString() ?? "REQ_ERR_NO_CONTENT");
            ServiceContainerDTO container = Verified(response.SignedLicenseContainer);
            if (container != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ServiceFilePath));
                File.WriteAllBytes(ServiceFilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(response.SignedLicenseContainer)), Consts.Entropy, DataProtectionScope.LocalMachine));
            }
            return container;
        }

        static ServiceContainerDTO ReadServiceFile()
        {
            if (!File.Exists(ServiceFilePath))
                return null;
            try
            {
                byte[] data = ProtectedData.Unprotect(File.ReadAllBytes(ServiceFilePath), Consts.Entropy, DataProtectionScope.LocalMachine);
                return Verified(JsonConvert.DeserializeObject<CryptoMessage>(Encoding.UTF8.GetString(data)));
            }
            catch (Exception e)
            {
                Logger.Warn("Service data file not read: " + e.Message);
                return null;
            }
        }

        /// <summary>Extract throws unless the built-in key signed it; another machine's or an expired container is none.</summary>
        static ServiceContainerDTO Verified(CryptoMessage message)
        {
            if (!CryptoHelper.IsInitDone)
                CryptoHelper.InitPublic();
            ServiceContainerDTO container = message.Extract<ServiceContainerDTO>();
            return container.MachineId == HardwareInfo.GenerateMachineID() && container.NeedsRevalidationAtUTC >= DateTime.UtcNow ? container : null;
        }

        static void SetPremiumData(ServiceContainerDTO container)
        {
            PremiumData = new PremiumData(container);
            PremiumDataUpdated?.Invoke(null, PremiumData);
        }
    }
}

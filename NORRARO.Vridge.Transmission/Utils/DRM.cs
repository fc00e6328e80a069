/*
 * Decides whether licensed services may be used, based on a locally stored service descriptor. The
 * file is decrypted with machine-scope data protection, parsed as a signed message, checked for
 * signature, machine id and revalidation time, and only then cached in premiumData. Both checks
 * load the cache lazily and return false while nothing valid is cached, so a missing or rejected
 * file is read again on every call.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using RallaTix.Lib.Client;
using RallaTix.Lib.Client.Crypto;
using RallaTix.Lib.Client.Model;
using NORRARO.Shared.Config.Vridge;
using NORRARO.Vridge.SharedUtils;

namespace NORRARO.Vridge.Transmission.Utils
{
    class DRM
    {
        /// <summary>
        /// Relative path; Path.Combine with one argument returns it unchanged.
        /// </summary>
        static string serviceDescriptorPath = Path.Combine("Config/service.bin");
        static ServiceContainerDTO premiumData;

        /// <summary>
        /// Checks if desired service can be used as per Gamewarp descriptor.
        /// </summary>
        /// <returns>serviceCanBeUsed</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool CanUseGamewarp()
        {
            if (null == premiumData)
            {
                ReadPremiumData();

                if (null == premiumData)
                    return false;
            }

            // Only an unlimited service of this type counts; anything else logs the error code and
            // returns false.
            if (premiumData.UserServices.Any(x => x.Type == (int)PremiumServiceType.GameWarp && x.IsUnlimited))
                return true;
            else
            {
                SharedLogger.Error("Gamewarp error: 823745");
                return false;
            }
        }

        /// <summary>
        /// Checks if the SteamVR license service is active and the Steam login succeeds.
        /// </summary>
        /// <returns>serviceCanBeUsed</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool HasSteamVridgeLicense()
        {
            if (null == premiumData)
            {
                ReadPremiumData();

                if (null == premiumData)
                    return false;
            }

            // Needs both an unlimited service entry and a successful login; because &&
            // short-circuits, the login is tried only when the entry exists.
            return premiumData.UserServices.Any(x => x.Type == (int)PremiumServiceType.VRidgeSteam && x.IsUnlimited)
                            && SteamHelper.Instance.Login(LoginType.Full);
        }

        internal static void ReadPremiumData()
        {

            if (!File.Exists(serviceDescriptorPath))
            {
                SharedLogger.Info("No service data file found.");
                return;
            }

            if (!CryptoHelper.IsInitDone)
                CryptoHelper.InitPublic();

            var protectedData = File.ReadAllBytes(serviceDescriptorPath);
            // LocalMachine-scope unprotection succeeds only on the machine that protected the
            // data, and it throws for other machines or corrupted data; the same entropy must be
            // supplied.
            byte[] eData = ProtectedData.Unprotect(
                protectedData,
                Consts.Entropy,
                DataProtectionScope.LocalMachine);
            var msgData = System.Text.Encoding.UTF8.GetString(eData);
            CryptoMessage message = JsonConvert.DeserializeObject<CryptoMessage>(msgData);

            if (!message.IsValid)
            {
                // The file is deleted before the throw, so later reads find no file and just
                // return.
                File.Delete(serviceDescriptorPath);
                throw new SecurityException("Signature not valid.");
            }

            var validPremiumData = message.Extract<ServiceContainerDTO>();

            // Mismatch or expiry leaves premiumData null without deleting the file, so callers get
            // false.
            if (validPremiumData.MachineId != HardwareInfo.GenerateMachineID())
            {
                SharedLogger.Error("Machine ID mismatch for service file");
                return;
            }

            if (validPremiumData.NeedsRevalidationAtUTC < DateTime.UtcNow)
            {
                SharedLogger.Warn("Service data expired. Login required.");
                return;
            }

            premiumData = validPremiumData;
        }
        
    }
}

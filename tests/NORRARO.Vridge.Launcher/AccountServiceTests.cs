/*
 * Exercises the launcher's account, config, promo, update-feed and link services without a UI. A
 * static WebApiServer sets NORRARO_API_URL to its own BaseUrl. Tests program its Promo and Updates
 * answers and read back the requests it Received. Config files are read and written relative to
 * the working directory, and each test that writes one deletes it again.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NORRARO.Shared.Config.Updater;
using NORRARO.Shared.Config.Vridge;
using NORRARO.Vridge.Launcher.Enums;
using NORRARO.Vridge.Launcher.Services;
using NORRARO.Vridge.Launcher.Services.Account;
using NORRARO.Vridge.Launcher.Services.Config;
using NORRARO.Vridge.Launcher.Utilities;
using NORRARO.Vridge.Launcher.ViewModels.Integrations;
using NORRARO.Vridge.SharedUtils;
using NORRARO.WebAPI.Contracts.DTO.Responses.Premium;
using NORRARO.WebAPI.Contracts.DTO.Responses.Updater;
using NORRARO.WebAPI.Proxy.Exceptions;
using RallaTix.Lib.Client.Crypto;
using PremiumServiceType = RallaTix.Lib.Client.Model.PremiumServiceType;
using ServiceContainerDTO = RallaTix.Lib.Client.Model.ServiceContainerDTO;
using ServiceInfo = RallaTix.Lib.Client.Model.ServiceInfo;
using Stubs.WebApi;
using Xunit;

namespace NORRARO.Tests._001
{
    // The launcher's services under Mono, with the licence and web-API stand-ins on 127.0.0.1.
    public class AccountServiceTests
    {
        // The launcher keeps one web API client (APIClientHelper.Client): one stand-in serves it.
        static readonly WebApiServer WebApi = StartWebApi();

        static WebApiServer StartWebApi()
        {
            // The one server instance shared by all tests in the class.
            var server = new WebApiServer();
            // Points NORRARO_API_URL at this server before the field holding it is assigned.
            Environment.SetEnvironmentVariable("NORRARO_API_URL", server.BaseUrl);
            return server;
        }

        static bool WaitUntil(Func<bool> condition)
        {
            // Polls up to 100 times at 50 ms, about five seconds in all, then evaluates once more
            // so the returned value is the final state.
            for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
            return condition();
        }

        [Fact]
        public async Task LicenceAtStartIsNoneWithoutAContainerSignedWithTheBuiltInKey()
        {
            // The folder is created and any stored container removed, so the first refresh starts
            // with no licence on disk.
            Directory.CreateDirectory("Config");
            File.Delete("Config/service.bin");
            // Holds the data from the most recent PremiumDataUpdated event; the second refresh
            // overwrites it.
            PremiumData fired = null;
            CyvovexServices.Instance.PremiumDataUpdated += (s, data) => fired = data;
            // No Steam here: nothing to ask the licence server with at start.
            await AccountService.RefreshPremiumData();
            // The event must carry the very object the service now exposes, not a copy.
            Assert.Same(AccountService.PremiumData, fired);
            // Every licence field is at its "none" value: not unlimited, zero trial lengths, and
            // the other feature locked.
            Assert.Equal((false, 0, 0, false), (fired.VridgeUnlimited, fired.VridgeTrialLengthMs, fired.VridgeTrialLengthGuestMs, fired.GameWarpUnlocked));

            // A container granting Gamewarp to this machine, signed by another key than the built-in one: none.
            CryptoHelper.Init(new[] { new RSACryptoServiceProvider(2048).ToXmlString(true) });
            // The container names this machine's ID and needs revalidation only a day from now, so
            // the machine check and the expiry check both pass and the signature is what decides.
            var granted = new ServiceContainerDTO(HardwareInfo.GenerateMachineID()) { NeedsRevalidationAtUTC = DateTime.UtcNow.AddDays(1) };
            granted.UserServices.Add(new ServiceInfo { Type = (int)PremiumServiceType.GameWarp, IsUnlimited = true });
            var foreign = new CryptoMessage(granted, 0, CryptoMessage.MessageType.PremiumData);
            // Switches CryptoHelper back to the built-in public key before the launcher reads the
            // file.
            CryptoHelper.InitPublic();
            // Stored as the launcher reads it: the message as JSON in UTF-8, protected with
            // Consts.Entropy under the local-machine scope.
            File.WriteAllBytes("Config/service.bin", ProtectedData.Protect(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(foreign)), Consts.Entropy, DataProtectionScope.LocalMachine));
            await AccountService.RefreshPremiumData();
            // fired now holds the second refresh's data.
            Assert.False(fired.GameWarpUnlocked);
            File.Delete("Config/service.bin");
        }

        [Fact]
        public void LauncherConfigIsSavedAndReadBackAndAMissingFileGivesTheDefaults()
        {
            // With the file gone, Load falls back to the defaults checked below.
            File.Delete(ConfigStorageService.ConfigPath);
            var storage = ConfigStorageService.Instance;
            storage.Load();
            // The defaults are the high preset, quality 7 and English.
            Assert.Equal((Preset.PresetOptionHigh, 7, "en"), (storage.CurrentSettings.StreamingPreset, storage.CurrentSettings.Quality, storage.CurrentSettings.SelectedLanguage.Name));

            // As the settings dialog saves: a staged copy, copied back, then saved.
            var staged = new ConfigModel();
            // The copy starts from the current settings, so fields not changed here keep their
            // values through the round trip.
            staged.CopyFrom(storage.CurrentSettings);
            staged.StreamingPreset = Preset.PresetOptionCustom;
            staged.Quality = 9;
            staged.SelectedLanguage = CultureInfo.GetCultureInfo("de");
            staged.IsAdvancedModeActive = true;
            // Copying back into the live object is what Save writes; changing staged alone would
            // save nothing.
            storage.CurrentSettings.CopyFrom(staged);
            storage.Save();

            storage.Load();
            Assert.Equal((Preset.PresetOptionCustom, 9, "de", true), (storage.CurrentSettings.StreamingPreset, storage.CurrentSettings.Quality, storage.CurrentSettings.SelectedLanguage.Name, storage.CurrentSettings.IsAdvancedModeActive));
            // The preset is stored as its enum name with a space after the colon, so the test
            // matches that exact text.
            Assert.Contains("\"StreamingPreset\": \"PresetOptionCustom\"", File.ReadAllText(ConfigStorageService.ConfigPath));
            File.Delete(ConfigStorageService.ConfigPath);
            // Reloads with no file, so the singleton returns to defaults for later tests.
            storage.Load();
        }

        [Fact]
        public void FreePromoIsHeldUntilItsEndAndNoneIsNone()
        {
            // A null promo is queued as an empty FreePromoDTO, so a cleared promo shows up as a
            // null Description.
            var updates = new BlockingCollection<FreePromoDTO>();
            FreePromoService.ActivePromoUpdated += promo => updates.Add(promo ?? new FreePromoDTO());
            // The promo request is expected to carry this language, which the test checks through
            // the lang query.
            ConfigStorageService.Instance.CurrentSettings.SelectedLanguage = CultureInfo.GetCultureInfo("de");
            var end = DateTime.UtcNow.AddDays(1);
            WebApi.Promo = new FreePromoDTO { Description = "Free weekend", DateEnd = end };

            FreePromoService.TriggerPromoCheck();
            // Waits up to five seconds for the first update.
            Assert.True(updates.TryTake(out var held, 5000));
            // DateEnd is compared in UTC, since the value may come back in a different
            // DateTimeKind.
            Assert.Equal(("Free weekend", end), (held.Description, held.DateEnd.Value.ToUniversalTime()));
            Assert.Same(held, FreePromoService.ActivePromo);
            Assert.Equal("de", WebApi.Received.Last().Query["lang"]);

            // An end in the past must produce two updates: the expired promo itself, then the
            // clearing one.
            WebApi.Promo.DateEnd = DateTime.UtcNow.AddMinutes(-1);
            FreePromoService.TriggerPromoCheck();
            Assert.True(updates.TryTake(out var ended, 5000));
            Assert.Equal("Free weekend", ended.Description);
            Assert.True(updates.TryTake(out var cleared, 5000));
            Assert.Null(cleared.Description);
            Assert.Null(FreePromoService.ActivePromo);

            WebApi.Promo = null;
            // Counts requests so far, so the next wait can tell when this check has reached the
            // server.
            int asked = WebApi.Received.Count;
            FreePromoService.TriggerPromoCheck();
            // With no promo the server is still asked; the test first waits for that request to
            // arrive.
            Assert.True(WaitUntil(() => WebApi.Received.Count > asked));
            // After that request, no update may follow within half a second, and nothing stays
            // active.
            Assert.False(updates.TryTake(out _, 500));
            Assert.Null(FreePromoService.ActivePromo);
        }

        [Fact]
        public async Task EachChannelAsksTheUpdateFeedUnderItsUpdaterName()
        {
            // Only the two V2 channels get feeds; the previous-stable channel is left without one
            // to provoke the failure.
            WebApi.Updates[UpdaterConfigModel.StableChannelNameV2] = new UpdateInfoDTO { VersionString = "2.8.0", PatchNotes = "fixes", MobileVersions = { new UpdateMobileVersionDTO { System = UpdaterConfigModel.MobileOS.Android, DownloadLink = "https://apk.example/stable" } } };
            WebApi.Updates[UpdaterConfigModel.BetaChannelNameV2] = new UpdateInfoDTO { VersionString = "2.9.0", PatchNotes = "new" };

            // UpdateChannelViewModel.DownloadUpdateInfo's request; it shows the answer through WPF's
            // Application dispatcher, which Mono lacks.
            Task<UpdateInfoDTO> Feed(UpdateChannel channel) => AccountService.API.Public.GetUpdaterInfo(channel.AsUpdaterString(), "0", "2.0.3.0");
            // The three arguments are the channel's updater string plus two fixed strings that the
            // server here does not check.
            var stable = await Feed(UpdateChannel.ChannelStable);
            // The Android entry's DownloadLink shows that the nested mobile versions survive the
            // round trip.
            Assert.Equal(("2.8.0", "fixes", "https://apk.example/stable"), (stable.VersionString, stable.PatchNotes, stable.MobileVersions.Single(m => m.System == UpdaterConfigModel.MobileOS.Android).DownloadLink));
            Assert.Equal("2.9.0", (await Feed(UpdateChannel.ChannelBeta)).VersionString);
            // No feed for the channel: the view-model logs it and keeps "not available".
            await Assert.ThrowsAsync<APIClientException>(() => Feed(UpdateChannel.ChannelPreviousStable));
            // The channel query of every feed request in order: each UpdateChannel's
            // AsUpdaterString value, including the one that failed.
            Assert.Equal(new[] { "STABLE2", "BETA2", "STABLE" }, WebApi.Received.Where(r => r.Path == "Update/GetUpdaterFeed").Select(r => r.Query["channel"]));
        }

        [Fact]
        public void LinksOpenTheAddressTheCodeBuilds()
        {
            // The desktop's opener (xdg-open) records what it is asked to open.
            string dir = Path.Combine(Path.GetTempPath(), "i19-browser-" + Guid.NewGuid().ToString("N"));
            // Makes a folder holding a shell script named xdg-open, which appends its first
            // argument to opened.txt.
            Directory.CreateDirectory(dir);
            string opened = Path.Combine(dir, "opened.txt");
            File.WriteAllText(Path.Combine(dir, "xdg-open"), "#!/bin/sh\necho \"$1\" >> " + opened + "\n");
            // The script must be executable before the PATH lookup can run it.
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(dir, "xdg-open")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // Prepending the folder makes this script the xdg-open that is found first.
            Environment.SetEnvironmentVariable("PATH", dir + ":" + path);
            try
            {
                new PhoneControllerConfigViewModel().LaunchInstructions();
                // Opening may happen on another thread, so the test polls for up to about five
                // seconds.
                Assert.True(WaitUntil(() => File.Exists(opened)));
                // Exactly one address is opened, and it is the instructions page.
                Assert.Equal(new[] { "https://go.vendor.example/phone-controller-instructions" }, File.ReadAllLines(opened));
            }
            finally
            {
                // PATH is restored and the folder removed even when an assertion fails.
                Environment.SetEnvironmentVariable("PATH", path);
                Directory.Delete(dir, true);
            }
        }
    }
}
